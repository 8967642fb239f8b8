/*
 * Prepares, once per run, everything the tests share: config.yml, a SQLite navdata database built
 * from navdata.sql, airports.xml under ProgramData, the ProSim process and the web server. Tests
 * call Ensure first; Ready's Lazy runs the setup on the first call only, and later calls return at
 * once. Eventually and SocketClient.WaitFor poll for asynchronous results up to a deadline instead
 * of sleeping a fixed time. ProSimProcess starts, stops and drives the ProSim program over its
 * HTTP routes on port 8080.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using PrilaNor.Configuration;
using PrilaNor.Web;
using System.Diagnostics;
using System.Text;
using WebSocketSharp;
using Xunit;

namespace PrilaNor.Tests.Support
{
    /// <summary>
    /// Puts the files the program reads where it reads them (config.yml, the navdata stand-in) and starts the web server, once a run.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// One client for the whole run, aimed at the web server's port on the loopback address.
        /// </summary>
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{GlobalWebServer.Port}") };

        /// <summary>
        /// In Lazy's default thread-safe mode, concurrent first calls still run the setup only
        /// once, and an exception thrown by the setup is cached and rethrown to every later Ensure.
        /// </summary>
        private static readonly Lazy<bool> Ready = new Lazy<bool>(() =>
        {
            Directory.CreateDirectory(Path.Combine(ProgramData, "PrilaNor"));
            var config = Path.Combine(ProgramData, "PrilaNor", "config.yml");
            // An existing config.yml is kept, so its settings, ProSimIP among them, survive
            // between runs; airports.xml below is overwritten instead.
            if (!File.Exists(config))
                File.Copy(Data("config.yml"), config);

            var navdata = Path.Combine(ProgramData, "Prosim-AR", "Navdata");
            Directory.CreateDirectory(navdata);
            using (var db = new SQLiteConnection($"Data Source={Path.Combine(navdata, "ng_jeppesen_prosim.s3db")}"))
            {
                db.Open();
                // The whole navdata.sql script runs as a single command against the database file
                // the navigation code reads.
                using var command = new SQLiteCommand(File.ReadAllText(Data("navdata.sql")), db);
                command.ExecuteNonQuery();
            }

            var database = Path.Combine(ProgramData, "Prosim-AR", "Database");
            Directory.CreateDirectory(database);
            // Overwritten each run, so a file changed by an earlier run starts from the test data
            // again.
            File.Copy(Data("airports.xml"), Path.Combine(database, "airports.xml"), true);

            ProSim.Start();
            GlobalWebServer.GetInstance().Start();
            return true;
        });

        /// <summary>
        /// The discard reads Value only to trigger the setup.
        /// </summary>
        public static void Ensure() => _ = Ready.Value;

        /// <summary>ProSim's address, from config.yml.</summary>
        public static string ProSimIp => ConfigurationService.Instance.GetConfigValue("GeneralConfig", "ProSimIP");

        /// <summary>The ProSim737 stand-in, run as the README runs it.</summary>
        public static readonly ProSimProcess ProSim = new ProSimProcess();

        /// <summary>Waits until the condition holds; false after the timeout.</summary>
        public static bool Eventually(Func<bool> condition, int timeoutMs = 30000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                // The condition is checked at least once and then about every 50 ms, so the 30000
                // ms default allows roughly 600 checks; a condition that is already true returns
                // without sleeping.
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Runs the action with the current culture, and that of the threads that set none, set to the named one.</summary>
        public static void InCulture(string name, Action action)
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        public static string Data(string name) =>
            new[] { "data", "" }.Select(d => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, d, name)).First(File.Exists);

        /// <summary>
        /// GetStringAsync throws on a non-success status, so tests that expect an error status call
        /// Http directly.
        /// </summary>
        public static JToken GetJson(string path) => JToken.Parse(Http.GetStringAsync(path).Result);
    }

    /// <summary>A WebSocket client of the program that keeps the messages it receives.</summary>
    public class SocketClient : IDisposable
    {
        private readonly WebSocket _socket;
        /// <summary>
        /// A BlockingCollection lets the socket's receive thread add messages while WaitFor takes
        /// them with a timeout.
        /// </summary>
        private readonly BlockingCollection<JObject> _messages = new BlockingCollection<JObject>();

        public SocketClient()
        {
            _socket = new WebSocket($"ws://127.0.0.1:{WebSocketManager.Port}/");
            _socket.OnMessage += (_, e) => _messages.Add(JObject.Parse(e.Data));
            _socket.Connect();
            // The server lists the session just after the handshake: broadcast until this client is reached.
            Assert.True(TestEnvironment.Eventually(() =>
            {
                // Each attempt broadcasts again and waits 100 ms for its own echo.
                WebSocketManager.GetInstance().Broadcast(new WebSockMessage { Topic = "test/joined" });
                return WaitFor("test/joined", timeoutMs: 100) != null;
            }));
        }

        /// <summary>The next message of the topic that satisfies the condition, or null after the timeout.</summary>
        public JObject WaitFor(string topic, Func<JToken, bool> condition = null, int timeoutMs = 30000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                // Messages taken here that have another topic or fail the condition are dropped,
                // so a later WaitFor cannot see them.
                if (_messages.TryTake(out var message, deadline - DateTime.UtcNow)
                    && (string)message["Topic"] == topic
                    && (condition == null || condition(message["Payload"])))
                    return message;
            }
            return null;
        }

        public void Dispose() => _socket.Close();
    }
}

namespace PrilaNor.Tests.Support
{
    /// <summary>The ProSim737 stand-in as a process of its own at config.yml's ProSimIP, driven over its HTTP routes.</summary>
    public class ProSimProcess
    {
        private Process _process;
        /// <summary>
        /// Builds a new HttpClient on each access, using ProSimIP and port 8080.
        /// </summary>
        private HttpClient Http => new HttpClient { BaseAddress = new Uri($"http://{TestEnvironment.ProSimIp}:8080") };

        public void Start()
        {
            // Start does nothing while a process is held, so repeated calls only start one
            // process.
            if (_process != null) return;
            // Runs ProSim737.exe under mono from the output directory, passing the configured
            // address.
            _process = Process.Start(new ProcessStartInfo("mono", $"ProSim737.exe {TestEnvironment.ProSimIp}")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true
            });
            // Each Start adds another unload handler; Stop returns at once when no process is
            // held, so the extra handlers do nothing.
            AppDomain.CurrentDomain.DomainUnload += (_, __) => Stop();
            // Connection errors count as not yet ready; Start returns once /api/database answers
            // successfully or after Eventually's 30 s, whichever comes first.
            TestEnvironment.Eventually(() => { try { return Http.GetAsync("/api/database").Result.IsSuccessStatusCode; } catch (Exception) { return false; } });
        }

        public void Stop()
        {
            if (_process == null) return;
            _process.Kill();
            // Waiting for exit before clearing _process means a following Start launches a new
            // process only after the old one has ended.
            _process.WaitForExit();
            _process = null;
        }

        public void Reset() => Post("/reset", "");

        public void Set(JObject values) => Post("/set", values.ToString());

        /// <summary>
        /// Wraps a single name and value in an object, so both overloads post the same JSON shape.
        /// </summary>
        public void Set(string name, JToken value) => Set(new JObject(new JProperty(name, value)));

        /// <summary>
        /// The name is escaped because dataref names go into the query string.
        /// </summary>
        public JToken Get(string name) => JToken.Parse(Http.GetStringAsync("/api/value?name=" + Uri.EscapeDataString(name)).Result);

        public void AddTraffic(string id) => Post("/traffic?id=" + id, "");

        public void RemoveTraffic(string id) => Http.DeleteAsync("/traffic?id=" + id).Result.EnsureSuccessStatusCode();

        private void Post(string path, string body) =>
            Http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
    }
}
