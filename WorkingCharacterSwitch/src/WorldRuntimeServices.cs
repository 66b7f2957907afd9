/*
 * Chooses where a character should appear on a switch, keeping it at least a minimum 3D distance
 * from the occupied positions the caller passes in. ResolveStartupLocation picks the source: a
 * saved last-known position, a configured built-in exterior location, or a random built-in one.
 * ResolveNearestSafeLocation and PickRandom then try fallbacks in order: the exact spot, ring
 * offsets around it, a shuffled built-in location, offsets around those, and finally the location
 * whose nearest occupied point is farthest away. Both methods return a location instead of null,
 * logging a warning when no spot met the distance rule. The config structs and seat anchor below
 * carry the settings the kernel exposes, including the Seating.Enabled flag that HoldSeat checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CharacterSwitchCore;
using CharacterProfile;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace WorkingCharacterSwitch
{
    public sealed class WorldRuntimeServices : IDisposable
    {
        /// <summary>
        /// Supplies the global minimum distance (Startup), the seating switch (Seating) and the
        /// Debug logger used throughout.
        /// </summary>
        private readonly ModKernel _kernel;
        /// <summary>
        /// Filled once by the constructor from BuildDefaults and never changed afterwards; callers
        /// copy it before shuffling so its order stays fixed.
        /// </summary>
        private readonly List<StartupLocationDefinition> _locations;
        /// <summary>
        /// Used only to pick the starting ring slot in TryFindSafeOffset; Shuffle creates its own
        /// Random.
        /// </summary>
        private readonly Random _random = new Random();

        /// <summary>
        /// The data store is only null-checked and is not kept.
        /// </summary>
        public WorldRuntimeServices(ModKernel kernel, GameDataStore data)
        {
            if (data == null) throw new ArgumentNullException("data");
            _kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
            _locations = BuildDefaults();
        }

        public StartupLocationDefinition ResolveStartupLocation(
            LoadedCharacterProfile profile,
            IList<Vector3> occupied,
            bool allowLastKnownPosition)
        {
            // With a null profile, manifest is null and ResolveMinimumDistance falls back to the
            // kernel's global minimum alone.
            var manifest = profile?.Manifest;
            var minimum = ResolveMinimumDistance(manifest);
            // A saved position is used only when the caller allows it; otherwise the configured or
            // random paths decide.
            if (allowLastKnownPosition &&
                profile != null &&
                profile.Progress != null &&
                profile.Progress.HasLastKnownPosition)
            {
                var progressPosition = new Vector3(
                    profile.Progress.LastKnownPosition.X,
                    profile.Progress.LastKnownPosition.Y,
                    profile.Progress.LastKnownPosition.Z);
                // The saved heading is kept, and the reason string becomes the LocationId if the
                // saved spot passes the distance check unchanged.
                return ResolveNearestSafeLocation(progressPosition, profile.Progress.LastKnownHeading, occupied, minimum, "progress.last-known.safe");
            }

            // Only a configured id that names a built-in entry gives a location here; anything
            // else drops through to a random pick.
            StartupLocationDefinition configuredRandom = TryResolveConfiguredRandomLocation(manifest);
            if (configuredRandom != null)
            {
                return ResolveNearestSafeLocation(configuredRandom.Position, configuredRandom.Heading, occupied, minimum, configuredRandom.LocationId + ".safe");
            }

            return PickRandom(manifest, occupied);
        }

        /// <summary>
        /// Returns null for a missing id, an id with a blocked prefix, "random.default" or an id
        /// with no built-in match. The match is trimmed and case-insensitive, so " Random.Sandy "
        /// finds "random.sandy".
        /// </summary>
        private StartupLocationDefinition TryResolveConfiguredRandomLocation(CharacterProfileManifest manifest)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(manifest.StartupLocationId)) return null;
            if (IsUnsafeStartupLocationId(manifest.StartupLocationId)) return null;

            string configured = manifest.StartupLocationId.Trim();
            if (string.Equals(configured, "random.default", StringComparison.OrdinalIgnoreCase)) return null;

            foreach (var entry in _locations)
            {
                if (string.Equals(entry.LocationId, configured, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }
            return null;
        }

        /// <summary>
        /// Rejects ids by prefix only, again trimmed and case-insensitive; for example
        /// "Interior.bank" returns true.
        /// </summary>
        private static bool IsUnsafeStartupLocationId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string id = value.Trim();
            return id.StartsWith("online.", StringComparison.OrdinalIgnoreCase)
                || id.StartsWith("interior.", StringComparison.OrdinalIgnoreCase)
                || id.StartsWith("fake.", StringComparison.OrdinalIgnoreCase)
                || id.StartsWith("virtual.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Never returns null. Escalates from the desired point to ring offsets, then shuffled
        /// built-ins, then offsets around built-ins, then the least-crowded built-in. Every step
        /// before the last one requires the minimum distance.
        /// </summary>
        public StartupLocationDefinition ResolveNearestSafeLocation(
            Vector3 desired,
            float heading,
            IList<Vector3> occupied,
            float minimumDistance,
            string reason)
        {
            // A negative minimum becomes zero. With a zero minimum the squared threshold is 0 and
            // no squared length is below it, so the desired point is always accepted.
            var minimum = Math.Max(0.0f, minimumDistance);

            if (IsFarEnough(desired, occupied, minimum))
            {
                return new StartupLocationDefinition
                {
                    LocationId = reason ?? "runtime.current",
                    Position = desired,
                    Heading = heading
                };
            }

            var offset = TryFindSafeOffset(desired, heading, occupied, minimum, reason ?? "runtime.nearest-safe");
            if (offset != null) return offset;

            // One shuffled copy drives both of the next loops, so plain candidates and offset
            // candidates are tried in the same random order.
            var shuffled = new List<StartupLocationDefinition>(_locations);
            Shuffle(shuffled);
            foreach (var candidate in shuffled)
            {
                if (IsFarEnough(candidate.Position, occupied, minimum))
                {
                    _kernel.Debug.Info("Using exterior safe fallback " + candidate.LocationId + " for " + (reason ?? "runtime") + ".");
                    return candidate;
                }
            }

            // Reached only when every built-in location is itself too close, so offsets around
            // each one are searched in turn.
            foreach (var candidate in shuffled)
            {
                var around = TryFindSafeOffset(candidate.Position, candidate.Heading, occupied, minimum, candidate.LocationId + ".offset.safe");
                if (around != null)
                {
                    _kernel.Debug.Info("Using offset around exterior fallback " + candidate.LocationId + " for " + (reason ?? "runtime") + ".");
                    return around;
                }
            }

            // Scores the built-ins in their fixed, unshuffled order, and the strict comparison
            // keeps the earlier entry on ties. The score is the squared distance to the nearest
            // occupied point.
            StartupLocationDefinition farthest = null;
            float bestScore = float.MinValue;
            foreach (var candidate in _locations)
            {
                float score = ScoreDistance(candidate.Position, occupied);
                if (score > bestScore)
                {
                    farthest = candidate;
                    bestScore = score;
                }
            }
            if (farthest != null)
            {
                _kernel.Debug.Warn("Could not find a perfect safe location; using farthest exterior fallback without blocking switch: " + farthest.LocationId + ".");
                return farthest;
            }

            // Reached only if _locations has no entries.
            _kernel.Debug.Warn("Could not find any safe fallback; returning desired location without blocking switch.");
            return new StartupLocationDefinition
            {
                LocationId = reason ?? "runtime.least-violating",
                Position = desired,
                Heading = heading
            };
        }

        /// <summary>
        /// Public form of the distance check with the same negative-to-zero clamp as
        /// ResolveNearestSafeLocation.
        /// </summary>
        public bool IsPositionFarEnough(Vector3 position, IList<Vector3> occupied, float minimumDistance)
        {
            return IsFarEnough(position, occupied, Math.Max(0.0f, minimumDistance));
        }

        /// <summary>
        /// Searches rings around the desired point. With minimum 75 the radii are 75, 101.25,
        /// 131.25, 168.75, 225, 300, 412.5 and 525, and each radius tries 12, 16 and then 24 evenly
        /// spaced angles: 52 points per radius, 416 in all. Only X and Y move; Z is copied from the
        /// desired point. Returns null when no point is far enough.
        /// </summary>
        private StartupLocationDefinition TryFindSafeOffset(
            Vector3 desired,
            float heading,
            IList<Vector3> occupied,
            float minimum,
            string reason)
        {
            // With no distance rule every point qualifies, so the desired point is returned as is
            // and nothing is logged.
            if (minimum <= 0.0f) return new StartupLocationDefinition { LocationId = reason, Position = desired, Heading = heading };

            var radiusMultipliers = new[] { 1.0f, 1.35f, 1.75f, 2.25f, 3.0f, 4.0f, 5.5f, 7.0f };
            var rings = new[] { 12, 16, 24 };
            foreach (var radiusMultiplier in radiusMultipliers)
            {
                // The radius never drops below 5. With minimum 2 the first four radii (2, 2.7,
                // 3.5, 4.5) all become 5, then 6, 8, 11 and 14.
                float radius = Math.Max(5.0f, minimum * radiusMultiplier);
                foreach (int ringCount in rings)
                {
                    // The search starts at a random slot, but taking the index modulo ringCount
                    // still visits each slot exactly once. With 12 slots and start 9 the order is
                    // 9, 10, 11, 0 … 8, and slot 3 lies at angle π/2.
                    int start = _random.Next(ringCount);
                    for (int offset = 0; offset < ringCount; offset++)
                    {
                        int ringSlot = (start + offset) % ringCount;
                        double angle = (Math.PI * 2.0) * ringSlot / ringCount;
                        var candidate = new Vector3(
                            desired.X + (float)Math.Cos(angle) * radius,
                            desired.Y + (float)Math.Sin(angle) * radius,
                            desired.Z);
                        if (IsFarEnough(candidate, occupied, minimum))
                        {
                            LogDistanceDecision(reason, candidate, occupied, minimum, true);
                            return new StartupLocationDefinition { LocationId = reason, Position = candidate, Heading = heading };
                        }
                    }
                }
            }

            // The failure is logged against the desired point, reporting how close its nearest
            // occupied neighbour is.
            LogDistanceDecision(reason, desired, occupied, minimum, false);
            return null;
        }

        /// <summary>
        /// Does nothing when seating is disabled, the ped is invalid or the anchor equals the
        /// all-default struct. Otherwise it places the ped at SeatPosition without offset and then
        /// turns it to the anchor heading.
        /// </summary>
        public void HoldSeat(Ped ped, SeatAnchor anchor)
        {
            if (!_kernel.Seating.Enabled || !NativeBridge.IsValid(ped) || anchor.Equals(default(SeatAnchor))) return;
            NativeBridge.SetEntityCoordsNoOffset(ped, anchor.SeatPosition);
            NativeBridge.SetEntityHeading(ped, anchor.Heading);
        }

        /// <summary>
        /// Follows the same fallback ladder as ResolveNearestSafeLocation but with no desired
        /// point. The minimum is recomputed from the manifest without the clamp to zero.
        /// </summary>
        private StartupLocationDefinition PickRandom(CharacterProfileManifest manifest, IList<Vector3> occupied)
        {
            var shuffled = new List<StartupLocationDefinition>(_locations);
            Shuffle(shuffled);
            var minimum = ResolveMinimumDistance(manifest);
            foreach (var candidate in shuffled)
            {
                if (IsFarEnough(candidate.Position, occupied, minimum))
                {
                    return candidate;
                }
            }
            foreach (var candidate in shuffled)
            {
                var safe = TryFindSafeOffset(candidate.Position, candidate.Heading, occupied, minimum, candidate.LocationId + ".random-offset.safe");
                if (safe != null) return safe;
            }

            StartupLocationDefinition farthest = null;
            float bestScore = float.MinValue;
            // Unlike ResolveNearestSafeLocation, this scan runs in shuffled order, so ties between
            // equally distant candidates resolve randomly.
            foreach (var candidate in shuffled)
            {
                float score = ScoreDistance(candidate.Position, occupied);
                if (score > bestScore)
                {
                    farthest = candidate;
                    bestScore = score;
                }
            }

            if (farthest != null)
            {
                _kernel.Debug.Warn("No perfect random-safe spawn was found; using farthest candidate " + farthest.LocationId + " without blocking switch.");
            }

            return farthest ?? _locations[0];
        }

        /// <summary>
        /// Takes the larger of the global and per-profile minimums. With a global value of 75, a
        /// manifest value of 120 gives 120 and a manifest value of 40 gives 75.
        /// </summary>
        private float ResolveMinimumDistance(CharacterProfileManifest manifest)
        {
            if (manifest != null)
            {
                return Math.Max(_kernel.Startup.MinimumDistanceBetweenCharacters, manifest.MinimumDistanceBetweenCharacters);
            }
            return _kernel.Startup.MinimumDistanceBetweenCharacters;
        }

        /// <summary>
        /// Compares squared 3D lengths to avoid square roots. With minimum 75 the threshold is
        /// 5625, so an occupied point 70 away (4900) rejects the position. A point exactly at the
        /// minimum passes, and an empty or null list passes everything.
        /// </summary>
        private static bool IsFarEnough(Vector3 position, IList<Vector3> occupied, float minimum)
        {
            if (occupied == null || occupied.Count == 0) return true;
            float threshold = minimum * minimum;
            foreach (var other in occupied)
            {
                if ((position - other).LengthSquared() < threshold) return false;
            }
            return true;
        }

        /// <summary>
        /// Logs the per-axis offset to the nearest occupied point and its true distance, taken as
        /// the square root of the smallest squared length. Skips logging when nothing is occupied.
        /// </summary>
        private void LogDistanceDecision(string reason, Vector3 candidate, IList<Vector3> occupied, float minimum, bool accepted)
        {
            if (occupied == null || occupied.Count == 0) return;
            float best = float.MaxValue;
            Vector3 bestOther = Vector3.Zero;
            foreach (var other in occupied)
            {
                var delta = candidate - other;
                float distance = delta.LengthSquared();
                if (distance < best)
                {
                    best = distance;
                    bestOther = other;
                }
            }

            var nearest = candidate - bestOther;
            _kernel.Debug.Info(string.Format(
                "Distance3D check {0}: accepted={1}, dx={2:0.00}, dy={3:0.00}, dz={4:0.00}, distance3D={5:0.00}, minimum={6:0.00}.",
                reason ?? "runtime",
                accepted,
                nearest.X,
                nearest.Y,
                nearest.Z,
                Math.Sqrt(best),
                minimum));
        }

        /// <summary>
        /// Returns the squared distance to the nearest occupied point. Squaring keeps the same
        /// ordering as real distances, so callers can compare scores directly.
        /// </summary>
        private static float ScoreDistance(Vector3 position, IList<Vector3> occupied)
        {
            if (occupied == null || occupied.Count == 0) return float.MaxValue;
            float best = float.MaxValue;
            foreach (var other in occupied)
            {
                float distance = (position - other).LengthSquared();
                if (distance < best) best = distance;
            }
            return best;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place: walking down from the last index, each slot i is swapped
        /// with a random index from 0 to i inclusive.
        /// </summary>
        private static void Shuffle<T>(IList<T> list)
        {
            var random = new Random();
            for (int i = list.Count - 1; i > 0; i--)
            {
                int swapIndex = random.Next(i + 1);
                T tmp = list[i];
                list[i] = list[swapIndex];
                list[swapIndex] = tmp;
            }
        }

        /// <summary>
        /// All 16 ids start with "random.", so none of them is blocked by IsUnsafeStartupLocationId
        /// and none equals "random.default".
        /// </summary>
        private static List<StartupLocationDefinition> BuildDefaults()
        {
            // Ground/outdoor candidates only. No interior, online, fake or virtual spawns here.
            return new List<StartupLocationDefinition>
            {
                new StartupLocationDefinition { LocationId = "random.downtown", Position = new Vector3(-268.6f, -957.3f, 31.2f), Heading = 205.0f },
                new StartupLocationDefinition { LocationId = "random.sandy", Position = new Vector3(1854.2f, 3683.8f, 34.2f), Heading = 30.0f },
                new StartupLocationDefinition { LocationId = "random.paleto", Position = new Vector3(-447.1f, 6012.6f, 31.7f), Heading = 315.0f },
                new StartupLocationDefinition { LocationId = "random.grapeseed", Position = new Vector3(1689.3f, 4776.0f, 41.9f), Heading = 95.0f },
                new StartupLocationDefinition { LocationId = "random.vespucci", Position = new Vector3(-1213.1f, -1479.4f, 4.3f), Heading = 35.0f },
                new StartupLocationDefinition { LocationId = "random.delperro", Position = new Vector3(-1605.6f, -1041.2f, 13.0f), Heading = 320.0f },
                new StartupLocationDefinition { LocationId = "random.mirrorpark", Position = new Vector3(1119.4f, -646.1f, 56.8f), Heading = 95.0f },
                new StartupLocationDefinition { LocationId = "random.rancho", Position = new Vector3(446.0f, -1969.9f, 23.2f), Heading = 225.0f },
                new StartupLocationDefinition { LocationId = "random.davis", Position = new Vector3(102.0f, -1938.7f, 20.8f), Heading = 50.0f },
                new StartupLocationDefinition { LocationId = "random.chumash", Position = new Vector3(-3164.2f, 1102.0f, 20.8f), Heading = 250.0f },
                new StartupLocationDefinition { LocationId = "random.harmony", Position = new Vector3(588.9f, 2739.7f, 42.0f), Heading = 185.0f },
                new StartupLocationDefinition { LocationId = "random.lamesa", Position = new Vector3(803.1f, -1028.7f, 26.4f), Heading = 90.0f },
                new StartupLocationDefinition { LocationId = "random.airport", Position = new Vector3(-1034.6f, -2733.6f, 20.1f), Heading = 330.0f },
                new StartupLocationDefinition { LocationId = "random.vinewood", Position = new Vector3(663.2f, 128.4f, 80.7f), Heading = 160.0f },
                new StartupLocationDefinition { LocationId = "random.eastvinewood", Position = new Vector3(943.1f, -145.5f, 74.3f), Heading = 60.0f },
                new StartupLocationDefinition { LocationId = "random.elysian", Position = new Vector3(235.3f, -3058.6f, 5.8f), Heading = 270.0f }
            };
        }

        /// <summary>
        /// Holds no resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A mutable value holder. For generated positions, LocationId carries the reason tag that the
    /// caller passed in.
    /// </summary>
    public sealed class StartupLocationDefinition
    {
        public string LocationId { get; set; }
        public Vector3 Position { get; set; }
        public float Heading { get; set; }
    }

    /// <summary>
    /// Because this is a struct, writing new StartupRuntimeConfig() with no argument gives all-zero
    /// fields. Only a call that passes an explicit argument to the constructor sets the defaults of
    /// 75, 16 and true.
    /// </summary>
    public struct StartupRuntimeConfig
    {
        public float MinimumDistanceBetweenCharacters { get; set; }
        public int RandomCandidateRetryCount { get; set; }
        public bool RandomHasNoPriority { get; set; }

        public StartupRuntimeConfig(bool initializeDefaults = true)
        {
            if (initializeDefaults)
            {
                MinimumDistanceBetweenCharacters = 75.0f;
                RandomCandidateRetryCount = 16;
                RandomHasNoPriority = true;
            }
            else
            {
                MinimumDistanceBetweenCharacters = 0.0f;
                RandomCandidateRetryCount = 0;
                RandomHasNoPriority = false;
            }
        }
    }

    /// <summary>
    /// The defaults turn file logging on at level 4 with the ticker off; passing false clears every
    /// setting.
    /// </summary>
    public struct DebugConfig
    {
        public int Level { get; set; }
        public bool Ticker { get; set; }
        public bool File { get; set; }

        public DebugConfig(bool initializeDefaults = true)
        {
            if (initializeDefaults)
            {
                Level = 4;
                Ticker = false;
                File = true;
            }
            else
            {
                Level = 0;
                Ticker = false;
                File = false;
            }
        }
    }

    /// <summary>
    /// The non-default branch sets PreferredStrategy to an empty string rather than null.
    /// </summary>
    public struct SwitchConfig
    {
        public int DeadHealthThreshold { get; set; }
        public int RespawnHealth { get; set; }
        public string PreferredStrategy { get; set; }

        public SwitchConfig(bool initializeDefaults = true)
        {
            if (initializeDefaults)
            {
                DeadHealthThreshold = 100;
                RespawnHealth = 200;
                PreferredStrategy = "StartPlayerSwitchTargetRegionGate";
            }
            else
            {
                DeadHealthThreshold = 0;
                RespawnHealth = 0;
                PreferredStrategy = string.Empty;
            }
        }
    }

    /// <summary>
    /// Both flags follow the argument directly, and Enabled is the flag HoldSeat checks.
    /// </summary>
    public struct SeatingConfig
    {
        public bool Enabled { get; set; }
        public bool UseSynchronizedSceneWhenAvailable { get; set; }

        public SeatingConfig(bool initializeDefaults = true)
        {
            Enabled = initializeDefaults;
            UseSynchronizedSceneWhenAvailable = initializeDefaults;
        }
    }

    /// <summary>
    /// HoldSeat treats an instance equal to default(SeatAnchor) as having no seat, and it reads
    /// only SeatPosition and Heading.
    /// </summary>
    public struct SeatAnchor
    {
        public string SeatId { get; set; }
        public Vector3 EntryPosition { get; set; }
        public Vector3 SeatPosition { get; set; }
        public Vector3 FacingPosition { get; set; }
        public float Radius { get; set; }
        public float Heading { get; set; }
        public string SeatKind { get; set; }
    }
}
