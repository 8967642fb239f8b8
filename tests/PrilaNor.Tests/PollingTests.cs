using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PrilaNor.Enums;
using PrilaNor.Flight.Polling;
using PrilaNor.Prosim;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using Xunit;

namespace PrilaNor.Tests
{
    public class PollingTests
    {
        [Fact]
        public void PolledChangesCallBackAndMonitoringCanBeChangedPausedAndStopped()
        {
            TestEnvironment.Ensure();
            TestEnvironment.ProSim.Reset();
            var prosim = new ProsimService(TestEnvironment.ProSimIp, GlobalWebServer.GetInstance(), WebSocketManager.GetInstance());
            var first = new ConcurrentQueue<object>();
            var polled = new ConcurrentQueue<VariablePolledEventArgs>();
            var monitor = new FlightMonitorService(prosim, new List<(VariableType, int, System.Action<object>)>
            {
                (VariableType.ALTITUDE, 100, v => first.Enqueue(v)),
                (VariableType.SPEED_IAS, 100, null),
            });
            monitor.OnVariablePolled += (_, e) => polled.Enqueue(e);
            prosim.Connect();

            // Each variable reports its first value, then its changes.
            Assert.True(TestEnvironment.Eventually(() => first.Contains(83L) && polled.Any(e => e.VariableType == VariableType.SPEED_IAS)));
            TestEnvironment.ProSim.Set("aircraft.altitude", 1500);
            Assert.True(TestEnvironment.Eventually(() => first.Contains(1500L)));

            var second = new ConcurrentQueue<object>();
            monitor.UpdateCallback(VariableType.ALTITUDE, v => second.Enqueue(v));
            monitor.UpdateInterval(VariableType.ALTITUDE, 200);
            TestEnvironment.ProSim.Set("aircraft.altitude", 2500);
            Assert.True(TestEnvironment.Eventually(() => second.Contains(2500L)));
            Assert.DoesNotContain(2500L, first);

            monitor.PauseMonitoring(VariableType.ALTITUDE);
            Thread.Sleep(500);
            TestEnvironment.ProSim.Set("aircraft.altitude", 3500);
            Thread.Sleep(1000);
            Assert.DoesNotContain(3500L, second);
            monitor.ResumeMonitoring(VariableType.ALTITUDE);
            Assert.True(TestEnvironment.Eventually(() => second.Contains(3500L)));

            monitor.StopMonitoring(VariableType.ALTITUDE);
            monitor.StopAllTimers();
            Thread.Sleep(500);
            int count = polled.Count;
            TestEnvironment.ProSim.Set("aircraft.altitude", 4500);
            TestEnvironment.ProSim.Set("aircraft.speed.ias", 120);
            Thread.Sleep(1000);
            Assert.Equal(count, polled.Count);
            prosim.Dispose();
        }
    }
}
