/*
 * Keeps a connection to the flight simulator alive on a background thread and passes SDK calls and
 * callbacks through the program's own abstractions. Start launches a worker that tries to connect
 * while disconnected and, once connected, polls for messages about every 50 ms; those polls are
 * what raise the quit, assigned-object and sim-object-data callbacks, on the worker thread. Each
 * failure or quit disposes the SDK object, signals false through OnConnected if the wrapper was
 * connected, and waits before the next attempt. The public wrapper methods do nothing while
 * disconnected, so definitions, mappings and requests have to be made after OnConnected reports
 * true, and again after each reconnect, because each connect creates a fresh SDK object.
 */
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

namespace PrilaNor.Simconnect.Msfs2020
{
    public class Msfs2020SimConnectWrapper : ISimConnectWrapper
    {
        /// <summary>
        /// Set true only after the SDK constructor succeeds and cleared by every failure path, quit
        /// and Dispose; each wrapper method checks it before touching the SDK object.
        /// </summary>
        private bool _isConnected = false;


        public bool IsConnected => _isConnected;

        /// <summary>
        /// Once set by Dispose, the worker loop ends after its current pass and is never restarted
        /// by this instance.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// Client name passed to the SDK when connecting.
        /// </summary>
        private const string AppName = "PrilaNor";
        /// <summary>
        /// Wait after a COM failure, whether while connecting or while polling; with the loop's own
        /// 50 ms sleep, the next attempt comes about 5.05 s later.
        /// </summary>
        private const int RetryDelayMs = 5000;
        /// <summary>
        /// Longer wait after the simulator announces it is quitting, so the worker does not
        /// reconnect to a simulator that is shutting down.
        /// </summary>
        private const int QuitReconnectCooldownMs = 15000;

        /// <summary>
        /// MinValue lets the first loop pass connect at once; only OnRecvQuit moves it forward.
        /// </summary>
        private DateTime _nextReconnectAllowedUtc = DateTime.MinValue;

        public event RecvAssignedObjectId? AssignedObjectId;
        public event DataReceived? DataRxEvent;

        private readonly BehaviorEvent<bool> _onConnected = new BehaviorEvent<bool>();

        public BehaviorEvent<bool> OnConnected => _onConnected;

        /// <summary>
        /// Null while disconnected; a new instance replaces it on every successful connect, and
        /// SafeDispose releases and clears it.
        /// </summary>
        private SimConnect? simConnect;
        private Thread? _workerThread;

        public Msfs2020SimConnectWrapper() { }

        public void Start()
        {
            // A background thread does not keep the process alive if Stop or Dispose is never
            // called.
            _workerThread = new Thread(WorkerLoop) { IsBackground = true };
            _workerThread.Start();
        }

