/*
 * Picks a threat for a companion in a vehicle seat and fires at most one mounted weapon at it per
 * call, or issues a shoot-at-ped task for drive-by seats. A fire attempt checks target validity,
 * gets candidates from MountedWeaponResolver, applies a source-dependent range gate, then uses a
 * rotation index and per-weapon cooldowns to pick a weapon. FireOneMountedWeapon re-checks the
 * target, spends a round from MountedWeaponAmmoStream and issues the native aim and shoot tasks.
 * Rotation and cooldown state is keyed by slot, source and target entity, so a new source or
 * target starts with fresh state.
 */
using System;
using System.Collections.Generic;
using GTA.Math;

namespace WorkingCompanionOperations
{
    public sealed class VehicleStationCombatCoordinator
    {
        private readonly MountedWeaponResolver _resolver = new MountedWeaponResolver();
        /// <summary>
        /// Magazine state is keyed by slot and weapon name only, so every source that fires the
        /// same weapon from the same slot shares one clip.
        /// </summary>
        private readonly MountedWeaponAmmoStream _ammo = new MountedWeaponAmmoStream();

        // Per-weapon timer, so one call does not fire every equipped
        // bomb/missile/barrage weapon at once.
        private readonly Dictionary<string, DateTime> _nextWeaponFireAtUtc =
            new Dictionary<string, DateTime>();

        // Next weapon index per slot/source/target, also used by heli strict rotation.
        private readonly Dictionary<string, int> _nextWeaponIndexByLock =
            new Dictionary<string, int>();

        /// <summary>
        /// Actor, mode, catalog, state and diagnostics are required and throw when null; a null
        /// threat scan or no threat just returns.
        /// </summary>
        public void Tick(CompanionActorSnapshot actor,
                         ThreatScanResult threats,
                         VehicleSeatMode mode,
                         VehicleWeaponsCatalog catalog,
                         VehicleWeaponStateStore state,
                         CompanionDiagnostics diagnostics)
        {
            if (actor == null) throw new ArgumentNullException("actor");
            if (mode == null) throw new ArgumentNullException("mode");
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (state == null) throw new ArgumentNullException("state");
            if (diagnostics == null) throw new ArgumentNullException("diagnostics");

            if (actor == null || actor.PedHandle == 0 || actor.VehicleHandle == 0) return;

            // Air threats take priority; a ground threat is used only when FindBestAirThreatFor
            // returns null, because ?? binds tighter than the conditional operator.
            ThreatTarget target = threats == null ? null : threats.FindBestAirThreatFor(actor.Slot) ?? threats.FindBestGroundThreatFor(actor.Slot);
            if (target == null) return;

            int fired;
            // Station seats fire under the station source with a 180 ms default interval; a zero
            // result falls through, but the drive-by branch below only matches the other mode.
            if (mode.Mode == CompanionVehicleSeatMode.MountedWeaponStation)
            {
                fired = FireMountedWeaponsScheduled(
                    actor,
                    target,
                    mode,
                    state,
                    diagnostics,
                    "station",
                    180);
                if (fired > 0)
                {
                    diagnostics.TraceThrottled("station:" + actor.Slot, "Mounted station fired slot=" + actor.Slot + ", weapons=" + fired + ".");
                    return;
                }
            }

            if (mode.Mode == CompanionVehicleSeatMode.StorageDriveByStation)
            {
                // Drive-by needs a ped target; threats with only a vehicle or entity handle get no
                // task.
                if (target.PedHandle != 0)
                {
                    CompanionNativeBridge.TaskVehicleShootAtPed(actor.PedHandle, target.PedHandle);
                    diagnostics.TraceThrottled("driveby:" + actor.Slot, "Storage drive-by attempted slot=" + actor.Slot + ".");
                }
                return;
            }
        }

        /// <summary>
        /// Fixes the default interval at 180 ms; the source still decides rotation style and range.
        /// </summary>
        public int FireMountedWeapons(CompanionActorSnapshot actor,
                                      ThreatTarget target,
                                      VehicleSeatMode mode,
                                      VehicleWeaponStateStore state,
                                      CompanionDiagnostics diagnostics,
                                      string source)
        {
            return FireMountedWeaponsScheduled(
                actor,
                target,
                mode,
                state,
                diagnostics,
                source,
                180);
        }

