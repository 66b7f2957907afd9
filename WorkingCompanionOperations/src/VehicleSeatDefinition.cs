using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// One seat of a catalog vehicle: -1 is the driver or pilot, 0 and up the passengers.
    /// </summary>
    public sealed class VehicleSeatDefinition
    {
        public VehicleSeatDefinition()
        {
            Groups = new List<MountedWeaponGroupDefinition>();
        }

        public int Seat { get; set; }
        public bool AllowStorageDriveBy { get; set; }
        public VehicleCombatPlatformKind PlatformKind { get; set; }
        public List<MountedWeaponGroupDefinition> Groups { get; private set; }
    }
}
