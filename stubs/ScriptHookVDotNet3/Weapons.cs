// Stand-in for the game's script host API (GTA): a ped's weapons, kept on the ped in the in-memory world.
using System.Collections;
using System.Collections.Generic;

namespace GTA
{
    /// <summary>Weapon hashes: joaat of "weapon_" + name.</summary>
    public enum WeaponHash : uint
    {
        Unarmed = 0xA2719263,
        Knife = 0x99B507EA,
        Bat = 0x958A4A8F,
        Pistol = 0x1B06D571,
        CombatPistol = 0x5EF9FEC4,
        MicroSMG = 0x13532244,
        SMG = 0x2BE6766B,
        AssaultRifle = 0xBFEFFF6D,
        CarbineRifle = 0x83BF0278,
        PumpShotgun = 0x1D073A89,
        SniperRifle = 0x05FC3C11,
        RPG = 0xB1CA77B1,
        Grenade = 0x93E220BD,
    }

    /// <summary>Weapon component hashes: joaat of the component name.</summary>
    public enum WeaponComponentHash : uint
    {
        AtPiFlsh = 0x359B7AAE,
        AtArFlsh = 0x7BC4CDDC,
        AtScopeMacro = 0x9D2FBF29,
        Invalid = 0xFFFFFFFF,
    }

    public sealed class WeaponCollection
    {
        private readonly WorldEntity ped;

        internal WeaponCollection(WorldEntity ped)
        {
            this.ped = ped;
        }

        /// <summary>The selected weapon; Unarmed when none.</summary>
        public Weapon Current => this[ped.CurrentWeapon] ?? new Weapon(WeaponHash.Unarmed);

        /// <summary>The weapon, or null when the ped doesn't have it.</summary>
        public Weapon this[WeaponHash hash] => ped.Weapons.TryGetValue(hash, out Weapon weapon) ? weapon : null;

        public bool HasWeapon(WeaponHash hash) => ped.Weapons.ContainsKey(hash);

        /// <summary>
        /// isAmmoLoaded is ignored in this stub, while ScriptHookVDotNet passes it on to the game's
        /// give-weapon native; ammo here is only added to the Weapon object's count.
        /// </summary>
        public Weapon Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
        {
            Weapon weapon = this[hash];
            if (weapon == null)
            {
                weapon = new Weapon(hash);
                ped.Weapons[hash] = weapon;
            }
            weapon.Ammo += ammoCount;
            if (equipNow)
                ped.CurrentWeapon = hash;
            return weapon;
        }

        public bool Select(WeaponHash hash)
        {
            if (!HasWeapon(hash))
                return false;
            ped.CurrentWeapon = hash;
            return true;
        }

        public void RemoveAll()
        {
            ped.Weapons.Clear();
            ped.CurrentWeapon = WeaponHash.Unarmed;
        }
    }

    public sealed class Weapon
    {
        internal Weapon(WeaponHash hash)
        {
            Hash = hash;
            Components = new WeaponComponentCollection();
        }

        public WeaponHash Hash { get; }

        public int Ammo { get; set; }

        public int Tint { get; set; }

        public WeaponComponentCollection Components { get; }
    }

    /// <summary>The weapon's attached or known components.</summary>
    public sealed class WeaponComponentCollection : IEnumerable<WeaponComponent>
    {
        private readonly List<WeaponComponent> components = new List<WeaponComponent>();

        /// <summary>The component, made when missing.</summary>
        public WeaponComponent this[WeaponComponentHash hash]
        {
            get
            {
                WeaponComponent component = components.Find(c => c.ComponentHash == hash);
                if (component == null)
                {
                    component = new WeaponComponent(hash);
                    components.Add(component);
                }
                return component;
            }
        }

        public IEnumerator<WeaponComponent> GetEnumerator() => components.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class WeaponComponent
    {
        internal WeaponComponent(WeaponComponentHash hash)
        {
            ComponentHash = hash;
        }

        public WeaponComponentHash ComponentHash { get; }

        public bool Active { get; set; }
    }
}
