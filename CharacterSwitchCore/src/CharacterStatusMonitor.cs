/*
 * Tracks each character's life state across repeated observations and reports changes in it.
 * Observe builds a snapshot of the ped through NativeBridge and stores it in a per-key dictionary,
 * replacing the previous one. It then compares the two snapshots to choose an event kind.
 * ObserveMany runs Observe over a batch and keeps only the events that are not null, while GetLast
 * and Forget read or drop stored snapshots. Because each call overwrites the stored snapshot, a
 * transition is reported once, on the first observation that shows it.
 */
using System;
using System.Collections.Generic;
using GTA;

namespace CharacterSwitchCore
{
    /// <summary>Alive / Dead / Missing + death source. Obtained from NativeBridge monitor state.</summary>
    public enum CharacterLifeState
    {
        /// <summary>
        /// Means the ped did not exist when observed; Health then stays 0.
        /// </summary>
        Missing = 0,
        Alive = 1,
        Dead = 2,
    }

    public enum CharacterStatusEventKind
    {
        None = 0,
        BecameAlive = 1,
        Died = 2,
        Deleted = 3,
    }

    /// <summary>
    /// Point-in-time state of one character; the death fields are set only when LifeState is Dead,
    /// otherwise they keep their defaults.
    /// </summary>
    public sealed class CharacterStatusSnapshot
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public int Slot { get; set; }
        public int PedHandle { get; set; }
        public bool IsPlayerControlled { get; set; }
        public CharacterLifeState LifeState { get; set; }
        public int Health { get; set; }
        public Entity DeathSource { get; set; }
        public int DeathCauseHash { get; set; }
        public bool DeathSourceIsVehicle { get; set; }

