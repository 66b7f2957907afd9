namespace WorkingCompanionOperations
{
    /// <summary>
    /// How a companion's seat is used. The vehicle and seat definitions are null when the catalog
    /// has no entry; MountedWeaponResolver reads the seat's weapon groups from here.
    /// </summary>
    public sealed class VehicleSeatMode
    {
        public CompanionVehicleSeatMode Mode { get; set; }
        public bool IsPilotSeat { get; set; }
        public VehicleCombatPlatformKind PlatformKind { get; set; }
        public int VehicleHandle { get; set; }
        public int SeatIndex { get; set; }
        public VehicleWeaponVehicleDefinition VehicleDefinition { get; set; }
        public VehicleSeatDefinition SeatDefinition { get; set; }
    }
}
