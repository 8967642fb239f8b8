/*
 * Writes timestamped, levelled console lines under a logger name, and can drop a message repeated
 * within the repeat interval. Write holds one lock for the whole check-and-print. It records each
 * printed message's time and prunes entries older than the memory span, so the dictionary stays
 * bounded. Logger is a static front over one shared instance that never throttles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PrilaNor.Helper
{
    /// <summary>
    /// Writes a service's log lines to the console; a repeated line at most once per repeat interval.
    /// </summary>
    public class LoggerService : IDisposable
    {
        private readonly string _name;
        private readonly TimeSpan _repeatInterval;
        /// <summary>
        /// How long a message's last time is kept. It is never shorter than the repeat interval,
        /// since a pruned entry would let the message repeat early.
        /// </summary>
        private readonly TimeSpan _memory;
        private readonly Dictionary<string, DateTime> _lastWritten = new Dictionary<string, DateTime>();

        public LoggerService(string name, int repeatIntervalMs = 0, double memoryMs = 0)
        {
            _name = name;
            _repeatInterval = TimeSpan.FromMilliseconds(repeatIntervalMs);
            // E.g. repeatIntervalMs 5000 with memoryMs 0 keeps each entry for 5 s.
            _memory = TimeSpan.FromMilliseconds(Math.Max(memoryMs, repeatIntervalMs));
        }

        public void Log(string message) => Write("INFO", message);

        /// <summary>
        /// A string payload is appended as is; any other object is serialized to JSON.
        /// </summary>
        public void LogDebug(string message, object data = null) =>
            Write("DEBUG", data == null ? message : $"{message} {(data as string ?? Serialize(data))}");

        public void LogWarning(string message) => Write("WARN", message);

        public void LogError(string message, Exception exception = null) =>
            Write("ERROR", exception == null ? message : $"{message}: {exception}");

        private static string Serialize(object data)
        {
            try
            {
                return JsonConvert.SerializeObject(data, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            }
            catch (Exception)
            {
                // Falls back to ToString when serialization throws, so logging data does not
                // itself fail.
                return data.ToString();
            }
        }

        private void Write(string level, string message)
        {
            var now = DateTime.UtcNow;
            lock (_lastWritten)
            {
                // With an interval of zero, the default, every message is written and nothing is
                // remembered.
                if (_repeatInterval > TimeSpan.Zero)
                {
                    // Duplicates are matched by exact text, so a message that embeds a changing
                    // value is never suppressed.
                    if (_lastWritten.TryGetValue(message, out var last) && now - last < _repeatInterval)
                        return;
                    // Pruning runs on each written message; ToList copies the keys first because
                    // the dictionary cannot change while it is enumerated.
                    foreach (var old in _lastWritten.Where(kv => now - kv.Value > _memory).Select(kv => kv.Key).ToList())
                    {
                        _lastWritten.Remove(old);
                    }
                    _lastWritten[message] = now;
                }
                // The printed time is local, while the throttle uses UTC, so daylight-saving
                // shifts do not affect suppression.
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] [{_name}] {message}");
            }
        }

        public void Dispose()
        {
            lock (_lastWritten)
            {
                _lastWritten.Clear();
            }
        }
    }

    /// <summary>
    /// The program-wide log.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// The repeat interval is zero, so the shared log never suppresses repeats.
        /// </summary>
        private static readonly LoggerService Default = new LoggerService("PrilaNor");

        public static void Log(string message) => Default.Log(message);
        public static void LogDebug(string message, object data = null) => Default.LogDebug(message, data);
        public static void LogError(string message, Exception exception = null) => Default.LogError(message, exception);
    }
}
