/*
 * Wraps the game's native calls, issued through UnifiedNative with members of the Unified64 enum,
 * in static helpers that take raw integer entity handles. Callers elsewhere use them to set up
 * companion peds, task them on foot, in vehicles and in aircraft, and post feed or subtitle text.
 * Helpers that take handles check their key handles for zero and skip the call. Failures are
 * caught inside the methods, so a query then returns a neutral value such as 0, false, -1,
 * Vector3.Zero or float.MaxValue, which callers cannot tell apart from a real result. Composite
 * methods such as the seat lock, post-switch recovery and aircraft preparation just run fixed
 * sequences of the single-native setters, and a few natives are looked up by name at runtime.
 */
using System;
using System.Globalization;
using PrivaZa;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace WorkingCompanionOperations
{
    public static class CompanionNativeBridge
    {
        /// <summary>
        /// Returns the native hash of the string, with null hashed as the empty string. If the
        /// native call throws, the string's .NET GetHashCode is returned instead; that is a
        /// different hash function, so a value from that path need not equal the native hash of the
        /// same name.
        /// </summary>
        public static int GetHashKey(string value)
        {
            try
            {
                return UnifiedNative.Call<int>(Unified64.GET_HASH_KEY, value ?? string.Empty);
            }
            catch
            {
                return (value ?? string.Empty).GetHashCode();
            }
        }

        public static void AddRelationshipGroup(string name)
        {
            try
            {
                // The native writes into this OutputArgument, but the value is never read, so the
                // method reports nothing back to the caller.
                OutputArgument outputArgument = new OutputArgument();
                UnifiedNative.Call(Unified64.ADD_RELATIONSHIP_GROUP, name ?? string.Empty, outputArgument);
            }
            catch
            {
            }
        }

        /// <summary>
        /// All three values are passed straight through with no zero checks, unlike the ped setters
        /// below, so a group hash of 0 still reaches the native.
        /// </summary>
        public static void SetRelationshipBetweenGroups(int relation, int group1, int group2)
        {
            try
            {
                UnifiedNative.Call(Unified64.SET_RELATIONSHIP_BETWEEN_GROUPS, relation, group1, group2);
            }
            catch
            {
            }
        }

        public static void SetPedRelationshipGroupHash(int ped, int group)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_RELATIONSHIP_GROUP_HASH, ped, group);
                }
            }
            catch
            {
            }
        }

        public static void SetPedCanBeDraggedOut(int ped, bool value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_CAN_BE_DRAGGED_OUT, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetPedStayInVehicleWhenJacked(int ped, bool value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_STAY_IN_VEHICLE_WHEN_JACKED, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetBlockingOfNonTemporaryEvents(int ped, bool value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetPedConfigFlag(int ped, int flagId, bool value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_CONFIG_FLAG, ped, flagId, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the vehicle handle is checked; a zero ped is still forwarded along with the
        /// caller's index.
        /// </summary>
        public static void SetVehicleExclusiveDriver(int vehicle, int ped, int index)
        {
            try
            {
                if (vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.SET_VEHICLE_EXCLUSIVE_DRIVER, vehicle, ped, index);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs five setters in a fixed order. Each setter checks the handle again and swallows its
        /// own failure, so the early return only saves no-op calls, and a later step still runs
        /// when an earlier native throws. The config flag id is passed as given.
        /// </summary>
        public static void ApplyHardSeatLock(int ped)
        {
            if (ped == 0)
            {
                return;
            }

            SetPedCanBeDraggedOut(ped, false);
            SetPedStayInVehicleWhenJacked(ped, true);
            SetBlockingOfNonTemporaryEvents(ped, true);
            SetPedKeepTask(ped, true);
            SetPedConfigFlag(ped, 184, true);
        }

        public static void SetPedFleeAttributes(int ped, int attributes, bool enable)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_FLEE_ATTRIBUTES, ped, attributes, enable);
                }
            }
            catch
            {
            }
        }

        public static void SetPedCombatAttributes(int ped, int attributeIndex, bool enabled)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_COMBAT_ATTRIBUTES, ped, attributeIndex, enabled);
                }
            }
            catch
            {
            }
        }

        public static void SetPedCanCowerInCover(int ped, bool value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_CAN_COWER_IN_COVER, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetPedAlertness(int ped, int value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_ALERTNESS, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetPedCombatAbility(int ped, int value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_COMBAT_ABILITY, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetPedCombatMovement(int ped, int value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_COMBAT_MOVEMENT, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetPedCombatRange(int ped, int value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_COMBAT_RANGE, ped, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false for a zero handle or a failed call, the same as for a ped that is not
        /// fleeing.
        /// </summary>
        public static bool IsPedFleeing(int ped)
        {
            try
            {
                return ped != 0 && UnifiedNative.Call<bool>(Unified64.IS_PED_FLEEING, ped);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Has exactly the same effect as ApplyPostSwitchCombatRecovery, so any change to that
        /// method changes this one too.
        /// </summary>
        public static void ApplyNoFleeForForcedRegroup(int ped)
        {
            ApplyPostSwitchCombatRecovery(ped);
        }

        /// <summary>
        /// Applies a fixed profile: events blocking first, then the flee attributes call with 0 and
        /// false, cover cowering off, then alertness, ability, movement and range values, three
        /// combat attribute ids, and keep-task last. Every value is a constant passed as given.
        /// Each setter is guarded on its own, so a throw in one does not stop the rest.
        /// </summary>
        public static void ApplyPostSwitchCombatRecovery(int ped)
        {
            if (ped == 0)
            {
                return;
            }

            SetBlockingOfNonTemporaryEvents(ped, true);
            SetPedFleeAttributes(ped, 0, false);
            SetPedCanCowerInCover(ped, false);
            SetPedAlertness(ped, 3);
            SetPedCombatAbility(ped, 2);
            SetPedCombatMovement(ped, 2);
            SetPedCombatRange(ped, 2);
            SetPedCombatAttributes(ped, 5, true);
            SetPedCombatAttributes(ped, 17, true);
            SetPedCombatAttributes(ped, 46, true);
            SetPedKeepTask(ped, true);
        }

        public static void SetPedKeepTask(int ped, bool value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_KEEP_TASK, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetPedShootRate(int ped, int rate)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_SHOOT_RATE, ped, rate);
                }
            }
            catch
            {
            }
        }

        public static void SetPedFiringPattern(int ped, int patternHash)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_FIRING_PATTERN, ped, patternHash);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both handles must be non-zero. The last two arguments are fixed constants, so callers
        /// cannot change them through this wrapper.
        /// </summary>
        public static void TaskCombatPed(int ped, int targetPed)
        {
            try
            {
                if (ped != 0 && targetPed != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_COMBAT_PED, ped, targetPed, 0, 16);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A zero handle short-circuits to false. Entity.FromHandle is called twice, once for the
        /// null check and once for Exists, and any exception from either call also yields false.
        /// </summary>
        public static bool DoesEntityExist(int entity)
        {
            try
            {
                return entity != 0 && Entity.FromHandle(entity) != null && Entity.FromHandle(entity).Exists();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns Vector3.Zero for a zero, missing or failing handle, which looks the same as an
        /// entity really standing at the origin. Check DoesEntityExist first when that difference
        /// matters, as DistanceBetweenEntities does.
        /// </summary>
        public static Vector3 GetEntityPosition(int entity)
        {
            try
            {
                Entity existing = entity == 0 ? null : Entity.FromHandle(entity);
                return existing != null && existing.Exists() ? existing.Position : Vector3.Zero;
            }
            catch
            {
                return Vector3.Zero;
            }
        }

        /// <summary>
        /// Returns 0 for a zero handle or a failed call, the same value an entity resting on the
        /// ground would give.
        /// </summary>
        public static float GetEntityHeightAboveGround(int entity)
        {
            try
            {
                return entity == 0
                    ? 0f
                    : UnifiedNative.Call<float>(Unified64.GET_ENTITY_HEIGHT_ABOVE_GROUND, entity);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// groundZ is set to 0 on every false path: up front, when the native reports no result,
        /// and in the catch. The OutputArgument is read with GetResult only after the native has
        /// returned true. The two trailing flags are fixed at false.
        /// </summary>
        public static bool TryGetGroundZFor3DCoord(float x, float y, float probeZ, out float groundZ)
        {
            groundZ = 0f;
            try
            {
                OutputArgument zOut = new OutputArgument();
                if (!UnifiedNative.Call<bool>(Unified64.GET_GROUND_Z_FOR_3D_COORD, x, y, probeZ, zOut, false, false))
                {
                    return false;
                }

                groundZ = zOut.GetResult<float>();
                return true;
            }
            catch
            {
                groundZ = 0f;
                return false;
            }
        }

        /// <summary>
        /// Returns float.MaxValue when either entity is missing, so any "within range" comparison a
        /// caller makes fails. Example: entities at (0,0,0) and (3,4,0) give a difference vector of
        /// length 5.
        /// </summary>
        public static float DistanceBetweenEntities(int left, int right)
        {
            if (!DoesEntityExist(left) || !DoesEntityExist(right))
            {
                return float.MaxValue;
            }

            return (GetEntityPosition(left) - GetEntityPosition(right)).Length();
        }

        public static bool IsPedInAnyVehicle(int ped)
        {
            try
            {
                return ped != 0 && UnifiedNative.Call<bool>(Unified64.IS_PED_IN_ANY_VEHICLE, ped, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0, the same value as the zero-handle checks elsewhere, for a zero ped or a
        /// failed call, so it can be passed on to the vehicle helpers, which will then skip their
        /// calls.
        /// </summary>
        public static int GetVehiclePedIsIn(int ped)
        {
            try
            {
                return ped == 0 ? 0 : UnifiedNative.Call<int>(Unified64.GET_VEHICLE_PED_IS_IN, ped, false);
            }
            catch
            {
                return 0;
            }
        }

        public static void ClearPedTasks(int ped)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.CLEAR_PED_TASKS, ped);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Differs from TaskLeaveVehicleNormally only in the last flag, 16 here and 0 there. Both
        /// methods require non-zero ped and vehicle handles.
        /// </summary>
        public static void TaskLeaveVehicle(int ped, int vehicle)
        {
            try
            {
                if (ped != 0 && vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_LEAVE_VEHICLE, ped, vehicle, 16);
                }
            }
            catch
            {
            }
        }

        public static void TaskLeaveVehicleNormally(int ped, int vehicle)
        {
            try
            {
                if (ped != 0 && vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_LEAVE_VEHICLE, ped, vehicle, 0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the seat and speed come from the caller. The timeout slot is -1, and the two
        /// trailing arguments are fixed constants.
        /// </summary>
        public static void TaskEnterVehicle(int ped, int vehicle, int seat, float speed)
        {
            try
            {
                if (ped != 0 && vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_ENTER_VEHICLE, ped, vehicle, -1, seat, speed, 1, 0);
                }
            }
            catch
            {
            }
        }

        public static void SetPedIntoVehicle(int ped, int vehicle, int seat)
        {
            try
            {
                if (ped != 0 && vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_INTO_VEHICLE, ped, vehicle, seat);
                }
            }
            catch
            {
            }
        }

        public static bool IsPedInVehicle(int ped, int vehicle)
        {
            try
            {
                return ped != 0 && vehicle != 0 && UnifiedNative.Call<bool>(Unified64.IS_PED_IN_VEHICLE, ped, vehicle, false);
            }
            catch
            {
                return false;
            }
        }

        public static void TaskVehicleDriveWander(int ped, int vehicle, float speed, int drivingStyle)
        {
            try
            {
                if (ped != 0 && vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_VEHICLE_DRIVE_WANDER, ped, vehicle, speed, drivingStyle);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Issues the long-range drive native first. If that throws, the catch block retries with
        /// TASK_VEHICLE_DRIVE_TO_COORD, whose argument list also takes the vehicle's model hash and
        /// a few fixed extra values.
        /// </summary>
        public static void TaskVehicleDriveToCoord(int ped, int vehicle, Vector3 target, float speed, int drivingStyle, float stopRange)
        {
            try
            {
                if (ped != 0 && vehicle != 0)
                {
                    UnifiedNative.Call(
                        Unified64.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE,
                        ped,
                        vehicle,
                        target.X,
                        target.Y,
                        target.Z,
                        speed,
                        drivingStyle,
                        stopRange);
                }
            }
            catch
            {
                // This block is reached only when the long-range call threw. It repeats the handle
                // check because the exception could come from anywhere in the first try.
                try
                {
                    if (ped != 0 && vehicle != 0)
                    {
                        // GetEntityModelHash returns 0 if it fails, and the fallback still runs
                        // with that 0. Any exception here is swallowed, so the method never
                        // reports which path ran.
                        UnifiedNative.Call(
                            Unified64.TASK_VEHICLE_DRIVE_TO_COORD,
                            ped,
                            vehicle,
                            target.X,
                            target.Y,
                            target.Z,
                            speed,
                            0,
                            GetEntityModelHash(vehicle),
                            drivingStyle,
                            stopRange,
                            0f);
                    }
                }
                catch
                {
                }
            }
        }

        public static void SetDriverAbility(int ped, float value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_DRIVER_ABILITY, ped, value);
                }
            }
            catch
            {
            }
        }

        public static void SetDriverAggressiveness(int ped, float value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_DRIVER_AGGRESSIVENESS, ped, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The caller chooses the stop distance and speed. The timeout (-1), the 2f value and the
        /// trailing 0 are fixed.
        /// </summary>
        public static void TaskGoToEntity(int ped, int target, float stopDistance, float speed)
        {
            try
            {
                if (ped != 0 && target != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_GOTO_ENTITY, ped, target, -1, stopDistance, speed, 2f, 0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forwards all arguments to the offset-follow native in their declared order. Both handles
        /// must be non-zero, and timeout, stopping range and persistence come straight from the
        /// caller.
        /// </summary>
        public static void TaskFollowToOffsetOfEntity(
            int ped,
            int target,
            float offsetX,
            float offsetY,
            float offsetZ,
            float speed,
            int timeout,
            float stoppingRange,
            bool persistFollowing)
        {
            try
            {
                if (ped != 0 && target != 0)
                {
                    UnifiedNative.Call(
                        Unified64.TASK_GO_TO_ENTITY_OFFSET,
                        ped,
                        target,
                        offsetX,
                        offsetY,
                        offsetZ,
                        speed,
                        timeout,
                        stoppingRange,
                        persistFollowing);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The 20f value is fixed, so callers cannot change it through this wrapper.
        /// </summary>
        public static void TaskVehicleShootAtPed(int ped, int targetPed)
        {
            try
            {
                if (ped != 0 && targetPed != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_VEHICLE_SHOOT_AT_PED, ped, targetPed, 20f);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The target's position is read at call time through GetEntityPosition. If the target is
        /// missing, Vector3.Zero coordinates are sent along with its handle.
        /// </summary>
        public static void SetVehicleShootAtTarget(int pilotPed, int targetPed)
        {
            try
            {
                if (pilotPed == 0 || targetPed == 0)
                {
                    return;
                }

                Vector3 targetPosition = GetEntityPosition(targetPed);
                UnifiedNative.Call(
                    Unified64.SET_VEHICLE_SHOOT_AT_TARGET,
                    pilotPed,
                    targetPed,
                    targetPosition.X,
                    targetPosition.Y,
                    targetPosition.Z);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Issues the same native with the same argument build as SetVehicleShootAtTarget, but the
        /// target can be any entity handle rather than a ped.
        /// </summary>
        public static void SetVehicleShootAtEntity(int pilotPed, int targetEntity)
        {
            try
            {
                if (pilotPed == 0 || targetEntity == 0)
                {
                    return;
                }

                Vector3 targetPosition = GetEntityPosition(targetEntity);
                UnifiedNative.Call(
                    Unified64.SET_VEHICLE_SHOOT_AT_TARGET,
                    pilotPed,
                    targetEntity,
                    targetPosition.X,
                    targetPosition.Y,
                    targetPosition.Z);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forwards to TaskHeliMissionAdvanced with heading -1f, minHeight 25, maxHeight 30 and
        /// behavior flags 0.
        /// </summary>
        public static void TaskHeliMission(
            int ped,
            int vehicle,
            int targetVehicle,
            int targetPed,
            float x,
            float y,
            float z,
            int missionType,
            float speed,
            float radius)
        {
            TaskHeliMissionAdvanced(ped, vehicle, targetVehicle, targetPed, x, y, z, missionType, speed, radius, -1f, 25, 30, 0);
        }

        // Native order: ped, heli, targetVehicle, targetPed, x, y, z, missionType, cruiseSpeed, aggroRadius,
        // heading, originalMaxHeight, originalMinHeight, currentMaxHeight, behaviorFlags.
        public static void TaskHeliMissionAdvanced(
            int ped,
            int vehicle,
            int targetVehicle,
            int targetPed,
            float x,
            float y,
            float z,
            int missionType,
            float speed,
            float radius,
            float heading,
            int minHeight,
            int maxHeight,
            int behaviorFlags)
        {
            try
            {
                if (ped == 0 || vehicle == 0)
                {
                    return;
                }

                // Following the native order noted above the method, maxHeight fills both the
                // original and current max-height slots and minHeight fills the original
                // min-height slot. With the defaults from TaskHeliMission, those three slots get
                // 30, 25 and 30.
                UnifiedNative.Call(
                    Unified64.TASK_HELI_MISSION,
                    ped,
                    vehicle,
                    targetVehicle,
                    targetPed,
                    x,
                    y,
                    z,
                    missionType,
                    speed,
                    radius,
                    heading,
                    maxHeight,
                    minHeight,
                    maxHeight,
                    behaviorFlags);
                // The log line is written only after the native returns without throwing. Speed
                // and radius are formatted with the invariant culture, so decimals always use a
                // period.
                CompanionDiagnostics.Warn(
                    "heli-mission",
                    "TASK_HELI_MISSION issued mission=" + missionType.ToString()
                    + ", speed=" + speed.ToString(CultureInfo.InvariantCulture)
                    + ", radius=" + radius.ToString(CultureInfo.InvariantCulture)
                    + ", minHeight=" + minHeight.ToString()
                    + ", maxHeight=" + maxHeight.ToString()
                    + ".");
            }
            catch (Exception ex)
            {
                // A failure is logged with the exception message and not rethrown, so the caller
                // cannot see that the mission was not issued.
                CompanionDiagnostics.Error("heli-mission", "TASK_HELI_MISSION failed: " + ex.Message);
            }
        }

        /// <summary>
        /// All three handles must be non-zero. The two 0 values are fixed, while speed, radius and
        /// altitude come from the caller.
        /// </summary>
        public static void TaskVehicleHeliProtect(int ped, int vehicle, int entityToProtect, float speed, float radius, int altitude)
        {
            try
            {
                if (ped != 0 && vehicle != 0 && entityToProtect != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_VEHICLE_HELI_PROTECT, ped, vehicle, entityToProtect, speed, 0, radius, altitude, 0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds its call like the heli mission but has no height parameters. After radius it
        /// passes -1f, then the target z a second time, then true; the log line reports that z as
        /// altitude.
        /// </summary>
        public static void TaskPlaneMission(
            int ped,
            int vehicle,
            int targetVehicle,
            int targetPed,
            float x,
            float y,
            float z,
            int missionType,
            float speed,
            float radius)
        {
            try
            {
                if (ped == 0 || vehicle == 0)
                {
                    return;
                }

                UnifiedNative.Call(
                    Unified64.TASK_PLANE_MISSION,
                    ped,
                    vehicle,
                    targetVehicle,
                    targetPed,
                    x,
                    y,
                    z,
                    missionType,
                    speed,
                    radius,
                    -1f,
                    z,
                    true);
                CompanionDiagnostics.Warn(
                    "plane-mission",
                    "TASK_PLANE_MISSION issued mission=" + missionType.ToString()
                    + ", speed=" + speed.ToString(CultureInfo.InvariantCulture)
                    + ", radius=" + radius.ToString(CultureInfo.InvariantCulture)
                    + ", altitude=" + z.ToString(CultureInfo.InvariantCulture)
                    + ".");
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Error("plane-mission", "TASK_PLANE_MISSION failed: " + ex.Message);
            }
        }

        public static void EnableAircraftObstacleAvoidance(int vehicle, bool enabled)
        {
            try
            {
                if (vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PLANE_AVOID_OBSTACLE_ROUTE, vehicle, enabled);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 0 for a zero handle or a failed call, the same value as a vehicle with no bombs.
        /// </summary>
        public static int GetVehicleBombCount(int vehicle)
        {
            try
            {
                return vehicle == 0 ? 0 : UnifiedNative.Call<int>(Unified64.GET_VEHICLE_NUM_OF_BOMBS, vehicle);
            }
            catch
            {
                return 0;
            }
        }

        public static void OpenBombBayDoors(int vehicle)
        {
            try
            {
                if (vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.OPEN_BOMB_BAY_DOORS, vehicle);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The three feed commands must run in this order: begin with the "STRING" format, add the
        /// message as one text component, then post it as a ticker. If a middle call throws, the
        /// rest are skipped and nothing is reported.
        /// </summary>
        public static void NotifyRaw(string message)
        {
            try
            {
                UnifiedNative.Call(Unified64.BEGIN_TEXT_COMMAND_THEFEED_POST, "STRING");
                UnifiedNative.Call(Unified64.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message ?? string.Empty);
                UnifiedNative.Call(Unified64.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The duration is clamped to at least 1 ms, so 0 or -500 becomes 1. The early return means
        /// the native path runs only when Screen.ShowSubtitle throws.
        /// </summary>
        public static void ShowSubtitleRaw(string message, int durationMilliseconds)
        {
            try
            {
                Screen.ShowSubtitle(message ?? string.Empty, Math.Max(1, durationMilliseconds), true);
                return;
            }
            catch
            {
                // Fall back to the native subtitle command if the wrapper is unavailable.
            }

            try
            {
                Unified64 beginPrintCommand;
                // The begin and end print commands are resolved by name with a case-sensitive
                // Enum.TryParse. If either name is not a member of Unified64, the method returns
                // quietly without showing anything.
                if (!Enum.TryParse("BEGIN_TEXT_COMMAND_PRINT", false, out beginPrintCommand))
                {
                    return;
                }

                Unified64 endPrintCommand;
                if (!Enum.TryParse("END_TEXT_COMMAND_PRINT", false, out endPrintCommand))
                {
                    return;
                }

                UnifiedNative.Call(beginPrintCommand, "STRING");
                UnifiedNative.Call(Unified64.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message ?? string.Empty);
                UnifiedNative.Call(endPrintCommand, Math.Max(1, durationMilliseconds), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries up to three ways to post: the message-text feed entry, then the crew-tag variant
        /// if the first path throws, and finally a plain NotifyRaw ticker. A null sender becomes
        /// "WCO" and a null subject becomes empty.
        /// </summary>
        public static void NotifyChatStyle(string sender, string subject, string message)
        {
            try
            {
                Unified64 postCommand;
                if (!Enum.TryParse("END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT", false, out postCommand))
                {
                    // Reached when Unified64 has no member by that name. The fallback text is
                    // "sender: message", for example "WCO: hello" when the sender is null.
                    NotifyRaw((sender ?? "WCO") + ": " + (message ?? string.Empty));
                    return;
                }

                UnifiedNative.Call(Unified64.BEGIN_TEXT_COMMAND_THEFEED_POST, "STRING");
                UnifiedNative.Call(Unified64.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message ?? string.Empty);
                // Both texture slots use "CHAR_DEFAULT". The false and 1 values are fixed
                // constants passed as given.
                UnifiedNative.Call(postCommand, "CHAR_DEFAULT", "CHAR_DEFAULT", false, 1, sender ?? "WCO", subject ?? string.Empty);
                // The message-text command only sets up the entry; the ticker post shows it.
                UnifiedNative.Call(Unified64.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
                return;
            }
            catch
            {
            }

            // Reached only when the first block threw. The feed text is begun and added again
            // here, because the earlier sequence may have stopped partway.
            try
            {
                Unified64 advancedPostCommand;
                if (!Enum.TryParse("END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT_WITH_CREW_TAG", false, out advancedPostCommand))
                {
                    NotifyRaw((sender ?? "WCO") + ": " + (message ?? string.Empty));
                    return;
                }

                UnifiedNative.Call(Unified64.BEGIN_TEXT_COMMAND_THEFEED_POST, "STRING");
                UnifiedNative.Call(Unified64.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message ?? string.Empty);
                // This takes the same arguments as the first attempt plus 1f and an empty string
                // for the extra crew-tag parameters.
                UnifiedNative.Call(
                    advancedPostCommand,
                    "CHAR_DEFAULT",
                    "CHAR_DEFAULT",
                    false,
                    1,
                    sender ?? "WCO",
                    subject ?? string.Empty,
                    1f,
                    string.Empty);
                UnifiedNative.Call(Unified64.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
            }
            catch
            {
                // The last fallback. NotifyRaw swallows its own failures, so nothing escapes this
                // method.
                NotifyRaw((sender ?? "WCO") + ": " + (message ?? string.Empty));
            }
        }

        /// <summary>
        /// Each chat-related native is issued by name through TryCallUnified, which skips names
        /// missing from Unified64 and ignores any result. The feed post that follows is made
        /// whether or not those calls succeed.
        /// </summary>
        public static void NotifyMpTextChatExperimental(string sender, string message)
        {
            try
            {
                TryCallUnified("MP_TEXT_CHAT_DISABLE", false);
                TryCallUnified("SET_TEXT_INPUT_BOX_ENABLED", true);
                TryCallUnified("SET_ALLOW_COMMA_ON_TEXT_INPUT", true);
                TryCallUnified("MP_TEXT_CHAT_IS_TEAM_JOB", false);
                TryCallUnified("OVERRIDE_MP_TEXT_CHAT_COLOR", 0, 1);
                TryCallUnified("IS_MP_TEXT_CHAT_TYPING");
            }
            catch
            {
            }

            // This line sits outside the try block and is always reached. The subject is fixed,
            // and a null sender or message is replaced before NotifyChatStyle replaces it again.
            NotifyChatStyle(sender ?? "WCO", "TextChatExperiment", message ?? string.Empty);
        }

        /// <summary>
        /// Resolves a native by its Unified64 member name, case-sensitively, at runtime. It returns
        /// false when the name is unknown or the call throws, and true only after the call returns.
        /// A null args array is replaced with an empty one.
        /// </summary>
        private static bool TryCallUnified(string nativeName, params object[] args)
        {
            try
            {
                Unified64 command;
                if (!Enum.TryParse(nativeName, false, out command))
                {
                    return false;
                }

                UnifiedNative.Call(command, args ?? new object[0]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 for a zero handle or a failed call. IsKnownVtolModel treats 0 as "no match".
        /// </summary>
        public static int GetEntityModelHash(int entity)
        {
            try
            {
                return entity == 0 ? 0 : UnifiedNative.Call<int>(Unified64.GET_ENTITY_MODEL, entity);
            }
            catch
            {
                return 0;
            }
        }

        public static int GetEntityType(int entity)
        {
            try
            {
                return entity == 0 ? 0 : UnifiedNative.Call<int>(Unified64.GET_ENTITY_TYPE, entity);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns -1 rather than 0 for a zero handle or a failed call, because 0 can be a real
        /// class. InferVehiclePlatformKind relies on this -1 to return Unknown.
        /// </summary>
        public static int GetVehicleClass(int vehicle)
        {
            try
            {
                return vehicle == 0 ? -1 : UnifiedNative.Call<int>(Unified64.GET_VEHICLE_CLASS, vehicle);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Maps the class number to a platform kind: 15 gives Helicopter, 16 gives VtolCandidate or
        /// Plane depending on the model, 14 gives BoatCandidate, any other non-negative class gives
        /// GroundVehicle, and -1 gives Unknown. Example: class 16 with the model hash of "tula"
        /// gives VtolCandidate.
        /// </summary>
        public static VehicleCombatPlatformKind InferVehiclePlatformKind(int vehicle)
        {
            int vehicleClass = GetVehicleClass(vehicle);
            if (vehicleClass == 15)
            {
                return VehicleCombatPlatformKind.Helicopter;
            }

            if (vehicleClass == 16)
            {
                return IsKnownVtolModel(GetEntityModelHash(vehicle))
                    ? VehicleCombatPlatformKind.VtolCandidate
                    : VehicleCombatPlatformKind.Plane;
            }

            if (vehicleClass == 14)
            {
                return VehicleCombatPlatformKind.BoatCandidate;
            }

            return vehicleClass < 0 ? VehicleCombatPlatformKind.Unknown : VehicleCombatPlatformKind.GroundVehicle;
        }

        /// <summary>
        /// The five name hashes are recomputed through GetHashKey on every call, and the || chain
        /// stops at the first match. A zero model hash returns false before any hashing.
        /// </summary>
        private static bool IsKnownVtolModel(int modelHash)
        {
            if (modelHash == 0)
            {
                return false;
            }

            return modelHash == GetHashKey("hydra")
                || modelHash == GetHashKey("raiju")
                || modelHash == GetHashKey("avenger")
                || modelHash == GetHashKey("avenger2")
                || modelHash == GetHashKey("tula");
        }

        /// <summary>
        /// Only the enabled value comes from the caller. The two trailing flags are fixed at true
        /// and false.
        /// </summary>
        public static void SetVehicleEngineOn(int vehicle, bool enabled)
        {
            try
            {
                if (vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.SET_VEHICLE_ENGINE_ON, vehicle, enabled, true, false);
                }
            }
            catch
            {
            }
        }

        public static void SetHeliBladesFullSpeed(int vehicle)
        {
            try
            {
                if (vehicle != 0)
                {
                    UnifiedNative.Call(Unified64.SET_HELI_BLADES_FULL_SPEED, vehicle);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the engine on for every platform kind, and spins the blades to full speed only for
        /// Helicopter and VtolCandidate. A zero handle skips both steps.
        /// </summary>
        public static void PrepareAircraftForPilotTask(int vehicle, VehicleCombatPlatformKind platform)
        {
            if (vehicle == 0)
            {
                return;
            }

            SetVehicleEngineOn(vehicle, true);
            if (platform == VehicleCombatPlatformKind.Helicopter || platform == VehicleCombatPlatformKind.VtolCandidate)
            {
                SetHeliBladesFullSpeed(vehicle);
            }
        }

        /// <summary>
        /// Returns 0 for a zero vehicle or a failed call, the value that the handle checks
        /// elsewhere treat as no ped.
        /// </summary>
        public static int GetPedInVehicleSeat(int vehicle, int seat)
        {
            try
            {
                return vehicle == 0 ? 0 : UnifiedNative.Call<int>(Unified64.GET_PED_IN_VEHICLE_SEAT, vehicle, seat, false);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 0 for a zero handle or a failed call, so the seat scans find no passenger seat.
        /// </summary>
        public static int GetVehicleMaxPassengers(int vehicle)
        {
            try
            {
                return vehicle == 0 ? 0 : UnifiedNative.Call<int>(Unified64.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS, vehicle);
            }
            catch
            {
                return 0;
            }
        }

        public static bool IsPedInCombatWithTarget(int ped, int target)
        {
            try
            {
                // The target handle is forwarded as given; a zero for either handle returns false
                // without calling the native.
                return ped != 0 && target != 0 && UnifiedNative.Call<bool>(Unified64.IS_PED_IN_COMBAT, ped, target);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsPedArmed(int ped, int weaponTypeFlags)
        {
            try
            {
                return ped != 0 && UnifiedNative.Call<bool>(Unified64.IS_PED_ARMED, ped, weaponTypeFlags);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ammo of the ped's selected weapon, read through the host's weapon collection since the
        /// native set has no ammo natives. Returns -1 for a zero handle, no ped or a failed read.
        /// </summary>
        public static int GetCurrentWeaponAmmo(int ped)
        {
            try
            {
                Ped existing = ped == 0 ? null : Entity.FromHandle(ped) as Ped;
                return existing == null ? -1 : existing.Weapons.Current.Ammo;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Writes through the host's weapon collection with no clamping. If the handle is zero or
        /// is not a Ped, nothing changes and no error is raised.
        /// </summary>
        public static void SetCurrentWeaponAmmo(int ped, int ammo)
        {
            try
            {
                Ped existing = ped == 0 ? null : Entity.FromHandle(ped) as Ped;
                if (existing != null)
                {
                    existing.Weapons.Current.Ammo = ammo;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true once the native call returns, not when the weapon is confirmed as selected.
        /// The name is hashed through GetHashKey, so that method's fallback hash applies if the
        /// hash native throws. Blank names return false without a call.
        /// </summary>
        public static bool SetCurrentPedVehicleWeapon(int ped, string weaponName)
        {
            try
            {
                if (ped == 0 || string.IsNullOrWhiteSpace(weaponName))
                {
                    return false;
                }

                UnifiedNative.Call(Unified64.SET_CURRENT_PED_VEHICLE_WEAPON, ped, GetHashKey(weaponName));
                return true;
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Error("vehicle-weapon-select", "SET_CURRENT_PED_VEHICLE_WEAPON failed for " + (weaponName ?? string.Empty) + ": " + ex.Message);
                return false;
            }
        }

        public static void TaskVehicleAimAtPed(int ped, int targetPed)
        {
            try
            {
                if (ped != 0 && targetPed != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_VEHICLE_AIM_AT_PED, ped, targetPed);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only the ped is checked, so any coordinate, including Vector3.Zero, is forwarded.
        /// </summary>
        public static void TaskVehicleAimAtCoord(int ped, Vector3 target)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_VEHICLE_AIM_AT_COORD, ped, target.X, target.Y, target.Z);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The 20f value is fixed. Unlike most wrappers here, a failure is logged through
        /// CompanionDiagnostics rather than dropped.
        /// </summary>
        public static void TaskVehicleShootAtCoord(int ped, Vector3 target)
        {
            try
            {
                if (ped == 0)
                {
                    return;
                }

                UnifiedNative.Call(Unified64.TASK_VEHICLE_SHOOT_AT_COORD, ped, target.X, target.Y, target.Z, 20f);
            }
            catch (Exception ex)
            {
                CompanionDiagnostics.Error("vehicle-shoot-coord", "TASK_VEHICLE_SHOOT_AT_COORD failed: " + ex.Message);
            }
        }

        public static bool HasEntityBeenDamagedByEntity(int victim, int attacker)
        {
            try
            {
                // Both handles must be non-zero; the trailing true flag is fixed. Returns false
                // for a zero handle or a failed call.
                return victim != 0 && attacker != 0 && UnifiedNative.Call<bool>(Unified64.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY, victim, attacker, true);
            }
            catch
            {
                return false;
            }
        }

        public static void ClearEntityLastDamageEntity(int entity)
        {
            try
            {
                if (entity != 0)
                {
                    UnifiedNative.Call(Unified64.CLEAR_ENTITY_LAST_DAMAGE_ENTITY, entity);
                }
            }
            catch
            {
            }
        }

        public static bool IsPedInMeleeCombat(int ped)
        {
            try
            {
                return ped != 0 && UnifiedNative.Call<bool>(Unified64.IS_PED_IN_MELEE_COMBAT, ped);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsPedPerformingMeleeAction(int ped)
        {
            try
            {
                return ped != 0 && UnifiedNative.Call<bool>(Unified64.IS_PED_PERFORMING_MELEE_ACTION, ped);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the new ped's handle, or 0 when the vehicle or model hash is zero or the call
        /// throws. The 26 and the two false flags are fixed constants.
        /// </summary>
        public static int CreatePedInsideVehicle(int vehicle, int modelHash, int seat)
        {
            try
            {
                return vehicle == 0 || modelHash == 0
                    ? 0
                    : UnifiedNative.Call<int>(Unified64.CREATE_PED_INSIDE_VEHICLE, vehicle, 26, modelHash, seat, false, false);
            }
            catch
            {
                return 0;
            }
        }

        public static void SetEntityInvincible(int entity, bool value)
        {
            try
            {
                if (entity != 0)
                {
                    UnifiedNative.Call(Unified64.SET_ENTITY_INVINCIBLE, entity, value);
                }
            }
            catch
            {
            }
        }

        public static void SetEntityVisible(int entity, bool visible)
        {
            try
            {
                if (entity != 0)
                {
                    UnifiedNative.Call(Unified64.SET_ENTITY_VISIBLE, entity, visible, false);
                }
            }
            catch
            {
            }
        }

        public static void SetEntityCollision(int entity, bool enabled)
        {
            try
            {
                if (entity != 0)
                {
                    UnifiedNative.Call(Unified64.SET_ENTITY_COLLISION, entity, enabled, false);
                }
            }
            catch
            {
            }
        }

        public static void SetEntityAsMissionEntity(int entity)
        {
            try
            {
                if (entity != 0)
                {
                    // Both flags are always true, so callers cannot choose different values
                    // through this wrapper.
                    UnifiedNative.Call(Unified64.SET_ENTITY_AS_MISSION_ENTITY, entity, true, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes through the host Entity wrapper, and only after Exists confirms the entity, so a
        /// missing or zero handle is a no-op.
        /// </summary>
        public static void DeleteEntity(int entity)
        {
            try
            {
                Entity existing = entity == 0 ? null : Entity.FromHandle(entity);
                if (existing != null && existing.Exists())
                {
                    existing.Delete();
                }
            }
            catch
            {
            }
        }

        public static void SetPedCanRagdoll(int ped, bool value)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.SET_PED_CAN_RAGDOLL, ped, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false for a zero handle or a failed call, so a missing entity reads as not dead;
        /// pair it with DoesEntityExist when that matters.
        /// </summary>
        public static bool IsEntityDead(int entity)
        {
            try
            {
                return entity != 0 && UnifiedNative.Call<bool>(Unified64.IS_ENTITY_DEAD, entity, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Needs no vehicle handle, unlike TaskLeaveVehicle; the two trailing arguments are fixed
        /// at 0.
        /// </summary>
        public static void TaskLeaveAnyVehicle(int ped)
        {
            try
            {
                if (ped != 0)
                {
                    UnifiedNative.Call(Unified64.TASK_LEAVE_ANY_VEHICLE, ped, 0, 0);
                }
            }
            catch
            {
            }
        }
    }
}
