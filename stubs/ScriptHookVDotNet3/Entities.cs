// Stand-in for the game's script host API (GTA): entities, the player, models and the world's spawn and search
// calls. Each wrapper reads and changes the in-memory world (HostWorld) through its handle.
using System.Linq;
using GTA.Math;

namespace GTA
{
    public abstract class PoolObject
    {
        public int Handle { get; protected set; }

        public abstract bool Exists();

        public abstract void Delete();
    }

    public abstract class Entity : PoolObject
    {
        internal Entity(int handle)
        {
            Handle = handle;
        }

        internal WorldEntity Data => HostWorld.Get(Handle);

        /// <summary>The Ped or Vehicle behind the handle, or null when it is not a live entity.</summary>
        public static Entity FromHandle(int handle)
        {
            WorldEntity data = HostWorld.Get(handle);
            if (data == null)
                return null;
            return data.IsPed ? (Entity)new Ped(handle) : new Vehicle(handle);
        }

        public override bool Exists() => Data != null;

        public override void Delete()
        {
            HostWorld.Delete(Handle);
            Handle = 0;
        }

        public virtual Vector3 Position
        {
            get => Data?.Position ?? Vector3.Zero;
            set => HostWorld.Move(Handle, value);
        }

        public float Heading
        {
            get => Data?.Heading ?? 0f;
            set { if (Data != null) Data.Heading = value; }
        }

        public bool IsVisible
        {
            get => Data?.Visible ?? false;
            set { if (Data != null) Data.Visible = value; }
        }

        public bool IsCollisionEnabled
        {
            get => Data?.Collision ?? false;
            set { if (Data != null) Data.Collision = value; }
        }

        public Model Model => new Model(Data?.ModelHash ?? 0, Data?.ModelName);

        /// <summary>
        /// Built from the heading alone, so Z is always 0 and pitch is ignored; the library's
        /// vector comes from the entity's full rotation.
        /// </summary>
        public Vector3 ForwardVector
        {
            get
            {
                double radians = Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(radians), (float)System.Math.Cos(radians), 0f);
            }
        }

        public Vector3 RightVector
        {
            get
            {
                double radians = Heading * System.Math.PI / 180.0;
                return new Vector3((float)System.Math.Cos(radians), (float)System.Math.Sin(radians), 0f);
            }
        }

        public bool IsDead => Data == null || Data.Health <= 0;

        public static bool operator ==(Entity left, Entity right)
        {
            if (ReferenceEquals(left, null))
                return ReferenceEquals(right, null);
            return !ReferenceEquals(right, null) && left.Handle == right.Handle;
        }

        public static bool operator !=(Entity left, Entity right) => !(left == right);

        public override bool Equals(object obj) => obj is Entity other && other.Handle == Handle;

        public override int GetHashCode() => Handle;
    }

    public sealed class Ped : Entity
    {
        internal Ped(int handle) : base(handle)
        {
        }

        public new bool Exists() => Data != null && Data.IsPed;

        public int Armor
        {
            get => Data?.Armour ?? 0;
            set { if (Data != null) Data.Armour = value; }
        }

        public Vehicle CurrentVehicle => Data != null && Data.Vehicle != 0 ? new Vehicle(Data.Vehicle) : null;

        public bool IsInVehicle() => Data != null && Data.Vehicle != 0;

        public WeaponCollection Weapons => new WeaponCollection(Data ?? new WorldEntity());
    }

    public sealed class Vehicle : Entity
    {
        internal Vehicle(int handle) : base(handle)
        {
        }

        public int PassengerCapacity => Data?.PassengerCount ?? 0;

        /// <summary>
        /// Only sets Z to 0; the library calls the game's place-on-ground native.
        /// </summary>
        public bool PlaceOnGround()
        {
            if (Data == null)
                return false;
            Data.Position = new Vector3(Data.Position.X, Data.Position.Y, 0f);
            return true;
        }
    }

    public sealed class Player
    {
        internal Player(int handle)
        {
            Handle = handle;
        }

        public int Handle { get; }

        /// <summary>The player's current ped (changed by CHANGE_PLAYER_PED).</summary>
        public Ped Character => HostWorld.PlayerPed != 0 ? new Ped(HostWorld.PlayerPed) : null;

        public static bool operator ==(Player left, Player right)
        {
            if (ReferenceEquals(left, null))
                return ReferenceEquals(right, null);
            return !ReferenceEquals(right, null) && left.Handle == right.Handle;
        }

        public static bool operator !=(Player left, Player right) => !(left == right);

        public override bool Equals(object obj) => obj is Player other && other.Handle == Handle;

        public override int GetHashCode() => Handle;
    }

    public struct Model
    {
        // The name the model was made from; any non-blank name is a valid model.
        internal readonly string Name;

        public Model(string name)
        {
            Name = name;
            Hash = unchecked((int)StringHash.AtStringHashUtf8(name));
        }

        internal Model(int hash, string name)
        {
            Name = name;
            Hash = hash;
        }

        public int Hash { get; }

        public bool IsValid => !string.IsNullOrWhiteSpace(Name);

        /// <summary>
        /// Always equal to IsValid; nothing is loaded or awaited, unlike the library, which asks
        /// the game and waits up to the timeout.
        /// </summary>
        public bool IsInCdImage => IsValid;

        public bool Request(int timeout) => IsValid;

        /// <summary>
        /// Does nothing here; the library releases the model through a native.
        /// </summary>
        public void MarkAsNoLongerNeeded()
        {
        }
    }

    public static class World
    {
        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            return new Ped(HostWorld.Add(true, model, position, heading).Handle);
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
        {
            return new Vehicle(HostWorld.Add(false, model, position, heading).Handle);
        }

        /// <summary>Peds within the radius of the ped, the ped itself left out.</summary>
        public static Ped[] GetNearbyPeds(Ped ped, float radius, params Model[] models)
        {
            // The models argument is ignored here, while the library returns only peds of those
            // models.
            return HostWorld.Near(ped.Position, radius, true)
                .Where(e => e.Handle != ped.Handle)
                .Select(e => new Ped(e.Handle))
                .ToArray();
        }

        public static Vehicle[] GetNearbyVehicles(Ped ped, float radius, params Model[] models)
        {
            // Models are ignored here as well, so every vehicle in range is returned.
            return HostWorld.Near(ped.Position, radius, false)
                .Select(e => new Vehicle(e.Handle))
                .ToArray();
        }
    }
}
