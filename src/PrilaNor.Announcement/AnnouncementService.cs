/*
 * Plays configured announcements on audio devices when the current flight or FMC phase, simulator
 * datarefs and flight conditions match, and serves HTTP routes to manage sound files and to play
 * or stop an announcement by hand. Announcements are read from the database into an in-memory
 * list, each with its own audio player, and the data service's create, change and delete events
 * keep that list in step. Dataref updates and phase changes call CheckAnnouncements, which filters
 * the list by phase and evaluates conditions. It then either schedules a delayed, cancellable
 * start tracked in _pendingStarts, or stops and cancels announcements whose conditions no longer
 * hold. Start reloads the list and runs a background worker that registers every dataref the
 * announcements use; Stop and Dispose release players and dataref handlers. Four locks guard
 * shared state: _checkLock serialises checks, _announcementsLock guards the list, and the
 * _dataRefs dictionary and _pendingStarts each serve as their own lock.
 */
using EmbedIO;
using HttpMultipartParser;
using LinqToDB;
using ProSimSDK;
using PrilaNor.Announcement.Model;
using PrilaNor.Configuration;
using PrilaNor.Enums;
using PrilaNor.Fmc.Event;
using PrilaNor.Flight;
using PrilaNor.Flight.Event;
using PrilaNor.Helper;
using PrilaNor.Prosim;
using PrilaNor.Sound;
using PrilaNor.Web;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static System.Collections.Specialized.BitVector32;
using static PrilaNor.Helper.LoggerService;

namespace PrilaNor.Announcement
{
    public class AnnouncementService : IDisposable
    {
        LoggerService Logger = new LoggerService("AnnouncementService");
        LoggerService AudioLogger = new LoggerService("AnnouncementAudioPlayer");

        /// <summary>
        /// Start emits true here and Stop emits false.
        /// </summary>
        public readonly BehaviorEvent<bool> IsRunning = new BehaviorEvent<bool>();

        private ProsimService _prosim;
        private FlightService _flightService;
        private readonly Dictionary<string, AnnouncementModel> _announcementConfigs = new Dictionary<string, AnnouncementModel>();
        /// <summary>
        /// Keyed by dataref name, so announcements that read the same dataref share one
        /// registration; the dictionary object is also the lock for every access to it.
        /// </summary>
        private Dictionary<string, DataRef> _dataRefs = new Dictionary<string, DataRef>();
        WebSocketManager _webSocket = WebSocketManager.GetInstance();
        private BackgroundWorker _announcementsWorker;
        /// <summary>
        /// Raised only on the scheduled path, on a thread-pool thread, just before playback starts;
        /// manual play through the HTTP route does not raise it.
        /// </summary>
        public Action<AnnouncementModel> OnAnnouncementPlaying;
        private GlobalWebServer _webServer;
        private ConfigurationDataService _configurationDataService;
        private readonly AnnouncementsDataService _handler;
        /// <summary>
        /// Every SoundFile is resolved against this folder, both when it is played and in the
        /// upload, rename and delete routes.
        /// </summary>
        private string path;
        /// <summary>
        /// The announcement last started through the play route; the stop route acts only when its
        /// id matches this one.
        /// </summary>
        private AnnouncementModel _announcement;
        /// <summary>
        /// Latest phase events; while they are still null, CheckAnnouncements treats both phases as
        /// Unknown.
        /// </summary>
        private FlightStatusChangedEventArgs _flightPhase;
        private FmcPhaseChangedEventArgs _fmcPhase;

        /// <summary>
        /// Field initialisers run before this body, so the announcements list and the locks
        /// declared further down already exist when LoadConfig runs here. The worker is only
        /// created, not started; Start runs it.
        /// </summary>
        public AnnouncementService(ProsimService prosimService, ConfigurationDataService configurationDataService, GlobalWebServer globalWebServer, FlightService flightService)
        {
            _prosim = prosimService;
            _prosim.Connection.onDataRefsUpdated += OnDataRefsUpdated;
            _configurationDataService = configurationDataService;
            _webServer = globalWebServer;
            _IsReady = false;
            _flightService = flightService;
            _flightService.FlightStatusService.OnFlightPhaseUpdated.Subscribe(OnFlightPhaseUpdated);
            _flightService.FmcService.OnFmcPhaseChanged.Subscribe(FlightFmcUpdated);
            // Sound files live under the machine-wide application data folder, so every user of
            // the machine sees the same set.
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrilaNor", "Announcements");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            _handler = new AnnouncementsDataService(_configurationDataService);
            _handler.OnAnnouncementCreated.Subscribe(OnAnnouncementCreated);
            _handler.OnAnnouncementChanged.Subscribe(OnAnnouncementChanged);
            _handler.OnAnnouncementDeleted.Subscribe(OnAnnouncementDeleted);
            // Routes are registered each time the web server reports a connection, not once at
            // construction.
            _webServer.Connected.Subscribe((sender, args) =>
            {
                if (args.IsConnected)
                {
                    RegisterRoutes();
                }
            });
            Logger.Log("Announcement Service initialized");
            // Fills the cache at construction, so checks fired by early dataref or phase events
            // already have announcements to evaluate.
            LoadConfig();
            _announcementsWorker = new BackgroundWorker();
            _announcementsWorker.WorkerSupportsCancellation = true;
            _announcementsWorker.DoWork += Announcements_DoWork;
        }

