/*
 * Works out where a module's primary JSON file and its addon and multi-JSON folders live under the
 * application base directory, and creates them when missing. Folder switches and names are read by
 * reflection from public properties of the current config object, with the policy's values as
 * fallbacks, so a loaded config can turn folders on or rename them. The primary file name comes
 * from the policy or, failing that, from the module's assembly, its ModuleId, or a fixed name.
 */
using System;
using System.IO;
using System.Reflection;
using PrivaZa;

namespace ParseModifier
{
    internal static class LayoutResolver
    {
        public static string ResolveRoot()
        {
            return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
        }

        public static void EnsureLayout(
            string root,
            IConfigModule module,
            ParseModifierPolicy policy,
            object current)
        {
            // An existing primary file is not touched here; only a missing one is written, with
            // the current config.
            if (policy.HasPrimaryJson)
            {
                string primaryPath = ResolvePrimaryPath(root, module, policy);

                EnsureParentDirectory(primaryPath);

                if (!File.Exists(primaryPath))
                {
                    JsonConfigStore.WriteJson(primaryPath, current);
                    ParseModifierLogger.Log("EnsureLayout: created primary json = " + primaryPath);
                }
            }

            // Folders are created only when a path resolves and the module has a document type for
            // them; Directory.CreateDirectory does nothing for an existing folder, but the log
            // line is still written.
            EnsureFolder(
                ResolveAddonFolderPath(root, policy, current),
                module.AddonType,
                "EnsureLayout: ensured addon folder = ");

            EnsureFolder(
                ResolveMultiJsonFolderPath(root, policy, current),
                module.MultiJsonType,
                "EnsureLayout: ensured multijson folder = ");
        }

        public static string ResolvePrimaryPath(
            string root,
            IConfigModule module,
            ParseModifierPolicy policy)
        {
            if (!string.IsNullOrWhiteSpace(policy.PrimaryJsonFileName))
            {
                // Path.Combine returns the second argument as is when it is rooted, so an absolute
                // file name in the policy ignores the root.
                return Path.Combine(root, policy.PrimaryJsonFileName.Trim());
            }

            string fileBaseName = ResolveModuleFileBaseName(module);
            return Path.Combine(root, fileBaseName + ".json");
        }

        public static string ResolveAddonFolderPath(
            string root,
            ParseModifierPolicy policy,
            object current)
        {
            // The config's bool property wins over the policy even when it is false; for example,
            // policy true with config IsAddonable false gives no addon folder.
            bool isAddonable = ReadBool(current, "IsAddonable", policy.IsAddonable);
            if (!isAddonable)
            {
                return null;
            }

            // A blank name in both config and policy gives null, which callers treat as no folder.
            string folderName = ReadString(current, "AddonFolderName", policy.AddonFolderName);
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return null;
            }

            return Path.Combine(root, folderName.Trim());
        }

        public static string ResolveMultiJsonFolderPath(
            string root,
            ParseModifierPolicy policy,
            object current)
        {
            bool isMultiJsonMod = ReadBool(current, "IsMultiJsonMod", policy.IsMultiJsonMod);
            if (!isMultiJsonMod)
            {
                return null;
            }

            string folderName = ReadString(current, "MultiJsonFolderName", policy.MultiJsonFolderName);
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return null;
            }

            return Path.Combine(root, folderName.Trim());
        }

        private static void EnsureFolder(string folderPath, Type requiredDocumentType, string logPrefix)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || requiredDocumentType == null)
            {
                return;
            }

            Directory.CreateDirectory(folderPath);
            ParseModifierLogger.Log(logPrefix + folderPath);
        }

        private static void EnsureParentDirectory(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        private static string ResolveModuleFileBaseName(IConfigModule module)
        {
            try
            {
                // With an assembly at a path ending in MyMod.dll, the base name is MyMod, giving
                // MyMod.json; an empty Location falls through to the assembly name.
                Assembly asm = module.ModuleAssembly;
                string location = asm != null ? asm.Location : null;

                if (!string.IsNullOrWhiteSpace(location))
                {
                    string fileName = Path.GetFileNameWithoutExtension(location);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        return fileName;
                    }
                }

                string asmName = asm != null ? asm.GetName()?.Name : null;
                if (!string.IsNullOrWhiteSpace(asmName))
                {
                    return asmName.Trim();
                }
            }
            catch
            {
                // fall through
            }

            // Any exception in the assembly lookup lands here as well, leaving ModuleId and then
            // the fixed name.
            if (!string.IsNullOrWhiteSpace(module.ModuleId))
            {
                return module.ModuleId.Trim();
            }

            return "ParseModifierConfig";
        }

        private static bool ReadBool(object source, string propertyName, bool fallback)
        {
            if (source == null)
            {
                return fallback;
            }

            PropertyInfo prop = source.GetType()
                .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

            // Only a property of exactly type bool counts; a bool? or a missing property uses the
            // fallback.
            if (prop == null || prop.PropertyType != typeof(bool))
            {
                return fallback;
            }

            object value = prop.GetValue(source, null);
            return value is bool ? (bool)value : fallback;
        }

        private static string ReadString(object source, string propertyName, string fallback)
        {
            if (source == null)
            {
                return fallback;
            }

            PropertyInfo prop = source.GetType()
                .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

            if (prop == null || prop.PropertyType != typeof(string))
            {
                return fallback;
            }

            string value = prop.GetValue(source, null) as string;
            // Unlike ReadBool, a blank value in the config does not override the policy: null,
            // empty or whitespace returns the fallback.
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
    }
}
