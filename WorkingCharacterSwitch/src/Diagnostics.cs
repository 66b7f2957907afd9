/*
 * Writes timestamped log lines to one session file and can pass warnings and errors to a
 * notification callback. The constructor empties the file and writes a session header. After that,
 * each Info, Warn, Error or Trace call is formatted by Write and appended by TryAppendLine under a
 * shared lock. Only Warn and Error lines go to the ticker. File and directory failures are caught
 * and ignored, so logging calls do not pass I/O errors to callers.
 */
using System;
using System.IO;

namespace WorkingCharacterSwitch
{
    public sealed class Diagnostics
    {
        private readonly string _path;
        private DebugConfig _config;
        private readonly Action<string> _ticker;
        private readonly object _sync = new object();

        public Diagnostics(string path, DebugConfig config, Action<string> ticker)
        {
            _path = path;
            // A config equal to its default value is treated as unset and replaced by the
            // filled-in defaults. UpdateConfig applies the same rule.
            _config = config.Equals(default(DebugConfig)) ? new DebugConfig(true) : config;
            _ticker = ticker;
            ResetSessionFile();
            // The header goes straight to TryAppendLine, so it is written even when the File flag
            // is off.
            TryAppendLine("=== Session start " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ===");
        }

        public void UpdateConfig(DebugConfig config)
        {
            _config = config.Equals(default(DebugConfig)) ? new DebugConfig(true) : config;
        }

        public void Info(string message)
        {
            Write("INFO", message, false);
        }

        public void Warn(string message)
        {
            Write("WARN", message, true);
        }

        public void Error(string message)
        {
            Write("ERROR", message, true);
        }

        public void Trace(string message)
        {
            // Trace lines are kept only at level 4 or higher. Info, Warn and Error are not
            // filtered by level.
            if (_config.Level < 4)
            {
                return;
            }
            Write("TRACE", message, false);
        }

        private void Write(string level, string message, bool notify)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            string line = string.Format("[{0}] [{1}] {2}", DateTime.Now.ToString("HH:mm:ss.fff"), level, message);
            if (_config.File)
            {
                TryAppendLine(line);
            }

            // The ticker receives the same formatted line. Anything it throws is discarded, so a
            // failing notification does not stop logging.
            if (notify && _config.Ticker && _ticker != null)
            {
                try
                {
                    _ticker(line);
                }
                catch
                {
                }
            }
        }

        private void ResetSessionFile()
        {
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                lock (_sync)
                {
                    // FileMode.Create truncates any existing log, so each Diagnostics instance
                    // starts with an empty file. Nothing is written here.
                    using (FileStream stream = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8))
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private void TryAppendLine(string line)
        {
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The lock serializes appends from this instance, and FileShare.ReadWrite lets
                // other handles keep the file open while a line is added. The directory is checked
                // again on every append, so a folder removed during the session is created again.
                lock (_sync)
                {
                    using (FileStream stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (StreamWriter writer = new StreamWriter(stream, System.Text.Encoding.UTF8))
                    {
                        writer.WriteLine(line);
                    }
                }
            }
            catch
            {
            }
        }
    }

}
