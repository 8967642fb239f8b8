/*
 * Keeps one link to a ProSim simulator at a fixed IP address and shares it with the program and
 * with web clients. SDK callbacks drive the state: a connect stops retrying, clears the DataRef
 * cache, loads database info and DataRef descriptions, then broadcasts and emits on Connected. A
 * disconnect after an earlier success broadcasts and emits the opposite. A disconnect or a failed
 * Connect starts a 5-second timer that calls Connect until the link is up. Each time the web
 * server comes up, two GET routes are registered. Reads return null on failure, and registrations
 * share one cached DataRef per name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using EmbedIO;
using HtmlAgilityPack;
using ProSimSDK;
using PrilaNor.Enums;
using PrilaNor.Helper;
using PrilaNor.Prosim.Model;
using PrilaNor.Web;

namespace PrilaNor.Prosim
{
    public class ProsimService : IDisposable
    {
        private ProSimConnect connection;
        public ProSimConnect Connection => connection;
        private string ipAddress;
        private MainDatabaseInfo _databaseInfo;
        /// <summary>
        /// Stays false until the first successful connect; before that, disconnect callbacks
        /// neither broadcast nor emit, so startup failures are not reported to clients.
        /// </summary>
        private bool _hasEverConnected = false;
        /// <summary>
        /// Guards Connect against overlapping attempts, such as a timer tick arriving while a
        /// caller's Connect is still running.
        /// </summary>
        private bool _isConnecting = false;
        private readonly BehaviorEvent<SimulatorConnectionEvent> _connected = new BehaviorEvent<SimulatorConnectionEvent>();
        public BehaviorEvent<SimulatorConnectionEvent> Connected => _connected;

        private readonly LoggerService Logger = new LoggerService("ProsimService");
        /// <summary>
        /// Keyed by DataRef name; emptied on each connect and on Dispose.
        /// </summary>
        private ConcurrentDictionary<string, DataRef> _dataRefCache = new();

        /// <summary>
        /// Null until the first successful connect, then sorted by Description.
        /// </summary>
        public List<DataRefDescription> DataRefDescriptions;

        private readonly WebSocketManager _webSocketManager;
        private GlobalWebServer _webServer;

        /// <summary>
        /// Created in the constructor but not started there; OnDisconnect and a failing Connect
        /// start it, and OnConnected or a tick that sees a live link stops it.
        /// </summary>
        private System.Timers.Timer _retryTimer;
        private const int RetryInterval = 5000; // 5 seconds

        public ProsimService(
            string ipAddress,
            GlobalWebServer globalWebServer,
            WebSocketManager webSocketManager
        )
        {
            this.ipAddress = ipAddress;
            connection = new ProSimConnect();
            connection.onConnect += OnConnected;
            connection.onDisconnect += OnDisconnect;

            _webSocketManager = webSocketManager;

            _webServer = globalWebServer;
            // Routes are registered on every notification whose IsConnected is true, not only the
            // first one.
            _webServer.Connected.Subscribe(
                (sender, args) =>
                {
                    if (args.IsConnected)
                    {
                        RegisterRoutes();
                    }
                }
            );
            Logger.LogDebug("Prosim object created");

            _retryTimer = new System.Timers.Timer(RetryInterval);
            _retryTimer.Elapsed += RetryTimer_Tick;
            _retryTimer.AutoReset = true;
        }

        private void RetryTimer_Tick(object sender, EventArgs e)
        {
            // With AutoReset set, this runs every 5000 ms on a timer thread and only calls Connect
            // when the link is down and no attempt is in progress.
            if (!connection.isConnected && !_isConnecting)
            {
                Connect();
            }
            else if (connection.isConnected)
            {
                // Stop retrying once connected
                _retryTimer.Stop();
            }
        }

        private void OnDisconnect()
        {
            if (_hasEverConnected)
            {
                SendBroadcast("status/prosim", new { isConnected = false });
                _connected.Emit(new SimulatorConnectionEvent(false, _hasEverConnected));
                Logger.Log("Prosim is disconnected");
            }
            if (!_retryTimer.Enabled)
            {
                _retryTimer.Start();
            }
        }

        private async Task RegisterRoutes()
        {
            // The route passes the list as it stands at request time, which is null before the
            // first connect.
            _webServer.RegisterRoute(
                "/datarefs",
                async (ctx, _) =>
                {
                    await GlobalWebServer.Json(ctx, DataRefDescriptions, HttpStatusCode.OK);
                },
                HttpVerbs.Get
            );

            _webServer.RegisterRoute(
                "/datarefs/values",
                HandleDataRefValues,
                HttpVerbs.Get
            );
        }

        public async Task HandleDataRefValues(IHttpContext ctx, Dictionary<string, string> _)
        {
            // A missing address is reported as an error object with status 200, unlike a failed
            // scrape, which returns an empty list with status 500.
            if (string.IsNullOrEmpty(ipAddress))
            {
                await GlobalWebServer.Json(ctx, new { error = "ProSim IP address not configured." }, HttpStatusCode.OK);
                return;
            }

            try
            {
                // Reads ProSim's built-in SDK web page on port 8080 and turns the rows of its
                // first HTML table into JSON objects.
                string url = $"http://{ipAddress}:8080/sdk";
                HtmlWeb web = new HtmlWeb();
                HtmlDocument doc = await web.LoadFromWebAsync(url);

                HtmlNode table = doc.DocumentNode.SelectSingleNode("//table");
                // position()>1 skips the first row, taken as the header; when no data rows match,
                // SelectNodes gives null and the loop runs over an empty sequence.
                HtmlNodeCollection rows = table.SelectNodes(".//tr[position()>1]");
                List<object> result = new List<object>();
                foreach (HtmlNode row in rows ?? Enumerable.Empty<HtmlNode>())
                {
                    var cells = row.SelectNodes("./td");
                    // Columns are read by position, so a row with only three cells yields name,
                    // isWritable and unit, with the other three fields null. Every value is
                    // trimmed text, numbers and flags included.
                    result.Add(new
                    {
                        name = Cell(0),
                        isWritable = Cell(1),
                        unit = Cell(2),
                        value = Cell(3),
                        arrayIndex = Cell(4),
                        stringLength = Cell(5),
                    });
                    continue;

                    // A local function is a declaration, so its place after continue is legal; it
                    // captures this row's cells and returns null for a missing column or a row
                    // with no td cells.
                    string Cell(int index) =>
                        cells != null && index < cells.Count ? cells[index].InnerText.Trim() : null;
                }

                await GlobalWebServer.Json(ctx, result, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // Any failure, including an unreachable host or a page with no table element, ends
                // here with an empty list and status 500.
                Logger.LogError("Failed to read ProSim's data ref values", ex);
                await GlobalWebServer.Json(ctx, new List<object>(), HttpStatusCode.InternalServerError);
            }
        }


        private void SendBroadcast(string topic, object data)
        {
            _webSocketManager.Broadcast(
                new WebSockMessage() { Topic = topic, Payload = data }
            );
        }

        private void OnConnected()
        {
            // The callback is checked against isConnected, so a connect notification with a dead
            // link is reported as disconnected.
            if (connection.isConnected)
            {
                _retryTimer.Stop();
                _hasEverConnected = true;
                // Clearing the cache means later RegisterDataRef calls build new DataRef objects
                // instead of returning ones made before this connect.
                _dataRefCache.Clear();
                SendBroadcast("status/prosim", new { isConnected = true });
                Logger.Log("Prosim is connected.");
                // A failure here is logged but still followed by the Connected emit, leaving the
                // database info and descriptions as they were before.
                try
                {
                    _databaseInfo = connection.GetMainDatabaseInfo();
                    DataRefDescriptions = connection.getDataRefDescriptions().OrderBy(d => d.Description).ToList();
                }
                catch (Exception e)
                {
                    Logger.LogError("Failed to retrieve DataRef descriptions", e);
                }
                _connected.Emit(new SimulatorConnectionEvent(true, _hasEverConnected));
            }
            else
            {
                SendBroadcast("status/prosim", new { isConnected = false });
                _connected.Emit(new SimulatorConnectionEvent(false, _hasEverConnected));
            }
        }

        public ProsimMainDatabaseInfo DatabaseInfo
        {
            get
            {
                // Before any successful load this returns a default object whose IsAvailable is
                // false and whose strings are null; otherwise it copies the SDK fields into the
                // program's own model.
                if (_databaseInfo == null) return new ProsimMainDatabaseInfo();
                return new ProsimMainDatabaseInfo
                {
                    IsAvailable = _databaseInfo.IsAvailable,
                    Version = _databaseInfo.Version,
                    Timestamp = _databaseInfo.Timestamp,
                    SimulatorName = _databaseInfo.SimulatorName,
                    SimulatorPath = _databaseInfo.SimulatorPath,
                };
            }
        }

        public void Connect()
        {
            // Returns quietly when already connected or when another attempt is running.
            if (connection?.isConnected == true || _isConnecting)
                return;

            _isConnecting = true;
            try
            {
                connection.Connect(ipAddress, true);
            }
            catch (Exception ex)
            {
                // Stop then Start restarts the timer, so the next retry comes a full 5000 ms after
                // this failure; the exception itself is neither logged nor rethrown.
                _retryTimer.Stop();
                _retryTimer.Start();
            }
            finally
            {
                // Cleared in every case so the next tick or caller can try again.
                _isConnecting = false;
            }
        }

        public void Disconnect()
        {
            // Nothing happens when the link is already down.
            if (connection?.isConnected == true)
            {
                connection.Dispose();
            }
        }

        public void Dispose()
        {
            // The timer goes first so no tick can call Connect on a connection that is being
            // disposed.
            _retryTimer?.Stop();
            _retryTimer?.Dispose();

            // Dispose all cached DataRefs first
            foreach (var kvp in _dataRefCache)
            {
                try
                {
                    kvp.Value?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to dispose DataRef {kvp.Key}", ex);
                }
            }
            _dataRefCache.Clear();

            // Then dispose the connection, connected or not
            connection.onConnect -= OnConnected;
            // Handlers are detached before disposing the connection so that no later SDK callback
            // runs OnConnected or OnDisconnect, which would broadcast and restart the already
            // disposed timer.
            connection.onDisconnect -= OnDisconnect;
            connection.Dispose();

        }

        public string GetVariableName(VariableType variableType)
        {
            // Throws ArgumentException when the VariableType has no DataRef mapping;
            // GetVariableType is the reverse lookup with the same rule.
            return variableType.GetDataRef() ?? throw new ArgumentException("Invalid variable type", nameof(variableType));
        }

        public VariableType GetVariableType(string variableName)
        {
            return VariableTypeExtensions.FromDataRef(variableName) ?? throw new ArgumentException("Invalid variable name", nameof(variableName));
        }

        public object ReadDataRef(VariableType variableType)
        {
            // A null result covers three cases: no link, a VariableType without a DataRef, or a
            // read that threw; callers cannot tell them apart.
            if (!connection.isConnected)
                return null;

            string dataRef = variableType.GetDataRef();
            try
            {
                if (!connection.isConnected)
                    return null;
                    
                return dataRef is not null ? connection.ReadDataRef(dataRef) : null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to read DataRef {dataRef}", ex);
                Logger.LogDebug($"Prosim connection -> {connection.isConnected}");
                return null;
            }
        }

        public object ReadDataRef(string variable)
        {
            // Same rules as the VariableType overload, but the caller supplies the raw DataRef
            // name, and a null name returns null.
            if (!connection.isConnected)
                return null;

            try
            {
                if (!connection.isConnected)
                    return null;
                    
                return variable is not null ? connection.ReadDataRef(variable) : null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to read DataRef {variable}", ex);
                Logger.LogDebug($"Prosim connection -> {connection.isConnected}");
                return null;
            }
        }

        /// <summary>
        /// Registers (and caches) a DataRef with ProSim.
        /// </summary>
        /// <param name="dataRef">DataRef string (e.g. "sim/aircraft/autopilot/altitude").</param>
        /// <param name="interval">DataRef update interval in milliseconds.</param>
        /// <param name="register">Whether to register immediately or lazily.</param>
        public DataRef RegisterDataRef(string dataRef, int interval = 100, bool register = true)
        {
            // Blank or whitespace-only names throw ArgumentException, unlike the VariableType
            // overloads, which log failures instead of throwing.
            if (string.IsNullOrWhiteSpace(dataRef))
                throw new ArgumentException("DataRef cannot be null or empty.", nameof(dataRef));

            // Thread-safe cache: if it exists, return existing instance
            var cached = _dataRefCache.GetOrAdd(dataRef, key =>
            {
                try
                {
                    return new DataRef(key, interval, connection, register);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Failed to register DataRef {key}", ex);
                    // Returning null stores a null entry; the removal that follows matches key and
                    // value together through ICollection, so only that null entry goes and a valid
                    // DataRef stored meanwhile by another thread stays.
                    return null;
                }
            });
            // A DataRef that failed is not kept, so that the next call tries again.
            if (cached == null)
                ((ICollection<KeyValuePair<string, DataRef>>)_dataRefCache).Remove(new KeyValuePair<string, DataRef>(dataRef, null));
            return cached;
        }

        public DataRef RegisterDataRef(VariableType variableType, int interval = 100, bool register = true)
        {
            try
            {
                string dataRef = variableType.GetDataRef();

                // This ArgumentException, like any other failure here, is caught below and turned
                // into a logged null result.
                if (dataRef == null)
                    throw new ArgumentException($"Invalid VariableType; no associated DataRef.", nameof(variableType));

                return RegisterDataRef(dataRef, interval, register);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to register DataRef for VariableType {variableType}", ex);
                return null;
            }
        }

        /// <summary> 
        /// Registers a callback to be invoked when a specific DataRef changes 
        /// </summary> 
        /// <param name="variableType"> The VariableType associated with the DataRef 
        /// </param> 
        /// <param name="interval">The refresh interval in milliseconds for checking if the DataRef has changed.</param>
        public void RegisterDataRef(VariableType variableType, Action<object> onChange = null, int interval = 100, bool register = true)
        {
            try
            {
                var dataRef = variableType.GetDataRef();
                if (dataRef == null)
                    throw new ArgumentException("Invalid VariableType; no associated DataRef.", nameof(variableType));

                DataRef dr = RegisterDataRef(dataRef, interval, register);
                // Each call adds another handler to the shared cached DataRef, so registering the
                // same VariableType twice runs two callbacks per change.
                dr.onDataChange += (@ref) =>
                {
                    // Updates whose state is not OK are dropped, so onChange only sees values from
                    // a good read; a null onChange makes the handler do nothing.
                    if (@ref is null || @ref.DataRefState != DataRefStateEnum.OK)
                        return;
                    if (@ref.DataRefState == DataRefStateEnum.OK)
                    {
                        onChange?.Invoke(@ref.value);
                    }
                };
            }
            catch (Exception ex)
            {
                // Failures end in a log entry only; the method returns nothing the caller could
                // check.
                Logger.LogError($"Failed to register DataRef for VariableType {variableType}", ex);
                return;
            }
        }
    }
}
