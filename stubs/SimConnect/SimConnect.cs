// Stand-in for a flight simulator's SimConnect SDK and the simulator behind it (MSFS 2020 and Prepar3D are host
// programs that can't be had here). Built twice: as Microsoft.FlightSimulator.SimConnect (MSFS 2020) and as
// LockheedMartin.Prepar3D.SimConnect (Prepar3D v5); only the members PrilaNor's wrappers call.
// The stand-in simulator accepts the connection, keeps the user aircraft's simulation variables (its position at
// Heathrow's Gate 501 to begin with; SetDataOnSimObject writes them), remembers data definitions and the struct
// registered for each, maps client events (an id once only), answers RequestDataOnSimObject with OnRecvSimobjectData at the requested period through
// ReceiveMessage, and answers AI creation with OnRecvAssignedObjectId. It writes each call that reaches it to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

#if MSFS2020
namespace Microsoft.FlightSimulator.SimConnect
#else
namespace LockheedMartin.Prepar3D.SimConnect
#endif
{
    public enum SIMCONNECT_DATATYPE { INT32, INT64, FLOAT32, FLOAT64, STRING8, STRING32, STRING64, STRING128, STRING256, STRING260 }

    public enum SIMCONNECT_PERIOD { NEVER, ONCE, SIM_FRAME, SECOND }

    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT, CHANGED }

    public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY }

    public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT }

    public class SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
    }

    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public uint OnGround;
        public uint Airspeed;
    }

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvAssignedObjectIdEventHandler(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data);

        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvAssignedObjectIdEventHandler OnRecvAssignedObjectId;

        private class Request
        {
            public uint RequestId, DefineId, ObjectId, Interval, Limit, Sent;
            public SIMCONNECT_PERIOD Period;
            public SIMCONNECT_DATA_REQUEST_FLAG Flag;
            public DateTime Due;
            public string LastData;
        }

#if MSFS2020
        private const string Simulator = "MSFS 2020 stand-in";
#else
        private const string Simulator = "Prepar3D v5 stand-in";
