// Stand-in for the game's script host API (GTA): the in-memory world that the entity classes and the natives read
// and change, and the host's hold on it (the ScriptHost program and the tests play the game's part through it).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GTA.Math;

[assembly: InternalsVisibleTo("ScriptHost")]
[assembly: InternalsVisibleTo("WorkingCharacterSwitch.Tests")]

namespace GTA
{
    /// <summary>One ped or vehicle of the world.</summary>
    internal sealed class WorldEntity
    {
        public int Handle;
        public bool IsPed;
        public int ModelHash;
        public string ModelName;
        public Vector3 Position;
        public float Heading;
        public int Health;
        public int Armour;
        public bool Visible = true;
        public bool Collision = true;
        public bool Frozen;
        public bool Invincible;
        public bool MissionEntity;

        // Vehicle: class, passenger seats and who sits where (seat -1 is the driver).
        public int VehicleClass;
        public int PassengerCount;
        public readonly Dictionary<int, int> Seats = new Dictionary<int, int>();

        // Ped: the vehicle and seat it is in (0 when on foot), relationship group, weapons, combat target,
        // who last damaged it and its last task (native name and arguments).
        public int Vehicle;
        public int Seat;
        public int RelationshipGroup;
        public readonly Dictionary<WeaponHash, Weapon> Weapons = new Dictionary<WeaponHash, Weapon>();
        public WeaponHash CurrentWeapon = WeaponHash.Unarmed;
        public WeaponHash CauseOfDeath;
        public int CombatTarget;
        public int LastDamager;
        public string Task;

        public bool IsDead => Health <= 0;

        public bool IsArmed => CurrentWeapon != WeaponHash.Unarmed;
    }

    /// <summary>
    /// The host's hold on the world: Reset(position) (a fresh world with the player's ped player_zero on foot),
    /// SpawnPed(model, position, hostile), SpawnVehicle(model, position, vehicleClass, passengers),
    /// Seat(ped, vehicle, seat), GiveWeapon(ped, weapon, ammo), Damage(handle, amount, attacker), Delete(handle),
    /// SetWantedLevel(level), HoldControls(controls) / ReleaseControls(), Entities, Get(handle), Step() (one
    /// frame: the player switch moves on); the player's state (PlayerHandle, PlayerPed, PlayerControl,
    /// WantedLevel) and the switch's (SwitchState, SwitchInProgress). Script has RaiseTick, RaiseKeyDown(Keys),
    /// RaiseKeyUp(Keys) and RaiseAborted.
    /// </summary>
    internal static class HostWorld
    {
        // The single player's index, as in the game's story mode.
        public const int PlayerHandle = 0;

        // Switch states: the target region is reached at 10; the switch ends after 12.
        public const int TargetRegionState = 10;
        public const int LastSwitchState = 12;

        private static readonly SortedDictionary<int, WorldEntity> entities = new SortedDictionary<int, WorldEntity>();
        private static readonly Dictionary<int, string> vehicleNames = new Dictionary<int, string>();
        private static readonly Dictionary<int, int> heldControls = new Dictionary<int, int>();
        private static int nextHandle = 1;

        public static int Frame { get; private set; }
        public static int PlayerPed;
        public static bool PlayerControl = true;
        public static int WantedLevel;

        public static bool SwitchInProgress;
        public static int SwitchState;
        public static bool SwitchPauseBeforeDescent;
        public static bool SwitchDescentAllowed;

        public static IEnumerable<WorldEntity> Entities => entities.Values.ToList();

        public static WorldEntity Get(int handle) => entities.TryGetValue(handle, out WorldEntity entity) ? entity : null;

        /// <summary>Empties the world and puts the player's ped (player_zero, on foot) at the position.</summary>
        public static Ped Reset(Vector3 position)
        {
            entities.Clear();
            heldControls.Clear();
            PlayerControl = true;
            WantedLevel = 0;
            StopSwitch();
            SwitchState = 0;
            PlayerPed = Add(true, new Model("player_zero"), position, 0f).Handle;
            return new Ped(PlayerPed);
        }

        /// <summary>A hostile ped is armed (pistol) and in combat with the player's ped.</summary>
        public static Ped SpawnPed(string model, Vector3 position, bool hostile)
        {
            WorldEntity ped = Add(true, new Model(model), position, 0f);
            if (hostile)
            {
                GiveWeapon(ped.Handle, WeaponHash.Pistol, 100);
                ped.RelationshipGroup = unchecked((int)StringHash.AtStringHashUtf8("HATES_PLAYER"));
                ped.CombatTarget = PlayerPed;
                ped.Task = "TASK_COMBAT_PED " + PlayerPed;
            }
            return new Ped(ped.Handle);
        }

        public static Vehicle SpawnVehicle(string model, Vector3 position, int vehicleClass = 0, int passengers = 3)
        {
            WorldEntity vehicle = Add(false, new Model(model), position, 0f);
            vehicle.VehicleClass = vehicleClass;
            vehicle.PassengerCount = passengers;
            return new Vehicle(vehicle.Handle);
        }

