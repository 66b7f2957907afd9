/*
 * Tracks runtime and saved state for one origin character and a fixed set of numbered profile
 * characters. That state covers the ped handle standing for each identity, each profile's personal
 * vehicle, snapshots of dead identities awaiting explicit cleanup, and last-seen progress.
 * Profiles are loaded once through CharacterProfileStore in the constructor and changed in memory,
 * and progress and vehicle lists are written back through that store. Peds and vehicles created or
 * bound here go into handle sets so CleanupSpawnedEntities can delete them later. GetProfilePed
 * clears a stored ped handle whenever it no longer resolves, so stale profile handles heal on the
 * next lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CharacterProfile;
using CharacterSwitchCore;
using GTA;
using GTA.Math;

namespace WorkingCharacterSwitch
{
    public sealed class GameDataStore
    {
        /// <summary>
        /// Supplies logging, profile paths, model-name resolution, respawn and dead-health
        /// thresholds, startup distance settings and user notifications for every method here.
        /// </summary>
        private readonly ModKernel _kernel;
        private readonly CharacterProfileStore _profileStore;
        /// <summary>
        /// Loaded once and never reloaded here. GetProfile reads entry slot-1, so the list needs an
        /// entry for every profile slot; entries, and their Manifest, may still be null, and
        /// callers check for that.
        /// </summary>
        private readonly IReadOnlyList<LoadedCharacterProfile> _profiles;
        /// <summary>
        /// A mutable struct kept in a non-readonly field so assignments such as _origin.PedHandle =
        /// 0 change the stored value. PedHandle 0 means no origin ped is known.
        /// </summary>
        private OriginRuntimeState _origin;
        private readonly WorldRuntimeServices _startup;
        /// <summary>
        /// Set to the normalized active slot on every SyncLivePlayerIdentity call with a valid live
        /// ped.
        /// </summary>
        private int _lastActiveSlot;
        /// <summary>
        /// Per-profile runtime state indexed by slot-1, with a fixed 8 entries, so every profile
        /// slot must map to an index from 0 to 7. A PedHandle or PersonalVehicleHandle of 0 means
        /// nothing is tracked for that slot.
        /// </summary>
        private readonly RuntimePedState[] _runtime = new RuntimePedState[8];
        /// <summary>
        /// Handles of peds created by SpawnPed. CleanupSpawnedEntities deletes them in bulk; single
        /// handles are dropped when a dead identity is deleted or respawned.
        /// </summary>
        private readonly HashSet<int> _spawnedPedHandles = new HashSet<int>();
        /// <summary>
        /// Handles of vehicles spawned or bound as personal vehicles. This includes vehicles a
        /// profile was driving that BindRuntimePersonalVehicleHandle adopted, so bulk cleanup
        /// deletes those as well.
        /// </summary>
        private readonly HashSet<int> _spawnedVehicleHandles = new HashSet<int>();
        /// <summary>
        /// At most one dead snapshot per slot, origin included, stored as a clone. Entries are
        /// removed when cleaned up, found stale or alive, or when the slot respawns.
        /// </summary>
        private readonly Dictionary<int, CharacterStatusSnapshot> _deadSnapshotsBySlot = new Dictionary<int, CharacterStatusSnapshot>();
        /// <summary>
        /// Shared by startup vehicle choice, the random fallback model pick and the
        /// inside-or-outside coin flip in PlacePedAroundPersonalVehicle.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Last captured live progress per profile slot, indexed slot-1. A default entry has
        /// HasValue false, which SaveCachedProfileProgress treats as nothing cached.
        /// </summary>
        private readonly CachedProfileProgress[] _lastLiveProgressBySlot = new CachedProfileProgress[8];

        public GameDataStore(ModKernel kernel)
        {
            _kernel = kernel;
            // Gives the origin a name before any player is registered.
            // RegisterOriginFromCurrentPlayer later passes the current name as the fallback to
            // ResolveBestModelName, so this value survives if the hash cannot be resolved.
            _origin.ModelName = "player_zero";
            _kernel.Debug.Info("CharacterProfile root: " + kernel.GetCharacterProfileRootPath());
            _kernel.Debug.Info("CharacterProfile quarantine: " + kernel.GetCharacterProfileQuarantineRootPath());
            // The store gets the root, quarantine and log paths from the kernel. The list
            // LoadProfiles returns is kept for the store's whole lifetime.
            _profileStore = new CharacterProfileStore(
                kernel.GetCharacterProfileRootPath(),
                kernel.GetCharacterProfileQuarantineRootPath(),
                kernel.GetCharacterProfileLogPath());
            _profiles = _profileStore.LoadProfiles();
            _startup = new WorldRuntimeServices(kernel, this);

            // List index i is reported as slot i+1, the same mapping GetProfile uses. Null entries
            // and entries without a manifest are skipped, and each loaded profile's ped model is
            // added to the kernel's known model names.
            for (int i = 0; i < _profiles.Count; i++)
            {
                if (_profiles[i] != null && _profiles[i].Manifest != null)
                {
                    _kernel.AddKnownModelName(_profiles[i].Manifest.PedModel);
                    _kernel.Debug.Info("Loaded CharacterProfile slot " + (i + 1) + " from " + _profiles[i].FolderName + ".");
                }
            }

            // A startup pass over every profile slot that rewrites each random vehicle allow list.
            // It drops blanks, duplicates, and the gated Gen9 models when that content is
            // unavailable. Only profiles whose list changed are saved.
            NormalizeUnavailableGen9VehicleAllowLists("StartupGen9VehicleGate");
        }

        public IReadOnlyList<LoadedCharacterProfile> Profiles
        {
            get { return _profiles; }
        }

        public CharacterProfileStore ProfileStore
        {
            get { return _profileStore; }
        }

        /// <summary>
        /// Returns null for any slot IdentitySlots does not treat as a profile. Profile slot n
        /// reads list entry n-1, which can itself be null.
        /// </summary>
        public LoadedCharacterProfile GetProfile(int slot)
        {
            if (!IdentitySlots.IsProfile(slot)) return null;
            return _profiles[slot - 1];
        }

        /// <summary>
        /// Falls back to "profile" plus the slot number; for example, slot 3 with a blank PedModel
        /// gives "profile3". Otherwise it returns the manifest's ped model, so ped model names
        /// double as display names in logs, status subjects and notifications.
        /// </summary>
        public string GetProfileDisplayName(int slot)
        {
            LoadedCharacterProfile profile = GetProfile(slot);
            if (profile == null || profile.Manifest == null || string.IsNullOrWhiteSpace(profile.Manifest.PedModel))
            {
                return "profile" + slot;
            }

            return profile.Manifest.PedModel;
        }

        /// <summary>
        /// Captures the ped now, stores the snapshot in the cache even if the save then finds
        /// nothing changed, and persists it. A false result covers bad input as well as unchanged
        /// progress.
        /// </summary>
        public bool SaveProfileProgressFromPed(int slot, Ped ped, string reason)
        {
            if (!IdentitySlots.IsProfile(slot) || !NativeBridge.Exists(ped)) return false;

            CachedProfileProgress snapshot = BuildProfileProgressSnapshotFromPed(ped);
            if (!snapshot.HasValue) return false;

            _lastLiveProgressBySlot[slot - 1] = snapshot;
            return SaveProfileProgressSnapshot(slot, snapshot, reason ?? "PedProgressSnapshot");
        }

        /// <summary>
        /// Updates only the in-memory cache, with no disk write. TickVehicleOwnership calls it for
        /// the live profile each tick, so SaveCachedProfileProgress can persist the latest state
        /// later, even after the ped is gone.
        /// </summary>
        public bool CacheProfileProgressFromPed(int slot, Ped ped, string reason)
        {
            if (!IdentitySlots.IsProfile(slot) || !NativeBridge.Exists(ped)) return false;
            if (string.IsNullOrEmpty(reason)) throw new ArgumentException("'reason' cannot be null or empty.", "reason");
            if (ped == null) throw new ArgumentNullException("ped");

            CachedProfileProgress snapshot = BuildProfileProgressSnapshotFromPed(ped);
            if (!snapshot.HasValue) return false;

            _lastLiveProgressBySlot[slot - 1] = snapshot;
            return true;
        }

        /// <summary>
        /// Persists whatever was last cached for the slot, so it works without a live ped. It
        /// returns false, with a trace line, when nothing was ever cached for the slot.
        /// </summary>
        public bool SaveCachedProfileProgress(int slot, string reason)
        {
            if (!IdentitySlots.IsProfile(slot)) return false;

            CachedProfileProgress snapshot = _lastLiveProgressBySlot[slot - 1];
            if (!snapshot.HasValue)
            {
                _kernel.Debug.Trace("No cached live profile progress to save. slot=" + slot + ", reason=" + (reason ?? string.Empty) + ".");
                return false;
            }

            return SaveProfileProgressSnapshot(slot, snapshot, reason ?? "CachedProfileProgressSnapshot");
        }

        /// <summary>
        /// Starts from an empty value with HasValue false, seat -1 and empty vehicle strings, and
        /// returns that unchanged when the ped is gone. SeatIndex stays -1 even when the ped is in
        /// a vehicle, and VehicleName is set to the same resolved model name as VehicleModel.
        /// </summary>
        private CachedProfileProgress BuildProfileProgressSnapshotFromPed(Ped ped)
        {
            CachedProfileProgress snapshot = new CachedProfileProgress();
            snapshot.HasValue = false;
            snapshot.VehicleHandle = 0;
            snapshot.VehicleModel = string.Empty;
            snapshot.VehicleName = string.Empty;
            snapshot.SeatIndex = -1;

            if (!NativeBridge.Exists(ped)) return snapshot;

            snapshot.HasValue = true;
            snapshot.Position = new ProfileVector3
            {
                X = ped.Position.X,
                Y = ped.Position.Y,
                Z = ped.Position.Z
            };
            snapshot.Heading = ped.Heading;
            snapshot.Health = NativeBridge.GetEntityHealth(ped);
            snapshot.Armour = ped.Armor;

            Vehicle vehicle;
            // If the vehicle's model name cannot be resolved, VehicleModel stays empty but
            // VehicleHandle is still set. SaveProfileProgressSnapshot then skips ownership,
            // because it keys on the model string.
            if (TryGetCurrentVehicleForPed(ped, out vehicle))
            {
                string modelName = ResolveVehicleModelName(vehicle);
                snapshot.VehicleHandle = vehicle.Handle;
                snapshot.VehicleModel = modelName;
                snapshot.VehicleName = modelName;
                snapshot.SeatIndex = -1;
            }

            return snapshot;
        }

        /// <summary>
        /// Vehicle ownership is recorded before the change check, so a snapshot identical to saved
        /// progress still remembers its vehicle model and rebinds the runtime vehicle handle. The
        /// progress fields are overwritten and saved only when HasProfileProgressChanged reports a
        /// difference.
        /// </summary>
        private bool SaveProfileProgressSnapshot(int slot, CachedProfileProgress snapshot, string reason)
        {
            if (!IdentitySlots.IsProfile(slot) || !snapshot.HasValue) return false;

            LoadedCharacterProfile profile = GetProfile(slot);
            if (profile == null || profile.Progress == null) return false;

            // An empty VehicleModel means the ped was on foot or its vehicle name was unresolved,
            // so no ownership is recorded.
            if (!string.IsNullOrWhiteSpace(snapshot.VehicleModel))
            {
                RememberProfileVehicleModel(slot, snapshot.VehicleModel, (reason ?? "PedProgressSnapshot") + ".VehicleOwnership");
                // The handle is re-resolved here because the snapshot may be cached and the
                // vehicle deleted since then. Binding is skipped when the vehicle no longer
                // resolves, while the model is still remembered.
                Vehicle snapshotVehicle = ResolveVehicle(snapshot.VehicleHandle);
                if (NativeBridge.IsValid(snapshotVehicle))
                {
                    BindRuntimePersonalVehicleHandle(slot, snapshotVehicle, snapshot.VehicleModel, (reason ?? "PedProgressSnapshot") + ".VehicleRuntimeBind");
                }
            }

            // Unchanged progress returns false, the same result as invalid input, so callers
            // cannot tell the two apart.
            if (!HasProfileProgressChanged(profile.Progress, snapshot))
            {
                _kernel.Debug.Trace("Profile progress unchanged; skipped save. slot=" + slot + ", model=" + GetProfileDisplayName(slot) + ", reason=" + (reason ?? string.Empty) + ".");
                return false;
            }

            profile.Progress.HasLastKnownPosition = true;
            profile.Progress.LastKnownPosition = snapshot.Position;
            profile.Progress.LastKnownHeading = snapshot.Heading;
            profile.Progress.LastKnownHealth = snapshot.Health;
            profile.Progress.LastKnownArmour = snapshot.Armour;
            profile.Progress.LastKnownVehicleModel = snapshot.VehicleModel ?? string.Empty;
            profile.Progress.LastKnownVehicleName = snapshot.VehicleName ?? string.Empty;
            profile.Progress.LastKnownSeatIndex = snapshot.SeatIndex;

            _profileStore.SaveProgress(profile, reason ?? "PedProgressSnapshot");
            _kernel.Debug.Info(
                "Saved profile progress from snapshot. slot=" + slot +
                ", model=" + GetProfileDisplayName(slot) +
                ", health=" + profile.Progress.LastKnownHealth +
                ", armour=" + profile.Progress.LastKnownArmour +
                ", reason=" + (reason ?? string.Empty) + ".");
            return true;
        }

        /// <summary>
        /// Progress without a saved position always counts as changed, so the first snapshot for a
        /// profile always saves. Positions and heading use a 0.01 tolerance, health, armour and
        /// seat must match exactly, and vehicle strings compare case-insensitively with null equal
        /// to empty.
        /// </summary>
        private static bool HasProfileProgressChanged(ProfileProgressDocument progress, CachedProfileProgress snapshot)
        {
            if (progress == null || !snapshot.HasValue) return false;
            if (!progress.HasLastKnownPosition) return true;
            if (!NearlyEqual(progress.LastKnownPosition.X, snapshot.Position.X)
                || !NearlyEqual(progress.LastKnownPosition.Y, snapshot.Position.Y)
                || !NearlyEqual(progress.LastKnownPosition.Z, snapshot.Position.Z))
            {
                return true;
            }

            if (!NearlyEqual(progress.LastKnownHeading, snapshot.Heading)) return true;
            if (progress.LastKnownHealth != snapshot.Health) return true;
            if (progress.LastKnownArmour != snapshot.Armour) return true;
            if (!StringEquals(progress.LastKnownVehicleModel, snapshot.VehicleModel)) return true;
            if (!StringEquals(progress.LastKnownVehicleName, snapshot.VehicleName)) return true;
            if (progress.LastKnownSeatIndex != snapshot.SeatIndex) return true;

            return false;
        }

        /// <summary>
        /// Two values count as equal within 0.01. For example, 100.004 and 100.012 differ by 0.008
        /// and count as equal, while 100.00 and 100.02 do not.
        /// </summary>
        private static bool NearlyEqual(float left, float right)
        {
            return Math.Abs(left - right) <= 0.01f;
        }

        /// <summary>
        /// Null and empty compare equal, and case is ignored, so "Adder" matches "adder".
        /// </summary>
        private static bool StringEquals(string left, string right)
        {
            return string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A ped is looked up directly. For a vehicle, the driver seat (-1) is checked first, then
        /// passenger seats 0 to maxPassengers-1, and the first known identity wins. For example, a
        /// maximum of 3 passengers checks seats 0, 1 and 2, and a negative count is clamped to 0,
        /// which checks none.
        /// </summary>
        public bool TryResolveKnownIdentityName(Entity entity, out string name)
        {
            name = null;
            if (!NativeBridge.Exists(entity)) return false;

            Ped ped = entity as Ped;
            if (NativeBridge.IsValid(ped))
            {
                return TryResolveKnownIdentityName(ped, out name);
            }

            Vehicle vehicle = entity as Vehicle;
            if (NativeBridge.IsValid(vehicle))
            {
                Ped driver = NativeBridge.GetPedInVehicleSeat(vehicle, -1);
                if (TryResolveKnownIdentityName(driver, out name)) return true;

                int passengerSeats = Math.Max(0, NativeBridge.GetVehicleMaxPassengers(vehicle));
                for (int seat = 0; seat < passengerSeats; seat++)
                {
                    Ped passenger = NativeBridge.GetPedInVehicleSeat(vehicle, seat);
                    if (TryResolveKnownIdentityName(passenger, out name)) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The origin is checked before the profiles, and an origin handle of 0 never matches.
        /// Profile slots are then scanned in order through GetProfilePed, which also clears any
        /// stale handles it meets.
        /// </summary>
        public bool TryResolveKnownIdentityName(Ped ped, out string name)
        {
            name = null;
            if (!NativeBridge.IsValid(ped)) return false;

            // The "player_zero" fallback here matches the constructor default, so a blank origin
            // name still yields a usable label.
            if (_origin.PedHandle != 0 && ped.Handle == _origin.PedHandle)
            {
                name = string.IsNullOrWhiteSpace(_origin.ModelName) ? "player_zero" : _origin.ModelName;
                return true;
            }

            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                Ped profilePed = GetProfilePed(slot);
                if (!NativeBridge.IsValid(profilePed) || profilePed.Handle != ped.Handle) continue;

                name = GetProfileDisplayName(slot);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The live player's subject goes in first with IsPlayerControlled true. The key set then
        /// drops later entries for the same identity, so it is not added a second time as a
        /// non-player subject. For example, with live slot 2, "slot:2" is added first and skipped
        /// again in the profile loop. The origin ped is added separately only when it is not the
        /// live ped.
        /// </summary>
        public List<CharacterStatusSubject> CollectCharacterStatusSubjects(Ped livePlayer, bool liveIsOrigin, int liveProfileSlot)
        {
            List<CharacterStatusSubject> subjects = new List<CharacterStatusSubject>();
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int liveHandle = NativeBridge.Exists(livePlayer) ? livePlayer.Handle : 0;

            if (liveIsOrigin)
            {
                AddStatusSubject(subjects, keys, IdentitySlots.Origin, "origin", string.IsNullOrWhiteSpace(_origin.ModelName) ? "player_zero" : _origin.ModelName, livePlayer, true);
            }
            else if (IdentitySlots.IsProfile(liveProfileSlot))
            {
                AddStatusSubject(subjects, keys, liveProfileSlot, "slot:" + liveProfileSlot, GetProfileDisplayName(liveProfileSlot), livePlayer, true);
            }

            Ped originPed = NativeBridge.ResolvePed(_origin.PedHandle);
            if (NativeBridge.Exists(originPed) && originPed.Handle != liveHandle)
            {
                AddStatusSubject(subjects, keys, IdentitySlots.Origin, "origin", string.IsNullOrWhiteSpace(_origin.ModelName) ? "player_zero" : _origin.ModelName, originPed, false);
            }

            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                Ped profilePed = GetProfilePed(slot);
                // This also marks a profile ped as player-controlled when its handle matches the
                // live ped, even if liveProfileSlot did not name it.
                bool playerControlled = NativeBridge.Exists(profilePed) && profilePed.Handle == liveHandle;
                if (!NativeBridge.Exists(profilePed)) continue;

                AddStatusSubject(subjects, keys, slot, "slot:" + slot, GetProfileDisplayName(slot), profilePed, playerControlled);
            }

            return subjects;
        }

        /// <summary>
        /// Keys are trimmed before deduplication, and a blank display name falls back to the key.
        /// Duplicate keys are ignored silently, so the first caller to add a key sets its entry.
        /// </summary>
        private static void AddStatusSubject(List<CharacterStatusSubject> subjects, HashSet<string> keys, int slot, string key, string displayName, Ped ped, bool isPlayerControlled)
        {
            if (subjects == null || keys == null || string.IsNullOrWhiteSpace(key)) return;
            string normalized = key.Trim();
            if (!keys.Add(normalized)) return;

            subjects.Add(new CharacterStatusSubject
            {
                Key = normalized,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? normalized : displayName.Trim(),
                Slot = slot,
                Ped = ped,
                IsPlayerControlled = isPlayerControlled
            });
        }

        /// <summary>
        /// Checks its arguments and then only logs. Dead identities are left in the world and
        /// deleted only when they are next used explicitly, through PrepareIdentityForExplicitUse
        /// and CleanupDeadIdentity.
        /// </summary>
        public void CleanupDeadNonPlayerIdentities(Ped livePlayer, string reason)
        {
            if (livePlayer == null) throw new ArgumentNullException("livePlayer");
            if (string.IsNullOrEmpty(reason)) throw new ArgumentException("'reason' cannot be null or empty.", "reason");

            _kernel.Debug.Trace("Deferred dead-identity cleanup retained corpses until explicit use. reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// Reads the live player from Game.Player, so a missing player passes a null ped and skips
        /// only the current-player guard.
        /// </summary>
        public bool CleanupDeadIdentity(CharacterStatusSnapshot snapshot, string reason)
        {
            Ped livePlayer = Game.Player == null ? null : Game.Player.Character;
            return CleanupDeadIdentity(snapshot, livePlayer, reason);
        }

        /// <summary>
        /// The guards run in order: the player check, the staleness check, then existence and alive
        /// checks, each of which ends without deleting. Only when all pass is the corpse deleted
        /// and the slot's runtime, dead and spawned tracking cleared. It returns true even when the
        /// corpse survives the delete call.
        /// </summary>
        public bool CleanupDeadIdentity(CharacterStatusSnapshot snapshot, Ped livePlayer, string reason)
        {
            if (snapshot == null) return false;

            int livePlayerHandle = NativeBridge.Exists(livePlayer) ? livePlayer.Handle : 0;
            // A snapshot that still points at the current player is never deleted and stays in
            // _deadSnapshotsBySlot, so a later call checks it again.
            if (snapshot.PedHandle != 0 && livePlayerHandle != 0 && snapshot.PedHandle == livePlayerHandle)
            {
                _kernel.Debug.Warn("Deferred cleanup skipped because the dead snapshot still points to the current player. key=" + (snapshot.Key ?? string.Empty) + ", handle=" + snapshot.PedHandle + ".");
                return false;
            }

            // A nonzero slot handle that differs from the snapshot means the slot has since moved
            // to another ped, for example snapshot 5000 against current 6200, so the snapshot is
            // dropped. A slot handle of 0 is not treated as stale, and the snapshot's own handle
            // is used.
            int slotHandle = GetRuntimeHandleForSlot(snapshot.Slot);
            if (slotHandle != 0 && slotHandle != snapshot.PedHandle)
            {
                _kernel.Debug.Warn(
                    "Deferred cleanup ignored stale dead snapshot. key=" + (snapshot.Key ?? string.Empty) +
                    ", slot=" + snapshot.Slot +
                    ", snapshotHandle=" + snapshot.PedHandle +
                    ", currentHandle=" + slotHandle +
                    ", reason=" + (reason ?? string.Empty) + ".");
                _deadSnapshotsBySlot.Remove(snapshot.Slot);
                return false;
            }

            // If the corpse is already gone, the slot handle is cleared only if it still equals
            // the snapshot's handle.
            Ped deadPed = NativeBridge.ResolvePed(snapshot.PedHandle);
            if (!NativeBridge.Exists(deadPed))
            {
                ClearRuntimeHandle(snapshot);
                _deadSnapshotsBySlot.Remove(snapshot.Slot);
                return false;
            }

            // A ped that is alive again is left alone and its snapshot is discarded.
            if (NativeBridge.IsAlivePed(deadPed))
            {
                _kernel.Debug.Warn("Deferred cleanup skipped because snapshot handle is alive. key=" + (snapshot.Key ?? string.Empty) + ", slot=" + snapshot.Slot + ", handle=" + snapshot.PedHandle + ", reason=" + (reason ?? string.Empty) + ".");
                _deadSnapshotsBySlot.Remove(snapshot.Slot);
                return false;
            }

            string displayName = string.IsNullOrWhiteSpace(snapshot.DisplayName) ? "Character" : snapshot.DisplayName;
            NativeBridge.DeleteEntity(deadPed);
            // Existence is re-checked after the delete call so the log and notification reflect
            // what actually happened. The tracking is cleared either way.
            bool removed = !NativeBridge.Exists(deadPed);
            ClearRuntimeHandle(snapshot);
            _deadSnapshotsBySlot.Remove(snapshot.Slot);
            _spawnedPedHandles.Remove(snapshot.PedHandle);

            _kernel.Debug.Info("Cleaned deferred dead identity on explicit use. key=" + (snapshot.Key ?? string.Empty) + ", slot=" + snapshot.Slot + ", name=" + displayName + ", handle=" + snapshot.PedHandle + ", removed=" + removed + ", reason=" + (reason ?? string.Empty) + ".");
            if (removed)
            {
                _kernel.NotifyRaw(displayName + " deleted.");
            }
            else
            {
                _kernel.Debug.Warn("Dead identity corpse still exists after explicit delete request. handle=" + snapshot.PedHandle + ", name=" + displayName + ".");
            }
            return true;
        }

        /// <summary>
        /// Returns the tracked handle for origin or profile slots, and 0 for any other slot.
        /// CleanupDeadIdentity treats that 0 as "not stale".
        /// </summary>
        private int GetRuntimeHandleForSlot(int slot)
        {
            if (slot == IdentitySlots.Origin) return _origin.PedHandle;
            if (IdentitySlots.IsProfile(slot)) return _runtime[slot - 1].PedHandle;
            return 0;
        }

        /// <summary>
        /// A handle is cleared only when it still equals the snapshot's handle, so a newer ped in
        /// the slot is kept. Clearing a profile handle also cancels its pending weapon loadout.
        /// </summary>
        private void ClearRuntimeHandle(CharacterStatusSnapshot snapshot)
        {
            if (snapshot == null) return;
            if (snapshot.Slot == IdentitySlots.Origin)
            {
                if (_origin.PedHandle == snapshot.PedHandle) _origin.PedHandle = 0;
                return;
            }

            if (IdentitySlots.IsProfile(snapshot.Slot))
            {
                int index = snapshot.Slot - 1;
                if (_runtime[index].PedHandle == snapshot.PedHandle)
                {
                    _runtime[index].PedHandle = 0;
                    _runtime[index].WeaponLoadoutPendingApply = false;
                }
            }
        }

        /// <summary>
        /// Invalid slots and zero handles are ignored. A clone is stored so later changes to the
        /// caller's object do not alter it, and any earlier snapshot for the slot is replaced.
        /// </summary>
        public void MarkIdentityDead(CharacterStatusSnapshot snapshot, string reason)
        {
            if (snapshot == null) return;
            if (!IdentitySlots.IsValid(snapshot.Slot) || snapshot.PedHandle == 0) return;

            _deadSnapshotsBySlot[snapshot.Slot] = CloneStatusSnapshot(snapshot);
            _kernel.Debug.Info("Marked identity dead for deferred cleanup. key=" + (snapshot.Key ?? string.Empty) + ", slot=" + snapshot.Slot + ", handle=" + snapshot.PedHandle + ", playerControlled=" + snapshot.IsPlayerControlled + ", reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// Forgets the snapshot without touching the ped.
        /// </summary>
        public void ForgetDeadIdentity(int slot)
        {
            if (!IdentitySlots.IsValid(slot)) return;
            _deadSnapshotsBySlot.Remove(slot);
        }

        /// <summary>
        /// Uses the recorded snapshot if there is one, otherwise checks now whether the slot's
        /// tracked ped is dead and records it. It returns false when nothing dead is found, so
        /// teleport and switch callers simply continue.
        /// </summary>
        public bool PrepareIdentityForExplicitUse(int slot, Ped livePlayer, string reason)
        {
            if (!IdentitySlots.IsValid(slot)) return false;

            CharacterStatusSnapshot snapshot;
            if (!_deadSnapshotsBySlot.TryGetValue(slot, out snapshot))
            {
                snapshot = BuildCurrentDeadSnapshotForSlot(slot, livePlayer);
                if (snapshot != null) MarkIdentityDead(snapshot, "late observed before explicit use");
            }

            if (snapshot == null) return false;
            return CleanupDeadIdentity(snapshot, livePlayer, reason);
        }

        /// <summary>
        /// Returns null when the slot's ped is missing or alive. Keys use the same "origin" and
        /// "slot:n" format as CollectCharacterStatusSubjects, so snapshots and status subjects
        /// agree on keys.
        /// </summary>
        private CharacterStatusSnapshot BuildCurrentDeadSnapshotForSlot(int slot, Ped livePlayer)
        {
            int liveHandle = NativeBridge.Exists(livePlayer) ? livePlayer.Handle : 0;
            Ped ped = slot == IdentitySlots.Origin ? NativeBridge.ResolvePed(_origin.PedHandle) :
                IdentitySlots.IsProfile(slot) ? NativeBridge.ResolvePed(_runtime[slot - 1].PedHandle) : null;
            if (!NativeBridge.Exists(ped) || NativeBridge.IsAlivePed(ped)) return null;

            Entity source = NativeBridge.GetPedSourceOfDeath(ped);
            return new CharacterStatusSnapshot
            {
                Key = slot == IdentitySlots.Origin ? "origin" : "slot:" + slot,
                DisplayName = slot == IdentitySlots.Origin ? (string.IsNullOrWhiteSpace(_origin.ModelName) ? "player_zero" : _origin.ModelName) : GetProfileDisplayName(slot),
                Slot = slot,
                PedHandle = ped.Handle,
                IsPlayerControlled = liveHandle != 0 && ped.Handle == liveHandle,
                LifeState = CharacterLifeState.Dead,
                Health = NativeBridge.GetEntityHealth(ped),
                DeathSource = source,
                DeathCauseHash = NativeBridge.GetPedCauseOfDeath(ped),
                DeathSourceIsVehicle = NativeBridge.IsVehicleEntity(source)
            };
        }

        /// <summary>
        /// A shallow copy: DeathSource still refers to the same entity object as the source.
        /// </summary>
        private static CharacterStatusSnapshot CloneStatusSnapshot(CharacterStatusSnapshot source)
        {
            if (source == null) return null;
            return new CharacterStatusSnapshot
            {
                Key = source.Key,
                DisplayName = source.DisplayName,
                Slot = source.Slot,
                PedHandle = source.PedHandle,
                IsPlayerControlled = source.IsPlayerControlled,
                LifeState = source.LifeState,
                Health = source.Health,
                DeathSource = source.DeathSource,
                DeathCauseHash = source.DeathCauseHash,
                DeathSourceIsVehicle = source.DeathSourceIsVehicle
            };
        }

        /// <summary>
        /// The slot's own ped is left out of the occupied positions so it does not block its own
        /// start point. The last known position is offered only when the profile is eligible for
        /// it.
        /// </summary>
        public StartupLocationDefinition ResolveStartupLocation(int slot)
        {
            LoadedCharacterProfile profile = GetProfile(slot);
            bool explicitEligible = IsExplicitLastKnownEligible(profile);
            return _startup.ResolveStartupLocation(profile, CollectOccupiedPositions(GetProfilePed(slot)), explicitEligible);
        }

        /// <summary>
        /// Eligible only when the manifest asks for the last known position and saved progress
        /// actually has one.
        /// </summary>
        private bool IsExplicitLastKnownEligible(LoadedCharacterProfile profile)
        {
            return profile != null &&
                   profile.Manifest != null &&
                   profile.Manifest.StartupPositioningMode == StartupPositioningMode.LastKnownPosition &&
                   profile.Progress != null &&
                   profile.Progress.HasLastKnownPosition;
        }

        /// <summary>
        /// Gathers the live player, origin ped, every profile ped, any vehicle those peds sit in,
        /// and every profile's runtime personal vehicle. The seen set stops a handle being added
        /// twice as a ped or personal vehicle. A vehicle reached through a ped is not recorded in
        /// seen, so its position can appear twice, which only repeats a point.
        /// </summary>
        public List<Vector3> CollectOccupiedPositions(Ped pedToExclude)
        {
            List<Vector3> positions = new List<Vector3>();
            HashSet<int> seen = new HashSet<int>();
            // Only the ped is excluded. Its personal vehicle is still added by the loop below, so
            // a slot's own vehicle still counts as occupied.
            int excludedHandle = NativeBridge.IsValid(pedToExclude) ? pedToExclude.Handle : 0;

            AddPedOccupiedPosition(positions, seen, Game.Player == null ? null : Game.Player.Character, excludedHandle);
            Ped originPed = NativeBridge.ResolvePed(_origin.PedHandle);
            AddPedOccupiedPosition(positions, seen, originPed, excludedHandle);

            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                Ped ped = GetProfilePed(slot);
                AddPedOccupiedPosition(positions, seen, ped, excludedHandle);
            }

            for (int ownerSlot = IdentitySlots.FirstProfile; ownerSlot <= IdentitySlots.LastProfile; ownerSlot++)
            {
                Vehicle vehicle = ResolveVehicle(_runtime[ownerSlot - 1].PersonalVehicleHandle);
                if (NativeBridge.IsValid(vehicle) && seen.Add(vehicle.Handle))
                {
                    positions.Add(vehicle.Position);
                }
            }

            return positions;
        }

        /// <summary>
        /// The origin slot excludes the tracked origin ped. Other slots go through GetProfilePed,
        /// which yields null, and so excludes nothing, for non-profile slots.
        /// </summary>
        public List<Vector3> CollectOccupiedPositions(int excludingSlot)
        {
            Ped excluded = excludingSlot == IdentitySlots.Origin ? NativeBridge.ResolvePed(_origin.PedHandle) : GetProfilePed(excludingSlot);
            return CollectOccupiedPositions(excluded);
        }

        /// <summary>
        /// Skips invalid peds, the excluded handle and handles already seen. It then adds the ped's
        /// position and, when the ped is in a vehicle, that vehicle's position too.
        /// </summary>
        private static void AddPedOccupiedPosition(List<Vector3> positions, HashSet<int> seen, Ped ped, int excludedHandle)
        {
            if (positions == null || seen == null || !NativeBridge.IsValid(ped)) return;
            if (ped.Handle == excludedHandle) return;
            if (!seen.Add(ped.Handle)) return;

            positions.Add(ped.Position);
            Vehicle vehicle = NativeBridge.GetVehiclePedIsIn(ped);
            if (NativeBridge.IsValid(vehicle))
            {
                positions.Add(vehicle.Position);
            }
        }

        /// <summary>
        /// Resolves the stored handle each call. When the ped no longer resolves, the handle and
        /// pending-loadout flag are cleared, so later calls return null without re-resolving.
        /// </summary>
        public Ped GetProfilePed(int slot)
        {
            if (!IdentitySlots.IsProfile(slot)) return null;
            Ped ped = NativeBridge.ResolvePed(_runtime[slot - 1].PedHandle);
            if (!NativeBridge.IsValid(ped))
            {
                _runtime[slot - 1].PedHandle = 0;
                _runtime[slot - 1].WeaponLoadoutPendingApply = false;
                return null;
            }
            return ped;
        }

        /// <summary>
        /// When the live player is the origin, it is returned directly; otherwise the stored origin
        /// handle is resolved. Unlike GetProfilePed, a stale origin handle is not cleared here.
        /// </summary>
        public Ped GetOriginPed(Ped livePlayer, bool liveIsOrigin)
        {
            if (liveIsOrigin && NativeBridge.IsValid(livePlayer)) return livePlayer;
            Ped ped = NativeBridge.ResolvePed(_origin.PedHandle);
            if (!NativeBridge.IsValid(ped)) return null;
            return ped;
        }

        /// <summary>
        /// Set by EnsureProfileReady for each fresh spawn and cleared when the slot's handle is
        /// cleared or the flag is consumed.
        /// </summary>
        public bool HasProfileWeaponLoadoutPendingApply(int slot)
        {
            if (!IdentitySlots.IsProfile(slot)) return false;
            return _runtime[slot - 1].WeaponLoadoutPendingApply;
        }

        public void ClearProfileWeaponLoadoutPendingApply(int slot)
        {
            if (!IdentitySlots.IsProfile(slot)) return;
            _runtime[slot - 1].WeaponLoadoutPendingApply = false;
        }

        /// <summary>
        /// Returns true at most once per spawn: the first call clears the flag, and later calls
        /// return false until the slot respawns.
        /// </summary>
        public bool ConsumeProfileWeaponLoadoutPendingApply(int slot)
        {
            if (!HasProfileWeaponLoadoutPendingApply(slot)) return false;
            ClearProfileWeaponLoadoutPendingApply(slot);
            return true;
        }

        /// <summary>
        /// For a live profile it first caches progress, which is memory only. It then runs the
        /// ownership check for every profile slot, whichever is live.
        /// </summary>
        public void TickVehicleOwnership(Ped livePlayer, bool liveIsOrigin, int liveProfileSlot, string reason)
        {
            if (!liveIsOrigin && IdentitySlots.IsProfile(liveProfileSlot) && NativeBridge.IsValid(livePlayer))
            {
                CacheProfileProgressFromPed(liveProfileSlot, livePlayer, reason ?? "VehicleOwnershipTick");
            }

            for (int ownerSlot = IdentitySlots.FirstProfile; ownerSlot <= IdentitySlots.LastProfile; ownerSlot++)
            {
                CheckActivePersonalVehicleOwnership(ownerSlot, reason ?? "VehicleOwnershipTick");
            }
        }

        /// <summary>
        /// Counts the slots whose vehicle model was newly remembered or migrated. Dead or missing
        /// peds are skipped, and a runtime bind happens even when the model was already known and
        /// is not counted.
        /// </summary>
        public int SnapshotAllLiveProfileVehicles(string reason)
        {
            int count = 0;
            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                Ped ped = GetProfilePed(slot);
                if (!NativeBridge.IsValid(ped) || !NativeBridge.IsAlivePed(ped)) continue;
                if (RememberVehicleFromPed(slot, ped, reason ?? "LiveVehicleSnapshot")) count++;
            }
            return count;
        }

        /// <summary>
        /// The return value reflects only the saved-list change, not the runtime bind, which runs
        /// whenever a model name was resolved.
        /// </summary>
        private bool RememberVehicleFromPed(int slot, Ped ped, string reason)
        {
            Vehicle vehicle;
            if (!TryGetCurrentVehicleForPed(ped, out vehicle)) return false;

            string modelName = ResolveVehicleModelName(vehicle);
            if (string.IsNullOrWhiteSpace(modelName)) return false;

            bool remembered = RememberProfileVehicleModel(slot, modelName, (reason ?? "VehicleOwnershipSnapshot"));
            BindRuntimePersonalVehicleHandle(slot, vehicle, modelName, (reason ?? "VehicleOwnershipSnapshot") + ".RuntimeBind");
            return remembered;
        }

        /// <summary>
        /// Rejects numeric names and unavailable Gen9 models, creating the document and its list if
        /// missing. An existing matching entry returns false without saving, and a numeric-hash
        /// entry is migrated in place. Otherwise a new entry is appended and saved.
        /// </summary>
        private bool RememberProfileVehicleModel(int slot, string modelName, string reason)
        {
            if (!IdentitySlots.IsProfile(slot)) return false;
            string normalized = NormalizeVehicleModelName(modelName);
            if (string.IsNullOrWhiteSpace(normalized)) return false;

            if (LooksLikeNumericModelName(normalized))
            {
                _kernel.Debug.Warn("Skipped numeric vehicle ownership model for slot " + slot + ": " + normalized + ". reason=" + (reason ?? string.Empty) + ".");
                return false;
            }

            if (!CanUseVehicleModel(normalized))
            {
                _kernel.Debug.Warn("Skipped unavailable vehicle ownership model for slot " + slot + ": " + normalized + ". reason=" + (reason ?? string.Empty) + ".");
                return false;
            }

            LoadedCharacterProfile profile = GetProfile(slot);
            if (profile == null) return false;

            if (profile.PersonalVehicles == null)
            {
                profile.PersonalVehicles = PersonalVehicleDocument.CreateDefault();
            }

            if (profile.PersonalVehicles.Vehicles == null)
            {
                profile.PersonalVehicles.Vehicles = new List<PersonalVehicleEntry>();
            }

            // A target hash of 0 turns migration off, because the first test in the condition
            // below fails.
            int targetHash = NativeBridge.GetHashKey(normalized);
            for (int i = 0; i < profile.PersonalVehicles.Vehicles.Count; i++)
            {
                PersonalVehicleEntry existingEntry = profile.PersonalVehicles.Vehicles[i];
                string existingModel = NormalizeVehicleModelName(existingEntry.VehicleModel);
                if (string.Equals(existingModel, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                int parsedHash;
                // An entry stored as a numeric hash string whose value equals the hash of the new
                // name is renamed to that name, and its Name is cleared, instead of a second entry
                // being added. For example, an entry whose text parses to the target hash becomes
                // the readable model name, and the method returns true.
                if (targetHash != 0 && LooksLikeNumericModelName(existingModel) && TryParseModelHash(existingModel, out parsedHash) && parsedHash == targetHash)
                {
                    existingEntry.Name = string.Empty;
                    existingEntry.VehicleModel = normalized;
                    profile.PersonalVehicles.Vehicles[i] = existingEntry;
                    _profileStore.SavePersonalVehicles(profile, reason ?? "VehicleOwnershipModelNameMigrated");
                    _kernel.Debug.Info("Migrated numeric vehicle ownership model for slot " + slot + " to " + normalized + ". reason=" + (reason ?? string.Empty) + ".");
                    return true;
                }
            }

            // Only the first entry in an empty list becomes the startup vehicle. Later additions
            // are random candidates but not startup vehicles.
            bool firstVehicle = profile.PersonalVehicles.Vehicles.Count == 0;
            PersonalVehicleEntry entry = new PersonalVehicleEntry();
            entry.VehicleModel = normalized;
            entry.Enabled = true;
            entry.UseAsStartupVehicle = firstVehicle;
            entry.RandomCandidate = true;
            entry.PreferredSeat = -1;
            profile.PersonalVehicles.Vehicles.Add(entry);
            _profileStore.SavePersonalVehicles(profile, reason ?? "VehicleOwnershipAdded");
            _kernel.Debug.Info("Remembered vehicle ownership for slot " + slot + ": model=" + normalized + ", reason=" + (reason ?? string.Empty) + ".");
            return true;
        }

        /// <summary>
        /// Removes every entry whose normalized model matches and saves only if something was
        /// removed. If no enabled startup entry is left, the first remaining entry is made the
        /// startup vehicle and enabled. For example, removing startup "a" from [a, b] promotes "b".
        /// </summary>
        private bool RemoveOwnedVehicleModel(int slot, string modelName, string reason)
        {
            if (!IdentitySlots.IsProfile(slot)) return false;
            string normalized = NormalizeVehicleModelName(modelName);
            if (string.IsNullOrWhiteSpace(normalized)) return false;

            LoadedCharacterProfile profile = GetProfile(slot);
            if (profile == null || profile.PersonalVehicles == null || profile.PersonalVehicles.Vehicles == null) return false;

            int before = profile.PersonalVehicles.Vehicles.Count;
            profile.PersonalVehicles.Vehicles.RemoveAll(delegate(PersonalVehicleEntry v)
            {
                return string.Equals(NormalizeVehicleModelName(v.VehicleModel), normalized, StringComparison.OrdinalIgnoreCase);
            });
            if (profile.PersonalVehicles.Vehicles.Count == before) return false;

            bool hasStartup = false;
            for (int i = 0; i < profile.PersonalVehicles.Vehicles.Count; i++)
            {
                if (profile.PersonalVehicles.Vehicles[i].Enabled && profile.PersonalVehicles.Vehicles[i].UseAsStartupVehicle)
                {
                    hasStartup = true;
                    break;
                }
            }

            if (!hasStartup && profile.PersonalVehicles.Vehicles.Count > 0)
            {
                PersonalVehicleEntry fallbackEntry = profile.PersonalVehicles.Vehicles[0];
                fallbackEntry.UseAsStartupVehicle = true;
                fallbackEntry.Enabled = true;
                profile.PersonalVehicles.Vehicles[0] = fallbackEntry;
            }

            _profileStore.SavePersonalVehicles(profile, reason ?? "VehicleOwnershipRemoved");
            _kernel.Debug.Info("Removed vehicle ownership for slot " + slot + ": model=" + normalized + ", reason=" + (reason ?? string.Empty) + ".");
            return true;
        }

        /// <summary>
        /// When the runtime vehicle is missing or destroyed, it is treated as lost and its
        /// ownership removed. A vehicle that exists but is temporarily not driveable keeps its
        /// ownership. Otherwise the theft rule is applied.
        /// </summary>
        private void CheckActivePersonalVehicleOwnership(int ownerSlot, string reason)
        {
            if (!IdentitySlots.IsProfile(ownerSlot)) return;

            int runtimeIndex = ownerSlot - 1;
            int vehicleHandle = _runtime[runtimeIndex].PersonalVehicleHandle;
            if (vehicleHandle == 0) return;

            string modelName = NormalizeVehicleModelName(_runtime[runtimeIndex].PersonalVehicleModel);
            Vehicle vehicle = ResolveVehicle(vehicleHandle);
            if (!NativeBridge.Exists(vehicle))
            {
                HandlePersonalVehicleLost(ownerSlot, modelName, null, reason ?? "PersonalVehicleMissing", true);
                return;
            }

            if (IsVehicleDestroyedOrGone(vehicle))
            {
                HandlePersonalVehicleLost(ownerSlot, modelName, vehicle, reason ?? "PersonalVehicleDestroyed", true);
                return;
            }

            if (!IsVehicleAvailableForUse(vehicle))
            {
                _kernel.Debug.Info("Personal vehicle is temporarily not driveable but ownership is retained. slot=" + ownerSlot + ", model=" + modelName + ", reason=" + (reason ?? string.Empty) + ".");
                return;
            }

            Ped ownerPed = GetProfilePed(ownerSlot);
            Ped driver = NativeBridge.GetPedInVehicleSeat(vehicle, -1);
            // A theft needs a valid driver who is not the owner, and an owner ped that exists. An
            // empty driver seat or the owner driving ends the check.
            if (!NativeBridge.IsValid(driver) || !NativeBridge.Exists(ownerPed) || driver.Handle == ownerPed.Handle) return;
            // Squared lengths are compared against 1000 squared, so theft needs the owner at least
            // 1000 units from the vehicle. For example, an owner 800 away keeps the vehicle while
            // another ped drives it; at 1200 ownership moves.
            if ((ownerPed.Position - vehicle.Position).LengthSquared() < 1000f * 1000f) return;

            // Ownership moves to the thief's profile slot when the driver is a profile ped.
            // Otherwise the model is only removed and the handle leaves _spawnedVehicleHandles, so
            // bulk cleanup no longer deletes it.
            int thiefSlot = ResolveProfileSlotForPed(driver);
            RemoveOwnedVehicleModel(ownerSlot, modelName, reason ?? "PersonalVehicleStolen");
            ClearActivePersonalVehicleHandle(ownerSlot);

            if (IdentitySlots.IsProfile(thiefSlot))
            {
                RememberProfileVehicleModel(thiefSlot, modelName, "VehicleStolenFromSlot" + ownerSlot);
                BindRuntimePersonalVehicleHandle(thiefSlot, vehicle, modelName, "VehicleStolenFromSlot" + ownerSlot);
                _kernel.Debug.Info("Transferred vehicle ownership after theft. fromSlot=" + ownerSlot + ", toSlot=" + thiefSlot + ", model=" + modelName + ".");
            }
            else
            {
                _spawnedVehicleHandles.Remove(vehicle.Handle);
                _kernel.Debug.Info("Removed profile vehicle ownership after theft by origin/unknown NPC. ownerSlot=" + ownerSlot + ", model=" + modelName + ".");
            }
        }

        /// <summary>
        /// Returns 0 when the ped matches no profile ped, and callers test the result with
        /// IsProfile. Scanning through GetProfilePed also clears stale handles as a side effect.
        /// </summary>
        private int ResolveProfileSlotForPed(Ped ped)
        {
            if (!NativeBridge.IsValid(ped)) return 0;
            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                Ped profilePed = GetProfilePed(slot);
                if (!NativeBridge.IsValid(profilePed)) continue;
                if (profilePed.Handle == ped.Handle) return slot;
            }
            return 0;
        }

        /// <summary>
        /// When removeOwnership is set, the saved model is removed, but the world entity is left in
        /// place. The runtime handle is always cleared, and personal-vehicle profiles with a valid
        /// ped get a replacement spawned beside the ped.
        /// </summary>
        private void HandlePersonalVehicleLost(int slot, string modelName, Vehicle vehicle, string reason, bool removeOwnership)
        {
            if (!IdentitySlots.IsProfile(slot)) return;
            string normalized = NormalizeVehicleModelName(modelName);
            if (removeOwnership && !string.IsNullOrWhiteSpace(normalized))
            {
                RemoveOwnedVehicleModel(slot, normalized, reason ?? "PersonalVehicleLost");
            }

            if (NativeBridge.Exists(vehicle))
            {
                _kernel.Debug.Info("Personal vehicle is no longer active, but entity/corpse is retained for game draw-distance cleanup. slot=" + slot + ", model=" + normalized + ", reason=" + (reason ?? string.Empty) + ".");
            }
            ClearActivePersonalVehicleHandle(slot);
            LoadedCharacterProfile profile = GetProfile(slot);
            Ped profilePed = GetProfilePed(slot);
            if (profile != null && profile.Manifest != null && profile.Manifest.SwitchWithVehicleMode == SwitchWithVehicleMode.PersonalVehicle && NativeBridge.IsValid(profilePed))
            {
                // This can recurse: EnsurePersonalVehicleForSlot calls back here when the existing
                // vehicle is destroyed. The handle is cleared just above, so the nested call finds
                // no existing vehicle and spawns a fresh one, beside the ped where it stands now.
                EnsurePersonalVehicleForSlot(slot, profile, profilePed, new StartupLocationDefinition { LocationId = "personal-vehicle.replacement", Position = profilePed.Position, Heading = profilePed.Heading }, false);
            }
        }

        /// <summary>
        /// Clears only runtime tracking. The handle stays in _spawnedVehicleHandles, so bulk
        /// cleanup may still delete that vehicle.
        /// </summary>
        private void ClearActivePersonalVehicleHandle(int slot)
        {
            if (!IdentitySlots.IsProfile(slot)) return;
            int index = slot - 1;
            _runtime[index].PersonalVehicleHandle = 0;
            _runtime[index].PersonalVehicleModel = string.Empty;
        }

        /// <summary>
        /// A non-profile slot or an invalid vehicle returns quietly before the argument checks.
        /// Numeric names are refused, so PersonalVehicleModel only ever holds a readable model
        /// name. The bound vehicle is also tracked for bulk cleanup.
        /// </summary>
        private void BindRuntimePersonalVehicleHandle(int slot, Vehicle vehicle, string modelName, string reason)
        {
            if (!IdentitySlots.IsProfile(slot)) return;
            if (!NativeBridge.IsValid(vehicle)) return;
            if (string.IsNullOrEmpty(modelName)) throw new ArgumentException("'modelName' cannot be null or empty.", "modelName");
            if (string.IsNullOrEmpty(reason)) throw new ArgumentException("'reason' cannot be null or empty.", "reason");
            if (vehicle == null) throw new ArgumentNullException("vehicle");

            string normalized = NormalizeVehicleModelName(modelName);
            if (string.IsNullOrWhiteSpace(normalized) || LooksLikeNumericModelName(normalized)) return;

            int index = slot - 1;
            _runtime[index].PersonalVehicleHandle = vehicle.Handle;
            _runtime[index].PersonalVehicleModel = normalized;
            _spawnedVehicleHandles.Add(vehicle.Handle);
        }

        /// <summary>
        /// Tries the kernel's best name for the model hash first, then the native display name. The
        /// sentinel strings "carnotfound" and "null" and any numeric result are rejected. A native
        /// name that is accepted is added to the kernel's known names, and an empty result tells
        /// callers to skip any ownership write.
        /// </summary>
        private string ResolveVehicleModelName(Vehicle vehicle)
        {
            if (!NativeBridge.IsValid(vehicle)) return string.Empty;
            int modelHash = NativeBridge.GetEntityModelHash(vehicle);
            string resolved = NormalizeVehicleModelName(_kernel.ResolveBestModelName(modelHash, string.Empty));
            if (!string.IsNullOrWhiteSpace(resolved) && !LooksLikeNumericModelName(resolved))
            {
                return resolved;
            }

            string nativeName = NormalizeVehicleModelName(TryGetVehicleDisplayName(modelHash));
            if (!string.IsNullOrWhiteSpace(nativeName) &&
                !LooksLikeNumericModelName(nativeName) &&
                !string.Equals(nativeName, "carnotfound", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(nativeName, "null", StringComparison.OrdinalIgnoreCase))
            {
                _kernel.AddKnownModelName(nativeName);
                return nativeName;
            }

            _kernel.Debug.Warn("Could not resolve vehicle model name for hash " + modelHash + "; skipping numeric vehicle ownership write.");
            return string.Empty;
        }

        /// <summary>
        /// A hash of 0 and any exception from the native call both yield an empty string.
        /// </summary>
        private static string TryGetVehicleDisplayName(int modelHash)
        {
            if (modelHash == 0) return string.Empty;

            try
            {
                return PrivaZa.UnifiedNative.Call<string>(PrivaZa.Unified64.GET_DISPLAY_NAME_FROM_VEHICLE_MODEL, modelHash);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An optional leading minus followed only by digits counts as numeric. For example
        /// "-12345" and "42" match, while "-", "" and "adder" do not.
        /// </summary>
        private static bool LooksLikeNumericModelName(string value)
        {
            string v = (value ?? string.Empty).Trim();
            if (v.Length == 0) return false;

            int start = v[0] == '-' ? 1 : 0;
            if (start >= v.Length) return false;
            for (int i = start; i < v.Length; i++)
            {
                if (!char.IsDigit(v[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Surrounding whitespace is trimmed and null is treated as empty. For example " -42 "
        /// parses to -42, and "adder" returns false with hash 0.
        /// </summary>
        private static bool TryParseModelHash(string value, out int hash)
        {
            hash = 0;
            try
            {
                return int.TryParse((value ?? string.Empty).Trim(), out hash);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsVehicleUsable(Vehicle vehicle)
        {
            return IsVehicleAvailableForUse(vehicle);
        }

        /// <summary>
        /// A vehicle counts as gone when it is missing, reported dead by the native, or on fire. A
        /// burning vehicle therefore triggers ownership removal in
        /// CheckActivePersonalVehicleOwnership.
        /// </summary>
        private static bool IsVehicleDestroyedOrGone(Vehicle vehicle)
        {
            if (!NativeBridge.Exists(vehicle)) return true;
            if (IsEntityDeadNative(vehicle)) return true;
            if (IsEntityOnFireNative(vehicle)) return true;

            return false;
        }

        /// <summary>
        /// Usable means valid, not destroyed or burning, and driveable by the native check with
        /// fire checking turned on.
        /// </summary>
        private static bool IsVehicleAvailableForUse(Vehicle vehicle)
        {
            if (!NativeBridge.IsValid(vehicle)) return false;
            if (IsVehicleDestroyedOrGone(vehicle)) return false;
            return IsVehicleDriveableNative(vehicle, true);
        }

        /// <summary>
        /// A missing entity counts as dead, while a failing native call counts as not dead.
        /// </summary>
        private static bool IsEntityDeadNative(Entity entity)
        {
            if (!NativeBridge.Exists(entity)) return true;

            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(PrivaZa.Unified64.IS_ENTITY_DEAD, entity.Handle, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing entity or a failing native call counts as not on fire.
        /// </summary>
        private static bool IsEntityOnFireNative(Entity entity)
        {
            if (!NativeBridge.Exists(entity)) return false;

            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(PrivaZa.Unified64.IS_ENTITY_ON_FIRE, entity.Handle);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A failing native call counts as driveable, so a call error never marks a vehicle as
        /// temporarily undriveable.
        /// </summary>
        private static bool IsVehicleDriveableNative(Vehicle vehicle, bool checkFire)
        {
            if (!NativeBridge.IsValid(vehicle)) return false;

            try
            {
                return PrivaZa.UnifiedNative.Call<bool>(PrivaZa.Unified64.IS_VEHICLE_DRIVEABLE, vehicle.Handle, checkFire);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Any exception from IsInVehicle is treated as on foot, and the out vehicle stays null
        /// unless it resolves as valid.
        /// </summary>
        private static bool TryGetCurrentVehicleForPed(Ped ped, out Vehicle vehicle)
        {
            vehicle = null;
            if (!NativeBridge.Exists(ped)) return false;
            try
            {
                if (!ped.IsInVehicle()) return false;
            }
            catch
            {
                return false;
            }

            vehicle = NativeBridge.GetVehiclePedIsIn(ped);
            return NativeBridge.IsValid(vehicle);
        }

        /// <summary>
        /// Returns false when the profile is not in personal-vehicle mode or its vehicle is
        /// destroyed or undriveable. The caller then moves the ped itself. Otherwise it handles
        /// three cases: no vehicle, the ped seated in its vehicle, or the ped away from it.
        /// </summary>
        private bool TeleportPersonalVehicleWithProfile(int slot, Ped ped, Vector3 desiredPedPosition, float heading, Ped livePlayer)
        {
            if (!IdentitySlots.IsProfile(slot) || !NativeBridge.IsValid(ped)) return false;

            LoadedCharacterProfile profile = GetProfile(slot);
            if (profile == null || profile.Manifest == null || profile.Manifest.SwitchWithVehicleMode != SwitchWithVehicleMode.PersonalVehicle) return false;

            int index = slot - 1;
            Vehicle vehicle = ResolveVehicle(_runtime[index].PersonalVehicleHandle);
            // With no runtime vehicle, the ped is moved first, and a vehicle is spawned at that
            // spot without random placement. The vehicle is then shifted to its own discrete spot,
            // with the ped's new position counted as occupied. It returns true even if the spawn
            // failed, since the ped has already moved.
            if (!NativeBridge.IsValid(vehicle))
            {
                NativeBridge.SetEntityCoordsNoOffset(ped, desiredPedPosition);
                NativeBridge.SetEntityHeading(ped, heading);
                StartupLocationDefinition spawnApprox = new StartupLocationDefinition
                {
                    LocationId = "teleport.personal-vehicle",
                    Position = desiredPedPosition,
                    Heading = heading
                };
                vehicle = EnsurePersonalVehicleForSlot(slot, profile, ped, spawnApprox, false);
                if (NativeBridge.IsValid(vehicle))
                {
                    Vector3 desiredVehiclePosition = ResolveDiscreteTeleportPosition(livePlayer, slot, true, new List<Vector3> { desiredPedPosition });
                    NativeBridge.SetEntityCoordsNoOffset(vehicle, desiredVehiclePosition);
                    NativeBridge.SetEntityHeading(vehicle, heading);
                    TryPlaceVehicleOnGround(vehicle);
                    _kernel.Debug.Info("Spawned and teleported personal vehicle near profile. slot=" + slot + ", model=" + _runtime[index].PersonalVehicleModel + ".");
                }
                return true;
            }

            if (IsVehicleDestroyedOrGone(vehicle))
            {
                HandlePersonalVehicleLost(slot, _runtime[index].PersonalVehicleModel, vehicle, "TeleportPersonalVehicleLost", true);
                return false;
            }
            if (!IsVehicleAvailableForUse(vehicle))
            {
                _kernel.Debug.Info("Teleport skipped personal vehicle because it is temporarily not driveable; ownership retained. slot=" + slot + ", model=" + _runtime[index].PersonalVehicleModel + ".");
                return false;
            }

            Vehicle currentVehicle;
            // When the ped is sitting in its own vehicle, only the vehicle is moved, using the
            // ped-style offset, and the ped is reseated in its preferred seat.
            if (TryGetCurrentVehicleForPed(ped, out currentVehicle) && NativeBridge.IsValid(currentVehicle) && currentVehicle.Handle == vehicle.Handle)
            {
                Vector3 vehicleOnlyPosition = ResolveDiscreteTeleportPosition(livePlayer, slot, false, null);
                NativeBridge.SetEntityCoordsNoOffset(vehicle, vehicleOnlyPosition);
                NativeBridge.SetEntityHeading(vehicle, heading);
                TryPlaceVehicleOnGround(vehicle);
                NativeBridge.RestorePedIntoVehicle(ped, vehicle.Handle, profile.ResolvePreferredSeat());
                _kernel.Debug.Info("Teleported profile with personal vehicle interior state preserved. slot=" + slot + ", model=" + _runtime[index].PersonalVehicleModel + ".");
                return true;
            }

            // When the ped is outside the vehicle, the ped goes to the desired spot and the
            // vehicle to the next offset step, with the ped's spot counted as occupied.
            NativeBridge.SetEntityCoordsNoOffset(ped, desiredPedPosition);
            NativeBridge.SetEntityHeading(ped, heading);
            Vector3 desiredDiscreteVehiclePosition = ResolveDiscreteTeleportPosition(livePlayer, slot, true, new List<Vector3> { desiredPedPosition });
            NativeBridge.SetEntityCoordsNoOffset(vehicle, desiredDiscreteVehiclePosition);
            NativeBridge.SetEntityHeading(vehicle, heading);
            TryPlaceVehicleOnGround(vehicle);
            _kernel.Debug.Info("Teleported personal vehicle near profile with discrete spacing. slot=" + slot + ", model=" + _runtime[index].PersonalVehicleModel + ".");
            return true;
        }

        /// <summary>
        /// Searches candidate spots around the live player, using the player's right and forward
        /// axes, for the first one at least about 10 units from every occupied point. Occupied
        /// points cover everyone except the target slot's ped, plus any extras. Without a live
        /// player the search centres on the world origin with fixed axes.
        /// </summary>
        private Vector3 ResolveDiscreteTeleportPosition(Ped livePlayer, int targetSlot, bool vehiclePosition, IList<Vector3> extraOccupied)
        {
            Vector3 center = NativeBridge.IsValid(livePlayer) ? livePlayer.Position : Vector3.Zero;
            Vector3 forward = NativeBridge.IsValid(livePlayer) ? livePlayer.ForwardVector : new Vector3(0f, 1f, 0f);
            Vector3 right = NativeBridge.IsValid(livePlayer) ? livePlayer.RightVector : new Vector3(1f, 0f, 0f);
            List<Vector3> occupied = CollectOccupiedPositions(targetSlot);
            if (extraOccupied != null)
            {
                foreach (Vector3 v in extraOccupied) occupied.Add(v);
            }

            // Each of the 16 rows holds a right multiplier and a forward multiplier, scaled by
            // unit and ring below.
            float[,] offsets =
            {
                { 0f,   0.5f },
                { 1f,   1f   },
                { -1f,  1f   },
                { 0f,   1.5f },
                { 1f,   0f   },
                { -1f,  0f   },
                { 2f,   1f   },
                { -2f,  1f   },
                { 0f,   2f   },
                { 2f,   0f   },
                { -2f,  0f   },
                { 1f,   2f   },
                { -1f,  2f   },
                { 2f,   2f   },
                { -2f,  2f   },
                { 0f,   3f   }
            };

            int count = offsets.GetLength(0);
            // Each profile slot starts at its own row, so different slots spread in different
            // directions. Slot n starts at row (n-1) mod 16, and the origin or any non-profile
            // slot starts at row 0. A vehicle position starts one row later; for example, slot 3
            // uses row 2 for the ped and row 3 for its vehicle.
            int baseStep = IdentitySlots.IsProfile(targetSlot) ? Math.Max(0, targetSlot - 1) % count : 0;
            int step = vehiclePosition ? (baseStep + 1) % count : baseStep;
            const float unit = 10f;
            const float minDistance = 10f;

            // Rings 1 to 6 scale every offset outward, giving at most 96 candidates. For example,
            // slot 3 in ring 1 first tries row 2, (-1, 1), which is 10 units left and 10 forward
            // of the player.
            for (int ring = 1; ring <= 6; ring++)
            {
                for (int attempt = 0; attempt < count; attempt++)
                {
                    int index = (step + attempt) % count;
                    Vector3 candidate =
                        center +
                        right * (offsets[index, 0] * unit * ring) +
                        forward * (offsets[index, 1] * unit * ring);

                    if (IsDiscreteTeleportPositionClear(candidate, occupied, minDistance))
                    {
                        return candidate;
                    }
                }
            }

            // If all 96 candidates are blocked, the start row at ring 7 is returned without a
            // clearance check. For example, row 2 gives 70 units left and 70 forward.
            return center +
                   right * (offsets[step, 0] * unit * 7f) +
                   forward * (offsets[step, 1] * unit * 7f);
        }

        /// <summary>
        /// An empty or null list is always clear. The threshold is reduced by 0.05 before squaring,
        /// so 10 becomes 9.95 squared, which is 99.0025, and a point exactly 9.95 away still counts
        /// as clear.
        /// </summary>
        private static bool IsDiscreteTeleportPositionClear(Vector3 candidate, IList<Vector3> occupied, float minimumDistance)
        {
            if (occupied == null || occupied.Count == 0) return true;

            float minSquared = Math.Max(0f, minimumDistance - 0.05f);
            minSquared *= minSquared;
            foreach (Vector3 used in occupied)
            {
                if ((candidate - used).LengthSquared() < minSquared)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the existing living ped, or deletes a dead one and spawns a fresh ped at a
        /// resolved location, then ensures its personal vehicle. It returns null when the manifest
        /// is missing, disabled or has no model, when no location resolves, or when the spawn
        /// fails.
        /// </summary>
        public Ped EnsureProfileReady(int slot, StartupLocationDefinition location, bool hiddenForSwitch = false)
        {
            LoadedCharacterProfile profile = GetProfile(slot);
            if (profile == null || profile.Manifest == null || !profile.Manifest.Enabled || string.IsNullOrWhiteSpace(profile.Manifest.PedModel))
            {
                _kernel.Debug.Warn("EnsureProfileReady failed because profile manifest is missing or disabled for slot " + slot + ".");
                return null;
            }

            Ped ped = GetProfilePed(slot);
            bool hadProfilePed = NativeBridge.Exists(ped);
            bool deadExistingPed = hadProfilePed && !NativeBridge.IsAlivePed(ped);
            // A living ped is returned where it stands. Its vehicle is reconciled against the last
            // spawn location with no random placement.
            if (NativeBridge.IsValid(ped) && !deadExistingPed)
            {
                _kernel.Debug.Trace("EnsureProfileReady returned existing profile ped for switch without distance relocation. slot=" + slot + ".");
                EnsurePersonalVehicleForSlot(slot, profile, ped, _runtime[slot - 1].LastSpawn, false);
                return ped;
            }

            if (hadProfilePed)
            {
                NativeBridge.DeleteEntity(ped);
                _runtime[slot - 1].PedHandle = 0;
                _deadSnapshotsBySlot.Remove(slot);
                _spawnedPedHandles.Remove(ped.Handle);
                _kernel.Debug.Info("Deleted dead profile ped before respawn after explicit use. slot=" + slot + ", handle=" + ped.Handle + ".");
            }

            // With no requested location, the profile's startup rules decide, but the last known
            // position is not used after a death. A requested location is moved to the nearest
            // safe point, using the larger of the global and profile minimum distances.
            if (location == null)
            {
                bool explicitEligible = !deadExistingPed && IsExplicitLastKnownEligible(profile);
                location = _startup.ResolveStartupLocation(profile, CollectOccupiedPositions(null), explicitEligible);
            }
            else
            {
                float minDist = Math.Max(_kernel.Startup.MinimumDistanceBetweenCharacters, profile.Manifest.MinimumDistanceBetweenCharacters);
                location = _startup.ResolveNearestSafeLocation(location.Position, location.Heading, CollectOccupiedPositions(null), minDist, location.LocationId + ".spawn.safe");
            }

            if (location == null)
            {
                _kernel.Debug.Warn("EnsureProfileReady failed because no startup location resolved for slot " + slot + ".");
                return null;
            }

            // SpawnPed raises the health to at least DeadHealthThreshold + 1, so a respawned ped
            // never starts at or below the dead threshold.
            ped = SpawnPed(profile.Manifest.PedModel, location.Position, location.Heading, _kernel.RespawnHealth, hiddenForSwitch);
            if (!NativeBridge.IsValid(ped))
            {
                _kernel.Debug.Warn("SpawnPed failed for slot " + slot + ".");
                return null;
            }

            // The handle is stored before EnsurePersonalVehicleForSlot runs, because a replacement
            // path inside it looks up the ped through GetProfilePed.
            _runtime[slot - 1].PedHandle = ped.Handle;
            _runtime[slot - 1].LastSpawn = location;
            // Fresh spawns are flagged so the weapon loadout is applied once;
            // ClearProfileWeaponLoadoutPendingApply clears the flag once it is applied.
            _runtime[slot - 1].WeaponLoadoutPendingApply = true;
            _deadSnapshotsBySlot.Remove(slot);
            _kernel.AddKnownModelName(profile.Manifest.PedModel);
            // A fresh spawn passes randomizePlacement true, so the ped may start seated inside its
            // vehicle.
            EnsurePersonalVehicleForSlot(slot, profile, ped, location, true);
            return ped;
        }

        private void NormalizeUnavailableGen9VehicleAllowLists(string reason)
        {
            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                LoadedCharacterProfile profile = GetProfile(slot);
                RemoveUnavailableGen9VehiclesFromRandomAllowList(slot, profile, reason ?? "Gen9VehicleGate");
            }
        }

        /// <summary>
        /// Prunes the allow list first, then returns the requested model if it is allowed.
        /// Otherwise it picks a random usable fallback from the allow list. A blank request returns
        /// null without trying any fallback.
        /// </summary>
        private string ResolveVehicleModelForPersonalVehicleSpawn(int slot, LoadedCharacterProfile profile, string requestedModel)
        {
            RemoveUnavailableGen9VehiclesFromRandomAllowList(slot, profile, "PersonalVehicleSpawn");

            string normalizedRequested = NormalizeVehicleModelName(requestedModel);
            if (string.IsNullOrWhiteSpace(normalizedRequested)) return null;
            if (CanUseVehicleModel(normalizedRequested)) return normalizedRequested;

            string fallback = ResolveRandomVehicleFallbackModel(profile);
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                _kernel.Debug.Warn("Blocked unavailable Gen9 personal vehicle model for slot " + slot + ": " + normalizedRequested + ". Replacing with random vehicle model " + fallback + ".");
                return fallback;
            }

            _kernel.Debug.Warn("Blocked unavailable Gen9 personal vehicle model for slot " + slot + ": " + normalizedRequested + ". No random vehicle fallback is available.");
            return null;
        }

        /// <summary>
        /// Rebuilds the list from normalized names, dropping blanks, gated Gen9 models when their
        /// content is unavailable, and case-insensitive duplicates. A change of case alone does not
        /// set changed, so a list like ["Adder"] is not rewritten. For example, ["adder", "ADDER",
        /// ""] saves as ["adder"].
        /// </summary>
        private bool RemoveUnavailableGen9VehiclesFromRandomAllowList(int slot, LoadedCharacterProfile profile, string reason)
        {
            if (profile == null || profile.PersonalVehicles == null || profile.PersonalVehicles.RandomVehicleAllowList == null) return false;

            List<string> sourceAllowList = profile.PersonalVehicles.RandomVehicleAllowList;
            List<string> normalized = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool changed = false;

            foreach (string item in sourceAllowList)
            {
                string modelName = NormalizeVehicleModelName(item);
                if (string.IsNullOrWhiteSpace(modelName))
                {
                    changed = true;
                    continue;
                }

                if (IsMpg9EcVehicleModel(modelName) && !CanUseMpg9EcVehicleContent())
                {
                    changed = true;
                    _kernel.Debug.Warn("Removed unavailable Gen9 vehicle model from random vehicle allow-list for slot " + slot + ": " + modelName + ". reason=" + (reason ?? string.Empty) + ".");
                    continue;
                }

                if (!seen.Add(modelName))
                {
                    changed = true;
                    continue;
                }

                normalized.Add(modelName);
            }

            if (!changed) return false;

            profile.PersonalVehicles.RandomVehicleAllowList = normalized;
            _profileStore.SavePersonalVehicles(profile, reason ?? "Gen9VehicleAllowListCleanup");
            return true;
        }

        /// <summary>
        /// Chooses uniformly among normalized allow-list names that are usable and not on the block
        /// list. It returns null when none qualify.
        /// </summary>
        private string ResolveRandomVehicleFallbackModel(LoadedCharacterProfile profile)
        {
            if (profile == null || profile.PersonalVehicles == null || profile.PersonalVehicles.RandomVehicleAllowList == null) return null;

            List<string> usable = new List<string>();
            foreach (string item in profile.PersonalVehicles.RandomVehicleAllowList)
            {
                string modelName = NormalizeVehicleModelName(item);
                if (string.IsNullOrWhiteSpace(modelName)) continue;
                if (!CanUseVehicleModel(modelName)) continue;
                if (IsRandomVehicleBlocked(profile, modelName)) continue;
                usable.Add(modelName);
            }

            if (usable.Count == 0) return null;
            return usable[_random.Next(usable.Count)];
        }

        private static bool IsRandomVehicleBlocked(LoadedCharacterProfile profile, string modelName)
        {
            if (profile == null || profile.PersonalVehicles == null || profile.PersonalVehicles.RandomVehicleBlockList == null) return false;

            foreach (string item in profile.PersonalVehicles.RandomVehicleBlockList)
            {
                string normalized = NormalizeVehicleModelName(item);
                if (string.Equals(normalized, modelName, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// A blank name is never usable, and any model outside the gated Gen9 set is always usable.
        /// Gated models depend on the content check, which runs on every call.
        /// </summary>
        private bool CanUseVehicleModel(string modelName)
        {
            string normalized = NormalizeVehicleModelName(modelName);
            if (string.IsNullOrWhiteSpace(normalized)) return false;
            if (!IsMpg9EcVehicleModel(normalized)) return true;
            return CanUseMpg9EcVehicleContent();
        }

        /// <summary>
        /// A non-legacy build always allows the content, and a legacy build numbered below 2612
        /// never does. Other legacy builds need the pack file under the mods folder of the game
        /// root, and any exception returns false.
        /// </summary>
        private bool CanUseMpg9EcVehicleContent()
        {
            try
            {
                PrivaZa.SupportedGameBuild build = PrivaZa.UnifiedNative.CurrentBuild;
                if (!build.IsLegacy) return true;
                if (build.Build < 2612) return false;

                string gameRoot = ResolveGameRoot();
                string mpg9ecRpf = Path.Combine(gameRoot, "mods", "update", "x64", "dlcpacks", "mpg9ec", "dlc.rpf");
                return File.Exists(mpg9ecRpf);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exactly five model names are gated; each is compared after normalizing.
        /// </summary>
        private static bool IsMpg9EcVehicleModel(string modelName)
        {
            string normalized = NormalizeVehicleModelName(modelName);
            return string.Equals(normalized, "arbitergt", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "astron2", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "cyclone2", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "ignus2", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "s95", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and lower-cases the name, so "  Adder " becomes "adder", while null or whitespace
        /// becomes empty. Every model comparison in this class goes through it.
        /// </summary>
        private static string NormalizeVehicleModelName(string modelName)
        {
            if (!string.IsNullOrWhiteSpace(modelName)) return modelName.Trim().ToLowerInvariant();
            return string.Empty;
        }

        /// <summary>
        /// A scripts directory named "scripts" maps to its parent, and any other directory maps to
        /// itself. A blank setting or any exception gives ".", the current directory.
        /// </summary>
        private string ResolveGameRoot()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_kernel.ScriptsDir)) return ".";
                DirectoryInfo info = new DirectoryInfo(_kernel.ScriptsDir);
                if (string.Equals(info.Name, "scripts", StringComparison.OrdinalIgnoreCase) && info.Parent != null)
                {
                    return info.Parent.FullName;
                }
                return info.FullName;
            }
            catch
            {
                return ".";
            }
        }

        /// <summary>
        /// Returns the slot's personal vehicle after reusing, replacing or spawning it, or null
        /// when the ped should be on foot. Only profiles in personal-vehicle mode get one. The
        /// chosen startup model goes through the Gen9 gate and fallback first.
        /// </summary>
        private Vehicle EnsurePersonalVehicleForSlot(int slot, LoadedCharacterProfile profile, Ped ped, StartupLocationDefinition spawn, bool randomizePlacement)
        {
            if (!IdentitySlots.IsProfile(slot) || profile == null || profile.Manifest == null || profile.Manifest.SwitchWithVehicleMode != SwitchWithVehicleMode.PersonalVehicle) return null;

            string modelName = profile.ResolveStartupVehicleModel(_random);
            string resolvedModel = ResolveVehicleModelForPersonalVehicleSpawn(slot, profile, modelName);
            // With no usable model, any existing personal vehicle is deleted so a profile without
            // a valid model is never left with a stale one.
            if (string.IsNullOrWhiteSpace(resolvedModel))
            {
                _kernel.Debug.Warn("Personal vehicle mode requested but no enabled usable vehicle model exists for slot " + slot + ". Falling back to on-foot.");
                DeletePersonalVehicleForSlot(slot, "no usable personal vehicle model available");
                return null;
            }

            int index = slot - 1;
            Vehicle existing = ResolveVehicle(_runtime[index].PersonalVehicleHandle);
            // A destroyed vehicle is handed to HandlePersonalVehicleLost, which may spawn a
            // replacement. The handle is then re-read so that replacement, or null, is returned.
            if (NativeBridge.Exists(existing) && IsVehicleDestroyedOrGone(existing))
            {
                HandlePersonalVehicleLost(slot, _runtime[index].PersonalVehicleModel, existing, "personal vehicle destroyed before spawn", true);
                return ResolveVehicle(_runtime[index].PersonalVehicleHandle);
            }
            // A vehicle that is temporarily undriveable is kept, and this spawn proceeds on foot.
            if (NativeBridge.Exists(existing) && !IsVehicleAvailableForUse(existing))
            {
                _kernel.Debug.Info("Existing personal vehicle is temporarily not driveable before spawn; ownership retained. slot=" + slot + ", model=" + _runtime[index].PersonalVehicleModel + ". Falling back to on-foot for this spawn.");
                return null;
            }

            // The same model already in the world is reused. Its placement only changes when
            // randomizePlacement is set.
            if (NativeBridge.IsValid(existing) && string.Equals(_runtime[index].PersonalVehicleModel, resolvedModel, StringComparison.OrdinalIgnoreCase))
            {
                if (randomizePlacement)
                {
                    PlacePedAroundPersonalVehicle(slot, profile, ped, existing, spawn, true);
                }
                return existing;
            }

            // A different model, or an entity that exists but is not valid, is deleted before
            // spawning so the slot keeps a single personal vehicle.
            if (NativeBridge.Exists(existing))
            {
                DeletePersonalVehicleForSlot(slot, "personal vehicle model changed or stale before spawn");
            }

            Vehicle vehicle = SpawnPersonalVehicle(resolvedModel, spawn);
            if (!NativeBridge.IsValid(vehicle))
            {
                _kernel.Debug.Warn("Failed to spawn personal vehicle for slot " + slot + " model=" + resolvedModel + ". Falling back to on-foot.");
                _runtime[index].PersonalVehicleHandle = 0;
                _runtime[index].PersonalVehicleModel = string.Empty;
                return null;
            }

            _runtime[index].PersonalVehicleHandle = vehicle.Handle;
            _runtime[index].PersonalVehicleModel = resolvedModel;
            _spawnedVehicleHandles.Add(vehicle.Handle);
            _kernel.Debug.Info("Spawned one personal vehicle for slot " + slot + ": model=" + resolvedModel + ", handle=" + vehicle.Handle + ".");
            PlacePedAroundPersonalVehicle(slot, profile, ped, vehicle, spawn, randomizePlacement);
            return vehicle;
        }

        /// <summary>
        /// Uses the spawn location, then the slot's last spawn, then the ped's current spot. The
        /// vehicle goes 4 units along HeadingRightVector from that point. With randomizePlacement a
        /// coin flip may seat the ped inside; otherwise the ped is set at the base point.
        /// </summary>
        private void PlacePedAroundPersonalVehicle(int slot, LoadedCharacterProfile profile, Ped ped, Vehicle vehicle, StartupLocationDefinition spawn, bool randomizePlacement)
        {
            if (!NativeBridge.IsValid(ped) || !NativeBridge.IsValid(vehicle)) return;

            StartupLocationDefinition effective = spawn;
            if (effective == null) effective = _runtime[slot - 1].LastSpawn;
            float heading = effective == null ? ped.Heading : effective.Heading;
            Vector3 pos = effective == null ? ped.Position : effective.Position;
            Vector3 right = HeadingRightVector(heading);
            Vector3 vehiclePos = pos + right * 4f;

            NativeBridge.SetEntityCoordsNoOffset(vehicle, vehiclePos);
            NativeBridge.SetEntityHeading(vehicle, heading);
            TryPlaceVehicleOnGround(vehicle);

            bool preferInside = randomizePlacement && _random.Next(2) == 0;
            if (preferInside)
            {
                int seat = profile == null ? -1 : profile.ResolvePreferredSeat();
                NativeBridge.RestorePedIntoVehicle(ped, vehicle.Handle, seat);
                _kernel.Debug.Info("Personal vehicle placement for slot " + slot + ": ped inside vehicle, seat=" + seat + ".");
            }
            else
            {
                NativeBridge.SetEntityCoordsNoOffset(ped, pos);
                NativeBridge.SetEntityHeading(ped, heading);
                _kernel.Debug.Info("Personal vehicle placement for slot " + slot + ": ped outside, vehicle nearby.");
            }
        }

        /// <summary>
        /// Refuses blank or gated models, and models that are invalid or not in the game image. The
        /// model load waits up to 1500 ms. With a null spawn the vehicle is created at the world
        /// origin with heading 0; otherwise it goes 4 units along the heading's right vector. It is
        /// made a mission entity, visible, collidable and unfrozen.
        /// </summary>
        private Vehicle SpawnPersonalVehicle(string modelName, StartupLocationDefinition spawn)
        {
            if (string.IsNullOrWhiteSpace(modelName)) return null;
            if (!CanUseVehicleModel(modelName))
            {
                _kernel.Debug.Warn("Blocked unavailable Gen9 vehicle model before spawn: " + NormalizeVehicleModelName(modelName) + ".");
                return null;
            }

            Model model = new Model(modelName);
            if (!model.IsValid || !model.IsInCdImage) return null;
            if (!model.Request(1500)) return null;

            Vector3 pos = spawn == null ? Vector3.Zero : spawn.Position + HeadingRightVector(spawn.Heading) * 4f;
            float heading = spawn == null ? 0f : spawn.Heading;
            Vehicle vehicle = World.CreateVehicle(model, pos, heading);
            model.MarkAsNoLongerNeeded();
            if (!NativeBridge.IsValid(vehicle)) return null;

            NativeBridge.SetEntityAsMissionEntity(vehicle);
            NativeBridge.SetEntityVisible(vehicle, true);
            NativeBridge.SetEntityCollision(vehicle, true);
            NativeBridge.FreezeEntityPosition(vehicle, false);
            TryPlaceVehicleOnGround(vehicle);
            return vehicle;
        }

        /// <summary>
        /// Deletes the entity if it still exists. The runtime fields and spawned tracking are
        /// always cleared, even when the vehicle was already gone.
        /// </summary>
        private void DeletePersonalVehicleForSlot(int slot, string reason)
        {
            if (!IdentitySlots.IsProfile(slot)) return;
            int index = slot - 1;
            Vehicle existing = ResolveVehicle(_runtime[index].PersonalVehicleHandle);
            if (NativeBridge.Exists(existing))
            {
                NativeBridge.DeleteEntity(existing);
                _kernel.Debug.Info("Deleted personal vehicle for slot " + slot + ". handle=" + _runtime[index].PersonalVehicleHandle + ", reason=" + (reason ?? string.Empty) + ".");
            }
            _spawnedVehicleHandles.Remove(_runtime[index].PersonalVehicleHandle);
            _runtime[index].PersonalVehicleHandle = 0;
            _runtime[index].PersonalVehicleModel = string.Empty;
        }

        /// <summary>
        /// A handle of 0 or any non-vehicle entity yields null, because of the as cast.
        /// </summary>
        private static Vehicle ResolveVehicle(int handle)
        {
            if (handle == 0) return null;
            return Entity.FromHandle(handle) as Vehicle;
        }

        /// <summary>
        /// Turns a heading in degrees into a flat unit vector (cos, sin, 0). For example, 0 gives
        /// (1, 0, 0) and 90 gives about (0, 1, 0).
        /// </summary>
        private static Vector3 HeadingRightVector(float heading)
        {
            double rad = heading * Math.PI / 180.0;
            return new Vector3((float)Math.Cos(rad), (float)Math.Sin(rad), 0f);
        }

        /// <summary>
        /// Exceptions from PlaceOnGround are swallowed, so a failed grounding leaves the vehicle
        /// where it was set.
        /// </summary>
        private static void TryPlaceVehicleOnGround(Vehicle vehicle)
        {
            if (!NativeBridge.IsValid(vehicle)) return;
            try { vehicle.PlaceOnGround(); } catch { }
        }

        /// <summary>
        /// Records the player's current ped as the origin. The name resolution keeps the previous
        /// name as its fallback.
        /// </summary>
        public void RegisterOriginFromCurrentPlayer(Ped currentPlayer)
        {
            if (!NativeBridge.IsValid(currentPlayer)) return;
            int modelHash = NativeBridge.GetEntityModelHash(currentPlayer);
            _origin.PedHandle = currentPlayer.Handle;
            _origin.ModelHash = modelHash;
            _origin.ModelName = _kernel.ResolveBestModelName(modelHash, _origin.ModelName);
            _origin.LastPosition = currentPlayer.Position;
            _origin.LastHeading = currentPlayer.Heading;
            _kernel.Debug.Info("Origin registered from current player with model " + _origin.ModelName + ".");
        }

        /// <summary>
        /// Returns an existing living origin ped that is not the player. A dead one is deleted and
        /// respawned; if the player itself is the dead origin, it is returned untouched. A new
        /// origin ped is spawned at a resolved location, and if that spawn fails the current player
        /// is returned.
        /// </summary>
        public Ped EnsureOriginReady(Ped currentPlayer, bool hiddenForSwitch = false)
        {
            Ped ped = NativeBridge.ResolvePed(_origin.PedHandle);
            int currentHandle = currentPlayer == null ? 0 : currentPlayer.Handle;
            bool hadExistingOriginPed = NativeBridge.Exists(ped);
            bool deadExistingOriginPed = hadExistingOriginPed && !NativeBridge.IsAlivePed(ped);
            // When the tracked origin ped is the current player and alive, none of the early
            // branches apply. A separate origin ped is then spawned and replaces the tracked
            // handle.
            if (NativeBridge.IsValid(ped) && ped.Handle != currentHandle && !deadExistingOriginPed)
            {
                _kernel.Debug.Trace("EnsureOriginReady returned existing origin ped for switch without distance relocation.");
                return ped;
            }
            if (hadExistingOriginPed && ped.Handle != currentHandle && deadExistingOriginPed)
            {
                NativeBridge.DeleteEntity(ped);
                _spawnedPedHandles.Remove(ped.Handle);
                _origin.PedHandle = 0;
                _deadSnapshotsBySlot.Remove(IdentitySlots.Origin);
                _kernel.Debug.Info("Deleted dead origin ped before respawn after explicit use. handle=" + ped.Handle + ".");
            }
            else if (hadExistingOriginPed && ped.Handle == currentHandle && deadExistingOriginPed)
            {
                _kernel.Debug.Warn("Skipped deleting current player character while origin is dead/unsafe. handle=" + ped.Handle + ".");
                return currentPlayer;
            }

            if (string.IsNullOrWhiteSpace(_origin.ModelName))
            {
                RegisterOriginFromCurrentPlayer(currentPlayer);
            }

            // The origin has no profile, so startup rules run with a null profile. Without a
            // location it falls back to 3 units in front of the player, or the world origin when
            // there is no player.
            StartupLocationDefinition nextOrigin = _startup.ResolveStartupLocation(null, CollectOccupiedPositions(null), false);
            Vector3 pos = nextOrigin == null
                ? (NativeBridge.IsValid(currentPlayer) ? currentPlayer.Position + currentPlayer.ForwardVector * 3f : Vector3.Zero)
                : nextOrigin.Position;
            float heading = nextOrigin == null
                ? (NativeBridge.IsValid(currentPlayer) ? currentPlayer.Heading : 0f)
                : nextOrigin.Heading;

            Ped originPed = SpawnPed(_origin.ModelName, pos, heading, _kernel.RespawnHealth, hiddenForSwitch);
            if (!NativeBridge.IsValid(originPed)) return currentPlayer;

            _origin.PedHandle = originPed.Handle;
            _origin.ModelHash = NativeBridge.GetEntityModelHash(originPed);
            _deadSnapshotsBySlot.Remove(IdentitySlots.Origin);
            return originPed;
        }

        /// <summary>
        /// Records which identity the live ped now is. The origin's handle, model and last pose are
        /// updated; for a profile only the runtime handle changes.
        /// </summary>
        public void SyncLivePlayerIdentity(Ped livePlayer, bool isOrigin, int profileSlot)
        {
            if (!NativeBridge.IsValid(livePlayer)) return;

            int normalized = IdentitySlots.NormalizeActive(isOrigin, profileSlot);
            _lastActiveSlot = normalized;

            if (isOrigin)
            {
                _origin.PedHandle = livePlayer.Handle;
                _origin.ModelHash = NativeBridge.GetEntityModelHash(livePlayer);
                _origin.ModelName = _kernel.ResolveBestModelName(_origin.ModelHash, _origin.ModelName);
                _origin.LastPosition = livePlayer.Position;
                _origin.LastHeading = livePlayer.Heading;
                return;
            }

            if (IdentitySlots.IsProfile(profileSlot))
            {
                _runtime[profileSlot - 1].PedHandle = livePlayer.Handle;
            }
        }

        /// <summary>
        /// Returns early when the ped is already far enough from everyone else. Otherwise it moves
        /// the ped to the nearest safe spot, using the larger of the global and manifest distances,
        /// unless that spot is within 1 unit (squared length 1) of where it stands.
        /// </summary>
        private void RelocateExistingIfTooClose(int slot, Ped ped, StartupLocationDefinition desired, CharacterProfileManifest manifest)
        {
            if (!NativeBridge.IsValid(ped)) return;

            StartupLocationDefinition desiredSafe = desired ?? new StartupLocationDefinition { LocationId = "runtime.current", Position = ped.Position, Heading = ped.Heading };
            float minDistance = manifest == null
                ? _kernel.Startup.MinimumDistanceBetweenCharacters
                : Math.Max(_kernel.Startup.MinimumDistanceBetweenCharacters, manifest.MinimumDistanceBetweenCharacters);
            List<Vector3> occupied = CollectOccupiedPositions(ped);
            if (_startup.IsPositionFarEnough(ped.Position, occupied, minDistance))
            {
                return;
            }

            StartupLocationDefinition safe = _startup.ResolveNearestSafeLocation(desiredSafe.Position, desiredSafe.Heading, occupied, minDistance, "runtime.relocate.slot." + slot);
            if (safe == null) return;

            if ((safe.Position - ped.Position).LengthSquared() > 1f)
            {
                _kernel.Debug.Info("Relocated existing identity slot " + slot + " to nearest safe position " + safe.LocationId + ": x=" + safe.Position.X.ToString("0.00") + ", y=" + safe.Position.Y.ToString("0.00") + ", z=" + safe.Position.Z.ToString("0.00") + ".");
                NativeBridge.SetEntityCoordsNoOffset(ped, safe.Position);
                NativeBridge.SetEntityHeading(ped, safe.Heading);
            }
        }

        /// <summary>
        /// Rejects teleporting the origin onto itself. It cleans up any dead body for the target,
        /// ensures the target exists by spawning if needed, then places it at a discrete spot near
        /// the player with the player's heading. The vehicle-aware path is tried first, and the ped
        /// is moved directly when that returns false.
        /// </summary>
        public bool TryTeleportIdentityToActivePlayer(int targetSlot, Ped livePlayer, bool liveIsOrigin, int activeSlot, bool notify = true)
        {
            if (!NativeBridge.IsValid(livePlayer)) return false;
            if (!IdentitySlots.IsValid(targetSlot)) return false;
            if (targetSlot == IdentitySlots.Origin && liveIsOrigin)
            {
                if (notify) _kernel.NotifyRaw("Can't teleport origin to self.");
                return false;
            }

            PrepareIdentityForExplicitUse(targetSlot, livePlayer, "teleport request cleanup");
            Ped targetPed = targetSlot == IdentitySlots.Origin ? EnsureOriginReady(livePlayer, false) : EnsureProfileReady(targetSlot, null, false);
            if (!NativeBridge.IsValid(targetPed))
            {
                if (notify) _kernel.NotifyRaw(targetSlot == IdentitySlots.Origin ? "Original ped unavailable." : "Profile slot " + targetSlot + " unavailable.");
                return false;
            }

            Vector3 pos = ResolveDiscreteTeleportPosition(livePlayer, targetSlot, false, null);
            if (!TeleportPersonalVehicleWithProfile(targetSlot, targetPed, pos, livePlayer.Heading, livePlayer))
            {
                NativeBridge.SetEntityCoordsNoOffset(targetPed, pos);
                NativeBridge.SetEntityHeading(targetPed, livePlayer.Heading);
            }

            if (notify)
            {
                _kernel.NotifyRaw(targetSlot == IdentitySlots.Origin ? ("Teleported original to active slot " + activeSlot + ".") : ("Teleported " + (GetProfile(targetSlot) == null ? ("slot " + targetSlot) : GetProfile(targetSlot).Manifest.PedModel) + " to active player."));
            }
            _kernel.Debug.Info("Teleport near active player completed for slot " + targetSlot + ": distance=" + 5f.ToString("0.00") + "m, x=" + pos.X.ToString("0.00") + ", y=" + pos.Y.ToString("0.00") + ", z=" + pos.Z.ToString("0.00") + ".");
            return true;
        }

        /// <summary>
        /// Delegates the rename to the profile store and does nothing for slots without a profile.
        /// </summary>
        public void UpdateProfileModel(int slot, string modelName, string reason)
        {
            LoadedCharacterProfile profile = GetProfile(slot);
            if (profile == null) return;
            _profileStore.UpdateModelName(profile, modelName, reason);
        }

        /// <summary>
        /// Deletes every tracked spawned ped except the current player, checked both by stored
        /// handle and after resolving. It then deletes every tracked vehicle, with errors per
        /// handle logged and skipped. Afterwards both sets are emptied, skipped handles included,
        /// and runtime vehicle handles are reset. Profile ped handles are left in _runtime;
        /// GetProfilePed clears them once those peds no longer resolve.
        /// </summary>
        public void CleanupSpawnedEntities(Ped currentPlayer, string reason)
        {
            bool currentPlayerValid = NativeBridge.IsValid(currentPlayer);
            if (!currentPlayerValid)
            {
                _kernel.Debug.Warn("Current player ped is not valid during cleanup; vehicle cleanup will still run. reason=" + (reason ?? string.Empty) + ".");
            }
            int currentHandle = currentPlayerValid ? currentPlayer.Handle : 0;

            foreach (int handle in new List<int>(_spawnedPedHandles))
            {
                if (handle == 0) continue;
                if (handle == currentHandle)
                {
                    _kernel.Debug.Warn("Can't delete self during spawned ped cleanup. handle=" + handle + ", reason=" + reason + ".");
                    continue;
                }

                try
                {
                    Ped ped = NativeBridge.ResolvePed(handle);
                    if (!NativeBridge.IsValid(ped)) continue;
                    if (ped.Handle == currentHandle)
                    {
                        _kernel.Debug.Warn("Can't delete self after handle resolve. handle=" + handle + ", reason=" + reason + ".");
                        continue;
                    }
                    NativeBridge.DeleteEntity(ped);
                    _kernel.Debug.Info("Deleted runtime-spawned ped. handle=" + handle + ", reason=" + reason + ".");
                }
                catch (Exception ex)
                {
                    _kernel.Debug.Warn("Skipped spawned ped cleanup for handle=" + handle + ": " + ex.Message);
                }
            }

            foreach (int handle in new List<int>(_spawnedVehicleHandles))
            {
                if (handle == 0) continue;
                try
                {
                    Vehicle vehicle = ResolveVehicle(handle);
                    if (!NativeBridge.Exists(vehicle)) continue;
                    NativeBridge.DeleteEntity(vehicle);
                    _kernel.Debug.Info("Deleted runtime-spawned vehicle. handle=" + handle + ", reason=" + reason + ".");
                }
                catch (Exception ex)
                {
                    _kernel.Debug.Warn("Skipped spawned vehicle cleanup for handle=" + handle + ": " + ex.Message);
                }
            }

            _spawnedPedHandles.Clear();
            _spawnedVehicleHandles.Clear();
            for (int i = 0; i < _runtime.Length; i++)
            {
                _runtime[i].PersonalVehicleHandle = 0;
                _runtime[i].PersonalVehicleModel = string.Empty;
            }
        }

        /// <summary>
        /// Adds the ped's handle to the spawned set only when the ped is valid.
        /// </summary>
        private void RegisterSpawnedPed(Ped ped, string modelName)
        {
            if (ped == null) throw new ArgumentNullException("ped");
            if (string.IsNullOrEmpty(modelName)) throw new ArgumentException("'modelName' cannot be null or empty.", "modelName");
            if (!NativeBridge.IsValid(ped)) return;
            _spawnedPedHandles.Add(ped.Handle);
        }

        /// <summary>
        /// Marks the live ped as the slot's identity, like SyncLivePlayerIdentity. It leaves the
        /// origin's last position and _lastActiveSlot unchanged.
        /// </summary>
        public void MarkPlayerAppliedAs(int slot, Ped livePlayer)
        {
            if (!NativeBridge.IsValid(livePlayer)) return;
            if (slot == IdentitySlots.Origin)
            {
                _origin.PedHandle = livePlayer.Handle;
                _origin.ModelHash = NativeBridge.GetEntityModelHash(livePlayer);
                _origin.ModelName = _kernel.ResolveBestModelName(_origin.ModelHash, _origin.ModelName);
                return;
            }

            if (IdentitySlots.IsProfile(slot))
            {
                _runtime[slot - 1].PedHandle = livePlayer.Handle;
            }
        }

        /// <summary>
        /// Loads the model with a 1500 ms wait and creates the ped as a visible, collidable,
        /// unfrozen mission entity, then registers it for bulk cleanup. Health is raised to at
        /// least DeadHealthThreshold + 1; for example, 50 with a threshold of 100 becomes 101.
        /// </summary>
        private Ped SpawnPed(string modelName, Vector3 position, float heading, int health, bool hiddenForSwitch = false)
        {
            if (string.IsNullOrWhiteSpace(modelName)) return null;

            if (hiddenForSwitch)
            {
                _kernel.Debug.Trace("hiddenForSwitch ignored by RecoveryRecord rollback: spawned identities remain visible.");
            }

            Model model = new Model(modelName);
            if (!model.IsValid || !model.IsInCdImage) return null;
            if (!model.Request(1500)) return null;

            Ped ped = World.CreatePed(model, position, heading);
            model.MarkAsNoLongerNeeded();
            if (!NativeBridge.IsValid(ped)) return null;

            NativeBridge.SetEntityAsMissionEntity(ped);
            NativeBridge.SetEntityVisible(ped, true);
            NativeBridge.SetEntityCollision(ped, true);
            NativeBridge.FreezeEntityPosition(ped, false);
            NativeBridge.SetEntityHealth(ped, Math.Max(health, _kernel.DeadHealthThreshold + 1));
            RegisterSpawnedPed(ped, modelName);

            return ped;
        }

        /// <summary>
        /// The default value has HasValue false, which marks an empty cache slot and an unusable
        /// snapshot.
        /// </summary>
        private struct CachedProfileProgress
        {
            public bool HasValue;
            public ProfileVector3 Position;
            public float Heading;
            public int Health;
            public int Armour;
            public int VehicleHandle;
            public string VehicleModel;
            public string VehicleName;
            public int SeatIndex;
        }

        private struct OriginRuntimeState
        {
            public int PedHandle;
            public int ModelHash;
            public string ModelName;
            public Vector3 LastPosition;
            public float LastHeading;
        }

        /// <summary>
        /// One entry per profile slot in _runtime. LastSpawn lets a later vehicle placement fall
        /// back to the point where the ped last spawned.
        /// </summary>
        private struct RuntimePedState
        {
            public int PedHandle;
            public StartupLocationDefinition LastSpawn;
            public int PersonalVehicleHandle;
            public string PersonalVehicleModel;
            public bool WeaponLoadoutPendingApply;
        }
    }
}