        /// <summary>
        /// Returns 1 when a weapon fired and 0 otherwise, checking target validity, then
        /// candidates, then range before choosing a weapon; every exit before the choice leaves
        /// cooldowns untouched.
        /// </summary>
        public int FireMountedWeaponsScheduled(CompanionActorSnapshot actor,
                                               ThreatTarget target,
                                               VehicleSeatMode mode,
                                               VehicleWeaponStateStore state,
                                               CompanionDiagnostics diagnostics,
                                               string source,
                                               int defaultIntervalMs)
        {
            if (mode == null) return 0;
            if (state == null) return 0;
            if (actor == null || target == null) return 0;

            // An invalid target is marked killed in action and its rotation index is dropped, so a
            // later target with the same entity handle starts from the first weapon.
            if (!ThreatTargetValidator.IsTargetStillValid(target))
            {
                ThreatTargetValidator.MarkKilledInAction(target);

                if (diagnostics != null)
                {
                    diagnostics.TraceThrottled(
                        (source ?? "mounted") + ":target-invalid:" + actor.Slot,
                        "Mounted fire blocked: target invalid/KilledInAction for slot=" + actor.Slot + ".");
                }

                ResetRotation(actor.Slot, source, target);
                return 0;
            }

            // The candidate list is fetched again on every call, so its length can change between
            // calls; stored indices are normalized against the current count.
            List<MountedWeaponDefinition> weapons = _resolver.ResolveAll(mode, target, state);
            if (weapons == null || weapons.Count == 0)
            {
                if (diagnostics != null)
                {
                    diagnostics.TraceThrottled(
                        (source ?? "mounted") + ":no-candidates:" + actor.Slot,
                        "Mounted fire blocked: no candidate weapons for slot=" + actor.Slot + ".");
                }
                return 0;
            }

            DateTime now = DateTime.UtcNow;
            // The entity handle is part of every key below; a target whose handles are all zero
            // shares keys under entity 0.
            int targetEntity = ResolveTargetEntity(target);
            Vector3 targetPosition = ResolveTargetPosition(target, targetEntity);
            // Range is tested here once against the vehicle, and FireOneMountedWeapon repeats the
            // test for each weapon it tries.
            if (!ThreatTargetValidator.IsTargetInFireDistance(
                    actor.VehicleHandle,
                    targetPosition,
                    ResolveMinimumFireDistance(source),
                    ResolveMaximumFireDistance(source)))
            {
                if (diagnostics != null)
                {
                    diagnostics.TraceThrottled(
                        (source ?? "mounted") + ":range-blocked:" + actor.Slot,
                        "Mounted fire blocked by range gate slot=" + actor.Slot + ".");
                }
                return 0;
            }

            // For slot 2, source station and entity 1234 the key is "2:station:1234"; a null
            // source becomes mounted.
            string rotationKey = BuildRotationKey(actor.Slot, source, targetEntity);

            int rotationIndex = 0;
            int storedRotationIndex;
            if (_nextWeaponIndexByLock.TryGetValue(rotationKey, out storedRotationIndex))
            {
                // A stored 5 with 3 candidates becomes 2, and a negative value becomes 0.
                rotationIndex = NormalizeIndex(storedRotationIndex, weapons.Count);
            }

            // Missile-like weapons fire on their own cooldown, ahead of the
            // rotation below; ammo/reload remains the hard limit.
            if (IsMissileContinuousSource(source))
            {
                for (int missileOffset = 0; missileOffset < weapons.Count; missileOffset++)
                {
                    int missileIndex = (rotationIndex + missileOffset) % weapons.Count;
                    MountedWeaponDefinition missileWeapon = weapons[missileIndex];
                    if (!IsMissileLikeWeapon(missileWeapon)) continue;

                    string missileWeaponKey = BuildWeaponCooldownKey(actor.Slot, source, targetEntity, missileWeapon);
                    DateTime missileNextAllowed;
                    if (_nextWeaponFireAtUtc.TryGetValue(missileWeaponKey, out missileNextAllowed) &&
                        now < missileNextAllowed)
                    {
                        continue;
                    }

                    if (!FireOneMountedWeapon(actor, target, missileWeapon, targetEntity, targetPosition, diagnostics, source))
                    {
                        continue;
                    }

                    _nextWeaponFireAtUtc[missileWeaponKey] = now.AddMilliseconds(
                        ResolveMissileContinuousInterval(missileWeapon, defaultIntervalMs));

                    _nextWeaponIndexByLock[rotationKey] = (missileIndex + 1) % weapons.Count;

                    if (diagnostics != null)
                    {
                        diagnostics.TraceThrottled(
                            (source ?? "mounted") + ":missile-continuous:" + actor.Slot,
                            "Mounted missile continuous fire slot=" + actor.Slot +
                            ", fired=" + missileWeapon.WeaponName + ".");
                    }
                    return 1;
                }
            }

            if (IsStrictRotationSource(source))
            {
                // Heli pilot fires one weapon per call, in index order.
                // If the selected weapon is still cooling down, the next
                // ready weapon fires instead.

                MountedWeaponDefinition selectedWeapon = weapons[rotationIndex];
                // An unusable entry at the rotation index still advances the index and ends the
                // call, so the next call tries the next entry.
                if (selectedWeapon == null || String.IsNullOrWhiteSpace(selectedWeapon.WeaponName))
                {
                    _nextWeaponIndexByLock[rotationKey] = (rotationIndex + 1) % weapons.Count;
                    return 0;
                }

                // Cooldown keys add the weapon name to the rotation key, so each weapon keeps its
                // own timer per target.
                string weaponKey = BuildWeaponCooldownKey(actor.Slot, source, targetEntity, selectedWeapon);

                DateTime weaponNextAllowed;
                if (_nextWeaponFireAtUtc.TryGetValue(weaponKey, out weaponNextAllowed) &&
                    now < weaponNextAllowed)
                {
                    // With three weapons and index 1 cooling, weapons 2 then 0 are tried, the
                    // first that is ready and fires sets its cooldown, and the index moves one
                    // past it; if none fires, the index is left alone.
                    if (weapons.Count > 1)
                    {
                        for (int busyWeaponOffset = 1; busyWeaponOffset < weapons.Count; busyWeaponOffset++)
                        {
                            int fallbackIndex = (rotationIndex + busyWeaponOffset) % weapons.Count;
                            MountedWeaponDefinition fallbackWeapon = weapons[fallbackIndex];
                            if (fallbackWeapon == null || String.IsNullOrWhiteSpace(fallbackWeapon.WeaponName)) continue;

                            string fallbackKey = BuildWeaponCooldownKey(actor.Slot, source, targetEntity, fallbackWeapon);

                            DateTime fallbackNextAllowed;
                            // A weapon that has never fired has no cooldown entry and counts as
                            // ready.
                            if (!_nextWeaponFireAtUtc.TryGetValue(fallbackKey, out fallbackNextAllowed) ||
                                now >= fallbackNextAllowed)
                            {
                                if (FireOneMountedWeapon(actor, target, fallbackWeapon, targetEntity, targetPosition, diagnostics, source))
                                {
                                    _nextWeaponFireAtUtc[fallbackKey] = now.AddMilliseconds(
                                        ResolveWeaponInterval(fallbackWeapon, defaultIntervalMs, true));

                                    _nextWeaponIndexByLock[rotationKey] = (fallbackIndex + 1) % weapons.Count;

                                    if (diagnostics != null)
                                    {
                                        diagnostics.TraceThrottled(
                                            (source ?? "mounted") + ":strict-ready-rotation:" + actor.Slot,
                                            "Mounted weapon ready-rotation slot=" + actor.Slot +
                                            ", fired=" + fallbackWeapon.WeaponName +
                                            ", nextIndex=" + _nextWeaponIndexByLock[rotationKey] + ".");
                                    }

                                    return 1;
                                }
                            }
                        }
                    }

                    // Nothing fired, so the index stays on the cooling weapon and it is tried
                    // first once ready.
                    return 0;
                }

                if (!FireOneMountedWeapon(actor, target, selectedWeapon, targetEntity, targetPosition, diagnostics, source))
                {
                    // A selected weapon that cannot fire, such as one reloading, still advances
                    // the index, so the next call tries the next weapon.
                    _nextWeaponIndexByLock[rotationKey] = (rotationIndex + 1) % weapons.Count;
                    return 0;
                }

                // The cooldown is set only after a successful fire.
                _nextWeaponFireAtUtc[weaponKey] = now.AddMilliseconds(
                    ResolveWeaponInterval(selectedWeapon, defaultIntervalMs, true));

                // The index moves one past the fired weapon and wraps, so with three weapons index
                // 2 becomes 0.
                _nextWeaponIndexByLock[rotationKey] = (rotationIndex + 1) % weapons.Count;

                if (diagnostics != null)
                {
                    diagnostics.TraceThrottled(
                        (source ?? "mounted") + ":strict-rotation:" + actor.Slot,
                        "Mounted weapon strict rotation slot=" + actor.Slot +
                        ", fired=" + selectedWeapon.WeaponName +
                        ", nextIndex=" + _nextWeaponIndexByLock[rotationKey] + ".");
                }

                return 1;
            }

            // Normal rotation scans every candidate from the stored index, skipping unnamed,
            // cooling or refused weapons, and fires the first that works; with three weapons at
            // index 1 it tries 1, 2, 0, and if 2 fires the next index becomes 0.
            for (int offset = 0; offset < weapons.Count; offset++)
            {
                int weaponIndex = (rotationIndex + offset) % weapons.Count;
                MountedWeaponDefinition weapon = weapons[weaponIndex];
                if (weapon == null || String.IsNullOrWhiteSpace(weapon.WeaponName)) continue;

                string weaponKey = BuildWeaponCooldownKey(actor.Slot, source, targetEntity, weapon);

                DateTime weaponNextAllowed;
                if (_nextWeaponFireAtUtc.TryGetValue(weaponKey, out weaponNextAllowed) && now < weaponNextAllowed)
                {
                    continue;
                }

                if (!FireOneMountedWeapon(actor, target, weapon, targetEntity, targetPosition, diagnostics, source))
                {
                    continue;
                }

                // The caller's default interval matters only when the weapon has no interval, no
                // cooldown and no type or name hint.
                _nextWeaponFireAtUtc[weaponKey] = now.AddMilliseconds(
                    ResolveWeaponInterval(weapon, defaultIntervalMs, false));

                _nextWeaponIndexByLock[rotationKey] = (weaponIndex + 1) % weapons.Count;

                if (diagnostics != null)
                {
                    diagnostics.TraceThrottled(
                        (source ?? "mounted") + ":rotation:" + actor.Slot,
                        "Mounted weapon rotation slot=" + actor.Slot +
                        ", nextIndex=" + _nextWeaponIndexByLock[rotationKey] + ".");
                }

                return 1;
            }

            // Every candidate was cooling or refused, and the index is left unchanged.
            return 0;
        }