        private void WorkerLoop()
        {
            // Each pass either tries to connect or pumps messages, never both on a failed connect,
            // because TryConnect leaves _isConnected false when it fails.
            while (!_isDisposed)
            {
                try
                {
                    // After a quit this condition stays false for 15 s, so the loop idles through
                    // about 300 passes of 50 ms before trying again.
                    if (!_isConnected && DateTime.UtcNow >= _nextReconnectAllowedUtc)
                    {
                        TryConnect();
                    }

                    if (_isConnected)
                    {
                        // With no window handle or wait handle given at connect time, messages
                        // arrive only when polled here, and the handlers run synchronously on this
                        // thread.
                        simConnect!.ReceiveMessage();
                    }
                }

                catch (COMException)
                {
                    // COM errors usually mean the simulator went away; the wrapper drops the
                    // connection and waits RetryDelayMs.
                    HandleDisconnect(RetryDelayMs);
                }
                catch (AccessViolationException ave)
                {
                    Logger.LogError("AccessViolation in MSFS SimConnect worker (sim probably closing).", ave);
                    HandleDisconnect(10000);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Unexpected SimConnect error", ex);
                    HandleDisconnect(RetryDelayMs);
                }

                // Sets the poll rate and keeps the loop from spinning while disconnected.
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Exceptions other than the two caught here propagate to WorkerLoop, which logs them and
        /// disconnects with the normal retry delay.
        /// </summary>
        private void TryConnect()
        {
            try
            {
                // The zero window handle, zero user event id and null event handle mean no
                // notification arrives by window message or wait handle, which is why WorkerLoop
                // polls.
                simConnect = new SimConnect(
                    AppName,
                    IntPtr.Zero,
                    0,
                    null,
                    0);

                // Set before Emit so that any OnConnected subscriber calling back into the wrapper
                // passes the connected checks.
                _isConnected = true;
                Logger.Log("SimConnect MSFS2020 connected.");
                OnConnected.Emit(true);

                // Attaching the handlers after Emit loses nothing, because messages are dispatched
                // only by ReceiveMessage, which runs after this method returns on the same thread.
                simConnect.OnRecvQuit += OnRecvQuit;
                simConnect.OnRecvAssignedObjectId += OnRecvAssignedObjectId;
                simConnect.OnRecvSimobjectData += OnRecvSimobjectData;
            }
            catch (COMException)
            {
                // The SDK object may not exist yet or may be half-built; SafeDispose copes with
                // both, and the sleep delays the next attempt.
                _isConnected = false;
                SafeDispose();
                Thread.Sleep(RetryDelayMs);
            }
            catch (AccessViolationException ave)
            {
                Logger.LogError("AccessViolation while establishing MSFS SimConnect (sim not ready or shutting down).", ave);
                _isConnected = false;
                SafeDispose();
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Runs inside ReceiveMessage on the worker thread; after it returns the loop sees
        /// _isConnected false and waits for the cooldown before reconnecting.
        /// </summary>
        private void OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            Logger.Log("MSFS SimConnect reported simulator quitting (OnRecvQuit).");

            // Only a real transition emits false, so subscribers never see two false signals in a
            // row from this path.
            if (_isConnected)
            {
                OnConnected.Emit(false);
            }

            _isConnected = false;

            SafeDispose();  // clean up SimConnect before sim dies
            // Gates TryConnect in WorkerLoop; for example a quit at time t allows the next attempt
            // at t + 15 s or on the first 50 ms pass after it.
            _nextReconnectAllowedUtc = DateTime.UtcNow.AddMilliseconds(QuitReconnectCooldownMs);
        }

        /// <summary>
        /// Shared by all WorkerLoop failure paths; the sleep runs on the worker thread and delays
        /// both reconnect and Dispose's Join by up to delayMs.
        /// </summary>
        private void HandleDisconnect(int delayMs)
        {
            if (_isConnected)
            {
                OnConnected.Emit(false);
            }

            _isConnected = false;
            SafeDispose();
            Thread.Sleep(delayMs);
        }

        /// <summary>
        /// Swallows any exception from the SDK's Dispose and always clears the field, so repeated
        /// calls and calls with no connection are harmless.
        /// </summary>
        private void SafeDispose()
        {
            try { simConnect?.Dispose(); } catch { }
            simConnect = null;
        }

        /// <summary>
        /// Casts the raw request id to RequestsEnum, so ids sent by the program should come from
        /// that enum for handlers to match them; Data is passed on as the SDK's dwData value.
        /// </summary>
        private void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            var eventArgs = new SimObjectDataEventArgs
            {
                Request = (RequestsEnum)data.dwRequestID,
                ObjectID = data.dwObjectID,
                Data = data.dwData
            };

            DataRxEvent?.Invoke(eventArgs);

        }

        /// <summary>
        /// Forwards the object id the simulator assigned for an AI creation request, letting
        /// callers pair it with the requestId they passed in.
        /// </summary>
        private void OnRecvAssignedObjectId(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
        {
            AssignedObjectId?.Invoke(
                new AssignedObjectIdEventArgs
                {
                    RequestId = data.dwRequestID,
                    ObjectId = data.dwObjectID
                });
        }

        /// <summary>
        /// Stops by disposing, so a stopped instance cannot be started again.
        /// </summary>
        public void Stop()
        {
            Dispose();
        }

        /// <summary>
        /// Blocks until the worker finishes its current pass, which can include a 5 or 10 s retry
        /// sleep.
        /// </summary>
        public void Dispose()
        {
            _isDisposed = true;
            // The worker ends first, so that the connection it uses or is making is disposed after it, not under it.
            _workerThread?.Join();
            // OnConnected always receives false here, even if it already reported false or never
            // connected.
            _isConnected = false;

            // Signal that we are no longer connected
            OnConnected.Emit(false);

            SafeDispose();
        }
        #region --- Wrapper Methods

        /// <summary>
        /// definitionId is typed object, so the enum check below is what rejects, for example, a
        /// plain int; MapSimDataType runs first, so an unsupported type throws
        /// ArgumentOutOfRangeException before that check.
        /// </summary>
        public void AddToDataDefinition(
            object definitionId,
            string name,
            string unit,
            SimDataType type,
            float epsilon = 0)
        {
            if (!_isConnected) return;

            // 1) Map our abstraction into the SDK enum
            SIMCONNECT_DATATYPE sdkType = MapSimDataType(type);

            // 2) Make sure the definition id is an enum
            if (!definitionId.GetType().IsEnum)
                throw new ArgumentException("definitionId must be an enum value", nameof(definitionId));

            simConnect?.AddToDataDefinition(
                (Enum)definitionId,
                name,
                unit,
                sdkType,
                epsilon,
                SimConnect.SIMCONNECT_UNUSED);
        }

        /// <summary>
        /// Adds every variable to one definition in enumeration order, then ties struct T to it; by
        /// the SDK's rules T's fields should follow the same order and data types.
        /// </summary>
        public void RegisterDefinition<T>(
        Enum dwId,  // use our interface enum type
        IEnumerable<(string Name, string Unit, SimDataType Type, float Epsilon)> variables)
        {
            if (!_isConnected) return;

            // 1) Make sure the id is an enum
            if (!dwId.GetType().IsEnum)
                throw new ArgumentException("dwId must be an enum value", nameof(dwId));
            
            foreach (var (name, unit, type, epsilon) in variables)
            {
                // Map your data type
                SIMCONNECT_DATATYPE sdkType = MapSimDataType(type);

                simConnect.AddToDataDefinition(
                    dwId,
                    name,
                    unit,
                    sdkType,
                    epsilon,
                    SimConnect.SIMCONNECT_UNUSED);
            }

            // Then register the struct mapping for this definition
            simConnect.RegisterDataDefineStruct<T>(dwId);
            Logger.Log($"✅ Registered definition {dwId} → {typeof(T).Name}");
        }

        /// <summary>
        /// Adds variables only; it registers no struct and does not log, so a struct registration
        /// needs RegisterDataDefineStruct separately.
        /// </summary>
        public void AddToDataDefinitions(Enum definitionId, IEnumerable<DataDefinitionVariable> variables)
        {
            if (!_isConnected) return;

            foreach (var v in variables)
            {
                var sdkType = MapSimDataType(v.DataType);
                simConnect.AddToDataDefinition(
                    definitionId,
                    v.Name,
                    v.Unit,
                    sdkType,
                    v.Epsilon,
                    SimConnect.SIMCONNECT_UNUSED);
            }
        }

        /// <summary>
        /// Always targets the user's aircraft with the event data value.
        /// </summary>
        public void TransmitEvent(Enum eventId, uint data)
        {
            if (!IsConnected) return;

            if (!eventId.GetType().IsEnum)
                throw new ArgumentException("eventId must be an enum", nameof(eventId));

            // With GROUPID_IS_PRIORITY the SDK reads the group argument as a priority rather than
            // as a notification group.
            simConnect.TransmitClientEvent(
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                eventId,
                data,
                NotificationGroupsEnum.GROUP0,
                SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY
            );
        }

        /// <summary>
        /// Writes the data to the given object id, for example an AI object reported through
        /// AssignedObjectId.
        /// </summary>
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
        /// Same as the overload above but fixed on the user's aircraft.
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

        /// <summary>
        /// The mapping has to exist before TransmitEvent can send that event id.
        /// </summary>
        public void MapClientEventToSimEvent(Enum eventId, string simEventName)
        {
            if (!IsConnected) return;

            // Make sure the event id is an enum
            if (!eventId.GetType().IsEnum)
                throw new ArgumentException("eventId must be an enum", nameof(eventId));

            simConnect.MapClientEventToSimEvent(eventId, simEventName);
        }

        /// <summary>
        /// Creates an AI aircraft on a flight plan; the simulator reports the new object's id
        /// through AssignedObjectId with the same requestId.
        /// </summary>
        public void AICreateEnrouteATCAircraft(
        string sTitle,
        string sTailNumber,
        int iFlightNumber,
        string sPlan,
        double dFlightPlanPosition,
        bool bTouchAndGo,
        Enum requestId)
        {
            if (!IsConnected) return;

            // Should already be the right enum type, but validate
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
        /// Places an AI aircraft parked at the given airport; its object id also arrives through
        /// AssignedObjectId.
        /// </summary>
        public void CreateParkedAtcAircraft(
            string sTitle,
            string sTailNumber,
            string zAirportID,
            Enum requestId)
        {
            if (!IsConnected) return;

            // Keep SDK call inside this method (string is fine as-is)
            if (!requestId.GetType().IsEnum)
                throw new ArgumentException("requestId must be an enum", nameof(requestId));
            simConnect?.AICreateParkedATCAircraft(sTitle, sTailNumber, zAirportID, requestId);
        }
        /// <summary>
        /// Assigns a flight plan to an existing AI object whose id came from an earlier creation
        /// request.
        /// </summary>
        public void SetAircraftFlightPlan(uint ObjectID, string sPlan, Enum requestId)
        {
            if (!IsConnected) return;

            if (!requestId.GetType().IsEnum)
                throw new ArgumentException("reuestId must be an enum", nameof(requestId));

            simConnect.AISetAircraftFlightPlan(
                    ObjectID,
                    sPlan,
                    requestId);
        }

        /// <summary>
        /// Converts the program's init position into the SDK struct before creating the object.
        /// </summary>
        public void CreateSimulatedObject(
            string zTitle,
            SIMCONNECT_INITPOSITION initPos,
            Enum requestId)
        {
            if (!IsConnected) return;
            if (!requestId.GetType().IsEnum) throw new ArgumentException("requestId must be an enum", nameof(requestId));

            simConnect.AICreateSimulatedObject(
                zTitle,
                MapInitPosition(initPos),
                requestId);
        }


        /// <summary>
        /// Removes an AI object by the id the simulator assigned.
        /// </summary>
        public void AIRemoveObject(uint ObjectID,Enum requestId)
        {
            if (!IsConnected) return;

            if (!requestId.GetType().IsEnum)
                throw new ArgumentException("requestId must be an enum", nameof(requestId));

            simConnect.AIRemoveObject(ObjectID, requestId);
        }

        /// <summary>
        /// Maps the program's period to the SDK's; any other value, such as an undefined cast,
        /// throws before anything is sent.
        /// </summary>
        private SIMCONNECT_PERIOD MapSimFrameType(SimFrameType type)
        {
            switch (type)
            {
                case SimFrameType.Once:
                    return SIMCONNECT_PERIOD.ONCE;
                case SimFrameType.SimFrame:
                    return SIMCONNECT_PERIOD.SIM_FRAME;
                case SimFrameType.Second:
                    return SIMCONNECT_PERIOD.SECOND;
                case SimFrameType.Never:
                    return SIMCONNECT_PERIOD.NEVER;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type),
                        $"Unsupported period type: {type}");
            }
        }

        /// <summary>
        /// Only Default and Changed are supported; CHANGED makes the SDK send data only when a
        /// value changes.
        /// </summary>
        private SIMCONNECT_DATA_REQUEST_FLAG MapSimRequestFlag(SimRequestType type)
        {
            switch (type)
            {
                case SimRequestType.Default:
                    return SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT;
                case SimRequestType.Changed:
                    return SIMCONNECT_DATA_REQUEST_FLAG.CHANGED;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type),
                        $"Unsupported request flag: {type}");
            }
        }

