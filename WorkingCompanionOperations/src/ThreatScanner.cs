/*
 * Builds a fresh list of ground and air threats around the player and the companion peds on each
 * call to Scan. Scan gathers an explicit target from the context, peds that damage, fight or melee
 * a friendly ped, aggressors remembered for ten seconds and, while wanted, hostile aircraft,
 * vehicle occupants and peds near the player. Every candidate passes through AddUnique, which
 * drops invalid targets and keeps one entry per entity handle. LiveThreatTargetBoard then adds
 * targets seen within the last eight seconds, and ThreatScanResult with ThreatScoring picks the
 * best target for a slot.
 */
using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Keeps aggressor memory and the live board between calls, so one instance has to be reused
    /// across scans for either to have any effect.
    /// </summary>
    public sealed class ThreatScanner
    {
        /// <summary>
        /// Radius of every nearby ped and vehicle query here, both around each victim and around
        /// the player.
        /// </summary>
        private const float AssaultScanRadius = 2000f;
        /// <summary>
        /// A ped busy with melee counts as a threat only when its distance to the victim is at most
        /// this value.
        /// </summary>
        private const float MeleeThreatDistance = 4.25f;

        /// <summary>
        /// Each new detection of the same aggressor resets its expiry to now plus this duration.
        /// </summary>
        private static readonly TimeSpan RecentAggressorDuration = TimeSpan.FromSeconds(10.0);

        /// <summary>
        /// Keyed by aggressor ped handle, so a ped that attacks twice holds one entry, and the
        /// later assault's victim overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<int, RecentAggressor> _recentAggressors = new Dictionary<int, RecentAggressor>();
        /// <summary>
        /// Holds cloned targets across scans and adds them back to each new result until they go
        /// stale or invalid.
        /// </summary>
        private readonly LiveThreatTargetBoard _targetBoard = new LiveThreatTargetBoard();

        /// <summary>
        /// Returns a new result on each call. Threats are added in a fixed order, and the first
        /// step to set ThreatHint wins: direct assault hints, then RecentAggressor, then
        /// WantedLevel.
        /// </summary>
        public ThreatScanResult Scan(CompanionOperationContext context, CompanionRuntimeState state)
        {
            if (state == null)
            {
                // A null state throws, while a null context only yields an empty result.
                throw new ArgumentNullException(nameof(state));
            }

            ThreatScanResult result = new ThreatScanResult();
            if (context == null)
            {
                // The result is empty, so HasAnyThreat is false and the board is left untouched
                // for this call.
                return result;
            }

            // Drops expired memory before the direct scan adds fresh entries. AddRecentAggressors
            // checks expiry again on its own pass.
            RemoveExpiredAggressors();

            if (context.TargetPedHandle != 0)
            {
                // 1000 is the highest base score given anywhere in this file, so the explicit
                // target outranks every scanned threat before any claim bonus is added.
                AddUnique(result.GroundThreats, new ThreatTarget
                {
                    PedHandle = context.TargetPedHandle,
                    EntityHandle = context.TargetPedHandle,
                    Kind = ThreatTargetKind.Ped,
                    Score = 1000f
                });
            }

            // Runs before AddRecentAggressors so that fresh detections keep their higher score.
            // For example, a ped found here at 980 is offered again at 760, and AddUnique keeps
            // the 980 entry.
            ScanDirectAssaultThreats(context, result);
            AddRecentAggressors(context, result);

            // The hint is set only when no assault step has already named one.
            if (context.WantedLevel > 0)
            {
                result.WantedLevelActive = true;
                if (string.IsNullOrEmpty(result.ThreatHint))
                {
                    result.ThreatHint = "WantedLevel";
                }

                ScanWantedWorldThreats(context, result);
            }

            // Mutates the result: invalid entries are removed and board targets missing from the
            // lists are appended as clones.
            _targetBoard.Update(context, result);

            return result;
        }

        /// <summary>
        /// Checks every non-friendly ped near any victim against each victim in order, and records
        /// at most one assault per candidate per scan.
        /// </summary>
        private void ScanDirectAssaultThreats(CompanionOperationContext context, ThreatScanResult result)
        {
            List<VictimInfo> victims = CollectVictims(context);
            if (victims.Count == 0)
            {
                return;
            }

            // Each victim's surroundings are queried separately. Duplicates are removed, so a ped
            // near two victims is tested once.
            List<GTA.Ped> candidates = CollectNearbyCandidatePeds(victims);
            for (int i = 0; i < candidates.Count; i++)
            {
                GTA.Ped candidate = candidates[i];
                if (!IsValidPed(candidate))
                {
                    continue;
                }

                int candidateHandle = candidate.Handle;
                // Peds on the friendly side are never treated as aggressors, even when they hit
                // one another.
                if (IsFriendlyHandle(candidateHandle, context))
                {
                    continue;
                }

                for (int v = 0; v < victims.Count; v++)
                {
                    VictimInfo victim = victims[v];
                    // Skips a pairing of a ped with itself, which can happen because victims are
                    // themselves found among nearby peds.
                    if (victim == null || victim.Handle == 0 || victim.Handle == candidateHandle)
                    {
                        continue;
                    }

                    // All three checks are evaluated before scoring, so the score reflects the
                    // strongest evidence found.
                    bool damaged = CompanionNativeBridge.HasEntityBeenDamagedByEntity(victim.Handle, candidateHandle);
                    bool combat = CompanionNativeBridge.IsPedInCombatWithTarget(candidateHandle, victim.Handle);
                    bool melee = IsMeleeThreat(candidate, victim.Handle);
                    if (!damaged && !combat && !melee)
                    {
                        continue;
                    }

                    // Damage outranks combat, and combat outranks melee. For example, a ped that
                    // both damaged and is fighting the victim scores 980, not 900.
                    float score = damaged ? 980f : combat ? 900f : 830f;
                    AddUnique(result.GroundThreats, new ThreatTarget
                    {
                        EntityHandle = candidateHandle,
                        PedHandle = candidateHandle,
                        Kind = ThreatTargetKind.Ped,
                        VictimHandle = victim.Handle,
                        VictimSlot = victim.Slot,
                        DirectAssault = true,
                        Score = score
                    });

                    // Records or refreshes the aggressor so it stays listed for ten seconds after
                    // the last detection, even once the evidence is gone.
                    _recentAggressors[candidateHandle] = new RecentAggressor
                    {
                        ExpiresAtUtc = DateTime.UtcNow.Add(RecentAggressorDuration),
                        VictimHandle = victim.Handle,
                        VictimSlot = victim.Slot
                    };

                    if (damaged)
                    {
                        // Clears the victim's recorded damage source, so that record does not keep
                        // matching this candidate on later scans. The aggressor entry above keeps
                        // it listed instead.
                        CompanionNativeBridge.ClearEntityLastDamageEntity(victim.Handle);
                    }

                    if (string.IsNullOrEmpty(result.ThreatHint))
                    {
                        result.ThreatHint = damaged ? "DamageAggressor" : combat ? "CombatAggressor" : "MeleeAggressor";
                    }

                    // Stops at the first matching victim. Victims are ordered player, origin,
                    // profile peds, then actors, so the player is credited first.
                    break;
                }
            }
        }

        /// <summary>
        /// Re-adds remembered aggressors that are still alive, existing and not friendly, all at
        /// 760. Expired entries are removed on the same pass.
        /// </summary>
        private void AddRecentAggressors(CompanionOperationContext context, ThreatScanResult result)
        {
            if (_recentAggressors.Count == 0)
            {
                return;
            }

            List<int> expired = null;
            DateTime now = DateTime.UtcNow;
            foreach (KeyValuePair<int, RecentAggressor> pair in _recentAggressors)
            {
                RecentAggressor aggressor = pair.Value;
                // Keys are gathered and removed after the loop because a Dictionary cannot be
                // changed while it is enumerated.
                if (aggressor == null || now >= aggressor.ExpiresAtUtc)
                {
                    if (expired == null)
                    {
                        expired = new List<int>();
                    }

                    expired.Add(pair.Key);
                    continue;
                }

                int aggressorHandle = pair.Key;
                // Entries skipped here are not removed. They stay in memory until they expire.
                if (aggressorHandle == 0 || IsFriendlyHandle(aggressorHandle, context) || !CompanionNativeBridge.DoesEntityExist(aggressorHandle) || CompanionNativeBridge.IsEntityDead(aggressorHandle))
                {
                    continue;
                }

                // Reuses the victim stored at detection time, so FindBestSelfDefenseThreatFor can
                // still match the attacked slot.
                AddUnique(result.GroundThreats, new ThreatTarget
                {
                    EntityHandle = aggressorHandle,
                    PedHandle = aggressorHandle,
                    Kind = ThreatTargetKind.Ped,
                    VictimHandle = aggressor.VictimHandle,
                    VictimSlot = aggressor.VictimSlot,
                    DirectAssault = true,
                    Score = 760f
                });

                if (string.IsNullOrEmpty(result.ThreatHint))
                {
                    result.ThreatHint = "RecentAggressor";
                }
            }

            if (expired != null)
            {
                for (int i = 0; i < expired.Count; i++)
                {
                    _recentAggressors.Remove(expired[i]);
                }
            }
        }

        /// <summary>
        /// Lists the friendly peds whose attackers are looked for, each with a slot number. Handles
        /// equal to 0 are skipped, and duplicate handles keep the first slot seen.
        /// </summary>
        private static List<VictimInfo> CollectVictims(CompanionOperationContext context)
        {
            List<VictimInfo> result = new List<VictimInfo>();
            if (context == null)
            {
                return result;
            }

            // When the active ped is the origin it takes slot 0; otherwise it takes the active
            // profile slot.
            int localSlot = context.ActiveIsOrigin ? 0 : context.ActiveProfileSlot;
            AddVictim(result, context.PlayerPedHandle, localSlot);
            if (!context.ActiveIsOrigin)
            {
                // The origin ped always maps to slot 0, and it is added only when it is not
                // already the active ped.
                AddVictim(result, context.OriginPedHandle, 0);
            }

            if (context.ProfilePedHandles != null)
            {
                for (int i = 0; i < context.ProfilePedHandles.Length; i++)
                {
                    // Profile index i maps to slot i + 1, leaving slot 0 for the origin. For
                    // example, ProfilePedHandles[2] becomes slot 3.
                    AddVictim(result, context.ProfilePedHandles[i], i + 1);
                }
            }

            if (context.Actors != null)
            {
                for (int i = 0; i < context.Actors.Length; i++)
                {
                    CompanionActorSnapshot actor = context.Actors[i];
                    if (actor != null)
                    {
                        // Actors use their own Slot. Their handles are ignored here when already
                        // listed under an earlier slot.
                        AddVictim(result, actor.PedHandle, actor.Slot);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// A linear scan on handle keeps the first slot for each ped, so call order decides which
        /// slot a shared handle gets.
        /// </summary>
        private static void AddVictim(List<VictimInfo> victims, int handle, int slot)
        {
            if (handle == 0)
            {
                return;
            }

            for (int i = 0; i < victims.Count; i++)
            {
                if (victims[i] != null && victims[i].Handle == handle)
                {
                    return;
                }
            }

            victims.Add(new VictimInfo
            {
                Handle = handle,
                Slot = slot
            });
        }

        /// <summary>
        /// Merges the peds near every valid victim into one list, in the order first met, with no
        /// repeated handle.
        /// </summary>
        private static List<GTA.Ped> CollectNearbyCandidatePeds(List<VictimInfo> victims)
        {
            List<GTA.Ped> result = new List<GTA.Ped>();
            HashSet<int> seen = new HashSet<int>();

            for (int v = 0; v < victims.Count; v++)
            {
                VictimInfo victim = victims[v];
                if (victim == null || victim.Handle == 0)
                {
                    continue;
                }

                GTA.Ped victimPed = ResolvePed(victim.Handle);
                if (!IsValidPed(victimPed))
                {
                    continue;
                }

                GTA.Ped[] nearby;
                // A failing or null query skips only this victim, and the other victims are still
                // scanned.
                try
                {
                    nearby = GTA.World.GetNearbyPeds(victimPed, AssaultScanRadius);
                }
                catch
                {
                    continue;
                }

                if (nearby == null)
                {
                    continue;
                }

                for (int i = 0; i < nearby.Length; i++)
                {
                    GTA.Ped ped = nearby[i];
                    // The seen set keeps a ped that is near several victims from being tested more
                    // than once.
                    if (!IsValidPed(ped) || seen.Contains(ped.Handle))
                    {
                        continue;
                    }

                    seen.Add(ped.Handle);
                    result.Add(ped);
                }
            }

            return result;
        }

        /// <summary>
        /// True only when the candidate is in melee combat or doing a melee action, and is within
        /// MeleeThreatDistance of the victim.
        /// </summary>
        private static bool IsMeleeThreat(GTA.Ped candidate, int victimHandle)
        {
            if (!IsValidPed(candidate) || victimHandle == 0)
            {
                return false;
            }

            if (!CompanionNativeBridge.IsPedInMeleeCombat(candidate.Handle) && !CompanionNativeBridge.IsPedPerformingMeleeAction(candidate.Handle))
            {
                return false;
            }

            return CompanionNativeBridge.DistanceBetweenEntities(candidate.Handle, victimHandle) <= MeleeThreatDistance;
        }

        /// <summary>
        /// Removes entries that are null or past their expiry. It returns early when memory is
        /// empty or nothing has expired.
        /// </summary>
        private void RemoveExpiredAggressors()
        {
            if (_recentAggressors.Count == 0)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            List<int> expired = null;
            foreach (KeyValuePair<int, RecentAggressor> pair in _recentAggressors)
            {
                if (pair.Value == null || now >= pair.Value.ExpiresAtUtc)
                {
                    if (expired == null)
                    {
                        expired = new List<int>();
                    }

                    expired.Add(pair.Key);
                }
            }

            if (expired == null)
            {
                return;
            }

            for (int i = 0; i < expired.Count; i++)
            {
                _recentAggressors.Remove(expired[i]);
            }
        }

        /// <summary>
        /// Runs only while wanted. Without a valid player ped none of the three wanted scans run,
        /// because they all search around the player.
        /// </summary>
        private static void ScanWantedWorldThreats(CompanionOperationContext context, ThreatScanResult result)
        {
            GTA.Ped player = ResolvePed(context.PlayerPedHandle);
            if (!IsValidPed(player))
            {
                return;
            }

            ScanNearbyAircraft(player, context, result);
            ScanNearbyWantedVehicles(player, context, result);
            ScanNearbyCombatPeds(player, context, result);
        }

        /// <summary>
        /// Adds occupied aircraft near the player to AirThreats at 950, using the vehicle as the
        /// entity and the ped in seat -1 as the pilot.
        /// </summary>
        private static void ScanNearbyAircraft(GTA.Ped player, CompanionOperationContext context, ThreatScanResult result)
        {
            GTA.Vehicle[] vehicles;
            try
            {
                vehicles = GTA.World.GetNearbyVehicles(player, AssaultScanRadius);
            }
            catch
            {
                return;
            }

            if (vehicles == null)
            {
                return;
            }

            for (int i = 0; i < vehicles.Length; i++)
            {
                GTA.Vehicle vehicle = vehicles[i];
                if (!IsValid(vehicle))
                {
                    continue;
                }

                int vehicleClass = CompanionNativeBridge.GetVehicleClass(vehicle.Handle);
                // Only classes 15 and 16 count as aircraft here. The vehicle scan below excludes
                // the same two classes, so one vehicle never lands in both lists.
                bool aircraft = vehicleClass == 15 || vehicleClass == 16;
                if (!aircraft)
                {
                    continue;
                }

                int pilot = CompanionNativeBridge.GetPedInVehicleSeat(vehicle.Handle, -1);
                // An aircraft with no seat -1 occupant, or with a dead, missing or friendly one,
                // is not listed.
                if (pilot == 0 || IsFriendlyHandle(pilot, context) || !CompanionNativeBridge.DoesEntityExist(pilot) || CompanionNativeBridge.IsEntityDead(pilot))
                {
                    continue;
                }

                // Class 15 becomes Heli and class 16 becomes Plane. The board treats both as air.
                ThreatTargetKind kind = vehicleClass == 15 ? ThreatTargetKind.Heli : ThreatTargetKind.Plane;
                AddUnique(result.AirThreats, new ThreatTarget
                {
                    EntityHandle = vehicle.Handle,
                    VehicleHandle = vehicle.Handle,
                    PedHandle = pilot,
                    Kind = kind,
                    Score = 950f
                });
            }
        }

        /// <summary>
        /// Lists non-aircraft vehicles near the player that carry a hostile occupant. This runs its
        /// own nearby-vehicle query, separate from the aircraft scan.
        /// </summary>
        private static void ScanNearbyWantedVehicles(GTA.Ped player, CompanionOperationContext context, ThreatScanResult result)
        {
            GTA.Vehicle[] vehicles;
            try
            {
                vehicles = GTA.World.GetNearbyVehicles(player, AssaultScanRadius);
            }
            catch
            {
                return;
            }

            if (vehicles == null)
            {
                return;
            }

            for (int i = 0; i < vehicles.Length; i++)
            {
                GTA.Vehicle vehicle = vehicles[i];
                if (!IsValid(vehicle))
                {
                    continue;
                }

                int vehicleClass = CompanionNativeBridge.GetVehicleClass(vehicle.Handle);
                bool aircraft = vehicleClass == 15 || vehicleClass == 16;
                if (aircraft)
                {
                    continue;
                }

                int hostileOccupant = ResolveHostileOccupant(vehicle.Handle, context);
                if (hostileOccupant == 0)
                {
                    continue;
                }

                // Keyed by the vehicle handle, so a vehicle counts once even with several hostile
                // occupants. The first hostile occupant found goes into PedHandle.
                AddUnique(result.GroundThreats, new ThreatTarget
                {
                    EntityHandle = vehicle.Handle,
                    VehicleHandle = vehicle.Handle,
                    PedHandle = hostileOccupant,
                    Kind = ThreatTargetKind.GroundVehicle,
                    DirectAssault = true,
                    Score = 720f
                });
            }
        }

        /// <summary>
        /// Returns the first occupant, in seat order, that is alive, existing, not friendly, and
        /// either passes the IsPedArmed check or is in combat with the player. Otherwise it returns
        /// 0.
        /// </summary>
        private static int ResolveHostileOccupant(int vehicle, CompanionOperationContext context)
        {
            if (vehicle == 0)
            {
                return 0;
            }

            // The search starts at seat -1 and then runs through seats 0 to 8, so the seat -1
            // occupant is preferred when several qualify.
            int[] seats = { -1, 0, 1, 2, 3, 4, 5, 6, 7, 8 };
            for (int i = 0; i < seats.Length; i++)
            {
                int ped = CompanionNativeBridge.GetPedInVehicleSeat(vehicle, seats[i]);
                if (ped == 0 || IsFriendlyHandle(ped, context) || !CompanionNativeBridge.DoesEntityExist(ped) || CompanionNativeBridge.IsEntityDead(ped))
                {
                    continue;
                }

                if (CompanionNativeBridge.IsPedArmed(ped, 7) || CompanionNativeBridge.IsPedInCombatWithTarget(ped, context.PlayerPedHandle))
                {
                    return ped;
                }
            }

            return 0;
        }

        /// <summary>
        /// Lists non-friendly peds near the player that are either in combat with the player (800,
        /// marked as a direct assault) or pass the armed check while wanted (640).
        /// </summary>
        private static void ScanNearbyCombatPeds(GTA.Ped player, CompanionOperationContext context, ThreatScanResult result)
        {
            GTA.Ped[] peds;
            try
            {
                peds = GTA.World.GetNearbyPeds(player, AssaultScanRadius);
            }
            catch
            {
                return;
            }

            if (peds == null)
            {
                return;
            }

            for (int i = 0; i < peds.Length; i++)
            {
                GTA.Ped ped = peds[i];
                if (!IsValidPed(ped) || IsFriendlyHandle(ped.Handle, context))
                {
                    continue;
                }

                bool combatTarget = CompanionNativeBridge.IsPedInCombatWithTarget(ped.Handle, context.PlayerPedHandle);
                // This branch lets an armed ped count as a threat without fighting anyone, but
                // only while the wanted level is above 0.
                bool armedWanted = context.WantedLevel > 0 && CompanionNativeBridge.IsPedArmed(ped.Handle, 7);
                if (!combatTarget && !armedWanted)
                {
                    continue;
                }

                // A ped that was already listed from a direct assault keeps that entry, since 800
                // and 640 both fall below 830.
                AddUnique(result.GroundThreats, new ThreatTarget
                {
                    EntityHandle = ped.Handle,
                    PedHandle = ped.Handle,
                    Kind = ThreatTargetKind.Ped,
                    DirectAssault = combatTarget,
                    Score = combatTarget ? 800f : 640f
                });
            }
        }

        /// <summary>
        /// Returns null for handle 0, for an entity that is not a Ped, or when the lookup throws.
        /// </summary>
        private static GTA.Ped ResolvePed(int handle)
        {
            try
            {
                return handle == 0 ? null : GTA.Entity.FromHandle(handle) as GTA.Ped;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Existence check that turns any exception into false. It is used for vehicles here.
        /// </summary>
        private static bool IsValid(GTA.Entity entity)
        {
            try
            {
                return entity != null && entity.Exists();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A ped counts only when it is non-null, exists and is not dead; any exception counts as
        /// invalid.
        /// </summary>
        private static bool IsValidPed(GTA.Ped ped)
        {
            try
            {
                return ped != null && ped.Exists() && !ped.IsDead;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Friendly means the player, the origin, any profile ped or any actor. Handle 0 and a null
        /// context are never friendly.
        /// </summary>
        private static bool IsFriendlyHandle(int handle, CompanionOperationContext context)
        {
            if (handle == 0 || context == null)
            {
                return false;
            }

            if (handle == context.PlayerPedHandle || handle == context.OriginPedHandle)
            {
                return true;
            }

            if (context.ProfilePedHandles != null)
            {
                for (int i = 0; i < context.ProfilePedHandles.Length; i++)
                {
                    if (context.ProfilePedHandles[i] == handle)
                    {
                        return true;
                    }
                }
            }

            if (context.Actors != null)
            {
                for (int i = 0; i < context.Actors.Length; i++)
                {
                    CompanionActorSnapshot actor = context.Actors[i];
                    if (actor != null && actor.PedHandle == handle)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Merges a target into a list keyed by EntityHandle. A target that is already invalid is
        /// dropped, and duplicates keep the higher score.
        /// </summary>
        private static void AddUnique(List<ThreatTarget> targets, ThreatTarget target)
        {
            if (targets == null || target == null || target.EntityHandle == 0)
            {
                return;
            }

            if (!ThreatTargetValidator.IsTargetStillValid(target))
            {
                // Only the discarded object is flagged, and the list is not changed.
                target.KilledInAction = true;
                target.KilledInActionUtc = DateTime.UtcNow;
                return;
            }

            target.LastSeenUtc = DateTime.UtcNow;

            for (int i = 0; i < targets.Count; i++)
            {
                ThreatTarget existing = targets[i];
                if (existing == null || existing.EntityHandle != target.EntityHandle)
                {
                    continue;
                }

                // A dead or invalid existing entry is always replaced. With equal scores the newer
                // target replaces the older one and brings its victim data along.
                if (existing.KilledInAction || !ThreatTargetValidator.IsTargetStillValid(existing) || target.Score >= existing.Score)
                {
                    targets[i] = target;
                }
                else if (target.Score > existing.Score)
                {
                    existing.Score = target.Score;
                    existing.LastSeenUtc = target.LastSeenUtc;
                }

                return;
            }

            // New entities are appended, so list order follows the order in which the scan steps
            // added them.
            targets.Add(target);
        }

        /// <summary>
        /// A friendly ped handle paired with the slot that the assault credits.
        /// </summary>
        private sealed class VictimInfo
        {
            public int Handle { get; set; }
            public int Slot { get; set; }
        }

        /// <summary>
        /// The memory entry for one aggressor: when it expires and which victim it attacked.
        /// </summary>
        private sealed class RecentAggressor
        {
            public DateTime ExpiresAtUtc { get; set; }
            public int VictimHandle { get; set; }
            public int VictimSlot { get; set; }
        }
    }

    /// <summary>
    /// A memory of targets keyed by entity handle that survives between scans. It stores clones, so
    /// changes callers make to result entries do not reach it.
    /// </summary>
    internal sealed class LiveThreatTargetBoard
    {
        /// <summary>
        /// A stored target is dropped when more than this long has passed since it last appeared in
        /// a scan.
        /// </summary>
        private static readonly TimeSpan StaleDuration = TimeSpan.FromSeconds(8.0);
        private readonly Dictionary<int, ThreatTarget> _targets = new Dictionary<int, ThreatTarget>();

        /// <summary>
        /// The order matters: refresh first so current targets get LastSeenUtc = now, purge next so
        /// only unseen or invalid ones are dropped, then append the survivors the scan missed.
        /// </summary>
        public void Update(CompanionOperationContext context, ThreatScanResult result)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (result == null)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            Refresh(result.GroundThreats, now);
            Refresh(result.AirThreats, now);
            // Runs after both refreshes so that targets seen in this scan can't be judged stale.
            PurgeKilledInActionOrStale(now);
            AppendLiveTargets(result.GroundThreats, false);
            AppendLiveTargets(result.AirThreats, true);
        }

        /// <summary>
        /// Stores a clone of each valid target and drops invalid ones from both the board and the
        /// list.
        /// </summary>
        private void Refresh(List<ThreatTarget> targets, DateTime now)
        {
            if (targets == null)
            {
                return;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                ThreatTarget target = targets[i];
                if (target == null || target.EntityHandle == 0)
                {
                    continue;
                }

                if (!ThreatTargetValidator.IsTargetStillValid(target))
                {
                    target.KilledInAction = true;
                    target.KilledInActionUtc = now;
                    // Removes the entity from memory at once instead of waiting for the stale
                    // check.
                    _targets.Remove(target.EntityHandle);
                    continue;
                }

                target.KilledInAction = false;
                target.LastSeenUtc = now;
                // Storing a clone keeps the board separate from list entries that callers may
                // change later, such as ClaimedBySlot.
                _targets[target.EntityHandle] = Clone(target);
            }

            RemoveKilledInActionFromList(targets);
        }

        /// <summary>
        /// Adds clones of stored targets of the matching kind whose entity is not already in the
        /// list, so a target missed by this scan stays visible until it goes stale.
        /// </summary>
        private void AppendLiveTargets(List<ThreatTarget> list, bool air)
        {
            if (list == null)
            {
                return;
            }

            foreach (ThreatTarget stored in _targets.Values)
            {
                if (stored == null || stored.KilledInAction || !ThreatTargetValidator.IsTargetStillValid(stored))
                {
                    continue;
                }

                // Aircraft, Heli and Plane go to the air list, and every other kind goes to the
                // ground list.
                bool storedAir = stored.Kind == ThreatTargetKind.Aircraft
                    || stored.Kind == ThreatTargetKind.Heli
                    || stored.Kind == ThreatTargetKind.Plane;
                if (storedAir != air)
                {
                    continue;
                }

                bool exists = false;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] != null && list[i].EntityHandle == stored.EntityHandle)
                    {
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    list.Add(Clone(stored));
                }
            }

            RemoveKilledInActionFromList(list);
        }

        /// <summary>
        /// Removes entries that are null, flagged, invalid or stale. For example, a target last
        /// seen 8.5 seconds ago is removed, while one seen exactly 8 seconds ago is kept because
        /// the check is strictly greater than.
        /// </summary>
        private void PurgeKilledInActionOrStale(DateTime now)
        {
            List<int> remove = null;
            foreach (KeyValuePair<int, ThreatTarget> pair in _targets)
            {
                ThreatTarget target = pair.Value;
                bool invalid = target == null || target.KilledInAction || !ThreatTargetValidator.IsTargetStillValid(target);
                // A target whose LastSeenUtc is still DateTime.MinValue is never treated as stale.
                bool stale = target != null && target.LastSeenUtc != DateTime.MinValue && now - target.LastSeenUtc > StaleDuration;
                if (!invalid && !stale)
                {
                    continue;
                }

                if (remove == null)
                {
                    remove = new List<int>();
                }

                remove.Add(pair.Key);
            }

            if (remove == null)
            {
                return;
            }

            for (int i = 0; i < remove.Count; i++)
            {
                _targets.Remove(remove[i]);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that are still to be checked. Removed
        /// targets are flagged with the current time.
        /// </summary>
        private static void RemoveKilledInActionFromList(List<ThreatTarget> targets)
        {
            if (targets == null)
            {
                return;
            }

            for (int i = targets.Count - 1; i >= 0; i--)
            {
                ThreatTarget target = targets[i];
                if (target == null || target.KilledInAction || !ThreatTargetValidator.IsTargetStillValid(target))
                {
                    if (target != null)
                    {
                        target.KilledInAction = true;
                        target.KilledInActionUtc = DateTime.UtcNow;
                    }

                    targets.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Copies each ThreatTarget field into a new object. A null source gives null.
        /// </summary>
        private static ThreatTarget Clone(ThreatTarget source)
        {
            if (source == null)
            {
                return null;
            }

            return new ThreatTarget
            {
                EntityHandle = source.EntityHandle,
                PedHandle = source.PedHandle,
                VehicleHandle = source.VehicleHandle,
                Kind = source.Kind,
                VictimHandle = source.VictimHandle,
                VictimSlot = source.VictimSlot,
                DirectAssault = source.DirectAssault,
                Score = source.Score,
                ClaimedBySlot = source.ClaimedBySlot,
                KilledInAction = source.KilledInAction,
                LastSeenUtc = source.LastSeenUtc,
                KilledInActionUtc = source.KilledInActionUtc
            };
        }
    }

    /// <summary>
    /// What one Scan returns: ground and air lists, a wanted flag, and the first hint that was set.
    /// </summary>
    public sealed class ThreatScanResult
    {
        public ThreatScanResult()
        {
            GroundThreats = new List<ThreatTarget>();
            AirThreats = new List<ThreatTarget>();
        }

        /// <summary>
        /// Set only in the constructor, so both lists are never null.
        /// </summary>
        public List<ThreatTarget> GroundThreats { get; private set; }

        public List<ThreatTarget> AirThreats { get; private set; }

        public bool WantedLevelActive { get; set; }

        public string ThreatHint { get; set; }

        /// <summary>
        /// A wanted level alone makes this true, even when both lists are empty.
        /// </summary>
        public bool HasAnyThreat
        {
            get { return GroundThreats.Count > 0 || AirThreats.Count > 0 || WantedLevelActive; }
        }

        public ThreatTarget FindBestGroundThreatFor(int slot)
        {
            return ThreatScoring.FindBest(GroundThreats, slot);
        }

        /// <summary>
        /// Considers only direct-assault targets aimed at this slot or at this ped handle, and
        /// returns the highest scoring one with no claim bonus. It returns null when none qualify.
        /// </summary>
        public ThreatTarget FindBestSelfDefenseThreatFor(int slot, int pedHandle)
        {
            ThreatTarget best = null;
            float bestScore = float.MinValue;

            for (int i = 0; i < GroundThreats.Count; i++)
            {
                ThreatTarget target = GroundThreats[i];
                if (target == null || !target.DirectAssault || !ThreatTargetValidator.IsTargetStillValid(target))
                {
                    continue;
                }

                // Either match is enough, so a target recorded under another slot still counts
                // when it attacked this ped's handle.
                if (target.VictimSlot != slot && target.VictimHandle != pedHandle)
                {
                    continue;
                }

                // Because the comparison is strict, the earlier target in list order wins a tie.
                if (target.Score <= bestScore)
                {
                    continue;
                }

                best = target;
                bestScore = target.Score;
            }

            return best;
        }

        public ThreatTarget FindBestAirThreatFor(int slot)
        {
            return ThreatScoring.FindBest(AirThreats, slot);
        }
    }

    /// <summary>
    /// Picks the target to engage from a list, favouring the one this slot has already claimed.
    /// </summary>
    public static class ThreatScoring
    {
        /// <summary>
        /// Returns the valid target with the highest effective score, or null for a null or empty
        /// list or when none are valid.
        /// </summary>
        public static ThreatTarget FindBest(IList<ThreatTarget> threats, int slot)
        {
            if (threats == null || threats.Count == 0)
            {
                return null;
            }

            ThreatTarget best = null;
            float bestScore = float.MinValue;

            for (int i = 0; i < threats.Count; i++)
            {
                ThreatTarget target = threats[i];
                if (target == null || !ThreatTargetValidator.IsTargetStillValid(target))
                {
                    continue;
                }

                float score = target.Score;
                // The 20-point bonus can reorder close scores but not distant ones. A claimed 830
                // target becomes 850 and still loses to an unclaimed 900, while a claimed 900
                // becomes 920 and beats an unclaimed 900.
                if (target.ClaimedBySlot == slot)
                {
                    score += 20f;
                }

                // Ties keep the earlier target in list order.
                if (score <= bestScore)
                {
                    continue;
                }

                best = target;
                bestScore = score;
            }

            return best;
        }
    }
}
