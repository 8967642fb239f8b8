/*
 * Mirrors aircraft state from the simulator into internal fields, exposes them as read-only
 * properties, and republishes changes as events, WebSocket broadcasts and HTTP routes. The
 * constructor wires up the child services, starts a queue worker thread, and starts a polling
 * monitor for position, speed, heading, altitude and flight plan. Connect then runs Connect_DoWork
 * on a background worker. It registers one simulator data reference for each FlightVariable type
 * not yet known. Each variable is built with a getter, a setter, a per-type lock object and
 * EnqueueFlightChange as its notifier. Only after registration does _IsRegistered turn true, which
 * gates status recomputation, the one-second monitor broadcast and OnReady. Dispose stops the
 * children and then drains and ends the queue worker.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO;
using ProSimSDK;
using PrilaNor.Enums;
using PrilaNor.Fmc;
using PrilaNor.Flight.Event;
using PrilaNor.Flight.Polling;
using PrilaNor.Helper;
using PrilaNor.Navigraph;
using PrilaNor.Prosim;
using PrilaNor.Radio;
using PrilaNor.Traffic;
using PrilaNor.Web;

namespace PrilaNor.Flight;

/// <summary>
/// Holds the latest value of each monitored variable in internal fields and hands itself to
/// FlightStatusService, which works from that state. Intended lifetime: construct, call Connect,
/// and Dispose when finished.
/// </summary>
public class FlightService : IDisposable
{
    #region Public Variables
    public event EventHandler OnFlightReady;
    /// <summary>
    /// Raised synchronously on the thread that called NotifyFlightChange, which may be a data
    /// reference callback, a poll or the connect worker, so handlers must tolerate concurrent calls
    /// and return quickly.
    /// </summary>
    public event EventHandler<FlightChange> OnFlightVariableUpdated;

    /// <summary>
    /// Emitted false in the constructor and true once Connect_DoWork has finished registering;
    /// nothing in this class emits false afterwards.
    /// </summary>
    public readonly BehaviorEvent<bool> OnReady = new();
    public bool IsOnGround => _IsOnGround;
    public bool IsStandardQnh => _IsStandardQnh;
    public bool IsEngine1Running => _IsEngine1_Running;
    public bool IsEngine2Running => _IsEngine2_Running;
    public bool IsOnApproach => _IsOnApproach;
    public bool IsVorLoc => _IsVorLoc;
    public string Origin => _Origin;
    public Airport OriginAirport => _OriginAirport;
    public string Destination => _Destination;
    public Airport DestinationAirport => _DestinationAirport;
    public Airport CurrentAirport => _CurrentAirport;
    public bool ParkingBrake => _ParkingBrake;
    public string FlightPlan => _FlightPlan;
    public bool IsAtGate => _AtGate;
    public FlapPosition LandingFlaps => _LandingFlaps;
    public FlapPosition TakeOffFlaps => _TakeOffFlaps;
    public FlapPosition FlapPosition => _FlapPosition;
    public double SpeedGround => _SpeedGround;
    public double SpeedTas => _SpeedTas;
    public double SpeedIas => _SpeedIas;
    public double Heading => _Heading;
    public string Route => _Route;
    public bool IsGearDown => _IsGearDown;
    public int CruiseAltitude => _CruiseAltitude;
    public double Altitude => _Altitude;
    public double IlsDistanceLocalizer => _IlsDistanceLocalizer;
    public double IlsDistanceGlideslope => _IlsDistanceGlideslope;
    public FmcService FmcService => _fmcService;
    public FlightStatusService FlightStatusService => _flightStatusService;
    public FlightMonitorService FlightMonitorService => _flightMonitorService;
    public bool McpApproach => _McpApproach;
    public bool McpAutoTrottle => _McpAutoTrottle;
    public bool McpCmdA => _McpCmdA;
    public bool McpCmdB => _McpCmdB;
    public int EngStartLeft => _EngStartLeft;
    public int EngStartRight => _EngStartRight;
    public FlightPhase CurrentFlightPhase => _flightPhase;
    public FlightFmcPhase CurrentFmcPhase => _fmcService.CurrentFmcPhase;
    public double VerticalSpeed => _VerticalSpeed;
    /// <summary>
    /// A public field rather than a property, so the reflection in GetAllProperties and
    /// GetPublicFlightPropertyNames leaves it out; it is written through the QNH variable's setter.
    /// </summary>
    public int Qnh;
    public int FuelCutOff1 => _FuelCutOff1;
    public int FuelCutOff2 => _FuelCutOff2;
    public int PackLeft => _PackLeft;
    public int PackRight => _PackRight;
    public double Longitude => _Longitude;
    public double Latitude => _Latitude;
    public int LightMainFixed1 => _LightMainFixed1;
    public int LightMainFixed2 => _LightMainFixed2;
    public int LightTaxi => _LightTaxi;
    public int TogaPushed => _TogaPushed;
    public int Seatbelt => _SeatBelt; 
    public bool GearInTransit => _GearInTransit;
    public bool SimulatorReady => _SimulatorReady;
    public bool Com1Active => _Com1Active;
    public bool Com2Active => _Com2Active;
    public int Com1FreqActive => _Com1FreqActive;
    public int Com1FreqStandby => _Com1FreqStandby;
    public int Com2FreqActive => _Com2FreqActive;
    public int Com2FreqStandby => _Com2FreqStandby;
    #endregion

    #region Private
    private BackgroundWorker _connectWorker;
    /// <summary>
    /// Registered data references keyed by variable type, guarded by locking the dictionary itself
    /// both when Connect_DoWork fills it and when GetProsimVariable looks up an entry.
    /// </summary>
    private Dictionary<VariableType, DataRef> _dataRefs = new();
    private ProsimService _prosim;
    private FlightPhase _flightPhase = FlightPhase.Unknown;
    /// <summary>
    /// Guards the write of _flightPhase from the status service callback.
    /// </summary>
    private readonly object _flightStatusLock = new object();
    private readonly WebSocketManager socketManager;
    private FlightMonitorService _flightMonitorService;
    private FlightStatusService _flightStatusService;
    private FmcService _fmcService;
    private TrafficService _trafficService;
    /// <summary>
    /// Lock objects passed to each FlightVariable as its padlock; one per variable type, see
    /// GetLock.
    /// </summary>
    private readonly ConcurrentDictionary<VariableType, object> _variableLocks = new();
    /// <summary>
    /// Actions run one at a time by _statusWorker; Dispose completes it so that thread can leave
    /// its loop.
    /// </summary>
    private readonly BlockingCollection<Action> _statusQueue = new();
    /// <summary>
    /// GetOrAdd creates the lock object lazily and atomically, so every caller asking for the same
    /// type gets the same instance even under contention.
    /// </summary>
    private object GetLock(VariableType type) =>
        _variableLocks.GetOrAdd(type, _ => new object());
    private AirportLoaderService _airportLoaderService;
    private ThrottledNotifier _statusNotifier;
    /// <summary>
    /// _throttleLock guards _throttleActive and _pendingChange, which record whether the throttle
    /// timer is running and whether a change arrived since its last tick.
    /// </summary>
    private readonly object _throttleLock = new object();
    private bool _throttleActive = false;
    private bool _pendingChange = false;
    /// <summary>
    /// Tick period of the throttle timer; the timer keeps ticking at this period until one whole
    /// interval passes without a change.
    /// </summary>
    private const int ThrottleIntervalMs = 250;
    private readonly NavigraphService _navigraphService;
    private readonly RadioService _radioService;
    #endregion

    #region Private Variables
    internal bool _IsOnGround;
    internal bool _IsStandardQnh;
    internal bool _IsEngine1_Running;
    internal bool _IsEngine2_Running;
    internal bool _IsOnApproach;
    internal bool _IsVorLoc;
    
    internal string _Origin;
    internal Airport _OriginAirport;
    internal string _Destination;
    internal Airport _DestinationAirport;
    internal Airport _CurrentAirport;
    internal bool _ParkingBrake;
    /// <summary>
    /// True only when the last parking brake change went from set to released; see the
    /// PARKING_BRAKE handler.
    /// </summary>
    internal bool _ParkingBrakeReleased;
    internal string _FlightPlan;
    internal bool _AtGate;

    internal FlapPosition _LandingFlaps;
    internal FlapPosition _TakeOffFlaps;
    internal FlapPosition _FlapPosition;
    
    internal double _SpeedGround;
    internal double _SpeedTas;
    internal double _SpeedIas;
    internal double _Heading;
    internal string _Route;
    internal bool _IsGearDown;
    internal int _CruiseAltitude;
    internal double _Altitude;
    
    internal double _IlsDistanceLocalizer;
    internal double _IlsDistanceGlideslope;

    internal bool _McpApproach;
    internal bool _McpAutoTrottle;
    internal bool _McpCmdA;
    internal bool _McpCmdB;
    
    internal int _EngStartLeft;
    internal int _EngStartRight;
    internal double _VerticalSpeed;
    
    // Position
    internal double _Longitude;
    internal double _Latitude;
    /// <summary>
    /// Last result of AtGate, refreshed by the origin handler and by the on-ground handler when the
    /// new value is true.
    /// </summary>
    private AirportPosition _Gate;
    
    internal int _FuelCutOff1;
    internal int _FuelCutOff2;
    internal int _PackLeft;
    internal int _PackRight;
    internal int _LightTaxi;
    internal int _LightMainFixed1;
    internal int _LightMainFixed2;
    internal int _LightRwy1;
    internal int _LightRwy2;
    internal int _TogaPushed;
    internal int _SeatBelt;
    internal bool _GearInTransit;
    
    internal bool _SimulatorReady;
    internal bool _Com1Active;
    internal bool _Com2Active;
    internal int _Com1FreqActive;
    internal int _Com1FreqStandby;
    internal int _Com2FreqActive;
    internal int _Com2FreqStandby;
    
    internal int _Strobes;

    /// <summary>
    /// Set by Connect_DoWork after every data reference is registered; gates the simulator refresh
    /// callback, DetermineFlightStatus and the monitor broadcast.
    /// </summary>
    internal bool _IsRegistered = false;

    internal double _Eng1N2;
    internal double _Eng2N2;
    internal double _Gen1Amps;
    internal double _Gen2Amps;
    /// <summary>
    /// Latest runway rows pushed by FmcService; each push replaces the whole array.
    /// </summary>
    internal Dictionary<string, object>[] _OriginRunwayData;

    /// <summary>
    /// Consumer thread for _statusQueue, started in the constructor and joined in Dispose.
    /// </summary>
    private readonly Thread _statusWorker;
    #endregion
    
    internal bool _FmaToga;
    internal bool _StartSolenoid1;
    internal bool _StartSolenoid2;
    
    private GlobalWebServer _webServer;

    private LoggerService Logger = new ("FlightService", 1000, 30000d);
    
    /// <summary>
    /// Builds the child services and background machinery but registers none of the callback-driven
    /// variables; that waits for Connect.
    /// </summary>
    public FlightService(ProsimService prosimService, GlobalWebServer globalWebServer, AirportLoaderService airportLoaderService, WebSocketManager webSocketManager, NavigraphService navigraphService)
    {
        // Published before anything else so listeners start from a not-ready state.
        OnReady.Emit(false);
        _prosim = prosimService;
        // Simulator refresh callbacks reach OnDataRefsUpdated, which does nothing until
        // registration completes; Dispose removes this subscription.
        _prosim.Connection.onDataRefsUpdated += OnDataRefsUpdated;

        _webServer = globalWebServer;
        socketManager = webSocketManager;
        _navigraphService = navigraphService;
        
        // Created first because RadioService and FlightStatusService both receive it.
        _fmcService = new FmcService(globalWebServer, webSocketManager, navigraphService, _prosim);
        _fmcService.OnOriginRunwayData.Subscribe(OnOriginRunwayData);

        _radioService = new RadioService(globalWebServer, webSocketManager, navigraphService, prosimService, _fmcService);
        
        // Receives this instance so the status service can work from the state kept here; its
        // phase changes come back through FlightStatusServiceFlightPhaseUpdated.
        _flightStatusService = new FlightStatusService(prosimService, this, airportLoaderService, globalWebServer, webSocketManager, _fmcService);
        _flightStatusService.OnFlightPhaseUpdated.Subscribe(FlightStatusServiceFlightPhaseUpdated);
        _trafficService = new TrafficService(prosimService, webSocketManager, navigraphService, 2000);
        
        _airportLoaderService = airportLoaderService;
        
        // Registration runs on a BackgroundWorker so Connect returns at once; cancellation is
        // checked only once, after all references are registered.
        _connectWorker = new BackgroundWorker();
        _connectWorker.WorkerSupportsCancellation = true;
        _connectWorker.DoWork += Connect_DoWork;

        // Routes are registered from this callback each time a connected state is reported, not at
        // construction.
        _webServer.Connected.Subscribe((sender, args) =>
        {
            if (args.IsConnected)
            {
                Logger.LogDebug("WebSocket client connected, registering routes...");
                RegisterRoutes();
            }
        });
        
        // Runs queued actions in order on one thread; an exception from an action is logged and
        // the loop goes on. When Dispose completes the queue, a Take that is blocked throws
        // InvalidOperationException, which is logged here, and the loop then sees IsCompleted and
        // ends.
        _statusWorker = new Thread(() =>
        {
            while (!_statusQueue.IsCompleted)
            {
                try
                {
                    var status = _statusQueue.Take();
                    status();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Error processing flight status queue: {ex.Message}");
                }
            }
        });
        // Marked as a background thread so it does not keep the process alive if Dispose is never
        // called.
        _statusWorker.IsBackground = true;
        _statusWorker.Start();
        
        // Variables read by polling rather than by data reference callbacks, each as type, poll
        // interval in milliseconds and handler; every handler updates its field and requests a
        // status recomputation.
        List<(VariableType type, int intervalMs, Action<object?> handler)> subscriptions = new()
        {
            (VariableType.FLIGHT_PLAN, 2000, OnDataChange_FlightPlan),
            (VariableType.ALTITUDE, 2000, OnDataChange_Altitude),
            (VariableType.LONGITUDE, 1000, OnDataChange_Longitude),
            (VariableType.LATITUDE, 1000, OnDataChange_Latitude),
            (VariableType.SPEED_GROUND, 1000, OnDataChange_SpeedGround),
            (VariableType.SPEED_IAS, 1000, OnDataChange_SpeedIas),
            (VariableType.SPEED_TAS, 1000, OnDataChange_SpeedTas),
            (VariableType.MAGNETIC_HEADING, 1000, OnDataChange_Heading),
            (VariableType.VERTICAL_SPEED, 1000, OnDataChange_VerticalSpeed),
        };
        _flightMonitorService = new FlightMonitorService(_prosim, subscriptions);
        _flightMonitorService.OnVariablePolled += FlightMonitorServiceOnVariablePolled;
    }

    /// <summary>
    /// Recomputes flight status on each simulator refresh, but only after registration and once the
    /// simulator reports ready.
    /// </summary>
    private void OnDataRefsUpdated()
    {
        if (_IsRegistered && _SimulatorReady)
        {
            _flightStatusService.GetFlightStatus();
        }
    }

    private void OnOriginRunwayData(object? sender, Dictionary<string, object>[] e)
    {
        _OriginRunwayData = e;
    }

    /// <summary>
    /// Broadcasts the transition on flight/service/phase with both phases as strings, then stores
    /// the new phase under _flightStatusLock so CurrentFlightPhase returns it.
    /// </summary>
    private void FlightStatusServiceFlightPhaseUpdated(object? sender, FlightStatusChangedEventArgs e)
    {
        Logger.LogDebug($"FlightService status has changed from {e.PreviousStatus} -> {e.CurrentStatus}");
        socketManager.Broadcast(new WebSockMessage() { Topic="flight/service/phase", Payload = new { current = e.CurrentStatus.ToString(), previous = e.PreviousStatus.ToString() }});

        lock (_flightStatusLock)
        {
            _flightPhase = e.CurrentStatus;
        }
    }

    /// <summary>
    /// Registers the five HTTP routes this service serves; called from the web server connection
    /// callback.
    /// </summary>
    private async Task RegisterRoutes()
    {
        _webServer.RegisterRoute("/flight/variables/dto", FlightVariablesDtoHandler, HttpVerbs.Get);
        _webServer.RegisterRoute("/flight/variables", FlightVariablesHandler, HttpVerbs.Get);
        _webServer.RegisterRoute("/flight/route", FlightRouteHandler, HttpVerbs.Post);
        _webServer.RegisterRoute("/flight/nearest-facilities", FlightNearestFacilitiesHandler, HttpVerbs.Get);
        _webServer.RegisterRoute("/fmc/string", FmcStringHandler, HttpVerbs.Get);
    }

    /// <summary>
    /// Returns the FMS string from the simulator connection as JSON; on any exception it answers
    /// with an empty JSON object instead of an error status.
    /// </summary>
    private async Task FmcStringHandler(IHttpContext context, Dictionary<string, string> parameters)
    {
        try
        {
            string fmcString = _prosim.Connection.storeFMS();
            await GlobalWebServer.Json(context, fmcString);
        }
        catch (Exception e)
        {
            await GlobalWebServer.Json(context, new object() );
        }
    }

    /// <summary>
    /// Looks up facility frequencies around the cached latitude and longitude, which are only as
    /// fresh as the last one-second poll. Unlike the other handlers, a failure is logged and
    /// answered with status 500.
    /// </summary>
    private async Task FlightNearestFacilitiesHandler(IHttpContext context, Dictionary<string, string> parameters)
    {
        try
        {
            var nearestFacilities = _navigraphService.GetFrequenciesForLocation(_Latitude, _Longitude, 100, 40);
            await GlobalWebServer.Json(context, nearestFacilities);
        }
        catch (Exception e)
        {
            Logger.LogError("Error finding the nearest facilities", e);
            context.Response.StatusCode = 500;
        }
    }

    /// <summary>
    /// Writes the route member of the posted JSON into the ROUTE data reference and echoes the body
    /// back; any exception yields an empty JSON array.
    /// </summary>
    private async Task FlightRouteHandler(IHttpContext context, Dictionary<string, string> parameters)
    {
        try
        {
            dynamic data = await GlobalWebServer.ReadJsonBodyAsync<dynamic>(context);
            DataRef @ref = _prosim.RegisterDataRef(VariableType.ROUTE, 100, true);
            @ref.value = data.route;

            await GlobalWebServer.Json(context, data);
        }
        catch (Exception ex) 
        { 
            await GlobalWebServer.Json(context, new object[]{} );
        }
    }
    
    /// <summary>
    /// Sends a snapshot of every public property value, gathered through GetAllProperties.
    /// </summary>
    private Task FlightVariablesHandler(IHttpContext context, Dictionary<string, string> parameters)
    {
        return context.SendDataAsync(GetAllProperties());
    }
    
    /// <summary>
    /// Sends only the property names, so clients can learn which keys /flight/variables returns.
    /// </summary>
    private Task FlightVariablesDtoHandler(IHttpContext context, Dictionary<string, string> parameters)
    {
        return context.SendDataAsync(GetPublicFlightPropertyNames());
    }
    
       
    /// <summary>
    /// Reflects over the public instance properties of the runtime type; public fields such as Qnh
    /// are not included.
    /// </summary>
    public IEnumerable<string> GetPublicFlightPropertyNames()
    {
        return this.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(prop => prop.Name);
    }
    
    /// <summary>
    /// Invokes every public getter, including the service properties and CurrentFmcPhase, which
    /// reads through FmcService; an exception from any getter propagates to the caller. Keys are
    /// the property names.
    /// </summary>
    public object GetAllProperties()
    {
        return this.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .ToDictionary(
                prop => prop.Name,
                prop => prop.GetValue(this, null)
            );
    }
    
    /// <summary>
    /// Starts Connect_DoWork on the worker; as with any BackgroundWorker, calling this again while
    /// it is still busy throws InvalidOperationException.
    /// </summary>
    public void Connect()
    {
        _connectWorker.RunWorkerAsync();
    }

    /// <summary>
    /// Requests cancellation and stops the one-second broadcast. Connect_DoWork observes the
    /// request only after registration, and references already registered stay in _dataRefs.
    /// </summary>
    public void Disconnect()
    {
        _connectWorker.CancelAsync();
        _recurringNotifier?.Dispose();
    }

    /// <summary>
    /// Payload of OnFlightVariableUpdated. Data carries an extra object when the raiser has one,
    /// such as the previous Airport for CURRENT_AIRPORT or the AirportPosition for GATE.
    /// </summary>
    public class FlightChange
    {
        public VariableType VariableType { get; set; }
        public object Value { get; set; }
        public object OldValue { get; set; }

        public object Data { get; set; }
    }
    
    /// <summary>
    /// Notifier given to every FlightVariable. The event is raised immediately, and the timer below
    /// only tracks activity. The first change starts a timer that ticks at once and then every
    /// ThrottleIntervalMs. Each tick clears _pendingChange if one is set; a tick that finds no
    /// pending change stops and disposes the timer. Example: a single change at t=0 starts the
    /// timer, the tick at 0 clears the flag, and the tick at 250 ms finds none and stops.
    /// </summary>
    private void EnqueueFlightChange<T>(VariableType type, T newVal, T oldVal)
    {
        NotifyFlightChange(type, newVal, oldVal);

        // The caller and the timer callback both take _throttleLock, so flag updates and the
        // creation or disposal of the timer never interleave.
        lock (_throttleLock)
        {
            _pendingChange = true;
            if (!_throttleActive)
            {
                _throttleActive = true;
                // The due time is 0, so the first tick can fire before this block ends; it then
                // waits on _throttleLock, which ensures _throttleTimer is assigned before the
                // callback can dispose it.
                _throttleTimer = new Timer(_ =>
                {
                    lock (_throttleLock)
                    {
                        if (_pendingChange)
                        {
                            _pendingChange = false;
                        }
                        else
                        {
                            _throttleActive = false;
                            _throttleTimer.Dispose();
                            _throttleTimer = null;
                        }
                    }
                }, null, 0, ThrottleIntervalMs);
            }
        }
    }

    /// <summary>
    /// Builds the list of callback-driven variables and registers a data reference for each type
    /// not already in _dataRefs. Then, unless cancelled, it starts the one-second broadcast, sets
    /// _IsRegistered, emits OnReady true and computes an initial flight status. An exception is
    /// logged, and one thrown before _IsRegistered is set leaves the service not ready.
    /// </summary>
    private void Connect_DoWork(object? sender, DoWorkEventArgs e)
    {
        try
        {
            List<FlightVariable> monitorVariables = [
                FlightVariable.Create<string>(VariableType.DEST_AIPORT,
                    getter: () => _Destination,
                    setter: v => _Destination = v,
                    padlock: GetLock(VariableType.DEST_AIPORT),
                    notifier: EnqueueFlightChange,
                    onDataChange: (newVal, oldVal) =>
                    {
                        // There is no equality check here, unlike the origin handler, so every
                        // reported change repeats the airport lookup.
                        _DestinationAirport = _airportLoaderService.GetAirportByICAO(newVal);
                    }
                ),
                FlightVariable.Create<string>(VariableType.ORIGIN_AIRPORT,
                    getter: () => _Origin,
                    setter: v => _Origin = v,
                    padlock: GetLock(VariableType.ORIGIN_AIRPORT),
                    notifier: EnqueueFlightChange,
                    onDataChange: (newVal, oldVal) =>
                    {
                        // Ordinary string comparison; the origin airport, current airport and gate
                        // are refreshed only when the code actually differs.
                        if (newVal != oldVal)
                        {
                            _OriginAirport = _airportLoaderService.GetAirportByICAO(newVal);
                            _CurrentAirport = _OriginAirport;
                            // AtGate returns null unless the aircraft is on the ground, so an
                            // origin set in flight clears the gate.
                            _Gate = AtGate();
                        }
                    }
                ),
                FlightVariable.Create<int>(VariableType.QNH,
                    getter: () => Qnh,
                    setter: v => Qnh = v,
                    padlock: GetLock(VariableType.QNH),
                    notifier: EnqueueFlightChange,
                    onDataChange: (newVal, oldVal) =>
                    {
                        // Standard only at exactly 1013; for example 1012 or 1014 sets it false.
                        _IsStandardQnh = newVal == 1013;
                    }
                ),
                FlightVariable.Create<bool>(VariableType.ON_GROUND,
                    getter: () => _IsOnGround,
                    setter: v => _IsOnGround = v,
                    padlock: GetLock(VariableType.ON_GROUND),
                    notifier: EnqueueFlightChange,
                    onDataChange: (newVal, oldVal) =>
                    {
                        // GetAirport returns null while airborne, so leaving the ground moves the
                        // current airport to null and a later ground update resolves it from
                        // position again.
                        var airport = GetAirport();
                        // Compares ICAO codes with null propagation, so null against null counts
                        // as equal and repeated airborne updates raise nothing. Example: on
                        // takeoff the current airport has a code and GetAirport gives null, so
                        // CURRENT_AIRPORT is raised with value null, the old code and the old
                        // Airport as data.
                        if (airport?.ICAO != _CurrentAirport?.ICAO)
                        {
                            // Raised before the field is overwritten so the old code and airport
                            // are still available to pass.
                            NotifyFlightChange(VariableType.CURRENT_AIRPORT, airport?.ICAO, _CurrentAirport?.ICAO, _CurrentAirport  );
                            _CurrentAirport = airport;

                            // The first airport found under the aircraft becomes the origin when
                            // none is set yet, both as the Airport and as its code.
                            if (_OriginAirport == null)
                            {
                                NotifyFlightChange(VariableType.ORIGIN_AIRPORT, airport?.ICAO, _OriginAirport?.ICAO, airport);
                                _OriginAirport = airport;
                                _Origin = airport?.ICAO;
                            }
                            
                        }
                        
                        // The stand is looked up only when the new value is true, and GATE is
                        // raised every time that happens, with a null name when no stand is found.
                        if (newVal)
                        {
                            _Gate = AtGate() ;
                            NotifyFlightChange(VariableType.GATE, _Gate?.Name, data: _Gate);
                        }
                    }
                ),  
                FlightVariable.Create<FlapPosition>(VariableType.LANDING_FLAPS,
                    getter: () => _LandingFlaps,
                    setter: v => _LandingFlaps = v,
                    padlock: GetLock(VariableType.LANDING_FLAPS),
                    notifier: EnqueueFlightChange,
                    transformer: v => Enum.TryParse(v.value.ToString(), out FlapPosition flaps) ? flaps : FlapPosition.Unknown
                ), 
                FlightVariable.Create<FlapPosition>(VariableType.TAKE_OFF_FLAPS,
                    getter: () => _TakeOffFlaps,
                    setter: v => _TakeOffFlaps = v,
                    padlock: GetLock(VariableType.TAKE_OFF_FLAPS),
                    notifier: EnqueueFlightChange,
                    transformer: v => Enum.TryParse(v.value.ToString(), out FlapPosition flaps) ? flaps : FlapPosition.Unknown
                ), 
                FlightVariable.Create<FlapPosition>(VariableType.FLAP_POSITION,
                    getter: () => _FlapPosition,
                    setter: v => _FlapPosition = v,
                    padlock: GetLock(VariableType.FLAP_POSITION),
                    notifier: EnqueueFlightChange,
                    transformer: v => Enum.TryParse(v.value.ToString(), out FlapPosition flaps) ? flaps : FlapPosition.Unknown
                ),
                FlightVariable.Create<bool>(VariableType.SIMULATOR_READY,
                    getter: () => _SimulatorReady,
                    setter: v => _SimulatorReady = v,
                    padlock: GetLock(VariableType.SIMULATOR_READY),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.MCP_AT,
                    getter: () => _McpAutoTrottle,
                    setter: v => _McpAutoTrottle = v,
                    padlock: GetLock(VariableType.MCP_AT),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.CRUISE_ALT,
                    getter: () => _CruiseAltitude,
                    setter: v => _CruiseAltitude = v,
                    padlock: GetLock(VariableType.CRUISE_ALT),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<string>(VariableType.ROUTE,
                    getter: () => _Route,
                    setter: v => _Route = v,
                    padlock: GetLock(VariableType.ROUTE),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.GEAR_DOWN,
                    getter: () => _IsGearDown,
                    setter: v => _IsGearDown = v,
                    padlock: GetLock(VariableType.GEAR_DOWN),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.VOR_LOC,
                    getter: () => _IsVorLoc,
                    setter: v => _IsVorLoc = v,
                    padlock: GetLock(VariableType.VOR_LOC),
                    notifier: EnqueueFlightChange
                ),
                
                FlightVariable.Create<bool>(VariableType.PARKING_BRAKE,
                    getter: () => _ParkingBrake,
                    setter: v => _ParkingBrake = v,
                    padlock: GetLock(VariableType.PARKING_BRAKE),
                    notifier: EnqueueFlightChange,
                    onDataChange: (newVal, oldVal) =>
                    {
                        // True only for a set-to-released transition. For example, true→false
                        // gives true, and the next change, false→true, resets it to false.
                        _ParkingBrakeReleased = oldVal == true && newVal == false;
                    }
                ),
                FlightVariable.Create<bool>(VariableType.MCP_APP,
                    getter: () => _McpApproach,
                    setter: v => _McpApproach = v,
                    padlock: GetLock(VariableType.MCP_APP),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.MCP_CMD_A,
                    getter: () => _McpCmdA,
                    setter: v => _McpCmdA = v,
                    padlock: GetLock(VariableType.MCP_CMD_A),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.MCP_CMD_B,
                    getter: () => _McpCmdB,
                    setter: v => _McpCmdB = v,
                    padlock: GetLock(VariableType.MCP_CMD_B),
                    notifier: EnqueueFlightChange
                ),
                
                FlightVariable.Create<int>(VariableType.OH_ENG_START_L,
                    getter: () => _EngStartLeft,
                    setter: v => _EngStartLeft = v,
                    padlock: GetLock(VariableType.OH_ENG_START_L),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.OH_ENG_START_R,
                    getter: () => _EngStartRight,
                    setter: v => _EngStartRight = v,
                    padlock: GetLock(VariableType.OH_ENG_START_R),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<double>(VariableType.ILS_DISTANCE_GLIDESLOPE,
                    getter: () => _IlsDistanceGlideslope,
                    setter: v => _IlsDistanceGlideslope = v,
                    padlock: GetLock(VariableType.ILS_DISTANCE_GLIDESLOPE),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<double>(VariableType.ILS_DISTANCE_LOCALIZER,
                    getter: () => _IlsDistanceLocalizer,
                    setter: v => _IlsDistanceLocalizer = v,
                    padlock: GetLock(VariableType.ILS_DISTANCE_LOCALIZER),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.ENGINE1_RUNNING,
                    getter: () => _IsEngine1_Running,
                    setter: v => _IsEngine1_Running = v,
                    padlock: GetLock(VariableType.ENGINE1_RUNNING),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.ENGINE2_RUNNING,
                    getter: () => _IsEngine2_Running,
                    setter: v => _IsEngine2_Running = v,
                    padlock: GetLock(VariableType.ENGINE2_RUNNING),
                    notifier: EnqueueFlightChange
                ),
                
                FlightVariable.Create<int>(VariableType.THROTTLE_FUEL_CUTOFF1,
                    getter: () => _FuelCutOff1,
                    setter: v => _FuelCutOff1 = v,
                    padlock: GetLock(VariableType.THROTTLE_FUEL_CUTOFF1),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.THROTTLE_FUEL_CUTOFF2,
                    getter: () => _FuelCutOff2,
                    setter: v => _FuelCutOff2 = v,
                    padlock: GetLock(VariableType.THROTTLE_FUEL_CUTOFF2),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.OH_PACK_L,
                    getter: () => _PackLeft,
                    setter: v => _PackLeft = v,
                    padlock: GetLock(VariableType.OH_PACK_L),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.OH_PACK_R,
                    getter: () => _PackRight,
                    setter: v => _PackRight = v,
                    padlock: GetLock(VariableType.OH_PACK_R),
                    notifier: EnqueueFlightChange
                ),

                #region Lights
                FlightVariable.Create<int>(VariableType.LIGHTS_TAXI,
                    getter: () => _LightTaxi,
                    setter: v => _LightTaxi = v,
                    padlock: GetLock(VariableType.LIGHTS_TAXI),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.LIGHT_MAIN_FIXED1,
                    getter: () => _LightMainFixed1,
                    setter: v => _LightMainFixed1 = v,
                    padlock: GetLock(VariableType.LIGHT_MAIN_FIXED1),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.LIGHTS_RWY1,
                    getter: () => _LightRwy1,
                    setter: v => _LightRwy1 = v,
                    padlock: GetLock(VariableType.LIGHTS_RWY1),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.LIGHTS_RWY2,
                    getter: () => _LightRwy2,
                    setter: v => _LightRwy2 = v,
                    padlock: GetLock(VariableType.LIGHTS_RWY2),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.LIGHT_MAIN_FIXED2,
                    getter: () => _LightMainFixed2,
                    setter: v => _LightMainFixed2 = v,
                    padlock: GetLock(VariableType.LIGHT_MAIN_FIXED2),
                    notifier: EnqueueFlightChange
                ),
                #endregion
                FlightVariable.Create<int>(VariableType.THROTTLE_TOGA,
                    getter: () => _TogaPushed,
                    setter: v => _TogaPushed = v,
                    padlock: GetLock(VariableType.THROTTLE_TOGA),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.SEATBELT,
                    getter: () => _SeatBelt,
                    setter: v => _SeatBelt = v,
                    padlock: GetLock(VariableType.SEATBELT),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.GEAR_IN_TRANSIT,
                    getter: () => _GearInTransit,
                    setter: v => _GearInTransit = v,
                    padlock: GetLock(VariableType.GEAR_IN_TRANSIT),
                    notifier: EnqueueFlightChange
                ),
                
                FlightVariable.Create<bool>(VariableType.COM1_ACTIVE,
                    getter: () => _Com1Active,
                    setter: v => _Com1Active = v,
                    padlock: GetLock(VariableType.COM1_ACTIVE),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.COM2_ACTIVE,
                    getter: () => _Com2Active,
                    setter: v => _Com2Active = v,
                    padlock: GetLock(VariableType.COM2_ACTIVE),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.COM1_FREQ_ACTIVE,
                    getter: () => _Com1FreqActive,
                    setter: v => _Com1FreqActive = v,
                    padlock: GetLock(VariableType.COM1_FREQ_ACTIVE),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.COM1_FREQ_STANDBY,
                    getter: () => _Com1FreqStandby,
                    setter: v => _Com1FreqStandby = v,
                    padlock: GetLock(VariableType.COM1_FREQ_STANDBY),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.COM2_FREQ_ACTIVE,
                    getter: () => _Com2FreqActive,
                    setter: v => _Com2FreqActive = v,
                    padlock: GetLock(VariableType.COM2_FREQ_ACTIVE),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<int>(VariableType.COM2_FREQ_STANDBY,
                    getter: () => _Com2FreqStandby,
                    setter: v => _Com2FreqStandby = v,
                    padlock: GetLock(VariableType.COM2_FREQ_STANDBY),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<double>(VariableType.ENG1_N2,
                    getter: () => _Eng1N2,
                    setter: v => _Eng1N2 = v,
                    padlock: GetLock(VariableType.ENG1_N2),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<double>(VariableType.ENG2_N2,
                    getter: () => _Eng2N2,
                    setter: v => _Eng2N2 = v,
                    padlock: GetLock(VariableType.ENG2_N2),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<double>(VariableType.GEN1_AMPS,
                    getter: () => _Gen1Amps,
                    setter: v => _Gen1Amps = v,
                    padlock: GetLock(VariableType.GEN1_AMPS),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<double>(VariableType.GEN2_AMPS,
                    getter: () => _Gen2Amps,
                    setter: v => _Gen2Amps = v,
                    padlock: GetLock(VariableType.GEN2_AMPS),
                    notifier: EnqueueFlightChange
                ),
                
                FlightVariable.Create<int>(VariableType.LIGHTS_STROBE,
                    getter: () => _Strobes,
                    setter: v => _Strobes = v,
                    padlock: GetLock(VariableType.LIGHTS_STROBE),
                    notifier: EnqueueFlightChange
                ),
                
                FlightVariable.Create<bool>(VariableType.STARTER1_SOLENOID,
                    getter: () => _StartSolenoid1,
                    setter: v => _StartSolenoid1 = v,
                    padlock: GetLock(VariableType.STARTER1_SOLENOID),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.STARTER2_SOLENOID,
                    getter: () => _StartSolenoid2,
                    setter: v => _StartSolenoid2 = v,
                    padlock: GetLock(VariableType.STARTER2_SOLENOID),
                    notifier: EnqueueFlightChange
                ),
                FlightVariable.Create<bool>(VariableType.FMA_TOGA,
                    getter: () => _FmaToga,
                    setter: v => _FmaToga = v,
                    padlock: GetLock(VariableType.FMA_TOGA),
                    notifier: EnqueueFlightChange
                ),
                
            ];
            
            // Locking the dictionary keeps GetProsimVariable from reading it mid-update.
            lock (_dataRefs)
            {
                foreach (var monitorVariable in monitorVariables)
                {
                    // Types already present are skipped, so running Connect again does not
                    // register or subscribe the same type twice.
                    if (!_dataRefs.ContainsKey(monitorVariable.VariableType))
                    {
                        // An interval of 0 falls back to 1000 ms.
                        var refVariableDataRef = _prosim.RegisterDataRef(monitorVariable.VariableType, monitorVariable.Interval == 0 ? 1000 : monitorVariable.Interval, true);
                        refVariableDataRef.Register();

                        if (monitorVariable.OnDataChange != null)
                        {
                            // Variables without an onDataChange callback are still registered but
                            // get no handler attached here.
                            refVariableDataRef.onDataChange += monitorVariable.OnDataChange.Invoke;
                        }
                        
                        _dataRefs.Add(monitorVariable.VariableType, refVariableDataRef);
                    }
                }
            }
            
            // If Disconnect was requested during registration, this stops before the broadcast
            // starts and before the service is marked ready; the registered references remain.
            if (_connectWorker.CancellationPending) return;
            // Created here rather than in the constructor, so monitor broadcasts begin only after
            // registration.
            _recurringNotifier = new RecurringNotifier(1000);
            _recurringNotifier.SetCallback(OnRecurringNotifier);
            _recurringNotifier.Start();
            
            // Set before OnReady fires, so listeners reacting to readiness already find status
            // recomputation enabled.
            _IsRegistered = true;
            OnReady.Emit(true);
            _flightStatusService.GetFlightStatus();

            Logger.Log("All DataRefs have been successfully registered and are valid.");
        }
        catch (Exception ex)
        {
            Logger.LogError("Error in FlightService DoWork", ex);
        }
    }

    /// <summary>
    /// Broadcasts altitude, heading, speeds, airports and position on flight/service/monitor under
    /// short keys, using the cached fields, so values are only as fresh as the last poll or
    /// callback.
    /// </summary>
    private void OnRecurringNotifier()
    {
        // Broadcast flight monitoring variables
        if (_IsRegistered)
        {
            socketManager.Broadcast(new WebSockMessage()
            {
                Topic = "flight/service/monitor",
                Payload = new
                {
                    alt=_Altitude,
                    hdg=_Heading,
                    ias=_SpeedIas,
                    tas=_SpeedTas,
                    dep=_Origin,
                    arr=_Destination,
                    alon=_Longitude,
                    alat=_Latitude
                }
            });
        }
    }

    /// <summary>
    /// Accepts either a VariableType or a string name, which is resolved through the simulator
    /// service; any other type throws ArgumentException. The polled handlers and the on-ground
    /// handler call it before storing the new value, so handlers reading properties during the
    /// event still see the old one.
    /// </summary>
    private void NotifyFlightChange(object variableType, object value, object oldValue = null, object data = null)
    {
        var variable = variableType switch
        {
            string stringVariable => _prosim.GetVariableType(stringVariable),
            VariableType enumVariable => enumVariable,
            _ => throw new ArgumentException("Invalid type for VariableType. Must be a string or VariableType."),
        };
        
        
        OnFlightVariableUpdated?.Invoke(this, new FlightChange()
        {
            VariableType = variable,
            Value = value,
            OldValue = oldValue,
            Data = data
        });
    }

    private void FlightMonitorServiceOnVariablePolled(object? sender, VariablePolledEventArgs e)
    {
    }
    
    private void OnDataChange_Latitude(object? value)
    {
        var val = Convert.ToDouble(value);
        if (val != this._Latitude)
        {
            NotifyFlightChange(VariableType.LATITUDE, val, this._Latitude);
            this._Latitude = val;
            DetermineFlightStatus();
        }
    }
    
    /// <summary>
    /// Exact double comparison means any change, however small, raises an event and triggers a
    /// status recomputation.
    /// </summary>
    private void OnDataChange_Altitude(object? value)
    {
        var val = Convert.ToDouble(value);
        if (val != this._Altitude)
        {
            NotifyFlightChange(VariableType.ALTITUDE, val, this._Altitude);
            this._Altitude = val;
            DetermineFlightStatus();
        }
    }

    private void OnDataChange_Longitude(object? value)
    {
        var val = Convert.ToDouble(value);
        if (val != this._Longitude)
        {
            NotifyFlightChange(VariableType.LONGITUDE, val, this._Longitude);
            this._Longitude = val;
            DetermineFlightStatus();
        }
    }

    /// <summary>
    /// Reported under MAGNETIC_HEADING, the same type it is polled with.
    /// </summary>
    private void OnDataChange_Heading(object? value)
    {
        var val = Convert.ToDouble(value);
        if (val != this._Heading)
        {
            NotifyFlightChange(VariableType.MAGNETIC_HEADING, val, this._Heading);
            this._Heading = val;
            DetermineFlightStatus();
        }
    }

    /// <summary>
    /// Indicated airspeed, polled every second; same pattern as the latitude handler.
    /// </summary>
    private void OnDataChange_SpeedIas(object? value)
    {
        var val = Convert.ToDouble(value);
        if (val != this._SpeedIas)
        {
            NotifyFlightChange(VariableType.SPEED_IAS, val, this._SpeedIas);
            this._SpeedIas = val;
            DetermineFlightStatus();
        }
    }
    
    /// <summary>
    /// Vertical speed feeds the status recomputation like the other polled values.
    /// </summary>
    private void OnDataChange_VerticalSpeed(object? value)
    {
        var val = Convert.ToDouble(value);
        if (val != this._VerticalSpeed)
        {
            NotifyFlightChange(VariableType.VERTICAL_SPEED, val, this._VerticalSpeed);
            this._VerticalSpeed = val;
            DetermineFlightStatus();
        }
    }
    
    private void OnDataChange_SpeedTas(object? value)
    {
        var val = Convert.ToDouble(value);
        if (val != this._SpeedTas)
        {
            NotifyFlightChange(VariableType.SPEED_TAS, val, this._SpeedTas);
            this._SpeedTas = val;
            DetermineFlightStatus();
        }
    }

    /// <summary>
    /// Ground speed, polled every second; same pattern as the latitude handler.
    /// </summary>
    private void OnDataChange_SpeedGround(object? value)
    {
        var val = Convert.ToDouble(value);
        if (val != this._SpeedGround)
        {
            NotifyFlightChange(VariableType.SPEED_GROUND, val, this._SpeedGround);
            this._SpeedGround = val;
            DetermineFlightStatus();
        }
    }
    
    /// <summary>
    /// The FMC service is loaded with the new plan before the change is raised, so event handlers
    /// already see it updated.
    /// </summary>
    private void OnDataChange_FlightPlan(object? value)
    {
        var flightPlan = Convert.ToString(value);
        if (flightPlan != _FlightPlan)
        {
            _fmcService.Load(flightPlan);
            NotifyFlightChange(VariableType.FLIGHT_PLAN, flightPlan, this._FlightPlan);
            this._FlightPlan = flightPlan;
            DetermineFlightStatus();
        }
    }
    
    /// <summary>
    /// Maps a condition name to a live value. Names must match exactly, and an unknown name logs a
    /// warning and returns null. IsEnginesRunning is true only when both engines run, and IsAtGate
    /// does a fresh stand lookup, returning its name or null.
    /// </summary>
    public object GetFlightCondition(string flightCondition)
    {
        switch (flightCondition)
        {
            case "CurrentFlightStatus":
                return CurrentFlightPhase;
            case "IsOnGround":
                return _IsOnGround;
            case "IsStandardQnh":
                return _IsStandardQnh;
            case "IsEngine1Running":
                return _IsEngine1_Running;
            case "IsEngine2Running":
                return _IsEngine2_Running;
            case "IsEnginesRunning":
                return _IsEngine1_Running && _IsEngine2_Running;
            case "IsVorLock":
                return _IsVorLoc;
            case "IsAtGate":
                return AtGate()?.Name;
            case "IsParked":
                return true;
            default:
                Logger.LogWarning($"Property {flightCondition} not found.");
                return null;
        } 
    }
    
    /// <summary>
    /// Resolves the airport around a position, only while on the ground. Coordinates not passed in
    /// are read from the data references at call time. Example: GetAirport() on the ground reads
    /// both values and asks the loader for an airport within 5.0 of them. Being airborne, finding
    /// no airport and errors all give null, so callers cannot tell these cases apart.
    /// </summary>
    private Airport? GetAirport(double? longitude = null, double? latitude = null, double distance = 5.0)
    {
        try
        {
            if (!_IsOnGround)
            {
                return null;
            }

            double longitudeVal = longitude ?? Convert.ToDouble(_prosim.ReadDataRef(VariableType.LONGITUDE));
            double latitudeVal = latitude ?? Convert.ToDouble(_prosim.ReadDataRef(VariableType.LATITUDE));
            var airport = _airportLoaderService.GetAirportByLatLong(latitudeVal, longitudeVal, distance);
            
            if (airport != null)
            {
                Logger.LogDebug($"Current airport is {airport?.ICAO} using position ({latitudeVal}, {longitudeVal})");
            }
            
            return airport;
        }
        catch (Exception e)
        {
            Logger.LogError($"Error determining current airport", e);
            return null;
        }
    }

    /// <summary>
    /// Reads the position once and passes the same fix to both GetAirport and the stand search,
    /// which is limited to the resolved airport with a radius of 5. Returns null when airborne,
    /// when no airport is found, or on error.
    /// </summary>
    private AirportPosition? AtGate()
    {
        try
        {
            if (!_IsOnGround)
            {
                return null;
            }

            var long_ = _prosim.ReadDataRef(VariableType.LONGITUDE);
            var lat_ = _prosim.ReadDataRef(VariableType.LATITUDE);

            var airport = GetAirport(longitude: Convert.ToDouble(long_), latitude: Convert.ToDouble(lat_));
            return airport == null ? null : _airportLoaderService.FindNearestPosition(airport.ICAO, Convert.ToDouble(lat_), Convert.ToDouble(long_), 5);
        }
        catch (Exception e)
        {
            Logger.LogError($"Error determining gate", e);
            return null;
        }
    }

    /// <summary>
    /// Returns the raw value of a registered reference only when its state is OK. Unregistered and
    /// not-ready types both give null, with the reason written to debug output. The lock covers
    /// only the lookup; the value is read outside it.
    /// </summary>
    public object? GetProsimVariable(VariableType variableType)
    {
        bool found;
        DataRef dataRef;
        lock (_dataRefs) found = _dataRefs.TryGetValue(variableType, out dataRef);
        if (found)
        {
            if (dataRef.DataRefState == DataRefStateEnum.OK)
            {
                return dataRef.value;
            }
            else
            {
                Debug.WriteLine($"DataRef {variableType} is not ready. Current state: {dataRef.DataRefState}");
                return null;
            }
        }
        else
        {
            Debug.WriteLine($"DataRef {variableType} not found.");
            return null;
        }
    }

    /// <summary>
    /// Called by every polled handler. It does nothing before registration and turns any exception
    /// into a warning, so a failing status computation cannot break the calling handler.
    /// </summary>
    public void DetermineFlightStatus()
    {
        if (_IsRegistered)
        {
            try
            {
                _flightStatusService.GetFlightStatus();
            }
            catch
            {
                Logger.LogWarning($"Failed to determine flight status");
            }
        }
    }
    
    /// <summary>
    /// Created and cleared only under _throttleLock by EnqueueFlightChange; null whenever no
    /// throttle window is open.
    /// </summary>
    private Timer _throttleTimer;
    /// <summary>
    /// Created in Connect_DoWork and disposed by both Disconnect and Dispose.
    /// </summary>
    private RecurringNotifier _recurringNotifier;
    
    /// <summary>
    /// Stops the timers and child services first, then ends the queue worker. CompleteAdding must
    /// come before Join, because the worker would otherwise wait in Take forever. The queue is
    /// disposed only after Join, so the worker never touches a disposed collection. CancelAsync
    /// does not wait for a registration still in progress.
    /// </summary>
    public void Dispose()
    {
        _throttleTimer?.Dispose();
        _fmcService?.Dispose();
        _radioService?.Dispose();
        _trafficService?.Dispose();
        _flightMonitorService?.Dispose();
        _recurringNotifier?.Dispose();
        _connectWorker?.CancelAsync();
        _connectWorker?.Dispose();
        _prosim.Connection.onDataRefsUpdated -= OnDataRefsUpdated;
        _statusQueue?.CompleteAdding();
        _statusWorker?.Join();
        _statusQueue?.Dispose();
        Logger.Dispose();
    }
}
