using System;
using CharacterProfile;
using CharacterSwitchCore;
using GTA;

namespace WorkingCharacterSwitch
{
    /// <summary>
    /// Keeps each profile ped's weapons in step with the profile's weapons.json. Live peds are read
    /// every tick into an in-memory cache; the cache is written to disk on save, death, deletion and
    /// abort, and a stored loadout is put back on a ped after a spawn.
    /// </summary>
    public sealed class WeaponStorageRuntime
    {
        private readonly ModKernel _kernel;
        private readonly GameDataStore _data;
        /// <summary>
        /// Last loadout read from a live ped, per profile slot (index slot-1). It is what a dead or
        /// deleted ped is saved with, since a dead ped may already have dropped its weapon.
        /// </summary>
        private readonly WeaponLoadoutDocument[] _lastAliveBySlot = new WeaponLoadoutDocument[8];

        public WeaponStorageRuntime(ModKernel kernel, GameDataStore data)
        {
            _kernel = kernel;
            _data = data;
        }

        /// <summary>
        /// Refreshes the in-memory cache only, with no disk write. Slots whose stored loadout is
        /// still pending are skipped: their freshly spawned ped has no weapons yet and would
        /// replace the cache with an empty loadout.
        /// </summary>
        public void CacheAllLiveProfileSlots(string reason)
        {
            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                Ped ped = _data.GetProfilePed(slot);
                if (!NativeBridge.IsAlivePed(ped) || _data.HasProfileWeaponLoadoutPendingApply(slot)) continue;
                _lastAliveBySlot[slot - 1] = ReadLoadout(ped);
            }
        }

