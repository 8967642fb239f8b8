/*
 * Tests the announcement feature end to end: announcements are created and changed over HTTP
 * routes, ProSim data refs are driven through TestEnvironment.ProSim, and what plays is read from
 * "announcement/playing" and "announcement/stopped" socket messages. All tests share one lazily
 * built AnnouncementService. It reuses the ProSim and flight services from FlightTests and starts
 * or stops as ProSim's connection changes. Before each test, the constructor calls
 * FlightTests.Reset, empties the three announcement tables, reloads the service's configuration
 * and makes sure a half-second chime WAV exists. The play checks depend on that chime's length.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using PrilaNor.Announcement;
using PrilaNor.Announcement.Model;
using PrilaNor.Configuration;
using PrilaNor.Helper;
using PrilaNor.Sound;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using Xunit;

namespace PrilaNor.Tests
{
    public class AnnouncementTests
    {
        /// <summary>
        /// The sound-file routes upload, rename and delete files in this folder, and every
        /// announcement here names chime.wav from it.
        /// </summary>
        private static readonly string SoundFolder = Path.Combine(TestEnvironment.ProgramData, "PrilaNor", "Announcements");

        /// <summary>AnnouncementService joined to the running flight as GlobalServices joins it, started on ProSim's connection.</summary>
        private static readonly Lazy<AnnouncementService> Service = new Lazy<AnnouncementService>(() =>
        {
            // The ProSim and flight services are shared with FlightTests, so phase-bound
            // announcements see the same flight phase the flight tests drive.
            var (prosim, flight) = FlightTests.Services.Value;
            var service = new AnnouncementService(prosim, new ConfigurationDataService(), GlobalWebServer.GetInstance(), flight);
            // The service starts on a connected event and stops on a disconnected one, so it runs
            // only while ProSim reports a connection.
            prosim.Connected.Subscribe((_, e) => { if (e.Connected) service.Start(); else service.Stop(); });
            return service;
        });

        /// <summary>
        /// Every route below is a relative path, so this shared client must carry the server's base
        /// address.
        /// </summary>
        private readonly HttpClient _http = TestEnvironment.Http;

        /// <summary>
        /// xUnit builds a new instance for each test, so this cleanup runs before every test.
        /// </summary>
        public AnnouncementTests()
        {
            FlightTests.Reset();
            using (var db = new ConfigurationDataService())
            {
                db.DeleteAll<AnnouncementDataModel>();
                db.DeleteAll<AnnuncementConditionModel>();
                db.DeleteAll<AnnouncementModel>();
            }
            // Reloading after the tables are emptied makes the running service drop announcements
            // left from an earlier test.
            Service.Value.LoadConfig();
            // The chime is 0.5 s at half amplitude, and
            // PlayRoutePlaysToTheEndAndStopRouteEndsALoop checks against that length. It is only
            // written when missing, so later runs reuse the file.
            if (!File.Exists(Path.Combine(SoundFolder, "chime.wav")))
                WriteTone(Path.Combine(SoundFolder, "chime.wav"), 0.5, 0.5f);
        }

        /// <summary>A 440 Hz tone as a 16-bit mono WAV file.</summary>
        private static void WriteTone(string path, double seconds, float amplitude)
        {
            // The folder is created first so the writer does not fail on a fresh ProgramData.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1));
            // The sample count is the 8000 Hz rate times the duration. For example, 0.5 s gives
            // 4000 samples, and one 440 Hz cycle spans about 18.2 of them.
            for (int i = 0; i < 8000 * seconds; i++)
                writer.WriteSample(amplitude * (float)Math.Sin(2 * Math.PI * 440 * i / 8000));
        }

        /// <summary>
        /// Blocks on the POST and takes the new announcement's id from the "Id" field of the JSON
        /// reply.
        /// </summary>
        private int Create(object announcement)
        {
            var response = _http.PostAsync("/announcements", Json(announcement)).Result;
            return (int)JObject.Parse(response.Content.ReadAsStringAsync().Result)["Id"];
        }

        /// <summary>
        /// Anonymous objects serialize with their property names as written, so the keys match the
        /// stored model's fields, such as "DataRefs" and "Conditions".
        /// </summary>
        private static StringContent Json(object body) => new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");

        /// <summary>Sets a data ref and waits until the services have checked it (announcements, flight phase) with the new value.</summary>
        internal static void SetAndCheck(string name, int value)
        {
            var prosim = FlightTests.Services.Value.prosim;
            var dataRef = prosim.RegisterDataRef(name);
            // Disposed by the using at the end of the method. That is why the handler must be
            // removed before then.
            using var checkedWithValue = new ManualResetEventSlim();
            // The service's handler was added first, so it has run when this one sees the value.
            Action handler = () => { if (dataRef.value?.ToString() == value.ToString()) checkedWithValue.Set(); };
            // The handler is attached before the value is set, so the update carrying the new
            // value cannot be missed.
            prosim.Connection.onDataRefsUpdated += handler;
            try
            {
                // Values are matched as strings, so an int 1 and a string "1" both count. The wait
                // gives up after 30 s and fails the test.
                TestEnvironment.ProSim.Set(name, value);
                Assert.True(checkedWithValue.Wait(30000), $"{name} = {value} not checked");
            }
            finally
            {
                // Removing the handler in finally keeps a later update from calling Set on the
                // disposed event, even when the assertion failed.
                prosim.Connection.onDataRefsUpdated -= handler;
            }
        }

        /// <summary>
        /// PATCH is built by method name, and its body goes out as JSON like the POST bodies.
        /// </summary>
        private static HttpRequestMessage Patch(string path, object body) => new HttpRequestMessage(new HttpMethod("PATCH"), path) { Content = Json(body) };

        /// <summary>
        /// The announcement belongs to the Common phase and should play when the seatbelt data ref
        /// equals 1 and the IsOnGround condition is True. Delay and loop are passed through
        /// unchanged.
        /// </summary>
        private static object Seatbelt(string name, int delay = 0, bool loop = false) => new
        {
            Announcement = name, FlightPhase = "Common", SoundFile = "chime.wav", Device = "Cabin", Volume = 80, Loop = loop, Delay = delay,
            DataRefs = new[] { new { DataRef = "system.switches.S_OH_SEATBELT", Operator = "==", Value = "1" } },
            Conditions = new[] { new { Condition = "IsOnGround", Operator = "==", Value = "True" } }
        };

        /// <summary>The announcements that start playing until none has for 3 seconds.</summary>
        private static System.Collections.Generic.List<int> PlayedIds(SocketClient socket)
        {
            var ids = new System.Collections.Generic.List<int>();
            JObject message;
            // Collection ends once 3000 ms pass without a "playing" message, so each call takes at
            // least 3 s.
            while ((message = socket.WaitFor("announcement/playing", timeoutMs: 3000)) != null)
                ids.Add((int)message["Payload"]["id"]);
            // Sorting lets callers compare sets of ids regardless of play order.
            return ids.OrderBy(i => i).ToList();
        }

        [Fact]
        public void AnnouncementsAreStoredListedChangedAndDeleted()
        {
            int id = Create(Seatbelt("Seatbelts on"));

            Assert.Contains(TestEnvironment.GetJson("/announcements"), a => (int)a["Id"] == id);
            var stored = TestEnvironment.GetJson($"/announcements/{id}");
            Assert.Equal("system.switches.S_OH_SEATBELT", (string)stored["DataRefs"][0]["DataRef"]);
            Assert.Equal("IsOnGround", (string)stored["Conditions"][0]["Condition"]);

            // The whole stored object is sent back with a new name and an empty conditions array.
            // The reply then shows the conditions cleared.
            stored["Announcement"] = "Seatbelts fastened";
            stored["Conditions"] = new JArray();
            Assert.Equal(HttpStatusCode.OK, _http.SendAsync(Patch($"/announcements/{id}", stored)).Result.StatusCode);
            var changed = TestEnvironment.GetJson($"/announcements/{id}");
            Assert.Equal("Seatbelts fastened", (string)changed["Announcement"]);
            Assert.Empty(changed["Conditions"]);
            // A body with only some fields changes those and keeps the others, data refs included; the route names the announcement, not the body's id.
            int other = Create(Seatbelt("Seatbelts off"));
            // The route's id wins over the body's Id, which is why the other announcement keeps
            // its volume of 80.
            _http.SendAsync(Patch($"/announcements/{id}", new { Id = other, Volume = 30 })).Result.EnsureSuccessStatusCode();
            Assert.Equal(80, (int)TestEnvironment.GetJson($"/announcements/{other}")["Volume"]);
            changed = TestEnvironment.GetJson($"/announcements/{id}");
            Assert.Equal(30, (int)changed["Volume"]);
            Assert.Equal("Seatbelts fastened", (string)changed["Announcement"]);
            Assert.Equal("chime.wav", (string)changed["SoundFile"]);
            Assert.Single(changed["DataRefs"]);
            // The running service has it.
            Assert.Equal(HttpStatusCode.OK, _http.GetAsync($"/announcements/player/play/{id}").Result.StatusCode);

            // After deletion, get, play, delete and patch on the id all answer 404.
            Assert.Equal(HttpStatusCode.OK, _http.DeleteAsync($"/announcements/{id}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _http.GetAsync($"/announcements/{id}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _http.GetAsync($"/announcements/player/play/{id}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _http.DeleteAsync($"/announcements/{id}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _http.SendAsync(Patch($"/announcements/{id}", stored)).Result.StatusCode);
            // A body without an Id gets 400 even for a deleted id. The body is therefore checked
            // before the announcement is looked up.
            Assert.Equal(HttpStatusCode.BadRequest, _http.SendAsync(Patch($"/announcements/{id}", new { Announcement = "no id" })).Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _http.GetAsync("/announcements/abc").Result.StatusCode);
            // Id 0 is refused as a bad request, not reported as not found.
            Assert.Equal(HttpStatusCode.BadRequest, _http.DeleteAsync("/announcements/0").Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _http.GetAsync("/announcements/player/play/x").Result.StatusCode);
        }

        [Fact]
        public void SoundFilesAreUploadedListedRenamedAndDeleted()
        {
            // Removing files left by an earlier run lets the upload and rename start from a known
            // state.
            foreach (var f in new[] { "boarding.wav", "welcome.wav" }) File.Delete(Path.Combine(SoundFolder, f));
            // The multipart field is "file", and the file name it carries becomes the stored name.
            // The bytes are copied from chime.wav so they can be compared afterwards.
            var upload = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(Path.Combine(SoundFolder, "chime.wav"))), "file", "boarding.wav" } };

            Assert.Equal(HttpStatusCode.OK, _http.PostAsync("/announcements/sounds", upload).Result.StatusCode);
            Assert.Equal(File.ReadAllBytes(Path.Combine(SoundFolder, "chime.wav")), File.ReadAllBytes(Path.Combine(SoundFolder, "boarding.wav")));
            Assert.Contains("boarding.wav", TestEnvironment.GetJson("/announcements/sounds").Values<string>());
            // A body that is not multipart form data is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, _http.PostAsync("/announcements/sounds", new StringContent("x")).Result.StatusCode);

            HttpStatusCode Rename(string from, string to) =>
                _http.SendAsync(Patch("/announcements/sounds", new { oldName = from, newName = to })).Result.StatusCode;
            Assert.Equal(HttpStatusCode.OK, Rename("boarding.wav", "welcome.wav"));
            // Renaming a file that no longer exists gives 404, and renaming onto an existing file
            // gives 409.
            Assert.Equal(HttpStatusCode.NotFound, Rename("boarding.wav", "other.wav"));
            Assert.Equal(HttpStatusCode.Conflict, Rename("welcome.wav", "chime.wav"));

            Assert.Equal(HttpStatusCode.OK, _http.DeleteAsync("/announcements/sounds/welcome.wav").Result.StatusCode);
            Assert.False(File.Exists(Path.Combine(SoundFolder, "welcome.wav")));
            Assert.Equal(HttpStatusCode.NotFound, _http.DeleteAsync("/announcements/sounds/welcome.wav").Result.StatusCode);
        }

        [Fact]
        public void PlayRoutePlaysToTheEndAndStopRouteEndsALoop()
        {
            using var socket = new SocketClient();
            // Announcements of a later phase, which the cockpit's changes leave to the routes.
            object Cruising(string name, bool loop) => new { Announcement = name, FlightPhase = "Cruising", SoundFile = "chime.wav", Device = "Cabin", Volume = 80, Loop = loop };
            int once = Create(Cruising("Chime", false));
            int loop = Create(Cruising("Music", true));

            // Timed from before the request. The 0.4 s bound leaves some margin below the 0.5 s
            // chime.
            var asked = DateTime.UtcNow;
            _http.GetAsync($"/announcements/player/play/{once}").Result.EnsureSuccessStatusCode();
            Assert.NotNull(socket.WaitFor("announcement/playing", p => (string)p["file"] == "chime.wav"));
            Assert.NotNull(socket.WaitFor("announcement/stopped", p => (string)p["file"] == "chime.wav"));
            // It ends by itself, not before the half-second chime has played.
            Assert.True(DateTime.UtcNow - asked >= TimeSpan.FromSeconds(0.4));

            _http.GetAsync($"/announcements/player/play/{loop}").Result.EnsureSuccessStatusCode();
            // Stopping another announcement leaves it playing.
            _http.GetAsync($"/announcements/player/stop/{once}").Result.EnsureSuccessStatusCode();
            // No "stopped" message within 1.5 s shows the loop kept playing.
            Assert.Null(socket.WaitFor("announcement/stopped", timeoutMs: 1500));
            _http.GetAsync($"/announcements/player/stop/{loop}").Result.EnsureSuccessStatusCode();
            // Both announcements use chime.wav, so the file name identifies the stopped loop.
            Assert.NotNull(socket.WaitFor("announcement/stopped", p => (string)p["file"] == "chime.wav", 2000));
        }

        [Fact]
        public void PlaysOnceWhileConditionsHoldAndAgainAfterTheyFailed()
        {
            using var socket = new SocketClient();
            int id = Create(Seatbelt("Seatbelts on"));

            TestEnvironment.ProSim.Set("system.switches.S_OH_SEATBELT", 1);
            Assert.NotNull(socket.WaitFor("announcement/playing", p => (int)p["id"] == id));
            // A change to another data ref forces a new check. With the seatbelt still at 1, no
            // second play may follow within 2.5 s.
            TestEnvironment.ProSim.Set("aircraft.speed.ias", 5);
            Assert.Null(socket.WaitFor("announcement/playing", timeoutMs: 2500));

            // Waiting until the 0 has been checked makes sure the service saw the data ref
            // condition fail. Without that, both sets could land before a check, and the next 1
            // would not count as a new start.
            SetAndCheck("system.switches.S_OH_SEATBELT", 0);
            TestEnvironment.ProSim.Set("system.switches.S_OH_SEATBELT", 1);
            Assert.NotNull(socket.WaitFor("announcement/playing", p => (int)p["id"] == id));
        }

        [Fact]
        public void ConditionOperatorsCompareTheDataRefValue()
        {
            using var socket = new SocketClient();
            object On(string dataRef, string op, string value) => new
            {
                Announcement = dataRef + " " + op + " " + value, FlightPhase = "Common", SoundFile = "chime.wav", Device = "Cabin", Volume = 50,
                DataRefs = new[] { new { DataRef = dataRef, Operator = op, Value = value } }
            };
            object OnQnh(string op, string value) => On("environment.qnh", op, value);
            // The expectations hold for a QNH of 1013: >1000, <1020, ==1013 and !=1012 are true,
            // while >1013, <1013, ==1012 and !=1013 are false.
            var plays = new[] { Create(OnQnh(">", "1000")), Create(OnQnh("<", "1020")), Create(OnQnh("==", "1013")), Create(OnQnh("!=", "1012")) };
            var silent = new[] { Create(OnQnh(">", "1013")), Create(OnQnh("<", "1013")), Create(OnQnh("==", "1012")), Create(OnQnh("!=", "1013")) };

            // Setting an unrelated data ref triggers the check that plays the matching
            // announcements.
            TestEnvironment.ProSim.Set("aircraft.speed.ias", 1);
            Assert.Equal(plays.OrderBy(i => i), PlayedIds(socket));

            // Decimal values compare the same where the culture writes a decimal comma.
            TestEnvironment.ProSim.Set("aircraft.latitude", 52.5);
            // Under de-DE, parsing "52.5" with the current culture would read the dot as a group
            // separator and give 525. Announcements are created inside this culture so their
            // values and comparisons are made there.
            TestEnvironment.InCulture("de-DE", () =>
            {
                var decimals = new[] { Create(On("aircraft.latitude", "==", "52.5")), Create(On("aircraft.latitude", ">", "52.25")) };
                Create(On("aircraft.latitude", "<", "52.25"));
                // A new value is needed to cause another update. The earlier QNH announcements do
                // not play again, because their data refs still hold.
                TestEnvironment.ProSim.Set("aircraft.speed.ias", 2);
                Assert.Equal(decimals.OrderBy(i => i), PlayedIds(socket));
            });
        }

        [Fact]
        public void OnlyTheCurrentPhaseOrCommonPlays()
        {
            using var socket = new SocketClient();
            FlightTests.LoadPlan();
            var flight = FlightTests.Services.Value.flight;
            // Waits until the flight phase is Shutdown and the FMC phase is AtOrigin, the phases
            // the announcements below are matched against.
            Assert.True(TestEnvironment.Eventually(() => flight.CurrentFlightPhase == Enums.FlightPhase.Shutdown && flight.FmcService.CurrentFmcPhase == Enums.FlightFmcPhase.AtOrigin));
            // Each announcement sets only one of the two phase fields, leaving the other null.
            object InPhase(string flightPhase, string fmcPhase) => new { Announcement = flightPhase + fmcPhase, FlightPhase = flightPhase, FmcPhase = fmcPhase, SoundFile = "chime.wav", Device = "Cabin" };
            int shutdown = Create(InPhase("Shutdown", null));
            int atOrigin = Create(InPhase(null, "AtOrigin"));
            Create(InPhase("Cruising", null));
            Create(InPhase(null, "Enroute"));

            TestEnvironment.ProSim.Set("aircraft.speed.ias", 1);
            Assert.Equal(new[] { shutdown, atOrigin }.OrderBy(i => i), PlayedIds(socket));
        }

        [Fact]
        public void DelayedStartIsCancelledAndPlayingStopsWhenAConditionFails()
        {
            using var socket = new SocketClient();
            // An announcement changed while its start is pending starts as changed: here, later.
            int edited = Create(new { Announcement = "Boarding", FlightPhase = "Common", SoundFile = "chime.wav", Device = "Cabin", Volume = 80, Delay = 2 });
            _http.SendAsync(Patch($"/announcements/{edited}", new { Id = edited, Delay = 30 })).Result.EnsureSuccessStatusCode();
            Assert.Null(socket.WaitFor("announcement/playing", p => (int)p["id"] == edited, timeoutMs: 4000));
            _http.DeleteAsync($"/announcements/{edited}").Result.EnsureSuccessStatusCode();

            int delayed = Create(Seatbelt("Delayed", delay: 5));
            // The seatbelt goes off before the 5 s delay ends, so the 6 s wait must see nothing
            // play.
            SetAndCheck("system.switches.S_OH_SEATBELT", 1);
            SetAndCheck("system.switches.S_OH_SEATBELT", 0);
            Assert.Null(socket.WaitFor("announcement/playing", timeoutMs: 6000));

            _http.DeleteAsync($"/announcements/{delayed}").Result.EnsureSuccessStatusCode();
            int looping = Create(Seatbelt("Looping", loop: true));
            TestEnvironment.ProSim.Set("system.switches.S_OH_SEATBELT", 1);
            Assert.NotNull(socket.WaitFor("announcement/playing", p => (int)p["id"] == looping));
            TestEnvironment.ProSim.Set("system.switches.S_OH_SEATBELT", 0);
            // The nullable cast lets "stopped" messages whose payload id is null be read and
            // skipped.
            Assert.NotNull(socket.WaitFor("announcement/stopped", p => (int?)p["id"] == looping));
        }
    }
}
