/*
 * Builds every service once, under a lock, in an order where each constructor gets the services it
 * depends on, and funnels their readiness events into one OnInitialized stream of (name, ready)
 * pairs. Initialize must run before StartAsync. StartAsync starts the web server, loads airports,
 * reads the license and connects to ProSim. When the web server's Connected event fires, the HTTP
 * routes are registered. When ProSim's connection event fires, its data-ref definitions are synced
 * into the configuration store and the announcement, flight and SimConnect services are started,
 * or stopped on disconnect. Stop tears the services down and disposes the logger.
 */
using LinqToDB;
using Licensing;
using Newtonsoft.Json;
using ProSimSDK;
using PrilaNor.Announcement;
using PrilaNor.Chatter;
using PrilaNor.Configuration;
using PrilaNor.Enums;
using PrilaNor.Flight;
using PrilaNor.Helper;
using PrilaNor.License;
using PrilaNor.Model;
using PrilaNor.Navigraph;
using PrilaNor.Prosim;
using PrilaNor.Simconnect;
using PrilaNor.Sound;
using PrilaNor.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinForms.OfflineLicensing;


namespace PrilaNor.Service
{
    public static class GlobalServices
    {
        /// <summary>
        /// Obtained eagerly at type initialization, unlike the other service properties, which stay
        /// null until Initialize assigns them.
        /// </summary>
        private static PrilaNor.Web.WebSocketManager WebSocketManager { get; set; } = PrilaNor.Web.WebSocketManager.GetInstance();
        private static GlobalWebServer? WebServer { get; set; }
        private static AircraftPositionService? AircraftPositionService { get; set; }
        private static ProsimService? ProsimService { get; set; }
        private static ConfigurationDataService? ConfigurationDataService { get; set; }
        private static ConfigurationService? ConfigurationService { get; set; }
        private static AirportLoaderService? AirportLoaderService { get; set; }
        private static SoundManager? SoundManager { get; set; }
        private static AnnouncementService? AnnouncementService { get; set; }
        private static TextToSpeechService? TextToSpeechService { get; set; }
        private static FlightService? FlightService { get; set; }
        private static LicenseService? LicenseService { get; set; }
        private static NavigraphService? NavigraphService { get; set; }
        private static SimconnectService? SimconnectService { get; set; }
        private static UpdateChecker? updateChecker { get; set; }
        private static ChatterService? chatterService { get; set; }
        /// <summary>
        /// Created at type initialization; in this class only its AllReady and ProgressChanged
        /// events are used, and both just log.
        /// </summary>
        public static ReadyCoordinator ReadyCoordinator { get; private set; } = new();
        private static PortalService? PortalService { get; set; }

        // 🔹 Event fired when initialization is complete
        public static readonly BehaviorEvent<(string event_name, bool ready)> OnInitialized = [];

        /// <summary>
        /// Emits each server update result produced by CheckForUpdates; the field below keeps the
        /// last result.
        /// </summary>
        public static readonly BehaviorEvent<UpdateCheckResult?> OnServerUpdateCheck = [];
        private static UpdateCheckResult? serverUpdateCheck;


        /// <summary>
        /// Same pattern as the server check, but for the client result emitted second by
        /// CheckForUpdates.
        /// </summary>
        public static readonly BehaviorEvent<UpdateCheckResult?> OnClientUpdateCheck = [];
        private static UpdateCheckResult? clientUpdateCheck;

        /// <summary>
        /// Created at type initialization so Initialize can log before any service exists; Stop
        /// disposes it as its very last step.
        /// </summary>
        private static LoggerService? Logger = new(nameof(GlobalServices));


        // 🔹 Thread-safety for initialization
        private static readonly object _initLock = new();
        /// <summary>
        /// Becomes true only at the end of the locked block, after every construction step has been
        /// attempted, whether or not each one succeeded.
        /// </summary>
        private static bool _initialized = false;

