using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Weapons of one seat that are chosen together. SelectionMode "All" uses every weapon; any
    /// other mode uses the one selected under StateKey, else InstalledWeaponName, else the first.
    /// </summary>
    public sealed class MountedWeaponGroupDefinition
    {
        public MountedWeaponGroupDefinition()
        {
            Weapons = new List<MountedWeaponDefinition>();
        }

        public string GroupName { get; set; }
        public string SelectionMode { get; set; }
        public string InstalledWeaponName { get; set; }
        public string StateKey { get; set; }
        public bool SyncObservedWeaponToState { get; set; }
        public bool ResetRuntimeWhenSelectionChanges { get; set; }
        public bool AllowFallbackToOtherWeaponsInSameGroup { get; set; }
        public bool Enabled { get; set; }
        public List<MountedWeaponDefinition> Weapons { get; private set; }
    }
}
