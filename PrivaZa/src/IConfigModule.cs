/*
 * Untyped contract through which a loader gets one module's default config, then normalizes and
 * merges its primary, addon and multi-JSON parts, and finally applies the result.
 */
using System;
using System.Reflection;

namespace PrivaZa
{
    /// <summary>
    /// What the optional loader (ParseModifier) needs of a config module; ConfigModuleBase implements it.
    /// </summary>
    public interface IConfigModule
    {
        string ModuleId { get; }
        Assembly ModuleAssembly { get; }
        ParseModifierPolicy Policy { get; }
        Type ConfigType { get; }
        Type AddonType { get; }
        Type MultiJsonType { get; }

        object CreateDefaultConfig();
        object NormalizeConfig(object config);
        object MergePrimary(object defaults, object primary);
        /// <summary>
        /// Addon and multi-JSON normalizers also receive the current config, not just the part.
        /// </summary>
        object NormalizeAddon(object addon, object currentConfig);
        object MergeAddon(object current, object addon);
        object NormalizeMultiJsonPart(object part, object currentConfig);
        object MergeMultiJsonPart(object current, object part);
        void ApplyConfig(object config);
    }
}
