/*
 * Runs the built PrilaNor.exe under mono as a separate process and checks it from outside: through
 * its log lines on standard output, its HTTP routes and the processes listed in /proc.
 * ProgramFixture sets SimulatorType to MSFS2020 and stops the tests' own web server and ProSim, so
 * the program starts alone and without a simulator; Dispose puts all three back. ByNameOrderer
 * runs the Step tests in name order because each builds on the one before: start-up, disconnect
 * and reconnect, routes, configuration, and a restart that leaves a new process for Dispose to
 * kill.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using PrilaNor.Configuration;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PrilaNor.Tests
{
    /// <summary>The program itself (src/PrilaNor) as the README starts it, with SimulatorType MSFS2020, in place of the tests' own web server.</summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Output lines are appended on the output event's thread and read by Logged and Count, so
        /// both sides lock on the builder.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        private readonly string _simulatorType;
        public Process Program { get; private set; }

        /// <summary>The programs that Program's restart started.</summary>
        public int[] Restarted { get; set; } = new int[0];

        /// <summary>This build's PrilaNor.exe.</summary>
        public static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/PrilaNor/bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name, "PrilaNor.exe"));

        public ProgramFixture()
        {
            TestEnvironment.Ensure();
            _simulatorType = ConfigurationService.Instance.GetConfigValue("GeneralConfig", "SimulatorType");
            ConfigurationService.Instance.SetConfigValue("GeneralConfig", "SimulatorType", "MSFS2020");
            // Stopping the tests' web server frees its port for the program, which answers on the
            // address TestEnvironment.Http calls.
            GlobalWebServer.GetInstance().Stop();
            // ProSim is stopped so that Step1 can see the program start with no connection.
            TestEnvironment.ProSim.Stop();
            Program = Process.Start(new ProcessStartInfo("mono", Exe) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
            Program.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            Program.BeginOutputReadLine();
            // Gives the program up to 60 s to answer /ping before any test runs.
            Assert.True(TestEnvironment.Eventually(() => Answers("/ping"), 60000));
        }

        /// <summary>
        /// Waits up to timeoutMs for the text to appear anywhere in the output so far.
        /// </summary>
        public bool Logged(string text, int timeoutMs = 30000) => TestEnvironment.Eventually(() => { lock (_output) return _output.ToString().Contains(text); }, timeoutMs);

        /// <summary>
        /// Splitting on the text gives one more piece than there are occurrences, hence the minus
        /// one: two occurrences give three pieces.
        /// </summary>
        public int Count(string text) { lock (_output) return _output.ToString().Split(new[] { text }, StringSplitOptions.None).Length - 1; }

        public static bool Answers(string path)
        {
            try { return TestEnvironment.Http.GetAsync(path).Result.IsSuccessStatusCode; }
            catch (Exception) { return false; }
        }

        /// <summary>The ids of the processes whose command line names this build's PrilaNor.exe.</summary>
        public static int[] ThisBuildsPrograms() =>
            Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit)).Where(id =>
            {
                // cmdline holds the arguments separated by NUL, so a program started as "mono Exe"
                // lists Exe as one of them. Processes that end or cannot be read are skipped.
                try { return File.ReadAllText($"/proc/{id}/cmdline").Split('\0').Contains(Exe); }
                catch (Exception) { return false; }
            }).Select(int.Parse).ToArray();

        public void Dispose()
        {
            // After Step5 the first process has already exited, and the restarted one is killed by
            // its id from Restarted.
            if (!Program.HasExited)
                Program.Kill();
            foreach (var id in Restarted)
                Process.GetProcessById(id).Kill();
            // Ended once the ports they listened on are free.
            Assert.True(TestEnvironment.Eventually(() => new[] { GlobalWebServer.Port, WebSocketManager.Port }.All(port =>
            {
                // Binding and releasing a port at once shows that it is free; a SocketException
                // means something still holds it.
                var listener = new TcpListener(IPAddress.Any, port);
                try { listener.Start(); listener.Stop(); return true; }
                catch (SocketException) { return false; }
            })));
            // Puts back, in reverse order, what the constructor changed.
            ConfigurationService.Instance.SetConfigValue("GeneralConfig", "SimulatorType", _simulatorType);
            TestEnvironment.ProSim.Start();
            GlobalWebServer.GetInstance().Start();
        }
    }

    /// <summary>Runs a class's tests in the order of their names.</summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// Orders by method name, so the Step1 to Step5 prefixes set the run order.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name);
    }

    [TestCaseOrderer("PrilaNor.Tests.ByNameOrderer", "PrilaNor.Tests")]
    public class GlobalServicesTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture _program;
        private readonly HttpClient _http = TestEnvironment.Http;

        public GlobalServicesTests(ProgramFixture program) => _program = program;

        [Fact]
        public void Step1_StartUpMakesEveryServiceAndConnectsWhenProSimAnswers()
        {
            foreach (var service in new[] { "ProsimService", "LicenseService", "AircraftPositionService", "NavigraphService", "AirportLoaderService",
                                            "SoundManager", "FlightService", "AnnouncementService", "SimconnectService", "ChatterService", "UpdateChecker", "Portal Service" })
                Assert.True(_program.Logged($"✅ {service} instance created."), service);
            Assert.True(_program.Logged("Loaded 2 airports from ProSim."));
            Assert.True(_program.Logged("LicenseService loaded: False"));
            // A 1 s wait, because with ProSim stopped no connection may be logged yet.
            Assert.False(_program.Logged("Prosim is connected.", 1000));

            TestEnvironment.ProSim.Start();
            // The 79 data references logged on connecting match the 79 entries /global/datadefs
            // returns.
            Assert.True(_program.Logged("✅ Prosim connected with 79 data references."));
            Assert.True(_program.Logged("🚀 Starting AnnouncementService..."));
            Assert.True(_program.Logged("All DataRefs have been successfully registered and are valid."));
            // With SimulatorType MSFS2020, these lines show the program's SimConnect calls after
            // connecting.
            Assert.True(_program.Logged("[MSFS 2020 stand-in] PrilaNor connected"));
            Assert.True(_program.Logged("[MSFS 2020 stand-in] MapClientEventToSimEvent JETWAY -> TOGGLE_JETWAY"));
            Assert.True(_program.Logged("[MSFS 2020 stand-in] RequestDataOnSimObject LocationData LocationData object 0 SECOND DEFAULT"));
            Assert.Equal(79, TestEnvironment.GetJson("/global/datadefs").Count());
        }

        [Fact]
        public void Step2_DisconnectStopsTheServicesAndReconnectStartsThem()
        {
            TestEnvironment.ProSim.Start();
            Assert.True(_program.Logged("✅ Prosim connected with"));
            // Counting connections before the stop lets the wait below require one new connection
            // rather than match an earlier one.
            int connections = _program.Count("✅ Prosim connected with");
            TestEnvironment.ProSim.Stop();
            Assert.True(_program.Logged("🛑 Stopping AnnouncementService..."));
            Assert.True(_program.Logged("🛑 Stopping FlightService..."));
            TestEnvironment.ProSim.Start();
            Assert.True(TestEnvironment.Eventually(() => _program.Count("✅ Prosim connected with") == connections + 1));
        }

        [Fact]
        public void Step3_GlobalRoutesAnswer()
        {
            Assert.Equal("pong", _http.GetStringAsync("/ping").Result);
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", _http.GetStringAsync("/version").Result);
            var phases = TestEnvironment.GetJson("/global/flight-phase");
            Assert.Equal(17, phases.Count());
            Assert.Contains(phases, p => (string)p["Name"] == "ReadyForTaxi" && (int)p["ID"] == 4 && (string)p["Description"] == "Ready for Taxi");
            Assert.Equal("At Origin", (string)TestEnvironment.GetJson("/global/fmc-phase")[1]["Description"]);
            Assert.Equal("MSFS2020", (string)TestEnvironment.GetJson("/global/config")["GeneralConfig"]["SimulatorType"]);
        }

        [Fact]
        public void Step4_ConfigurationEntriesAreStoredListedAndDeleted()
        {
            var posted = _http.PostAsync("/configuration", new StringContent("{\"ConfigName\":\"Theme\",\"ConfigValue\":\"dark\"}")).Result;
            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            // Posting the same ConfigName again replaces its value; the Single below fails if a
            // second Theme entry was added instead.
            _http.PostAsync("/configuration", new StringContent("{\"ConfigName\":\"Theme\",\"ConfigValue\":\"light\"}")).Result.EnsureSuccessStatusCode();
            Assert.Equal("light", (string)TestEnvironment.GetJson("/configuration").Single(c => (string)c["ConfigName"] == "Theme")["ConfigValue"]);

            // An id of THEME removes the entry named Theme, so the match ignores case. A delete
            // with no id, or a post with an empty body, gives BadRequest.
            Assert.Equal(HttpStatusCode.OK, _http.DeleteAsync("/configuration?id=THEME").Result.StatusCode);
            Assert.DoesNotContain(TestEnvironment.GetJson("/configuration"), c => (string)c["ConfigName"] == "Theme");
            Assert.Equal(HttpStatusCode.BadRequest, _http.DeleteAsync("/configuration").Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _http.PostAsync("/configuration", new StringContent("")).Result.StatusCode);
        }

        [Fact]
        public void Step5_RestartAnswersThenStartsTheProgramAgain()
        {
            var before = ProgramFixture.ThisBuildsPrograms();
            // The route replies before the program exits, so the answer is read first and the exit
            // awaited after.
            Assert.Contains("Restarting application", _http.GetStringAsync("/global/restart").Result);
            Assert.True(_program.Program.WaitForExit(30000));
            Assert.True(TestEnvironment.Eventually(() => ProgramFixture.Answers("/ping"), 60000));
            // The one process of this build that was not running before the restart is kept in
            // Restarted so that Dispose kills it.
            _program.Restarted = ProgramFixture.ThisBuildsPrograms().Except(before).ToArray();
            Assert.Single(_program.Restarted);
        }
    }
}
