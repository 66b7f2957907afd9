/*
 * Simulates a clip and reload cycle so mounted weapon fire can be gated by ammo. Each slot and
 * weapon name pair gets a lazily created magazine whose capacity comes from the weapon itself or
 * from name and combat-type hints, and TryConsumeRound is both the check and the spend.
 */
using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    public sealed class MountedWeaponAmmoStream
    {
        /// <summary>
        /// Keyed by slot plus weapon name, such as "2:" followed by the name; entries are never
        /// removed, so a magazine keeps its count across targets and callers.
        /// </summary>
        private readonly Dictionary<string, MagazineState> _magazines = new Dictionary<string, MagazineState>();

        public bool TryConsumeRound(int slot, MountedWeaponDefinition weapon)
        {
            if (weapon == null) return false;

            int reloadTimeMs = ResolveReloadTimeMs(weapon);
            // A weapon without a positive reload time bypasses the magazine entirely and can
            // always fire.
            if (reloadTimeMs <= 0) return true;

            string key = slot + ":" + (weapon.WeaponName ?? "");
            MagazineState state;

            if (!_magazines.TryGetValue(key, out state))
            {
                int capacity = ResolveSyntheticCapacity(weapon);
                state = new MagazineState
                {
                    MagazineCapacity = capacity,
                    AmmoInClip = capacity,
                    ReserveAmmo = Int32.MaxValue
                };
                _magazines[key] = state;
            }

            DateTime now = DateTime.UtcNow;

            // With capacity 8 and reload 2000 ms, eight calls succeed, the ninth starts a reload
            // and fails, calls within the next 2000 ms fail, and the first call after that refills
            // to 8 and spends one, leaving 7.
            if (state.IsReloading)
            {
                if (now < state.NextAllowedShotAtUtc) return false;

                state.AmmoInClip = state.MagazineCapacity;
                state.IsReloading = false;

                if (state.AmmoInClip <= 0) return false;
            }

            if (state.AmmoInClip > 0)
            {
                state.AmmoInClip--;
                return true;
            }

            // Reaching here means the clip is empty; the shot that discovers this is refused and
            // starts the reload timer.
            state.IsReloading = true;
            state.NextAllowedShotAtUtc = now.AddMilliseconds(reloadTimeMs);
            return false;
        }

        /// <summary>
        /// An explicit capacity wins; otherwise the first match in the order barrage 16, missile or
        /// homing or rocket 8, bomb 5 applies, else 30. CombatType must match exactly while the
        /// name is a case-insensitive substring test, so a name containing both BARRAGE and ROCKET
        /// gets 16.
        /// </summary>
        private static int ResolveSyntheticCapacity(MountedWeaponDefinition weapon)
        {
            if (weapon == null) return 30;

            if (weapon.MagazineCapacity > 0) return weapon.MagazineCapacity;

            string combat = weapon.CombatType ?? "";
            string name = weapon.WeaponName ?? "";

            if (combat == "Barrage" || name.IndexOf("BARRAGE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 16;
            }

            if (combat == "Missile" || combat == "Homing" || combat == "Rocket" ||
                name.IndexOf("MISSILE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ROCKET", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 8;
            }

            if (combat == "Bomb" || name.IndexOf("BOMB", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 5;
            }

            return 30;
        }

        private static int ResolveReloadTimeMs(MountedWeaponDefinition weapon)
        {
            if (weapon == null) return 0;
            if (weapon.ReloadTimeMs <= 0) return 0;
            return weapon.ReloadTimeMs;
        }
    }
}