        private int FireMountedWeapons(CompanionActorSnapshot actor,
                                       ThreatTarget target,
                                       List<MountedWeaponDefinition> weapons,
                                       CompanionDiagnostics diagnostics,
                                       string source)
        {
            if (actor == null || target == null || weapons == null || weapons.Count == 0) return 0;

            int fired = 0;
            int targetEntity = ResolveTargetEntity(target);
            Vector3 targetPosition = ResolveTargetPosition(target, targetEntity);

            for (int i = 0; i < weapons.Count; i++)
            {
                MountedWeaponDefinition weapon = weapons[i];
                if (FireOneMountedWeapon(actor, target, weapon, targetEntity, targetPosition, diagnostics, source))
                {
                    fired++;
                }
            }

            return fired;
        }

        /// <summary>
        /// Returns true only after a round is spent and the native tasks are issued; a refusal
        /// returns false without touching cooldowns or rotation, which the caller manages.
        /// </summary>
        private bool FireOneMountedWeapon(CompanionActorSnapshot actor,
                                          ThreatTarget target,
                                          MountedWeaponDefinition weapon,
                                          int targetEntity,
                                          Vector3 targetPosition,
                                          CompanionDiagnostics diagnostics,
                                          string source)
        {
            if (actor == null || target == null || weapon == null || String.IsNullOrWhiteSpace(weapon.WeaponName)) return false;

            // Re-checked so this method stands on its own; an invalid target is marked killed in
            // action here as well.
            if (!ThreatTargetValidator.IsTargetStillValid(target))
            {
                ThreatTargetValidator.MarkKilledInAction(target);
                return false;
            }

            // ResolveTargetPosition returns a zero vector when no handle yields a position, so
            // zero means there is no usable position.
            if (targetPosition == Vector3.Zero)
            {
                if (diagnostics != null)
                {
                    diagnostics.TraceThrottled(
                        (source ?? "mounted") + ":target-position-zero:" + actor.Slot,
                        "Mounted fire blocked: target position is zero.");
                }
                return false;
            }

            if (!ThreatTargetValidator.IsTargetInFireDistance(
                    actor.VehicleHandle,
                    targetPosition,
                    ResolveMinimumFireDistance(source),
                    ResolveMaximumFireDistance(source)))
            {
                if (diagnostics != null)
                {
                    diagnostics.TraceThrottled(
                        (source ?? "mounted") + ":range-blocked-one:" + actor.Slot,
                        "Mounted fire blocked by per-weapon range gate slot=" +
                        actor.Slot + ", weapon=" + weapon.WeaponName + ".");
                }
                return false;
            }

            // The ammo check is the last gate, so a round is spent only after target and range are
            // accepted; a refused call can still have started a reload.
            if (!_ammo.TryConsumeRound(actor.Slot, weapon))
            {
                if (diagnostics != null)
                {
                    diagnostics.TraceThrottled(
                        (source ?? "mounted") + ":reload-blocked:" + actor.Slot + ":" + weapon.WeaponName,
                        "Mounted fire blocked by reload/clip slot=" + actor.Slot +
                        ", weapon=" + weapon.WeaponName + ".");
                }
                return false;
            }

            // The chosen weapon is set before any aim or shoot task is issued.
            CompanionNativeBridge.SetCurrentPedVehicleWeapon(actor.PedHandle, weapon.WeaponName);

            if (targetEntity != 0)
            {
                CompanionNativeBridge.SetVehicleShootAtEntity(actor.PedHandle, targetEntity);
            }

            // A live ped target gets ped aim and shoot tasks, and a nonzero position also gets
            // coordinate aim and shoot tasks, so both can be issued in one call.
            if (target.PedHandle != 0 && !CompanionNativeBridge.IsEntityDead(target.PedHandle))
            {
                CompanionNativeBridge.TaskVehicleAimAtPed(actor.PedHandle, target.PedHandle);
                CompanionNativeBridge.TaskVehicleShootAtPed(actor.PedHandle, target.PedHandle);
            }

            if (targetPosition != Vector3.Zero)
            {
                CompanionNativeBridge.TaskVehicleAimAtCoord(actor.PedHandle, targetPosition);
                CompanionNativeBridge.TaskVehicleShootAtCoord(actor.PedHandle, targetPosition);
            }

            if (diagnostics != null)
            {
                // The logged interval uses a 60 ms fallback, not the caller's default, so for
                // weapons without hints it can differ from the stored cooldown.
                diagnostics.TraceThrottled(
                    (source ?? "mounted") + ":weapon:" + actor.Slot + ":" + weapon.WeaponName,
                    "Mounted weapon fired slot=" + actor.Slot +
                    ", weapon=" + weapon.WeaponName +
                    ", interval=" + ResolveWeaponInterval(weapon, 60, false) +
                    ", reload=" + weapon.ReloadTimeMs +
                    ", clip=" + weapon.MagazineCapacity + ".");
            }

            return true;
        }