        // When an announcement is changed, replace it in the cached list (without dup) and force an immediate re-check
        private void OnAnnouncementChanged(object sender, AnnouncementModel e)
        {
            if (e == null) return;
            // A change is stored the same way as a create; the full check (false) then evaluates
            // the new version's datarefs and conditions at once.
            UpsertAnnouncement(e, isUpdate: true);
            CheckAnnouncements(skipConditionChecks: false);
        }

        // When an announcement is deleted, remove it from cache and force a check to evaluate removal
        private void OnAnnouncementDeleted(object sender, int id)
        {
            RemoveAnnouncement(id);
            CheckAnnouncements(skipConditionChecks: false);
        }

        // When an announcement is created, add it to cache and force a check
        private void OnAnnouncementCreated(object sender, AnnouncementModel e)
        {
            if (e == null) return;
            UpsertAnnouncement(e, isUpdate: false);
            CheckAnnouncements(skipConditionChecks: false);
        }

        // Helper: load full announcement from DB and replace/add in cache without duplicate
        private void UpsertAnnouncement(AnnouncementModel model, bool isUpdate)
        {
            try
            {
                AnnouncementModel dbModel = null;
                using (var db = _configurationDataService.CreateConnection())
                {
                    // The row is read again by id, together with its DataRefs and Conditions, so
                    // the cached entry carries both collections that CheckAnnouncements evaluates.
                    dbModel = db.GetTable<AnnouncementModel>()
                                .LoadWith(a => a.DataRefs)
                                .LoadWith(a => a.Conditions)
                                .Where(a => a.Id == model.Id)
                                .FirstOrDefault();
                }

                // When no row matches the id, the cache is left untouched.
                if (dbModel == null) return;

                // Prepare model (audio player, reset state)
                PrepareAnnouncement(dbModel);

                lock (_announcementsLock)
                {
                    var idx = announcements.FindIndex(a => a.Id == dbModel.Id);
                    if (idx >= 0)
                    {
                        // Dispose/stop the previous audio player if playing
                        var prev = announcements[idx];
                        // The pending start is keyed by id, so cancelling it stops a delayed task
                        // from later starting the replaced object's player.
                        CancelPendingStart(prev);
                        prev.AudioPlayer?.Stop();
                        prev.AudioPlayer?.Dispose();
                        dbModel.HasPlayed = false;
                        announcements[idx] = dbModel;
                    }
                    else
                    {
                        announcements.Add(dbModel);
                    }
                }

                // Ensure dataRefs registered for new/updated announcement
                EnsureDataRefsRegistered(dbModel);
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, is only logged, and the cache keeps its
                // previous entry.
                Logger.LogError($"Failed to upsert announcement {model?.Id}", ex);
            }
        }

