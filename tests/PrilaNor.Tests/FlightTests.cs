/*
 * Drives the flight side of the program against TestEnvironment.ProSim. Data ref values go in
 * through Set, and results are read back over HTTP routes, from SocketClient messages, or from
 * FlightService and its FmcService directly. One ProsimService and FlightService pair is built
 * lazily and shared by every test. Each test's constructor resets ProSim, waits until the flight
 * shows no plan and no origin, and clears the FMC plan. The tests cover plan parsing, phases from
 * shutdown to shutdown at destination, CDU and variable routes, radios, AI traffic and FMC phase
 * by leg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using PrilaNor.Enums;
using PrilaNor.Flight;
using PrilaNor.Fmc;
using PrilaNor.Navigraph;
using PrilaNor.Prosim;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using ProSimSDK;
using Xunit;

namespace PrilaNor.Tests
{
    public class FlightTests
    {
        /// <summary>ProsimService and FlightService joined as GlobalServices joins them, connected to the stand-in.</summary>
        internal static readonly Lazy<(ProsimService prosim, FlightService flight)> Services = new Lazy<(ProsimService, FlightService)>(() =>
        {
            // The factory runs once, on the first Reset. The web server and WebSocketManager are
            // process-wide instances, so every test uses the same routes and socket.
            var web = GlobalWebServer.GetInstance();
            var prosim = new ProsimService(TestEnvironment.ProSimIp, web, WebSocketManager.GetInstance());
            var airports = new AirportLoaderService(web);
            airports.LoadAirports();
            var flight = new FlightService(prosim, web, airports, WebSocketManager.GetInstance(), new NavigraphService(web));
            // The flight's Connect and Disconnect follow ProsimService's Connected event, so
            // stopping ProSim in a test disconnects the flight and starting it reconnects it. The
            // handler is subscribed before Connect so that the first connection is seen too.
            prosim.Connected.Subscribe((_, e) => { if (e.Connected) flight.Connect(); else flight.Disconnect(); });
            prosim.Connect();
            // Lazy keeps an exception thrown by its factory and rethrows it on every later Value,
            // so a ProSim that never becomes ready fails every test in the class.
            Assert.True(TestEnvironment.Eventually(() => flight.SimulatorReady));
            return (prosim, flight);
        });

        private readonly FlightService _flight;

        public FlightTests()
        {
            // xUnit creates a new FlightTests for each test, so every test starts from a reset
            // ProSim and a cleared FMC plan.
            _flight = Reset();
            // Tests that load plans straight into FmcService leave them there: clear them as an empty plan does.
            _flight.FmcService.Load("");
        }

        /// <summary>Resets the stand-in and waits until the flight has seen it: connected, with no plan and no origin.</summary>
        internal static FlightService Reset()
        {
            TestEnvironment.Ensure();
            TestEnvironment.ProSim.Reset();
            var (prosim, flight) = Services.Value;
            // Once the origin reads empty, the origin of a plan loaded next is a change that moves the flight to that airport.
            var origin = prosim.RegisterDataRef(VariableType.ORIGIN_AIRPORT.GetDataRef());
            Assert.True(TestEnvironment.Eventually(() =>
            {
                // Reading value throws DataRefNotReady until ProSim has sent the origin; that
                // counts as not reset yet and the wait goes on.
                try { return prosim.Connection.isConnected && flight.FlightPlan == "" && (string)origin.value == ""; }
                catch (DataRefNotReady) { return false; }
            }));
            return flight;
        }

        /// <summary>The sample flight plan, its first legs flown.</summary>
        internal static string Plan(int legsFlown = 0)
        {
            var plan = XDocument.Load(TestEnvironment.Data("flightplan-EGLL-EHAM.xml"));
            // Removes the first legsFlown legs, so Plan(3) is the sample plan with three legs
            // gone. ToList takes the legs out of Descendants before any is removed, so removing
            // them does not disturb the sequence being read.
            foreach (var leg in plan.Descendants("leg").Take(legsFlown).ToList()) leg.Remove();
            return plan.ToString();
        }

        /// <summary>
        /// The Values dictionary becomes one JSON object of data ref name to value, sent to ProSim
        /// in a single call.
        /// </summary>
        internal static void Set(Values values) => TestEnvironment.ProSim.Set(JObject.FromObject(values));

        /// <summary>
        /// Sets the sample plan together with the FMS values it matches: EGLL to EHAM at 36000 with
        /// its route string.
        /// </summary>
        internal static void LoadPlan() => Set(new Values
        {
            ["aircraft.fms.flightPlanXml"] = Plan(), ["aircraft.fms.origin"] = "EGLL", ["aircraft.fms.destination"] = "EHAM",
            ["aircraft.fms.cruiseAlt"] = 36000, ["aircraft.fms.route"] = "EGLL BPK7G BPK L620 REDFA SUGOL1A EHAM"
        });

        [Fact]
        public void FlightPlanIsParsedAndServed()
        {
            using var socket = new SocketClient();
            LoadPlan();

            // WaitFor returns the first message on the topic whose payload meets the predicate, or
            // null when none arrives. Waiting for the summary first means the plan has been parsed
            // before the routes below are read.
            Assert.NotNull(socket.WaitFor("flight/plan/summary", p => (string)p["destination"] == "EHAM"));
            Assert.Equal(8, TestEnvironment.GetJson("/flight-plan/legs").Count());
            Assert.Equal("EGLL", (string)TestEnvironment.GetJson("/flight-plan/origin"));
            Assert.Equal("27R", (string)TestEnvironment.GetJson("/flight-plan/origin/runway"));
            Assert.Equal("18C", (string)TestEnvironment.GetJson("/flight-plan/destination/runway"));
            Assert.Equal(145, (int)TestEnvironment.GetJson("/flight-plan/vspeeds")["VR"]);
            Assert.Equal(3, TestEnvironment.GetJson("/flight-plan/sids").Count());
            Assert.Equal("SPY", (string)TestEnvironment.GetJson("/flight-plan/stars")[1]["DisplayString"]);
            Assert.Equal(2, TestEnvironment.GetJson("/flight-plan/approach").Count());
            Assert.Equal(36000, (int)TestEnvironment.GetJson("/flight-plan/cruise"));
            Assert.Equal("PRL123", (string)TestEnvironment.GetJson("/flight-plan/flight-number"));
            Assert.Equal("RW27R", (string)TestEnvironment.GetJson("/flight-plan/leg")["DisplayString"]);
            Assert.Equal("PRL123", (string)TestEnvironment.GetJson("/flight-plan/xml").SelectToken("$..flightNumber"));
            // Runway data is looked up after the plan is read, so it is awaited rather than
            // checked once. The identifier is RW plus the plan's 27R.
            Assert.True(TestEnvironment.Eventually(() => _flight.FmcService.OriginRunwayData?.Single()["runway_identifier"] as string == "RW27R"));

            // A changed plan's times replace the first plan's.
            Set(new Values { ["aircraft.fms.flightPlanXml"] = Plan().Replace("<ETA>1250</ETA>", "<ETA>1305</ETA>") });
            Assert.NotNull(socket.WaitFor("flight/plan/summary", p => (string)p["etaDestination"] == "1305"));
            // A plan from another airport and runway looks that pair up, not the new airport with the old runway.
            var looked = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Each event becomes one string of airport and runway per row. A lookup of the new
            // airport with the old runway would therefore show up as "EHAM RW27R".
            EventHandler<Dictionary<string, object>[]> lookedUp = (_, e) => looked.Enqueue(string.Concat(e.Select(r => $"{r["airport_identifier"]} {r["runway_identifier"]}")));
            // As OnOriginChanged does later in this class, subscribing hands over the current data
            // at once, which is why "EGLL RW27R" leads the expected list.
            _flight.FmcService.OnOriginRunwayData.Subscribe(lookedUp);
            Set(new Values { ["aircraft.fms.flightPlanXml"] = Plan().Replace("<origin>EGLL</origin>", "<origin>EHAM</origin>").Replace("<originRunway>27R</originRunway>", "<originRunway>06</originRunway>") });
            Assert.True(TestEnvironment.Eventually(() => looked.Contains("EHAM RW06")));
            _flight.FmcService.OnOriginRunwayData.Unsubscribe(lookedUp);
            // Exactly two lookups, in this order: the one delivered on subscribing and the changed
            // plan's.
            Assert.Equal(new[] { "EGLL RW27R", "EHAM RW06" }, looked);

            // Started again, the web server registers its routes again, and the summary still goes out every 2 s.
            GlobalWebServer.GetInstance().Stop();
            // After Start, the summary must still go out from the restarted server.
            GlobalWebServer.GetInstance().Start();
            using var counted = new SocketClient();
            int summaries = 0;
            // In 4.5 s a 2 s period gives at most three summaries; none at all would mean the
            // restarted server stopped sending them.
            var end = DateTime.UtcNow.AddMilliseconds(4500);
            // Each wait gets only the time left before end, floored at 0 so that a late pass does
            // not give a negative timeout.
            while (counted.WaitFor("flight/plan/summary", timeoutMs: Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)) != null)
                summaries++;
            Assert.InRange(summaries, 1, 3);

            // Unclosed XML cannot be parsed, after which the routes report no legs and a null
            // origin.
            Set(new Values { ["aircraft.fms.flightPlanXml"] = "<flightplan><route>" });
            Assert.True(TestEnvironment.Eventually(() => !TestEnvironment.GetJson("/flight-plan/legs").Any()));
            Assert.Equal(JTokenType.Null, TestEnvironment.GetJson("/flight-plan/origin").Type);
        }

        [Fact]
        public void FlightWalksThroughItsPhases()
        {
            using var socket = new SocketClient();
            LoadPlan();
            // Sets the values and waits for a phase message naming the phase; on failure, the
            // message names the phase that never came.
            void Expect(FlightPhase phase, Values values)
            {
                Set(values);
                Assert.True(socket.WaitFor("flight/service/phase", p => (string)p["current"] == phase.ToString()) != null, $"no {phase}");
            }
            // A phase whose conditions still hold stays when the flight is checked again.
            int checks = 0;
            // ++checks gives IAS a new value on every call, so each call is a change that no phase
            // condition depends on; the phase must then stay as it was.
            void Holds(FlightPhase phase)
            {
                AnnouncementTests.SetAndCheck("aircraft.speed.ias", ++checks);
                Assert.Equal(phase, _flight.CurrentFlightPhase);
            }

            // Starts from Shutdown. Each later step sets only what changes, and the earlier values
            // carry over.
            Assert.True(TestEnvironment.Eventually(() => _flight.CurrentFlightPhase == FlightPhase.Shutdown));
            Expect(FlightPhase.Startup, new Values { ["system.gates.B_STARTER_SOLENOID_1"] = true, ["aircraft.engine1.N2"] = 25 });
            Expect(FlightPhase.ReadyForTaxi, new Values
            {
                ["system.gates.B_STARTER_SOLENOID_1"] = false, ["aircraft.engine1.running"] = true, ["aircraft.engine2.running"] = true,
                ["aircraft.engine1.N2"] = 60, ["aircraft.engine2.N2"] = 60, ["aircraft.electrical.generator.1.ampere"] = 50,
                ["aircraft.electrical.generator.2.ampere"] = 50, ["system.switches.S_OH_PACK_L"] = 1, ["system.switches.S_OH_PACK_R"] = 1
            });
            Expect(FlightPhase.Taxiing, new Values { ["system.switches.S_MIP_PARKING_BRAKE"] = false, ["system.switches.S_OH_LIGHT_TAXI"] = 1, ["aircraft.speed.ground"] = 15 });

            // On runway 27R, 500 ft past the threshold, but facing across it: not lined up.
            Set(new Values
            {
                ["aircraft.latitude"] = 51.477685, ["aircraft.longitude"] = -0.43081, ["aircraft.heading.magnetic"] = 180,
                ["aircraft.speed.ground"] = 0, ["system.switches.S_OH_LIGHT_STROBE"] = 1
            });
            // A null from WaitFor means no phase change within 4 s. At the same position, the
            // heading of 271 set next, along the runway, is what gives OnRunway.
            Assert.Null(socket.WaitFor("flight/service/phase", timeoutMs: 4000));
            Assert.Equal(FlightPhase.Taxiing, _flight.CurrentFlightPhase);

            Expect(FlightPhase.OnRunway, new Values { ["aircraft.heading.magnetic"] = 271 });
            Expect(FlightPhase.Takeoff, new Values { ["aircraft.speed.ground"] = 80, ["system.switches.S_OH_LIGHT_TAXI"] = 0, ["aircraft.flap.positionHandle"] = 3 });
            Expect(FlightPhase.Climbing, new Values { ["aircraft.ground"] = false, ["aircraft.altitude"] = 3000, ["aircraft.flap.positionHandle"] = 0 });
            // Plan(3) makes the current leg en route, as FmcPhaseFollowsTheCurrentLeg shows for
            // the same plan, and 36000 ft is the plan's cruise altitude.
            Expect(FlightPhase.Cruising, new Values { ["aircraft.fms.flightPlanXml"] = Plan(3), ["aircraft.altitude"] = 36000 });
            // Plan(4) and Plan(6) give Arrival and Approach by current leg in the same way.
            Expect(FlightPhase.Arrival, new Values { ["aircraft.fms.flightPlanXml"] = Plan(4), ["aircraft.altitude"] = 10000 });
            Expect(FlightPhase.Approach, new Values { ["aircraft.fms.flightPlanXml"] = Plan(6), ["aircraft.gearDown"] = false });
            Expect(FlightPhase.FinalApproach, new Values { ["aircraft.gearDown"] = true, ["aircraft.flap.positionHandle"] = 7 });
            Expect(FlightPhase.Landed, new Values
            {
                ["aircraft.latitude"] = 52.32, ["aircraft.longitude"] = 4.7392, ["aircraft.ground"] = true, ["aircraft.speed.ground"] = 70,
                ["aircraft.verticalspeed"] = -100, ["system.switches.S_OH_LIGHT_MAIN_FIXED1"] = 1, ["system.switches.S_OH_LIGHT_MAIN_FIXED2"] = 1,
                ["system.switches.S_OH_LIGHT_RWY1"] = 1, ["system.switches.S_OH_LIGHT_RWY2"] = 1
            });
            Holds(FlightPhase.Landed);
            Expect(FlightPhase.TaxiIn, new Values
            {
                ["aircraft.speed.ground"] = 15, ["system.switches.S_OH_LIGHT_TAXI"] = 1, ["system.switches.S_OH_LIGHT_MAIN_FIXED1"] = 0,
                ["system.switches.S_OH_LIGHT_RWY1"] = 0, ["system.switches.S_OH_SEATBELT"] = 1
            });
            Expect(FlightPhase.ParkedAtDestination, new Values
            {
                ["aircraft.latitude"] = 52.30939, ["aircraft.longitude"] = 4.76306, ["aircraft.speed.ground"] = 0,
                ["system.switches.S_OH_LIGHT_TAXI"] = 0, ["system.switches.S_MIP_PARKING_BRAKE"] = true
            });
            Holds(FlightPhase.ParkedAtDestination);
            // GetFlightCondition takes a condition name and returns its value as object: a gate
            // name here, a bool or a phase below, and null for an unknown name.
            Assert.Equal("Gate D7", _flight.GetFlightCondition("IsAtGate"));
            Assert.Equal(true, _flight.GetFlightCondition("IsEnginesRunning"));
            Assert.Equal(FlightPhase.ParkedAtDestination, _flight.GetFlightCondition("CurrentFlightStatus"));
            Assert.Null(_flight.GetFlightCondition("NoSuchCondition"));
            Expect(FlightPhase.ShutdownAtDestination, new Values
            {
                ["aircraft.engine1.running"] = false, ["aircraft.engine2.running"] = false, ["system.switches.S_OH_SEATBELT"] = 0
            });
            Holds(FlightPhase.ShutdownAtDestination);
        }

        [Fact]
        public void VariablesCduDisplaysAndFacilitiesAreServed()
        {
            using var socket = new SocketClient();
            LoadPlan();
            // CDU1 gets an XML display and CDU2 plain text, so both parsing paths are covered.
            Set(new Values { ["aircraft.cdu1.display"] = "<root><title>RTE</title><line>EGLL</line><line>EHAM</line><scratchpad>BPK</scratchpad></root>", ["aircraft.cdu2.display"] = "STANDBY" });

            // An XML display arrives split into title, lines and scratchpad; text that is not XML,
            // as on CDU2, comes through only as raw.
            Assert.NotNull(socket.WaitFor("fmc/display/1", p => (string)p["title"] == "RTE" && p["lines"].Count() == 2 && (string)p["scratchpad"] == "BPK"));
            Assert.NotNull(socket.WaitFor("fmc/display/2", p => (string)p["raw"] == "STANDBY"));
            Assert.NotNull(socket.WaitFor("flight/service/monitor", p => (double)p["alat"] == 51.47152 && (string)p["dep"] == "EGLL"));

            var variables = TestEnvironment.GetJson("/flight/variables");
            Assert.True((bool)variables["IsOnGround"]);
            // CurrentFlightPhase is served as the enum's integer. It is still Shutdown because
            // this test sets no engine or switch values.
            Assert.Equal((int)FlightPhase.Shutdown, (int)variables["CurrentFlightPhase"]);
            Assert.Contains(TestEnvironment.GetJson("/flight/nearest-facilities"), f => (string)f["callsign"] == "HEATHROW TOWER");
            Assert.Contains("<flightNumber>PRL123</flightNumber>", (string)TestEnvironment.GetJson("/fmc/string"));

            // Posting a route writes it to ProSim's aircraft.fms.route data ref, which is read
            // back directly from ProSim.
            TestEnvironment.Http.PostAsync("/flight/route", new StringContent("{\"route\":\"EGLL DCT EHAM\"}")).Result.EnsureSuccessStatusCode();
            Assert.Equal("EGLL DCT EHAM", (string)TestEnvironment.ProSim.Get("aircraft.fms.route"));
        }

        [Fact]
        public void RadiosAreServedTunedAndResetOnDisconnect()
        {
            using var socket = new SocketClient();
            // 121980 is Com1's active frequency after Reset; waiting for it ensures the radios
            // show the reset state before tuning.
            Assert.True(TestEnvironment.Eventually(() => (int)TestEnvironment.GetJson("/radios")["Com1ActiveFreq"] == 121980));

            var tuned = new { Com1ActiveFreq = 118505, Com1StandbyFreq = 121905, Com2ActiveFreq = 121500, Com2StandbyFreq = 122800,
                              Nav1ActiveFreq = 109500, Nav1StandbyFreq = 110300, Nav2ActiveFreq = 113600, Nav2StandbyFreq = 115100 };
            // All eight frequencies are posted, and each goes to its system.analog data ref, as
            // the checks show for Com1 and Nav1.
            TestEnvironment.Http.PostAsync("/radios", new StringContent(JObject.FromObject(tuned).ToString())).Result.EnsureSuccessStatusCode();
            Assert.Equal(118505, (int)TestEnvironment.ProSim.Get("system.analog.R_COM1_ACTIVE"));
            Assert.Equal(109500, (int)TestEnvironment.ProSim.Get("system.analog.R_NAV1_ACTIVE"));
            Assert.NotNull(socket.WaitFor("radios", p => (int)p["Com1ActiveFreq"] == 118505 && (int)p["Nav1ActiveFreq"] == 109500));
            // Frequencies the body leaves out stay as they are.
            TestEnvironment.Http.PostAsync("/radios", new StringContent("{\"Com1StandbyFreq\":122000}")).Result.EnsureSuccessStatusCode();
            Assert.Equal(122000, (int)TestEnvironment.ProSim.Get("system.analog.R_COM1_STANDBY"));
            Assert.Equal(118505, (int)TestEnvironment.ProSim.Get("system.analog.R_COM1_ACTIVE"));
            Assert.Equal(109500, (int)TestEnvironment.ProSim.Get("system.analog.R_NAV1_ACTIVE"));

            LoadPlan();
            // Once a plan is loaded, the radios message also carries communication entries for
            // origin and destination, five of each.
            Assert.NotNull(socket.WaitFor("radios", p => p["OriginCommunications"].Count() == 5 && p["DestinationCommunications"].Count() == 5));

            TestEnvironment.ProSim.Stop();
            try
            {
                // Stopping ProSim disconnects the flight through the Connected handler; the radios
                // then report -1 for every frequency and Com1Active false.
                Assert.True(TestEnvironment.Eventually(() => (int)TestEnvironment.GetJson("/radios")["Com1ActiveFreq"] == -1));
                Assert.False((bool)TestEnvironment.GetJson("/radios")["Com1Active"]);
                Assert.Equal(-1, (int)TestEnvironment.GetJson("/radios")["Nav1ActiveFreq"]);
                Assert.NotNull(socket.WaitFor("radios", p => (int)p["Com1ActiveFreq"] == -1 && (int)p["Nav2StandbyFreq"] == -1));
                // The flight's values, stale while ProSim is away, are no longer sent.
                using var idle = new SocketClient();
                Assert.Null(idle.WaitFor("flight/service/monitor", timeoutMs: 3000));
            }
            finally
            {
                // Restarts ProSim even when an assertion fails, since later tests share the same
                // connection.
                TestEnvironment.ProSim.Start();
            }
            Assert.True(TestEnvironment.Eventually(() => (int)TestEnvironment.GetJson("/radios")["Com1ActiveFreq"] == 121980));
            using var resumed = new SocketClient();
            // Monitor messages go out again once the flight has reconnected.
            Assert.NotNull(resumed.WaitFor("flight/service/monitor"));
        }

        [Fact]
        public void AiTrafficGoesOutWhileConnected()
        {
            using var socket = new SocketClient();
            TestEnvironment.ProSim.AddTraffic("4001");
            // Traffic messages list each AI aircraft with its AircraftId.
            Assert.NotNull(socket.WaitFor("traffic", p => p.Any(t => (string)t["AircraftId"] == "4001")));

            TestEnvironment.ProSim.RemoveTraffic("4001");
            // After removal a traffic message still goes out, now with an empty list.
            Assert.NotNull(socket.WaitFor("traffic", p => !p.Any()));
        }

        [Fact]
        public void FmcPhaseFollowsTheCurrentLeg()
        {
            var fmc = _flight.FmcService;
            using var socket = new SocketClient();
            var changes = new List<(FlightFmcPhase, FlightFmcPhase)>();
            fmc.OnFmcPhaseChanged.Subscribe((_, e) => changes.Add((e.PreviousPhase, e.CurrentPhase)));
            // Phase loads a plan and reads the FMC phase at once; changes records each previous
            // and current pair that OnFmcPhaseChanged reports.
            FlightFmcPhase Phase(string xml) { fmc.Load(xml); return fmc.DetermineCurrentFmcPhase(); }
            // Clearing first puts the phase at Unknown, so the move to AtOrigin is reported with
            // Unknown as the previous phase.
            fmc.Load("");

            Assert.Equal(FlightFmcPhase.Unknown, Phase("<flightplan/>"));
            Assert.Equal(FlightFmcPhase.AtOrigin, Phase(Plan()));
            Assert.NotNull(socket.WaitFor("flight/fmc/phase", p => (string)p["currentPhase"] == "AtOrigin" && (string)p["previousPhase"] == "Unknown"));
            Assert.Equal(FlightFmcPhase.Departure, Phase(Plan(1)));
            Assert.Equal((FlightFmcPhase.AtOrigin, FlightFmcPhase.Departure), changes.Last());
            Assert.Equal(FlightFmcPhase.Enroute, Phase(Plan(3)));
            Assert.Equal(FlightFmcPhase.Arrival, Phase(Plan(4)));
            Assert.Equal(FlightFmcPhase.Approach, Phase(Plan(6)));
            // A plan with no runway legs is still at the origin; an unknown "via" is en route.
            Assert.Equal(FlightFmcPhase.AtOrigin, Phase(Plan().Replace(">RW", ">XX")));
            Assert.Equal(FlightFmcPhase.Enroute, Phase(Plan(1).Replace("<via>Sid", "<via>Direct")));
        }

        [Fact]
        public void PlanParsingToleratesMissingElements()
        {
            var fmc = _flight.FmcService;
            // Read on a machine whose decimal separator is a comma.
            TestEnvironment.InCulture("de-DE", () => fmc.Load(Plan()));
            var leg = TestEnvironment.GetJson("/flight-plan/legs")[1];
            Assert.Equal(51.486447, (double)leg["Latitude"]);
            Assert.Equal(2.4, (double)leg["Distance"]);

            // Only an origin and one Sid leg, with every other element absent.
            fmc.Load("<flightplan><route><origin>EHAM</origin><legs><leg><via>Sid</via></leg></legs></route></flightplan>");

            Assert.Equal("EHAM", (string)TestEnvironment.GetJson("/flight-plan/origin"));
            string origin = null;
            // The handler is subscribed after Load yet origin is set, so subscribing hands over
            // the current origin.
            fmc.OnOriginChanged.Subscribe((_, o) => origin = o);
            Assert.Equal("EHAM", origin);
            Assert.False(fmc.HasRoute);
            // A missing cruise reads as 0; a missing leg name and a missing flight number read as
            // null.
            Assert.Equal(0, (int)TestEnvironment.GetJson("/flight-plan/cruise"));
            Assert.Null((string)TestEnvironment.GetJson("/flight-plan/leg")["DisplayString"]);
            Assert.Equal(JTokenType.Null, TestEnvironment.GetJson("/flight-plan/flight-number").Type);
        }
    }

    /// <summary>Data ref values by name.</summary>
    internal class Values : System.Collections.Generic.Dictionary<string, object> { }
}
