using System;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using PrilaNor.Configuration;
using PrilaNor.Web;
using ProSim737;
using WebSocketSharp;

namespace PrilaNor.Tests.Support
{
    /// <summary>
    /// Puts the files the program reads where it reads them (config.yml, the navdata stand-in) and starts the web server, once a run.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{GlobalWebServer.Port}") };

        private static readonly Lazy<bool> Ready = new Lazy<bool>(() =>
        {
            Directory.CreateDirectory(Path.Combine(ProgramData, "PrilaNor"));
            var config = Path.Combine(ProgramData, "PrilaNor", "config.yml");
            if (!File.Exists(config))
                File.Copy(Data("config.yml"), config);

            var navdata = Path.Combine(ProgramData, "Prosim-AR", "Navdata");
            Directory.CreateDirectory(navdata);
            using (var db = new SQLiteConnection($"Data Source={Path.Combine(navdata, "ng_jeppesen_prosim.s3db")}"))
            {
                db.Open();
                using var command = new SQLiteCommand(File.ReadAllText(Data("navdata.sql")), db);
                command.ExecuteNonQuery();
            }

            var database = Path.Combine(ProgramData, "Prosim-AR", "Database");
            Directory.CreateDirectory(database);
            File.Copy(Data("airports.xml"), Path.Combine(database, "airports.xml"), true);

            ProSim = new ProSim737StandIn(ProSimIp, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "datarefs.json"));
            ProSim.Start();
            GlobalWebServer.GetInstance().Start();
            return true;
        });

        public static void Ensure() => _ = Ready.Value;

        /// <summary>ProSim's address, from config.yml.</summary>
        public static string ProSimIp => ConfigurationService.Instance.GetConfigValue("GeneralConfig", "ProSimIP");

        /// <summary>The ProSim737 stand-in, running in the tests' process.</summary>
        public static ProSim737StandIn ProSim { get; private set; }

        /// <summary>Waits until the condition holds; false after the timeout.</summary>
        public static bool Eventually(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static string Data(string name) =>
            new[] { "data", "" }.Select(d => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, d, name)).First(File.Exists);

        public static JToken GetJson(string path) => JToken.Parse(Http.GetStringAsync(path).Result);
    }

    /// <summary>A WebSocket client of the program that keeps the messages it receives.</summary>
    public class SocketClient : IDisposable
    {
        private readonly WebSocket _socket;
        private readonly BlockingCollection<JObject> _messages = new BlockingCollection<JObject>();

        public SocketClient()
        {
            _socket = new WebSocket($"ws://127.0.0.1:{WebSocketManager.Port}/");
            _socket.OnMessage += (_, e) => _messages.Add(JObject.Parse(e.Data));
            _socket.Connect();
        }

        /// <summary>The next message of the topic that satisfies the condition, or null after the timeout.</summary>
        public JObject WaitFor(string topic, Func<JToken, bool> condition = null, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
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
