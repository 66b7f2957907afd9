/*
 * Keeps profile progress saved in step with the game's own saves. Each tick caches the live
 * profile ped's progress and then drains every queued change from SaveGameMonitor. For each change
 * it snapshots weapons and vehicles and writes every loaded profile. The monitor is started in the
 * constructor and released by Dispose.
 */
using System;
using CharacterProfile;
using CharacterSwitchCore;
using GTA;
using GTA.Native;

namespace WorkingCharacterSwitch
{
    public sealed class SaveProgressCoordinator : IDisposable
    {
        private readonly ModKernel _kernel;
        private readonly GameDataStore _data;
        private readonly SaveGameMonitor _monitor;
        private readonly WeaponStorageRuntime _weaponStorage;

        public SaveProgressCoordinator(ModKernel kernel, GameDataStore data, WeaponStorageRuntime weaponStorage)
        {
            _kernel = kernel;
            _data = data;
            _weaponStorage = weaponStorage;
            _monitor = new SaveGameMonitor(new CharacterProfileLog(kernel.GetCharacterProfileLogPath()));
            _monitor.Start();
        }

        public void Tick(Ped livePlayer, bool liveIsOrigin, int liveProfileSlot)
        {
            // The origin player and invalid peds are not cached. The cache filled here is what
            // SaveCachedProfileProgress writes below.
            if (!liveIsOrigin && IdentitySlots.IsProfile(liveProfileSlot) && NativeBridge.IsValid(livePlayer))
            {
                _data.CacheProfileProgressFromPed(liveProfileSlot, livePlayer, "TickProgressCache");
            }
            SaveGameChange change;
            // All changes queued since the last tick are processed in this one call.
            while (_monitor.TryDequeue(out change))
            {
                _weaponStorage.SnapshotAllLiveProfileSlots("SaveGameChanged");
                _data.SnapshotAllLiveProfileVehicles("SaveGameChanged");
                int profileCount = 0;
                for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
                {
                    LoadedCharacterProfile profile = _data.GetProfile(slot);
                    if (profile == null)
                    {
                        continue;
                    }

                    // Cached progress is saved before the change is applied to the profile store.
                    // Slots with no loaded profile are skipped and not counted.
                    _data.SaveCachedProfileProgress(slot, "SaveGameChanged");
                    _data.ProfileStore.ApplySaveGameChange(profile, change, "SaveGameChanged.BatchAllProfiles");
                    profileCount++;
                }

                _kernel.Debug.Info("Synced all profile progress after savegame change: " + change.FullPath + ", profiles=" + profileCount + ".");
            }
        }

        public void Dispose()
        {
            _monitor.Dispose();
        }

    }

}
