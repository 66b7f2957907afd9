/*
 * Builds one module's effective configuration by layering sources in a fixed order: normalized
 * defaults, the primary JSON file, every file in the multi-JSON folder, then every file in the
 * addon folder, with NormalizeConfig run after each merge. LayoutResolver supplies the paths and
 * creates missing files and folders. JsonConfigStore does the reading and any repair writes. The
 * two folder kinds share one loop, configured by a FolderConfigSource that carries the document
 * type and the module's normalize and merge callbacks for that kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrivaZa;

namespace ParseModifier
{
    internal static class ConfigPipeline
    {
        public static object Load(IConfigModule module)
        {
            if (module == null)
            {
                throw new ArgumentNullException("module");
            }

            // A missing policy is replaced with a default one, so every helper below receives a
            // non-null policy; LayoutResolver and JsonConfigStore dereference it without checks.
            ParseModifierPolicy policy = module.Policy ?? new ParseModifierPolicy();
            string root = LayoutResolver.ResolveRoot();

            ParseModifierLogger.Log("Load: root = " + root + " | module = " + module.ModuleId);

            // Normalized defaults are the base layer and are also what EnsureLayout writes when
            // the primary file does not exist yet.
            object effective = module.NormalizeConfig(module.CreateDefaultConfig());

            // Runs before the primary load so that a missing primary file is first created from
            // defaults and then read back like any other.
            LayoutResolver.EnsureLayout(root, module, policy, effective);

            if (HasPrimary(policy))
            {
                object primary = LoadPrimary(root, module, policy, effective);
                effective = module.MergePrimary(effective, primary);
                effective = module.NormalizeConfig(effective);
            }

            // Runs again because folder switches and names are read from the config object itself,
            // so values just merged from the primary file can enable or rename the addon or
            // multi-JSON folder.
            LayoutResolver.EnsureLayout(root, module, policy, effective);

            // Multi-JSON parts merge before addons, so addon files are applied on top of them.
            string multiFolder = LayoutResolver.ResolveMultiJsonFolderPath(root, policy, effective);
            if (!string.IsNullOrWhiteSpace(multiFolder) && module.MultiJsonType != null)
            {
                effective = LoadMultiJsonFolder(multiFolder, effective, module, policy);
                effective = module.NormalizeConfig(effective);
            }

            string addonFolder = LayoutResolver.ResolveAddonFolderPath(root, policy, effective);
            if (!string.IsNullOrWhiteSpace(addonFolder) && module.AddonType != null)
            {
                effective = LoadAddonFolder(addonFolder, effective, module, policy);
                effective = module.NormalizeConfig(effective);
            }

            // Only with WriteMergedResult does the fully layered result, folder contents included,
            // go back into the primary file.
            if (HasPrimary(policy) && ShouldWriteFinalMergedPrimary(policy))
            {
                WriteBackPrimary(root, module, policy, effective);
            }

            return module.NormalizeConfig(effective);
        }

        private static object LoadPrimary(
            string root,
            IConfigModule module,
            ParseModifierPolicy policy,
            object defaults)
        {
            string primaryPath = LayoutResolver.ResolvePrimaryPath(root, module, policy);
            JsonConfigStore.JsonReadResult read = JsonConfigStore.Read(
                primaryPath,
                module.ConfigType,
                module,
                JsonConfigStore.ConfigSourceKind.Primary,
                "LoadPrimary");

            // An unreadable file leaves the defaults unchanged and skips any repair write.
            if (!read.CouldRead)
            {
                return defaults;
            }

            // A null document, from bad JSON or a DataType mismatch, falls back to defaults; with
            // repair on, an unparsable primary file such as one containing "{ bad" is then
            // overwritten with the indented default object.
            object loaded = read.Document == null ? defaults : module.NormalizeConfig(read.Document);
            object normalized = module.NormalizeConfig(loaded);

            if (ShouldRepair(policy))
            {
                JsonConfigStore.WriteIfChanged(primaryPath, read.OriginalText, normalized);
            }

            return normalized;
        }

        private static void WriteBackPrimary(
            string root,
            IConfigModule module,
            ParseModifierPolicy policy,
            object value)
        {
            string primaryPath = LayoutResolver.ResolvePrimaryPath(root, module, policy);

            string original;
            // An existing file is rewritten only when its text differs after line-ending and
            // whitespace normalization; an unreadable or missing one is written outright.
            if (JsonConfigStore.TryReadAllText(primaryPath, out original))
            {
                JsonConfigStore.WriteIfChanged(primaryPath, original, value);
            }
            else
            {
                JsonConfigStore.WriteJson(primaryPath, value);
            }
        }

        private static object LoadAddonFolder(
            string folderPath,
            object current,
            IConfigModule module,
            ParseModifierPolicy policy)
        {
            return LoadFolder(
                folderPath,
                current,
                module,
                policy,
                FolderConfigSource.Addon(module));
        }

        private static object LoadMultiJsonFolder(
            string folderPath,
            object current,
            IConfigModule module,
            ParseModifierPolicy policy)
        {
            return LoadFolder(
                folderPath,
                current,
                module,
                policy,
                FolderConfigSource.MultiJson(module));
        }

        private static object LoadFolder(
            string folderPath,
            object current,
            IConfigModule module,
            ParseModifierPolicy policy,
            FolderConfigSource source)
        {
            // Returns the input unchanged when the module declares no document type for this
            // source kind.
            if (source.DocumentType == null)
            {
                return current;
            }

            // Files come sorted by path ignoring case, so later files merge over earlier ones, for
            // example a.json, then B.json, then c.json.
            List<string> files = JsonConfigStore.EnumerateJsonFiles(folderPath, policy).ToList();
            object effective = current;

            for (int i = 0; i < files.Count; i++)
            {
                string file = files[i];
                JsonConfigStore.JsonReadResult read = JsonConfigStore.Read(
                    file,
                    source.DocumentType,
                    module,
                    source.SourceKind,
                    source.LogPrefix);

                // Unreadable, mismatched or undeserializable files are skipped without any write.
                if (!read.CouldRead || !read.TypeMatched || read.Document == null)
                {
                    continue;
                }

                // The part is normalized against the config accumulated so far, and a null result
                // drops the file without repairing it.
                object normalized = source.Normalize(read.Document, effective);
                if (normalized == null)
                {
                    continue;
                }

                if (ShouldRepair(policy))
                {
                    // Repair rewrites the part file with its own normalized form, not with the
                    // merged config.
                    JsonConfigStore.WriteIfChanged(file, read.OriginalText, normalized);
                }

                effective = source.Merge(effective, normalized);
                effective = module.NormalizeConfig(effective);
            }

            return effective;
        }

        private static bool ShouldRepair(ParseModifierPolicy policy)
        {
            // Any one of the three flags enables rewriting; they are not distinguished here.
            return policy != null &&
                   (policy.RepairOnInvalid || policy.RepairOnMissingFields || policy.RemoveUnknownFields);
        }

        private static bool HasPrimary(ParseModifierPolicy policy)
        {
            // A null policy counts as having a primary file.
            return policy == null || policy.HasPrimaryJson;
        }

        private static bool ShouldWriteFinalMergedPrimary(ParseModifierPolicy policy)
        {
            // Any other write-back mode leaves the primary file as it was loaded or repaired.
            return policy != null && policy.PrimaryWriteBackMode == PrimaryWriteBackMode.WriteMergedResult;
        }

        /// <summary>
        /// Bundles what differs between addon and multi-JSON loading; the callbacks are bound to
        /// the given module instance.
        /// </summary>
        private readonly struct FolderConfigSource
        {
            private FolderConfigSource(
                Type documentType,
                JsonConfigStore.ConfigSourceKind sourceKind,
                string logPrefix,
                Func<object, object, object> normalize,
                Func<object, object, object> merge)
            {
                DocumentType = documentType;
                SourceKind = sourceKind;
                LogPrefix = logPrefix;
                Normalize = normalize;
                Merge = merge;
            }

            public Type DocumentType { get; }
            public JsonConfigStore.ConfigSourceKind SourceKind { get; }
            public string LogPrefix { get; }
            public Func<object, object, object> Normalize { get; }
            public Func<object, object, object> Merge { get; }

            public static FolderConfigSource Addon(IConfigModule module)
            {
                return new FolderConfigSource(
                    module.AddonType,
                    JsonConfigStore.ConfigSourceKind.Addon,
                    "LoadAddonFolder",
                    module.NormalizeAddon,
                    module.MergeAddon);
            }

            public static FolderConfigSource MultiJson(IConfigModule module)
            {
                return new FolderConfigSource(
                    module.MultiJsonType,
                    JsonConfigStore.ConfigSourceKind.MultiJson,
                    "LoadMultiJsonFolder",
                    module.NormalizeMultiJsonPart,
                    module.MergeMultiJsonPart);
            }
        }
    }
}
