/*
 * Reads and writes JSON configuration files through Newtonsoft.Json. Read does not throw for I/O
 * or parse errors; it reports them through JsonReadResult flags and a null Document. It also
 * checks an optional DataType tag against what the module expects for the source kind. Writes are
 * indented, and WriteIfChanged compares text after normalizing line endings and trimming, so files
 * that already match are left alone. Folder listings are sorted to give a stable merge order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrivaZa;
using Newtonsoft.Json;

namespace ParseModifier
{
    internal static class JsonConfigStore
    {
        /// <summary>
        /// CouldRead is false only when the file text could not be read, and TypeMatched is false
        /// only when a deserialized document failed the DataType check. Document is null in either
        /// case and also when deserialization failed, which still reports CouldRead and TypeMatched
        /// as true.
        /// </summary>
        public readonly struct JsonReadResult
        {
            public JsonReadResult(string path, string originalText, object document, bool couldRead, bool typeMatched)
            {
                Path = path;
                OriginalText = originalText;
                Document = document;
                CouldRead = couldRead;
                TypeMatched = typeMatched;
            }

            public string Path { get; }
            public string OriginalText { get; }
            public object Document { get; }
            public bool CouldRead { get; }
            public bool TypeMatched { get; }
        }

        public enum ConfigSourceKind
        {
            Primary,
            Addon,
            MultiJson
        }

        public static JsonReadResult Read(
            string path,
            Type documentType,
            IConfigModule module,
            ConfigSourceKind sourceKind,
            string logPrefix)
        {
            string raw;
            if (!TryReadAllText(path, out raw))
            {
                ParseModifierLogger.Log(logPrefix + ": could not read json = " + path);
                return new JsonReadResult(path, null, null, false, true);
            }

            // The DataType check runs only on a non-null document, so a parse failure is logged
            // but still returns CouldRead true.
            object doc = SafeDeserialize(raw, documentType);
            if (doc != null)
            {
                if (!MatchesExpectedType(module, doc, sourceKind))
                {
                    ParseModifierLogger.Log(logPrefix + ": skipped mismatched data type = " + path);
                    return new JsonReadResult(path, raw, null, true, false);
                }
            }
            else
            {
                ParseModifierLogger.Log(logPrefix + ": deserialize failed or returned null = " + path);
            }

            return new JsonReadResult(path, raw, doc, true, true);
        }

        public static bool TryReadAllText(string path, out string text)
        {
            // Any exception, such as a missing file or denied access, becomes false with a null
            // text.
            try
            {
                text = File.ReadAllText(path);
                return true;
            }
            catch
            {
                text = null;
                return false;
            }
        }

        public static object SafeDeserialize(string json, Type type)
        {
            if (type == null)
            {
                return null;
            }

            // Parse and conversion errors return null instead of throwing.
            try
            {
                return JsonConvert.DeserializeObject(json, type);
            }
            catch
            {
                return null;
            }
        }

        public static void WriteJson(string path, object value)
        {
            EnsureParentDirectory(path);
            File.WriteAllText(path, StableJson(value));
        }

        public static void WriteIfChanged(string path, string original, object value)
        {
            string normalized = StableJson(value);
            // A null original compares as empty, so an unreadable file is always rewritten, while
            // a file differing only in CRLF versus LF or a trailing newline is not.
            if (!StringEqualsNormalized(original, normalized))
            {
                EnsureParentDirectory(path);
                File.WriteAllText(path, normalized);
            }
        }

        /// <summary>
        /// Because this is an iterator, the folder check and the listing run only when enumerated;
        /// a missing folder yields nothing, and a blank pattern means *.json.
        /// </summary>
        public static IEnumerable<string> EnumerateJsonFiles(string folder, ParseModifierPolicy policy)
        {
            if (!Directory.Exists(folder))
            {
                yield break;
            }

            SearchOption option = policy.RecursiveFolderSearch
                ? SearchOption.AllDirectories
                : SearchOption.TopDirectoryOnly;

            string pattern = string.IsNullOrWhiteSpace(policy.FilePattern)
                ? "*.json"
                : policy.FilePattern;

            foreach (string file in Directory.EnumerateFiles(folder, pattern, option).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                yield return file;
            }
        }

        public static string StableJson(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        private static bool MatchesExpectedType(IConfigModule module, object document, ConfigSourceKind sourceKind)
        {
            // Modules without IConfigDataTypedModule accept every document.
            IConfigDataTypedModule typedModule = module as IConfigDataTypedModule;
            if (typedModule == null)
            {
                return true;
            }

            string expectedDataType;
            switch (sourceKind)
            {
                case ConfigSourceKind.Addon:
                    expectedDataType = typedModule.AddonDataType;
                    break;
                case ConfigSourceKind.Primary:
                    expectedDataType = typedModule.PrimaryDataType;
                    break;
                // MultiJson takes the default branch.
                default:
                    expectedDataType = typedModule.MultiJsonDataType;
                    break;
            }

            // A blank expectation disables the check for that source kind.
            if (string.IsNullOrWhiteSpace(expectedDataType))
            {
                return true;
            }

            IConfigDocument cfgDoc = document as IConfigDocument;
            // A document without the IConfigDocument interface cannot carry a DataType and is
            // rejected.
            if (cfgDoc == null)
            {
                return false;
            }

            // Case is ignored: an expected value Foo matches a DataType of foo.
            return string.Equals(cfgDoc.DataType, expectedDataType, StringComparison.OrdinalIgnoreCase);
        }

        private static void EnsureParentDirectory(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        private static bool StringEqualsNormalized(string a, string b)
        {
            string left = NormalizeText(a);
            string right = NormalizeText(b);
            return string.Equals(left, right, StringComparison.Ordinal);
        }

        private static string NormalizeText(string value)
        {
            // CRLF is replaced before lone CR so that a CRLF pair becomes one LF, not two.
            return (value ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        }
    }
}
