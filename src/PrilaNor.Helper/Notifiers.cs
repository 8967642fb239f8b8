/*
 * Two timer helpers whose callbacks run on timer threads and whose exceptions are logged, not
 * rethrown. ThrottledNotifier folds any number of triggers into one pending run, placed at least
 * the interval after the previous run began. RecurringNotifier calls a replaceable callback at a
 * fixed period from Start until it is disposed.
 */
using System;
using System.Threading;

namespace PrilaNor.Helper
{
    /// <summary>
    /// Runs an action at most once per interval, however often it is triggered.
    /// </summary>
    public class ThrottledNotifier : IDisposable
    {
        private readonly Action _action;
        private readonly int _intervalMs;
        private readonly Timer _timer;
        private readonly object _lock = new object();
        private DateTime _lastRun = DateTime.MinValue;
        private bool _scheduled;

        public ThrottledNotifier(Action action, int intervalMs)
        {
            _action = action;
            _intervalMs = intervalMs;
            // Created with no due time, so nothing runs until Trigger arms it.
            _timer = new Timer(_ => Run());
        }

        public void Trigger()
        {
            lock (_lock)
            {
                // A run already pending absorbs this trigger.
                if (_scheduled) return;
                _scheduled = true;
                // E.g. an interval of 1000 ms with the last run 300 ms ago gives a 700 ms wait;
                // the first trigger, with _lastRun at MinValue, runs at once.
                var wait = _lastRun.AddMilliseconds(_intervalMs) - DateTime.UtcNow;
                _timer.Change(wait > TimeSpan.Zero ? (long)wait.TotalMilliseconds : 0, Timeout.Infinite);
            }
        }

        private void Run()
        {
            lock (_lock)
            {
                // Cleared before the action runs, so a trigger during the action schedules a
                // follow-up run.
                _scheduled = false;
                _lastRun = DateTime.UtcNow;
            }
            try
            {
                _action();
            }
            catch (Exception ex)
            {
                Logger.LogError("Throttled notification failed", ex);
            }
        }

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>
    /// Calls its callback every interval once started.
    /// </summary>
    public class RecurringNotifier : IDisposable
    {
        private readonly int _intervalMs;
        private Action _callback;
        private Timer _timer;

        public RecurringNotifier(int intervalMs)
        {
            _intervalMs = intervalMs;
        }

        public void SetCallback(Action callback) => _callback = callback;

        public void Start()
        {
            // The old timer is replaced, so calling Start again does not double the callbacks.
            _timer?.Dispose();
            _timer = new Timer(_ =>
            {
                try
                {
                    // Read on every tick, so SetCallback takes effect without a restart; a null
                    // callback skips the tick.
                    _callback?.Invoke();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Recurring notification failed", ex);
                }
            }, null, _intervalMs, _intervalMs);
        }

        public void Dispose() => _timer?.Dispose();
    }
}
