/*
 * Describes a weapon loadout as a data contract: a list of WeaponEntry items, each with ammo,
 * tint, attachment components and hash fields, plus the selected weapon and summary counts. Both
 * factories give non-null lists and empty strings, so new objects can be filled without null
 * checks. WeaponCount and ComponentCount are plain stored values, and nothing here derives them
 * from Weapons.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CharacterProfile
{
    [DataContract]
    public sealed class WeaponEntry
    {
        [DataMember(Order = 1)]
        public string WeaponName { get; set; }

        [DataMember(Order = 2)]
        public string WeaponHashName { get; set; }

        [DataMember(Order = 3)]
        public int Ammo { get; set; }

        [DataMember(Order = 5)]
        public int ClipSizeHint { get; set; }

        [DataMember(Order = 6)]
        public bool EquipOnSpawn { get; set; }

        [DataMember(Order = 7)]
        public int TintIndex { get; set; }

        [DataMember(Order = 8)]
        public List<WeaponComponentEntry> Components { get; set; }

        [DataMember(Order = 9)]
        public string WeaponKind { get; set; }

        [DataMember(Order = 10)]
        public string StoragePolicy { get; set; }

        [DataMember(Order = 11)]
        public int WeaponHash { get; set; }

        /// <summary>
        /// A null weaponName becomes an empty string, and the same text fills both WeaponName and
        /// WeaponHashName. WeaponHash and ClipSizeHint stay 0, and WeaponKind and StoragePolicy get
        /// fixed values. For example, Create("x", 50, true) gives two name fields both "x", 50
        /// ammo, equip on spawn, and an empty Components list.
        /// </summary>
        public static WeaponEntry Create(string weaponName, int ammo, bool equipOnSpawn)
        {
            return new WeaponEntry
            {
                WeaponName = weaponName ?? string.Empty,
                WeaponHashName = weaponName ?? string.Empty,
                Ammo = ammo,
                ClipSizeHint = 0,
                EquipOnSpawn = equipOnSpawn,
                TintIndex = 0,
                Components = new List<WeaponComponentEntry>(),
                WeaponKind = "CombatWeapon",
                StoragePolicy = "SaveAndRestore",
                WeaponHash = 0
            };
        }
    }

    [DataContract]
    public sealed class WeaponLoadoutDocument
    {
        [DataMember(Order = 1)]
        public List<WeaponEntry> Weapons { get; set; }

        [DataMember(Order = 2)]
        public string SelectedWeaponName { get; set; }

        [DataMember(Order = 3)]
        public string SyncReason { get; set; }

        [DataMember(Order = 4)]
        public string LastSnapshotUtc { get; set; }

        [DataMember(Order = 5)]
        public int SelectedWeaponHash { get; set; }

        /// <summary>
        /// Starts at 0 in CreateDefault to match the empty Weapons list; later changes to Weapons
        /// do not update it here.
        /// </summary>
        [DataMember(Order = 6)]
        public int WeaponCount { get; set; }

        [DataMember(Order = 7)]
        public int ComponentCount { get; set; }

        public static WeaponLoadoutDocument CreateDefault()
        {
            return new WeaponLoadoutDocument
            {
                Weapons = new List<WeaponEntry>(),
                SelectedWeaponName = string.Empty,
                SyncReason = string.Empty,
                LastSnapshotUtc = string.Empty,
                SelectedWeaponHash = 0,
                WeaponCount = 0,
                ComponentCount = 0
            };
        }
    }
}
