/*
 * Watches the live player and the tracked characters each tick to report deaths and deletions, and
 * keeps each profile's model name and voice group in step with its ped in game. Tick runs the
 * death feed first. Subjects collected from the data store are compared with the previous tick's
 * map of observed keys to catch peds that vanished, and then the map is refreshed. Status events
 * from CharacterStatusMonitor then drive progress saves, weapon snapshots, notifications and
 * dead-identity marking. Finally the model and voice pass tracks the live player's model hash per
 * profile slot and applies a voice group once per model.
 */
using System;
using System.Collections.Generic;
using CharacterProfile;
using CharacterSwitchCore;
using GTA;

namespace WorkingCharacterSwitch
{
    public sealed class IdentityRuntimeMonitor
    {
        private readonly ModKernel _kernel;
        private readonly GameDataStore _data;
        private readonly WeaponStorageRuntime _weaponStorage;
        private readonly WorkingCompanionOperations.ICompanionOperationsRuntime _companion;
        private readonly CharacterStatusMonitor _statusMonitor;
        /// <summary>
        /// Last model hash seen for each profile slot. A slot with no entry counts as a model
        /// change on the next pass.
        /// </summary>
        private readonly Dictionary<int, int> _lastModelHashBySlot = new Dictionary<int, int>();
        /// <summary>
        /// Profile slots whose voice group has already been resolved for their current model. A
        /// slot is removed from this set when its model changes.
        /// </summary>
        private readonly HashSet<int> _voiceAppliedThisModel = new HashSet<int>();
        /// <summary>
        /// The previous tick's observed subjects, keyed case-insensitively. An entry is removed
        /// only after its ped is found missing and the deletion has been reported.
        /// </summary>
        private readonly Dictionary<string, LastObservedIdentity> _lastObservedByKey = new Dictionary<string, LastObservedIdentity>(StringComparer.OrdinalIgnoreCase);

        public IdentityRuntimeMonitor(ModKernel kernel, GameDataStore data, WeaponStorageRuntime weaponStorage, WorkingCompanionOperations.ICompanionOperationsRuntime companion)
        {
            _kernel = kernel;
            _data = data;
            _weaponStorage = weaponStorage;
            _companion = companion;
            // The death threshold comes from the kernel, which itself falls back to 100 when the
            // configured value is not positive. With no kernel, 100 is used directly.
            _statusMonitor = new CharacterStatusMonitor(kernel == null ? 100 : kernel.DeadHealthThreshold);
        }

        public void Tick(Ped livePlayer, bool liveIsOrigin, int liveProfileSlot)
        {
            TickDeathFeed(livePlayer, liveIsOrigin, liveProfileSlot);
            TickModelVoice(livePlayer, liveIsOrigin, liveProfileSlot);
        }

        private void TickDeathFeed(Ped livePlayer, bool liveIsOrigin, int liveProfileSlot)
        {
            List<CharacterStatusSubject> subjects = _data.CollectCharacterStatusSubjects(livePlayer, liveIsOrigin, liveProfileSlot);
            // Deletions are detected before TrackObservedSubjects overwrites the map, so this
            // tick's subjects are compared with the previous tick's.
            DetectExternalDeletes(subjects);
            TrackObservedSubjects(subjects);
            List<CharacterStatusEvent> events = _statusMonitor.ObserveMany(subjects);
            foreach (CharacterStatusEvent item in events)
            {
                if (item == null || item.Current == null)
                {
                    continue;
                }

                if (item.Kind == CharacterStatusEventKind.Died)
                {
                    CharacterStatusSnapshot snapshot = item.Current;
                    // For profile deaths, progress and weapons are saved from the dead ped while
                    // its handle still resolves, before MarkIdentityDead records the death.
                    if (IdentitySlots.IsProfile(snapshot.Slot))
                    {
                        Ped deadPed = NativeBridge.ResolvePed(snapshot.PedHandle);
                        _data.SaveProfileProgressFromPed(snapshot.Slot, deadPed, "PedDied");
                        _weaponStorage.SnapshotProfileSlot(snapshot.Slot, deadPed, "BeforeDeathCleanup");
                    }

                    _kernel.NotifyRaw(ResolveStatusDeathNotification(item));
                    _data.MarkIdentityDead(snapshot, "status monitor death event");
                    continue;
                }

                // Deleted events are reported only for characters that were not under player
                // control.
                if (item.Kind == CharacterStatusEventKind.Deleted && !item.Current.IsPlayerControlled)
                {
                    NotifyDeleted(item.Current);
                }
            }
        }