        public bool IsAlive { get { return LifeState == CharacterLifeState.Alive; } }
        public bool IsDead { get { return LifeState == CharacterLifeState.Dead; } }
    }

    /// <summary>
    /// Input record for ObserveMany; each field is passed straight to the matching parameter of
    /// Observe.
    /// </summary>
    public sealed class CharacterStatusSubject
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
        public int Slot { get; set; }
        public Ped Ped { get; set; }
        public bool IsPlayerControlled { get; set; }
    }

    /// <summary>
    /// Observation and event recognition only. Returns (current, previous) snapshots
    /// for each recognized life-state transition.
    /// </summary>
    public sealed class CharacterStatusMonitor
    {
        /// <summary>
        /// Last snapshot per key, compared case-insensitively, so "Origin" and "origin" share one
        /// history. BuildSnapshot stores keys trimmed, which is why GetLast and Forget trim before
        /// looking up.
        /// </summary>
        private readonly Dictionary<string, CharacterStatusSnapshot> _lastByKey =
            new Dictionary<string, CharacterStatusSnapshot>(StringComparer.OrdinalIgnoreCase);

        public CharacterStatusMonitor()
        {
        }

        public CharacterStatusMonitor(int deadHealthThreshold)
        {
            if (deadHealthThreshold < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(deadHealthThreshold), deadHealthThreshold, "'deadHealthThreshold' cannot be negative");
            }
        }

        public CharacterStatusEvent Observe(
            string key,
            string displayName,
            int slot,
            Ped ped,
            bool isPlayerControlled)
        {
            CharacterStatusSnapshot current = BuildSnapshot(key, displayName, slot, ped, isPlayerControlled);
            CharacterStatusSnapshot previous;
            // Looks up by the normalized key rather than the raw argument. The lookup must run
            // before the overwrite below, or previous would equal current and no transition would
            // ever be seen. previous is null the first time a key is observed.
            _lastByKey.TryGetValue(current.Key, out previous);
            _lastByKey[current.Key] = current;

            // An unchanged state, such as Alive to Alive, resolves to None and yields null.
            CharacterStatusEventKind kind = ResolveEventKind(previous, current);
            if (kind == CharacterStatusEventKind.None)
            {
                return null;
            }

            return new CharacterStatusEvent
            {
                Kind = kind,
                Previous = previous,
                Current = current,
            };
        }

        public List<CharacterStatusEvent> ObserveMany(IEnumerable<CharacterStatusSubject> subjects)
        {
            List<CharacterStatusEvent> events = new List<CharacterStatusEvent>();
            if (subjects == null)
            {
                return events;
            }

            // Order matters: if two subjects resolve to the same key, the second one is compared
            // against the snapshot the first one just stored.
            foreach (CharacterStatusSubject subject in subjects)
            {
                // Null subjects are skipped and leave no snapshot behind.
                if (subject == null)
                {
                    continue;
                }

                CharacterStatusEvent statusEvent = Observe(
                    subject.Key,
                    subject.DisplayName,
                    subject.Slot,
                    subject.Ped,
                    subject.IsPlayerControlled);
                if (statusEvent != null)
                {
                    events.Add(statusEvent);
                }
            }

            return events;
        }

        public CharacterStatusSnapshot GetLast(string key)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            CharacterStatusSnapshot snapshot;
            return _lastByKey.TryGetValue(key.Trim(), out snapshot) ? snapshot : null;
        }

        public void Forget(string key)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                return;
            }

            // After this, the next Observe for the key counts as a first sighting, so a live ped
            // then raises no BecameAlive event.
            _lastByKey.Remove(key.Trim());
        }

        private CharacterStatusSnapshot BuildSnapshot(
            string key,
            string displayName,
            int slot,
            Ped ped,
            bool isPlayerControlled)
        {
            // Fallback key for a blank key: a slot equal to IdentitySlots.Origin becomes "origin",
            // and slot 3 becomes "slot:3". Blank-keyed subjects in the same slot therefore share
            // one history.
            string safeKey = String.IsNullOrWhiteSpace(key)
                ? (slot == IdentitySlots.Origin ? "origin" : "slot:" + slot)
                : key.Trim();
            // A blank display name falls back to the key.
            string safeName = String.IsNullOrWhiteSpace(displayName) ? safeKey : displayName.Trim();

            CharacterStatusSnapshot snapshot = new CharacterStatusSnapshot
            {
                Key = safeKey,
                DisplayName = safeName,
                Slot = slot,
                PedHandle = NativeBridge.Exists(ped) ? ped.Handle : 0,
                IsPlayerControlled = isPlayerControlled,
                LifeState = CharacterLifeState.Missing,
                Health = 0,
            };

            if (!NativeBridge.Exists(ped))
            {
                return snapshot;
            }

            int health = NativeBridge.GetEntityHealth(ped);
            // A health of 0 or below counts as dead whatever ped.IsDead reports; IsDead can only
            // add deaths, never clear one.
            bool isDead = health <= 0;
            // If reading IsDead throws, the exception is swallowed and the health-based result
            // stands.
            try
            {
                isDead = isDead || ped.IsDead;
            }
            catch
            {
            }

            snapshot.Health = health;
            snapshot.LifeState = isDead ? CharacterLifeState.Dead : CharacterLifeState.Alive;

            // Source and cause of death are only queried for dead peds.
            if (isDead)
            {
                snapshot.DeathSource = NativeBridge.GetPedSourceOfDeath(ped);
                snapshot.DeathCauseHash = NativeBridge.GetPedCauseOfDeath(ped);
                snapshot.DeathSourceIsVehicle = NativeBridge.IsVehicleEntity(snapshot.DeathSource);
            }

            return snapshot;
        }

        private static CharacterStatusEventKind ResolveEventKind(
            CharacterStatusSnapshot previous,
            CharacterStatusSnapshot current)
        {
            if (current == null)
            {
                return CharacterStatusEventKind.None;
            }

            // First sighting: only a dead ped raises an event. Alive or Missing gives None, so the
            // first poll does not report every character as BecameAlive.
            if (previous == null)
            {
                return current.LifeState == CharacterLifeState.Dead
                    ? CharacterStatusEventKind.Died
                    : CharacterStatusEventKind.None;
            }

            // Checked first, so Missing to Dead is reported as Died as well.
            if (previous.LifeState != CharacterLifeState.Dead
                && current.LifeState == CharacterLifeState.Dead)
            {
                return CharacterStatusEventKind.Died;
            }

            // Fires from either Alive or Dead; Missing to Missing stays None.
            if (previous.LifeState != CharacterLifeState.Missing
                && current.LifeState == CharacterLifeState.Missing)
            {
                return CharacterStatusEventKind.Deleted;
            }

            // Covers both Dead to Alive and Missing to Alive, for example a ped that exists again
            // after having been gone.
            if (previous.LifeState != CharacterLifeState.Alive
                && current.LifeState == CharacterLifeState.Alive)
            {
                return CharacterStatusEventKind.BecameAlive;
            }

            return CharacterStatusEventKind.None;
        }
    }

    internal static class ArchiveV0CharacterSwitchCorePadding1
    {
        public const string Purpose = "Archive v0 reserved role slot 1 for CharacterSwitchCore";
    }
}
