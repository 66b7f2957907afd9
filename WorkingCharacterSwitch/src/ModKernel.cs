/*
 * Holds the mod's configuration, its log and data paths, a notification throttle, and a registry
 * that maps game model hashes to names. The other runtime classes take it as a dependency.
 * Construction first applies default settings so that a log path and debug settings exist. It then
 * creates Diagnostics with NotifyRaw as its ticker, runs the optional config bridge with a module
 * bound to this kernel, and passes the resulting debug settings to Diagnostics. The static
 * boundary classes at the top hold only a Purpose string. NotifyRaw drops repeats and bursts of
 * messages rather than queuing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrivaZa;
using CharacterSwitchCore;
using GTA;
using GTA.Math;
using GTA.Native;
using System.Windows.Forms;
using WorkingCompanionOperations;

namespace WorkingCharacterSwitch
{
    /// <summary>
    /// Composition root boundary
    /// </summary>
    internal static class CompositionRootBoundary
    {
        public const string Purpose = "Composition root boundary";
    }

    /// <summary>
    /// Keyboard input provider boundary
    /// </summary>
    internal static class KeyboardInputProviderBoundary
    {
        public const string Purpose = "Keyboard input provider boundary";
    }

    /// <summary>
    /// Controller input provider boundary
    /// </summary>
    internal static class ControllerInputProviderBoundary
    {
        public const string Purpose = "Controller input provider boundary";
    }

    /// <summary>
    /// Input action queue boundary
    /// </summary>
    internal static class InputActionQueueBoundary
    {
        public const string Purpose = "Input action queue boundary";
    }

    /// <summary>
    /// Notification boundary
    /// </summary>
    internal static class NotificationBoundary
    {
        public const string Purpose = "Notification boundary";
    }

    /// <summary>
    /// Vehicle ownership boundary
    /// </summary>
    internal static class VehicleOwnershipBoundary
    {
        public const string Purpose = "Vehicle ownership boundary";
    }

    /// <summary>
    /// Model registry boundary
    /// </summary>
    internal static class ModelRegistryBoundary
    {
        public const string Purpose = "Model registry boundary";
    }

    /// <summary>
    /// Startup orchestration boundary
    /// </summary>
    internal static class StartupOrchestrationBoundary
    {
        public const string Purpose = "Startup orchestration boundary";
    }

    /// <summary>
    /// Legacy DirectInput boundary
    /// </summary>
    internal static class LegacyDirectInputBoundary
    {
        public const string Purpose = "Legacy DirectInput boundary";
    }

    /// <summary>
    /// Enhanced XInput boundary
    /// </summary>
    internal static class EnhancedXInputBoundary
    {
        public const string Purpose = "Enhanced XInput boundary";
    }

    /// <summary>
    /// Feature-growth boundary
    /// </summary>
    internal static class FeatureGrowthBoundary
    {
        public const string Purpose = "Feature-growth boundary";
    }

    public sealed class ModKernel
    {
        public string ScriptsDir { get; private set; }
        public string ModName { get; private set; }
        public string ModVersion { get; private set; }
        public bool UseNotifications { get; private set; }
        public Keys SwapModifierKey { get; private set; }
        public Keys TeleportModifierKey { get; private set; }
        public Keys[] SlotKeys { get; private set; }
        public ControllerConfig Controller { get; private set; }
        public bool ControllerEnabled { get; private set; }
        public SwitchConfig Switch { get; private set; }
        public DebugConfig DebugConfig { get; private set; }
        public StartupRuntimeConfig Startup { get; private set; }
        public SeatingConfig Seating { get; private set; }
        public RuntimeLayoutConfig Layout { get; private set; }
        public Diagnostics Debug { get; private set; }

        /// <summary>
        /// A non-positive configured value falls back to 200; for example, a configured
        /// RespawnHealth of 0 gives 200.
        /// </summary>
        public int RespawnHealth
        {
            get
            {
                return Switch.RespawnHealth > 0 ? Switch.RespawnHealth : 200;
            }
        }

        /// <summary>
        /// Same fallback rule with 100, which is also the value IdentityRuntimeMonitor uses when it
        /// has no kernel.
        /// </summary>
        public int DeadHealthThreshold
        {
            get
            {
                return Switch.DeadHealthThreshold > 0 ? Switch.DeadHealthThreshold : 100;
            }
        }

        public ModKernel(string scriptsDir)
        {
            ScriptsDir = scriptsDir;
            ModName = "WorkingCharacterSwitch";
            ModVersion = "2.0.0-archive-v1-revision1";

            // Defaults are applied before Diagnostics is built because GetLogPath reads Layout and
            // Diagnostics reads DebugConfig.
            ApplyConfig(new WorkingCharacterSwitchConfigDocument());
            // Diagnostics keeps the path computed here from the default layout. Later config
            // loading reaches it only through UpdateConfig, which changes its debug settings but
            // not its file.
            Debug = new Diagnostics(GetLogPath(), DebugConfig, NotifyRaw);

            try
            {
                // A failure here is logged as an error, and that error also goes to NotifyRaw when
                // the ticker setting is on.
                OptionalConfigBridge.ApplyDefaultThenTryLoad(new WorkingCharacterSwitchConfigModule(this));
                if (Debug != null)
                {
                    Debug.UpdateConfig(DebugConfig);
                }
            }
            catch (Exception ex)
            {
                if (Debug != null) { Debug.Error("OptionalConfigBridge exception: " + ex); }
            }

            RegisterBuiltInModelNames();
        }

        /// <summary>
        /// Applies a config document to every setting; a null document means all defaults.
        /// </summary>
        internal void ApplyConfig(WorkingCharacterSwitchConfigDocument config)
        {
            WorkingCharacterSwitchConfigDocument document = config ?? new WorkingCharacterSwitchConfigDocument();

            UseNotifications = document.UseNotifications;
            // Blank or unparseable key names fall back to T for swapping and U for teleporting.
            SwapModifierKey = ParseKey(document.SwapModifierKey, Keys.T);
            TeleportModifierKey = ParseKey(document.TeleportModifierKey, Keys.U);
            SlotKeys = ParseSlotKeys(document.SlotKeys);

            // A config section whose struct equals its default value is treated as absent and
            // replaced by the constructor that fills defaults, so a section that was deliberately
            // set to all-zero values also falls back to defaults.
            Controller = document.Controller.Equals(default(ControllerConfig))
                ? new ControllerConfig(true)
                : document.Controller;
            // Only a mode equal to "Off", in any letter case, disables the controller. Any other
            // value, including null, leaves it enabled.
            ControllerEnabled = !string.Equals(Controller.Mode, "Off", StringComparison.OrdinalIgnoreCase);

            Switch = document.Switch.Equals(default(SwitchConfig))
                ? new SwitchConfig(true)
                : document.Switch;

            DebugConfig = document.Debug.Equals(default(DebugConfig))
                ? new DebugConfig(true)
                : document.Debug;

            Startup = document.Startup.Equals(default(StartupRuntimeConfig))
                ? new StartupRuntimeConfig(true)
                : document.Startup;

            Seating = document.Seating.Equals(default(SeatingConfig))
                ? new SeatingConfig(true)
                : document.Seating;

            Layout = document.Layout.Equals(default(RuntimeLayoutConfig))
                ? new RuntimeLayoutConfig(true)
                : document.Layout;
        }

        public string GetCharacterProfileRootPath()
        {
            // The configured folder name has file-name-invalid characters removed, so path
            // separators in it cannot nest the folder deeper under ScriptsDir.
            return Path.Combine(ScriptsDir, CleanFolderName(Layout.CharacterProfileRootFolderName, "CharacterProfile"));
        }

        public string GetCharacterProfileQuarantineRootPath()
        {
            // The quarantine folder sits beside the profile root. With ScriptsDir "scripts" and
            // the default names, the root is "scripts\CharacterProfile" and the quarantine folder
            // is "scripts\CharacterProfile_Quarantined". ScriptsDir is used when the root has no
            // parent.
            string parentPath = Path.GetDirectoryName(GetCharacterProfileRootPath());
            if (string.IsNullOrWhiteSpace(parentPath)) { parentPath = ScriptsDir; }
            return Path.Combine(parentPath, CleanFolderName(Layout.CharacterProfileQuarantineFolderName, "CharacterProfile_Quarantined"));
        }

        public string GetLogPath()
        {
            return Path.Combine(ScriptsDir, CleanFileName(Layout.WorkingCharacterSwitchLogFileName, ModName + ".log"));
        }

        /// <summary>
        /// Unlike the other log paths, this file name is fixed and not read from Layout.
        /// </summary>
        public string GetCharacterSwitchCoreLogPath()
        {
            return Path.Combine(ScriptsDir, "CharacterSwitchCore.log");
        }

        public string GetCharacterProfileLogPath()
        {
            return Path.Combine(ScriptsDir, CleanFileName(Layout.CharacterProfileLogFileName, "CharacterProfile.log"));
        }

        public string GetCharacterProfileBootstrapLogPath()
        {
            return Path.Combine(ScriptsDir, CleanFileName(Layout.CharacterProfileBootstrapLogFileName, "CharacterProfile.bootstrap.log"));
        }

        public string GetCompanionLogPath()
        {
            return CompanionOperationsLog.ResolveDefaultLogPath(ScriptsDir);
        }

        /// <summary>
        /// The bootstrap log shares the companion log file.
        /// </summary>
        public string GetCompanionBootstrapLogPath()
        {
            return GetCompanionLogPath();
        }

        /// <summary>
        /// Trims the value and removes every character that is invalid in a file name, including
        /// path separators. A blank input, or a result left empty, gives the fallback. For example,
        /// " My/Profiles " becomes "MyProfiles", and "/" becomes the fallback.
        /// </summary>
        private static string CleanFolderName(string value, string fallback)
        {
            string cleaned = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            char[] invalidChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidChars.Length; ++i) { cleaned = cleaned.Replace(invalidChars[i].ToString(), string.Empty); }
            return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
        }

        /// <summary>
        /// NotifyRaw shows at most one message per 900 ms. It also suppresses the same text if it
        /// comes again within 2500 ms of when it was last shown.
        /// </summary>
        private const int NotificationMinimumIntervalMs = 900;
        private const int DuplicateNotificationSuppressMs = 2500;

        private readonly Dictionary<int, string> _knownModelNamesByHash = new Dictionary<int, string>();
        private string _lastNotificationMessage = string.Empty;
        /// <summary>
        /// Time of the last message actually shown. Dropped messages do not update it, so they
        /// never extend either window.
        /// </summary>
        private DateTime _lastNotificationUtc = DateTime.MinValue;
        private DateTime _nextNotificationAtUtc = DateTime.MinValue;

        private static string CleanFileName(string value, string fallback)
        {
            string cleaned = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            char[] invalidChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < invalidChars.Length; ++i) { cleaned = cleaned.Replace(invalidChars[i].ToString(), string.Empty); }
            return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
        }

        public void NotifyRaw(string message)
        {
            if (!UseNotifications) { return; }
            if (string.IsNullOrWhiteSpace(message)) { return; }

            // Dropped messages are not queued. Example: "A" at 0 ms is shown. "B" at 500 ms is
            // dropped by the 900 ms gap. "B" at 1000 ms is shown. "B" at 2000 ms is dropped as a
            // repeat. "B" at 3600 ms is shown.
            DateTime now = DateTime.UtcNow;
            if (string.Equals(_lastNotificationMessage, message, StringComparison.Ordinal))
            {
                if ((now - _lastNotificationUtc).TotalMilliseconds < DuplicateNotificationSuppressMs) { return; }
            }
            if (now < _nextNotificationAtUtc) { return; }

            _lastNotificationMessage = message;
            _lastNotificationUtc = now;
            _nextNotificationAtUtc = now.AddMilliseconds(NotificationMinimumIntervalMs);
            CharacterSwitchCore.NativeBridge.NotifyRaw(message);
        }

        /// <summary>
        /// Label notifications respect UseNotifications but skip the repeat and rate limits.
        /// </summary>
        public void NotifyLabel(string label, params string[] args)
        {
            if (!UseNotifications) { return; }
            CharacterSwitchCore.NativeBridge.NotifyLabel(label, args);
        }

        /// <summary>
        /// Records a model name under its game hash. Names that hash to 0 are skipped, and the
        /// first name registered for a hash is kept.
        /// </summary>
        public void AddKnownModelName(string modelName)
        {
            if (string.IsNullOrWhiteSpace(modelName)) { return; }
            int hash = CharacterSwitchCore.NativeBridge.GetHashKey(modelName);
            if (hash == 0) { return; }
            if (!_knownModelNamesByHash.ContainsKey(hash))
            {
                _knownModelNamesByHash.Add(hash, modelName);
            }
        }

        /// <summary>
        /// Looks up the registry first, then uses the fallback if it is not blank, and otherwise
        /// returns an empty string.
        /// </summary>
        public string ResolveBestModelName(int modelHash, string fallback)
        {
            string bestName;
            if (_knownModelNamesByHash.TryGetValue(modelHash, out bestName)) { return bestName; }
            if (!string.IsNullOrWhiteSpace(fallback)) { return fallback; }
            return string.Empty;
        }

        /// <summary>
        /// Parses key names case-insensitively with Enum.Parse, so "f5" gives Keys.F5. Blank text
        /// or a parse failure returns the fallback.
        /// </summary>
        private static Keys ParseKey(string text, Keys fallback)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return (Keys)Enum.Parse(typeof(Keys), text, true);
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Always returns eight keys. Entry i comes from the config if present, otherwise from D1
        /// to D8 in order, and an entry that fails to parse falls back to its own default. For
        /// example, {"NumPad1", "bogus"} gives NumPad1, D2, D3 and so on. Entries past the eighth
        /// are ignored.
        /// </summary>
        private static Keys[] ParseSlotKeys(string[] values)
        {
            string[] defaults = new string[] { "D1", "D2", "D3", "D4", "D5", "D6", "D7", "D8" };
            Keys[] keys = new Keys[8];
            for (int i = 0; i < keys.Length; ++i)
            {
                string text = (values != null && values.Length > i) ? values[i] : defaults[i];
                keys[i] = ParseKey(text, (Keys)Enum.Parse(typeof(Keys), defaults[i]));
            }
            return keys;
        }

        /// <summary>
        /// Pre-fills the hash registry with common player, pedestrian and vehicle models so
        /// ResolveBestModelName can name them from a hash alone.
        /// </summary>
        private void RegisterBuiltInModelNames()
        {
            string[] commonNames = new string[]
            {
                // Player and multiplayer models.
                "player_zero", "player_one", "player_two", "ig_lamardavis", "ig_lamardavis_02", "p_franklin_02", "p_michael_02", "mp_m_freemode_01", "mp_f_freemode_01", "a_m_m_business_01", "a_f_y_business_01",

                // Cars.
                "sultan", "tailgater", "buffalo", "oracle", "baller", "fugitive", "jackal", "schafter2", "sentinel", "sentinel2", "felon", "felon2", "zion", "zion2", "asea", "asterope", "premier", "primo", "washington", "ingot", "intruder", "emperor", "emperor2", "stanier", "stratum", "superd", "surge", "warrener", "glendale",

                // Muscle and sports cars.
                "adder", "banshee", "bullet", "carbonizzare", "cheetah", "entityxf", "infernus", "turismor", "zentorno", "massacro", "jester", "kuruma", "kuruma2", "futo", "fusilade", "penumbra", "rapidgt", "rapidgt2", "ninef", "ninef2", "alpha", "bestiagts", "casco", "coquette", "coquette2", "coquette3", "feltzer2", "monroe", "stinger", "stingergt", "ztype",

                // Compacts.
                "blista", "blista2", "prairie", "rhapsody",

                // Motorcycles.
                "akuma", "bati", "bati2", "double", "hexer", "nemesis", "pcj", "ruffian", "sanchez", "sanchez2", "vader", "vindicator", "carbonrs", "sovereign", "innovation", "daemon", "daemon2", "hakuchou", "lectro", "thrust", "wolfsbane", "zombieb", "zombiea",

                // Off-road, service, aircraft and boats.
                "bifta", "bfinjection", "blazer", "blazer2", "blazer3", "dubsta3", "rebel", "rebel2", "sandking", "sandking2", "mesa", "mesa3", "rancherxl", "rancherxl2", "guardian", "kalahari", "bodhi2", "brawler", "insurgent", "insurgent2", "technical", "ambulance", "fbi", "fbi2", "firetruk", "police", "police2", "police3", "police4", "policeold1", "policeold2", "polmav", "pranger", "riot", "sheriff", "sheriff2", "taxi", "bus", "coach", "airbus", "rentalbus", "pbus", "trash", "benson", "biff", "hauler", "packer", "phantom", "mule", "mule2", "mule3", "pounder", "boxville", "boxville2", "boxville3", "boxville4", "pony", "pony2", "speedo", "speedo2", "rumpo", "rumpo2", "burrito", "burrito2", "burrito3", "burrito4", "burrito5", "youga", "sadler", "sadler2", "bison", "bison2", "bison3", "bobcatxl", "mower", "tractor", "forklift", "airtug", "ripley", "caddy", "caddy2", "docktug", "towtruck", "towtruck2", "flatbed", "utillitruck", "utillitruck2", "utillitruck3", "cargobob", "cargobob2", "cargobob3", "maverick", "frogger", "frogger2", "buzzard", "buzzard2", "annihilator", "savage", "swift", "swift2", "valkyrie", "akula", "hunter", "havok", "seasparrow", "alphaz1", "besra", "cuban800", "dodo", "duster", "hydra", "jet", "lazer", "luxor", "luxor2", "mammatus", "miljet", "nimbus", "shamal", "stunt", "titan", "velum", "velum2", "vestra", "dinghy", "dinghy2", "dinghy3", "dinghy4", "jetmax", "marquis", "seashark", "seashark2", "seashark3", "speeder", "speeder2", "squalo", "submersible", "submersible2", "suntrap", "toro", "toro2", "tropic", "tropic2", "tug", "arbitergt", "astron2", "cyclone2", "ignus2", "s95"
            };

            // Each name goes through AddKnownModelName, so if two names share a hash, the earlier
            // one is kept.
            for (int i = 0; i < commonNames.Length; ++i)
            {
                AddKnownModelName(commonNames[i]);
            }
        }
    }
}