        /// <summary>
        /// Only the rotation index is cleared; per-weapon cooldowns for that target remain.
        /// </summary>
        private void ResetRotation(int slot, string source, ThreatTarget target)
        {
            int targetEntity = ResolveTargetEntity(target);
            string key = BuildRotationKey(slot, source, targetEntity);
            _nextWeaponIndexByLock.Remove(key);
        }

        /// <summary>
        /// A null source is stored as mounted, matching the diagnostic key prefixes.
        /// </summary>
        private static string BuildRotationKey(int slot, string source, int targetEntity)
        {
            return slot + ":" + (source ?? "mounted") + ":" + targetEntity;
        }

        private static string BuildWeaponCooldownKey(int slot, string source, int targetEntity, MountedWeaponDefinition weapon)
        {
            return slot + ":" + (source ?? "mounted") + ":" + targetEntity + ":" + (weapon == null ? "" : weapon.WeaponName);
        }

        private static bool IsMissileContinuousSource(string source)
        {
            return false;
        }

        private static bool IsMissileLikeWeapon(MountedWeaponDefinition weapon)
        {
            if (weapon == null || String.IsNullOrWhiteSpace(weapon.WeaponName)) return false;

            string name = weapon.WeaponName ?? "";
            string combat = weapon.CombatType ?? "";

            return name.IndexOf("MISSILE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("ROCKET", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   combat.IndexOf("Homing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   combat.IndexOf("Missile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   combat.IndexOf("Rocket", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static int ResolveMissileContinuousInterval(MountedWeaponDefinition weapon, int fallback)
        {
            int weaponInterval = ResolveWeaponInterval(weapon, fallback, true);
            return Math.Max(120, weaponInterval);
        }

        private static bool IsStrictRotationSource(string source)
        {
            return !String.IsNullOrWhiteSpace(source) &&
                   source.IndexOf("heli-pilot", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Keeps a stored index valid when the candidate list shrinks: a count of 0 or a negative
        /// index gives 0, otherwise index modulo count.
        /// </summary>
        private static int NormalizeIndex(int index, int count)
        {
            if (count <= 0) return 0;
            if (index < 0) return 0;
            return index % count;
        }

        /// <summary>
        /// Order of precedence: a positive FireIntervalMs, then a positive CooldownMs, each floored
        /// at 30 ms; then hints, with missile-like at 500 ms and barrage, rocket, cannon or machine
        /// at 60 ms; otherwise the fallback floored at 60. No hints with fallback 180 gives 180,
        /// and FireIntervalMs 10 gives 30.
        /// </summary>
        private static int ResolveWeaponInterval(MountedWeaponDefinition weapon, int fallback, bool strictRotationSource)
        {
            if (weapon == null) return Math.Max(60, fallback);

            if (weapon.FireIntervalMs > 0) return Math.Max(30, weapon.FireIntervalMs);
            if (weapon.CooldownMs > 0) return Math.Max(30, weapon.CooldownMs);

            string combat = weapon.CombatType ?? "";
            string name = weapon.WeaponName ?? "";

            if (combat.IndexOf("Homing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combat.IndexOf("Missile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("MISSILE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return strictRotationSource ? 500 : 500;
            }

            if (combat.IndexOf("Barrage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combat.IndexOf("Rocket", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("BARRAGE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return strictRotationSource ? 60 : 60;
            }

            if (combat.IndexOf("Cannon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combat.IndexOf("Machine", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return strictRotationSource ? 60 : 60;
            }

            return Math.Max(60, fallback);
        }

        /// <summary>
        /// Other sources refuse targets closer than 40, while heli-pilot sources have no lower
        /// bound.
        /// </summary>
        private static float ResolveMinimumFireDistance(string source)
        {
            return IsHeliPilotSource(source) ? 0.0f : 40.0f;
        }

        private static float ResolveMaximumFireDistance(string source)
        {
            // Heli-pilot mode shoots at near/overhead targets only.
            return IsHeliPilotSource(source) ? 120.0f : 360.0f;
        }

        /// <summary>
        /// Same test as IsStrictRotationSource, so strict rotation and the 0 to 120 range band
        /// always go together.
        /// </summary>
        private static bool IsHeliPilotSource(string source)
        {
            return !String.IsNullOrWhiteSpace(source) &&
                   source.IndexOf("heli-pilot", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Prefers EntityHandle, then VehicleHandle, then PedHandle, and returns 0 when all three
        /// are 0.
        /// </summary>
        private static int ResolveTargetEntity(ThreatTarget target)
        {
            if (target == null) return 0;
            if (target.EntityHandle != 0) return target.EntityHandle;
            if (target.VehicleHandle != 0) return target.VehicleHandle;
            return target.PedHandle;
        }

        /// <summary>
        /// Tries the chosen entity, then the ped, then the vehicle and returns the first nonzero
        /// position; a zero vector means no position and blocks firing in FireOneMountedWeapon.
        /// </summary>
        private static Vector3 ResolveTargetPosition(ThreatTarget target, int targetEntity)
        {
            if (targetEntity != 0)
            {
                Vector3 position = CompanionNativeBridge.GetEntityPosition(targetEntity);
                if (position != Vector3.Zero) return position;
            }

            if (target != null && target.PedHandle != 0)
            {
                Vector3 position = CompanionNativeBridge.GetEntityPosition(target.PedHandle);
                if (position != Vector3.Zero) return position;
            }

            if (target != null && target.VehicleHandle != 0)
            {
                Vector3 position = CompanionNativeBridge.GetEntityPosition(target.VehicleHandle);
                if (position != Vector3.Zero) return position;
            }

            return Vector3.Zero;
        }
    }
}
