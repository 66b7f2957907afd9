/*
 * Holds the runtime folder and log file names, and the config module for
 * WorkingCharacterSwitch.json. Normalize turns a null, blank or zeroed document into a usable one
 * by rebuilding each faulty section from its defaults, and Apply passes the result to the owning
 * kernel.
 */
using System.IO;
using CharacterProfile;
using CharacterSwitchCore;
using GTA;
using GTA.Math;
using GTA.Native;
using PrivaZa;

namespace WorkingCharacterSwitch
{
    public struct RuntimeLayoutConfig
    {
        public string CharacterProfileRootFolderName { get; set; }
        public string CharacterProfileQuarantineFolderName { get; set; }
        public string WorkingCharacterSwitchLogFileName { get; set; }
        public string CharacterProfileLogFileName { get; set; }
        public string CharacterProfileBootstrapLogFileName { get; set; }

        /// <summary>
        /// Callers pass true explicitly, because new RuntimeLayoutConfig() on a struct zeroes every
        /// field instead of running this constructor. With false, every name is empty rather than
        /// null.
        /// </summary>
        public RuntimeLayoutConfig(bool initializeDefaults = true)
        {
            // Assigning default first gives every backing field a value, so the property setters
            // can be called inside the constructor.
            this = default(RuntimeLayoutConfig);
            CharacterProfileRootFolderName = initializeDefaults ? "CharacterProfile" : string.Empty;
            CharacterProfileQuarantineFolderName = initializeDefaults ? "CharacterProfile_Quarantined" : string.Empty;
            WorkingCharacterSwitchLogFileName = initializeDefaults ? "WorkingCharacterSwitch.log" : string.Empty;
            CharacterProfileLogFileName = initializeDefaults ? "CharacterProfile.log" : string.Empty;
            CharacterProfileBootstrapLogFileName = initializeDefaults ? "CharacterProfile.bootstrap.log" : string.Empty;
        }
    }

    internal sealed class WorkingCharacterSwitchConfigModule : ConfigModuleBase<WorkingCharacterSwitchConfigDocument>
    {
        private readonly ModKernel _owner;

        public WorkingCharacterSwitchConfigModule(ModKernel owner)
            : base("WorkingCharacterSwitch", "WorkingCharacterSwitchConfig", ParseModifierPolicyFactory.PrimaryReplace("WorkingCharacterSwitch.json"))
        {
            _owner = owner;
        }

        public override System.Reflection.Assembly ModuleAssembly
        {
            get { return typeof(ModKernel).Assembly; }
        }

        public override WorkingCharacterSwitchConfigDocument CreateDefault()
        {
            return new WorkingCharacterSwitchConfigDocument();
        }
        public override WorkingCharacterSwitchConfigDocument Normalize(WorkingCharacterSwitchConfigDocument config)
        {
            // A null document is swapped for a fresh default, so the result is never null.
            WorkingCharacterSwitchConfigDocument normalized = config ?? CreateDefault();
            ConfigDocumentHeader.Ensure(normalized, PrimaryDataType, ConfigDataMethod.Replace, 1);
            if (string.IsNullOrWhiteSpace(normalized.SwapModifierKey))
            {
                normalized.SwapModifierKey = "T";
            }

            if (string.IsNullOrWhiteSpace(normalized.TeleportModifierKey))
            {
                normalized.TeleportModifierKey = "U";
            }

            // Fewer than eight slot keys replaces the whole array with the default set rather than
            // padding it. For example, a file with five keys loses all five.
            if (normalized.SlotKeys == null || normalized.SlotKeys.Length < 8)
            {
                normalized.SlotKeys = CreateDefault().SlotKeys;
            }

            // Each nested section counts as missing when its key field is null or zero. It is then
            // rebuilt whole, so any other values set in it are dropped.
            if (normalized.Controller.Mode == null)
            {
                normalized.Controller = new ControllerConfig(true);
            }

            if (normalized.Switch.PreferredStrategy == null)
            {
                normalized.Switch = new SwitchConfig(true);
            }

            // Debug is reset only when Level is 0 or less and File is false. Level 0 with File
            // true is kept as it is.
            if (normalized.Debug.Level <= 0 && !normalized.Debug.File)
            {
                normalized.Debug = new DebugConfig(true);
            }

            // A distance of 0 or below resets every startup setting, not only the distance.
            if (normalized.Startup.MinimumDistanceBetweenCharacters <= 0f)
            {
                normalized.Startup = new StartupRuntimeConfig(true);
            }

            // Both flags false reads as an unset section and is replaced with defaults.
            if (!normalized.Seating.Enabled && !normalized.Seating.UseSynchronizedSceneWhenAvailable)
            {
                normalized.Seating = new SeatingConfig(true);
            }

            // Only the root folder name is checked. A blank log file name with a set root folder
            // is kept.
            if (string.IsNullOrWhiteSpace(normalized.Layout.CharacterProfileRootFolderName))
            {
                normalized.Layout = new RuntimeLayoutConfig(true);
            }

            return normalized;
        }

        /// <summary>
        /// Passes the document to the owner without any checks of its own.
        /// </summary>
        public override void Apply(WorkingCharacterSwitchConfigDocument config)
        {
            _owner.ApplyConfig(config);
        }
    }
}
