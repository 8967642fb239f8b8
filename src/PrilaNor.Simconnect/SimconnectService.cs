/*
 * Loads a simulator-specific SimConnect wrapper assembly by reflection when constructed, then
 * exposes its operations through one service, with most calls checked against a connection flag.
 * When the wrapper reports a connection change, the flag is updated and a status message is
 * broadcast to web socket clients. On connection, four client events are also mapped to simulator
 * event names. When the web server reports it is connected, HTTP routes are registered that
 * transmit those events or create parked aircraft. Aircraft creation requests draw ids from a
 * shared interlocked counter and are recorded in a concurrent dictionary, which the
 * object-assignment callback later updates with the simulator's object id.
 */
using PrilaNor.Helper;
using PrilaNor.Simconnect.Helper;
using PrilaNor.Simconnect.Helper.Delegates;
using PrilaNor.Simconnect.Helper.Enum;
using PrilaNor.Simconnect.Helper.Interface;
using PrilaNor.Simconnect.Helper.Model;
using PrilaNor.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO;
using PrilaNor.Enums;

namespace PrilaNor.Simconnect
{
    /// <summary>
    /// Provides an interface to interact with the Microsoft Flight Simulator SimConnect API.
    /// Manages connection, data requests, event transmission, object creation, and removal.
    /// </summary>
    public class SimconnectService : IDisposable
    {

        /// <summary>
        /// Set once in the constructor to the reflected wrapper instance, and every forwarding
        /// method calls through it.
        /// </summary>
        public ISimConnectWrapper simConnect;
        /// <summary>
        /// Written only by the OnConnected subscription; read by the guards that make most methods
        /// return early while disconnected.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Passes through to the wrapper's event, which Dispose also emits false on.
        /// </summary>
        public BehaviorEvent<bool> OnConnected => simConnect.OnConnected;
        public bool IsConnected => _isConnected;
        public event RecvAssignedObjectId OnAssignedObjectId;
        public event DataReceived OnDataRxEvent;
        /// <summary>
        /// Interlocked.Increment returns the new value, so the first id handed out is 901. Ids from
        /// 900 up are what AssignedObjectId treats as tracked.
        /// </summary>
        private int _nextRequestId = 900;
        /// <summary>
        /// Keyed by request id. Entries are added before the creation call and get their ObjectId
        /// filled in when the assignment callback arrives.
        /// </summary>
        private readonly ConcurrentDictionary<uint, TrackedAircraft> _trackedAircraft = new ConcurrentDictionary<uint, TrackedAircraft>();

        private bool _isDisposed;
        private LoggerService Logger = new LoggerService("Simconnect", 1000, 30000);
        private readonly GlobalWebServer _webServer;
        private readonly WebSocketManager _webSocketManager;
        private TugManager _tugManager;
        private SimType _simType;

        public SimType SimType
        {
            get { return _simType; }
        }
        

