using System;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Simulated clip of one mounted weapon. A class, because MountedWeaponAmmoStream changes it
    /// in place after reading it from its dictionary.
    /// </summary>
    public sealed class MagazineState
    {
        public int MagazineCapacity { get; set; }
        public int AmmoInClip { get; set; }
        public int ReserveAmmo { get; set; }
        public bool IsReloading { get; set; }
        public DateTime NextAllowedShotAtUtc { get; set; }
    }
}
