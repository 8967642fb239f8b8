/*
 * Exercises ProsimService against the ProSim process. The tests cover connecting and reconnecting
 * as the process stops and starts; reading, watching and writing datarefs; the /datarefs routes;
 * the /position routes of AircraftPositionService; and AirportLoaderService's airports.xml loading
 * and lookups. Each test gets a fresh ProsimService after Reset, and tests that stop the process
 * restart it in finally blocks so later tests find it running. The airport test corrupts
 * ProgramData's airports.xml and then restores it from the test data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using PrilaNor.Configuration;
using PrilaNor.Enums;
using PrilaNor.Prosim;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using Xunit;

namespace PrilaNor.Tests
{
    public class ProsimTests
    {
        private readonly ProsimService _prosim;

        public ProsimTests()
        {
            TestEnvironment.Ensure();
            // Reset returns the process's values to their starting ones, which literal
            // expectations such as latitude 51.47152 and "Gate 501" rely on.
            TestEnvironment.ProSim.Reset();
            _prosim = new ProsimService(TestEnvironment.ProSimIp, GlobalWebServer.GetInstance(), WebSocketManager.GetInstance());
        }

        [Fact]
        public void ConnectsRetriesWhileDownAndReconnects()
        {
            // The socket client is opened before the process stops, so every status/prosim message
            // from here on is received.
            using var socket = new SocketClient();
            TestEnvironment.ProSim.Stop();
            try
            {
                // With the process down, Connect must return without connecting; the later wait
                // shows the service keeps trying and connects once the process is back.
                _prosim.Connect();
                Assert.False(_prosim.Connection.isConnected);

                TestEnvironment.ProSim.Start();
                Assert.NotNull(socket.WaitFor("status/prosim", p => (bool)p["isConnected"]));
                // The message may come from another ProsimService of the run: this one connects too.
                Assert.True(TestEnvironment.Eventually(() => _prosim.Connection.isConnected));

                TestEnvironment.ProSim.Stop();
                Assert.NotNull(socket.WaitFor("status/prosim", p => !(bool)p["isConnected"]));

                TestEnvironment.ProSim.Start();
                Assert.NotNull(socket.WaitFor("status/prosim", p => (bool)p["isConnected"]));
            }
            finally
            {
                // Start does nothing while the process is already running, so this only matters
                // when an assertion failed between a Stop and its Start.
                TestEnvironment.ProSim.Start();
                _prosim.Dispose();
            }
        }

        [Fact]
        public void ReadsWatchesAndWritesDataRefs()
        {
            _prosim.Connect();
            Assert.Equal(51.47152, (double)_prosim.ReadDataRef(VariableType.LATITUDE));
            Assert.Equal("Gate 501", _prosim.ReadDataRef("aircraft.gate"));

            var changes = new List<object>();
            // Watched with a 100 ms period; the changed value arrives as a long, so the check
            // needs the 1020L literal.
            _prosim.RegisterDataRef(VariableType.QNH, v => changes.Add(v), 100);
            TestEnvironment.ProSim.Set("environment.qnh", 1020);
            Assert.True(TestEnvironment.Eventually(() => changes.Contains(1020L)));

            var course = _prosim.RegisterDataRef("system.analog.V_MCP_COURSE1", 100);
            // Assigning value writes through to the process; reading it back with Get shows the
            // write arrived.
            course.value = 272;
            Assert.Equal(272, (int)TestEnvironment.ProSim.Get("system.analog.V_MCP_COURSE1"));
            // Registering a name that is already registered returns the same object rather than a
            // second watcher.
            Assert.Same(course, _prosim.RegisterDataRef("system.analog.V_MCP_COURSE1"));
            _prosim.Dispose();
            // After Dispose, reads give null instead of throwing.
            Assert.Null(_prosim.ReadDataRef(VariableType.LATITUDE));
        }

        [Fact]
        public void DataRefRoutesListDescriptionsAndTheSdkPage()
        {
            _prosim.Connect();
            var descriptions = TestEnvironment.GetJson("/datarefs");
            Assert.Contains(descriptions, d => (string)d["Name"] == "aircraft.fms.route" && (bool)d["CanWrite"]);

            var rows = TestEnvironment.GetJson("/datarefs/values");
            var gate = rows.Single(r => (string)r["name"] == "aircraft.gate");
            Assert.Equal("Gate 501", (string)gate["value"]);
            // The page's row fields are all strings, including writability ("No") and string
            // length ("8").
            Assert.Equal("No", (string)gate["isWritable"]);
            Assert.Equal("8", (string)gate["stringLength"]);
            // ProSim unreachable is an error, not an empty page.
            TestEnvironment.ProSim.Stop();
            try
            {
                // Http is used directly because GetJson would throw on the error status.
                Assert.Equal(HttpStatusCode.InternalServerError, TestEnvironment.Http.GetAsync("/datarefs/values").Result.StatusCode);
            }
            finally
            {
                TestEnvironment.ProSim.Start();
            }

            // The test expects the route to answer for the newest service: one built with a null
            // address makes it report the missing configuration.
            new ProsimService(null, GlobalWebServer.GetInstance(), WebSocketManager.GetInstance());
            Assert.Equal("ProSim IP address not configured.", (string)TestEnvironment.GetJson("/datarefs/values")["error"]);
            _prosim.Dispose();
        }

        [Fact]
        public void RepositionPointsAreStoredChangedDeletedAndFlown()
        {
            _prosim.Connect();
            new AircraftPositionService(_prosim, new ConfigurationDataService(), GlobalWebServer.GetInstance(), null);
            var http = TestEnvironment.Http;
            StringContent Body(object o) => new StringContent(JObject.FromObject(o).ToString(), Encoding.UTF8, "application/json");

            var created = JObject.Parse(http.PostAsync("/position", Body(new
            {
                AirportCode = "EHAM", PositionName = "Runway 18C", Latitude = 52.3314, Longitude = 4.74, Altitude = -12,
                HeadingMagnetic = 181.0, OnGround = true, TuneCourse = true, LNav = true, Com1Active = "118.280", Com2Standby = "121.805"
            })).Result.Content.ReadAsStringAsync().Result);
            // The id comes from the created row and must be positive; id 0 is rejected as a bad
            // request further down.
            int id = (int)created["Id"];
            Assert.True(id > 0);

            // The route's point takes the fields of the body and keeps the others, which it is flown with below.
            Assert.Equal(HttpStatusCode.OK, http.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), $"/position/{id}") { Content = Body(new { PositionName = "Runway 18C threshold" }) }).Result.StatusCode);
            Assert.Contains(TestEnvironment.GetJson("/position"), p => (string)p["PositionName"] == "Runway 18C threshold");

            // Flying the point must set latitude both directly and in the reposition object, and
            // set course 2 to the heading. It must also turn "118.280" into 118280 and "121.805"
            // into 121805, and set LNAV to 1 while VNAV stays 0.
            Assert.Equal("{\"success\":true}", http.GetStringAsync($"/position/reposition/{id}").Result);
            var standIn = TestEnvironment.ProSim;
            Assert.Equal(52.3314, (double)standIn.Get("aircraft.latitude"));
            Assert.Equal(52.3314, (double)standIn.Get("aircraft.reposition")["Latitude"]);
            Assert.Equal(181.0, (double)standIn.Get("system.analog.V_MCP_COURSE2"));
            Assert.Equal(118280, (int)standIn.Get("system.analog.R_COM1_ACTIVE"));
            Assert.Equal(121805, (int)standIn.Get("system.analog.R_COM2_STANDBY"));
            Assert.Equal(1, (int)standIn.Get("system.switches.S_MCP_LNAV"));
            Assert.Equal(0, (int)standIn.Get("system.switches.S_MCP_VNAV"));

            Assert.Equal(HttpStatusCode.OK, http.DeleteAsync($"/position/{id}").Result.StatusCode);
            // Deleting the same id again gives NotFound, and so does flying it afterwards; a
            // non-numeric id or id 0 is a BadRequest instead.
            Assert.Equal(HttpStatusCode.NotFound, http.DeleteAsync($"/position/{id}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync($"/position/reposition/{id}").Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, http.GetAsync("/position/reposition/abc").Result.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, http.DeleteAsync("/position/0").Result.StatusCode);
            // Patching with the full created body after deletion still gives NotFound, so the id
            // in the path decides the outcome.
            Assert.Equal(HttpStatusCode.NotFound, http.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), $"/position/{id}") { Content = Body(created) }).Result.StatusCode);
            _prosim.Dispose();
        }

        [Fact]
        public void AirportsLoadAndAnswerLookUps()
        {
            // A malformed value midway through the file leaves no airports, not those read before it.
            var file = Path.Combine(TestEnvironment.ProgramData, "Prosim-AR", "Database", "airports.xml");
            // One latitude is replaced by a word; the loader must then leave /airports empty
            // rather than keep the airports read before it.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<lat>52.308601</lat>", "<lat>north</lat>"));
            new AirportLoaderService(GlobalWebServer.GetInstance()).LoadAirports();
            Assert.Empty(TestEnvironment.GetJson("/airports"));
            // The valid file is copied back from the test data so the next load and later tests
            // read it.
            File.Copy(TestEnvironment.Data("airports.xml"), file, true);

            var airports = new AirportLoaderService(GlobalWebServer.GetInstance());
            // Read on a machine whose decimal separator is a comma.
            TestEnvironment.InCulture("de-DE", airports.LoadAirports);

            Assert.Equal(new[] { "EHAM", "EGLL" }, TestEnvironment.GetJson("/airports").Select(a => (string)a["Icao"]));
            Assert.Equal(6, TestEnvironment.GetJson("/airport/egll")["Positions"].Count());
            Assert.Equal(HttpStatusCode.NotFound, TestEnvironment.Http.GetAsync("/airport/ZZZZ").Result.StatusCode);

            // The same coordinates find EGLL with a radius of 5 and nothing with the default, so
            // the test checks both.
            var egll = airports.GetAirportByLatLong(51.4716, -0.4879, 5);
            Assert.Equal("EGLL", egll.ICAO);
            Assert.Null(airports.GetAirportByLatLong(51.4716, -0.4879));
            Assert.Equal("Gate 501", airports.FindNearestPosition("EGLL", 51.47153, -0.48786).Name);
            // Moving 0.00047 degrees of latitude north, roughly 52 m, already leaves no gate close
            // enough to match.
            Assert.Null(airports.FindNearestPosition("EGLL", 51.4720, -0.48786));
            Assert.Equal("Runway 27R", airports.GetRunway(egll, "27R").Name);
            // "06" finds "Runway 6", so leading zeros of the runway number do not matter; an
            // unknown designator gives null.
            Assert.Equal("Runway 6", airports.GetRunway(airports.GetAirportByICAO("EHAM"), "06").Name);
            Assert.Null(airports.GetRunway(egll, "27X"));
        }
    }
}
