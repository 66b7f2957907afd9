/*
 * Keeps vehicle definitions in a case-insensitive dictionary alongside a list that fixes their
 * order, and builds the built-in three-vehicle catalog. AddOrReplace is the only way entries get
 * in. It trims the model name, appends the key to the order list only the first time that key is
 * seen, then overwrites the dictionary entry, so a replacement keeps its original position.
 * EnumerateVehicles walks the list and looks each key up, which depends on the two collections
 * staying in step. CreateDefault builds seats, groups and weapons through three private factories
 * that set every field.
 */
using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Vehicles with mounted weapons, keyed by model name (trimmed, any case). Enumeration follows
    /// insertion order, so the default file is written the same way every time.
    /// </summary>
    public sealed class VehicleWeaponsCatalog
    {
        private readonly Dictionary<string, VehicleWeaponVehicleDefinition> _byModel =
            new Dictionary<string, VehicleWeaponVehicleDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds each dictionary key once, in first-insertion order; its strings must be exactly
        /// the keys stored in _byModel, since EnumerateVehicles indexes the dictionary with them.
        /// </summary>
        private readonly List<string> _order = new List<string>();

        public int Count
        {
            get { return _byModel.Count; }
        }

        /// <summary>
        /// A later entry for the same model replaces the earlier one in its place. Entries without
        /// a model name are ignored.
        /// </summary>
        public void AddOrReplace(VehicleWeaponVehicleDefinition vehicle)
        {
            if (vehicle == null || string.IsNullOrWhiteSpace(vehicle.ModelName))
            {
                return;
            }

            // Trimming before the lookup makes " lazer " and "lazer" one entry; after adding
            // buzzard, lazer and technical, a new lazer replaces the old one and still comes
            // second.
            string key = vehicle.ModelName.Trim();
            if (!_byModel.ContainsKey(key))
            {
                _order.Add(key);
            }
            _byModel[key] = vehicle;
        }

        public IEnumerable<VehicleWeaponVehicleDefinition> EnumerateVehicles()
        {
            // Count always equals _order.Count, because both collections change only in
            // AddOrReplace and only by adding.
            for (int i = 0; i < _order.Count; i++)
            {
                yield return _byModel[_order[i]];
            }
        }

        /// <summary>
        /// The built-in catalog: an attack helicopter, a jet and a pick-up with a rear turret.
        /// Rear helicopter passengers may shoot their own weapons from the open doors.
        /// </summary>
        public static VehicleWeaponsCatalog CreateDefault()
        {
            VehicleWeaponsCatalog catalog = new VehicleWeaponsCatalog();

            VehicleWeaponVehicleDefinition buzzard = new VehicleWeaponVehicleDefinition("buzzard", VehicleCombatPlatformKind.Helicopter);
            // Seat -1 is the driver's seat. Arguments are name, combat type, fire interval in ms,
            // magazine, reload ms, priority, minimum and maximum range: here a 60 ms gun with
            // priority 2 out to 300, and an 8-round rocket with a 4000 ms reload from 30 to 600.
            buzzard.Seats.Add(Seat(-1, false, VehicleCombatPlatformKind.Helicopter,
                Group("Pilot",
                    Weapon("VEHICLE_WEAPON_PLAYER_BUZZARD", "MachineGun", 60, 0, 0, 2, 0f, 300f),
                    Weapon("VEHICLE_WEAPON_SPACE_ROCKET", "Homing", 500, 8, 4000, 1, 30f, 600f))));
            // The params array is empty, so seats 1 and 2 carry no weapon groups and only set
            // AllowStorageDriveBy.
            buzzard.Seats.Add(Seat(1, true, VehicleCombatPlatformKind.Helicopter));
            buzzard.Seats.Add(Seat(2, true, VehicleCombatPlatformKind.Helicopter));
            catalog.AddOrReplace(buzzard);

            VehicleWeaponVehicleDefinition lazer = new VehicleWeaponVehicleDefinition("lazer", VehicleCombatPlatformKind.Plane);
            lazer.Seats.Add(Seat(-1, false, VehicleCombatPlatformKind.Plane,
                Group("Pilot",
                    Weapon("VEHICLE_WEAPON_PLAYER_LAZER", "Cannon", 60, 0, 0, 2, 0f, 500f),
                    Weapon("VEHICLE_WEAPON_PLANE_ROCKET", "Rocket", 250, 8, 3000, 1, 60f, 800f))));
            catalog.AddOrReplace(lazer);

            VehicleWeaponVehicleDefinition technical = new VehicleWeaponVehicleDefinition("technical", VehicleCombatPlatformKind.GroundVehicle);
            // The technical's gunner sits in seat 1; the driver's seat gets no entry at all.
            technical.Seats.Add(Seat(1, false, VehicleCombatPlatformKind.GroundVehicle,
                Group("Turret",
                    Weapon("VEHICLE_WEAPON_TURRET_TECHNICAL", "MachineGun", 60, 0, 0, 1, 0f, 300f))));
            catalog.AddOrReplace(technical);

            return catalog;
        }

        private static VehicleSeatDefinition Seat(int seat, bool allowStorageDriveBy, VehicleCombatPlatformKind platform, params MountedWeaponGroupDefinition[] groups)
        {
            VehicleSeatDefinition definition = new VehicleSeatDefinition();
            definition.Seat = seat;
            definition.AllowStorageDriveBy = allowStorageDriveBy;
            definition.PlatformKind = platform;
            definition.Groups.AddRange(groups);
            return definition;
        }

        private static MountedWeaponGroupDefinition Group(string name, params MountedWeaponDefinition[] weapons)
        {
            MountedWeaponGroupDefinition group = new MountedWeaponGroupDefinition();
            group.GroupName = name;
            // Every built-in group fires all of its weapons with no installed weapon or state key,
            // so the empty default VehicleWeaponStateStore needs no selections for them.
            group.SelectionMode = "All";
            group.InstalledWeaponName = string.Empty;
            group.StateKey = string.Empty;
            group.AllowFallbackToOtherWeaponsInSameGroup = true;
            group.Enabled = true;
            group.Weapons.AddRange(weapons);
            return group;
        }

        private static MountedWeaponDefinition Weapon(string name, string combatType, int fireIntervalMs, int magazineCapacity, int reloadTimeMs, int priority, float minRange, float maxRange)
        {
            MountedWeaponDefinition weapon = new MountedWeaponDefinition();
            weapon.WeaponName = name;
            weapon.CombatType = combatType;
            weapon.Enabled = true;
            weapon.FireIntervalMs = fireIntervalMs;
            weapon.MagazineCapacity = magazineCapacity;
            weapon.ReloadTimeMs = reloadTimeMs;
            weapon.Priority = priority;
            weapon.MinRange = minRange;
            weapon.MaxRange = maxRange;
            return weapon;
        }
    }
}
