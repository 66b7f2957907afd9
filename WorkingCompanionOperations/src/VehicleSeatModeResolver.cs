/*
 * Builds the VehicleSeatMode for one actor in a fixed order: defaults first, then the catalog
 * vehicle matched by model hash, then that vehicle's seat entry matched by seat index, then the
 * platform kind, and finally the seat mode. The static name-to-hash cache is shared by every call
 * for the session, so each catalog model name is hashed only once. The vehicle and seat entries
 * may be null at any point, and each later step handles that.
 */
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Resolves the seat mode of an actor. The catalog entry for the vehicle's model decides first;
    /// the platform kind falls back to what the vehicle itself reports. Never returns null.
    /// </summary>
    public static class VehicleSeatModeResolver
    {
        // Model name to game hash, so the catalog names are hashed once per session.
        private static readonly Dictionary<string, int> ModelHashByName = new Dictionary<string, int>();

        public static VehicleSeatMode Resolve(CompanionActorSnapshot actor, VehicleWeaponsCatalog catalog)
        {
            // An actor outside any vehicle gets exactly these defaults; a null actor gets seat -2,
            // the same "not in a seat" value that CompanionVehicleSeatUtility uses.
            VehicleSeatMode mode = new VehicleSeatMode
            {
                Mode = CompanionVehicleSeatMode.None,
                PlatformKind = VehicleCombatPlatformKind.Unknown,
                SeatIndex = actor == null ? -2 : actor.SeatIndex
            };
            if (actor == null || actor.VehicleHandle == 0)
            {
                return mode;
            }

            mode.VehicleHandle = actor.VehicleHandle;
            mode.IsPilotSeat = actor.SeatIndex == -1;
            mode.VehicleDefinition = FindVehicle(catalog, CompanionNativeBridge.GetEntityModelHash(actor.VehicleHandle));
            mode.SeatDefinition = FindSeat(mode.VehicleDefinition, actor.SeatIndex);

            // The platform kind takes the first known value from the seat entry, then the vehicle
            // entry, then the game. For example, a seat set to Unknown on a vehicle entry of
            // Helicopter yields Helicopter.
            if (mode.SeatDefinition != null && mode.SeatDefinition.PlatformKind != VehicleCombatPlatformKind.Unknown)
            {
                mode.PlatformKind = mode.SeatDefinition.PlatformKind;
            }
            else if (mode.VehicleDefinition != null && mode.VehicleDefinition.PlatformKind != VehicleCombatPlatformKind.Unknown)
            {
                mode.PlatformKind = mode.VehicleDefinition.PlatformKind;
            }
            else
            {
                mode.PlatformKind = CompanionNativeBridge.InferVehiclePlatformKind(actor.VehicleHandle);
            }

            // Weapons take precedence over storage drive-by, which takes precedence over plain
            // passenger. A driver (-1) whose seat has neither keeps Mode None, because only seats
            // 0 and up fall through to SeatLockedPassenger.
            if (HasWeapons(mode.SeatDefinition))
            {
                mode.Mode = CompanionVehicleSeatMode.MountedWeaponStation;
            }
            else if (mode.SeatDefinition != null && mode.SeatDefinition.AllowStorageDriveBy)
            {
                mode.Mode = CompanionVehicleSeatMode.StorageDriveByStation;
            }
            else if (actor.SeatIndex >= 0)
            {
                mode.Mode = CompanionVehicleSeatMode.SeatLockedPassenger;
            }

            return mode;
        }

        private static VehicleWeaponVehicleDefinition FindVehicle(VehicleWeaponsCatalog catalog, int modelHash)
        {
            if (catalog == null || modelHash == 0)
            {
                return null;
            }

            // The scan is linear in catalog order, so when two entries share a model, the first
            // one wins.
            foreach (VehicleWeaponVehicleDefinition vehicle in catalog.EnumerateVehicles())
            {
                if (vehicle == null || string.IsNullOrWhiteSpace(vehicle.ModelName))
                {
                    continue;
                }

                int hash;
                // The cache is keyed by the name as written but stores the hash of the trimmed
                // name. Names that differ only by surrounding spaces therefore get separate keys
                // with the same hash.
                if (!ModelHashByName.TryGetValue(vehicle.ModelName, out hash))
                {
                    hash = CompanionNativeBridge.GetHashKey(vehicle.ModelName.Trim());
                    ModelHashByName[vehicle.ModelName] = hash;
                }

                if (hash == modelHash)
                {
                    return vehicle;
                }
            }

            return null;
        }

        private static VehicleSeatDefinition FindSeat(VehicleWeaponVehicleDefinition vehicle, int seatIndex)
        {
            if (vehicle == null || vehicle.Seats == null)
            {
                return null;
            }

            // The first seat entry with a matching index is used, and any later duplicates are
            // ignored.
            for (int i = 0; i < vehicle.Seats.Count; i++)
            {
                if (vehicle.Seats[i] != null && vehicle.Seats[i].Seat == seatIndex)
                {
                    return vehicle.Seats[i];
                }
            }

            return null;
        }

        /// <summary>
        /// A seat is a weapon station when one of its groups holds at least one weapon.
        /// </summary>
        private static bool HasWeapons(VehicleSeatDefinition seat)
        {
            if (seat == null || seat.Groups == null)
            {
                return false;
            }

            // Group Enabled flags are not checked here, so a seat whose groups are all disabled
            // still resolves as a weapon station, and MountedWeaponResolver then returns no
            // weapons for it.
            for (int i = 0; i < seat.Groups.Count; i++)
            {
                if (seat.Groups[i] != null && seat.Groups[i].Weapons != null && seat.Groups[i].Weapons.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
