/*
 * Loads a config module through the ParseModifier runtime without a compile-time reference. The
 * assembly is found by name: first among loaded assemblies, then by Assembly.Load, then by probing
 * for ParseModifier.dll next to this assembly, in the app base directory and in the current
 * directory. The public static TryLoadAndApply is then invoked by reflection with the module.
 * Apart from a null module, failures are not thrown; they return false and are appended to
 * OptionalConfigBridge.log beside this assembly. ApplyDefaultThenTryLoad applies normalized
 * defaults first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PrivaZa
{
    public static class OptionalConfigBridge
    {
        private const string ParseModifierAssemblyName = "ParseModifier";
        private const string ParseModifierRuntimeTypeName = "ParseModifier.ParseModifierRuntime";
        private const string TryLoadAndApplyMethodName = "TryLoadAndApply";

        public static bool TryLoadAndApply(IConfigModule module)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            try
            {
                // Resolution runs on every call, and nothing is cached between calls.
                MethodInfo runtimeMethod = ResolveRuntimeMethod();
                if (runtimeMethod == null)
                {
                    Log("ParseModifier bridge failed: ParseModifier.ParseModifierRuntime.TryLoadAndApply was not found.");
                    return false;
                }

                object result = runtimeMethod.Invoke(null, new object[] { module });
                // Anything but a boxed true, including null or a non-bool return, counts as
                // failure.
                bool success = result is bool okFlag && okFlag;
                if (!success)
                    Log("ParseModifier bridge returned false for module: " + module.ModuleId);

                return success;
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown inside the invoked method, which reflection
                // wraps in a TargetInvocationException.
                Log("ParseModifier bridge exception for module " + module.ModuleId + ": " + ex);
                return false;
            }
        }

        public static bool ApplyDefaultThenTryLoad(IConfigModule module)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            // The defaults are applied before the load attempt, so the module has a config even
            // when TryLoadAndApply returns false without reaching the runtime.
            object defaults = module.NormalizeConfig(module.CreateDefaultConfig());
            module.ApplyConfig(defaults);
            return TryLoadAndApply(module);
        }

        private static MethodInfo ResolveRuntimeMethod()
        {
            Assembly parseModifierAssembly = ResolveParseModifierAssembly();
            // Passing false makes a missing type return null instead of throwing.
            Type runtimeType = parseModifierAssembly?.GetType(ParseModifierRuntimeTypeName, false);
            if (runtimeType == null)
                return null;

            return runtimeType.GetMethod(TryLoadAndApplyMethodName, BindingFlags.Public | BindingFlags.Static);
        }

        private static Assembly ResolveParseModifierAssembly()
        {
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, ParseModifierAssemblyName, StringComparison.OrdinalIgnoreCase));
            if (loaded != null)
                return loaded;

            try
            {
                // Loading by simple name uses the runtime's normal probing; a failure is swallowed
                // so the explicit paths below are tried.
                return Assembly.Load(ParseModifierAssemblyName);
            }
            catch
            {
                // Fall through to explicit path probing.
            }

            foreach (string candidatePath in EnumerateCandidateAssemblyPaths())
            {
                try
                {
                    // The first existing file that loads wins; a file that throws while loading is
                    // skipped and the next path is tried.
                    if (File.Exists(candidatePath))
                        return Assembly.LoadFrom(candidatePath);
                }
                catch
                {
                    // Ignore and continue probing.
                }
            }

            return null;
        }

        private static string[] EnumerateCandidateAssemblyPaths()
        {
            const string fileName = ParseModifierAssemblyName + ".dll";
            // Duplicates are removed case-insensitively, so when this assembly sits in the base
            // directory that path is probed only once.
            return new[]
            {
                Path.Combine(GetAssemblyDirectory(typeof(OptionalConfigBridge).Assembly), fileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, fileName),
                Path.Combine(Directory.GetCurrentDirectory(), fileName),
            }.Where(p => !string.IsNullOrWhiteSpace(p))
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .ToArray();
        }

        private static string GetAssemblyDirectory(Assembly assembly)
        {
            try
            {
                string location = assembly?.Location;
                if (!string.IsNullOrWhiteSpace(location))
                    return Path.GetDirectoryName(location);
            }
            catch
            {
                // Ignore.
            }

            // Falls back when Location is empty, as for assemblies loaded from bytes, or when
            // reading it throws.
            return AppDomain.CurrentDomain.BaseDirectory ?? Directory.GetCurrentDirectory();
        }

        private static void Log(string message)
        {
            try
            {
                string logDirectory = GetAssemblyDirectory(typeof(OptionalConfigBridge).Assembly);
                string logPath = Path.Combine(logDirectory, "OptionalConfigBridge.log");
                // The timestamp uses local time, and AppendAllText creates the file on the first
                // write.
                File.AppendAllText(logPath, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message + Environment.NewLine);
            }
            catch
            {
                // Ignore logging failures.
            }
        }
    }
}
