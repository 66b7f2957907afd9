namespace WorkingCompanionOperations
{
    /// <summary>
    /// One vehicle weapon by its game weapon name (VEHICLE_WEAPON_...). Ranges are metres from
    /// the vehicle to the target; timings are milliseconds.
    /// </summary>
    public sealed class MountedWeaponDefinition
    {
        public string WeaponName { get; set; }
        public string CombatType { get; set; }
        public bool Enabled { get; set; }
        public bool RequireStubWings { get; set; }
        public int FireIntervalMs { get; set; }
        public int CooldownMs { get; set; }
        public int MagazineCapacity { get; set; }
        public int ReloadTimeMs { get; set; }
        public int BurstWindowMs { get; set; }
        public int Priority { get; set; }
        public float MinRange { get; set; }
        public float MaxRange { get; set; }
    }
}
