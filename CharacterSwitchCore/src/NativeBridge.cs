/*
 * Wraps the game natives the switch core uses behind static helpers, each calling
 * PrivaZa.UnifiedNative with a Unified64 name. Most helpers first check that the entity exists,
 * then wrap the native in a try block. When a native throws, a helper falls back to the matching
 * GTA scripting property, returns a neutral value such as 0, null, false, -1 or 3, or does
 * nothing. SwitchTarget pairs a ped with a cleaned-up key and display name. The remaining groups
 * cover health and death queries, entity placement and deletion, feed notifications, control
 * input, the player-switch camera natives, and recording and restoring a ped's vehicle seat.
 */
using System;
using GTA;
using GTA.Math;
using PrivaZa;

namespace CharacterSwitchCore
{
    /// <summary>
    /// Its properties cannot be changed after construction. A blank key becomes "external" and
    /// other keys are trimmed. A blank display name falls back to the resolved Key. The Ped is
    /// stored as given, whether null or not.
    /// </summary>
    public sealed class SwitchTarget
    {
        public string Key { get; private set; }
        public Ped Ped { get; private set; }
        public string DisplayName { get; private set; }

        /// <summary>
        /// Passes the raw key as the display name. For key "  a  ", both Key and DisplayName end up
        /// as "a", because each is trimmed on its own.
        /// </summary>
        public SwitchTarget(string key, Ped ped)
            : this(key, ped, key)
        {
        }

        public SwitchTarget(string key, Ped ped, string displayName)
        {
            Key = string.IsNullOrWhiteSpace(key) ? "external" : key.Trim();
            Ped = ped;
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? Key : displayName.Trim();
        }
    }
    public static class NativeBridge
    {
        /// <summary>
        /// Returns true only for a non-null entity whose Exists() reports true. Most helpers below
        /// use this guard before touching a handle.
        /// </summary>
        public static bool IsValid(Entity entity)
        {
            return entity != null && entity.Exists();
        }

        /// <summary>
        /// Runs the same test as IsValid. The death, type and delete helpers call this one.
        /// </summary>
        public static bool Exists(Entity entity)
        {
            return entity != null && entity.Exists();
        }

        /// <summary>
        /// A ped counts as alive when it exists, IsDead is not true, and its native health is above
        /// 0. If reading IsDead throws, only the health check decides. If the health native fails,
        /// GetEntityHealth yields 0, so the ped is treated as dead.
        /// </summary>
        public static bool IsAlivePed(Ped ped)
        {
            if (!IsValid(ped))
                return false;
            try
            {
                if (ped.IsDead)
                    return false;
            }
            catch
            {
            }
            return GetEntityHealth(ped) > 0;
        }

        public static Ped ResolvePed(int handle)
        {
            // Handle 0 maps to null without a lookup. A nonzero handle that resolves to a non-ped
            // entity also yields null through the as cast.
            if (handle == 0)
                return null;
            return Entity.FromHandle(handle) as Ped;
        }

        public static int GetHashKey(string text)
        {
            // Blank text yields 0, the same value returned when the native throws. Callers
            // therefore treat 0 as no hash, as SetPedVoiceGroup and SetPlayerModel do.
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            try
            {
                return PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_HASH_KEY,
                    text);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 0 for a missing entity. If the native throws, the hash is read from the entity's
        /// Model property instead.
        /// </summary>
        public static int GetEntityModelHash(Entity entity)
        {
            if (!IsValid(entity))
                return 0;
            try
            {
                return PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_ENTITY_MODEL,
                    entity.Handle);
            }
            catch
            {
                return entity.Model.Hash;
            }
        }

