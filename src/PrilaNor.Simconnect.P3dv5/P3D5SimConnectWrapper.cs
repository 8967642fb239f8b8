/*
 * Keeps a Prepar3D v5 SimConnect session alive on a background thread and exposes its calls
 * through ISimConnectWrapper. Start launches a worker loop that opens a session when none is open
 * and pulls incoming messages about every 50 ms. On an error or a quit notice the loop drops the
 * session, emits false on OnConnected and retries after a delay. The session object and the
 * connected flag are shared between that worker and the public methods, and each public method
 * returns without effect while disconnected. Received object data and assigned object ids are
 * repackaged into the library's own event args and raised on the worker thread, while mapping
 * helpers translate the library's enums and position struct into SimConnect types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using LockheedMartin.Prepar3D.SimConnect;
using PrilaNor.Helper;
using PrilaNor.Simconnect.Helper.Delegates;
using PrilaNor.Simconnect.Helper.Enum;
using PrilaNor.Simconnect.Helper.Interface;
using PrilaNor.Simconnect.Helper.Model;
namespace PrilaNor.Simconnect.P3dV5;

public class P3D5SimConnectWrapper : ISimConnectWrapper, IDisposable
{
    /// <summary>
    /// Client name passed to the SimConnect constructor on every connect attempt.
    /// </summary>
    private const string AppName = "PrilaNor";
    /// <summary>
    /// Wait after a COMException or an unexpected error; access violations wait 10000 ms instead.
    /// </summary>
    private const int RetryDelayMs = 5000;

    /// <summary>
    /// Replaced on each successful TryConnect and set to null by SafeDispose, so the calls that use
    /// ?. do nothing between sessions.
    /// </summary>
    private SimConnect simConnect;
    private bool _isConnected = false;
    private bool _isDisposed = false;

    /// <summary>
    /// Prevents reconnect immediately after RecvQuit.
    /// </summary>
    private DateTime _nextReconnectAllowedUtc = DateTime.MinValue;

    /// <summary>
    /// Added to the quit time, so a quit at time t blocks TryConnect until t + 15 s while the loop
    /// keeps cycling every 50 ms.
    /// </summary>
    private const int QuitReconnectCooldownMs = 15000;

    public bool IsConnected => _isConnected;

    private readonly BehaviorEvent<bool> _onConnected = new BehaviorEvent<bool>();
    private LoggerService Logger = new LoggerService("Simconnect_P3Dv5");

    public event RecvAssignedObjectId AssignedObjectId;

    public event DataReceived DataRxEvent;

    public BehaviorEvent<bool> OnConnected => _onConnected;

    /// <summary>
    /// Set by Start and joined by Dispose.
    /// </summary>
    Thread _workerThread;

    public void Start()
    {
        _workerThread = new Thread(WorkerLoop)
        {
            IsBackground = true
        };
        _workerThread.Start();
    }

    /// <summary>
    /// Runs until Dispose sets _isDisposed. A successful TryConnect is followed by ReceiveMessage
    /// in the same pass, and that call fires the Recv handlers on this thread. Every exception ends
    /// the current session through HandleDisconnect, whose sleep blocks this loop. For example, a
    /// COMException from ReceiveMessage pauses about 5050 ms before the next connect attempt.
    /// </summary>
    void WorkerLoop()
    {
        while (!_isDisposed)
        {
            try
            {
                if (!_isConnected && DateTime.UtcNow >= _nextReconnectAllowedUtc)
                {
                    TryConnect();
                }

                if (_isConnected)
                {
                    simConnect.ReceiveMessage();
                }
            }
            catch (COMException ex)
            {
                Logger.LogError("Unable to connect to simconnect", ex);
                HandleDisconnect(RetryDelayMs);
            }
            catch (AccessViolationException ex)
            {
                Logger.LogError("AccessViolation in SimConnect worker (sim probably closing).", ex);
                HandleDisconnect(10000);
            }
            catch (Exception ex)
            {
                Logger.LogError("Unexpected SimConnect error", ex);
                HandleDisconnect(RetryDelayMs);
            }

            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Establishes a new SimConnect session (first connect or reconnect after drop).
    /// </summary>
    void TryConnect()
    {
        try
        {
            // No window or event handle is given, so messages are only picked up when the worker
            // calls ReceiveMessage.
            simConnect = new SimConnect(
                AppName,
                IntPtr.Zero,
                0,
                null,
                0);

            // The flag is set before Emit(true), so listeners that react by registering
            // definitions pass the IsConnected guards. The handlers attached afterwards can only
            // fire from ReceiveMessage, which runs after TryConnect returns.
            _isConnected = true;
            Logger.Log("SimConnect P3Dv5 connected.");

            _onConnected.Emit(true);

            simConnect.OnRecvQuit += OnRecvQuit;
            simConnect.OnRecvAssignedObjectId += OnRecvAssignedObjectId;
            simConnect.OnRecvSimobjectData += OnRecvSimobjectData;
        }
        catch (COMException ex)
        {
            // A session that failed to open never emitted true, so no false is emitted here. Other
            // exception types propagate to WorkerLoop's general catch.
            _isConnected = false;
            SafeDispose();
            Logger.LogError("Unable to connect to simconnect", ex);
            Thread.Sleep(RetryDelayMs);
        }
        catch (AccessViolationException ex)
        {
            Logger.LogError("AccessViolation while establishing SimConnect (sim not ready or shutting down).", ex);
            _isConnected = false;
            SafeDispose();
            Thread.Sleep(10000);
        }
    }

    /// <summary>
    /// P3D sent RecvQuit: treat this session as dead and reconnect after a cooldown.
    /// </summary>
    void OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
        Logger.Log("SimConnect reported simulator quitting (OnRecvQuit).");

        // Only a true-to-false change is announced, so a quit followed by an error does not emit
        // false twice.
        if (_isConnected)
        {
            _onConnected.Emit(false);
        }

        _isConnected = false;
        SafeDispose();
        _nextReconnectAllowedUtc = DateTime.UtcNow.AddMilliseconds(QuitReconnectCooldownMs);
    }

    /// <summary>
    /// Shared by all three worker catch blocks. The sleep runs on the worker, so Dispose's Join can
    /// wait up to delayMs, for example 10000 ms after an access violation.
    /// </summary>
    void HandleDisconnect(int delayMs)
    {
        if (_isConnected)
        {
            _onConnected.Emit(false);
        }

        _isConnected = false;
        SafeDispose();
        Thread.Sleep(delayMs);
    }

    /// <summary>
    /// Errors from Dispose are ignored because the session may already be broken when this runs.
    /// Setting the field to null lets the next TryConnect start fresh.
    /// </summary>
    void SafeDispose()
    {
        try
        {
            simConnect?.Dispose();
        }
        catch
        {
        }

        simConnect = null;
    }

    /// <summary>
    /// Raised on the worker thread. dwRequestID is cast to RequestsEnum whatever enum the request
    /// was made with, so a request made with another enum whose value is 2 arrives as
    /// (RequestsEnum)2. dwData is passed on uncopied.
    /// </summary>
    void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        var dataArgs = new SimObjectDataEventArgs()
        {
            Request = (RequestsEnum)data.dwRequestID,
            ObjectID = data.dwObjectID,
            Data = data.dwData
        };

        DataRxEvent?.Invoke(dataArgs);
    }

    /// <summary>
    /// Reports the id the simulator gave to an object created by one of the AI methods. RequestId
    /// matches the requestId passed to that call, and ObjectId can then be used with SetData,
    /// SetAircraftFlightPlan or AIRemoveObject.
    /// </summary>
    void OnRecvAssignedObjectId(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
    {
        AssignedObjectId?.Invoke(new AssignedObjectIdEventArgs()
        {
            RequestId = data.dwRequestID,
            ObjectId = data.dwObjectID
        });
    }

    public void Stop()
    {
        Dispose();
    }

    /// <summary>
    /// Emits false even if no session was open. Because _isDisposed stays true, a later Start gets
    /// a thread whose loop ends at once.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        // The worker ends first, so that the session it uses or is making is disposed after it, not under it.
        _workerThread?.Join();
        _isConnected = false;
        _onConnected.Emit(false);
        SafeDispose();
    }

    #region Client Methods

    /// <summary>
    /// Calls made while disconnected are dropped, not queued. A new session starts without the
    /// previous session's definitions, so callers need to repeat them after each true from
    /// OnConnected. The data type is mapped before the enum check, so an unsupported SimDataType
    /// throws first.
    /// </summary>
    public void AddToDataDefinition(
        Object definitionId,
        string name,
        string unit,
        SimDataType type,
        float epsilon = 0)
    {
        if (!_isConnected) return;

        SIMCONNECT_DATATYPE dataType = MapSimDataType(type);

        // definitionId is typed as object, so this check rejects non-enum values before the as
        // Enum cast.
        if (!definitionId.GetType().IsEnum)
            throw new ArgumentException("definitionId must be an enum value", nameof(definitionId));

        simConnect?.AddToDataDefinition(
            definitionId as Enum,
            name,
            unit,
            dataType,
            epsilon,
            SimConnect.SIMCONNECT_UNUSED
        );
    }

    /// <summary>
    /// Variables are added in enumeration order and T is then registered for the same id. T's
    /// fields are filled from the data in that order, so the two must line up. An empty sequence
    /// registers T with no variables added.
    /// </summary>
    public void RegisterDefinition<T>(Enum dwId,
        IEnumerable<(string Name, string Unit, SimDataType Type, float Epsilon)> variables)
    {
        if (!_isConnected) return;

        if (!dwId.GetType().IsEnum)
            throw new ArgumentException("dwId must be an enum value", nameof(dwId));

        foreach (var variable in variables)
        {
            SIMCONNECT_DATATYPE dataType = MapSimDataType(variable.Type);

            simConnect.AddToDataDefinition(
                dwId,
                variable.Name, // variable name
                variable.Unit, // unit
                dataType, // data type
                variable.Epsilon, // epsilon
                SimConnect.SIMCONNECT_UNUSED);
        }

        // Register the struct mapping
        simConnect.RegisterDataDefineStruct<T>(dwId);
        Logger.Log($"✅ Registered definition {dwId} → {typeof(T).Name}");
    }

    public void RegisterDataDefineStruct<T>(Enum dwId)
    {
        if (!_isConnected) return;

        if (!dwId.GetType().IsEnum)
            throw new ArgumentException("dwId must be an enum value", nameof(dwId));

        // Register the struct mapping
        simConnect.RegisterDataDefineStruct<T>(dwId);

        Logger.Log($"✅ Registered definition {dwId} → {typeof(T).Name}");
    }

    /// <summary>
    /// Adds variables without registering a struct, so RegisterDataDefineStruct must follow before
    /// data for this id can be read as a type. Unlike the other methods, there is no enum check
    /// here.
    /// </summary>
    public void AddToDataDefinitions(Enum definitionId, IEnumerable<DataDefinitionVariable> variables)
    {
        if (!_isConnected) return;

        foreach (var variable in variables)
        {
            var dataType = MapSimDataType(variable.DataType);
            simConnect.AddToDataDefinition(
                definitionId,
                variable.Name,
                variable.Unit,
                dataType,
                variable.Epsilon,
                SimConnect.SIMCONNECT_UNUSED
            );
        }
    }

    /// <summary>
    /// Transmits a client event to the user aircraft with priority group flag.
    /// </summary>
    /// <param name="eventId"></param>
    /// <param name="data"></param>
    public void TransmitEvent(Enum eventId, uint data)
    {
        // The event id must have been mapped with MapClientEventToSimEvent first. With
        // GROUPID_IS_PRIORITY, SimConnect reads the GROUP0 argument as a priority value rather
        // than a notification group id.
        if (!IsConnected) return;

        if (!eventId.GetType().IsEnum)
            throw new ArgumentException("eventId must be an enum", nameof(eventId));

        simConnect.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER,
            eventId,
            data,
            NotificationGroupsEnum.GROUP0,
            SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
    }

    /// <summary>
    /// Sets data on the given sim object.
    /// </summary>
    /// <param name="definition"></param>
    /// <param name="ObjectId"></param>
    /// <param name="data"></param>
    public void SetData(Enum definition, UInt32 ObjectId, Object data)
    {
        if (!IsConnected) return;

        if (!definition.GetType().IsEnum)
            throw new ArgumentException("definition must be an enum", nameof(definition));

        simConnect.SetDataOnSimObject(definition, ObjectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, data);
    }

    /// <summary>
    /// Same as the overload above, but always targets the user aircraft.
    /// </summary>
    public void SetData(Enum definition, Object data)
    {
        if (!IsConnected) return;

        if (!definition.GetType().IsEnum)
            throw new ArgumentException("definition must be an enum", nameof(definition));

        simConnect.SetDataOnSimObject(definition, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            SIMCONNECT_DATA_SET_FLAG.DEFAULT, data);
    }

    /// <summary>
    /// Map event to sim
    /// </summary>
    /// <param name="eventId"></param>
    /// <param name="simEventName"></param>
    public void MapClientEventToSimEvent(Enum eventId, string simEventName)
    {
        if (!IsConnected) return;

        if (!eventId.GetType().IsEnum)
            throw new ArgumentException("eventId must be an enum", nameof(eventId));

        simConnect.MapClientEventToSimEvent(eventId, simEventName);
    }

    #endregion

    #region AiTraffic

    /// <summary>
    /// Creation is asynchronous, and the new object's id arrives later through AssignedObjectId
    /// with this requestId.
    /// </summary>
    public void AICreateEnrouteATCAircraft(string sTitle, string sTailNumber, int iFlightNumber,
        string sPlan, double dFlightPlanPosition, bool bTouchAndGo, Enum requestId)
    {
        if (!IsConnected) return;

        if (!requestId.GetType().IsEnum)
            throw new ArgumentException("requestId must be an enum", nameof(requestId));

        simConnect.AICreateEnrouteATCAircraft(sTitle, sTailNumber, iFlightNumber,
            sPlan, dFlightPlanPosition, bTouchAndGo, requestId);
    }

    /// <summary>
    /// Creates a park ATC aircraft.
    /// </summary>
    /// <param name="sTitle">Title of the aircraft to load. This is the name of the container (.cfg) file without the path or the extension. It does not have to be the same title that is saved with a flight and you can only create aircraft listed in the Aircraft.CFG file. This will not add an aircraft to the aircraft.cfg file.</param>
    /// <param name="sTailNumber">Tail Number to assign to the new aircraft</param>
    /// <param name="requestId">Client defined request ID</param>
    public void CreateParkedAtcAircraft(string sTitle, string sTailNumber, String zAirportID, Enum requestId)
    {
        if (!IsConnected) return;

        if (!requestId.GetType().IsEnum)
            throw new ArgumentException("requestId must be an enum", nameof(requestId));

        simConnect?.AICreateParkedATCAircraft(sTitle, sTailNumber, zAirportID, requestId);
    }

    public void SetAircraftFlightPlan(UInt32 ObjectID, string sPlan, Enum requestId)
    {
        if (!IsConnected) return;

        if (!requestId.GetType().IsEnum)
            throw new ArgumentException("reuestId must be an enum", nameof(requestId));

        simConnect.AISetAircraftFlightPlan(ObjectID, sPlan, requestId);
    }

    /// <summary>
    /// Create a simulated object
    /// </summary>
    /// <param name="zTitle"></param>
    /// <param name="initPos"></param>
    /// <param name="requestId"></param>
    /// <exception cref="ArgumentException"></exception>
    public void CreateSimulatedObject(String zTitle,
        SIMCONNECT_INITPOSITION initPos,
        Enum requestId)
    {
        if (!IsConnected) return;

        if (!requestId.GetType().IsEnum)
            throw new ArgumentException("requestId must be an enum", nameof(requestId));

        // The library's position struct is copied field by field into the SimConnect type before
        // the call.
        simConnect.AICreateSimulatedObject(zTitle, MapInitPosition(initPos), requestId);
    }

    public void AIRemoveObject(UInt32 ObjectID, Enum requestId)
    {
        if (!IsConnected) return;

        if (!requestId.GetType().IsEnum)
            throw new ArgumentException("requestId must be an enum", nameof(requestId));

        simConnect.AIRemoveObject(ObjectID, requestId);
    }

    #endregion

    #region SimStuff

    /// <summary>
    /// Always targets the user aircraft, and there is no enum check. Unsupported period or flag
    /// values throw ArgumentOutOfRangeException from the mapping helpers to the caller. Results
    /// arrive through DataRxEvent. With the default zeros, origin, interval and limit pass 0 to
    /// SimConnect.
    /// </summary>
    public void RequestDataOnSimObject(Enum requestEnum, Enum dataEnum, SimFrameType period,
        SimRequestType flags, UInt32 origin = 0, UInt32 interval = 0, UInt32 limit = 0)
    {
        if (!IsConnected) return;

        simConnect.RequestDataOnSimObject(requestEnum, dataEnum, SimConnect.SIMCONNECT_OBJECT_ID_USER,
            MapSimFrameType(period), MapSimRequestFlag(flags), origin, interval, limit);
    }

    #endregion

    #region Mappings

    SIMCONNECT_DATA_INITPOSITION MapInitPosition(SIMCONNECT_INITPOSITION initPosition)
    {
        return new SIMCONNECT_DATA_INITPOSITION()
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
    /// Only the four cases below are translated, and any other value throws.
    /// </summary>
    SIMCONNECT_PERIOD MapSimFrameType(SimFrameType type)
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
                throw new ArgumentOutOfRangeException(nameof(type), $"Unsupported period type: {type}");
        }
    }

    /// <summary>
    /// Only Default and Changed are translated, and any other value, combined flags included,
    /// throws.
    /// </summary>
    SIMCONNECT_DATA_REQUEST_FLAG MapSimRequestFlag(SimRequestType type)
    {
        switch (type)
        {
            case SimRequestType.Default:
                return SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT;
            case SimRequestType.Changed:
                return SIMCONNECT_DATA_REQUEST_FLAG.CHANGED;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), $"Unsupported request flag: {type}");
        }
    }

    /// <summary>
    /// Each string size maps to the fixed-length SimConnect string type of the same size, so the
    /// matching field in the registered struct must have that length.
    /// </summary>
    SIMCONNECT_DATATYPE MapSimDataType(SimDataType type)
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

    #endregion
}