#endif
        private static readonly Dictionary<string, object> UserAircraft = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["PLANE LATITUDE"] = 51.47152,
            ["PLANE LONGITUDE"] = -0.48785,
            ["PLANE ALTITUDE"] = 83.0,
            ["PLANE HEADING DEGREES MAGNETIC"] = 180.0,
        };
        private static uint _nextObjectId = 1000;

        private readonly object _lock = new object();
        private readonly Dictionary<uint, List<string>> _definitions = new Dictionary<uint, List<string>>();
        private readonly Dictionary<uint, Type> _structs = new Dictionary<uint, Type>();
        private readonly Dictionary<uint, string> _events = new Dictionary<uint, string>();
        private readonly List<Request> _requests = new List<Request>();
        private readonly Queue<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID> _assigned = new Queue<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>();

        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            Log($"{szName} connected");
        }

        private static void Log(string message) => Console.WriteLine($"[{Simulator}] {message}");

        private static uint Id(Enum id) => Convert.ToUInt32(id);

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            lock (_lock)
            {
                if (!_definitions.TryGetValue(Id(DefineID), out var variables))
                    _definitions[Id(DefineID)] = variables = new List<string>();
                variables.Add(DatumName);
            }
            Log($"AddToDataDefinition {DefineID} '{DatumName}' {UnitsName} {DatumType} epsilon {fEpsilon}");
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            lock (_lock) _structs[Id(dwID)] = typeof(T);
            Log($"RegisterDataDefineStruct {dwID} {typeof(T).Name}");
        }

        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
            SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            var request = new Request
            {
                RequestId = Id(RequestID), DefineId = Id(DefineID), ObjectId = ObjectID, Period = Period, Flag = Flags,
                Interval = Math.Max(1, interval), Limit = limit, Due = DateTime.UtcNow.AddSeconds(Period == SIMCONNECT_PERIOD.SECOND ? origin : 0)
            };
            lock (_lock)
            {
                _requests.RemoveAll(r => r.RequestId == request.RequestId);
                if (Period != SIMCONNECT_PERIOD.NEVER) _requests.Add(request);
            }
            Log($"RequestDataOnSimObject {RequestID} {DefineID} object {ObjectID} {Period} {Flags} origin {origin} interval {interval} limit {limit}");
        }

        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            lock (_lock)
            {
                if (_definitions.TryGetValue(Id(DefineID), out var variables))
                {
                    var values = pDataSet.GetType().GetFields().Select(f => f.GetValue(pDataSet)).ToList();
                    for (int i = 0; i < variables.Count && i < values.Count; i++)
                        UserAircraft[variables[i]] = values[i];
                }
            }
            Log($"SetDataOnSimObject {DefineID} object {ObjectID} {Flags}");
        }

        /// <summary>Maps a client event id to a simulator event; an id mapped before keeps its first event, as SimConnect does.</summary>
        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
            string mapped;
            lock (_lock)
            {
                if (!_events.TryGetValue(Id(EventID), out mapped))
                    _events[Id(EventID)] = EventName;
            }
            Log($"MapClientEventToSimEvent {EventID} -> {EventName}" + (mapped == null ? "" : $" refused: event id {Id(EventID)} is mapped to {mapped}"));
        }

        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            string name;
            lock (_lock) name = _events.TryGetValue(Id(EventID), out var mapped) ? mapped : $"unmapped event {EventID}";
            Log($"TransmitClientEvent {name} data {dwData} object {ObjectID} group {GroupID} {Flags}");
        }

        public void AICreateEnrouteATCAircraft(string szContainerTitle, string szTailNumber, int iFlightNumber, string szFlightPlanPath,
            double dFlightPlanPosition, bool bTouchAndGo, Enum RequestID)
        {
            Log($"AICreateEnrouteATCAircraft '{szContainerTitle}' {szTailNumber} flight {iFlightNumber} plan {szFlightPlanPath} at {dFlightPlanPosition} touch-and-go {bTouchAndGo}");
            Assign(RequestID);
        }

        public void AICreateParkedATCAircraft(string szContainerTitle, string szTailNumber, string szAirportID, Enum RequestID)
        {
            Log($"AICreateParkedATCAircraft '{szContainerTitle}' {szTailNumber} at {szAirportID}");
            Assign(RequestID);
        }

        public void AICreateSimulatedObject(string szContainerTitle, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID)
        {
            Log($"AICreateSimulatedObject '{szContainerTitle}' at {InitPos.Latitude} {InitPos.Longitude} {InitPos.Altitude} ft");
            Assign(RequestID);
        }

        public void AISetAircraftFlightPlan(uint ObjectID, string szFlightPlanPath, Enum RequestID) =>
            Log($"AISetAircraftFlightPlan object {ObjectID} plan {szFlightPlanPath}");

        public void AIRemoveObject(uint ObjectID, Enum RequestID) => Log($"AIRemoveObject object {ObjectID}");

        private void Assign(Enum requestId)
        {
            lock (_lock)
                _assigned.Enqueue(new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID { dwRequestID = Id(requestId), dwObjectID = _nextObjectId++ });
        }

        /// <summary>Hands over what the simulator has sent since the last call.</summary>
        public void ReceiveMessage()
        {
            var assigned = new List<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>();
            var data = new List<SIMCONNECT_RECV_SIMOBJECT_DATA>();
            lock (_lock)
            {
                while (_assigned.Count > 0) assigned.Add(_assigned.Dequeue());
                var now = DateTime.UtcNow;
                foreach (var request in _requests.Where(r => r.Due <= now).ToList())
                {
                    var message = Data(request);
                    var text = string.Join("|", message.dwData[0].GetType().GetFields().Select(f => f.GetValue(message.dwData[0])));
                    if (request.Flag == SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT || text != request.LastData)
                    {
                        data.Add(message);
                        request.Sent++;
                    }
                    request.LastData = text;
                    request.Due = request.Period == SIMCONNECT_PERIOD.SECOND ? now.AddSeconds(request.Interval) : now;
                    if (request.Period == SIMCONNECT_PERIOD.ONCE || (request.Limit > 0 && request.Sent >= request.Limit))
                        _requests.Remove(request);
                }
            }
            foreach (var message in assigned) OnRecvAssignedObjectId?.Invoke(this, message);
            foreach (var message in data) OnRecvSimobjectData?.Invoke(this, message);
        }

        /// <summary>The request's definition filled from the user aircraft, as the struct registered for it.</summary>
        private SIMCONNECT_RECV_SIMOBJECT_DATA Data(Request request)
        {
            object data = Activator.CreateInstance(_structs[request.DefineId]);
            var variables = _definitions[request.DefineId];
            var fields = data.GetType().GetFields();
            for (int i = 0; i < fields.Length && i < variables.Count; i++)
            {
                UserAircraft.TryGetValue(variables[i], out var value);
                fields[i].SetValue(data, Convert.ChangeType(value ?? (fields[i].FieldType == typeof(string) ? "" : (object)0), fields[i].FieldType));
            }
            return new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = request.RequestId, dwObjectID = request.ObjectId, dwData = new[] { data } };
        }

        public void Dispose() => Log("disconnected");
    }
}
