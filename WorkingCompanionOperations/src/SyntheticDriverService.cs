/*
 * Keeps a map from vehicle handle to a spawned hidden ped placed in seat -1 so a companion riding
 * as a passenger has a driver beside it. EnsureDriverForPassengerVehicle creates or re-prepares an
 * anchor, Cleanup prunes anchors whose vehicle, driver or protected passenger is gone or whose
 * vehicle the player has entered, and DeleteAnchorsForPed and DeleteAll remove them on ped removal
 * or shutdown. Every removal goes through DeleteAnchor, which drops the map entry and then deletes
 * the ped if it still exists.
 */
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    // Owns the invisible driver anchors placed in the driver seat of vehicles
    // that companions ride in as passengers. Companions do not drive vehicles;
    // an anchor exists only while needed.
    public sealed class SyntheticDriverService
    {
        /// <summary>
        /// Vehicle handle to anchor ped handle, at most one anchor per vehicle; an entry can
        /// outlive its ped until a later liveness check or DeleteAnchor removes it.
        /// </summary>
        private readonly Dictionary<int, int> _driverByVehicle = new Dictionary<int, int>();

        // Flight, boat and submarine platforms never get an anchor.
        public bool EnsureDriverForPassengerVehicle(CompanionActorSnapshot actor,
                                                    VehicleSeatMode mode,
                                                    CompanionDiagnostics diagnostics)
        {
            // Needs a real ped inside a real vehicle; the player and a companion already in seat
            // -1 are excluded because they occupy the driver seat themselves.
            if (actor == null || actor.PedHandle == 0 || actor.VehicleHandle == 0) return false;
            if (actor.IsActivePlayer) return false;
            if (actor.SeatIndex == -1) return false;

            if (mode != null &&
                (mode.PlatformKind == VehicleCombatPlatformKind.Helicopter ||
                 mode.PlatformKind == VehicleCombatPlatformKind.Plane ||
                 mode.PlatformKind == VehicleCombatPlatformKind.VtolCandidate ||
                 mode.PlatformKind == VehicleCombatPlatformKind.BoatCandidate ||
                 mode.PlatformKind == VehicleCombatPlatformKind.SubmarineCandidate))
            {
                return false;
            }

            int cached;
            // A cached anchor that still passes every liveness check has its flags re-applied on
            // each call; a stale one is removed before creating a new anchor is considered.
            if (_driverByVehicle.TryGetValue(actor.VehicleHandle, out cached))
            {
                if (IsLiveSyntheticDriver(cached, actor.VehicleHandle))
                {
                    PrepareDummyDriver(cached, actor.VehicleHandle);
                    return true;
                }

                DeleteAnchor(actor.VehicleHandle, "cached driver invalid", diagnostics);
            }

            // Any living occupant of seat -1, such as a real driver, blocks creation, so an anchor
            // never displaces someone.
            int existing = CompanionNativeBridge.GetPedInVehicleSeat(actor.VehicleHandle, -1);
            if (existing != 0 &&
                CompanionNativeBridge.DoesEntityExist(existing) &&
                !CompanionNativeBridge.IsEntityDead(existing))
            {
                return false;
            }

            // The anchor reuses the companion's own model and is spawned straight into seat -1; a
            // zero or nonexistent handle means the spawn failed and nothing is recorded.
            int model = CompanionNativeBridge.GetEntityModelHash(actor.PedHandle);
            int driver = CompanionNativeBridge.CreatePedInsideVehicle(actor.VehicleHandle, model, -1);

            if (driver == 0 || !CompanionNativeBridge.DoesEntityExist(driver)) return false;

            _driverByVehicle[actor.VehicleHandle] = driver;
            PrepareDummyDriver(driver, actor.VehicleHandle);
            // The throttle key includes the vehicle handle, so the notice is limited per vehicle.
            diagnostics.NotifyThrottled("synthetic-driver:" + actor.VehicleHandle, "Invisible driver anchor created for companion vehicle.", 3000);
            return true;
        }

        public void Cleanup(CompanionOperationContext context,
                            CompanionRuntimeState state,
                            CompanionDiagnostics diagnostics)
        {
            if (_driverByVehicle.Count == 0) return;

            // Keys are copied first because DeleteAnchor removes entries, and removing from a
            // Dictionary while enumerating it throws.
            List<int> vehicles = new List<int>(_driverByVehicle.Keys);
            for (int i = 0; i < vehicles.Count; i++)
            {
                int vehicle = vehicles[i];
                int driver;
                // Skips entries already removed earlier in this same pass.
                if (!_driverByVehicle.TryGetValue(vehicle, out driver)) continue;

                if (vehicle == 0 || !CompanionNativeBridge.DoesEntityExist(vehicle))
                {
                    DeleteAnchor(vehicle, "vehicle gone", diagnostics);
                    continue;
                }

                if (!IsLiveSyntheticDriver(driver, vehicle))
                {
                    DeleteAnchor(vehicle, "driver gone", diagnostics);
                    continue;
                }

                // Without a context the player vehicle reads as 0, which never matches because the
                // map never holds vehicle 0.
                int activePedVehicle = context == null ? 0 : CompanionNativeBridge.GetVehiclePedIsIn(context.PlayerPedHandle);
                if (activePedVehicle == vehicle)
                {
                    DeleteAnchor(vehicle, "active player took protected vehicle", diagnostics);
                    continue;
                }

                // Only remove when no protected companion is actually in the vehicle.
                if (!HasProtectedPassenger(vehicle, context, state))
                {
                    DeleteAnchor(vehicle, "no protected companion passenger", diagnostics);
                }
            }
        }

        /// <summary>
        /// Removes anchors whose own ped is the given handle, plus the anchor of whichever tracked
        /// vehicle that ped currently sits in; the second test depends on GetVehiclePedIsIn still
        /// resolving the ped.
        /// </summary>
        public void DeleteAnchorsForPed(int pedHandle, CompanionDiagnostics diagnostics)
        {
            if (pedHandle == 0 || _driverByVehicle.Count == 0) return;

            List<int> vehicles = new List<int>(_driverByVehicle.Keys);
            for (int i = 0; i < vehicles.Count; i++)
            {
                int vehicle = vehicles[i];
                int driver;
                if (!_driverByVehicle.TryGetValue(vehicle, out driver)) continue;

                if (driver == pedHandle)
                {
                    DeleteAnchor(vehicle, "tracked ped deleted", diagnostics);
                    continue;
                }

                if (CompanionNativeBridge.GetVehiclePedIsIn(pedHandle) == vehicle)
                {
                    DeleteAnchor(vehicle, "protected ped deleted or switched", diagnostics);
                    continue;
                }
            }
        }

        public void DeleteAll(CompanionDiagnostics diagnostics)
        {
            if (_driverByVehicle.Count == 0) return;

            List<int> vehicles = new List<int>(_driverByVehicle.Keys);
            for (int i = 0; i < vehicles.Count; i++)
            {
                // Removes every anchor regardless of its state.
                DeleteAnchor(vehicles[i], "runtime disposed", diagnostics);
            }
        }

        /// <summary>
        /// Scans companion slots 1 through 8; a slot counts only when its bodyguard flag is on, its
        /// ped is not the player, it sits in this vehicle and its seat lookup does not return -1.
        /// The first match ends the scan.
        /// </summary>
        private bool HasProtectedPassenger(int vehicle, CompanionOperationContext context, CompanionRuntimeState state)
        {
            if (vehicle == 0 || context == null || state == null) return false;

            for (int slot = 1; slot <= 8; slot++)
            {
                if (!state.IsBodyguardEnabled(slot)) continue;

                CompanionActorSnapshot actor = context.GetActor(slot);
                if (actor == null || actor.PedHandle == 0 || actor.IsActivePlayer || actor.PedHandle == context.PlayerPedHandle) continue;
                if (CompanionNativeBridge.GetVehiclePedIsIn(actor.PedHandle) != vehicle) continue;

                int actorSeat = CompanionVehicleSeatUtility.FindSeatOfPed(vehicle, actor.PedHandle);
                if (actorSeat == -1) continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// All checks must pass: both handles set, ped exists, is alive, is inside this vehicle and
        /// occupies its seat -1. A ped moved to another seat fails the last check.
        /// </summary>
        private bool IsLiveSyntheticDriver(int pedHandle, int vehicle)
        {
            if (pedHandle == 0 || vehicle == 0) return false;
            if (!CompanionNativeBridge.DoesEntityExist(pedHandle)) return false;
            if (CompanionNativeBridge.IsEntityDead(pedHandle)) return false;
            if (CompanionNativeBridge.GetVehiclePedIsIn(pedHandle) != vehicle) return false;
            if (CompanionNativeBridge.GetPedInVehicleSeat(vehicle, -1) != pedHandle) return false;
            return true;
        }

        private void DeleteAnchor(int vehicle, string reason, CompanionDiagnostics diagnostics)
        {
            // TryGetValue leaves driver at 0 when the vehicle is untracked, so an unknown vehicle
            // only produces the notice.
            int driver;
            if (_driverByVehicle.TryGetValue(vehicle, out driver))
            {
                _driverByVehicle.Remove(vehicle);
            }

            if (driver != 0 && CompanionNativeBridge.DoesEntityExist(driver))
            {
                // The flags from PrepareDummyDriver are relaxed, tasks are cleared and the
                // exclusive-driver setting is reset to 0 before the ped is deleted.
                CompanionNativeBridge.SetPedKeepTask(driver, false);
                CompanionNativeBridge.SetBlockingOfNonTemporaryEvents(driver, false);
                CompanionNativeBridge.SetEntityVisible(driver, true);
                CompanionNativeBridge.SetEntityCollision(driver, false);
                CompanionNativeBridge.ClearPedTasks(driver);
                CompanionNativeBridge.SetVehicleExclusiveDriver(vehicle, 0, -1);
                CompanionNativeBridge.DeleteEntity(driver);
            }

            if (diagnostics != null)
            {
                // A null diagnostics object is tolerated here; the throttle key is per vehicle.
                diagnostics.NotifyThrottled("synthetic-driver:delete:" + vehicle, "Invisible driver anchor removed: " + (reason ?? "cleanup") + ".", 3000);
            }
        }

        /// <summary>
        /// Applied whenever Ensure finds or creates an anchor: mission entity, invincible, hidden,
        /// no collision or ragdoll, cannot be dragged out, stays seated when jacked, ignores
        /// non-temporary events, seat-locked, and set as the vehicle's exclusive seat -1 driver
        /// with full ability and zero aggressiveness.
        /// </summary>
        private static void PrepareDummyDriver(int pedHandle, int vehicleHandle)
        {
            CompanionNativeBridge.SetEntityAsMissionEntity(pedHandle);
            CompanionNativeBridge.SetEntityInvincible(pedHandle, true);
            CompanionNativeBridge.SetEntityVisible(pedHandle, false);
            CompanionNativeBridge.SetEntityCollision(pedHandle, false);
            CompanionNativeBridge.SetPedCanRagdoll(pedHandle, false);
            CompanionNativeBridge.SetPedCanBeDraggedOut(pedHandle, false);
            CompanionNativeBridge.SetPedStayInVehicleWhenJacked(pedHandle, true);
            CompanionNativeBridge.SetBlockingOfNonTemporaryEvents(pedHandle, true);
            CompanionNativeBridge.ApplyHardSeatLock(pedHandle);
            CompanionNativeBridge.SetVehicleExclusiveDriver(vehicleHandle, pedHandle, -1);
            CompanionNativeBridge.SetDriverAbility(pedHandle, 1.0f);
            CompanionNativeBridge.SetDriverAggressiveness(pedHandle, 0.0f);
        }
    }
}
