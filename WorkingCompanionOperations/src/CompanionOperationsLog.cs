/*
 * Resolves where the companion log lives and appends timestamped, level-tagged lines to it,
 * swallowing every I/O error so logging never throws into the caller. ResolveDefaultLogPath
 * produces the path that callers then pass to Write.
 */
using System;
using System.IO;
using System.Text;

namespace WorkingCompanionOperations
{
    public static class CompanionOperationsLog
    {
        public const string DefaultLogFileName = "WorkingCompanionOperations.log";

        /// <summary>
        /// A blank argument falls back to a scripts folder under the working directory when one
        /// exists, otherwise to the working directory itself; any exception yields the bare file
        /// name, which resolves relative to the working directory.
        /// </summary>
        public static string ResolveDefaultLogPath(string logRootOrPath = null)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(logRootOrPath))
                {
                    string path = logRootOrPath.Trim();
                    // An argument ending in .log, in any case, is taken as the full file path and
                    // returned as is, while anything else is treated as a folder and gets the
                    // default file name appended.
                    if (String.Equals(Path.GetExtension(path), ".log", StringComparison.OrdinalIgnoreCase))
                    {
                        return path;
                    }

                    return Path.Combine(path, DefaultLogFileName);
                }

                string cwd = Directory.GetCurrentDirectory();
                string scripts = Path.Combine(cwd, "scripts");
                string root = Directory.Exists(scripts) ? scripts : cwd;
                return Path.Combine(root, DefaultLogFileName);
            }
            catch { return DefaultLogFileName; }
        }

        public static void Write(string path, string message)
        {
            Write(path, "INFO", message);
        }

        public static void Write(string path, string level, string message)
        {
            try
            {
                string normalized = String.IsNullOrWhiteSpace(level) ? "INFO" : level.Trim().ToUpperInvariant();
                // Levels are compared after trimming and upper-casing, so a lower-case warn is
                // dropped just like WARN; other levels, including BOOT, reach the file.
                if (normalized == "TRACE" || normalized == "DEBUG" || normalized == "WARN") return;
                if (String.IsNullOrWhiteSpace(path)) return;
                string directory = Path.GetDirectoryName(path);
                // A path with no folder part, such as the bare fallback name, skips directory
                // creation and writes relative to the working directory.
                if (!String.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                // Each call opens, appends one line and closes the file; a null message still
                // writes the timestamp and the bracketed level.
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + normalized + "] " + (message ?? String.Empty) + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }

    [Obsolete("Use CompanionOperationsLog.")]
    public static class CompanionOperationsBootstrapDiagnostics
    {
        /// <summary>
        /// Routes to CompanionOperationsLog under the BOOT level, which Write does not filter out.
        /// </summary>
        public static void Write(string path, string message)
        {
            CompanionOperationsLog.Write(path, "BOOT", message);
        }
    }
}
