// Stand-in for the game's script host API (GTA.Native): natives are answered by the in-memory world (HostWorld).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GTA.Native
{
    public interface INativeValue
    {
        ulong NativeValue { get; set; }
    }

    public enum Hash : ulong
    {
        GET_PLAYER_WANTED_LEVEL = 0xE28E54788CE8F12D,
    }

    /// <summary>Keeps the value as given: ulong (bools as 1/0), IntPtr (sign-extended ints), float, string or OutputArgument.</summary>
    public sealed class InputArgument
    {
        internal readonly object Value;

        public InputArgument(ulong value) { Value = value; }
        public InputArgument(IntPtr value) { Value = value; }
        public InputArgument(object value) { Value = value; }

        public static implicit operator InputArgument(float value) => new InputArgument((object)value);
        public static implicit operator InputArgument(double value) => new InputArgument((object)(float)value);
        public static implicit operator InputArgument(string value) => new InputArgument((object)value);
        public static implicit operator InputArgument(int value) => new InputArgument(new IntPtr(value));
        public static implicit operator InputArgument(OutputArgument value) => new InputArgument((object)value);

        internal int Int
        {
            get
            {
                if (Value is IntPtr pointer)
                    return unchecked((int)pointer.ToInt64());
                if (Value is ulong raw)
                    return unchecked((int)raw);
                if (Value is float single)
                    return (int)single;
                return 0;
            }
        }

        internal bool Bool => Int != 0;

        internal float Float => Value is float single ? single : Int;

        internal string Text => Value as string;

        internal OutputArgument Output => Value as OutputArgument;

        public override string ToString()
        {
            if (Value is string text)
                return "\"" + text + "\"";
            if (Value is float single)
                return single.ToString("0.##", CultureInfo.InvariantCulture);
            if (Value is OutputArgument)
                return "out";
            return Int.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class OutputArgument
    {
        internal object Result;

        public T GetResult<T>() => Result == null ? default(T) : (T)Convert.ChangeType(Result, typeof(T));
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Natives.Invoke((ulong)hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Natives.Invoke((ulong)hash, arguments);
            if (result == null)
                return default(T);
            if (result is T typed)
                return typed;
            return (T)Convert.ChangeType(result, typeof(T));
        }
    }

    /// <summary>The natives the mod calls, by 64-bit hash, each answered from or applied to the world.</summary>
    internal static class Natives
    {
        private sealed class Native
        {
            public string Name;
            public Func<InputArgument[], object> Run;
        }

        private static readonly Dictionary<ulong, Native> table = new Dictionary<ulong, Native>();

        // Text being built by a BEGIN_TEXT_COMMAND_* native.
        private static string pendingText = string.Empty;
        private static int feedId;

        static Natives()
        {
            // Player and world state.
            Add(0xE28E54788CE8F12D, "GET_PLAYER_WANTED_LEVEL", a => HostWorld.WantedLevel);
            // Only the ped handle is used; a non-ped or missing handle leaves the player's ped
            // unchanged.
            Add(0x048189FAC643DEEE, "CHANGE_PLAYER_PED", a => { if (E(a, 1).IsPed) HostWorld.PlayerPed = a[1].Int; return null; });
            Add(0x8D32347D6D4C40A2, "SET_PLAYER_CONTROL", a => { HostWorld.PlayerControl = a[1].Bool; return null; });
            // Only the hash changes; ModelName keeps the old name.
            Add(0x00A1CADD00108836, "SET_PLAYER_MODEL", a => { E(HostWorld.PlayerPed).ModelHash = a[1].Int; return null; });
            Add(0xF372BC22FCB88606, "ADD_RELATIONSHIP_GROUP", a => { a[1].Output.Result = (int)StringHash.AtStringHashUtf8(a[0].Text); return true; });
            // Accepted and ignored, because relationships are not modelled; peds are hostile only
            // when SpawnPed makes them so.
            Add(0xBF25EB89375A37AD, "SET_RELATIONSHIP_BETWEEN_GROUPS", Accept);
            // Always reports ground at 0, matching PlaceOnGround and the height-above-ground
            // native that returns Z.
            Add(0xC906A7DAB05C8D2B, "GET_GROUND_Z_FOR_3D_COORD", a => { a[3].Output.Result = 0f; return true; });
            Add(0xD24D37CC275948CC, "GET_HASH_KEY", a => unchecked((int)StringHash.AtStringHashUtf8(a[0].Text)));
            // Returns the name the model was spawned under, not the game's display label.
            Add(0xB215AAC32D25D019, "GET_DISPLAY_NAME_FROM_VEHICLE_MODEL", a => HostWorld.VehicleName(a[0].Int) ?? "CARNOTFOUND");
            Add(0xF3A21BCD95725A4A, "IS_CONTROL_PRESSED", a => HostWorld.IsControlPressed(a[1].Int));
            Add(0x580417101DDB492F, "IS_CONTROL_JUST_PRESSED", a => HostWorld.IsControlJustPressed(a[1].Int));

            // Entities.
            Add(0x7DD959874C1FD534, "CREATE_PED_INSIDE_VEHICLE", CreatePedInsideVehicle);
            Add(0xAE3CBE5BF394C9C9, "DELETE_ENTITY", a => { HostWorld.Delete(a[0].Int); return null; });
            Add(0xEEF059FAD016D209, "GET_ENTITY_HEALTH", a => E(a, 0).Health);
            Add(0x6B76DC1F3AE6E6A3, "SET_ENTITY_HEALTH", SetEntityHealth);
            Add(0x1DD55701034110E5, "GET_ENTITY_HEIGHT_ABOVE_GROUND", a => E(a, 0).Position.Z);
            Add(0x9F47B058362C84B5, "GET_ENTITY_MODEL", a => E(a, 0).ModelHash);
            Add(0x8ACD366038D14505, "GET_ENTITY_TYPE", a => HostWorld.Get(a[0].Int) == null ? 0 : E(a, 0).IsPed ? 1 : 2);
            Add(0x5F9532F3B5CC2551, "IS_ENTITY_DEAD", a => E(a, 0).IsDead);
            // These checks always give false, because fire, fleeing and melee are not simulated.
            Add(0x28D3FED7190D3A0B, "IS_ENTITY_ON_FIRE", a => false);
            Add(0xC86D67D52A707CF8, "HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY", a => a[1].Int != 0 && E(a, 0).LastDamager == a[1].Int);
            Add(0xA72CD9CA74A5ECBA, "CLEAR_ENTITY_LAST_DAMAGE_ENTITY", a => { E(a, 0).LastDamager = 0; return null; });
            Add(0x428CA6DBD1094446, "FREEZE_ENTITY_POSITION", a => { E(a, 0).Frozen = a[1].Bool; return null; });
            Add(0xAD738C3085FE7E11, "SET_ENTITY_AS_MISSION_ENTITY", a => { E(a, 0).MissionEntity = true; return null; });
            Add(0x1A9205C1B9EE827F, "SET_ENTITY_COLLISION", a => { E(a, 0).Collision = a[1].Bool; return null; });
            Add(0x239A3351AC1DA385, "SET_ENTITY_COORDS_NO_OFFSET", a => { HostWorld.Move(a[0].Int, new Math.Vector3(a[1].Float, a[2].Float, a[3].Float)); return null; });
            Add(0x8E2530AA8ADA980E, "SET_ENTITY_HEADING", a => { E(a, 0).Heading = a[1].Float; return null; });
            Add(0x3882114BDE571AD4, "SET_ENTITY_INVINCIBLE", a => { E(a, 0).Invincible = a[1].Bool; return null; });
            Add(0xEA1C610A04DB6BBB, "SET_ENTITY_VISIBLE", a => { E(a, 0).Visible = a[1].Bool; return null; });

            // Peds.
            Add(0x16FFE42AB2D2DC59, "GET_PED_CAUSE_OF_DEATH", a => E(a, 0).IsDead ? unchecked((int)E(a, 0).CauseOfDeath) : 0);
            Add(0x93C8B64DEB84728C, "GET_PED_SOURCE_OF_DEATH", a => E(a, 0).IsDead ? E(a, 0).LastDamager : 0);
            Add(0x475768A975D5AD17, "IS_PED_ARMED", a => E(a, 0).IsArmed);
            Add(0xBBCCE00B381F8482, "IS_PED_FLEEING", a => false);
            Add(0x4859F1FC66A6278E, "IS_PED_IN_COMBAT", a => !E(a, 0).IsDead && E(a, 0).CombatTarget != 0 && (a[1].Int == 0 || E(a, 0).CombatTarget == a[1].Int));
            Add(0x4E209B2C1EAD5159, "IS_PED_IN_MELEE_COMBAT", a => false);
            Add(0xDCCA191DF9980FD7, "IS_PED_PERFORMING_MELEE_ACTION", a => false);
            Add(0x997ABD671D25CA0B, "IS_PED_IN_ANY_VEHICLE", a => E(a, 0).Vehicle != 0);
            Add(0xA3EE4A07279BB9DB, "IS_PED_IN_VEHICLE", a => a[1].Int != 0 && E(a, 0).Vehicle == a[1].Int);
            Add(0x9A9112A0FE9A4713, "GET_VEHICLE_PED_IS_IN", a => E(a, 0).Vehicle);
            Add(0xF75B0D629E1C063D, "SET_PED_INTO_VEHICLE", a => { HostWorld.Seat(a[0].Int, a[1].Int, a[2].Int); return null; });
            Add(0xC80A74AC829DDD92, "SET_PED_RELATIONSHIP_GROUP_HASH", a => { E(a, 0).RelationshipGroup = a[1].Int; return null; });
            // Reports success without changing which weapon is selected.
            Add(0x75C55983C2C39DAA, "SET_CURRENT_PED_VEHICLE_WEAPON", a => true);
            foreach (KeyValuePair<ulong, string> setting in new Dictionary<ulong, string>
            {
                { 0x9F8AA94D6D97DBF4, "SET_BLOCKING_OF_NON_TEMPORARY_EVENTS" },
                { 0xB195FFA8042FC5C3, "SET_DRIVER_ABILITY" },
                { 0xA731F608CA104E3C, "SET_DRIVER_AGGRESSIVENESS" },
                { 0xDBA71115ED9941A6, "SET_PED_ALERTNESS" },
                { 0xC1670E958EEE24E5, "SET_PED_CAN_BE_DRAGGED_OUT" },
                { 0xCB7553CDCEF4A735, "SET_PED_CAN_COWER_IN_COVER" },
                { 0xB128377056A54E2A, "SET_PED_CAN_RAGDOLL" },
                { 0xC7622C0D36B2FDA8, "SET_PED_COMBAT_ABILITY" },
                { 0x9F7794730795E019, "SET_PED_COMBAT_ATTRIBUTES" },
                { 0x4D9CA1009AFBD057, "SET_PED_COMBAT_MOVEMENT" },
                { 0x3C606747B23E497B, "SET_PED_COMBAT_RANGE" },
                { 0x1913FE4CBF41C463, "SET_PED_CONFIG_FLAG" },
                { 0x9AC577F5A12AD8A9, "SET_PED_FIRING_PATTERN" },
                { 0x70A2D1137C8ED7C9, "SET_PED_FLEE_ATTRIBUTES" },
                { 0x971D38760FBC02EF, "SET_PED_KEEP_TASK" },
                { 0x614DA022990752DC, "SET_PED_SHOOT_RATE" },
                { 0xEDF4079F9D54C9A1, "SET_PED_STAY_IN_VEHICLE_WHEN_JACKED" },
                { 0x7CDC8C3B89F661B3, "SET_PED_VOICE_GROUP" },
                { 0xB5C51B5502E85E83, "SET_VEHICLE_EXCLUSIVE_DRIVER" },
            })
                Add(setting.Key, setting.Value, Accept);

            // Vehicles.
            Add(0xBB40DD2270B65366, "GET_PED_IN_VEHICLE_SEAT", a => E(a, 0).Seats.TryGetValue(a[1].Int, out int ped) ? ped : 0);
            Add(0x29439776AAA00A62, "GET_VEHICLE_CLASS", a => E(a, 0).VehicleClass);
            Add(0xA7C4F2C6E744A550, "GET_VEHICLE_MAX_NUMBER_OF_PASSENGERS", a => E(a, 0).PassengerCount);
            // Always 0, because bombs are not modelled.
            Add(0xEA12BD130D7569A1, "GET_VEHICLE_NUM_OF_BOMBS", a => 0);
            Add(0x4C241E39B23DF959, "IS_VEHICLE_DRIVEABLE", a => HostWorld.Get(a[0].Int) != null && !E(a, 0).IsDead);

            // Tasks: each is recorded as the ped's last task; some also seat, unseat or start combat.
            Add(0xE1EF3C1216AFF2CD, "CLEAR_PED_TASKS", a => { E(a, 0).Task = null; E(a, 0).CombatTarget = 0; return null; });
            Task(0xF166E48407BAC484, "TASK_COMBAT_PED", a => E(a, 0).CombatTarget = a[1].Int);
            // Seats the ped at once, with no walk to the door as in the game; seat -2 takes the
            // first free seat.
            Task(0xC20E50AA46D09CA8, "TASK_ENTER_VEHICLE", a => HostWorld.Seat(a[0].Int, a[1].Int, a[3].Int));
            Task(0x504D54DF3F6F2247, "TASK_LEAVE_ANY_VEHICLE", a => HostWorld.Unseat(E(a, 0)));
            Task(0xD3DBCE61A490BE02, "TASK_LEAVE_VEHICLE", a => HostWorld.Unseat(E(a, 0)));
            Task(0x74CD9A9327A282EA, "SET_VEHICLE_SHOOT_AT_TARGET", a => E(a, 0).CombatTarget = a[1].Int);
            Task(0xE41885592B08B097, "TASK_VEHICLE_AIM_AT_PED", a => E(a, 0).CombatTarget = a[1].Int);
            Task(0x10AB107B887214D8, "TASK_VEHICLE_SHOOT_AT_PED", a => E(a, 0).CombatTarget = a[1].Int);
            // These tasks are only recorded as the ped's last task; nothing moves, drives or aims.
            foreach (KeyValuePair<ulong, string> task in new Dictionary<ulong, string>
            {
                { 0x6A071245EB0D1882, "TASK_GOTO_ENTITY" },
                { 0x304AE42E357B8C7E, "TASK_GO_TO_ENTITY_OFFSET" },
                { 0xDAD029E187A2BEB4, "TASK_HELI_MISSION" },
                { 0x23703CD154E83B88, "TASK_PLANE_MISSION" },
                { 0x447C1E9EF844BC0F, "TASK_VEHICLE_AIM_AT_COORD" },
                { 0xE2A2AA2F659D77A7, "TASK_VEHICLE_DRIVE_TO_COORD" },
                { 0x158BB33F920D360C, "TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE" },
                { 0x480142959D337D00, "TASK_VEHICLE_DRIVE_WANDER" },
                { 0x1E09C32048FEFD1C, "TASK_VEHICLE_HELI_PROTECT" },
                { 0x5190796ED39C9B6D, "TASK_VEHICLE_SHOOT_AT_COORD" },
            })
                Task(task.Key, task.Value, a => { });

            // Player switch.
            Add(0x71E7B2E657449AAD, "IS_SAFE_TO_START_PLAYER_SWITCH", a => !HostWorld.SwitchInProgress);
            Add(0xD9D2CFFF49FAB35F, "IS_PLAYER_SWITCH_IN_PROGRESS", a => HostWorld.SwitchInProgress);
            Add(0x470555300D10B2A5, "GET_PLAYER_SWITCH_STATE", a => HostWorld.SwitchState);
            Add(0xDFA80CB25D0A19B3, "IS_SWITCH_READY_FOR_DESCENT", a => HostWorld.SwitchInProgress && HostWorld.SwitchState == HostWorld.TargetRegionState);
            // Never skips; descent always goes through the pause and allow steps in
            // HostWorld.Step.
            Add(0x5B74EA8CFD5E3E7E, "IS_SWITCH_SKIPPING_DESCENT", a => false);
            Add(0xB5D7B26B45720E05, "GET_IDEAL_PLAYER_SWITCH_TYPE", IdealSwitchType);
            Add(0xFAA23F2CBA159D67, "START_PLAYER_SWITCH", a => { HostWorld.StartSwitch(); return null; });
            Add(0x95C0A5BBDC189AA1, "STOP_PLAYER_SWITCH", a => { HostWorld.StopSwitch(); return null; });
            Add(0xD4793DFF3AF2ABCD, "ENABLE_SWITCH_PAUSE_BEFORE_DESCENT", a => { HostWorld.SwitchPauseBeforeDescent = true; return null; });
            Add(0xAD5FDF34B81BFE79, "ALLOW_PLAYER_SWITCH_DESCENT", a => { HostWorld.SwitchDescentAllowed = true; return null; });
            Add(0x74DE2E8739086740, "ALLOW_PLAYER_SWITCH_OUTRO", Accept);
            Add(0xBD605B8E0E18B3BB, "DISABLE_SWITCH_OUTRO_FX", Accept);
            Add(0xAAB3200ED59016BC, "SWITCH_TO_MULTI_FIRSTPART", Accept);
            // Always finished at once, with no wait.
            Add(0x933BBEEB8C61B5F4, "IS_SWITCH_TO_MULTI_FIRSTPART_FINISHED", a => true);
            Add(0xD8295AF639FD9CB8, "SWITCH_TO_MULTI_SECONDPART", Accept);

            // Presentation only.
            Add(0x31B73D1EA9F01DA2, "CLEAR_FOCUS", Accept);
            Add(0x87E7F24270732CB1, "OPEN_BOMB_BAY_DOORS", Accept);
            Add(0xA178472EBB8AE60D, "SET_HELI_BLADES_FULL_SPEED", Accept);
            Add(0x2497C4717C8B881E, "SET_VEHICLE_ENGINE_ON", Accept);

            // Text: the feed and subtitles are printed on the console.
            Add(0x202709F4C58A0424, "BEGIN_TEXT_COMMAND_THEFEED_POST", BeginText);
            Add(0xB87A37EEB7FAA67D, "BEGIN_TEXT_COMMAND_PRINT", BeginText);
            Add(0x6C188BE134E074AA, "ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME", a => { pendingText += a[0].Text; return null; });
            Add(0x2ED7843F8F801023, "END_TEXT_COMMAND_THEFEED_POST_TICKER", a => Print("[feed] " + pendingText));
            // The message-text posts only set up the entry; the ticker post shows it.
            Add(0x1CCD9A37359072CF, "END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT", MessageText);
            Add(0x5CBF7BADE20DB93E, "END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT_WITH_CREW_TAG", MessageText);
            Add(0x9D77056A530643F6, "END_TEXT_COMMAND_PRINT", a => Print("[subtitle] " + pendingText));
            Add(0x1DB21A44B09E8BA3, "MP_TEXT_CHAT_DISABLE", Accept);
            Add(0x1185A8087587322C, "SET_TEXT_INPUT_BOX_ENABLED", Accept);
            Add(0x577599CCED639CA2, "SET_ALLOW_COMMA_ON_TEXT_INPUT", Accept);
            Add(0x7C226D5346D4D10A, "MP_TEXT_CHAT_IS_TEAM_JOB", Accept);
            Add(0xF47E567B3630DD12, "OVERRIDE_MP_TEXT_CHAT_COLOR", Accept);
            Add(0xB118AF58B5F332A1, "IS_MP_TEXT_CHAT_TYPING", a => false);
        }

        /// <summary>Runs the native; an unknown hash throws, as an undeclared native fails in the game.</summary>
        public static object Invoke(ulong hash, InputArgument[] arguments)
        {
            if (!table.TryGetValue(hash, out Native native))
                throw new InvalidOperationException("Unknown native 0x" + hash.ToString("X16"));
            return native.Run(arguments ?? new InputArgument[0]);
        }

        private static void Add(ulong hash, string name, Func<InputArgument[], object> run)
        {
            table[hash] = new Native { Name = name, Run = run };
        }

        private static void Task(ulong hash, string name, Action<InputArgument[]> apply)
        {
            Add(hash, name, a =>
            {
                apply(a);
                E(a, 0).Task = name + " " + string.Join(" ", a.Skip(1).Select(argument => argument.ToString()));
                return null;
            });
        }

        private static object Accept(InputArgument[] arguments) => null;

        // The entity behind the handle argument; a detached blank one when there is none, so reads give 0 and
        // writes go nowhere, as natives on a stale handle do.
        private static WorldEntity E(InputArgument[] arguments, int index) => E(arguments[index].Int);

        private static WorldEntity E(int handle) => HostWorld.Get(handle) ?? new WorldEntity();

        private static object CreatePedInsideVehicle(InputArgument[] a)
        {
            if (HostWorld.Get(a[0].Int) == null)
                return 0;
            WorldEntity ped = HostWorld.Add(true, new Model(a[2].Int, null), E(a, 0).Position, 0f);
            HostWorld.Seat(ped.Handle, a[0].Int, a[3].Int);
            return ped.Handle;
        }

        private static object SetEntityHealth(InputArgument[] a)
        {
            WorldEntity e = E(a, 0);
            if (a[2].Int != 0)
                e.LastDamager = a[2].Int;
            e.Health = System.Math.Max(0, a[1].Int);
            return null;
        }

        // Near (under 100) is a short switch (3), far (over 1000) a long one (1), else a medium one (2).
        private static object IdealSwitchType(InputArgument[] a)
        {
            float distance = (new Math.Vector3(a[0].Float, a[1].Float, a[2].Float) - new Math.Vector3(a[3].Float, a[4].Float, a[5].Float)).Length();
            return distance < 100f ? 3 : distance > 1000f ? 1 : 2;
        }

        private static object BeginText(InputArgument[] a)
        {
            pendingText = string.Empty;
            return null;
        }

        private static object MessageText(InputArgument[] a)
        {
            pendingText = a[4].Text + " - " + a[5].Text + ": " + pendingText;
            return null;
        }

        private static object Print(string line)
        {
            Console.WriteLine(line);
            pendingText = string.Empty;
            return ++feedId;
        }
    }
}