        public int SnapshotAllLiveProfileSlots(string reason)
        {
            int count = 0;
            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                Ped ped = _data.GetProfilePed(slot);
                if (!NativeBridge.IsAlivePed(ped)) continue;
                if (SnapshotProfileSlot(slot, ped, reason)) count++;
            }
            return count;
        }

        /// <summary>
        /// Reads a live ped directly; a dead or missing ped is saved from the last-alive cache.
        /// </summary>
        public bool SnapshotProfileSlot(int slot, Ped ped, string reason)
        {
            if (!IdentitySlots.IsProfile(slot) || _data.HasProfileWeaponLoadoutPendingApply(slot)) return false;

            WeaponLoadoutDocument loadout = NativeBridge.IsAlivePed(ped) ? ReadLoadout(ped) : _lastAliveBySlot[slot - 1];
            if (loadout == null) return false;

            _lastAliveBySlot[slot - 1] = loadout;
            return SaveLoadout(slot, loadout, reason);
        }

        /// <summary>
        /// The ped no longer exists, so the last loadout read while it was alive is saved. Returns
        /// false when this session never read the slot.
        /// </summary>
        public bool SnapshotProfileSlotFromLastAlive(int slot, string reason)
        {
            if (!IdentitySlots.IsProfile(slot)) return false;

            WeaponLoadoutDocument loadout = _lastAliveBySlot[slot - 1];
            if (loadout == null)
            {
                _kernel.Debug.Trace("No last-alive weapon loadout to save. slot=" + slot + ", reason=" + (reason ?? string.Empty) + ".");
                return false;
            }

            return SaveLoadout(slot, loadout, reason);
        }

        /// <summary>
        /// Replaces the ped's weapons with the slot's stored loadout. False keeps the caller's
        /// pending flag so a later switch or teleport retries; an empty loadout counts as applied.
        /// </summary>
        public bool EnsureAppliedForActiveSlot(int slot, Ped ped, string reason)
        {
            if (!IdentitySlots.IsProfile(slot) || !NativeBridge.IsValid(ped)) return false;
            LoadedCharacterProfile profile = _data.GetProfile(slot);
            if (profile == null) return false;

            WeaponLoadoutDocument loadout = profile.WeaponLoadout;
            if (loadout == null || loadout.Weapons == null || loadout.Weapons.Count == 0)
            {
                _kernel.Debug.Trace("Stored weapon loadout is empty; nothing to apply. slot=" + slot + ", reason=" + (reason ?? string.Empty) + ".");
                return true;
            }

            // A switch keeps the previous body's weapons, so they are removed before the stored
            // ones are given.
            ped.Weapons.RemoveAll();
            WeaponHash selected = WeaponHash.Unarmed;
            int given = 0;
            foreach (WeaponEntry entry in loadout.Weapons)
            {
                if (entry == null || entry.StoragePolicy != "SaveAndRestore") continue;
                int hash = ResolveHash(entry.WeaponHash, entry.WeaponHashName ?? entry.WeaponName);
                if (hash == 0) continue;

                Weapon weapon = ped.Weapons.Give((WeaponHash)hash, entry.Ammo, false, true);
                if (weapon == null) continue;
                weapon.Ammo = entry.Ammo;
                if (entry.Components != null)
                {
                    foreach (WeaponComponentEntry componentEntry in entry.Components)
                    {
                        if (componentEntry == null || !componentEntry.IsActive) continue;
                        int componentHash = ResolveHash(componentEntry.ComponentHash, componentEntry.ComponentHashName ?? componentEntry.ComponentName);
                        WeaponComponent component = componentHash == 0 ? null : weapon.Components[(WeaponComponentHash)componentHash];
                        if (component != null) component.Active = true;
                    }
                }
                weapon.Tint = entry.TintIndex;
                given++;
                if (entry.EquipOnSpawn) selected = (WeaponHash)hash;
            }

            if (loadout.SelectedWeaponHash != 0) selected = (WeaponHash)loadout.SelectedWeaponHash;
            if (selected != WeaponHash.Unarmed) ped.Weapons.Select(selected);

            _lastAliveBySlot[slot - 1] = loadout;
            _kernel.Debug.Info("Applied weapon loadout. slot=" + slot + ", model=" + _data.GetProfileDisplayName(slot) + ", weapons=" + given + ", selected=" + selected + ", reason=" + (reason ?? string.Empty) + ".");
            return true;
        }

        private bool SaveLoadout(int slot, WeaponLoadoutDocument loadout, string reason)
        {
            LoadedCharacterProfile profile = _data.GetProfile(slot);
            if (profile == null) return false;

            int componentCount = 0;
            foreach (WeaponEntry entry in loadout.Weapons)
            {
                if (entry != null && entry.Components != null) componentCount += entry.Components.Count;
            }
            loadout.LastSnapshotUtc = DateTime.UtcNow.ToString("o");
            loadout.WeaponCount = loadout.Weapons.Count;
            loadout.ComponentCount = componentCount;
            profile.WeaponLoadout = loadout;
            _data.ProfileStore.SaveWeaponLoadout(profile, reason);
            _kernel.Debug.Info("Saved weapon loadout. slot=" + slot + ", model=" + _data.GetProfileDisplayName(slot) + ", weapons=" + loadout.WeaponCount + ", components=" + componentCount + ", selected=" + loadout.SelectedWeaponName + ", reason=" + (reason ?? string.Empty) + ".");
            return true;
        }

        /// <summary>
        /// Probes every known weapon except Unarmed; the weapon in hand is marked EquipOnSpawn and
        /// recorded as selected.
        /// </summary>
        private static WeaponLoadoutDocument ReadLoadout(Ped ped)
        {
            WeaponLoadoutDocument loadout = WeaponLoadoutDocument.CreateDefault();
            Weapon current = ped.Weapons.Current;
            WeaponHash selected = current == null ? WeaponHash.Unarmed : current.Hash;
            foreach (WeaponHash hash in Enum.GetValues(typeof(WeaponHash)))
            {
                if (hash == WeaponHash.Unarmed || !ped.Weapons.HasWeapon(hash)) continue;
                Weapon weapon = ped.Weapons[hash];
                if (weapon == null) continue;

                WeaponEntry entry = WeaponEntry.Create(hash.ToString(), weapon.Ammo, hash == selected);
                entry.WeaponHashName = "WEAPON_" + hash.ToString().ToUpperInvariant();
                entry.WeaponHash = unchecked((int)hash);
                entry.TintIndex = weapon.Tint;
                foreach (WeaponComponent component in weapon.Components)
                {
                    if (component == null || !component.Active) continue;
                    WeaponComponentEntry componentEntry = WeaponComponentEntry.Create(component.ComponentHash.ToString());
                    componentEntry.ComponentHash = unchecked((int)component.ComponentHash);
                    entry.Components.Add(componentEntry);
                }
                loadout.Weapons.Add(entry);
            }

            if (selected != WeaponHash.Unarmed)
            {
                loadout.SelectedWeaponName = selected.ToString();
                loadout.SelectedWeaponHash = unchecked((int)selected);
            }
            return loadout;
        }

        /// <summary>
        /// A stored hash wins; 0 falls back to hashing the name, as a hand-edited file may give only
        /// the name.
        /// </summary>
        private static int ResolveHash(int storedHash, string name)
        {
            return storedHash != 0 ? storedHash : NativeBridge.GetHashKey(name);
        }
    }
}
