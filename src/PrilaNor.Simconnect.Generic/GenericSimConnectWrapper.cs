using Microsoft.FlightSimulator.SimConnect;
using PrilaNor.Helper;
using PrilaNor.Simconnect.Helper.Delegates;
using PrilaNor.Simconnect.Helper.Enum;
using PrilaNor.Simconnect.Helper.Interface;
using PrilaNor.Simconnect.Helper.Model;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrilaNor.Simconnect.Generic
{
    /// <summary>
    /// Owns one SimConnect connection, which a background worker opens, polls and reopens after a
    /// loss. Public calls do nothing while no connection is open.
    /// </summary>
    public class GenericSimConnectWrapper : ISimConnectWrapper, IDisposable
    {
        private bool _isConnected = false;
        public bool IsConnected => _isConnected;
        private bool _isDisposed = false;

        /// <summary>
        /// Null until the first successful connect and again after each loss, so every use runs
        /// only behind an _isConnected check.
        /// </summary>
        private SimConnect simConnect = null!;
        private readonly BehaviorEvent<bool> _onConnected = new BehaviorEvent<bool>();
        public BehaviorEvent<bool> OnConnected => _onConnected;

        const string AppName = "PrilaNor";
        const int RetryDelayMs = 5000;

        private Thread _workerThread;

        public event RecvAssignedObjectId? AssignedObjectId;
        public event DataReceived? DataRxEvent;


        public void Start()
        {
            // A background thread does not keep the process alive on exit.
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true
            };
            _workerThread.Start();
        }



        /// <summary>
        /// Runs until Dispose sets _isDisposed. A failed attempt or a lost connection waits
        /// RetryDelayMs plus the 50 ms pause, so retries come about every 5.05 s.
        /// </summary>
        private void WorkerLoop()
        {
            while (!_isDisposed)
            {

                try
                {

                    if (!_isConnected)
                    {
                        TryConnect();
                    }


                    if (_isConnected)
                    {
                        // No window or wait handle is given to the connection, so messages are
                        // handled only here, and the receive events fire on this thread.
                        simConnect.ReceiveMessage();
                    }


                }
                catch (COMException)
                {
                    // simulator connection lost
                    if (_isConnected)
                        OnConnected.Emit(false);

                    // A new SimConnect is built on the next pass, so everything registered on the
                    // old one has to be registered again.
                    _isConnected = false;
                    simConnect?.Dispose();
                    simConnect = null;

                    // wait and retry
                    Thread.Sleep(RetryDelayMs);
                }
                catch (Exception ex)
                {
                    // Any other failure, including one raised inside ReceiveMessage, is handled
                    // like a lost connection.
                    Logger.LogError("Unexpected SimConnect error", ex);
                    if (_isConnected)
                        OnConnected.Emit(false);

                    _isConnected = false;
                    simConnect?.Dispose();
                    simConnect = null;
                    Thread.Sleep(RetryDelayMs);
                }

                // Caps the loop at about 20 passes a second while connected.
                Thread.Sleep(50);
            }


        }

        private void TryConnect()
        {
            try
            {
                // Zero and null for the window handle, message id and event handle mean the
                // connection is only polled.
                simConnect = new SimConnect(
                    AppName,
                    IntPtr.Zero,
                    0,
                    null,
                    0);

                // Set before OnConnected emits true, because subscribers that register definitions
                // from that callback would otherwise hit the early returns.
                _isConnected = true;
                Logger.Log("SimConnect P3Dv5 connected.");
                // Subscribers run on the worker thread before the receive handlers below are
                // attached.
                OnConnected.Emit(true);
                simConnect.OnRecvAssignedObjectId += new SimConnect.RecvAssignedObjectIdEventHandler(OnRecvAssignedObjectId);
                simConnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(OnRecvSimobjectData);
            }
            catch (COMException)
            {
                // Failures are swallowed here and retried by WorkerLoop after this wait.
                _isConnected = false;
                simConnect?.Dispose();
                simConnect = null;

                // wait before retry
                Thread.Sleep(RetryDelayMs);
            }

        }

        /// <summary>
        /// Runs on the worker thread inside ReceiveMessage, so a slow DataRxEvent subscriber delays
        /// the next poll.
        /// </summary>
        private void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {

            // Every request id is cast to RequestsEnum, so ids from another enum arrive as numeric
            // values of that type.
            var e = new SimObjectDataEventArgs
            {
                Request = (RequestsEnum)data.dwRequestID,
                ObjectID = data.dwObjectID,
                Data = data.dwData
            };

            DataRxEvent?.Invoke(e);

        }


        private void OnRecvAssignedObjectId(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
        {
            AssignedObjectId?.Invoke(new AssignedObjectIdEventArgs { RequestId = data.dwRequestID, ObjectId = data.dwObjectID });
        }


        public void Stop()
        {
            Dispose();
        }

        /// <summary>
        /// Also reached through Stop. _isDisposed stays true, so a later Start gives a worker that
        /// exits at once.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            // The worker ends first, so that the connection it uses or is making is disposed after it, not under it.
            _workerThread?.Join();
            _isConnected = false;
            // Emitted even if no connection was ever made.
            OnConnected.Emit(false);

            simConnect?.Dispose();
        }

        public void AddToDataDefinition(object definitionId, string name, string unit, SimDataType type, float epsilon = 0)
        {
            // Calls made while disconnected are dropped, not queued, so callers repeat them after
            // OnConnected emits true.
            if (!_isConnected) return;
            // Mapped before the enum check, so an unsupported type throws
            // ArgumentOutOfRangeException first.
            var simType = MapSimDataType(type);
            // Needed before the cast below, because a non-enum object would fail with
            // InvalidCastException.
            if (!definitionId.GetType().IsEnum)
                throw new ArgumentException("definitionId must be an enum value", nameof(definitionId));

            simConnect?.AddToDataDefinition(
                (Enum)definitionId,
                name,
                unit,
                simType,
                epsilon,
                SimConnect.SIMCONNECT_UNUSED
            );
        }


        public void RegisterDefinition<T>(Enum dwId, IEnumerable<(string Name, string Unit, SimDataType Type, float Epsilon)> variables)
        {
            if (!_isConnected) return;
            if (!dwId.GetType().IsEnum)
                throw new ArgumentException("dwId must be an enum value", nameof(dwId));

            // Fields are added in the order given, and that order must match the field layout of
            // T, which SimConnect fills in sequence.
            foreach (var (name, unit, dataType, Epsilon) in variables)
            {

                var simType = MapSimDataType(dataType);
                simConnect.AddToDataDefinition(
                             dwId,
                             name,
                             unit,
                             simType,
                             Epsilon,
                             SimConnect.SIMCONNECT_UNUSED
                         );


            }

            // Runs even when variables is empty.
            simConnect.RegisterDataDefineStruct<T>(dwId);
            Logger.Log($"✅ Registered definition {dwId} → {typeof(T).Name}");
        }

        public void RegisterDataDefineStruct<T>(Enum dwId)
        {
            if (!_isConnected) return;
            if (!dwId.GetType().IsEnum)
                throw new ArgumentException("dwId must be an enum value", nameof(dwId));
            simConnect.RegisterDataDefineStruct<T>(dwId);
            Logger.Log($"✅ Registered definition {dwId} → {typeof(T).Name}");

        }

        /// <summary>
        /// Only adds fields. RegisterDataDefineStruct must follow before replies for this
        /// definition can be read as a struct.
        /// </summary>
        public void AddToDataDefinitions(Enum definitionId, IEnumerable<DataDefinitionVariable> variables)
        {
            if (!_isConnected) return;
            foreach (var v in variables)
            {
                var simType = MapSimDataType(v.DataType);
                simConnect.AddToDataDefinition(
                    definitionId,
                    v.Name,
                    v.Unit,
                    simType,
                    v.Epsilon,
                    SimConnect.SIMCONNECT_UNUSED
                );
            }
        }

        public void TransmitEvent(Enum eventId, uint data)
        {
            if (!IsConnected) return;
            if (!eventId.GetType().IsEnum)
                throw new ArgumentException("eventId must be an enum", nameof(eventId));

            // The event always goes to the user aircraft. GROUPID_IS_PRIORITY makes SimConnect
            // read GROUP0 as a priority value, not as a notification group.
            simConnect.TransmitClientEvent(
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                 eventId,
                data,
              NotificationGroupsEnum.GROUP0,
              SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY
            );
        }

        public void SetData(Enum definition, uint ObjectId, object data)
        {
            if (!IsConnected) return;
            if (!definition.GetType().IsEnum)
                throw new ArgumentException("definition must be an enum", nameof(definition));

            simConnect.SetDataOnSimObject(
                definition,
                ObjectId,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                data
            );
        }

        /// <summary>
        /// Same as the overload above, but it always targets the user aircraft.
        /// </summary>
        public void SetData(Enum definition, object data)
        {
            if (!IsConnected) return;
            if (!definition.GetType().IsEnum)
                throw new ArgumentException("definition must be an enum", nameof(definition));

            simConnect.SetDataOnSimObject(
                definition,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                data
            );
        }

        public void MapClientEventToSimEvent(Enum eventId, string simEventName)
        {
            if (!IsConnected) return;
            if (!eventId.GetType().IsEnum)
                throw new ArgumentException("eventId must be an enum", nameof(eventId));

            simConnect.MapClientEventToSimEvent(eventId, simEventName);
        }

        /// <summary>
        /// Creates an ATC aircraft enroute  in the simulation at the specified location.
        /// </summary>
        /// <param name="sTitle">The title of the aircraft to create.</param>
        /// <param name="sTailNumber">The tail number (registration) to assign to the aircraft.</param>
        /// <param name="iFlightNumber">The flight number to assign to the aircraft.</param>
        /// <param name="sPlan">The flight plan as a file (.PLN) to assign to the aircraft.</param>
        /// <param name="dFlightPlanPosition">The starting position of the flight plan</param>
        /// <param name="bTouchAndGo">Indicates whether the event was a Touch And Go.false indicates Full Stop.</param>
        /// <param name="requestId">The client-defined request ID to track this creation.</param>
        public void AICreateEnrouteATCAircraft(string sTitle,
          string sTailNumber,
          int iFlightNumber,
          string sPlan,
          double dFlightPlanPosition,
          bool bTouchAndGo,
          Enum requestId)
        {
            // When disconnected, no creation request is sent, so nothing comes back for requestId.
            if (!IsConnected) return;

            if (!requestId.GetType().IsEnum)
                throw new ArgumentException("requestId must be an enum", nameof(requestId));
            simConnect.AICreateEnrouteATCAircraft(
             sTitle,
             sTailNumber,
             iFlightNumber,
             sPlan,
             dFlightPlanPosition,
             bTouchAndGo,
             requestId);


        }
        /// <summary>
        /// Creates an ATC aircraft parked in the simulation at the specified location.
        /// </summary>
        /// <param name="sTitle">The title of the aircraft to create.</param>
        /// <param name="sTailNumber">The tail number (registration) to assign to the aircraft.</param>
        /// <param name="zAirportID">The location where you would like the aircraft to be parked.The form for this is “AIRPORTIDSTART0”where AIRPORTID is the ICAO
        /// airport code (e.g., KIAD, KMCO, KSFO), and START0 is the start location (e.g., RAMP_START, GATE_A32)</param>
        /// <param name="requestId">The client-defined request ID to track this creation.</param>
        public void CreateParkedAtcAircraft(
          string sTitle,
          string sTailNumber,
          string zAirportID,
          Enum requestId)
        {
            if (!IsConnected) return;
            if (!requestId.GetType().IsEnum)
                throw new ArgumentException("requestId must be an enum", nameof(requestId));

            simConnect?.AICreateParkedATCAircraft(
                sTitle,
                sTailNumber,
                zAirportID,
                requestId);

        }

        /// <summary>
        /// Sets the flight plan for an existing AI Object to the one specified in the given file.
        /// If the object’s flight plan is already active in the simulation. It is changed to Direct_To_ICAO
        /// with the first ICAO identifier in the flight plan.
        /// </summary>
        /// <param name="ObjectID">Assigned by the Microsoft Flight Simulator program to SimConnect client application to identify an AI object.</param>
        /// <param name="sPlan">The relative Windows path to a file (.PLN) containing the flight plan.</param>
        /// <param name="requestId">The client-defined request ID to track this creation.</param>
        public void SetAircraftFlightPlan(uint ObjectID, string sPlan, Enum requestId)
        {
            if (!IsConnected) return;
            if (!requestId.GetType().IsEnum)
                throw new ArgumentException("reuestId must be an enum", nameof(requestId));

            simConnect.AISetAircraftFlightPlan(ObjectID, sPlan, requestId);

        }

        /// <summary>
        /// Creates an AI(Non-ATC) object not linked to any Aircraft or SimObject with the specified settings.
        /// </summary>
        /// <param name="zTitle">The title (matching one in "aircraft.cfg") of the aircraft to create.</param>
        /// <param name="initPos">The starting position of the aircraft.</param>
        /// <param name="requestId">The client-defined request ID to track this creation.</param>
        public void CreateSimulatedObject(string zTitle, SIMCONNECT_INITPOSITION initPos,
        Enum requestId)
        {
            if (!IsConnected) return;
            if (!requestId.GetType().IsEnum)
                throw new ArgumentException("requestId must be an enum", nameof(requestId));
            // The position is converted to the library struct before sending.
            simConnect.AICreateSimulatedObject(zTitle, MapInitPosition(initPos), requestId);
        }

        public void AIRemoveObject(uint ObjectID, Enum requestId)
        {
            if (!IsConnected) return;
            if (!requestId.GetType().IsEnum)
                throw new ArgumentException("requestId must be an enum", nameof(requestId));
            simConnect.AIRemoveObject(ObjectID, requestId);
        }
        /// <summary>
        /// Calling this function produces a one-time or periodic data updatefrom the simulation. This data must have been
        /// defined in a Data Definition Object, so that the correct structure is returned.
        /// </summary>
        /// <param name="requestEnum">Enumeration value to identify this request.</param>
        /// <param name="dataEnum">Enumeration value of the data definition to request.</param>
        /// <param name="period">A <see cref="SimFrameType"/> value indicating the period on which the SimConnect server should call
        /// the client back with the requested data.</param>
        /// <param name="flags">A member of the <see cref="SimRequestType"/> indicating the request type.</param>
        /// <param name="origin">Indicates when to start sending data after the request, for example a value of 2 means wait for two occurrences of the <paramref name="period"/> and then send data</param>
        /// <param name="interval">Used with origin indicates the real factor of the period to precede sending data</param>
        /// <param name="limit">Indicates the number of times to repeat sending the data.</param>
        public void RequestDataOnSimObject(Enum requestEnum, Enum dataEnum,
            SimFrameType period, SimRequestType flags, uint origin = 0, uint interval = 0, uint limit = 0)
        {
            // Unlike the other calls, there is no enum check here. The request always targets the
            // user aircraft.
            if (!IsConnected) return;
            // With the defaults, origin 0 starts data at the first period and limit 0 sets no
            // repeat limit. With period Second and origin 2, data starts after two seconds.
            simConnect.RequestDataOnSimObject(requestEnum, dataEnum,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
            MapSimFrameType(period),
            MapSimRequestFlag(flags),
            origin, interval, limit);

        }
        /// <summary>
        /// Copies field by field, so a field added to either type has to be added here too.
        /// </summary>
        private SIMCONNECT_DATA_INITPOSITION MapInitPosition(SIMCONNECT_INITPOSITION initPosition)
        {
            return new SIMCONNECT_DATA_INITPOSITION
            {
                Latitude = initPosition.Latitude,
                Longitude = initPosition.Longitude,
                Altitude = initPosition.Altitude,
                Pitch = initPosition.Pitch,
                Bank = initPosition.Bank,
                Heading = initPosition.Heading,
                OnGround = initPosition.OnGround,
                Airspeed = initPosition.Airspeed
            };
        }
        /// <summary>
        /// Any other SimFrameType value throws before a request is sent.
        /// </summary>
        private SIMCONNECT_PERIOD MapSimFrameType(SimFrameType type)
        {
            return type switch
            {
                SimFrameType.Once => SIMCONNECT_PERIOD.ONCE,
                SimFrameType.SimFrame => SIMCONNECT_PERIOD.SIM_FRAME,
                SimFrameType.Second => SIMCONNECT_PERIOD.SECOND,
                SimFrameType.Never => SIMCONNECT_PERIOD.NEVER,

                _ => throw new ArgumentOutOfRangeException(nameof(type), $"Unsupported period type: {type}")
            };
        }

        private SIMCONNECT_DATA_REQUEST_FLAG MapSimRequestFlag(SimRequestType type)
        {
            return type switch
            {
                SimRequestType.Default => SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                SimRequestType.Changed => SIMCONNECT_DATA_REQUEST_FLAG.CHANGED,

                _ => throw new ArgumentOutOfRangeException(nameof(type), $"Unsupported request flag: {type}")

            };
        }
        /// <summary>
        /// Only these ten types are supported. Any other value throws, and in the multi-field
        /// methods this happens partway through, after earlier fields were already added.
        /// </summary>
        private SIMCONNECT_DATATYPE MapSimDataType(SimDataType type)
        {
            return type switch
            {
                SimDataType.Int32 => SIMCONNECT_DATATYPE.INT32,
                SimDataType.Int64 => SIMCONNECT_DATATYPE.INT64,
                SimDataType.Float32 => SIMCONNECT_DATATYPE.FLOAT32,
                SimDataType.Float64 => SIMCONNECT_DATATYPE.FLOAT64,
                SimDataType.String8 => SIMCONNECT_DATATYPE.STRING8,
                SimDataType.String32 => SIMCONNECT_DATATYPE.STRING32,
                SimDataType.String64 => SIMCONNECT_DATATYPE.STRING64,
                SimDataType.String128 => SIMCONNECT_DATATYPE.STRING128,
                SimDataType.String256 => SIMCONNECT_DATATYPE.STRING256,
                SimDataType.String260 => SIMCONNECT_DATATYPE.STRING260,
                _ => throw new ArgumentOutOfRangeException(nameof(type), $"Unsupported type: {type}")
            };
        }
    }
}
