using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Log and on-screen messages of the companion runtime. The log path is static and read on
    /// every write, because the runtime creates this instance before it calls SetLogPath. Trace
    /// and warning lines go to the log at TRACE and WARN, which CompanionOperationsLog drops.
    /// </summary>
    public sealed class CompanionDiagnostics
    {
        private const int TraceIntervalMs = 2000;

        private static string _logPath;

        private readonly Dictionary<string, DateTime> _nextNotifyAtUtc = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _nextTraceAtUtc = new Dictionary<string, DateTime>();

        public static void SetLogPath(string path)
        {
            _logPath = path;
        }

        public static void Warn(string key, string message)
        {
            CompanionOperationsLog.Write(ResolveLogPath(), "WARN", "[" + key + "] " + message);
        }

        public static void Error(string key, string message)
        {
            CompanionOperationsLog.Write(ResolveLogPath(), "ERROR", "[" + key + "] " + message);
        }

        /// <summary>
        /// Shows the message on the feed and logs it, at most once per interval for a key; the
        /// first call for a key always shows.
        /// </summary>
        public void NotifyThrottled(string key, string message, int intervalMs)
        {
            if (!Pass(_nextNotifyAtUtc, key, intervalMs))
            {
                return;
            }

            CompanionNativeBridge.NotifyRaw(message);
            CompanionOperationsLog.Write(ResolveLogPath(), "INFO", message);
        }

        /// <summary>
        /// Logs the message at most once every two seconds for a key; never shown on screen.
        /// </summary>
        public void TraceThrottled(string key, string message)
        {
            if (!Pass(_nextTraceAtUtc, key, TraceIntervalMs))
            {
                return;
            }

            CompanionOperationsLog.Write(ResolveLogPath(), "TRACE", "[" + key + "] " + message);
        }

        private static bool Pass(Dictionary<string, DateTime> nextAtUtc, string key, int intervalMs)
        {
            DateTime now = DateTime.UtcNow;
            string k = key ?? string.Empty;
            DateTime next;
            if (nextAtUtc.TryGetValue(k, out next) && now < next)
            {
                return false;
            }

            nextAtUtc[k] = now.AddMilliseconds(Math.Max(0, intervalMs));
            return true;
        }

        private static string ResolveLogPath()
        {
            return string.IsNullOrWhiteSpace(_logPath) ? CompanionOperationsLog.ResolveDefaultLogPath() : _logPath;
        }
    }
}
