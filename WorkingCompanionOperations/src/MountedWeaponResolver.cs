using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Lists the weapons a seat may fire at a target, highest Priority first. The order is stable
    /// between calls, because the caller rotates through the list by index.
    /// </summary>
    public sealed class MountedWeaponResolver
    {
        /// <summary>
        /// Never null. A group in "All" mode gives every weapon that fits the target; any other
        /// mode gives the selected weapon (state under StateKey, else InstalledWeaponName, else the
        /// first), or, when that one does not fit and fallback is allowed, the others that do.
        /// </summary>
        public List<MountedWeaponDefinition> ResolveAll(VehicleSeatMode mode, ThreatTarget target, VehicleWeaponStateStore state)
        {
            List<MountedWeaponDefinition> result = new List<MountedWeaponDefinition>();
            if (mode == null || mode.SeatDefinition == null)
            {
                return result;
            }

            float distance = ResolveDistance(mode.VehicleHandle, target);
            bool airTarget = target != null &&
                (target.Kind == ThreatTargetKind.Aircraft || target.Kind == ThreatTargetKind.Heli || target.Kind == ThreatTargetKind.Plane);

            foreach (MountedWeaponGroupDefinition group in mode.SeatDefinition.Groups)
            {
                if (group == null || !group.Enabled)
                {
                    continue;
                }

                if (string.Equals(group.SelectionMode, "All", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (MountedWeaponDefinition weapon in group.Weapons)
                    {
                        if (Fits(weapon, distance, airTarget)) result.Add(weapon);
                    }
                    continue;
                }

                MountedWeaponDefinition selected = FindSelected(group, state);
                if (Fits(selected, distance, airTarget))
                {
                    result.Add(selected);
                }
                else if (group.AllowFallbackToOtherWeaponsInSameGroup)
                {
                    foreach (MountedWeaponDefinition weapon in group.Weapons)
                    {
                        if (weapon != selected && Fits(weapon, distance, airTarget)) result.Add(weapon);
                    }
                }
            }

            // OrderByDescending keeps equal priorities in catalog order.
            return result.OrderByDescending(w => w.Priority).ToList();
        }

        private static MountedWeaponDefinition FindSelected(MountedWeaponGroupDefinition group, VehicleWeaponStateStore state)
        {
            string name;
            if (state == null || !state.TryGetSelection(group.StateKey, out name))
            {
                name = group.InstalledWeaponName;
            }

            foreach (MountedWeaponDefinition weapon in group.Weapons)
            {
                if (weapon != null && string.Equals(weapon.WeaponName, name, StringComparison.OrdinalIgnoreCase)) return weapon;
            }
            return group.Weapons.Count > 0 ? group.Weapons[0] : null;
        }

        /// <summary>
        /// Bombs are for ground targets only. An unknown distance (-1) skips the range check.
        /// </summary>
        private static bool Fits(MountedWeaponDefinition weapon, float distance, bool airTarget)
        {
            if (weapon == null || !weapon.Enabled || string.IsNullOrWhiteSpace(weapon.WeaponName)) return false;
            if (airTarget && string.Equals(weapon.CombatType, "Bomb", StringComparison.OrdinalIgnoreCase)) return false;
            return distance < 0f || (distance >= weapon.MinRange && distance <= weapon.MaxRange);
        }

        private static float ResolveDistance(int vehicle, ThreatTarget target)
        {
            if (vehicle == 0 || target == null) return -1f;

            int entity = target.EntityHandle != 0 ? target.EntityHandle : target.VehicleHandle != 0 ? target.VehicleHandle : target.PedHandle;
            if (entity == 0) return -1f;

            Vector3 from = CompanionNativeBridge.GetEntityPosition(vehicle);
            Vector3 to = CompanionNativeBridge.GetEntityPosition(entity);
            if (from == Vector3.Zero || to == Vector3.Zero) return -1f;
            return (from - to).Length();
        }
    }
}
