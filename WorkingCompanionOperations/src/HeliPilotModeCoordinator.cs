using System;
using System.Collections.Generic;
using GTA.Math;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Helicopter counterpart of PlanePilotModeCoordinator. Missions are reissued only when their
    /// kind or target changes, or every 5000 ms to refresh them, since each TASK_HELI_MISSION call
    /// restarts the flight task.
    /// </summary>
    public sealed class HeliPilotModeCoordinator
    {
        private const int MissionGoTo = 4;
        private const int MissionAttack = 6;
        private const int MissionLandAndWait = 20;
        private const int RefreshMilliseconds = 5000;
        // A heli with a threat below this height climbs before it engages.
        private const float RecoveryHeight = 20.0f;
        // Height above ground that still counts as landed.
        private const float LandedHeight = 3.0f;
        // Sets down this far from the recall target: inside the 34 m heli exit radius of
        // ForcedRegroupCoordinator, clear of the target for the rotor.
        private const float SetdownOffset = 15.0f;
        private const float SetdownDistance = 30.0f;

        private readonly AirFormationSpacingService _spacing = new AirFormationSpacingService();
        private readonly VehicleStationCombatCoordinator _pilotWeapons = new VehicleStationCombatCoordinator();
        private readonly Dictionary<int, string> _missionKeyBySlot = new Dictionary<int, string>();
        private readonly Dictionary<int, DateTime> _nextMissionAtUtc = new Dictionary<int, DateTime>();

        /// <summary>
        /// Wide pursuit: the best air threat, else the best ground threat the scan found, is
        /// attacked after the altitude recovery gate; with no threat the heli escorts the player.
        /// </summary>
        public void Tick(CompanionActorSnapshot actor, ThreatScanResult threats, VehicleWeaponsCatalog catalog, VehicleWeaponStateStore state, CompanionDiagnostics diagnostics, CompanionOperationContext context)
        {
            if (actor == null || actor.PedHandle == 0 || actor.VehicleHandle == 0) return;
            VehicleSeatMode pilotMode = VehicleSeatModeResolver.Resolve(actor, catalog);
            CompanionNativeBridge.PrepareAircraftForPilotTask(actor.VehicleHandle, pilotMode.PlatformKind);
            float altitude = _spacing.ResolveAltitude(actor.Slot);
            ThreatTarget target = threats == null ? null : threats.FindBestAirThreatFor(actor.Slot) ?? threats.FindBestGroundThreatFor(actor.Slot);
            if (target != null)
            {
                float height = CompanionNativeBridge.GetEntityHeightAboveGround(actor.VehicleHandle);
                if (height < RecoveryHeight)
                {
                    // Altitude recovery gate: climb straight up to the slot's altitude first.
                    Vector3 position = CompanionNativeBridge.GetEntityPosition(actor.VehicleHandle);
                    IssueMissionIfDue(actor.Slot, "climb", delegate
                    {
                        CompanionNativeBridge.TaskHeliMissionAdvanced(actor.PedHandle, actor.VehicleHandle, 0, 0, position.X, position.Y, position.Z - height + altitude, MissionGoTo, 30f, 5f, -1f, (int)RecoveryHeight, (int)altitude, 0);
                    });
                    diagnostics.TraceThrottled("heli-climb:" + actor.Slot.ToString(), "Heli altitude recovery slot=" + actor.Slot.ToString() + ", height=" + height.ToString("0.0") + ".");
                    return;
                }

                IssueMissionIfDue(actor.Slot, "attack:" + target.EntityHandle.ToString(), delegate
                {
                    CompanionNativeBridge.TaskHeliMissionAdvanced(actor.PedHandle, actor.VehicleHandle, target.VehicleHandle, target.PedHandle, 0f, 0f, 0f, MissionAttack, 50f, 60f, -1f, (int)RecoveryHeight + 10, (int)altitude, 0);
                });
                if (target.PedHandle != 0) CompanionNativeBridge.SetVehicleShootAtTarget(actor.PedHandle, target.PedHandle);
                _pilotWeapons.FireMountedWeaponsScheduled(actor, target, pilotMode, state, diagnostics, "heli-pilot", 180);
                diagnostics.TraceThrottled("heli-attack:" + actor.Slot.ToString(), "Heli attack slot=" + actor.Slot.ToString() + ".");
                return;
            }

            int player = context == null ? 0 : context.PlayerPedHandle;
            IssueMissionIfDue(actor.Slot, "escort:" + player.ToString(), delegate
            {
                CompanionNativeBridge.TaskVehicleHeliProtect(actor.PedHandle, actor.VehicleHandle, player, 30f, _spacing.ResolveOrbitRadius(actor.Slot), (int)altitude);
            });
            diagnostics.TraceThrottled("heli-escort:" + actor.Slot.ToString(), "Heli escort slot=" + actor.Slot.ToString() + ".");
        }

        /// <summary>
        /// Flies a heli pilot under forced regroup to its target and sets it down beside it.
        /// Returns false once the heli is landed near the target (ForcedRegroupCoordinator then
        /// takes the pilot out and runs the on-foot leg), when the target is aboard this heli, or
        /// when the target is missing; threats do not stop a recall.
        /// </summary>
        public bool TickRecallOrSetdown(CompanionActorSnapshot actor, CompanionOperationContext context, int targetSlot, ThreatScanResult threats, CompanionRuntimeState state, CompanionDiagnostics diagnostics)
        {
            if (actor == null || context == null || actor.PedHandle == 0 || actor.VehicleHandle == 0) return false;
            int targetPed = context.GetIdentityPedHandle(targetSlot);
            if (targetPed == 0 || targetPed == actor.PedHandle) targetPed = context.PlayerPedHandle;
            if (targetPed == 0 || targetPed == actor.PedHandle || !CompanionNativeBridge.DoesEntityExist(targetPed)) return false;
            if (CompanionNativeBridge.GetVehiclePedIsIn(targetPed) == actor.VehicleHandle) return false;

            Vector3 heli = CompanionNativeBridge.GetEntityPosition(actor.VehicleHandle);
            Vector3 target = CompanionNativeBridge.GetEntityPosition(targetPed);
            float dx = heli.X - target.X;
            float dy = heli.Y - target.Y;
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            if (CompanionNativeBridge.GetEntityHeightAboveGround(actor.VehicleHandle) <= LandedHeight && distance <= SetdownDistance)
            {
                return false;
            }

            // The setdown point lies on the line from the target toward the heli.
            float scale = distance < 0.1f ? 0f : SetdownOffset / distance;
            float landX = distance < 0.1f ? target.X + SetdownOffset : target.X + dx * scale;
            float landY = target.Y + dy * scale;
            CompanionNativeBridge.PrepareAircraftForPilotTask(actor.VehicleHandle, VehicleCombatPlatformKind.Helicopter);
            IssueMissionIfDue(actor.Slot, "setdown:" + targetPed.ToString(), delegate
            {
                CompanionNativeBridge.TaskHeliMissionAdvanced(actor.PedHandle, actor.VehicleHandle, 0, 0, landX, landY, target.Z, MissionLandAndWait, 40f, 5f, -1f, 0, (int)_spacing.ResolveAltitude(actor.Slot), 0);
            });
            diagnostics.NotifyThrottled("heli-recall:" + actor.Slot.ToString(), "Slot " + actor.Slot.ToString() + " flying to set down | distance=" + distance.ToString("0.0") + "m.", 2000);
            return true;
        }

        private void IssueMissionIfDue(int slot, string key, Action issue)
        {
            DateTime now = DateTime.UtcNow;
            string lastKey;
            DateTime next;
            if (_missionKeyBySlot.TryGetValue(slot, out lastKey) && lastKey == key
                && _nextMissionAtUtc.TryGetValue(slot, out next) && now < next)
            {
                return;
            }

            _missionKeyBySlot[slot] = key;
            _nextMissionAtUtc[slot] = now.AddMilliseconds(RefreshMilliseconds);
            issue();
        }
    }
}