        public static void Initialize()
        {
            // Fast path that skips the lock once initialization has finished.
            if (_initialized) return;

            _initialized = false;
            // Subscribers see ("GlobalService.Initialize", false) before construction starts and
            // the matching true once the block completes.
            OnInitialized.Emit(("GlobalService.Initialize", false));

            Logger!.Log("🚀 Initializing global services...");

            lock (_initLock)
            {
                // Second check inside the lock: a caller that waited on the lock while another
                // finished initialization returns here instead of building everything twice.
                if (_initialized) return;

                // Wrap each initialization step in a safe executor
                TryInit(() => ReadyCoordinator.AllReady += OnAllReady, "ReadyCoordinator.AllReady event");
                TryInit(() => ReadyCoordinator.ProgressChanged += OnProgressChanged, "ReadyCoordinator.ProgressChanged event");

                // Comes first because ProsimService reads ProSimIP, and the SimConnect step reads
                // SimulatorType, from this singleton.
                TryInit(() => ConfigurationService = PrilaNor.Configuration.ConfigurationService.Instance, "ConfigurationService");
                TryInit(() => ConfigurationDataService = new ConfigurationDataService(), "ConfigurationDataService");

                TryInit(() =>
                {
                    // Created before the other services because most constructors below receive
                    // it; if this step throws, they are handed null.
                    WebServer = GlobalWebServer.GetInstance();
                    // Routes are registered every time Connected fires, whatever IsConnected
                    // holds, and the returned task is discarded, so this handler doesn't wait for
                    // registration.
                    WebServer.Connected.Subscribe((sender, args) =>
                    {
                        OnInitialized.Emit(("Webserver.Ready", args.IsConnected));
                        Logger!.Log("✅ Web server is listening.");
                        _ = RegisterRoutes();
                    });
                }, "WebServer");

                TryInit(() =>
                {
                    // If ConfigurationService is null, the null-conditional passes a null IP to
                    // the constructor.
                    ProsimService = new ProsimService(ConfigurationService?.GetConfigValue("GeneralConfig", "ProSimIP"), WebServer, WebSocketManager);
                    Logger!.Log("✅ ProsimService instance created.");
                }, "ProsimService");

                TryInit(() =>
                {
                    LicenseService = new LicenseService(WebServer);
                    Logger!.Log("✅ LicenseService instance created.");
                }, "LicenseService");

                TryInit(() =>
                {
                    NavigraphService = new NavigraphService(WebServer);
                    Logger!.Log("✅ NavigraphService instance created.");
                }, "NavigraphService");

                TryInit(() =>
                {
                    // Needs ProsimService, ConfigurationDataService and NavigraphService, so it
                    // must stay after the steps that build them.
                    AircraftPositionService = new AircraftPositionService(ProsimService, ConfigurationDataService, WebServer, NavigraphService);
                    Logger!.Log("✅ AircraftPositionService instance created.");
                }, "AircraftPositionService");

                TryInit(() =>
                {
                    AirportLoaderService = new AirportLoaderService(WebServer);
                    Logger!.Log("✅ AirportLoaderService instance created.");
                }, "AirportLoaderService");

                TryInit(() =>
                {
                    SoundManager = new SoundManager(WebServer);
                    Logger!.Log("✅ SoundManager instance created.");
                }, "SoundManager");

                TryInit(() =>
                {
                    // Depends on AirportLoaderService and NavigraphService being built above;
                    // AnnouncementService in the next step in turn needs this FlightService.
                    FlightService = new FlightService(ProsimService, WebServer, AirportLoaderService, WebSocketManager, NavigraphService);
                    Logger!.Log("✅ FlightService instance created.");
                }, "FlightService");

                TryInit(() =>
                {
                    AnnouncementService = new AnnouncementService(ProsimService, ConfigurationDataService, WebServer, FlightService);
                    Logger!.Log("✅ AnnouncementService instance created.");
                }, "AnnouncementService");

                TryInit(() =>
                {
                    // ProsimConnected drives the start and stop of dependent services; the
                    // null-conditional skips it silently if ProsimService failed to build.
                    ProsimService?.Connected.Subscribe(ProsimConnected);
                }, "ProsimService.Connected");

                TryInit(() =>
                {
                    // This inner try/catch logs its own message, so exceptions raised here never
                    // reach TryInit's handler.
                    try
                    {
                        string? simType = ConfigurationService!.GetConfigValue("GeneralConfig", "SimulatorType");
                        Logger!.Log($"Simulator type from config: {simType}");

                        // Parses case-insensitively, so "msfs2020" yields MSFS2020; a null or
                        // unknown value fails TryParse and falls back to SimType.None.
                        if (!Enum.TryParse<SimType>(simType, true, out var simTypeEnum))
                        {
                            simTypeEnum = SimType.None;
                        }

                        // Only these two values create a SimconnectService; any other leaves it
                        // null, and ProsimConnected then skips starting it.
                        if (simTypeEnum is SimType.MSFS2020 or SimType.P3d5)
                        {
                            SimconnectService = new SimconnectService(WebServer, simTypeEnum, WebSocketManager);
                            Logger!.Log("✅ SimconnectService instance created.");
                            // Nested TryInit, so a failing ChatterService is logged without
                            // discarding the SimconnectService just created.
                            TryInit(() =>
                            {
                                // Reuses the SimConnect handle of the service built on the line
                                // above.
                                chatterService = new ChatterService(NavigraphService, ConfigurationService, SimconnectService.simConnect);
                                Logger!.Log("✅ ChatterService instance created.");
                            }, "ChatterService");

                            SimconnectService?.OnConnected.Subscribe((sender, args) =>
                            {
                                OnInitialized.Emit(("SimconnectService.Connected", args));
                                Logger!.Log($"SimconnectService connected: {args}");
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger!.LogError("Failed to initialize SimconnectService", ex);
                    }
                }, "SimconnectService");

                TryInit(() =>
                {
                    updateChecker = new UpdateChecker(WebServer, WebSocketManager);
                    Logger!.Log("✅ UpdateChecker instance created.");
                }, "UpdateChecker");

                TryInit(() =>
                {
                    PortalService = PrilaNor.Web.PortalService.Instance;
                    PortalService?.OnAuthentication.Subscribe(OnPortalAuthentication);
                    Logger!.Log("✅ Portal Service instance created.");
                }, "PortalService");

                // Set even when some steps failed, so a later Initialize call returns early and
                // does not retry the null services.
                _initialized = true;
                OnInitialized.Emit(("GlobalService.Initialize", true));


                // Unlike the steps above, these subscriptions aren't wrapped in TryInit and
                // dereference with !, so they need ProsimService, LicenseService,
                // AirportLoaderService, NavigraphService, FlightService and AnnouncementService
                // all to have been built. This handler runs alongside ProsimConnected on the same
                // Connected event.
                ProsimService!.Connected.Subscribe((sender, args) =>
                {
                    OnInitialized.Emit(("ProsimService.Connected", args.Connected));
                    Logger!.Log($"ProsimService connected: {args}");
                });
                LicenseService!.OnLicenseLoaded.Subscribe((sender, args) =>
                {
                    OnInitialized.Emit(("LicenseService.Loaded", args.success));
                    Logger!.Log($"LicenseService loaded: {args.success}");
                });
                AirportLoaderService!.OnAirportsLoaded.Subscribe((sender, args) =>
                {
                    OnInitialized.Emit(("AirportLoaderService.Loaded", args));
                    Logger!.Log($"AirportLoaderService loaded: {args} airports");
                });
                NavigraphService!.OnReady.Subscribe((sender, args) =>
                {
                    OnInitialized.Emit(("NavigraphService.Ready", args));
                    Logger!.Log($"NavigraphService ready: {args}");
                });
                FlightService!.OnReady.Subscribe((sender, args) =>
                {
                    OnInitialized.Emit(("FlightService.Ready", args));
                    Logger!.Log($"FlightService ready: {args}");
                });
                // Reached through FlightService, so it also requires FlightService to have been
                // built.
                FlightService!.FmcService.OnReady.Subscribe((sender, args) =>
                {
                    OnInitialized.Emit(("FmcService.Ready", args));
                    Logger!.Log($"FmcService ready: {args}");
                });
                AnnouncementService!.IsRunning.Subscribe((sender, args) =>
                {
                    OnInitialized.Emit(("AnnouncementService.Ready", args));
                    Logger!.Log($"AnnouncementService ready: {args}");
                });
            }
        }

        private static void OnPortalAuthentication(object? sender, bool e)
        {
            Logger!.Log($"Portal authentication status changed: {e}");
        }

        /// <summary>
        /// Runs the server check, then the client check, one after the other; each result is stored
        /// in its field and then emitted, and both calls need updateChecker to exist.
        /// </summary>
        private static async Task CheckForUpdates()
        {
            // Check if we need to update
            serverUpdateCheck = await updateChecker!.IsServerUpdateAvailableAsync();
            OnServerUpdateCheck.Emit(serverUpdateCheck);

            clientUpdateCheck = await updateChecker!.IsClientUpdateAvailableAsync();
            OnClientUpdateCheck.Emit(clientUpdateCheck);
        }


        private static async Task RegisterRoutes()
        {

            // Triggers RestartAppHandler on a plain GET, which ends the current process after
            // replying.
            WebServer!.RegisterRoute("/global/restart", RestartAppHandler, EmbedIO.HttpVerbs.Get);

            WebServer.RegisterRoute("/global/flight-phase", FlightPhaseHandler, EmbedIO.HttpVerbs.Get);
            WebServer.RegisterRoute("/global/fmc-phase", FmcPhaseHandler, EmbedIO.HttpVerbs.Get);
            // The method switch answers any non-GET request that reaches this handler with 405 and
            // a plain-text body; GET returns every stored ProsimDefinition as JSON.
            WebServer.RegisterRoute("/global/datadefs", async (ctx, _) =>
            {
                var method = ctx.Request.HttpMethod.ToUpperInvariant();
                switch (method)
                {
                    case "GET":
                        await GlobalWebServer.Json(ctx, ConfigurationDataService!.GetAll<ProsimDefinition>(), HttpStatusCode.OK);
                        break;
                    default:
                        ctx.Response.StatusCode = 405;
                        await ctx.SendStringAsync("Method Not Allowed", "text/plain", Encoding.UTF8);
                        break;
                }
            }, EmbedIO.HttpVerbs.Get);
            WebServer.RegisterRoute("/global/config", async (ctx, _) =>
            {
                // Serializes the whole in-memory ConfigurationData object, not the rows in the
                // configuration table.
                await GlobalWebServer.Json(ctx, ConfigurationService!.ConfigurationData, HttpStatusCode.OK);
            }, EmbedIO.HttpVerbs.Get);

            // One path, three verbs: GET lists the stored configurations, POST inserts or replaces
            // one, DELETE removes one by name.
            WebServer.RegisterRoute("/configuration", ConfigurationHandler, EmbedIO.HttpVerbs.Get);
            WebServer.RegisterRoute("/configuration", ConfigurationPostHandler, EmbedIO.HttpVerbs.Post);
            WebServer.RegisterRoute("/configuration", ConfigurationDeleteHandler, EmbedIO.HttpVerbs.Delete);

            WebServer.RegisterRoute("/ping", async (ctx, _) =>
             {
                 ctx.Response.StatusCode = 200;
                 await ctx.SendStringAsync("pong", "text/plain", Encoding.UTF8);
             }, EmbedIO.HttpVerbs.Get);

            WebServer!.RegisterRoute("/version", async (ctx, _) =>
            {
                // Falls back to "0.0.0" when the entry assembly or its version is null.
                string version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
                await ctx.SendStringAsync(version, "text/plain", Encoding.UTF8);
            }, EmbedIO.HttpVerbs.Get);


            Logger!.Log("✅ Registered global HTTP routes.");
        }

        /// <summary>
        /// Requires an id query parameter and deletes every ConfigurationModel row whose ConfigName
        /// matches it, ignoring case; an id that matches nothing still gets success true.
        /// </summary>
        private static async Task ConfigurationDeleteHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            try
            {
                string? idStr = context.Request.QueryString["id"];
                // A missing or empty id sets status 400 and stops here, before any database
                // connection is opened.
                if (string.IsNullOrEmpty(idStr))
                {
                    context.Response.StatusCode = 400;
                    await GlobalWebServer.Json(context, new { error = "Missing 'id'" }, HttpStatusCode.OK);
                    return;
                }

                using var db = ConfigurationDataService!.CreateConnection();
                // Both sides are lower-cased before comparing, so an id of "Default" also deletes
                // a row named "default".
                await db.GetTable<ConfigurationModel>().DeleteAsync(x => x.ConfigName.ToLower() == idStr.ToLower());
                await GlobalWebServer.Json(context, new { success = true }, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                Logger!.LogError("❌ Exception during configuration handler", ex);
                await GlobalWebServer.Json(context, new { success = false, error = ex.Message }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Reads a ConfigurationModel from the JSON body, upserts it and echoes the stored payload
        /// back.
        /// </summary>
        private static async Task ConfigurationPostHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            try
            {
                var payload = await GlobalWebServer.ReadJsonBodyAsync<ConfigurationModel>(context);
                // A body that deserializes to null sets status 400 and returns before the database
                // is touched.
                if (payload == null)
                {
                    context.Response.StatusCode = 400;
                    await GlobalWebServer.Json(context, new { error = "Missing 'payload'" }, HttpStatusCode.OK);
                    return;
                }


                using var db = ConfigurationDataService!.CreateConnection();
                // Inserts a new row or overwrites the row with the same key, so posting an
                // existing configuration replaces it.
                await db.InsertOrReplaceAsync(payload);
                await GlobalWebServer.Json(context, payload, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                Logger!.LogError("❌ Exception during configuration handler", ex);
                await GlobalWebServer.Json(context, new { success = false, error = ex.Message }, HttpStatusCode.OK);
            }
        }

        private static async Task ConfigurationHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            try
            {
                using var db = ConfigurationDataService!.CreateConnection();
                // Loads the entire table synchronously into a list before serializing; an empty
                // table yields an empty JSON array.
                var results = db.GetTable<ConfigurationModel>().ToList();
                await GlobalWebServer.Json(context, results, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // Not found or error
                context.Response.StatusCode = 400;
                Logger!.LogError("❌ Exception during configuration handler", ex);
                await GlobalWebServer.Json(context, new { success = false, error = ex.Message }, HttpStatusCode.OK);
            }
        }

        private static async Task FlightPhaseHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            // Lists every FlightPhase value as Name, integer ID and the description from
            // EnumHelper; for example, a member declared as Taxi = 2 becomes Name "Taxi", ID 2.
            var phases = Enum.GetValues(typeof(FlightPhase)).Cast<FlightPhase>().Select(phase => new { Name = phase.ToString(), ID = (int)phase, Description = PrilaNor.Helper.EnumHelper.GetDescription(phase) }).ToList();
            await GlobalWebServer.Json(context, phases, HttpStatusCode.OK);
        }

        private static async Task FmcPhaseHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            // Same shape as FlightPhaseHandler, built from FlightFmcPhase instead.
            var phases = Enum.GetValues(typeof(FlightFmcPhase)).Cast<FlightFmcPhase>().Select(phase => new { Name = phase.ToString(), ID = (int)phase, Description = PrilaNor.Helper.EnumHelper.GetDescription(phase) }).ToList();
            await GlobalWebServer.Json(context, phases, HttpStatusCode.OK);
        }

        private static async Task RestartAppHandler(EmbedIO.IHttpContext context, Dictionary<string, string> parameters)
        {
            // The JSON reply is awaited first so the client gets its answer before the process
            // goes away.
            await GlobalWebServer.Json(context, new { success = true, message = "Restarting application..." }, HttpStatusCode.OK);
            // Application.Restart launches a new instance, and Environment.Exit(0) then ends this
            // one.
            Application.Restart();
            Environment.Exit(0);
        }

        private static void ProsimConnected(object? sender, SimulatorConnectionEvent e)
        {
            if (e.Connected)
            {
                // Marks data-ref descriptions as not ready while they are fetched and compared
                // with the store.
                OnInitialized.Emit(("ProsimService.DataRefDescriptions", false));

                // Needs an open ProSim Connection; it is dereferenced with ! right after the
                // Connected event.
                var dataRefDescriptions = ProsimService!.Connection!.getDataRefDescriptions();
                var storedDefinitionCount = ConfigurationDataService!.Count<ProsimDefinition>();
                // Only the counts are compared: for instance, 500 descriptions against 480 stored
                // rows triggers a save of all 500, while equal counts skip saving.
                if (dataRefDescriptions.Count() != storedDefinitionCount)
                {
                    var dataRefDescArray = dataRefDescriptions.Select(desc => new ProsimDefinition()
                    {
                        Name = desc.Name,
                        Description = desc.Description,
                        DataType = desc.DataType,
                        DataUnit = desc.DataUnit,
                        CanRead = desc.CanRead,
                        CanWrite = desc.CanWrite
                    }).ToArray();
                    // Maps each description to a ProsimDefinition and saves them all, passing Name
                    // as the key selector.
                    ConfigurationDataService!.SaveMany<ProsimDefinition, string>(dataRefDescArray, x => x.Name);
                }

                // Reports ready when ProSim returned at least one data-ref description.
                OnInitialized.Emit(("ProsimService.DataRefDescriptions", dataRefDescriptions.Count() >= 1));
                Logger!.Log($"✅ Prosim connected with {dataRefDescriptions.Count()} data references.");
                Logger!.Log("🚀 Starting AnnouncementService...");

                // Each start runs on the thread pool and is not awaited, so the three services
                // start concurrently and in no guaranteed order.
                _ = Task.Run(() => AnnouncementService!.Start());
                Logger!.Log("🚀 Starting FlightService...");

                _ = Task.Run(() => FlightService!.Connect());
                // SimconnectService exists only for MSFS2020 or P3d5, so it is started only in
                // that case.
                if (SimconnectService is not null)
                {
                    Logger!.Log("🚀 Starting SimconnectService...");

                    _ = Task.Run(() => SimconnectService!.Start());
                }
            }
            else
            {
                // On disconnect only the announcement and flight services are stopped;
                // SimconnectService is left running.
                Logger!.Log("🛑 Stopping AnnouncementService...");

                _ = Task.Run(() => AnnouncementService!.Stop());
                Logger!.Log("🛑 Stopping FlightService...");

                _ = Task.Run(() => FlightService!.Disconnect());
            }
        }

        /// <summary>
        /// Needs Initialize to have built these services, since each is dereferenced with !. There
        /// is no await, so it runs synchronously. ProSim is connected last, so ProsimConnected
        /// finds the other services already running.
        /// </summary>
        public static async Task StartAsync()
        {
            WebServer!.Start();


            AirportLoaderService!.LoadAirports();

            // Loads the license into LicenseService.License, which the next line dereferences and
            // validates.
            LicenseService!.GetLicense();
            // Validate the license
            if (!LicenseService!.License!.Validate())
            {
                // Invalid license
            }


            ProsimService!.Connect();
        }

        /// <summary>
        /// Shuts down in a fixed order: data store and SimConnect are disposed, Navigraph disposed,
        /// announcements stopped, flight and ProSim disconnected, and the web server stopped last.
        /// </summary>
        public static void Stop()
        {

            // ✅ Dispose services
            ConfigurationDataService?.Dispose();
            SimconnectService?.Dispose();
            NavigraphService?.Dispose();
            AnnouncementService?.Stop();
            FlightService?.Disconnect();
            ProsimService?.Disconnect();
            WebServer?.Stop();

            Logger!.Log("🛑 All services stopped.");
            // Disposed after the final log line, so it comes last in Stop.
            Logger?.Dispose();
        }

        private static void OnAllReady(object? sender, EventArgs e)
        {
            Logger!.Log("✅ All services are ready!");
        }

        /// <summary>
        /// Logs the tuple as a fraction; a progress of (3, 7) prints "3/7 services ready".
        /// </summary>
        private static void OnProgressChanged(object? sender, (int ready, int total) progress)
        {
            Logger!.Log($"🔄 Progress: {progress.ready}/{progress.total} services ready...");
        }

        /// <summary>
        /// Logs and swallows any exception from the step, so Initialize keeps going and whatever
        /// the step was assigning stays null.
        /// </summary>
        private static void TryInit(Action action, string description)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                Logger!.LogError($"Failed to initialize {description}", ex);
            }
        }

    }
}
