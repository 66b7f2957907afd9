/*
 * Each tick picks one action for a companion flying a plane: engage an air threat, make a bombing
 * pass on a ground threat, attack that ground threat directly, or log a regroup/support orbit when
 * no target is found. Air threats are always checked before ground threats, and every engaging
 * branch also fires mounted weapons through VehicleStationCombatCoordinator.
 * PlaneBombingRunController keeps a per-slot time for the next bomb-bay opening, so bursts are
 * spaced out across ticks. AirFormationSpacingService turns the companion's slot into a cruise
 * altitude, so companions in nearby slots fly at different heights.
 */
using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    public sealed class PlaneBombingRunController
    {
        /// <summary>
        /// Keyed by companion slot; holds the UTC time before which no new bomb-bay opening is made
        /// for that slot.
        /// </summary>
        private readonly Dictionary<int, DateTime> _nextBurst = new Dictionary<int, DateTime>();

        /// <summary>
        /// Returns false when there is no vehicle or it has no bombs, which lets Tick fall through
        /// to a direct attack. During a slot's cooldown it returns true without reopening the
        /// doors, so the caller keeps firing mounted weapons between bursts.
        /// </summary>
        public bool TryRun(CompanionActorSnapshot actor, ThreatTarget target, CompanionDiagnostics diagnostics)
        {
            if (actor == null || target == null || actor.VehicleHandle == 0) return false;
            int bombCount = CompanionNativeBridge.GetVehicleBombCount(actor.VehicleHandle);
            if (bombCount <= 0) return false;
            DateTime next;
            if (_nextBurst.TryGetValue(actor.Slot, out next) && DateTime.UtcNow < next) return true;
            CompanionNativeBridge.OpenBombBayDoors(actor.VehicleHandle);
            // The burst opens the doors and schedules the next one 4 seconds later; a call 2
            // seconds later returns true early at the cooldown check.
            _nextBurst[actor.Slot] = DateTime.UtcNow.AddSeconds(4.0);
            diagnostics.TraceThrottled("bomb:" + actor.Slot.ToString(), "Plane bombing burst requested slot=" + actor.Slot.ToString() + ", count=5.");
            return true;
        }
    }

    public sealed class AirFormationSpacingService
    {
        public float ResolveAltitude(int slot)
        {
            // Slots at or below 1 share bay 0. Altitude steps 15 per bay and repeats every 8 bays:
            // slot 3 gives bay 2 and 90 + 30 = 120, and slot 9 gives bay 8, so 8 % 8 = 0 and 90
            // again.
            int bay = slot <= 0 ? 0 : slot - 1;
            return 90.0f + (bay % 8) * 15;
        }

        public float ResolveOrbitRadius(int slot)
        {
            int bay = slot <= 0 ? 0 : slot - 1;
            // Radius steps 40 per bay and repeats every 4 bays: slot 6 gives bay 5, 5 % 4 = 1, so
            // 150 + 40 = 190.
            return 150.0f + (bay % 4) * 40;
        }
    }

    public sealed class PlanePilotModeCoordinator
    {
        private readonly PlaneBombingRunController _bombing = new PlaneBombingRunController();
        private readonly AirFormationSpacingService _spacing = new AirFormationSpacingService();
        private readonly VehicleStationCombatCoordinator _pilotWeapons = new VehicleStationCombatCoordinator();

        public void Tick(CompanionActorSnapshot actor, ThreatScanResult threats, VehicleWeaponsCatalog catalog, VehicleWeaponStateStore state, CompanionDiagnostics diagnostics)
        {
            if (actor == null) throw new ArgumentNullException("actor");
            if (threats == null) throw new ArgumentNullException("threats");
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (state == null) throw new ArgumentNullException("state");
            if (diagnostics == null) throw new ArgumentNullException("diagnostics");
            if (actor == null || actor.PedHandle == 0 || actor.VehicleHandle == 0) return;
            // The aircraft is prepared and obstacle avoidance is turned on every tick, before any
            // mission is assigned.
            CompanionNativeBridge.PrepareAircraftForPilotTask(actor.VehicleHandle, VehicleCombatPlatformKind.Plane);
            CompanionNativeBridge.EnableAircraftObstacleAvoidance(actor.VehicleHandle, true);
            VehicleSeatMode pilotMode = VehicleSeatModeResolver.Resolve(actor, catalog);
            ThreatTarget airTarget = threats == null ? null : threats.FindBestAirThreatFor(actor.Slot);
            if (airTarget != null)
            {
                CompanionNativeBridge.TaskPlaneMission(actor.PedHandle, actor.VehicleHandle, airTarget.VehicleHandle, airTarget.PedHandle, 0f, 0f, _spacing.ResolveAltitude(actor.Slot), 6, 90f, 250f);
                if (airTarget.PedHandle != 0) CompanionNativeBridge.SetVehicleShootAtTarget(actor.PedHandle, airTarget.PedHandle);
                _pilotWeapons.FireMountedWeapons(actor, airTarget, pilotMode, state, diagnostics, "plane-pilot");
                diagnostics.TraceThrottled("plane-dogfight:" + actor.Slot.ToString(), "Plane dogfight slot=" + actor.Slot.ToString() + ".");
                return;
            }
            ThreatTarget groundTarget = threats == null ? null : threats.FindBestGroundThreatFor(actor.Slot);
            // TryRun is reached only when a ground target exists. If it returns false (no bombs
            // aboard), control falls to the direct ground attack below.
            if (groundTarget != null && _bombing.TryRun(actor, groundTarget, diagnostics))
            {
                _pilotWeapons.FireMountedWeapons(actor, groundTarget, pilotMode, state, diagnostics, "plane-pilot");
                return;
            }
            if (groundTarget != null)
            {
                // This is the same mission call as the air branch except for its last argument,
                // 200 here and 250 for air targets.
                CompanionNativeBridge.TaskPlaneMission(actor.PedHandle, actor.VehicleHandle, groundTarget.VehicleHandle, groundTarget.PedHandle, 0f, 0f, _spacing.ResolveAltitude(actor.Slot), 6, 90f, 200f);
                if (groundTarget.PedHandle != 0) CompanionNativeBridge.SetVehicleShootAtTarget(actor.PedHandle, groundTarget.PedHandle);
                _pilotWeapons.FireMountedWeapons(actor, groundTarget, pilotMode, state, diagnostics, "plane-pilot");
                return;
            }
            // No task is issued here; the only effect is a throttled trace.
            diagnostics.TraceThrottled("plane-orbit:" + actor.Slot.ToString(), "Plane regroup/support orbit slot=" + actor.Slot.ToString() + ".");
        }
    }
}
