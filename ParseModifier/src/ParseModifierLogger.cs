/*
 * Appends a timestamped line to ParseModifier.log in the application base directory; any failure,
 * including an unwritable file, is swallowed so callers never see an exception.
 */
using System;
using System.IO;

namespace ParseModifier
{
    internal static class ParseModifierLogger
    {
        public static void Log(string message)
        {
            try
            {
                string root = LayoutResolver.ResolveRoot();
                string logPath = Path.Combine(root, "ParseModifier.log");

                // Local time at second precision.
                File.AppendAllText(
                    logPath,
                    "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " +
                    message +
                    Environment.NewLine);
            }
            catch
            {
                // logging must never break runtime
            }
        }
    }
}
