using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// A catalog vehicle, keyed by its model name (for example "buzzard2").
    /// </summary>
    public sealed class VehicleWeaponVehicleDefinition
    {
        public VehicleWeaponVehicleDefinition(string modelName, VehicleCombatPlatformKind platformKind)
        {
            ModelName = modelName;
            PlatformKind = platformKind;
            Seats = new List<VehicleSeatDefinition>();
        }

        public string ModelName { get; private set; }
        public VehicleCombatPlatformKind PlatformKind { get; private set; }
        public List<VehicleSeatDefinition> Seats { get; private set; }
    }
}