        /// <summary>
        /// Seats the ped (seat -1 is the driver, -2 the first free seat); whoever sat there is left standing beside.
        /// False when the seat does not exist.
        /// </summary>
        public static bool Seat(int ped, int vehicle, int seat)
        {
            WorldEntity p = Get(ped);
            WorldEntity v = Get(vehicle);
            if (seat == -2 && v != null)
                seat = Enumerable.Range(-1, v.PassengerCount + 1).Where(s => !v.Seats.ContainsKey(s)).DefaultIfEmpty(-2).First();
            if (p == null || !p.IsPed || v == null || v.IsPed || seat < -1 || seat >= v.PassengerCount)
                return false;
            if (v.Seats.TryGetValue(seat, out int occupant) && occupant != ped)
                Unseat(Get(occupant));
            Unseat(p);
            v.Seats[seat] = ped;
            p.Vehicle = vehicle;
            p.Seat = seat;
            p.Position = v.Position;
            return true;
        }

        /// <summary>Moves the entity: a ped steps out of its vehicle, a vehicle takes its occupants along.</summary>
        public static void Move(int handle, Vector3 position)
        {
            WorldEntity e = Get(handle);
            if (e == null)
                return;
            if (e.IsPed)
                Unseat(e);
            foreach (int occupant in e.Seats.Values)
                Get(occupant).Position = position;
            e.Position = position;
        }

        /// <summary>Gives the weapon and selects it, as picking one up does.</summary>
        public static void GiveWeapon(int ped, WeaponHash weapon, int ammo)
        {
            WorldEntity p = Get(ped);
            if (p != null && p.IsPed)
                new WeaponCollection(p).Give(weapon, ammo, true, true);
        }

        /// <summary>Lowers health (armour first for a ped) and records the attacker; at 0 the entity is dead.</summary>
        public static void Damage(int handle, int amount, int attacker)
        {
            WorldEntity e = Get(handle);
            if (e == null || e.Invincible || e.IsDead)
                return;
            if (e.IsPed)
            {
                int absorbed = System.Math.Min(e.Armour, amount);
                e.Armour -= absorbed;
                amount -= absorbed;
            }
            e.LastDamager = attacker;
            e.Health = System.Math.Max(0, e.Health - amount);
            if (e.IsDead && e.IsPed)
            {
                WorldEntity killer = Get(attacker);
                e.CauseOfDeath = killer != null && killer.IsPed ? killer.CurrentWeapon : WeaponHash.Unarmed;
                e.CombatTarget = 0;
            }
        }

        /// <summary>Removes the entity; a vehicle's occupants are left standing beside it.</summary>
        public static void Delete(int handle)
        {
            WorldEntity e = Get(handle);
            if (e == null)
                return;
            if (e.IsPed)
                Unseat(e);
            else
            {
                foreach (int occupant in e.Seats.Values.ToList())
                {
                    WorldEntity p = Get(occupant);
                    if (p != null)
                        Unseat(p);
                }
            }
            entities.Remove(handle);
        }

        public static void SetWantedLevel(int level)
        {
            WantedLevel = level;
        }

        /// <summary>Holds the controls from the next frame on, until released.</summary>
        public static void HoldControls(IEnumerable<int> controls)
        {
            foreach (int control in controls)
            {
                if (!heldControls.ContainsKey(control))
                    heldControls[control] = Frame + 1;
            }
        }

        public static void ReleaseControls()
        {
            heldControls.Clear();
        }

        public static bool IsControlPressed(int control) => heldControls.ContainsKey(control);

        public static bool IsControlJustPressed(int control) => heldControls.TryGetValue(control, out int frame) && frame == Frame;

        /// <summary>One frame: a player switch moves on one state, pausing before the descent until it is allowed.</summary>
        public static void Step()
        {
            Frame++;
            if (!SwitchInProgress)
                return;
            if (SwitchState == TargetRegionState && SwitchPauseBeforeDescent && !SwitchDescentAllowed)
                return;
            if (SwitchState >= LastSwitchState)
            {
                StopSwitch();
                return;
            }
            SwitchState++;
        }

        public static void StartSwitch()
        {
            SwitchInProgress = true;
            SwitchState = 0;
            SwitchDescentAllowed = false;
        }

        public static void StopSwitch()
        {
            SwitchInProgress = false;
            SwitchPauseBeforeDescent = false;
            SwitchDescentAllowed = false;
        }

        /// <summary>The name a vehicle model was spawned under, or null.</summary>
        public static string VehicleName(int modelHash) => vehicleNames.TryGetValue(modelHash, out string name) ? name : null;

        internal static WorldEntity Add(bool isPed, Model model, Vector3 position, float heading)
        {
            WorldEntity e = new WorldEntity
            {
                Handle = nextHandle++,
                IsPed = isPed,
                ModelHash = model.Hash,
                ModelName = model.Name,
                Position = position,
                Heading = heading,
                Health = isPed ? 200 : 1000,
                PassengerCount = 3,
            };
            if (!isPed)
                vehicleNames[model.Hash] = model.Name;
            entities[e.Handle] = e;
            return e;
        }

        internal static IEnumerable<WorldEntity> Near(Vector3 position, float radius, bool peds)
        {
            return entities.Values.Where(e => e.IsPed == peds && (e.Position - position).LengthSquared() <= radius * radius).ToList();
        }

        /// <summary>Puts the ped on foot beside its vehicle.</summary>
        internal static void Unseat(WorldEntity ped)
        {
            WorldEntity v = Get(ped.Vehicle);
            if (v != null && v.Seats.TryGetValue(ped.Seat, out int occupant) && occupant == ped.Handle)
            {
                v.Seats.Remove(ped.Seat);
                ped.Position = v.Position + new Vector3(2f, 0f, 0f);
            }
            ped.Vehicle = 0;
            ped.Seat = 0;
        }
    }
}