        /// <summary>
        /// Any failure while loading or instantiating the wrapper is logged and rethrown. A wrapper
        /// type that does not implement ISimConnectWrapper makes the `as` cast yield null, which is
        /// turned into an InvalidOperationException below.
        /// </summary>
        public SimconnectService(GlobalWebServer globalWebServer, SimType simType, WebSocketManager websocketManager)
        {
            _webServer = globalWebServer;
            _webSocketManager = websocketManager;
            _simType = simType;
            try
            {
                // Each case builds a path under the application's base directory. For example,
                // SimType.MSFS2020 resolves to DLLs/Msfs2020/PrilaNor.Simconnect.Msfs2020.dll. Any
                // value other than the two named types falls through to the generic wrapper.
                switch (simType)
                {
                    case SimType.P3d5:
                        string p3dWrapperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DLLs", "P3dv5", "PrilaNor.Simconnect.P3dv5.dll");
                        Logger.LogDebug("Attempting to load P3dV5 wrapper...", null);
                        Assembly p3dAssembly = Assembly.LoadFrom(p3dWrapperPath);
                        Type p3dWrapperType = p3dAssembly.GetType("PrilaNor.Simconnect.P3dV5.P3D5SimConnectWrapper");
                        simConnect = Activator.CreateInstance(p3dWrapperType) as ISimConnectWrapper;
                        Logger.LogDebug("Simconnect wrapper loaded.", null);
                        break;
                    case SimType.MSFS2020:
                        string msfsWrapperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DLLs", "Msfs2020", "PrilaNor.Simconnect.Msfs2020.dll");
                        Logger.LogDebug("Attempting to load MSFS2020 wrapper...", null);
                        Assembly msfsAssembly = Assembly.LoadFrom(msfsWrapperPath);
                        Type msfsWrapperType = msfsAssembly.GetType("PrilaNor.Simconnect.Msfs2020.Msfs2020SimConnectWrapper");
                        simConnect = Activator.CreateInstance(msfsWrapperType) as ISimConnectWrapper;
                        Logger.LogDebug("Simconnect wrapper loaded.", null);
                        break;
                    default:
                        Logger.LogDebug("Attempting to load default simconnect wrapper...", null);
                        string defaultWrapperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DLLs", "Simconnect", "PrilaNor.Simconnect.Generic.dll");
                        Assembly defaultAssembly = Assembly.LoadFrom(defaultWrapperPath);
                        Type defaultWrapperType = defaultAssembly.GetType("PrilaNor.Simconnect.Generic.GenericSimConnectWrapper");
                        simConnect = Activator.CreateInstance(defaultWrapperType) as ISimConnectWrapper;
                        Logger.LogDebug("Simconnect wrapper loaded.", null);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error loading SimConnect wrapper DLL", ex);
                // A bare throw keeps the original stack trace, so construction fails with the real
                // loading error.
                throw;
            }
            
            if (simConnect == null)
            {
                throw new InvalidOperationException("SimConnect wrapper could not be initialized.");
            }
            // Runs on every connection change. The flag must be set before RegisterSimConnect,
            // because that method returns early unless IsConnected is true, so on a disconnect
            // only the flag and the broadcast take effect.
            simConnect.OnConnected.Subscribe((sender, isConnected) =>
            {
                _isConnected = isConnected;
                Logger.Log("Simconnect connected");
                _webSocketManager.Broadcast(new WebSockMessage
                {
                    Topic = "status/simconnect",
                    Payload = new { isConnected }
                });
                RegisterSimConnect();
            });
            // Both wrapper events are re-raised through this service, so consumers never subscribe
            // to the wrapper directly.
            simConnect.DataRxEvent += DataRxEvent;
            simConnect.AssignedObjectId += AssignedObjectId;
            // The Task returned by RegisterRoutes is discarded here; it completes synchronously,
            // so nothing is lost.
            _webServer.Connected.Subscribe((sender, args) =>
            {
                if (args.IsConnected)
                {
                    RegisterRoutes();
                }
            });
        }
        /// <summary>
        /// Maps the client-side enum values to simulator event names. The HTTP handlers and
        /// TransmitEvent send those enum values, so the mapping has to exist before they are used.
        /// </summary>
        private void RegisterSimConnect()
        {
            if (!IsConnected) return;
            simConnect.MapClientEventToSimEvent(EventsEnum.PAUSE, "PAUSE_TOGGLE");
            simConnect.MapClientEventToSimEvent(EventsEnum.JETWAY, "TOGGLE_JETWAY");
            simConnect.MapClientEventToSimEvent(EventsEnum.BAGGAGE_LOADERS, "TOGGLE_RAMPTRUCK");
            simConnect.MapClientEventToSimEvent(EventsEnum.REFUELING, "REQUEST_FUEL_KEY");
        }
        /// <summary>
        /// Requests below 900 are left entirely to OnAssignedObjectId subscribers. The finally
        /// block raises that event in every case, including the early return and any logged
        /// exception.
        /// </summary>
        private void AssignedObjectId(AssignedObjectIdEventArgs data)
        {
            try
            {
                // Ignore anything <900 as those must be handled elsewhere. 900+ means we have tracked the aircraft
                if (data.RequestId < 900)
                    return;

                // Check if we have a request if so update it.
                if (_trackedAircraft.TryGetValue(data.RequestId, out var originalAircraft))
                {
                    // A fresh instance is built instead of mutating the stored one. TryUpdate only
                    // swaps it in if the dictionary still holds the same originalAircraft
                    // reference; if another thread replaced the entry meanwhile, the update is
                    // skipped. Example: request 901 from StartFlightPlan, assigned object 12345,
                    // ends up stored under 901 with ObjectId 12345.
                    var updatedAircraft = new TrackedAircraft
                    {
                        RequestId = originalAircraft.RequestId,
                        Title = originalAircraft.Title,
                        TailNumber = originalAircraft.TailNumber,
                        FlightNumber = originalAircraft.FlightNumber,
                        Plan = originalAircraft.Plan,
                        TouchAndGo = originalAircraft.TouchAndGo,
                        FlightPlanPosition = originalAircraft.FlightPlanPosition,
                        AirportId = originalAircraft.AirportId,
                        ObjectId = data.ObjectId // key field changed
                    };

                    // Atomically replace the original with the updated instance
                    _trackedAircraft.TryUpdate(data.RequestId, updatedAircraft, originalAircraft);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Error processing assigned object ID", e);
            }
            finally
            {
                OnAssignedObjectId?.Invoke(data);
            }
        }
        private void DataRxEvent(SimObjectDataEventArgs args)
        {
            OnDataRxEvent?.Invoke(args);
        }
        /// <summary>
        /// The parked-traffic route takes a POSTed JSON body; the service routes are plain GETs
        /// that carry no data.
        /// </summary>
        private Task RegisterRoutes()
        {
            // Routes for starting or stopping services at the airport / parking area.

            _webServer.RegisterRoute("/traffic/parked", SetParkedTrafficHandler, HttpVerbs.Post);
            _webServer.RegisterRoute("/services/jetway", ToggleJetwayHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/services/ramptruck", ToggleRampTruckHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/services/pause", PauseHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/services/fueltruck", FuelHandler, HttpVerbs.Get);
            return Task.CompletedTask;
        }
        /// <summary>
        /// This handler and the others below send their event with a data value of 1. They call the
        /// wrapper directly, so the IsConnected check in TransmitEvent does not apply to them.
        /// </summary>
        private async Task FuelHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            simConnect.TransmitEvent(EventsEnum.REFUELING, 1);
        }
        private async Task PauseHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            simConnect.TransmitEvent(EventsEnum.PAUSE, 1);
        }
        private async Task ToggleJetwayHandler(EmbedIO.IHttpContext context, Dictionary<string,string> parameters)
        {
            simConnect.TransmitEvent(Helper.Enum.EventsEnum.JETWAY, 1);
        }
        /// <summary>
        /// Returns a completed Task instead of being async; the effect is the same as the async
        /// handlers.
        /// </summary>
        private Task ToggleRampTruckHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            simConnect.TransmitEvent(Helper.Enum.EventsEnum.BAGGAGE_LOADERS, 1);
            return Task.CompletedTask;
        }
        /// <summary>
        /// The body is deserialized into AtcParkedAircraft and passed straight to the wrapper with
        /// SimConnectRequest.DATA as its request id. This bypasses the public
        /// CreateParkedAtcAircraft, so no tracking entry is made and no connection check runs.
        /// </summary>
        private async Task SetParkedTrafficHandler(EmbedIO.IHttpContext ctx, Dictionary<string, string> parameters)
        {
            var payload = await GlobalWebServer.ReadJsonBodyAsync<Helper.Model.AtcParkedAircraft>(ctx);
            simConnect.CreateParkedAtcAircraft(payload.Title, payload.TailNumber, payload.AirportId, Helper.Enum.SimConnectRequest.DATA);
        }
        /// <summary>
        /// Safe to call from several threads, because each call gets a distinct value. Successive
        /// calls return 901, 902, and so on. After int.MaxValue the counter wraps to int.MinValue,
        /// which the uint cast turns into 2147483648, still above 900.
        /// </summary>
        public uint GetNextRequestId()
        {
            return (uint)Interlocked.Increment(ref _nextRequestId);
        }
        public void Start()
        {
            simConnect.Start();
        }
        /// <summary>
        /// Each tuple gives a variable name, unit, data type and epsilon. The call is forwarded
        /// without a connection check.
        /// </summary>
        public void RegisterDefinition<T>(Enum dwId, IEnumerable<(string Name, string Unit, SimDataType Type, float Epsilon)> variables)
        {
            simConnect.RegisterDefinition<T>(dwId, variables);
        }
        /// <summary>
        /// Sends a flight plan for a simulated aircraft to the simulator by creating it.
        /// </summary>
        /// <param name="sTitle">SimObject Title</param>
        /// <param name="sTailNumber">Aircraft Aircraft.cfg Tail Number</param>
        /// <param name="iFlightNumber">A flight number, typically just 100</param>
        /// <param name="sPlan">Name of the AI Plan</param>
        /// <param name="dFlightPlanPosition">The percentage position in the flight you want to start the plan at, typically just 0.0</param>
        public void StartFlightPlan(string sTitle, string sTailNumber, int iFlightNumber, string sPlan, bool bTouchAndGo, float dFlightPlanPosition = 0)
        {
            // If we aren't connected don't try anything.
            if (!_isConnected)
            {
                // The connection check sits outside the try, so a disconnected call only logs a
                // warning.
                Logger.LogWarning("SimConnect not connected, cannot start flight plan.");
                return;
            }
            try
            {
                // The entry is added before the creation call, so it is already present if the
                // assignment callback arrives quickly. Only COMException is caught; other
                // exceptions propagate to the caller.
                uint requestId = GetNextRequestId();
                _trackedAircraft.TryAdd(requestId, new TrackedAircraft
                {
                    RequestId = requestId,
                    Title = sTitle,
                    TailNumber = sTailNumber,
                    FlightNumber = iFlightNumber,
                    Plan = sPlan,
                    TouchAndGo = bTouchAndGo,
                    FlightPlanPosition = dFlightPlanPosition
                });
                // The tracked request id is cast to the enum type the wrapper expects, so the same
                // number is sent as the request id.
                simConnect.AICreateEnrouteATCAircraft(sTitle, sTailNumber, iFlightNumber, sPlan, dFlightPlanPosition, bTouchAndGo, (Helper.Enum.DynamicSimRequestId)requestId);
            }
            catch (COMException ex)
            {
                Logger.LogError($"Error starting flight plan", ex);
            }
        }
        /// <summary>
        /// Creates an ATC-compatible parked aircraft at a given airport.
        /// </summary>
        public void CreateParkedAtcAircraft(string sTitle, string sTailNumber, string zAirportID)
        {
            // Unlike StartFlightPlan, the connection check here sits inside the try. The tracked
            // entry records only title, tail number and airport; flight number and plan stay at
            // their defaults.
            try
            {
                if (!_isConnected)
                {
                    Logger.LogWarning("SimConnect not connected, cannot create parked aircraft.");
                    return;
                }
                uint requestId = GetNextRequestId();
                _trackedAircraft.TryAdd(requestId, new TrackedAircraft
                {
                    RequestId = requestId,
                    Title = sTitle,
                    TailNumber = sTailNumber,
                    AirportId = zAirportID
                });
                simConnect?.CreateParkedAtcAircraft(sTitle, sTailNumber, zAirportID, (Helper.Enum.DynamicSimRequestId)requestId);
            }
            catch (COMException ex)
            {
                Logger.LogError($"Error creating parked aircraft", ex);
            }
        }
        /// <summary>
        /// Sends a flight plan for a simulated aircraft already created in simconnect via its objectId.
        /// </summary>
        /// <param name="ObjectID"></param>
        /// <param name="sPlan"></param>
        public void SetAircraftFlightPlan(uint ObjectID, string sPlan)
        {
            if (!_isConnected)
            {
                Logger.LogWarning("SimConnect not connected, cannot set flight plan.");
                return;
            }
            try
            {
                // A request id is consumed but no tracking entry is added. Any assignment reported
                // for this id therefore reaches only OnAssignedObjectId subscribers.
                uint requestId = GetNextRequestId();
                simConnect.SetAircraftFlightPlan(ObjectID, sPlan, (Helper.Enum.DynamicSimRequestId)requestId);
            }
            catch (COMException ex)
            {
                Logger.LogError($"Error setting flight plan for ObjectID {ObjectID}", ex);
            }
        }
        /// <summary>
        /// Creates a simulated object via simconnect.
        /// </summary>
        /// <param name="zTitle"></param>
        /// <param name="initPos">Altitude and location in the world, type SIMCONNECT_INITPOSITION</param>
        /// <param name="requestId">Request ID, typically just use the T enum from the request definition class for the object you are creating.</param>
        public void CreateSimulatedObject(string zTitle, SIMCONNECT_INITPOSITION initPos, Enum requestId)
        {
            if (!_isConnected)
            {
                Logger.LogWarning("SimConnect not connected, cannot create simulated object.");
                return;
            }
            try
            {
                // The request id comes from the caller rather than the counter. If its value is
                // below 900, AssignedObjectId leaves it entirely to subscribers.
                simConnect.CreateSimulatedObject(zTitle, initPos, requestId);
            }
            catch (COMException ex)
            {
                Logger.LogError("Error creating simulated object " + zTitle, ex);
            }
        }
        /// <summary>
        /// Writes the provided flight plan data to a specified file.
        /// </summary>
        public void WriteFlightPlan(string sPlanData, string sFilePath)
        {
            try
            {
                // Overwrites any existing file. Failures are logged and not rethrown, so the
                // caller gets no signal of a failed write.
                File.WriteAllText(sFilePath, sPlanData);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error writing flight plan to {sFilePath}", ex);
            }
        }
        /// <summary>
        /// Reads flight plan data from a specified file.
        /// </summary>
        public string ReadFlightPlan(string sFilePath)
        {
            try
            {
                // A missing file and a read error both return an empty string, so callers cannot
                // tell these apart from an empty file by the result alone.
                if (File.Exists(sFilePath))
                    return File.ReadAllText(sFilePath);

                Logger.Log("Flight Plan File Not Found: " + sFilePath);
                return "";
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error reading flight plan from {sFilePath}", ex);
                return "";
            }
        }
        /// <summary>
        /// Removes an AI-controlled object from the simulator using a given requestId
        /// </summary>
        public void AIRemoveObject(uint ObjectID, Enum requestId)
        {
            // This guard and the ones in TransmitEvent and both SetData overloads return silently,
            // without the warning that the creation methods log.
            if (!IsConnected) return;
            simConnect.AIRemoveObject(ObjectID, requestId);
        }
        /// <summary>
        /// Sets a simulator event with an optional data payload.
        /// </summary>
        /// <param name="newEvent"></param>
        /// <param name="data"></param>
        public void TransmitEvent(EventsEnum newEvent, uint data)
        {
            if (!IsConnected) return;
            simConnect.TransmitEvent(newEvent, data);
        }
        /// <summary>
        /// Sets a simulator data object with an optional data payload using request id
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="ObjectId"></param>
        /// <param name="data"></param>
        public void SetData(DefinitionsEnum definition, uint ObjectId, object data)
        {
            // This overload targets a specific simulator object id. The overload below passes only
            // the definition and data to the wrapper.
            if (!IsConnected) return;
            simConnect.SetData(definition, ObjectId, data);
        }
        /// <summary>
        /// Sets a simulator data object with an optional data payload.
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="data"></param>
        public void SetData(DefinitionsEnum definition, object data)
        {
            if (!IsConnected) return;
            simConnect.SetData(definition, data);
        }
        /// <summary>
        /// Safely releases SimConnect resources.
        /// </summary>
        public void Dispose()
        {
            // Emitting false runs the OnConnected subscription, which clears the connection flag
            // and broadcasts the disconnected status. This happens before the wrapper is disposed,
            // while it still exists.
            _isDisposed = true;
            OnConnected.Emit(false); // Emit that we are no longer connected before disposing this instance
            simConnect?.Dispose();
        }
    }
}
