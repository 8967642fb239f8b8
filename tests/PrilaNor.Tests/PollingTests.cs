/*
 * Drives FlightMonitorService through ProsimService against the ProSim process. A variable's first
 * value and then its changes must reach its callback, and UpdateInterval, UpdateCallback,
 * PauseMonitoring, ResumeMonitoring, StopMonitoring and StopAllTimers each change what gets
 * reported. A second monitor on SPEED_TAS serves as a clock: waiting for five of its callbacks
 * spans several 100 ms poll periods. This lets the test check that a value was not reported
 * without sleeping for a fixed time.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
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
            // Reset restores the starting values the first assertion relies on, such as the
            // altitude of 83.
            TestEnvironment.ProSim.Reset();
            var prosim = new ProsimService(TestEnvironment.ProSimIp, GlobalWebServer.GetInstance(), WebSocketManager.GetInstance());
            var first = new ConcurrentQueue<object>();
            var polled = new ConcurrentQueue<VariablePolledEventArgs>();
            var monitor = new FlightMonitorService(prosim, new List<(VariableType, int, System.Action<object>)>
            {
                // Hourly: after its first value, the altitude's changes come only once UpdateInterval shortens it.
                (VariableType.ALTITUDE, 3600000, v => first.Enqueue(v)),
                (VariableType.SPEED_IAS, 100, null),
            });
            monitor.OnVariablePolled += (_, e) => polled.Enqueue(e);
            var clock = new ConcurrentQueue<object>();
            using var clockMonitor = new FlightMonitorService(prosim, new List<(VariableType, int, System.Action<object>)> { (VariableType.SPEED_TAS, 100, v => clock.Enqueue(v)) });
            prosim.Connect();

            // Five changes of another monitor's variable, each polled after the one before: longer than a 100 ms poll period.
            long tas = 0;
            void PollsPass()
            {
                for (int i = 0; i < 5; i++)
                {
                    // The pre-increment gives a fresh value each round (1 to 5 on the first pass,
                    // 6 to 10 on the second), so each wait is for this round's change and not an
                    // older one.
                    TestEnvironment.ProSim.Set("aircraft.speed.tas", ++tas);
                    Assert.True(TestEnvironment.Eventually(() => clock.Contains(tas)));
                }
            }

            // Each variable reports its first value, then its changes.
            Assert.True(TestEnvironment.Eventually(() => first.Contains(83L) && polled.Any(e => e.VariableType == VariableType.SPEED_IAS)));
            TestEnvironment.ProSim.Set("aircraft.altitude", 1500);
            // Under the hourly interval the 1500 is not expected within the wait; only the
            // shortened 100 ms interval makes the next poll pick it up.
            monitor.UpdateInterval(VariableType.ALTITUDE, 100);
            Assert.True(TestEnvironment.Eventually(() => first.Contains(1500L)));

            var second = new ConcurrentQueue<object>();
            monitor.UpdateCallback(VariableType.ALTITUDE, v => second.Enqueue(v));
            TestEnvironment.ProSim.Set("aircraft.altitude", 2500);
            Assert.True(TestEnvironment.Eventually(() => second.Contains(2500L)));
            // The new callback replaces the old one rather than joining it, so the first queue
            // never receives 2500.
            Assert.DoesNotContain(2500L, first);

            monitor.PauseMonitoring(VariableType.ALTITUDE);
            TestEnvironment.ProSim.Set("aircraft.altitude", 3500);
            PollsPass();
            // Paused through two full clock passes, the altitude change must not reach the
            // callback; after ResumeMonitoring the pending 3500 arrives.
            Assert.DoesNotContain(3500L, second);
            monitor.ResumeMonitoring(VariableType.ALTITUDE);
            Assert.True(TestEnvironment.Eventually(() => second.Contains(3500L)));

            monitor.StopMonitoring(VariableType.ALTITUDE);
            monitor.StopAllTimers();
            // Count taken after stopping: with every timer stopped, neither the altitude nor the
            // IAS change below may raise OnVariablePolled.
            int count = polled.Count;
            TestEnvironment.ProSim.Set(new JObject { ["aircraft.altitude"] = 4500, ["aircraft.speed.ias"] = 120 });
            PollsPass();
            Assert.Equal(count, polled.Count);
            prosim.Dispose();
        }
    }
}