        /// <summary>
        /// A result of 0 covers both a missing entity and a failed native read, and IsAlivePed
        /// counts either as dead.
        /// </summary>
        public static int GetEntityHealth(Entity entity)
        {
            if (!IsValid(entity))
                return 0;
            try
            {
                return PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_ENTITY_HEALTH,
                    entity.Handle);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Checks only Exists, not liveness, so a dead ped is still queried. Returns null when the
        /// ped is gone, when the native reports handle 0, or when the call throws.
        /// </summary>
        public static Entity GetPedSourceOfDeath(Ped ped)
        {
            if (!Exists(ped))
                return null;
            try
            {
                int handle = PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_PED_SOURCE_OF_DEATH,
                    ped.Handle);
                return handle == 0 ? null : Entity.FromHandle(handle);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A result of 0 can mean a missing ped, a failed call, or the native's own 0 result, and
        /// callers cannot tell these apart.
        /// </summary>
        public static int GetPedCauseOfDeath(Ped ped)
        {
            if (!Exists(ped))
                return 0;
            try
            {
                return PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_PED_CAUSE_OF_DEATH,
                    ped.Handle);
            }
            catch
            {
                return 0;
            }
        }

        public static int GetEntityType(Entity entity)
        {
            if (!Exists(entity))
                return 0;
            try
            {
                return PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_ENTITY_TYPE,
                    entity.Handle);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Matches either a managed Vehicle instance or any existing entity whose type native
        /// returns 2. This lets an entity passed as a plain Entity still match through the native.
        /// </summary>
        public static bool IsVehicleEntity(Entity entity)
        {
            if (!Exists(entity))
                return false;
            return entity is Vehicle || GetEntityType(entity) == 2;
        }

        /// <summary>
        /// Passes the health value with a trailing 0 argument. If the native throws, nothing is
        /// written, because there is no property fallback here.
        /// </summary>
        public static void SetEntityHealth(Entity entity, int health)
        {
            if (!IsValid(entity))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_ENTITY_HEALTH,
                    entity.Handle,
                    health,
                    0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The three false flags go to the native as given. If the native throws, the Position
        /// property setter moves the entity instead.
        /// </summary>
        public static void SetEntityCoordsNoOffset(Entity entity, Vector3 position)
        {
            if (!IsValid(entity))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_ENTITY_COORDS_NO_OFFSET,
                    entity.Handle,
                    position.X,
                    position.Y,
                    position.Z,
                    false,
                    false,
                    false);
            }
            catch
            {
                entity.Position = position;
            }
        }

        /// <summary>
        /// If the native throws, the heading is set through the Heading property instead.
        /// </summary>
        public static void SetEntityHeading(Entity entity, float heading)
        {
            if (!IsValid(entity))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_ENTITY_HEADING,
                    entity.Handle,
                    heading);
            }
            catch
            {
                entity.Heading = heading;
            }
        }

