/*
 * Runs SimconnectService against the simulator side, whose SimConnect calls are written as lines
 * to the console. The constructor redirects Console.Out into a synchronized StringWriter, and
 * Dispose disposes every service a test started before restoring the console. Tests wait with
 * Simulator for an expected line to appear, which checks both which calls were made and their
 * arguments. Connected starts a service and waits for IsConnected and for the last client-event
 * mapping; only after that are routes and calls sent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using PrilaNor.Chatter;
using PrilaNor.Chatter.Simconnect;
using PrilaNor.Configuration;
using PrilaNor.Enums;
using PrilaNor.Navigraph;
using PrilaNor.Simconnect;
using PrilaNor.Simconnect.Helper.Enum;
using PrilaNor.Simconnect.Helper.Model;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using Xunit;

namespace PrilaNor.Tests
{
    public class SimconnectTests : IDisposable
    {
        /// <summary>
        /// Cast to the service's enums in the calls below: Position's 7 matches the
        /// (DefinitionsEnum)7 given to SetData and the 7 in the expected lines.
        /// </summary>
        private enum TestIds { Position = 7, Request = 8 }

        /// <summary>
        /// Field order and types match the two FLOAT64 variables registered for this struct.
        /// </summary>
        public struct Position
        {
            public double Latitude;
            public double Longitude;
        }

        /// <summary>What the simulator stand-in writes to the console.</summary>
        private readonly StringWriter _simulator = new StringWriter();
        /// <summary>The console's writer, which writes to _simulator under a lock on itself.</summary>
        private readonly TextWriter _synchronized;
        private readonly TextWriter _console = Console.Out;
        /// <summary>
        /// Every started service is kept here so Dispose can end each connection a test opened.
        /// </summary>
        private readonly List<SimconnectService> _services = new List<SimconnectService>();

        public SimconnectTests()
        {
            TestEnvironment.Ensure();
            _synchronized = TextWriter.Synchronized(_simulator);
            Console.SetOut(_synchronized);
        }

        public void Dispose()
        {
            _services.ForEach(s => s.Dispose());
            Console.SetOut(_console);
        }

        private string Written()
        {
            // Locks the same object the synchronized writer locks, so reading the buffer cannot
            // overlap a write from another thread.
            lock (_synchronized)
            {
                return _simulator.ToString();
            }
        }

        /// <summary>
        /// A substring match over everything written so far, so a line written before the wait
        /// begins also counts.
        /// </summary>
        private bool Simulator(string line) => TestEnvironment.Eventually(() => Written().Contains(line));

        private SimconnectService Connected(SimType simType)
        {
            var service = new SimconnectService(GlobalWebServer.GetInstance(), simType, WebSocketManager.GetInstance());
            _services.Add(service);
            service.Start();
            Assert.True(TestEnvironment.Eventually(() => service.IsConnected));
            // Connected is set before the client events are mapped.
            Assert.True(Simulator("MapClientEventToSimEvent REFUELING -> REQUEST_FUEL_KEY"));
            return service;
        }

        [Theory]
        [InlineData(SimType.MSFS2020, "PrilaNor.Simconnect.Msfs2020.Msfs2020SimConnectWrapper", "MSFS 2020 stand-in")]
        [InlineData(SimType.P3d5, "PrilaNor.Simconnect.P3dV5.P3D5SimConnectWrapper", "Prepar3D v5 stand-in")]
        [InlineData(SimType.SimConnect, "PrilaNor.Simconnect.Generic.GenericSimConnectWrapper", "MSFS 2020 stand-in")]
        public void EachSimulatorLoadsItsWrapperWhichConnects(SimType simType, string wrapper, string simulator)
        {
            using var socket = new SocketClient();
            var service = Connected(simType);

            // Each SimType loads its own wrapper class; the generic SimConnect case expects the
            // same greeting as the MSFS2020 case.
            Assert.Equal(wrapper, service.simConnect.GetType().FullName);
            Assert.NotNull(socket.WaitFor("status/simconnect", p => (bool)p["isConnected"]));
            Assert.True(Simulator($"[{simulator}] PrilaNor connected"));
        }

        [Fact]
        public void RoutesAndCallsReachTheSimulatorOnlyWhenConnected()
        {
            var idle = new SimconnectService(GlobalWebServer.GetInstance(), SimType.MSFS2020, WebSocketManager.GetInstance());
            // This service was never started, so the call must only report that it is not
            // connected.
            idle.StartFlightPlan("B738", "G-IDLE", 100, "plan.pln", false);
            Assert.Contains("SimConnect not connected, cannot start flight plan.", Written());
            // Each tracked aircraft gets its own request id, also when asked for at once.
            Assert.Equal(10000, Enumerable.Range(0, 10000).AsParallel().Select(_ => idle.GetNextRequestId()).Distinct().Count());

            var service = Connected(SimType.MSFS2020);
            var assigned = new ConcurrentQueue<AssignedObjectIdEventArgs>();
            service.OnAssignedObjectId += assigned.Enqueue;
            foreach (var route in new[] { "jetway", "ramptruck", "pause", "fueltruck" })
                TestEnvironment.Http.GetAsync("/services/" + route).Result.EnsureSuccessStatusCode();
            TestEnvironment.Http.PostAsync("/traffic/parked", new StringContent("{\"Title\":\"B738\",\"TailNumber\":\"G-PARK\",\"AirportId\":\"EGLL\"}")).Result.EnsureSuccessStatusCode();

            Assert.True(Simulator("TransmitClientEvent TOGGLE_JETWAY data 1"));
            Assert.True(Simulator("TransmitClientEvent TOGGLE_RAMPTRUCK data 1"));
            Assert.True(Simulator("TransmitClientEvent PAUSE_TOGGLE data 1"));
            Assert.True(Simulator("TransmitClientEvent REQUEST_FUEL_KEY data 1"));
            Assert.True(Simulator("AICreateParkedATCAircraft 'B738' G-PARK at EGLL"));

            service.StartFlightPlan("B738", "G-ENRT", 123, "plan.pln", true, 0.5f);
            service.CreateParkedAtcAircraft("A320", "G-PRKD", "EHAM");
            // The wait is for exactly two assignments whose request id is at least 900 and whose
            // object id is at least 1000.
            Assert.True(TestEnvironment.Eventually(() => assigned.Count(a => a.RequestId >= 900 && a.ObjectId >= 1000) == 2));
            Assert.True(Simulator("AICreateEnrouteATCAircraft 'B738' G-ENRT flight 123 plan plan.pln at 0.5 touch-and-go True"));

            // The last assigned object is used for the plan change and the removal; the expected
            // lines interpolate the same id.
            uint objectId = assigned.Last().ObjectId;
            service.SetAircraftFlightPlan(objectId, "other.pln");
            service.CreateSimulatedObject("Tug", new SIMCONNECT_INITPOSITION { Latitude = 51.47, Longitude = -0.48, Altitude = 83 }, TestIds.Request);
            service.AIRemoveObject(objectId, TestIds.Request);
            service.TransmitEvent(EventsEnum.JETWAY, 2);
            service.RegisterDefinition<Position>(TestIds.Position, new[] { ("PLANE LATITUDE", "degrees", SimDataType.Float64, 0f), ("PLANE LONGITUDE", "degrees", SimDataType.Float64, 0f) });
            // Without an object id the data goes to object 0, the user's aircraft; the overload
            // with 1000 targets that object, as the expected lines show.
            service.SetData((DefinitionsEnum)7, new Position { Latitude = 52.3, Longitude = 4.76 });
            service.SetData((DefinitionsEnum)7, 1000, new Position { Latitude = 52.3, Longitude = 4.76 });
            Assert.True(Simulator($"AISetAircraftFlightPlan object {objectId} plan other.pln"));
            Assert.True(Simulator("AICreateSimulatedObject 'Tug' at 51.47 -0.48 83 ft"));
            Assert.True(Simulator($"AIRemoveObject object {objectId}"));
            Assert.True(Simulator("TransmitClientEvent TOGGLE_JETWAY data 2"));
            Assert.True(Simulator("RegisterDataDefineStruct Position Position"));
            Assert.True(Simulator("SetDataOnSimObject 7 object 0 DEFAULT"));
            Assert.True(Simulator("SetDataOnSimObject 7 object 1000 DEFAULT"));

            var file = Path.Combine(Path.GetTempPath(), "prilanor-test.pln");
            service.WriteFlightPlan("<SimBase.Document/>", file);
            Assert.Equal("<SimBase.Document/>", service.ReadFlightPlan(file));
            File.Delete(file);
            // A missing file reads as an empty string, not an exception.
            Assert.Equal("", service.ReadFlightPlan(file));
        }

        [Fact]
        public void ChatterServiceAsksForThePositionEveryFiveSeconds()
        {
            var service = new SimconnectService(GlobalWebServer.GetInstance(), SimType.P3d5, WebSocketManager.GetInstance());
            _services.Add(service);
            // The chatter service is given the wrapper itself, not the SimconnectService, and is
            // built before Start; its mappings and location request are then expected on the
            // console once the service starts.
            var chatter = new ChatterService(new NavigraphService(GlobalWebServer.GetInstance()), ConfigurationService.Instance, service.simConnect);
            var answers = new ConcurrentQueue<LocationDataState>();
            service.OnDataRxEvent += args => answers.Enqueue((LocationDataState)args.Data[0]);
            service.Start();

            Assert.True(Simulator("MapClientEventToSimEvent COM_RADIO_SET -> COM_RADIO_SET"));
            Assert.True(Simulator("MapClientEventToSimEvent COM2_RADIO_SET_HZ -> COM2_RADIO_SET_HZ"));
            Assert.True(Simulator("AddToDataDefinition LocationData 'Plane Latitude' degrees FLOAT64"));
            // The SECOND period with interval 5 is what makes the position request repeat every
            // five seconds.
            Assert.True(Simulator("RequestDataOnSimObject LocationData LocationData object 0 SECOND DEFAULT origin 0 interval 5 limit 0"));
            // At least two answers show the request keeps answering rather than sending once.
            Assert.True(TestEnvironment.Eventually(() => answers.Count >= 2));
            Assert.Equal(51.47152, answers.First().Latitude);
            Assert.Equal(-0.48785, answers.First().Longitude);
        }
    }
}
