/*
 * Appends lines tagged with a timestamp and a level to one log file, opening and closing the file
 * for each line under a per-instance lock. Disabled() returns an instance that writes nothing.
 * ForFile enables writing and by default truncates the file and writes a session-start line. Trace
 * lines pass only at trace level 4 or higher, while Info, Warn and Error always pass when writing
 * is enabled. Every I/O failure is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace CharacterSwitchCore
{
    // 只写入日志文件。
    public sealed class SwitchCoreDiagnostics
    {
        private readonly string _path;
        private readonly bool _fileEnabled;
        private readonly int _traceLevel;
        private readonly object _sync = new object();

        private SwitchCoreDiagnostics(string path, bool fileEnabled, int traceLevel, bool resetSession)
        {
            _path = path;
            // A blank path turns writing off, even when the instance comes from ForFile. WriteLine
            // checks this flag first.
            _fileEnabled = fileEnabled && !string.IsNullOrWhiteSpace(path);
            _traceLevel = traceLevel;
            // The file is truncated before the header line is written, so each session's file
            // begins with its start line.
            if (_fileEnabled && resetSession)
            {
                ResetSessionFile();
                WriteLine("INFO", "=== CharacterSwitchCore switch log session start " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ===");
            }
        }

        public static SwitchCoreDiagnostics Disabled()
        {
            return new SwitchCoreDiagnostics(null, false, 0, false);
        }

        public static SwitchCoreDiagnostics ForFile(string path)
        {
            // The defaults truncate the file and use trace level 4, which lets Trace lines
            // through.
            return ForFile(path, true, 4);
        }

        public static SwitchCoreDiagnostics ForFile(string path, bool resetSession, int traceLevel)
        {
            return new SwitchCoreDiagnostics(path, true, traceLevel, resetSession);
        }

        public void Trace(string message)
        {
            // 流水账：_traceLevel >= 4
            if (_traceLevel < 4)
                return;
            WriteLine("TRACE", message);
        }

        public void Info(string message)
        {
            WriteLine("INFO", message);
        }

        public void Warn(string message)
        {
            WriteLine("WARN", message);
        }

        public void Error(string message)
        {
            WriteLine("ERROR", message);
        }

        private void ResetSessionFile()
        {
            try
            {
                EnsureDirectory();
                lock (_sync)
                {
                    // FileMode.Create truncates an existing file to zero length, and nothing is
                    // written inside this block.
                    using (var fs = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private void WriteLine(string level, string message)
        {
            // 开关控制
            if (!_fileEnabled || string.IsNullOrWhiteSpace(message))
                return;
            try
            {
                EnsureDirectory();
                // Each line has the form "[HH:mm:ss.fff] [LEVEL] message".
                string line = string.Format("[{0}] [{1}] {2}", DateTime.Now.ToString("HH:mm:ss.fff"), level ?? "INFO", message ?? string.Empty);
                lock (_sync)
                {
                    using (var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs, Encoding.UTF8))
                    {
                        sw.WriteLine(line);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the parent folder when it is missing. A bare file name has no folder, so this
        /// step is skipped. Exceptions propagate to the caller's catch block.
        /// </summary>
        private void EnsureDirectory()
        {
            string folder = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }
    }
}