        private void DetectExternalDeletes(List<CharacterStatusSubject> subjects)
        {
            // Keys present this tick. Null subjects and blank keys are skipped, so they never
            // match a stored entry.
            HashSet<string> currentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (subjects != null)
            {
                foreach (CharacterStatusSubject subject in subjects)
                {
                    if (subject != null && !string.IsNullOrWhiteSpace(subject.Key))
                    {
                        currentKeys.Add(subject.Key);
                    }
                }
            }

            List<string> missingKeys = new List<string>();
            foreach (KeyValuePair<string, LastObservedIdentity> pair in _lastObservedByKey)
            {
                LastObservedIdentity item = pair.Value;
                if (item == null || string.IsNullOrWhiteSpace(pair.Key) || currentKeys.Contains(pair.Key))
                {
                    continue;
                }

                // An entry counts as deleted only when its key is absent and its stored handle no
                // longer resolves to an existing ped. A zero handle or a ped that still exists
                // keeps the entry for later ticks. For example, a key seen last tick with handle
                // 1234 is absent now and handle 1234 no longer exists, so it is reported and
                // removed.
                if (item.PedHandle == 0 || NativeBridge.Exists(NativeBridge.ResolvePed(item.PedHandle)))
                {
                    continue;
                }

                string displayName = string.IsNullOrWhiteSpace(item.DisplayName) ? "Character" : item.DisplayName;
                // The ped is gone, so profile progress is saved from the cache and weapons from
                // the last-alive snapshot, not from a ped.
                if (IdentitySlots.IsProfile(item.Slot))
                {
                    _data.SaveCachedProfileProgress(item.Slot, "PedDeleted");
                    _weaponStorage.SnapshotProfileSlotFromLastAlive(item.Slot, "PedDeleted");
                    _companion.OnPedDeleted(item.Slot, item.PedHandle);
                }
                _kernel.NotifyRaw(displayName + " deleted.");
                _kernel.Debug.Info("Detected external deleted ped. key=" + pair.Key + ", slot=" + item.Slot + ", handle=" + item.PedHandle + ".");
                _data.ForgetDeadIdentity(item.Slot);
                // Removal waits for the loop below because changing a dictionary while enumerating
                // it throws.
                missingKeys.Add(pair.Key);
            }

            foreach (string key in missingKeys)
            {
                _lastObservedByKey.Remove(key);
            }
        }

        private void TrackObservedSubjects(List<CharacterStatusSubject> subjects)
        {
            if (subjects == null)
            {
                return;
            }

            foreach (CharacterStatusSubject subject in subjects)
            {
                // Only subjects whose ped exists right now are recorded, so each stored handle
                // belonged to an existing ped when it was taken.
                if (subject == null || string.IsNullOrWhiteSpace(subject.Key) || !NativeBridge.Exists(subject.Ped))
                {
                    continue;
                }

                _lastObservedByKey[subject.Key] = new LastObservedIdentity
                {
                    Slot = subject.Slot,
                    Key = subject.Key,
                    DisplayName = subject.DisplayName,
                    PedHandle = subject.Ped.Handle
                };

                // Profile progress is cached on every tick, so a later deletion can still save it
                // once the ped is gone.
                if (IdentitySlots.IsProfile(subject.Slot))
                {
                    _data.CacheProfileProgressFromPed(subject.Slot, subject.Ped, "StatusMonitorObserved");
                }
            }
        }

        /// <summary>
        /// Handles a Deleted event from the status monitor. It uses the same cache-based saves,
        /// notification and ForgetDeadIdentity call as the external-delete path.
        /// </summary>
        private void NotifyDeleted(CharacterStatusSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }
            if (IdentitySlots.IsProfile(snapshot.Slot))
            {
                _data.SaveCachedProfileProgress(snapshot.Slot, "PedDeleted");
                _weaponStorage.SnapshotProfileSlotFromLastAlive(snapshot.Slot, "PedDeleted");
                _companion.OnPedDeleted(snapshot.Slot, snapshot.PedHandle);
            }