        /// <summary>
        /// Passes true, true to the native, and any failure is ignored. DeleteEntity calls this
        /// before its first delete attempt.
        /// </summary>
        public static void SetEntityAsMissionEntity(Entity entity)
        {
            if (!IsValid(entity))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_ENTITY_AS_MISSION_ENTITY,
                    entity.Handle,
                    true,
                    true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// If the native throws, the IsVisible property is set instead.
        /// </summary>
        public static void SetEntityVisible(Entity entity, bool visible)
        {
            if (!IsValid(entity))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_ENTITY_VISIBLE,
                    entity.Handle,
                    visible,
                    false);
            }
            catch
            {
                entity.IsVisible = visible;
            }
        }

        /// <summary>
        /// If the native throws, the IsCollisionEnabled property is set instead.
        /// </summary>
        public static void SetEntityCollision(Entity entity, bool enabled)
        {
            if (!IsValid(entity))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_ENTITY_COLLISION,
                    entity.Handle,
                    enabled,
                    false);
            }
            catch
            {
                entity.IsCollisionEnabled = enabled;
            }
        }

        /// <summary>
        /// Tries deletion in up to three rounds and stops as soon as the entity no longer exists.
        /// First it marks the entity as a mission entity and calls Delete(). Next it calls the
        /// DELETE_ENTITY native on the handle. Last it calls Delete() once more. Each step catches
        /// its own exception, so a failure in one step still lets the next step run.
        /// </summary>
        public static void DeleteEntity(Entity entity)
        {
            if (!Exists(entity))
                return;
            try { SetEntityAsMissionEntity(entity); } catch { }
            try { entity.Delete(); } catch { }
            if (!Exists(entity))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.DELETE_ENTITY, entity.Handle);
            }
            catch
            {
            }
            if (!Exists(entity))
                return;
            try { entity.Delete(); } catch { }
        }

        /// <summary>
        /// Posts a feed ticker in one begin, add and end sequence, with the message as a single
        /// text component. A null message becomes an empty string. An exception anywhere drops the
        /// whole post silently.
        /// </summary>
        public static void NotifyRaw(string message)
        {
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.BEGIN_TEXT_COMMAND_THEFEED_POST, "STRING");
                PrivaZa.UnifiedNative.Call(Unified64.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message ?? string.Empty);
                PrivaZa.UnifiedNative.Call(Unified64.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Begins the post with the given label, or "STRING" when the label is null, then adds each
        /// argument as a substring, with nulls posted as empty text.
        /// </summary>
        public static void NotifyLabel(string label, params string[] args)
        {
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.BEGIN_TEXT_COMMAND_THEFEED_POST, label ?? "STRING");
                if (args != null)
                {
                    for (int i = 0; i < args.Length; i++)
                        PrivaZa.UnifiedNative.Call(Unified64.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, args[i] ?? string.Empty);
                }
                PrivaZa.UnifiedNative.Call(Unified64.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
            }
            catch
            {
                // If any call above throws, NotifyRaw posts the arguments joined by spaces and the
                // label is dropped. For example, args ["a", "b"] post "a b", and null args post an
                // empty message.
                NotifyRaw(string.Join(" ", args ?? new string[0]));
            }
        }

        /// <summary>
        /// Reads control group 0. A call that throws reads as not pressed.
        /// </summary>
        public static bool IsControlPressed(int control)
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(
                    Unified64.IS_CONTROL_PRESSED,
                    0,
                    control);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads control group 0, like IsControlPressed. A call that throws reads as not just
        /// pressed.
        /// </summary>
        public static bool IsControlJustPressed(int control)
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(
                    Unified64.IS_CONTROL_JUST_PRESSED,
                    0,
                    control);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the group name before the call. A blank name or a 0 hash skips the native
        /// entirely.
        /// </summary>
        public static void SetPedVoiceGroup(Ped ped, string voiceGroupName)
        {
            if (!IsValid(ped) || string.IsNullOrWhiteSpace(voiceGroupName))
                return;
            int voiceGroupHash = GetHashKey(voiceGroupName);
            if (voiceGroupHash == 0)
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_PED_VOICE_GROUP,
                    ped.Handle,
                    voiceGroupHash);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A call that throws returns true here. That is the opposite default from
        /// IsPlayerSwitchInProgress and the other boolean switch queries in this class.
        /// </summary>
        public static bool IsSafeToStartPlayerSwitch()
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(Unified64.IS_SAFE_TO_START_PLAYER_SWITCH);
            }
            catch
            {
                return true;
            }
        }

        public static bool IsPlayerSwitchInProgress()
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(Unified64.IS_PLAYER_SWITCH_IN_PROGRESS);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when the call throws, so a failed read is kept apart from whatever state
        /// value the native reports.
        /// </summary>
        public static int GetPlayerSwitchState()
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<int>(Unified64.GET_PLAYER_SWITCH_STATE);
            }
            catch
            {
                return -1;
            }
        }

        public static bool IsSwitchReadyForDescent()
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(Unified64.IS_SWITCH_READY_FOR_DESCENT);
            }
            catch
            {
                return false;
            }
        }

        public static bool IsSwitchSkippingDescent()
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(Unified64.IS_SWITCH_SKIPPING_DESCENT);
            }
            catch
            {
                return false;
            }
        }

        public static void AllowPlayerSwitchDescent()
        {
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.ALLOW_PLAYER_SWITCH_DESCENT);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 读取 switch 过程实际使用的摄像机坐标。两个原生调用都失败时返回 false，坐标为默认值。
        /// </summary>
        public static bool TryGetSwitchCameraCoord(out Vector3 position)
        {
            // The out parameter must be assigned before either catch path returns. Starting from
            // default gives it a defined value on every path.
            position = default(Vector3);
            try
            {
                position = PrivaZa.UnifiedNative.Call<Vector3>(
                    Unified64.GET_PLAYER_SWITCH_INTERP_OUT_CURRENT_CAM_COORD);
                return true;
            }
            catch
            {
                // The second native is tried only when the first one throws. Whatever vector the
                // first call returns is kept as it is.
                try
                {
                    position = PrivaZa.UnifiedNative.Call<Vector3>(
                        Unified64.GET_PLAYER_SWITCH_CAM_ACTIVE_SWITCH_ROUTE_POSITION);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public static bool IsSwitchToMultiFirstPartFinished()
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(
                    Unified64.IS_SWITCH_TO_MULTI_FIRSTPART_FINISHED);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 3 when either ped is invalid, the same value the Vector3 overload returns on
        /// failure. Otherwise the peds' current positions decide the result.
        /// </summary>
        public static int GetIdealPlayerSwitchType(Ped from, Ped to)
        {
            if (!IsValid(from) || !IsValid(to))
                return 3;
            return GetIdealPlayerSwitchType(from.Position, to.Position);
        }

        public static int GetIdealPlayerSwitchType(Vector3 from, Vector3 to)
        {
            try
            {
                return PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_IDEAL_PLAYER_SWITCH_TYPE,
                    from.X,
                    from.Y,
                    from.Z,
                    to.X,
                    to.Y,
                    to.Z);
            }
            catch
            {
                return 3;
            }
        }

        /// <summary>
        /// Returns false for an invalid ped or a thrown call. True means only that the native call
        /// did not throw, not that a switch has started.
        /// </summary>
        public static bool StartPlayerSwitch(Ped from, Ped to, int flags, int switchType)
        {
            if (!IsValid(from) || !IsValid(to))
                return false;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.START_PLAYER_SWITCH,
                    from.Handle,
                    to.Handle,
                    flags,
                    switchType);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Follows the same return rule as StartPlayerSwitch. It pairs with
        /// SwitchToMultiSecondPart, which takes only the ped, and IsSwitchToMultiFirstPartFinished
        /// reads the state of the first part.
        /// </summary>
        public static bool SwitchToMultiFirstPart(Ped ped, int flags, int switchType)
        {
            if (!IsValid(ped))
                return false;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SWITCH_TO_MULTI_FIRSTPART,
                    ped.Handle,
                    flags,
                    switchType);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool SwitchToMultiSecondPart(Ped ped)
        {
            if (!IsValid(ped))
                return false;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SWITCH_TO_MULTI_SECONDPART,
                    ped.Handle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void StopPlayerSwitch()
        {
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.STOP_PLAYER_SWITCH);
            }
            catch
            {
            }
        }

        public static void DisableSwitchOutroFx()
        {
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.DISABLE_SWITCH_OUTRO_FX);
            }
            catch
            {
            }
        }

        public static void EnableSwitchPauseBeforeDescent()
        {
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.ENABLE_SWITCH_PAUSE_BEFORE_DESCENT);
            }
            catch
            {
            }
        }

        public static void AllowPlayerSwitchOutro()
        {
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.ALLOW_PLAYER_SWITCH_OUTRO);
            }
            catch
            {
            }
        }

        public static void ClearFocus()
        {
            try
            {
                PrivaZa.UnifiedNative.Call(Unified64.CLEAR_FOCUS);
            }
            catch
            {
            }
        }

        public static void FreezeEntityPosition(Entity entity, bool freeze)
        {
            if (!IsValid(entity))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.FREEZE_ENTITY_POSITION,
                    entity.Handle,
                    freeze);
            }
            catch
            {
            }
        }

        // 真实角色容器交换的 native：把 player 的底层 ped 换成 target。
        public static bool ChangePlayerPed(Player player, Ped target, bool resetDamage, bool keepWeapons)
        {
            // A null player or an invalid target skips the native and returns false. True means
            // only that the call did not throw.
            if (player == null || !IsValid(target))
                return false;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.CHANGE_PLAYER_PED,
                    player.Handle,
                    target.Handle,
                    resetDamage,
                    keepWeapons);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the enabled flag with a trailing 0. A null player is ignored.
        /// </summary>
        public static void SetPlayerControl(Player player, bool enabled)
        {
            if (player == null)
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_PLAYER_CONTROL,
                    player.Handle,
                    enabled,
                    0);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Always acts on Game.Player rather than a passed player. A hash of 0 is skipped, which is
        /// the failure value from GetHashKey and GetEntityModelHash.
        /// </summary>
        public static void SetPlayerModel(int modelHash)
        {
            if (modelHash == 0)
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_PLAYER_MODEL,
                    Game.Player.Handle,
                    modelHash);
            }
            catch
            {
            }
        }

        // 车辆相关最小 native 包装：
        // 直接用 GTA 原生命令 GET_VEHICLE_PED_IS_IN / GET_PED_IN_VEHICLE_SEAT。
        public static Vehicle GetVehiclePedIsIn(Ped ped)
        {
            // A returned handle of 0 gives null. If the native throws, the ped's CurrentVehicle
            // property is used instead.
            if (!IsValid(ped))
                return null;
            try
            {
                int handle = PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_VEHICLE_PED_IS_IN,
                    ped.Handle,
                    false);
                return handle == 0 ? null : Entity.FromHandle(handle) as Vehicle;
            }
            catch
            {
                return ped.CurrentVehicle;
            }
        }

        /// <summary>
        /// Seat -1 is the driver seat, as FindSeatOfPed uses it. An empty seat, a handle that is
        /// not a ped, or a failed call all yield null.
        /// </summary>
        public static Ped GetPedInVehicleSeat(Vehicle vehicle, int seatIndex)
        {
            if (!IsValid(vehicle))
                return null;
            try
            {
                int handle = PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_PED_IN_VEHICLE_SEAT,
                    vehicle.Handle,
                    seatIndex,
                    false);
                return handle == 0 ? null : Entity.FromHandle(handle) as Ped;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// If the native throws, the result falls back to the PassengerCapacity property, clamped
        /// so it is never negative.
        /// </summary>
        public static int GetVehicleMaxPassengers(Vehicle vehicle)
        {
            if (!IsValid(vehicle))
                return 0;
            try
            {
                return PrivaZa.UnifiedNative.Call<int>(
                    Unified64.GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS,
                    vehicle.Handle);
            }
            catch
            {
                return Math.Max(0, vehicle.PassengerCapacity);
            }
        }

        // -1 = driver, 0..乘客数-1 = 乘客，int.MinValue 表示不在车内。
        public static int FindSeatOfPed(Ped ped)
        {
            // Checks the driver seat first, then passenger seats from 0 up to the passenger count.
            // With 3 passengers it probes -1, 0, 1 and 2. Peds are compared by Handle, not by
            // object reference.
            if (!IsValid(ped))
                return int.MinValue;
            Vehicle vehicle = GetVehiclePedIsIn(ped);
            if (!IsValid(vehicle))
                return int.MinValue;
            Ped driver = GetPedInVehicleSeat(vehicle, -1);
            if (IsValid(driver) && driver.Handle == ped.Handle)
                return -1;
            // A negative count from the native is clamped to 0, so in that case only the driver
            // seat is checked.
            int maxPassengers = Math.Max(0, GetVehicleMaxPassengers(vehicle));
            for (int i = 0; i < maxPassengers; i++)
            {
                Ped candidate = GetPedInVehicleSeat(vehicle, i);
                if (IsValid(candidate) && candidate.Handle == ped.Handle)
                    return i;
            }
            return int.MinValue;
        }

        // 把 ped 塞回指定车辆+座位。车不存在时不做任何事。
        public static void RestorePedIntoVehicle(Ped ped, int vehicleHandle, int seatIndex)
        {
            // Both int.MinValue, which FindSeatOfPed returns for a ped not in a vehicle, and a
            // vehicle handle of 0 mean there is nothing to restore. A handle that no longer
            // resolves to an existing Vehicle is also skipped.
            if (!IsValid(ped) || vehicleHandle == 0 || seatIndex == int.MinValue)
                return;
            Vehicle vehicle = Entity.FromHandle(vehicleHandle) as Vehicle;
            if (!IsValid(vehicle))
                return;
            try
            {
                PrivaZa.UnifiedNative.Call(
                    Unified64.SET_PED_INTO_VEHICLE,
                    ped.Handle,
                    vehicle.Handle,
                    seatIndex);
            }
            catch
            {
            }
        }
    }
}