        /// <summary>
        /// Copies each position field one for one into the SDK struct.
        /// </summary>
        private SIMCONNECT_DATA_INITPOSITION MapInitPosition(SIMCONNECT_INITPOSITION initPosition)
            => new SIMCONNECT_DATA_INITPOSITION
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

        /// <summary>
        /// Maps the data type one for one; any value outside the ten listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private SIMCONNECT_DATATYPE MapSimDataType(SimDataType type)
        {
            switch (type)
            {
                case SimDataType.Int32:
                    return SIMCONNECT_DATATYPE.INT32;
                case SimDataType.Int64:
                    return SIMCONNECT_DATATYPE.INT64;
                case SimDataType.Float32:
                    return SIMCONNECT_DATATYPE.FLOAT32;
                case SimDataType.Float64:
                    return SIMCONNECT_DATATYPE.FLOAT64;
                case SimDataType.String8:
                    return SIMCONNECT_DATATYPE.STRING8;
                case SimDataType.String32:
                    return SIMCONNECT_DATATYPE.STRING32;
                case SimDataType.String64:
                    return SIMCONNECT_DATATYPE.STRING64;
                case SimDataType.String128:
                    return SIMCONNECT_DATATYPE.STRING128;
                case SimDataType.String256:
                    return SIMCONNECT_DATATYPE.STRING256;
                case SimDataType.String260:
                    return SIMCONNECT_DATATYPE.STRING260;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), $"Unsupported type: {type}");
            }
        }

        /// <summary>
        /// Always asks about the user's aircraft; both mappings run before the SDK call, so an
        /// unsupported period or flag throws and nothing is requested.
        /// </summary>
        public void RequestDataOnSimObject(
            Enum requestEnum,
            Enum dataEnum,
            SimFrameType period,
            SimRequestType flags,
            uint origin = 0,
            uint interval = 0,
            uint limit = 0)
        {
            if (!IsConnected) return;

            // Results come back through OnRecvSimobjectData and DataRxEvent with this request id.
            simConnect.RequestDataOnSimObject(
                 requestEnum,
                 dataEnum,
                 SimConnect.SIMCONNECT_OBJECT_ID_USER,
                 MapSimFrameType(period),
                 MapSimRequestFlag(flags),
                 origin,
                 interval,
                 limit);
        }

        /// <summary>
        /// Registers T for a definition built through AddToDataDefinition or AddToDataDefinitions;
        /// T's fields should follow the order and types of those variables.
        /// </summary>
        public void RegisterDataDefineStruct<T>(Enum dwId)
        {
            if (!_isConnected) return;
            // 1) Make sure the id is an enum
            if (!dwId.GetType().IsEnum)
                throw new ArgumentException("dwId must be an enum value", nameof(dwId));

            simConnect.RegisterDataDefineStruct<T>(dwId);
            Logger.Log($"✅ Registered definition {dwId} → {typeof(T).Name}");
        }
        #endregion
    }
}
