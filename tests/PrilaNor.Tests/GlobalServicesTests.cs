using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using PrilaNor.Configuration;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PrilaNor.Tests
{
    /// <summary>The program itself (022_PrilaNor) as the README starts it, with SimulatorType MSFS2020, in place of the tests' own web server.</summary>
    public class ProgramFixture : IDisposable
    {
        private readonly StringBuilder _output = new StringBuilder();
        private readonly string _simulatorType;
        public Process Program { get; private set; }

        public ProgramFixture()
        {
            TestEnvironment.Ensure();
            _simulatorType = ConfigurationService.Instance.GetConfigValue("GeneralConfig", "SimulatorType");
            ConfigurationService.Instance.SetConfigValue("GeneralConfig", "SimulatorType", "MSFS2020");
            GlobalWebServer.GetInstance().Stop();
            TestEnvironment.ProSim.Stop();
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../022_PrilaNor/bin",
                new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name, "PrilaNor.exe"));
            Program = Process.Start(new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
            Program.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            Program.BeginOutputReadLine();
            Assert.True(TestEnvironment.Eventually(() => Answers("/ping")));
        }

        public bool Logged(string text, int timeoutMs = 10000) => TestEnvironment.Eventually(() => { lock (_output) return _output.ToString().Contains(text); }, timeoutMs);

        public int Count(string text) { lock (_output) return _output.ToString().Split(new[] { text }, StringSplitOptions.None).Length - 1; }

        public static bool Answers(string path)
        {
            try { return TestEnvironment.Http.GetAsync(path).Result.IsSuccessStatusCode; }
            catch (Exception) { return false; }
        }

        private static bool Running()
        {
            using var pgrep = Process.Start(new ProcessStartInfo("pgrep", "-f PrilaNor.exe") { UseShellExecute = false });
            pgrep.WaitForExit();
            return pgrep.ExitCode == 0;
        }

        public void Dispose()
        {
            Process.Start("pkill", "-f PrilaNor.exe").WaitForExit();
            Assert.True(TestEnvironment.Eventually(() => !Running()));
            ConfigurationService.Instance.SetConfigValue("GeneralConfig", "SimulatorType", _simulatorType);
            TestEnvironment.ProSim.Start();
            GlobalWebServer.GetInstance().Start();
        }
    }

    /// <summary>Runs a class's tests in the order of their names.</summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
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
            Assert.False(_program.Logged("Prosim is connected.", 1000));

            TestEnvironment.ProSim.Start();
            Assert.True(_program.Logged("✅ Prosim connected with 79 data references."));
            Assert.True(_program.Logged("🚀 Starting AnnouncementService..."));
            Assert.True(_program.Logged("All DataRefs have been successfully registered and are valid."));
            Assert.True(_program.Logged("[MSFS 2020 stand-in] PrilaNor connected"));
            Assert.True(_program.Logged("[MSFS 2020 stand-in] MapClientEventToSimEvent JETWAY -> TOGGLE_JETWAY"));
            Assert.True(_program.Logged("[MSFS 2020 stand-in] RequestDataOnSimObject LocationData LocationData object 0 SECOND DEFAULT"));
            Assert.Equal(79, TestEnvironment.GetJson("/global/datadefs").Count());
        }

        [Fact]
        public void Step2_DisconnectStopsTheServicesAndReconnectStartsThem()
        {
            TestEnvironment.ProSim.Stop();
            Assert.True(_program.Logged("🛑 Stopping AnnouncementService..."));
            Assert.True(_program.Logged("🛑 Stopping FlightService..."));
            TestEnvironment.ProSim.Start();
            Assert.True(TestEnvironment.Eventually(() => _program.Count("✅ Prosim connected with") == 2, 15000));
        }

        [Fact]
        public void Step3_GlobalRoutesAndTheEarlierJobsAnswer()
        {
            Assert.Equal("pong", _http.GetStringAsync("/ping").Result);
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", _http.GetStringAsync("/version").Result);
            var phases = TestEnvironment.GetJson("/global/flight-phase");
            Assert.Equal(17, phases.Count());
            Assert.Contains(phases, p => (string)p["Name"] == "ReadyForTaxi" && (int)p["ID"] == 4 && (string)p["Description"] == "Ready for Taxi");
            Assert.Equal("At Origin", (string)TestEnvironment.GetJson("/global/fmc-phase")[1]["Description"]);
            Assert.Equal("MSFS2020", (string)TestEnvironment.GetJson("/global/config")["GeneralConfig"]["SimulatorType"]);

            Assert.Equal(5, TestEnvironment.GetJson("/navigraph/freq/EGLL").Count());
            Assert.True(TestEnvironment.Eventually(() => (int)TestEnvironment.GetJson("/radios")["Com1ActiveFreq"] == 121980), "radios");
            Assert.True(TestEnvironment.Eventually(() => (bool)TestEnvironment.GetJson("/flight/variables")["IsOnGround"]), "variables");
            Assert.Equal(HttpStatusCode.OK, _http.GetAsync("/services/jetway").Result.StatusCode);
            Assert.True(_program.Logged("[MSFS 2020 stand-in] TransmitClientEvent TOGGLE_JETWAY data 1"), "jetway");
        }

        [Fact]
        public void Step4_ConfigurationEntriesAreStoredListedAndDeleted()
        {
            var posted = _http.PostAsync("/configuration", new StringContent("{\"ConfigName\":\"Theme\",\"ConfigValue\":\"dark\"}")).Result;
            Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
            _http.PostAsync("/configuration", new StringContent("{\"ConfigName\":\"Theme\",\"ConfigValue\":\"light\"}")).Result.EnsureSuccessStatusCode();
            Assert.Equal("light", (string)TestEnvironment.GetJson("/configuration").Single(c => (string)c["ConfigName"] == "Theme")["ConfigValue"]);

            Assert.Equal(HttpStatusCode.OK, _http.DeleteAsync("/configuration?id=THEME").Result.StatusCode);
            Assert.DoesNotContain(TestEnvironment.GetJson("/configuration"), c => (string)c["ConfigName"] == "Theme");
            Assert.Equal(HttpStatusCode.BadRequest, _http.DeleteAsync("/configuration").Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _http.PostAsync("/configuration", new StringContent("")).Result.StatusCode);
        }

        [Fact]
        public void Step5_RestartAnswersThenStartsTheProgramAgain()
        {
            Assert.Contains("Restarting application", _http.GetStringAsync("/global/restart").Result);
            Assert.True(_program.Program.WaitForExit(10000));
            Assert.True(TestEnvironment.Eventually(() => ProgramFixture.Answers("/ping"), 20000));
        }
    }
}