            string displayName = string.IsNullOrWhiteSpace(snapshot.DisplayName) ? "Character" : snapshot.DisplayName;
            _kernel.NotifyRaw(displayName + " deleted.");
            _data.ForgetDeadIdentity(snapshot.Slot);
        }

        /// <summary>
        /// Builds the death message, and only player-controlled deaths get a named killer. A
        /// vehicle death source with a known identity gives "&lt;name&gt; mowed you down.".
        /// Otherwise, an existing source with a known identity gives "&lt;name&gt; killed you.".
        /// Every other case gives "&lt;display name&gt; died.", or "Character died." when there is
        /// no snapshot or the name is blank.
        /// </summary>
        private string ResolveStatusDeathNotification(CharacterStatusEvent item)
        {
            CharacterStatusSnapshot snapshot = item == null ? null : item.Current;
            if (snapshot == null)
            {
                return "Character died.";
            }

            string displayName = string.IsNullOrWhiteSpace(snapshot.DisplayName) ? "Character" : snapshot.DisplayName;
            if (snapshot.IsPlayerControlled)
            {
                string knownKillerName;
                if (snapshot.DeathSourceIsVehicle && _data.TryResolveKnownIdentityName(snapshot.DeathSource, out knownKillerName))
                {
                    return knownKillerName + " mowed you down.";
                }

                if (NativeBridge.Exists(snapshot.DeathSource) && _data.TryResolveKnownIdentityName(snapshot.DeathSource, out knownKillerName))
                {
                    return knownKillerName + " killed you.";
                }
            }

            return displayName + " died.";
        }

        private void TickModelVoice(Ped livePlayer, bool liveIsOrigin, int liveProfileSlot)
        {
            // Only profile identities are tracked here; the origin player and an invalid ped are
            // skipped.
            if (liveIsOrigin || !NativeBridge.IsValid(livePlayer))
            {
                return;
            }

            LoadedCharacterProfile profile = _data.GetProfile(liveProfileSlot);
            if (profile == null || profile.Manifest == null)
            {
                return;
            }

            int modelHash = livePlayer.Model.Hash;
            int lastModelHash;
            // A slot seen for the first time, or seen with a new hash, updates the stored model
            // name, clears its voice flag and returns. The voice group is therefore handled on a
            // later tick at the earliest.
            if (!_lastModelHashBySlot.TryGetValue(liveProfileSlot, out lastModelHash) || lastModelHash != modelHash)
            {
                // The kernel's registry name for the hash is used first, and the manifest's
                // PedModel is the fallback.
                string modelName = _kernel.ResolveBestModelName(modelHash, profile.Manifest.PedModel);
                _data.UpdateProfileModel(liveProfileSlot, modelName, "Runtime ped model changed.");
                _lastModelHashBySlot[liveProfileSlot] = modelHash;
                _voiceAppliedThisModel.Remove(liveProfileSlot);
                _kernel.NotifyRaw("Updated Character Model Name: " + modelName);
                return;
            }

            if (_voiceAppliedThisModel.Contains(liveProfileSlot))
            {
                return;
            }

            PedVoiceGroupResolution voiceResolution = PedVoiceGroupRules.Resolve(profile.Manifest);
            // Blocked and no-override results still mark the slot as handled, so the rules are not
            // evaluated again on every tick until the model changes.
            if (voiceResolution.BlockAllRuntimeAudioMutation)
            {
                _kernel.Debug.Info("Skipped voice group for " + profile.Manifest.PedModel + ": " + voiceResolution.Reason);
                _voiceAppliedThisModel.Add(liveProfileSlot);
                return;
            }
            if (!voiceResolution.ShouldOverride)
            {
                _voiceAppliedThisModel.Add(liveProfileSlot);
                return;
            }

            NativeBridge.SetPedVoiceGroup(livePlayer, voiceResolution.ResolvedVoiceGroupName);
            _voiceAppliedThisModel.Add(liveProfileSlot);
            _kernel.NotifyRaw("Updated " + profile.Manifest.PedModel + " voice group: " + voiceResolution.ResolvedVoiceGroupName);
        }

        /// <summary>
        /// Last known slot, display name and ped handle for a subject key. They are kept so a
        /// deletion can still be reported after the subject stops appearing.
        /// </summary>
        private sealed class LastObservedIdentity
        {
            public int Slot;
            public string Key;
            public string DisplayName;
            public int PedHandle;
        }
    }

}
