/*
 * Steers each non-player companion back to a regroup target ped, one call per tick, until the
 * shared CompanionRuntimeState marks its slot complete. Tick first resolves the target, then picks
 * a branch. When the target sits in a vehicle, the companion leaves any other vehicle and takes a
 * free seat in the target's. When the companion is in a vehicle and the target is on foot, it may
 * drive or fly closer and then gets out. On foot it runs until within 5 m. Pending entry, exit and
 * approach orders and task re-issue times are kept per slot, so later ticks wait on an order and
 * retry it once it expires.
 */
using System;
using System.Collections.Generic;
using GTA.Math;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// All per-slot state lives in the dictionaries below, keyed by actor.Slot, and persists
    /// between ticks. The same instance must be ticked for a slot so that slot sees its own pending
    /// orders, waits and retries.
    /// </summary>
    public sealed class ForcedRegroupCoordinator
    {
        /// <summary>
        /// Range in metres that counts as regrouped on foot. It is also the stop distance of both
        /// follow tasks, so the tasks and the completion check agree. Example: 4.9 m marks the slot
        /// complete, while 5.0 m keeps it running.
        /// </summary>
        private const float CompleteDistance = 5.0f;
        /// <summary>
        /// Move speed given to both on-foot follow tasks.
        /// </summary>
        private const float RunSpeed = 3.0f;

        /// <summary>
        /// Earliest time the next on-foot follow task may be issued for a slot; written only by
        /// IssueTaskIfDue.
        /// </summary>
        private readonly Dictionary<int, DateTime> _nextTaskAtUtc =
            new Dictionary<int, DateTime>();
        /// <summary>
        /// Target ped last tasked for each slot; a different ped bypasses the re-issue delay.
        /// </summary>
        private readonly Dictionary<int, int> _lastResolvedTargetByActor =
            new Dictionary<int, int>();
        /// <summary>
        /// Pending seat-entry order per slot; while it is unexpired for the same vehicle, ticks
        /// wait instead of re-tasking.
        /// </summary>
        private readonly Dictionary<int, VehicleEntryOrder> _vehicleEntryOrders =
            new Dictionary<int, VehicleEntryOrder>();
        /// <summary>
        /// Pending exit order per slot; while it is unexpired for the vehicle the ped is still in,
        /// ticks wait instead of re-issuing the leave sequence.
        /// </summary>
        private readonly Dictionary<int, VehicleExitOrder> _vehicleExitOrders =
            new Dictionary<int, VehicleExitOrder>();
        /// <summary>
        /// Last drive or fly command per slot, used only to space out repeated approach commands.
        /// </summary>
        private readonly Dictionary<int, VehicleApproachOrder> _vehicleApproachOrders =
            new Dictionary<int, VehicleApproachOrder>();

        /// <summary>
        /// Returns false for a null actor, context or state, when the target vehicle has no free
        /// seat, or when an exit path finds the companion already on foot. Every other path returns
        /// true, including a missing target. The target's vehicle is checked before the companion's
        /// own, so a companion already seated with the target completes instead of being told to
        /// get out.
        /// </summary>
        public bool Tick(
            CompanionActorSnapshot actor,
            CompanionOperationContext context,
            int targetSlot,
            CompanionRuntimeState state,
            CompanionDiagnostics diagnostics)
        {
            if (actor == null || context == null || state == null)
            {
                return false;
            }

            // The active player is never steered; the call reports success without touching state.
            if (actor.IsActivePlayer)
            {
                return true;
            }

            if (state.IsForcedRegroupComplete(actor.Slot))
            {
                return true;
            }

            // No-flee is reapplied on every tick before any branch, so the companion keeps it even
            // while only waiting on an order.
            CompanionNativeBridge.ApplyNoFleeForForcedRegroup(actor.PedHandle);

            var targetPed = ResolveTargetPed(actor, context, targetSlot);
            // Example: if targetSlot resolves to 0 and there is no player ped either, targetPed is
            // 0. Only a throttled notice is raised, the slot stays incomplete and the next tick
            // tries again.
            if (targetPed == 0 || !CompanionNativeBridge.DoesEntityExist(targetPed))
            {
                diagnostics.NotifyThrottled(
                    "forced-regroup:missing:" + targetSlot,
                    "Regroup target unavailable: " + FormatTarget(targetSlot) + ".",
                    2000);
                return true;
            }

            // A target seated in a vehicle turns the regroup into boarding that vehicle.
            var targetVehicle =
                CompanionNativeBridge.GetVehiclePedIsIn(targetPed);

            if (targetVehicle != 0 &&
                CompanionNativeBridge.DoesEntityExist(targetVehicle))
            {
                return TickEnterTargetVehicle(
                    actor,
                    context,
                    targetSlot,
                    targetPed,
                    targetVehicle,
                    state,
                    diagnostics);
            }

            // Either the snapshot's vehicle handle or the live in-vehicle check is enough to send
            // the companion through the approach-and-exit path.
            if (actor.VehicleHandle != 0 ||
                CompanionNativeBridge.IsPedInAnyVehicle(actor.PedHandle))
            {
                // Prefers the snapshot handle and falls back to asking the game which vehicle the
                // ped is in.
                var vehicleHandle =
                    actor.VehicleHandle != 0
                        ? actor.VehicleHandle
                        : CompanionNativeBridge.GetVehiclePedIsIn(actor.PedHandle);

                return TickApproachVehicleBeforeExit(
                    actor,
                    context,
                    targetPed,
                    vehicleHandle,
                    state,
                    diagnostics,
                    "regroup");
            }

            // ResolveTargetPed can return the actor's own ped when no other ped fits; that case
            // completes at once instead of following itself.
            if (actor.PedHandle == targetPed)
            {
                state.MarkForcedRegroupComplete(actor.Slot);
                return true;
            }

            var distance =
                CompanionNativeBridge.DistanceBetweenEntities(
                    actor.PedHandle,
                    targetPed);

            // Example: at 4.2 m the slot is marked complete and a done notice is raised; at 12.0 m
            // the code falls through to the follow tasks.
            if (distance < CompleteDistance)
            {
                state.MarkForcedRegroupComplete(actor.Slot);

                diagnostics.NotifyThrottled(
                    "forced-regroup:done:" + actor.Slot,
                    "Slot " +
                    actor.Slot +
                    " reached regroup target " +
                    FormatTarget(targetSlot) +
                    ".",
                    2000);

                return true;
            }

            CompanionNativeBridge.ApplyNoFleeForForcedRegroup(actor.PedHandle);

            // With force false the follow tasks are re-issued at most every 900 ms for the same
            // target. The running notice below is still reached on each tick under its own
            // throttle key.
            IssueTaskIfDue(
                actor.Slot,
                targetPed,
                false,
                delegate
                {
                    // Follows a point offset -2.5 on the target's Y axis; a direct go-to with the
                    // same stop distance and speed is issued right after it in the same call.
                    CompanionNativeBridge.TaskFollowToOffsetOfEntity(
                        actor.PedHandle,
                        targetPed,
                        0.0f,
                        -2.5f,
                        0.0f,
                        RunSpeed,
                        -1,
                        CompleteDistance,
                        true);

                    CompanionNativeBridge.TaskGoToEntity(
                        actor.PedHandle,
                        targetPed,
                        CompleteDistance,
                        RunSpeed);
                });

            diagnostics.NotifyThrottled(
                "forced-regroup:run:" + actor.Slot,
                "Slot " +
                actor.Slot +
                " running to " +
                FormatTarget(targetSlot) +
                " | distance=" +
                distance.ToString("0.0") +
                "m.",
                2000);

            return true;
        }

        /// <summary>
        /// Boards the vehicle the target ped is in. A companion already in that vehicle completes.
        /// One in any other vehicle first goes through the approach-and-exit path with reason
        /// "switch vehicle", which returns false once it is on foot. One on foot gets a seat-entry
        /// order, or keeps waiting on the order already pending.
        /// </summary>
        private bool TickEnterTargetVehicle(
            CompanionActorSnapshot actor,
            CompanionOperationContext context,
            int targetSlot,
            int targetPed,
            int targetVehicle,
            CompanionRuntimeState state,
            CompanionDiagnostics diagnostics)
        {
            var actorVehicle =
                actor.VehicleHandle != 0
                    ? actor.VehicleHandle
                    : CompanionNativeBridge.GetVehiclePedIsIn(actor.PedHandle);

            // Boarding is judged by comparing vehicle handles; the seat is read afterwards only to
            // refresh the snapshot before the seat lock is applied.
            if (actorVehicle == targetVehicle)
            {
                actor.VehicleHandle = targetVehicle;
                actor.SeatIndex =
                    CompanionVehicleSeatUtility.FindSeatOfPed(
                        targetVehicle,
                        actor.PedHandle);

                CompanionNativeBridge.ApplyHardSeatLock(actor.PedHandle);

                // Clearing the entry order also clears any approach order, so no stale order
                // outlives completion.
                ClearVehicleEntryOrder(actor.Slot);

                state.MarkForcedRegroupComplete(actor.Slot);

                diagnostics.NotifyThrottled(
                    "forced-regroup:vehicle-done:" + actor.Slot,
                    "Slot " +
                    actor.Slot +
                    " entered target vehicle for " +
                    FormatTarget(targetSlot) +
                    ".",
                    2000);

                return true;
            }

            if (actorVehicle != 0)
            {
                return TickApproachVehicleBeforeExit(
                    actor,
                    context,
                    targetPed,
                    actorVehicle,
                    state,
                    diagnostics,
                    "switch vehicle");
            }

            // A pending order for a different vehicle is ignored and overwritten below, so a
            // target that changes vehicles gets a fresh entry. Example: an order issued at t waits
            // when checked at t+4 s; at t+10 s it is cleared and a seat is chosen again.
            VehicleEntryOrder pending;
            if (_vehicleEntryOrders.TryGetValue(actor.Slot, out pending) &&
                pending != null &&
                pending.VehicleHandle == targetVehicle)
            {
                if (DateTime.UtcNow < pending.ExpiresAtUtc)
                {
                    CompanionNativeBridge.ApplyNoFleeForForcedRegroup(
                        actor.PedHandle);

                    diagnostics.NotifyThrottled(
                        "forced-regroup:enter-wait:" + actor.Slot,
                        "Slot " +
                        actor.Slot +
                        " waiting to finish entering target vehicle seat " +
                        pending.SeatIndex +
                        ".",
                        2000);

                    return true;
                }

                ClearVehicleEntryOrder(actor.Slot);

                diagnostics.NotifyThrottled(
                    "forced-regroup:enter-retry:" + actor.Slot,
                    "Slot " +
                    actor.Slot +
                    " retrying target vehicle entry.",
                    2000);
            }

            var seat =
                CompanionVehicleSeatUtility.FindFirstFreeSeat(targetVehicle);

            // -9999 from FindFirstFreeSeat is taken as no free seat. False is returned and no
            // entry order is stored, so the next tick searches again.
            if (seat == -9999)
            {
                diagnostics.NotifyThrottled(
                    "forced-regroup:no-seat:" + actor.Slot,
                    "Target vehicle has no free seat for slot " +
                    actor.Slot +
                    ".",
                    2000);

                return false;
            }

            CompanionNativeBridge.ApplyNoFleeForForcedRegroup(actor.PedHandle);

            // The order is stored before the task is issued and expires 10 seconds after issue.
            _vehicleEntryOrders[actor.Slot] =
                new VehicleEntryOrder
                {
                    VehicleHandle = targetVehicle,
                    SeatIndex = seat,
                    IssuedAtUtc = DateTime.UtcNow,
                    ExpiresAtUtc = DateTime.UtcNow.AddSeconds(10.0)
                };

            CompanionNativeBridge.TaskEnterVehicle(
                actor.PedHandle,
                targetVehicle,
                seat,
                2.0f);

            diagnostics.NotifyThrottled(
                "forced-regroup:enter:" + actor.Slot,
                "Slot " +
                actor.Slot +
                " entering target vehicle seat " +
                seat +
                ".",
                2000);

            return true;
        }

        /// <summary>
        /// Decides whether a companion in a vehicle must close on the target before getting out,
        /// and hands off to BeginOrWaitVehicleExit once it may leave. A null actor, context, state
        /// or diagnostics, or an empty reason, throws. A zero ped or vehicle handle returns true
        /// with nothing done.
        /// </summary>
        private bool TickApproachVehicleBeforeExit(
            CompanionActorSnapshot actor,
            CompanionOperationContext context,
            int targetPed,
            int vehicleHandle,
            CompanionRuntimeState state,
            CompanionDiagnostics diagnostics,
            string reason)
        {
            if (actor == null)
            {
                throw new ArgumentNullException("actor");
            }

            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (actor == null ||
                actor.PedHandle == 0 ||
                vehicleHandle == 0)
            {
                return true;
            }

            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            if (diagnostics == null)
            {
                throw new ArgumentNullException("diagnostics");
            }

            if (string.IsNullOrEmpty(reason))
            {
                throw new ArgumentException(
                    "'reason' cannot be null or empty.",
                    "reason");
            }

            // The vehicle is read live here; the vehicleHandle argument is only used when the ped
            // is no longer reported in a vehicle.
            var currentVehicle =
                CompanionNativeBridge.GetVehiclePedIsIn(actor.PedHandle);

            // Already out of a vehicle: hand off so the snapshot is reset and false comes back.
            if (currentVehicle == 0 ||
                !CompanionNativeBridge.IsPedInAnyVehicle(actor.PedHandle))
            {
                ClearVehicleApproachOrder(actor.Slot);

                return BeginOrWaitVehicleExit(
                    actor,
                    vehicleHandle,
                    state,
                    diagnostics,
                    reason);
            }

            // Only a ped whose seat is reported as -1, the driver seat in GTA's numbering, drives
            // or flies closer. Any other seat, or a target that is gone, exits wherever the
            // vehicle is.
            if (CompanionVehicleSeatUtility.FindSeatOfPed(
                    currentVehicle,
                    actor.PedHandle) != -1 ||
                targetPed == 0 ||
                !CompanionNativeBridge.DoesEntityExist(targetPed))
            {
                ClearVehicleApproachOrder(actor.Slot);

                return BeginOrWaitVehicleExit(
                    actor,
                    currentVehicle,
                    state,
                    diagnostics,
                    reason);
            }

            var targetPosition =
                CompanionNativeBridge.GetEntityPosition(targetPed);

            var vehiclePosition =
                CompanionNativeBridge.GetEntityPosition(currentVehicle);

            // A zero vector for either position is treated as no usable position, and the
            // companion exits where it is rather than navigating toward it.
            if (targetPosition == Vector3.Zero ||
                vehiclePosition == Vector3.Zero)
            {
                ClearVehicleApproachOrder(actor.Slot);

                return BeginOrWaitVehicleExit(
                    actor,
                    currentVehicle,
                    state,
                    diagnostics,
                    reason);
            }

            var platform =
                CompanionNativeBridge.InferVehiclePlatformKind(
                    currentVehicle);

            // Distance in the X/Y plane only; height is judged separately against ground Z.
            // Example: a vehicle at (10, 20, 5) and a target at (10, 40, 0) are 20 m apart, above
            // the 18 m limit for ground vehicles, so the car keeps approaching.
            var horizontalDistance =
                new Vector3(vehiclePosition.X - targetPosition.X, vehiclePosition.Y - targetPosition.Y, 0f).Length();

            var groundZ =
                ResolveGroundZForManualApproach(targetPosition);

            // Height of the vehicle above the ground under the target, not above the target
            // itself.
            var altitudeDelta =
                vehiclePosition.Z - groundZ;

            var safeExitDistance =
                ResolveSafeVehicleExitDistance(platform);

            var airborne =
                platform == VehicleCombatPlatformKind.Plane ||
                platform == VehicleCombatPlatformKind.Helicopter ||
                platform == VehicleCombatPlatformKind.VtolCandidate;

            // Aircraft higher above the target's ground than their safe exit altitude must come
            // closer first. Example: a helicopter at altitudeDelta 50 is above its 20 m exit
            // altitude, so it keeps approaching; landed within 34 m of the target, it exits.
            var requiresCloserApproach =
                airborne &&
                altitudeDelta > ResolveSafeAircraftExitAltitude(platform);

            // Either condition keeps the companion in the vehicle. For non-aircraft only the
            // horizontal distance counts, because requiresCloserApproach needs airborne first.
            if (horizontalDistance > safeExitDistance ||
                requiresCloserApproach)
            {
                IssueManualVehicleApproach(
                    actor,
                    currentVehicle,
                    targetPosition,
                    platform,
                    diagnostics,
                    reason,
                    horizontalDistance,
                    altitudeDelta);

                return true;
            }

            // Close enough: the approach order is dropped and the exit begins or continues.
            ClearVehicleApproachOrder(actor.Slot);

            return BeginOrWaitVehicleExit(
                actor,
                currentVehicle,
                state,
                diagnostics,
                reason);
        }

        /// <summary>
        /// Issues one drive or fly command toward the target's position, at most once per 900 ms
        /// per slot. The task used depends on platform kind: helicopter or VTOL candidate, plane,
        /// or road driving. A null actor or diagnostics, or an empty reason, throws; zero handles
        /// return silently.
        /// </summary>
        private void IssueManualVehicleApproach(
            CompanionActorSnapshot actor,
            int vehicle,
            Vector3 targetPosition,
            VehicleCombatPlatformKind platform,
            CompanionDiagnostics diagnostics,
            string reason,
            float distance,
            float altitudeDelta)
        {
            if (actor == null)
            {
                throw new ArgumentNullException("actor");
            }

            if (actor == null ||
                actor.PedHandle == 0 ||
                vehicle == 0)
            {
                return;
            }

            if (diagnostics == null)
            {
                throw new ArgumentNullException("diagnostics");
            }

            if (string.IsNullOrEmpty(reason))
            {
                throw new ArgumentException(
                    "'reason' cannot be null or empty.",
                    "reason");
            }

            var now = DateTime.UtcNow;

            VehicleApproachOrder previous;
            // Only the previous order's time is compared, so it throttles re-issue even if it was
            // for another vehicle.
            if (_vehicleApproachOrders.TryGetValue(actor.Slot, out previous) &&
                previous != null &&
                now < previous.NextCommandAtUtc)
            {
                return;
            }

            // No-flee, full driver ability and aggressiveness, and aircraft preparation are
            // reapplied with every command actually issued.
            CompanionNativeBridge.ApplyNoFleeForForcedRegroup(actor.PedHandle);

            CompanionNativeBridge.SetDriverAbility(actor.PedHandle, 1.0f);
            CompanionNativeBridge.SetDriverAggressiveness(actor.PedHandle, 1.0f);

            CompanionNativeBridge.PrepareAircraftForPilotTask(
                vehicle,
                platform);

            if (platform == VehicleCombatPlatformKind.Helicopter ||
                platform == VehicleCombatPlatformKind.VtolCandidate)
            {
                // The heli approach holds 90 m above the target's ground, above the 20 m exit
                // altitude, so a heli flown by this task stays in the approach branch until
                // HeliPilotModeCoordinator.TickRecallOrSetdown sets it down.
                var heliApproachZ =
                    ResolveGroundZForManualApproach(targetPosition) + 90.0f;

                CompanionNativeBridge.TaskHeliMissionAdvanced(
                    actor.PedHandle,
                    vehicle,
                    0,
                    0,
                    targetPosition.X,
                    targetPosition.Y,
                    heliApproachZ,
                    4,
                    55.0f,
                    4.0f,
                    -1.0f,
                    90,
                    140,
                    0);
            }
            else if (platform == VehicleCombatPlatformKind.Plane)
            {
                // The plane goal height is the target's own Z plus 80 m, taken from the target
                // position directly rather than from probed ground.
                CompanionNativeBridge.TaskPlaneMission(
                    actor.PedHandle,
                    vehicle,
                    0,
                    0,
                    targetPosition.X,
                    targetPosition.Y,
                    targetPosition.Z + 80.0f,
                    4,
                    85.0f,
                    90.0f);
            }
            else
            {
                // Any platform kind other than helicopter, VTOL candidate or plane uses the
                // road-driving task with the shortest-path style.
                CompanionNativeBridge.TaskVehicleDriveToCoord(
                    actor.PedHandle,
                    vehicle,
                    targetPosition,
                    20.0f,
                    CompanionDrivingStyles.ShortestPath,
                    12.0f);
            }

            // Sets the next allowed command 900 ms ahead. The order is dropped whenever an exit is
            // chosen or an entry or exit order is cleared.
            _vehicleApproachOrders[actor.Slot] =
                new VehicleApproachOrder
                {
                    VehicleHandle = vehicle,
                    IssuedAtUtc = now,
                    NextCommandAtUtc = now.AddMilliseconds(900.0),
                    TargetPosition = targetPosition
                };

            diagnostics.NotifyThrottled(
                "forced-regroup:vehicle-approach:" + actor.Slot,
                "Slot " +
                actor.Slot +
                " driving/flying closer before safe exit | distance=" +
                distance.ToString("0.0") +
                "m, zDelta=" +
                altitudeDelta.ToString("0.0") +
                "m.",
                2000);
        }

        /// <summary>
        /// Horizontal distance within which the companion may get out: 34 m for helicopters and
        /// VTOL candidates, 95 m for planes, 18 m for every other kind.
        /// </summary>
        private static float ResolveSafeVehicleExitDistance(
            VehicleCombatPlatformKind platform)
        {
            if (platform == VehicleCombatPlatformKind.Helicopter ||
                platform == VehicleCombatPlatformKind.VtolCandidate)
            {
                return 34.0f;
            }

            if (platform == VehicleCombatPlatformKind.Plane)
            {
                return 95.0f;
            }

            return 18.0f;
        }

        /// <summary>
        /// Highest altitude above target ground at which an aircraft may exit: 85 m for planes and
        /// 20 m for the other airborne kinds. Non-aircraft also map to 20 but never reach this
        /// call.
        /// </summary>
        private static float ResolveSafeAircraftExitAltitude(
            VehicleCombatPlatformKind platform)
        {
            if (platform == VehicleCombatPlatformKind.Plane)
            {
                return 85.0f;
            }

            return 20.0f;
        }

        /// <summary>
        /// Queries ground height at the target's X/Y starting 200 m above the target. If the query
        /// fails, the target's own Z is used, so altitude is then measured from the target itself.
        /// </summary>
        private static float ResolveGroundZForManualApproach(
            Vector3 targetPosition)
        {
            float groundZ;

            if (CompanionNativeBridge.TryGetGroundZFor3DCoord(
                    targetPosition.X,
                    targetPosition.Y,
                    targetPosition.Z + 200.0f,
                    out groundZ))
            {
                return groundZ;
            }

            return targetPosition.Z;
        }

        /// <summary>
        /// Starts or waits on the exit from whatever vehicle the ped is in now. Returns false only
        /// once the ped is out, after clearing the exit order and setting the snapshot's vehicle to
        /// 0 and its seat to -2. Returns true while an exit is pending or has just been issued. A
        /// null actor, state or diagnostics, or an empty reason, throws; zero handles return true.
        /// </summary>
        private bool BeginOrWaitVehicleExit(
            CompanionActorSnapshot actor,
            int vehicleHandle,
            CompanionRuntimeState state,
            CompanionDiagnostics diagnostics,
            string reason)
        {
            if (actor == null)
            {
                throw new ArgumentNullException("actor");
            }

            if (actor == null ||
                actor.PedHandle == 0 ||
                vehicleHandle == 0)
            {
                return true;
            }

            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            if (diagnostics == null)
            {
                throw new ArgumentNullException("diagnostics");
            }

            if (string.IsNullOrEmpty(reason))
            {
                throw new ArgumentException(
                    "'reason' cannot be null or empty.",
                    "reason");
            }

            var currentVehicle =
                CompanionNativeBridge.GetVehiclePedIsIn(actor.PedHandle);

            if (currentVehicle == 0 ||
                !CompanionNativeBridge.IsPedInAnyVehicle(actor.PedHandle))
            {
                ClearVehicleExitOrder(actor.Slot);
                actor.VehicleHandle = 0;
                actor.SeatIndex = -2;

                CompanionNativeBridge.ApplyNoFleeForForcedRegroup(actor.PedHandle);
                return false;
            }

            VehicleExitOrder order;

            // An unexpired order for the same vehicle means nothing is re-tasked. After 8 seconds
            // the order is cleared, and the full exit sequence is issued again on this same tick.
            if (_vehicleExitOrders.TryGetValue(actor.Slot, out order) &&
                order != null &&
                order.VehicleHandle == currentVehicle)
            {
                if (DateTime.UtcNow < order.ExpiresAtUtc)
                {
                    diagnostics.NotifyThrottled(
                        "forced-regroup:leave-wait:" + actor.Slot,
                        "Slot " +
                        actor.Slot +
                        " waiting to leave vehicle for " +
                        (reason ?? "regroup") +
                        ".",
                        2000);

                    return true;
                }

                ClearVehicleExitOrder(actor.Slot);

                diagnostics.NotifyThrottled(
                    "forced-regroup:leave-retry:" + actor.Slot,
                    "Slot " +
                    actor.Slot +
                    " retrying vehicle exit.",
                    2000);
            }

            // Entry and approach orders are dropped so boarding or driving commands from this
            // class do not overlap the exit.
            ClearVehicleEntryOrder(actor.Slot);

            // These flags let the ped be pulled out of the vehicle and stop it keeping its current
            // task. ClearPedTasks then drops that task before the leave tasks are given.
            CompanionNativeBridge.SetPedCanBeDraggedOut(actor.PedHandle, true);
            CompanionNativeBridge.SetPedStayInVehicleWhenJacked(
                actor.PedHandle,
                false);
            CompanionNativeBridge.SetPedKeepTask(actor.PedHandle, false);
            CompanionNativeBridge.ClearPedTasks(actor.PedHandle);
            CompanionNativeBridge.ApplyNoFleeForForcedRegroup(actor.PedHandle);

            // A leave-this-vehicle task and a leave-any-vehicle task are issued back to back, with
            // no-flee applied before and after.
            CompanionNativeBridge.TaskLeaveVehicle(
                actor.PedHandle,
                currentVehicle);

            CompanionNativeBridge.TaskLeaveAnyVehicle(actor.PedHandle);
            CompanionNativeBridge.ApplyNoFleeForForcedRegroup(actor.PedHandle);

            // The stored expiry, 8 seconds after issue, drives the wait and retry check above.
            _vehicleExitOrders[actor.Slot] =
                new VehicleExitOrder
                {
                    VehicleHandle = currentVehicle,
                    IssuedAtUtc = DateTime.UtcNow,
                    ExpiresAtUtc = DateTime.UtcNow.AddSeconds(8.0)
                };

            diagnostics.NotifyThrottled(
                "forced-regroup:leave:" + actor.Slot,
                "Slot " +
                actor.Slot +
                " leaving vehicle for " +
                (reason ?? "regroup") +
                ".",
                2000);

            return true;
        }

        /// <summary>
        /// Removes the exit order and, in every case, the approach order too.
        /// </summary>
        private void ClearVehicleExitOrder(int actorSlot)
        {
            if (_vehicleExitOrders.ContainsKey(actorSlot))
            {
                _vehicleExitOrders.Remove(actorSlot);
            }

            ClearVehicleApproachOrder(actorSlot);
        }

        /// <summary>
        /// Removes the entry order and, in every case, the approach order too.
        /// </summary>
        private void ClearVehicleEntryOrder(int actorSlot)
        {
            if (_vehicleEntryOrders.ContainsKey(actorSlot))
            {
                _vehicleEntryOrders.Remove(actorSlot);
            }

            ClearVehicleApproachOrder(actorSlot);
        }

        private void ClearVehicleApproachOrder(int actorSlot)
        {
            if (_vehicleApproachOrders.ContainsKey(actorSlot))
            {
                _vehicleApproachOrders.Remove(actorSlot);
            }
        }

        /// <summary>
        /// Slot 0 is shown as "origin"; any other slot as "slot N".
        /// </summary>
        private static string FormatTarget(int targetSlot)
        {
            return targetSlot == 0
                ? "origin"
                : "slot " + targetSlot;
        }

        /// <summary>
        /// Prefers the ped registered for targetSlot, falling back to the player ped when the slot
        /// has no ped or resolves to the actor itself. If neither fits, the raw lookup is returned,
        /// which may be 0 or the actor's own ped. Tick treats 0 as a missing target and the actor's
        /// own ped as already regrouped.
        /// </summary>
        private int ResolveTargetPed(
            CompanionActorSnapshot actor,
            CompanionOperationContext context,
            int targetSlot)
        {
            var resolved =
                context.GetIdentityPedHandle(targetSlot);

            if (resolved != 0 && resolved != actor.PedHandle)
            {
                return resolved;
            }

            if (context.PlayerPedHandle != 0 &&
                context.PlayerPedHandle != actor.PedHandle)
            {
                return context.PlayerPedHandle;
            }

            return resolved;
        }

        /// <summary>
        /// Runs issue when forced, when the slot has no recorded target or a different one, or when
        /// the slot's next-task time has passed; otherwise it returns without calling issue. The
        /// next time is set 1200 ms ahead when forced and 900 ms otherwise. Example: the same
        /// target 0.5 s after an issue is skipped, and at 0.9 s it runs again.
        /// </summary>
        private void IssueTaskIfDue(
            int actorSlot,
            int targetPed,
            bool force,
            Action issue)
        {
            if (issue == null)
            {
                return;
            }

            var targetChanged =
                !_lastResolvedTargetByActor.TryGetValue(actorSlot, out var lastTarget) ||
                lastTarget != targetPed;

            var now = DateTime.UtcNow;

            if (!force &&
                !targetChanged &&
                _nextTaskAtUtc.TryGetValue(actorSlot, out var nextTaskAt) &&
                now < nextTaskAt)
            {
                return;
            }

            // The target and next-task time are recorded before issue runs, so an exception thrown
            // by issue still leaves the throttle set.
            _lastResolvedTargetByActor[actorSlot] = targetPed;
            _nextTaskAtUtc[actorSlot] =
                now.AddMilliseconds(force ? 1200.0 : 900.0);

            issue();
        }

        /// <summary>
        /// One pending seat-entry: the vehicle and seat chosen and when the wait for it ends.
        /// </summary>
        private sealed class VehicleEntryOrder
        {
            public int VehicleHandle { get; set; }
            public int SeatIndex { get; set; }
            public DateTime IssuedAtUtc { get; set; }
            public DateTime ExpiresAtUtc { get; set; }
        }

        /// <summary>
        /// One pending exit; a tick compares its vehicle with the one the ped is in now, and its
        /// expiry with the current time.
        /// </summary>
        private sealed class VehicleExitOrder
        {
            public int VehicleHandle { get; set; }
            public DateTime IssuedAtUtc { get; set; }
            public DateTime ExpiresAtUtc { get; set; }
        }

        /// <summary>
        /// One issued approach command; NextCommandAtUtc gates the next drive or fly command for
        /// the slot.
        /// </summary>
        private sealed class VehicleApproachOrder
        {
            public int VehicleHandle { get; set; }
            public DateTime IssuedAtUtc { get; set; }
            public DateTime NextCommandAtUtc { get; set; }
            public Vector3 TargetPosition { get; set; }
        }
    }
}
