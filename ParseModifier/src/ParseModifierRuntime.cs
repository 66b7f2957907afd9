/*
 * Public entry point: casts the argument to IConfigModule, builds its config through
 * ConfigPipeline.Load and hands the result to ApplyConfig, converting every failure into a logged
 * false result.
 */
using System;
using PrivaZa;

namespace ParseModifier
{
    /// <summary>
    /// Final integration bridge only.
    ///
    /// Responsibilities:
    /// - load config for a module through the canonical pipeline
    /// - apply the loaded config
    /// </summary>
    public static class ParseModifierRuntime
    {
        public static bool TryLoadAndApply(object module)
        {
            try
            {
                // A null or non-module argument is rejected before any file is touched.
                IConfigModule cfgModule = module as IConfigModule;
                if (cfgModule == null)
                {
                    ParseModifierLogger.Log("TryLoadAndApply: module is not IConfigModule.");
                    return false;
                }

                ParseModifierLogger.Log("TryLoadAndApply: begin for module = " + cfgModule.ModuleId);

                object loaded = ConfigPipeline.Load(cfgModule);
                cfgModule.ApplyConfig(loaded);

                ParseModifierLogger.Log("TryLoadAndApply: applied for module = " + cfgModule.ModuleId);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from loading and from ApplyConfig alike end here, with the full
                // exception text logged.
                ParseModifierLogger.Log("TryLoadAndApply exception: " + ex);
                return false;
            }
        }
    }
}
