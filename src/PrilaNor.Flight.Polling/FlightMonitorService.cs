/*
 * Polls Prosim variables on per-variable thread-pool timers and reports a value only when it
 * differs from the last one seen. A connect notification from the ProsimService starts a
 * BackgroundWorker that registers the constructor's initial monitors. A disconnect disposes every
 * timer and empties the monitor table. Each timer tick hands work to a task that, under the shared
 * _lock, looks up the monitor, skips it if paused, reads the value, stores it, and then calls the
 * per-variable callback and the OnVariablePolled event. The public start, update, pause, resume
 * and stop methods change the same table under that lock by replacing whole tuple entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using PrilaNor.Prosim;      // for ProsimService & ReadDataRef(...)
using PrilaNor.Enums;       // for VariableType
using PrilaNor.Helper;

namespace PrilaNor.Flight.Polling
{
    /// <summary>
    /// Monitors Prosim variables (via VariableType).
    /// Uses a background thread to set up the monitors and polls each one on a timer.
    /// Raises OnVariablePolled when values change.
    /// </summary>
    public class FlightMonitorService : IDisposable
    {
        private readonly ProsimService _prosim;
        private readonly BackgroundWorker _setupWorker;
        /// <summary>
        /// Kept so every later connect can set up the same list again, because a disconnect clears
        /// the whole monitor table.
        /// </summary>
        private List<(VariableType variableType, int interval, Action<object> callback)> _initialMonitors;

        // Store Prosim monitors in a dictionary keyed by VariableType.
        private readonly Dictionary<VariableType, (Timer timer, Action<object> callback, bool isPaused, int pollingInterval, object lastValue)> _prosimMonitors
            = new();

        /// <summary>
        /// Guards the monitor table and the Random instance. It is also held while the value is
        /// read and while the callback and event handlers run, so every poll and every subscriber
        /// call happens one at a time across all variables.
        /// </summary>
        private readonly object _lock = new();
        private readonly Random _random = new();
        /// <summary>
        /// Each interval is shifted by a random amount so that monitors with equal intervals do not
        /// all tick together.
        /// </summary>
        private readonly int _jitterMs = 250;

        // Raised when a polled variable changes
        public event EventHandler<VariablePolledEventArgs> OnVariablePolled;

        private LoggerService Logger = new LoggerService("FlightMonitorService", 1000, 30000);

        public FlightMonitorService(ProsimService prosimService, List<(VariableType variableType, int intervalMilliseconds, Action<object> callback)> initialMonitors = null)
        {
            _prosim = prosimService;
            // Connects and disconnects are handled by OnProsimConnected. The subscription is
            // removed again in Dispose.
            _prosim.Connected.Subscribe(this.OnProsimConnected);
            _setupWorker = new BackgroundWorker();
            _setupWorker.DoWork += Setup_DoWork;
            _initialMonitors = initialMonitors;
        }

        private void OnProsimConnected(object sender, SimulatorConnectionEvent e)
        {
            // On a connect, setup runs with the list stored at construction, not one passed to
            // StartSetup earlier.
            if (e.Connected)
            {
                // start off the initial setup
                StartSetup(this._initialMonitors);
            }
            else // disconnected 
            {
                // stop all timers
                StopAllTimers();
            }
        }

        public void StartSetup(List<(VariableType variableType, int intervalMilliseconds, Action<object> callback)> initialMonitors = null)
        {
            // BackgroundWorker refuses a second RunWorkerAsync while the first run is still busy,
            // so calls to this method must not overlap. A null argument reaches Setup_DoWork and
            // sets up nothing.
            _setupWorker.RunWorkerAsync(initialMonitors);
        }

        /// <summary>
        /// Runs in background thread; starts monitoring each of the given variables.
        /// </summary>
        private void Setup_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.LogDebug("FlightMonitorService: Setting up variables...");
            // If we have initialMonitors, set them up now
            if (e.Argument is List<(VariableType variableType, int intervalMilliseconds, Action<object> callback)> monitors)
            {
                // If the list names a variable twice, the later entry replaces the earlier one
                // through StartMonitoring.
                foreach (var (vType, interval, callback) in monitors)
                {
                    StartMonitoring(vType, interval, callback);
                }
            }

            Logger.LogDebug("FlightMonitorService: Setup complete.");
        }

        /// <summary>
        /// Start monitoring a Prosim variable.
        /// </summary>
        public void StartMonitoring(VariableType variableType, int intervalMilliseconds, Action<object> callback)
        {
            lock (_lock)
            {
                // Restarting an existing variable disposes its old timer. The new entry begins
                // with a null lastValue, so the first non-null read counts as a change.
                if (_prosimMonitors.ContainsKey(variableType))
                {
                    _prosimMonitors[variableType].timer.Dispose();
                    _prosimMonitors.Remove(variableType);
                }
                // Next(-250, 250) yields -250 to 249. For example, 1000 ms becomes 750 to 1249 ms,
                // while 200 ms becomes -50 to 449 ms, which is raised to a 100 ms floor. The
                // unjittered request is what is stored as pollingInterval.
                int actualInterval = Math.Max(100, intervalMilliseconds + _random.Next(-_jitterMs, _jitterMs));
                // A due time of 0 makes the first poll fire at once. The VariableType is passed as
                // the timer state so TimerCallback knows which entry to read.
                var timer = new Timer(TimerCallback, variableType, 0, actualInterval);
                _prosimMonitors[variableType] = (timer, callback, false, intervalMilliseconds, null);
            }
        }

        public void UpdateCallback(VariableType variableType, Action<object> newCallback)
        {
            lock (_lock)
            {
                if (_prosimMonitors.ContainsKey(variableType))
                {
                    var monitor = _prosimMonitors[variableType];
                    // Value tuples are copies, so a change only takes effect when the whole entry
                    // is written back.
                    _prosimMonitors[variableType] = (monitor.timer, newCallback, monitor.isPaused, monitor.pollingInterval, monitor.lastValue);
                    Logger.LogDebug($"Callback for {variableType} updated.");
                }
            }
        }

        public void UpdateInterval(VariableType variableType, int newInterval)
        {
            lock (_lock)
            {
                if (_prosimMonitors.TryGetValue(variableType, out var monitor))
                {
                    // The new period gets a fresh jitter, and a due time of 0 triggers an
                    // immediate poll.
                    monitor.timer.Change(0, Math.Max(100, newInterval + _random.Next(-_jitterMs, _jitterMs)));
                    _prosimMonitors[variableType] = (monitor.timer, monitor.callback, monitor.isPaused, newInterval, monitor.lastValue);
                    Logger.LogDebug($"Interval for {variableType} updated to {newInterval}ms.");
                }
            }
        }

        public void PauseMonitoring(VariableType variableType)
        {
            lock (_lock)
            {
                if (_prosimMonitors.ContainsKey(variableType))
                {
                    var monitor = _prosimMonitors[variableType];
                    // The timer keeps ticking while paused. TimerCallback returns early, and
                    // lastValue is kept, so a value that did not change during the pause is not
                    // reported again on resume.
                    _prosimMonitors[variableType] = (monitor.timer, monitor.callback, true, monitor.pollingInterval, monitor.lastValue);
                    Logger.LogDebug($"Monitoring paused for {variableType}.");
                }
            }
        }

        public void ResumeMonitoring(VariableType variableType)
        {
            lock (_lock)
            {
                if (_prosimMonitors.ContainsKey(variableType))
                {
                    var monitor = _prosimMonitors[variableType];
                    _prosimMonitors[variableType] = (monitor.timer, monitor.callback, false, monitor.pollingInterval, monitor.lastValue);
                    Logger.LogDebug($"Monitoring resumed for {variableType}.");
                }
            }
        }

        public void StopMonitoring(VariableType variableType)
        {
            lock (_lock)
            {
                if (_prosimMonitors.ContainsKey(variableType))
                {
                    _prosimMonitors[variableType].timer.Dispose();
                    _prosimMonitors.Remove(variableType);
                    Logger.LogDebug($"Monitoring stopped for {variableType}.");
                }
            }
        }

        /// <summary>
        /// This is the Prosim polling callback. It reads the variable on a timer.
        /// </summary>
        private void TimerCallback(object state)
        {
            // The timer thread only queues a task. The lookup under the lock lets ticks that were
            // queued before a stop or StopAllTimers find no entry and exit.
            var variableType = (VariableType)state;
            Task.Run(() => {
                try
                {
                    lock (_lock)
                    {
                        if (!_prosimMonitors.TryGetValue(variableType, out var monitor) || monitor.isPaused)
                            return;

                        try
                        {
                            var value = this._prosim.ReadDataRef(variableType);
                            // A null read leaves lastValue unchanged and reports nothing.
                            if (value == null)
                                return;

                            // If changed, update and invoke callbacks
                            if (!Equals(value, monitor.lastValue))
                            {
                                // lastValue is stored before the callback runs. If the callback or
                                // a handler throws, the inner catch logs the error and the same
                                // value is not reported again.
                                _prosimMonitors[variableType] = (monitor.timer, monitor.callback, monitor.isPaused, monitor.pollingInterval, value);
                                // Equals compares boxed values by content, so an unchanged number
                                // read again is not reported.
                                monitor.callback?.Invoke(value);

                                // Raise generic event
                                OnVariablePolled?.Invoke(this, new VariablePolledEventArgs(variableType, value));
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogWarning($"Error reading dataref for {variableType}: {e.Message}");
                            return;
                        }
                        
                    }
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Error polling {variableType}: {e.Message}");
                }
            });
            
        }

        public void StopAllTimers()
        {
            lock (_lock)
            {
                // Disposing the timers does not wait for tasks already queued. Those tasks return
                // once the cleared table no longer holds their variable.
                foreach (var monitor in _prosimMonitors.Values)
                {
                    monitor.timer.Dispose();
                }
                _prosimMonitors.Clear();
            }
        }

        public void Dispose()
        {
            // Unsubscribing first stops a connect event from starting setup again while teardown
            // is running.
            _prosim.Connected.Unsubscribe(OnProsimConnected);
            StopAllTimers();
            _setupWorker.Dispose();
            Logger.Dispose();
            Logger.LogDebug("FlightMonitorService disposed.");
        }
    }
}
