/*
 * Declares the contract the program uses to drive a simulator through SimConnect. It covers
 * connection state as a replaying event, callbacks for assigned object ids and received data, and
 * client event mapping and sending. It also covers data definitions and requests, and AI object
 * creation and removal. Ids are passed as System.Enum values, so callers can use their own enum
 * types.
 */
using System;
using System.Collections.Generic;
using PrilaNor.Helper;
using PrilaNor.Simconnect.Helper.Delegates;
using PrilaNor.Simconnect.Helper.Enum;
using PrilaNor.Simconnect.Helper.Model;

namespace PrilaNor.Simconnect.Helper.Interface
{
    /// <summary>
    /// A simulator's SimConnect, from a wrapper assembly loaded at run time.
    /// </summary>
    public interface ISimConnectWrapper : IDisposable
    {
        /// <summary>
        /// Replays the latest connection state to late subscribers, as BehaviorEvent does.
        /// </summary>
        BehaviorEvent<bool> OnConnected { get; }

        /// <summary>
        /// Gives the request id paired with the object id the simulator assigned.
        /// </summary>
        event RecvAssignedObjectId AssignedObjectId;
        event DataReceived DataRxEvent;

        /// <summary>Connects in the background, again after a loss.</summary>
        void Start();

        /// <summary>
        /// In SimConnect a client event must be mapped to a simulator event before it can be
        /// transmitted.
        /// </summary>
        void MapClientEventToSimEvent(System.Enum eventId, string simEventName);
        void TransmitEvent(System.Enum eventId, uint data);

        void AddToDataDefinition(object definitionId, string name, string unit, SimDataType type, float epsilon = 0);
        void RegisterDataDefineStruct<T>(System.Enum dwId);
        void RegisterDefinition<T>(System.Enum dwId, IEnumerable<(string Name, string Unit, SimDataType Type, float Epsilon)> variables);
        /// <summary>
        /// period and flags choose how often data is sent and whether it is sent only on change.
        /// </summary>
        void RequestDataOnSimObject(System.Enum requestEnum, System.Enum dataEnum, SimFrameType period, SimRequestType flags,
            uint origin = 0, uint interval = 0, uint limit = 0);
        void SetData(System.Enum definition, uint ObjectId, object data);
        void SetData(System.Enum definition, object data);

        void AICreateEnrouteATCAircraft(string sTitle, string sTailNumber, int iFlightNumber, string sPlan,
            double dFlightPlanPosition, bool bTouchAndGo, System.Enum requestId);
        /// <summary>
        /// requestId identifies this request in the later AssignedObjectId callback.
        /// </summary>
        void CreateParkedAtcAircraft(string sTitle, string sTailNumber, string zAirportID, System.Enum requestId);
        void SetAircraftFlightPlan(uint ObjectID, string sPlan, System.Enum requestId);
        void CreateSimulatedObject(string zTitle, SIMCONNECT_INITPOSITION initPos, System.Enum requestId);
        void AIRemoveObject(uint ObjectID, System.Enum requestId);
    }
}

namespace PrilaNor.Simconnect.Helper.Delegates
{
    public delegate void RecvAssignedObjectId(AssignedObjectIdEventArgs data);

    public delegate void DataReceived(SimObjectDataEventArgs args);
}

namespace PrilaNor.Simconnect.Helper
{
    /// <summary>Pushback tugs.</summary>
    public class TugManager
    {
    }
}
