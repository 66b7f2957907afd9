/*
 * Lets a typed module satisfy the object-based IConfigModule contract. Each object-taking method
 * casts with as to TConfig and forwards to a typed virtual, so a subclass must supply
 * CreateDefault and may override Normalize, MergePrimary or Apply. A failed as cast yields null,
 * and the base Normalize replaces null with a fresh default, so a missing or mistyped config
 * becomes defaults. By default the addon and multi-JSON hooks are unsupported: their types and
 * data types are null, normalizing a part yields null, and merging returns the current config
 * normalized.
 */
using System;
using System.Reflection;

namespace PrivaZa
{
    // Base class for config-driven modules that expose default creation, normalization, and merge flows.
    public abstract class ConfigModuleBase<TConfig> : IConfigModule, IConfigDataTypedModule
        where TConfig : class
    {
        public abstract TConfig CreateDefault();

        protected ConfigModuleBase(string moduleId, string primaryDataType, ParseModifierPolicy policy)
        {
            if (string.IsNullOrWhiteSpace(moduleId))
                throw new ArgumentException("Module id is required.", nameof(moduleId));

            ModuleId = moduleId;
            PrimaryDataType = primaryDataType;
            // A null policy is replaced by a new ParseModifierPolicy, so Policy is never null;
            // that default keeps HasPrimaryJson true and leaves every file and folder name null.
            Policy = policy ?? new ParseModifierPolicy();
        }

        public string ModuleId { get; }

        public virtual Assembly ModuleAssembly
        {
            get { return GetType().Assembly; }
        }

        public ParseModifierPolicy Policy { get; }

        public virtual Type ConfigType
        {
            get { return typeof(TConfig); }
        }

        public virtual Type AddonType
        {
            get { return null; }
        }

        public virtual Type MultiJsonType
        {
            get { return null; }
        }

        public string PrimaryDataType { get; }

        public virtual string AddonDataType
        {
            get { return null; }
        }

        public virtual string MultiJsonDataType
        {
            get { return null; }
        }

        public virtual TConfig Normalize(TConfig config)
        {
            return config ?? CreateDefault();
        }

        public virtual TConfig MergePrimary(TConfig defaults, TConfig primary)
        {
            // A present primary replaces the defaults whole. Otherwise the defaults are used.
            // Either result passes through Normalize, so when both are null a fresh default is
            // returned.
            return Normalize(primary ?? defaults);
        }

        public virtual void Apply(TConfig config)
        {
        }

        public object CreateDefaultConfig()
        {
            return CreateDefault();
        }

        public object NormalizeConfig(object config)
        {
            return Normalize(config as TConfig);
        }

        public virtual object NormalizeAddon(object addon, object currentConfig)
        {
            // The base yields null for every addon, consistent with AddonType and AddonDataType
            // also being null here.
            return null;
        }

        public virtual object NormalizeMultiJsonPart(object part, object currentConfig)
        {
            return null;
        }

        public object MergePrimary(object defaults, object primary)
        {
            return MergePrimary(defaults as TConfig, primary as TConfig);
        }

        public virtual object MergeMultiJsonPart(object current, object part)
        {
            return NormalizeConfig(current);
        }

        public virtual object MergeAddon(object current, object addon)
        {
            // Without an override the addon is ignored and only the current config is normalized
            // and returned.
            return NormalizeConfig(current);
        }

        public void ApplyConfig(object config)
        {
            // With the base Normalize, a null or mistyped argument reaches Apply as a fresh
            // default rather than as null.
            Apply((TConfig)NormalizeConfig(config));
        }
    }
}