        // Cancel any pending start, then remove an announcement by id from the in-memory list and stop playback if needed
        private void RemoveAnnouncement(int id)
        {
            try
            {
                // The pending start is cancelled before the entry leaves the list, so a delayed
                // task cannot start the removed announcement's player afterwards.
                lock (_pendingStarts)
                {
                    if (_pendingStarts.TryGetValue(id, out var cts))
                    {
                        try { cts.Cancel(); } catch { }
                        _pendingStarts.Remove(id);
                    }
                }

                lock (_announcementsLock)
                {
                    var idx = announcements.FindIndex(a => a.Id == id);
                    if (idx >= 0)
                    {
                        var removed = announcements[idx];
                        removed.AudioPlayer?.Stop();
                        removed.AudioPlayer?.Dispose();
                        announcements.RemoveAt(idx);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to remove announcement {id}", ex);
            }
        }

        // Prepare announcement with audio player and reset state
        private void PrepareAnnouncement(AnnouncementModel a)
        {
            // Every cached announcement leaves here with a fresh, non-null AudioPlayer and
            // HasPlayed false. CheckAnnouncements and ScheduleAnnouncementPlay read
            // AudioPlayer.IsPlaying without a null check.
            a.HasPlayed = false;
            a.AudioPlayer?.Dispose();
            a.AudioPlayer = new AudioPlayer(a.Device, AudioLogger);
        }

        // Register any datarefs used by the announcement into the global registry (if needed)
        private void EnsureDataRefsRegistered(AnnouncementModel a)
        {
            // Only names not already in _dataRefs are registered, so an announcement that reuses a
            // known dataref adds no second handler.
            if (a?.DataRefs == null) return;
            lock (_dataRefs)
            {
                foreach (var dataRefConfig in a.DataRefs)
                {
                    if (!_dataRefs.ContainsKey(dataRefConfig.DataRef))
                    {
                        try
                        {
                            // If registration throws, nothing is added for that name, so the next
                            // upsert that uses it tries again; the other datarefs in the loop
                            // still go ahead.
                            var d = _prosim.RegisterDataRef(dataRefConfig.DataRef, 1000, false);
                            d.onDataChange += DataRef_onDataChange;
                            _dataRefs.Add(dataRefConfig.DataRef, d);
                            if (!d.registered) d.Register();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Failed registering dataref {dataRefConfig.DataRef}", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dataref updates run the full check, with conditions, across every announcement in the
        /// current phase.
        /// </summary>
        private void OnDataRefsUpdated()
        {
            CheckAnnouncements();
        }

        /// <summary>
        /// Phase changes only consider announcements that have no datarefs and no conditions
        /// (skipConditionChecks true); conditioned ones wait for the next dataref update.
        /// </summary>
        private void OnFlightPhaseUpdated(object sender, FlightStatusChangedEventArgs e)
        {
            _flightPhase = e;
            CheckAnnouncements(true);
        }

        private void FlightFmcUpdated(object sender, FmcPhaseChangedEventArgs e)
        {
            _fmcPhase = e;
            CheckAnnouncements(true);
        }

        /// <summary>
        /// Sound-file routes are handled in this class; the CRUD routes for announcement records go
        /// to the data service.
        /// </summary>
        private async Task RegisterRoutes()
        {
            _webServer.RegisterRoute("/announcements/sounds", AnnouncementSoundsUploadHandler, HttpVerbs.Post);
            _webServer.RegisterRoute("/announcements/sounds", AnnouncementSoundsPatchHandler, HttpVerbs.Patch);
            _webServer.RegisterRoute("/announcements/sounds", AnnouncementSoundsHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/announcements/sounds/:filename", AnnouncementSoundsDeleteHandler, HttpVerbs.Delete);

            _webServer.RegisterRoute("/announcements", _handler.GetAllHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/announcements", _handler.PostHandler, HttpVerbs.Post);
            _webServer.RegisterRoute("/announcements/player/play/:id", AnnouncementPlayHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/announcements/player/stop/:id", AnnouncementStopHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/announcements/:id", _handler.GetAnnouncementHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/announcements/:id", _handler.PatchHandler, HttpVerbs.Patch);
            _webServer.RegisterRoute("/announcements/:id", _handler.DeleteHandler, HttpVerbs.Delete);
            Logger.LogDebug("Announcement routes registered");
        }


        /// <summary>
        /// Always answers 200 with an empty JSON object, even when the id is missing or does not
        /// match _announcement.
        /// </summary>
        private async Task AnnouncementStopHandler(IHttpContext context, Dictionary<string, string> parameters)
        {
            if (_announcement != null && parameters.TryGetValue("id", out var idStr) && int.TryParse(idStr, out int id) && id == _announcement.Id)
            {
                _announcement.AudioPlayer.Stop();
                _announcement.AudioPlayer.Dispose();
                // A new player replaces the disposed one, so later checks that read
                // AudioPlayer.IsPlaying on this cached announcement still find an object.
                _announcement.AudioPlayer = new AudioPlayer(_announcement.Device, AudioLogger);
            }
            await GlobalWebServer.Json(context, new { }, HttpStatusCode.OK);
        }

        private async Task AnnouncementPlayHandler(IHttpContext context, Dictionary<string, string> parameters)
        {
            try
            {
                // A missing id, a non-numeric id or an id of zero or less is answered with 400
                // before any playback is touched.
                if (!parameters.TryGetValue("id", out var idStr) || !int.TryParse(idStr, out int id) || id <= 0)
                {
                    context.Response.StatusCode = 400;
                    await context.SendStringAsync("Invalid or missing ID", "text/plain", Encoding.UTF8);
                    return;
                }

                Logger.LogDebug($"Manual play request for announcement ID {id}");

                // Whatever was last played by hand is stopped first, so only one manual
                // announcement plays at a time through this route.
                if (_announcement != null)
                {
                    _announcement.AudioPlayer?.Stop();
                    _announcement.AudioPlayer?.Dispose();
                }

                AnnouncementModel found;
                lock (_announcementsLock)
                {
                    // Buscar en la lista ya cargada
                    found = announcements.FirstOrDefault(f => f.Id == id);
                }

                if (found == null)
                {
                    context.Response.StatusCode = 404;
                    await context.SendStringAsync("Announcement not found", "text/plain", Encoding.UTF8);
                    return;
                }

                _announcement = found;

                _announcement.AudioPlayer?.Dispose();
                // A fresh player for each manual play means the started and stopped handlers below
                // are attached once per player and are not stacked across requests.
                _announcement.AudioPlayer = new AudioPlayer(_announcement.Device, AudioLogger);

                _announcement.AudioPlayer.OnAudioStarted += AudioPlayer_OnAudioStarted;
                _announcement.AudioPlayer.OnAudioStopped += AudioPlayer_OnAudioStopped;

                if (_announcement.Loop)
                {
                    // Volume is a 0–100 percentage scaled to a fraction; for example, Volume 75
                    // gives 0.75f.
                    _announcement.AudioPlayer.PlayLoop(Path.Combine(path, _announcement.SoundFile), _announcement.Volume / 100f);
                }
                else
                {
                    _announcement.AudioPlayer.PlayOnce(Path.Combine(path, _announcement.SoundFile), _announcement.Volume / 100f);
                }

                await GlobalWebServer.Json(context, new { }, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                // Errors are answered as 500 with the exception message in plain text.
                context.Response.StatusCode = 500;
                await context.SendStringAsync("Error retrieving announcement: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }

        /// <summary>
        /// Player events from manual playback broadcast the file name only. The scheduled path
        /// broadcasts the announcement id on the same topics, through Announcement_OnPlay and
        /// Announcement_OnStop.
        /// </summary>
        private void AudioPlayer_OnAudioStopped(AudioEventArgs obj)
        {
            _webSocket.Broadcast(new WebSockMessage
            {
                Topic = "announcement/stopped",
                Payload = new { file = Path.GetFileName(obj.FileName) }
            });
        }

        /// <summary>
        /// Sent by the scheduled path just before the player starts, with the announcement id as
        /// payload.
        /// </summary>
        private void Announcement_OnPlay(AnnouncementModel a)
        {
            _webSocket.Broadcast(new WebSockMessage
            {
                Topic = "announcement/playing",
                Payload = new { id = a.Id }
            });
        }

        private void Announcement_OnStop(AnnouncementModel a)
        {
            _webSocket.Broadcast(new WebSockMessage
            {
                Topic = "announcement/stopped",
                Payload = new { id = a.Id }
            });
        }

        private void AudioPlayer_OnAudioStarted(AudioEventArgs obj)
        {
            _webSocket.Broadcast(new WebSockMessage
            {
                Topic = "announcement/playing",
                Payload = new { file = Path.GetFileName(obj.FileName) }
            });
        }

        /// <summary>
        /// Returns bare file names, without the folder, for every file in the sounds folder.
        /// </summary>
        private Task AnnouncementSoundsHandler(IHttpContext context, Dictionary<string, string> parameters)
        {
            var files = Directory.GetFiles(path);
            return context.SendDataAsync(files.Select(Path.GetFileName).ToArray());
        }

        private async Task AnnouncementSoundsUploadHandler(IHttpContext context, Dictionary<string, string> parameters)
        {
            try
            {
                var contentType = context.Request.Headers["Content-Type"];
                // For "multipart/form-data; boundary=XyZ", the split on ';' yields "
                // boundary=XyZ". That part trimmed starts with "boundary=", and the split on '='
                // leaves "XyZ".
                string boundary = contentType?.Split(';')
                    .FirstOrDefault(h => h.Trim().StartsWith("boundary="))?.Split('=')[1];

                if (string.IsNullOrEmpty(boundary))
                {
                    context.Response.StatusCode = 400;
                    await context.SendStringAsync("Invalid multipart form data.", "text/plain", Encoding.UTF8);
                    return;
                }

                var parser = await MultipartFormDataParser.ParseAsync(context.Request.InputStream, boundary);
                // Only the first uploaded file is stored; any further files in the form are
                // ignored.
                var file = parser.Files.FirstOrDefault();

                if (file == null)
                {
                    context.Response.StatusCode = 400;
                    await context.SendStringAsync("No file uploaded.", "text/plain", Encoding.UTF8);
                    return;
                }

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                // Path.GetFileName drops any directory part the client sent; for example,
                // "sub/dir/chime.wav" becomes "chime.wav", which is stored directly in the sounds
                // folder.
                string safeFileName = Path.GetFileName(file.FileName);
                string filePath = Path.Combine(path, safeFileName);

                // FileMode.Create overwrites an existing file of the same name.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    await file.Data.CopyToAsync(fileStream);
                }

                await GlobalWebServer.Json(context, new { success = true, file = safeFileName }, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await context.SendStringAsync("File upload failed: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }

        private async Task AnnouncementSoundsDeleteHandler(IHttpContext context, Dictionary<string, string> parameters)
        {
            try
            {
                if (!parameters.TryGetValue("filename", out var filename) || string.IsNullOrWhiteSpace(filename))
                {
                    context.Response.StatusCode = 400;
                    await context.SendStringAsync("Filename is required.", "text/plain", Encoding.UTF8);
                    return;
                }

                // The name is reduced to its last segment, as in upload, so only files directly
                // inside the sounds folder can be deleted.
                string safeFileName = Path.GetFileName(filename);
                string filePath = Path.Combine(path, safeFileName);

                if (!File.Exists(filePath))
                {
                    context.Response.StatusCode = 404;
                    await context.SendStringAsync("File not found.", "text/plain", Encoding.UTF8);
                    return;
                }

                File.Delete(filePath);

                await GlobalWebServer.Json(context, new { success = true, file = safeFileName }, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await context.SendStringAsync("File delete failed: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }


        private async Task AnnouncementSoundsPatchHandler(IHttpContext context, Dictionary<string, string> parameters)
        {
            try
            {
                // The body is read as a dynamic object; oldName and newName are both required, and
                // if either is empty or whitespace the request gets 400.
                dynamic body = await GlobalWebServer.ReadJsonBodyAsync<object>(context);
                string oldName = body.oldName;
                string newName = body.newName;

                if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                {
                    context.Response.StatusCode = 400;
                    await context.SendStringAsync("Both oldName and newName are required.", "text/plain", Encoding.UTF8);
                    return;
                }

                string safeOldName = Path.GetFileName(oldName);
                string safeNewName = Path.GetFileName(newName);
                string oldPath = Path.Combine(path, safeOldName);
                string newPath = Path.Combine(path, safeNewName);

                if (!File.Exists(oldPath))
                {
                    context.Response.StatusCode = 404;
                    await context.SendStringAsync("Original file not found.", "text/plain", Encoding.UTF8);
                    return;
                }

                // A rename never overwrites: if the target name already exists, the answer is 409
                // and both files stay as they were.
                if (File.Exists(newPath))
                {
                    context.Response.StatusCode = 409;
                    await context.SendStringAsync("A file with the new name already exists.", "text/plain", Encoding.UTF8);
                    return;
                }

                File.Move(oldPath, newPath);

                await GlobalWebServer.Json(context, new { success = true, oldName = safeOldName, newName = safeNewName }, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                await context.SendStringAsync("File rename failed: " + ex.Message, "text/plain", Encoding.UTF8);
            }
        }


        /// <summary>
        /// Order matters: Cleanup releases players and dataref handlers, LoadConfig rebuilds the
        /// list with fresh players, and only then does the worker register datarefs for that list.
        /// </summary>
        public void Start()
        {
            Logger.Log("Starting Announcements");
            Cleanup();
            LoadConfig();
            IsRunning.Emit(true);
            // BackgroundWorker refuses a second RunWorkerAsync while busy, so a repeated Start
            // during registration only logs a warning.
            if (_announcementsWorker != null && !_announcementsWorker.IsBusy)
            {
                Logger.LogDebug("Starting announcements worker");
                _announcementsWorker.RunWorkerAsync();
            }
            else
            {
                Logger.LogWarning("Announcements worker is already running.");
            }
        }

        /// <summary>
        /// Players are stopped and the list and dataref map emptied; until Start runs LoadConfig
        /// again, CheckAnnouncements has nothing to evaluate.
        /// </summary>
        public void Stop()
        {
            Logger.Log("Stopping Announcements");
            _announcementsWorker?.CancelAsync();
            Cleanup();
            IsRunning.Emit(false);
        }

        public void Dispose()
        {
            // The dataref-update handler is detached first, so no check starts while the state is
            // being torn down.
            _prosim.Connection.onDataRefsUpdated -= OnDataRefsUpdated;
            Stop();
            Cleanup();
            _checkNotifier?.Dispose();
            Logger.Dispose();
        }

        /// <summary>
        /// Each player is stopped, disposed and set to null, and the list is then cleared, so no
        /// announcement with a null player stays cached. Dataref handlers are detached before the
        /// map is cleared.
        /// </summary>
        private void Cleanup()
        {
            lock (_announcementsLock)
            {
                for (int i = 0; i < announcements?.Count; i++)
                {
                    var a = announcements[i];
                    a.AudioPlayer?.Stop();
                    a.AudioPlayer?.Dispose();
                    a.AudioPlayer = null;
                }

                announcements.Clear();
            }

            lock (_dataRefs)
            {
                foreach (var d in _dataRefs?.Values)
                {
                    d.onDataChange -= DataRef_onDataChange;
                }
                _dataRefs.Clear();
            }
        }

        /// <summary>
        /// Replaces the whole cache with every database row, loading DataRefs and Conditions, and
        /// gives each row a fresh player via PrepareAnnouncement. The database is read before
        /// _announcementsLock is taken, so checks are held up only for the swap.
        /// </summary>
        public void LoadConfig()
        {
            using (var db = _configurationDataService.CreateConnection())
            {
                var list = db.GetTable<AnnouncementModel>().LoadWith(a => a.DataRefs).LoadWith(a => a.Conditions).ToList();
                lock (_announcementsLock)
                {
                    announcements.Clear();
                    foreach (var a in list)
                    {
                        PrepareAnnouncement(a);
                        announcements.Add(a);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread that Start launches. It collects every distinct dataref name
        /// across all cached announcements and registers those not yet known. It then makes sure
        /// every entry in _dataRefs is registered, including entries added earlier by
        /// EnsureDataRefsRegistered.
        /// </summary>
        private void Announcements_DoWork(object sender, DoWorkEventArgs e)
        {
            List<string> uniqueDataRefs;

            lock (_announcementsLock)
            {
                // Distinct matters because several announcements can watch the same dataref; for
                // example, two announcements on one dataref give one registration.
                uniqueDataRefs = announcements
                    .SelectMany(config => config.DataRefs)
                    .Select(dataRefConfig => dataRefConfig.DataRef)
                    .Distinct()
                    .ToList();
            }

            lock (_dataRefs)
            {
                foreach (var dataRef in uniqueDataRefs)
                {
                    if (!_dataRefs.ContainsKey(dataRef))
                    {
                        var d = _prosim.RegisterDataRef(dataRef, 1000, false);
                        Logger.LogDebug("Registered DataRef: " + dataRef);
                        d.onDataChange += DataRef_onDataChange;
                        _dataRefs.Add(dataRef, d);
                    }
                }

                foreach (var dataref in _dataRefs.Values)
                {
                    if (!dataref.registered)
                    {
                        dataref.Register();
                    }
                }
                // Set only after every dataref in the map has been asked to register.
                _IsReady = true;
                Logger.LogDebug("Registered all announcement DataRefs");
            }
        }

        private void DataRef_onDataChange(DataRef dataRef)
        {
            try
            {
                if (dataRef.DataRefState == DataRefStateEnum.OK)
                {
                }
            }
            catch (DataRefNotReady e)
            {
                Logger.LogWarning("DataRef not ready: " + dataRef.name + ". Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Comparison rule: "&gt;" and "&lt;" parse both sides as invariant-culture doubles and
        /// return false when either side fails to parse. For example, "12.5" &gt; 10 is true, and
        /// "abc" &gt; 10 is false. Every other operator compares strings.
        /// </summary>
        private bool EvaluateCondition(string dataRefValue, string condition, dynamic conditionValue)
        {
            switch (condition)
            {
                case ">":
                    return double.TryParse(dataRefValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double val1) && double.TryParse((string)conditionValue.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val2) && val1 > val2;
                case "<":
                    return double.TryParse(dataRefValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double val3) && double.TryParse((string)conditionValue.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double val4) && val3 < val4;
                case "==":
                    // String equality, not numeric equality: "1.0" == 1 is false because "1.0"
                    // differs from "1".
                    return dataRefValue == conditionValue.ToString();
                case "!=":
                    return dataRefValue != conditionValue.ToString();
                default:
                    // An unknown or empty operator falls back to string equality, just like "==".
                    return dataRefValue == conditionValue.ToString();
            }
        }

        bool _IsReady;
        private ThrottledNotifier _checkNotifier;
        private bool _skipRequested;
        private bool _isChecking;
        private readonly object _checkLock = new object();
        /// <summary>
        /// The cached announcements, guarded by _announcementsLock; CheckAnnouncements works on a
        /// copy.
        /// </summary>
        List<AnnouncementModel> announcements = new List<AnnouncementModel>();
        private readonly object _announcementsLock = new object();
        /// <summary>
        /// Announcement id to the cancellation source of its scheduled start; an entry exists from
        /// scheduling until that start finishes or is cancelled.
        /// </summary>
        private readonly Dictionary<int, CancellationTokenSource> _pendingStarts = new Dictionary<int, CancellationTokenSource>();

        /// <summary>
        /// Runs one evaluation pass over a copy of the cache. Each announcement in the current
        /// phase is either scheduled, or stopped and cancelled, or has HasPlayed reset, as traced
        /// below.
        /// </summary>
        private void CheckAnnouncements(bool skipConditionChecks = false)
        {
            // Dataref events, phase events and CRUD events can arrive on different threads; this
            // lock lets only one pass run at a time.
            lock (_checkLock)
            {
            try
            {
                List<AnnouncementModel> c;
                lock (_announcementsLock)
                {
                    // Iterating a copy lets upserts and removals change the list during a pass
                    // without breaking the loop.
                    c = new List<AnnouncementModel>(announcements);
                }

                // A missing phase event becomes Unknown; announcements whose phase text is
                // "Unknown" would then match.
                FlightFmcPhase fmcPhase = _fmcPhase?.CurrentPhase ?? FlightFmcPhase.Unknown;
                FlightPhase flightPhase = _flightPhase?.CurrentStatus ?? FlightPhase.Unknown;

                // An announcement qualifies if its FmcPhase text equals the current FMC phase
                // name, or its FlightPhase text equals the current flight phase name, or its
                // FlightPhase is "Common" in any case. Announcements outside the current phase are
                // not visited, so their playback and HasPlayed are left unchanged in this pass.
                var availableAnnouncements =
                    c?.Where(a =>
                        (!string.IsNullOrEmpty(a.FmcPhase) && a.FmcPhase == fmcPhase.ToString()) ||
                        (!string.IsNullOrEmpty(a.FlightPhase) && a.FlightPhase == flightPhase.ToString()) ||
                        string.Equals(a.FlightPhase, "Common", StringComparison.OrdinalIgnoreCase)).ToList();

                // Filter by provided preconditions
                availableAnnouncements = skipConditionChecks ? availableAnnouncements.Where(a => a.DataRefs.Count == 0 && a.Conditions.Count == 0).ToList() : availableAnnouncements;

                foreach (AnnouncementModel announcement in availableAnnouncements)
                {
                    // An empty DataRefs list counts as met. A dataref that is not in _dataRefs,
                    // for example after Cleanup, or that has a null value counts as not met.
                    bool dataRefsConditionsMet = announcement.DataRefs.Count == 0 || announcement.DataRefs.All(dataRefConfig =>
                    {
                        DataRef dataRef;
                        lock (_dataRefs)
                            if (!_dataRefs.TryGetValue(dataRefConfig.DataRef, out dataRef))
                                return false;

                        return dataRef.value != null && EvaluateCondition(Convert.ToString(dataRef.value, CultureInfo.InvariantCulture),
                                dataRefConfig.Operator, dataRefConfig.Value);
                    });


                    // Each flight condition reads its current value from the flight service as a
                    // string and uses the same comparison rules as datarefs.
                    bool flightConditionsMeet = announcement.Conditions.Count == 0 || announcement.Conditions.All(condition =>
                    {
                        string flightConditionValue = _flightService.GetFlightCondition(condition.Condition)?.ToString();

                        return EvaluateCondition(flightConditionValue, condition.Operator, condition.Value);
                    });

                    // Evaluate if matches all conditions and not play yet
                    if (dataRefsConditionsMet && flightConditionsMeet && !announcement.AudioPlayer.IsPlaying && !announcement.HasPlayed)
                    {
                        // HasPlayed is set before scheduling, so further passes while conditions
                        // stay true do not schedule again.
                        announcement.HasPlayed = true; // Mark as played to avoid multiple triggers
                        Logger.LogDebug("Scheduling announcement: " + announcement.Announcement);
                        ScheduleAnnouncementPlay(announcement);
                    }
                    // Evaluate if matches any condition and was playing or pending
                    else if ((!dataRefsConditionsMet || !flightConditionsMeet) && (announcement.AudioPlayer.IsPlaying || HasPendingStart(announcement)))
                    {
                        // Covers both a player that is running and a start that is still waiting
                        // out its delay. For example, with Delay 10 a failed condition at 4 s
                        // cancels the wait, and nothing plays.
                        Logger.LogDebug("Stopping announcement: " + announcement.Announcement);
                        CancelPendingStart(announcement);
                        if (announcement.AudioPlayer.IsPlaying)
                        {
                            announcement.AudioPlayer.Stop();
                            Announcement_OnStop(announcement);
                        }
                    }

                        // Reset HasPlayed when conditions are no longer met to allow re-playing
                        if ((!dataRefsConditionsMet || !flightConditionsMeet) && announcement.HasPlayed)
                        {
                            // Once conditions fail, HasPlayed clears, so the next pass where they
                            // hold again schedules a new start. An announcement with no conditions
                            // never fails here and plays once until it is reloaded.
                            announcement.HasPlayed = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error checking announcements", ex);
                }
            }
        }

        /// <summary>
        /// True from scheduling until the start task finishes or is cancelled.
        /// </summary>
        private bool HasPendingStart(AnnouncementModel announcement)
        {
            lock (_pendingStarts)
            {
                return _pendingStarts.ContainsKey(announcement.Id);
            }
        }

        /// <summary>
        /// Looks up by id, so it cancels whatever start is pending for that id, even one scheduled
        /// for an earlier object that had the same id.
        /// </summary>
        private void CancelPendingStart(AnnouncementModel announcement)
        {
            lock (_pendingStarts)
            {
                if (_pendingStarts.TryGetValue(announcement.Id, out var cts))
                {
                    try { cts.Cancel(); } catch { }
                    _pendingStarts.Remove(announcement.Id);
                }
            }
        }

        /// <summary>
        /// Ensures at most one pending start per id: a second call while a start is pending, or
        /// while the player is running, returns without doing anything.
        /// </summary>
        private void ScheduleAnnouncementPlay(AnnouncementModel announcement)
        {
            lock (_pendingStarts)
            {
                // Already scheduled or already playing
                if (_pendingStarts.ContainsKey(announcement.Id) || announcement.AudioPlayer.IsPlaying)
                    return;

                var cts = new CancellationTokenSource();
                _pendingStarts[announcement.Id] = cts;

                // A negative Delay is treated as 0; for example, Delay -5 gives 0 ms and Delay 3
                // gives 3000 ms.
                int delaySeconds = announcement.Delay < 0 ? 0 : announcement.Delay;
                // checked makes a delay above about 2147483 seconds throw OverflowException
                // instead of wrapping; the exception propagates to CheckAnnouncements, whose catch
                // logs it.
                int delayMs = delaySeconds == 0 ? 0 : checked(delaySeconds * 1000);

                // The task is discarded on purpose; every exception is handled inside it. If the
                // token is cancelled before the pool starts the task, the delegate never runs, and
                // the canceller has already removed the entry.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // With a zero delay, no Task.Delay runs, so playback starts as soon as the
                        // pool picks up the task.
                        if (delayMs > 0)
                            await Task.Delay(delayMs, cts.Token);

                        // Checked again after the delay, since a cancel can land right as
                        // Task.Delay completes.
                        if (cts.IsCancellationRequested)
                            return;

                        // A manual play started during the delay makes the scheduled start back
                        // off instead of restarting the player.
                        if (announcement.AudioPlayer.IsPlaying)
                            return;

                        // The subscriber runs on this pool thread, before the websocket broadcast
                        // and before the player starts.
                        OnAnnouncementPlaying?.Invoke(announcement);
                        Logger.LogDebug("Playing announcement: " + announcement.Announcement + " -> " + announcement.SoundFile+ " -> " + announcement.Device);
                        Announcement_OnPlay(announcement);

                        // Loop announcements repeat until stopped by CheckAnnouncements, the stop
                        // route or Cleanup; the others play once. Both use the same Volume/100
                        // scaling as manual play.
                        if (!announcement.Loop)
                            announcement.AudioPlayer.PlayOnce(Path.Combine(path, announcement.SoundFile), announcement.Volume / 100f);
                        else
                            announcement.AudioPlayer.PlayLoop(Path.Combine(path, announcement.SoundFile), announcement.Volume / 100f);
                    }
                    catch (TaskCanceledException)
                    {
                        // Scheduled start was cancelled
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Error scheduling announcement: " + announcement.Announcement, ex);
                    }
                    finally
                    {
                        lock (_pendingStarts)
                        {
                            // Only this start's entry: a newer start of the same announcement may stand in its place.
                            if (_pendingStarts.TryGetValue(announcement.Id, out var pending) && pending == cts)
                                _pendingStarts.Remove(announcement.Id);
                        }
                    }
                }, cts.Token);
            }
        }

    }
}
