/*
 * Drives companion NPCs for a host script. Each Tick scans threats once, then decides what each
 * companion does: slots 1 to 8, plus the origin NPC as slot 0. The choices, in order, are
 * post-switch recovery, a forced regroup command, piloting an aircraft, manning a vehicle weapon
 * station, assaulting, supporting or idling. The coordinator fields do the per-role work; this
 * class only picks which one runs and in what order, and once a branch handles an actor, continue
 * skips the rest of the loop for it. Bodyguard flags and regroup commands live in _state, and
 * recovery deadlines are kept here.
 */
using System;
using System.Collections.Generic;



namespace WorkingCompanionOperations
{
    /// <summary>
    /// Plain-C# runtime entry. This is not a GTA script by itself;
    /// the host script calls these methods.
    /// </summary>
    public sealed class CompanionOperationsRuntime : ICompanionOperationsRuntime, IDisposable
    {
        /// <summary>
        /// Resolved once in the constructor and used by every log write; the diagnostics sink and
        /// the vehicle weapon loaders are given the same path.
        /// </summary>
        private readonly string _logPath;
        private readonly CompanionRuntimeState _state = new CompanionRuntimeState();
        private readonly CompanionRelationshipService _relationships = new CompanionRelationshipService();
        private readonly ThreatScanner _threatScanner = new ThreatScanner();
        private readonly AssaultCoordinator _assault = new AssaultCoordinator();
        private readonly SupportCoordinator _support = new SupportCoordinator();
        private readonly ForcedRegroupCoordinator _forcedRegroup = new ForcedRegroupCoordinator();
        private readonly NpcDriverCoordinator _driver = new NpcDriverCoordinator();
        private readonly SyntheticDriverService _syntheticDrivers = new SyntheticDriverService();
        private readonly CompanionSeatLockService _seatLock = new CompanionSeatLockService();
        /// <summary>
        /// Set in the constructor from VehicleWeaponsExternalFiles, which needs the log root and
        /// log path, so it cannot be built inline like the other fields.
        /// </summary>
        private readonly VehicleWeaponsCatalog _vehicleWeapons;
        private readonly VehicleWeaponStateStore _vehicleWeaponState;
        private readonly VehicleStationCombatCoordinator _stationCombat = new VehicleStationCombatCoordinator();
        private readonly HeliPilotModeCoordinator _heliPilot = new HeliPilotModeCoordinator();
        private readonly PlanePilotModeCoordinator _planePilot = new PlanePilotModeCoordinator();
        private readonly InfantryAmmoStream _infantryAmmo = new InfantryAmmoStream();
        private readonly CompanionDiagnostics _diagnostics = new CompanionDiagnostics();
        /// <summary>
        /// Per-slot end times of a recovery window, keyed 0 to 8 with 0 meaning the origin NPC;
        /// IsRecoveryActive removes an entry the first time it finds it expired.
        /// </summary>
        private readonly Dictionary<int, DateTime> _postSwitchRecoveryUntilBySlot = new Dictionary<int, DateTime>();
        /// <summary>
        /// Length of the window opened by OnIdentitySwitched; during it every non-player actor goes
        /// through TickPostSwitchRecovery before anything else.
        /// </summary>
        private const int PostSwitchRecoveryMilliseconds = 3500;
        private const int ToggleRecoveryMilliseconds = 1800;
        /// <summary>
        /// One deadline covering every slot at once; MinValue means no window is open until the
        /// first identity switch.
        /// </summary>
        private DateTime _globalPostSwitchRecoveryUntilUtc = DateTime.MinValue;

        public CompanionOperationsRuntime()
            : this(null)
        {
        }

        /// <summary>
        /// The log path is resolved and handed to CompanionDiagnostics before the vehicle weapon
        /// loaders run, and the loaders also receive it.
        /// </summary>
        public CompanionOperationsRuntime(string logRootOrPath)
        {
            _logPath = CompanionOperationsLog.ResolveDefaultLogPath(logRootOrPath);
            CompanionDiagnostics.SetLogPath(_logPath);
            _vehicleWeapons = VehicleWeaponsExternalFiles.LoadCatalogOrDefault(logRootOrPath, _logPath);
            _vehicleWeaponState = VehicleWeaponsExternalFiles.LoadStateOrDefault(logRootOrPath, _logPath);
            CompanionOperationsLog.Write(_logPath, "CompanionOperationsRuntime constructed. Archive v1 Revision 9 Wide Threat Pursuit + Heli Altitude Recovery Gate.");
        }

        /// <summary>
        /// Flips the slot's bodyguard flag in _state, applies the matching relationship (friend
        /// when enabled, neutral otherwise), and re-locks the seat of a live non-player actor that
        /// is in a vehicle; returns the new flag. The flag flips even with a null context, and then
        /// only the log line follows.
        /// </summary>
        public bool ToggleBodyguardMode(int slot, CompanionOperationContext context)
        {
            bool enabled = _state.ToggleBodyguard(slot);
            CompanionRoleState role = enabled ? CompanionRoleState.BodyguardFriend : CompanionRoleState.Neutral;
            ApplySlotRelationship(slot, context, role);
            if (context != null)
            {
                CompanionActorSnapshot actor = context.GetActor(slot);
                if (actor != null && actor.PedHandle != 0 && actor.PedHandle != context.PlayerPedHandle)
                {
                    // Vehicle handle and seat are refreshed first so the seat mode resolver and
                    // the seat lock see where the ped actually is.
                    NormalizeActorVehicleSnapshot(actor);
                    // Apply recovery before seat work so the toggled actor is combat ready.
                    CompanionNativeBridge.ApplyPostSwitchCombatRecovery(actor.PedHandle);
                    VehicleSeatMode seatMode = VehicleSeatModeResolver.Resolve(actor, _vehicleWeapons);
                    // Seat locking only happens when the snapshot or a live query puts the ped in
                    // a vehicle; an actor on foot is left as it is.
                    if (actor.VehicleHandle != 0 || CompanionNativeBridge.IsPedInAnyVehicle(actor.PedHandle))
                    {
                        _seatLock.Apply(actor, seatMode);
                    }
                }
            }
            CompanionOperationsLog.Write(_logPath, "Bodyguard toggle slot=" + slot.ToString() + ", enabled=" + enabled.ToString() + ". Relationship/combat readiness only; no automatic regroup task issued.");
            return enabled;
        }

        /// <summary>
        /// Only stores a forced regroup command in _state for the regroup runner to carry out on
        /// later ticks; nothing moves here. Returns false only for slots outside 0 to 8; every
        /// other outcome returns true so the caller treats the request as handled, including
        /// refusals that just post a throttled notice.
        /// </summary>
        public bool ForceRegroupToSlot(int actorSlot, CompanionOperationContext context)
        {
            if (actorSlot < 0 || actorSlot > 8)
            {
                return false;
            }

            int targetSlot = ResolveForcedRegroupTargetSlot(context);
            // When the player is controlling a profile slot and that same slot is named, the
            // request is turned around: the origin NPC (slot 0) is ordered to regroup to it.
            // Example: active profile slot 4 and actorSlot 4 stores command (0, 4) instead of
            // reaching the self-target notice below.
            if (context != null
                && !context.ActiveIsOrigin
                && actorSlot == context.ActiveProfileSlot)
            {
                if (context.OriginPedHandle == 0 || !CompanionNativeBridge.DoesEntityExist(context.OriginPedHandle))
                {
                    _diagnostics.NotifyThrottled("forced-regroup:origin-missing", "Origin NPC is unavailable; cannot regroup to active profile.", 500);
                    return true;
                }

                _state.SetForcedRegroupCommand(0, actorSlot);
                CompanionNativeBridge.ApplyNoFleeForForcedRegroup(context.OriginPedHandle);
                _diagnostics.NotifyThrottled("forced-regroup:set-origin-to-active:" + actorSlot.ToString(), "origin regroup to " + FormatSlot(actorSlot) + ".", 500);
                return true;
            }
            // Reached when the named slot is itself the resolved target, for example slot 0 while
            // the origin is the active player and the target resolves to 0.
            if (actorSlot == targetSlot)
            {
                // Self-target is useless.
                _diagnostics.NotifyThrottled("forced-regroup:self:" + actorSlot.ToString(), FormatSlot(actorSlot) + " is active target; no regroup command.", 500);
                return true;
            }
            // Slot 0 has no NPC when the origin is the active player; when the origin is an NPC,
            // slot 0 falls through and is commanded like any other slot.
            if (actorSlot == 0)
            {
                if (context == null || context.ActiveIsOrigin)
                {
                    _diagnostics.NotifyThrottled("forced-regroup:origin-player", "Origin is active player; no origin NPC to regroup.", 500);
                    return true;
                }
            }

            // A missing identity ped (handle 0) still gets the command stored; only the no-flee
            // setup is skipped.
            int forcedActorHandle = context == null ? 0 : context.GetIdentityPedHandle(actorSlot);
            if (forcedActorHandle != 0)
            {
                CompanionNativeBridge.ApplyNoFleeForForcedRegroup(forcedActorHandle);
            }
            _state.SetForcedRegroupCommand(actorSlot, targetSlot);
            _diagnostics.NotifyThrottled("forced-regroup:set:" + actorSlot.ToString(), FormatSlot(actorSlot) + " regroup to " + FormatSlot(targetSlot) + ".", 500);
            return true;
        }

        /// <summary>
        /// Puts the actor's ped straight into a free seat of the active player's vehicle, or
        /// reports why not. Checks run in order: request, origin-is-player, player vehicle, player
        /// seat, actor presence, actor already aboard, actor in another vehicle, free seat.
        /// SeatIndex stays at the -9999 sentinel unless a seat is known, and
        /// ShouldFallbackToDistance marks outcomes where the caller should use a distance teleport.
        /// </summary>
        public CompanionVehicleTeleportResult ForceTeleportIntoVehicle(int actorSlot, CompanionOperationContext context)
        {
            CompanionVehicleTeleportResult result = new CompanionVehicleTeleportResult
            {
                ActorSlot = actorSlot,
                SeatIndex = -9999
            };

            if (context == null || actorSlot < 0 || actorSlot > 8)
            {
                result.Outcome = CompanionVehicleTeleportOutcome.InvalidRequest;
                result.Message = "Invalid vehicle teleport request.";
                return result;
            }

            if (actorSlot == 0 && context.ActiveIsOrigin)
            {
                result.Outcome = CompanionVehicleTeleportOutcome.OriginIsActivePlayer;
                result.Success = true;
                result.Message = "origin is active player.";
                return result;
            }

            int playerVehicle = CompanionNativeBridge.GetVehiclePedIsIn(context.PlayerPedHandle);
            if (playerVehicle == 0 || !CompanionNativeBridge.DoesEntityExist(playerVehicle))
            {
                result.Outcome = CompanionVehicleTeleportOutcome.NoPlayerVehicle;
                result.ShouldFallbackToDistance = true;
                result.Message = "active player is not in a vehicle.";
                return result;
            }

            // A -2 seat result is treated as the player not actually sitting in the vehicle handle
            // returned above.
            if (CompanionVehicleSeatUtility.FindSeatOfPed(playerVehicle, context.PlayerPedHandle) == -2)
            {
                result.Outcome = CompanionVehicleTeleportOutcome.NoPlayerVehicle;
                result.ShouldFallbackToDistance = true;
                result.Message = "active player is on-foot; use distance teleport.";
                return result;
            }

            int actorPed = context.GetIdentityPedHandle(actorSlot);
            if (actorPed == 0 || actorPed == context.PlayerPedHandle || !CompanionNativeBridge.DoesEntityExist(actorPed))
            {
                result.Outcome = CompanionVehicleTeleportOutcome.ActorMissing;
                result.ShouldFallbackToDistance = true;
                result.Message = FormatSlot(actorSlot) + " needs respawn or distance fallback.";
                return result;
            }

            int actorVehicle = CompanionNativeBridge.GetVehiclePedIsIn(actorPed);
            // Either test counts as already aboard; the hard seat lock is reapplied and the found
            // seat is reported.
            if (actorVehicle == playerVehicle || CompanionNativeBridge.IsPedInVehicle(actorPed, playerVehicle))
            {
                int seat = CompanionVehicleSeatUtility.FindSeatOfPed(playerVehicle, actorPed);
                CompanionNativeBridge.ApplyHardSeatLock(actorPed);
                result.Outcome = CompanionVehicleTeleportOutcome.AlreadyInVehicle;
                result.Success = true;
                result.SeatIndex = seat;
                result.Message = FormatSlot(actorSlot) + " already in active vehicle.";
                return result;
            }

            // An actor in some other existing vehicle is not pulled out of it; the caller falls
            // back to distance handling.
            if (actorVehicle != 0 && CompanionNativeBridge.DoesEntityExist(actorVehicle))
            {
                result.Outcome = CompanionVehicleTeleportOutcome.ActorInOwnVehicle;
                result.ShouldFallbackToDistance = true;
                result.Message = FormatSlot(actorSlot) + " kept current vehicle.";
                return result;
            }

            // -9999 from FindFirstFreeSeat means no seat is free.
            int freeSeat = CompanionVehicleSeatUtility.FindFirstFreeSeat(playerVehicle);
            if (freeSeat == -9999)
            {
                result.Outcome = CompanionVehicleTeleportOutcome.NoSeat;
                result.ShouldFallbackToDistance = true;
                result.Message = "active vehicle has no free seat for " + FormatSlot(actorSlot) + ".";
                return result;
            }

            // Order matters: current tasks are dropped, then the ped is seated, then the hard lock
            // is applied after placement.
            CompanionNativeBridge.ClearPedTasks(actorPed);
            CompanionNativeBridge.SetPedIntoVehicle(actorPed, playerVehicle, freeSeat);
            CompanionNativeBridge.ApplyHardSeatLock(actorPed);

            // For slot 0 a fresh origin snapshot is built; for other slots the context's own
            // snapshot is fetched and, when present, updated with the new vehicle and seat.
            CompanionActorSnapshot actorSnapshot = actorSlot == 0
                ? new CompanionActorSnapshot
                {
                    Slot = 0,
                    PedHandle = actorPed,
                    VehicleHandle = playerVehicle,
                    SeatIndex = freeSeat,
                    Kind = CompanionActorKind.OriginNpc,
                    IsActivePlayer = false,
                    DisplayName = "origin"
                }
                : context.GetActor(actorSlot);
            if (actorSnapshot != null)
            {
                actorSnapshot.VehicleHandle = playerVehicle;
                actorSnapshot.SeatIndex = freeSeat;
            }

            result.Outcome = CompanionVehicleTeleportOutcome.EnteredSeat;
            result.Success = true;
            result.SeatIndex = freeSeat;
            result.Message = FormatSlot(actorSlot) + " entered active vehicle seat " + freeSeat.ToString() + ".";
            return result;
        }

        /// <summary>
        /// One decision pass. Relationship groups are ensured and synthetic drivers cleaned up
        /// before the single threat scan. The scan result is shared by the origin handlers and
        /// every slot. A null context does nothing.
        /// </summary>
        public void Tick(CompanionOperationContext context)
        {
            if (context == null)
            {
                return;
            }

            _relationships.EnsureRelationshipGroups();
            _syntheticDrivers.Cleanup(context, _state, _diagnostics);
            ThreatScanResult threats = _threatScanner.Scan(context, _state);

            // These counts are only traced, throttled per key; they do not change any decision.
            if (threats.WantedLevelActive)
            {
                _diagnostics.TraceThrottled("threat:wanted", "Wanted level threat active. level=" + context.WantedLevel.ToString() + ".");
            }
            if (threats.GroundThreats.Count > 0)
            {
                _diagnostics.TraceThrottled("threat:ground", "Ground threats detected: " + threats.GroundThreats.Count.ToString() + ".");
            }
            if (threats.AirThreats.Count > 0)
            {
                _diagnostics.TraceThrottled("threat:air", "Air threats detected: " + threats.AirThreats.Count.ToString() + ".");
            }

            // The origin NPC is handled here because the slot loop starts at 1.
            TickOriginPostSwitchRecovery(context, threats);
            TickOriginForcedRegroup(context);

            for (int slot = 1; slot <= 8; slot++)
            {
                CompanionActorSnapshot actor = context.GetActor(slot);
                // Empty slots and the active player are skipped; the player is matched both by
                // flag and by ped handle.
                if (actor == null || actor.PedHandle == 0 || actor.IsActivePlayer || actor.PedHandle == context.PlayerPedHandle)
                {
                    continue;
                }

                NormalizeActorVehicleSnapshot(actor);

                // Seat mode is resolved once per actor and reused by recovery, regroup and every
                // role branch below.
                VehicleSeatMode mode = VehicleSeatModeResolver.Resolve(actor, _vehicleWeapons);
                bool bodyguardEnabled = _state.IsBodyguardEnabled(slot);
                // The relationship is reapplied every tick from the stored flag, so it always
                // matches the current bodyguard state.
                ApplySlotRelationship(slot, context, bodyguardEnabled ? CompanionRoleState.BodyguardFriend : CompanionRoleState.Neutral);

                // Recovery gate runs before Forced Regroup so a recovering actor
                // can pick up an engagement in the same tick.
                if (TickPostSwitchRecovery(actor, context, threats, bodyguardEnabled, mode, "tick"))
                {
                    continue;
                }

                int forcedRegroupTarget;
                // A pending regroup command outranks combat. For helicopter or VTOL pilots, the
                // heli coordinator first gets a chance to recall or land the aircraft. Only if it
                // does not take the tick is the command re-read and the normal regroup runner
                // used.
                if (_state.TryGetForcedRegroupTargetForActor(slot, out forcedRegroupTarget))
                {
                    if (mode.IsPilotSeat
                        && (mode.PlatformKind == VehicleCombatPlatformKind.Helicopter
                            || mode.PlatformKind == VehicleCombatPlatformKind.VtolCandidate))
                    {
                        if (_heliPilot.TickRecallOrSetdown(
                            actor,
                            context,
                            forcedRegroupTarget,
                            threats,
                            _state,
                            _diagnostics))
                        {
                            continue;
                        }

                        // Heli recall may have cleared the command above.
                        if (_state.TryGetForcedRegroupTargetForActor(slot, out forcedRegroupTarget)
                            && _forcedRegroup.Tick(actor, context, forcedRegroupTarget, _state, _diagnostics))
                        {
                            continue;
                        }
                    }
                    else if (_forcedRegroup.Tick(actor, context, forcedRegroupTarget, _state, _diagnostics))
                    {
                        continue;
                    }
                }

                // Reached only when neither recovery nor regroup took the actor: seat lock and
                // driver upkeep happen before any role choice.
                StabilizeVehicleOccupancy(actor, mode, bodyguardEnabled, context);

                // Non-bodyguards only act in self-defense: a self-defense threat gets ammo refresh
                // and assault, and either way nothing else runs for them this tick.
                if (!bodyguardEnabled)
                {
                    ThreatTarget selfThreat = threats.FindBestSelfDefenseThreatFor(slot, actor.PedHandle);
                    if (selfThreat != null)
                    {
                        _infantryAmmo.Tick(actor, selfThreat, _diagnostics);
                        _assault.Tick(actor, selfThreat, _diagnostics);
                    }
                    continue;
                }

                // Pilot seats are dispatched by platform; plane and helicopter each have their own
                // coordinator.
                if (mode.IsPilotSeat && mode.PlatformKind == VehicleCombatPlatformKind.Plane)
                {
                    _planePilot.Tick(actor, threats, _vehicleWeapons, _vehicleWeaponState, _diagnostics);
                    continue;
                }

                if (mode.IsPilotSeat && mode.PlatformKind == VehicleCombatPlatformKind.Helicopter)
                {
                    _heliPilot.Tick(actor, threats, _vehicleWeapons, _vehicleWeaponState, _diagnostics, context);
                    continue;
                }

                // A VTOL candidate flies as a plane when an air threat exists for this slot and as
                // a helicopter otherwise.
                if (mode.IsPilotSeat && mode.PlatformKind == VehicleCombatPlatformKind.VtolCandidate)
                {
                    if (threats != null && threats.FindBestAirThreatFor(actor.Slot) != null)
                    {
                        _planePilot.Tick(actor, threats, _vehicleWeapons, _vehicleWeaponState, _diagnostics);
                    }
                    else
                    {
                        _heliPilot.Tick(actor, threats, _vehicleWeapons, _vehicleWeaponState, _diagnostics, context);
                    }
                    continue;
                }

                // Both station kinds go to the station combat coordinator, which receives the
                // resolved seat mode.
                if (mode.Mode == CompanionVehicleSeatMode.MountedWeaponStation || mode.Mode == CompanionVehicleSeatMode.StorageDriveByStation)
                {
                    _stationCombat.Tick(actor, threats, mode, _vehicleWeapons, _vehicleWeaponState, _diagnostics);
                    continue;
                }

                // For the remaining actors, a ground threat for this slot means ammo refresh then
                // assault. Any other threat state means support. No threat means idle driver
                // upkeep, with a standby trace when MaintainIdleDriver returns false.
                ThreatTarget threat = threats.FindBestGroundThreatFor(slot);
                if (threat != null)
                {
                    _infantryAmmo.Tick(actor, threat, _diagnostics);
                    _assault.Tick(actor, threat, _diagnostics);
                }
                else if (threats.HasAnyThreat)
                {
                    _support.Tick(actor, threats, _diagnostics);
                }
                else
                {
                    if (_driver.MaintainIdleDriver(actor, _diagnostics))
                    {
                        continue;
                    }
                    _diagnostics.TraceThrottled("companion:hold:" + actor.Slot.ToString(), "Companion slot=" + actor.Slot.ToString() + " is standing by; no automatic regroup task.");
                }
            }
        }

        /// <summary>
        /// Runs after the player switches identity. Relationship groups are reset and then rebuilt
        /// from the bodyguard flags, and synthetic drivers are cleaned up. A 3500 ms recovery
        /// window opens for the non-player actors, and one Tick runs at once so they get tasks
        /// without waiting for the host's next tick.
        /// </summary>
        public void OnIdentitySwitched(CompanionOperationContext context)
        {
            CompanionOperationsLog.Write(_logPath, "OnIdentitySwitched activeSlot=" + (context == null ? -1 : context.ActiveSlot).ToString() + ". Post-switch combat recovery armed.");
            _relationships.ResetRelationshipGroups();
            _syntheticDrivers.Cleanup(context, _state, _diagnostics);
            ApplyAllSlotRelationships(context);

            // Start a short recovery window for non-active actors and run one
            // immediate tick so they can be handed back to support/assault.
            MarkPostSwitchRecovery(context, PostSwitchRecoveryMilliseconds, "identity-switch");
            Tick(context);
        }

        /// <summary>
        /// Only makes sure _state has an entry for the slot; the model name is just logged, with
        /// null written as empty.
        /// </summary>
        public void OnProfileLoaded(int slot, string modelName)
        {
            _state.EnsureSlot(slot);
            CompanionOperationsLog.Write(_logPath, "OnProfileLoaded slot=" + slot.ToString() + ", model=" + (modelName ?? string.Empty) + ".");
        }

        /// <summary>
        /// Clears the slot's runtime ped in _state and deletes any synthetic driver anchors tied to
        /// that ped handle.
        /// </summary>
        public void OnPedDeleted(int slot, int pedHandle)
        {
            _state.ClearRuntimePed(slot, pedHandle);
            _syntheticDrivers.DeleteAnchorsForPed(pedHandle, _diagnostics);
            CompanionOperationsLog.Write(_logPath, "OnPedDeleted slot=" + slot.ToString() + ", pedHandle=" + pedHandle.ToString() + ".");
        }

        /// <summary>
        /// Deletes every synthetic driver tracked by _syntheticDrivers before the final log line.
        /// </summary>
        public void Dispose()
        {
            _syntheticDrivers.DeleteAll(_diagnostics);
            CompanionOperationsLog.Write(_logPath, "CompanionOperationsRuntime disposed.");
        }

        /// <summary>
        /// Opens one recovery window for everyone; the global deadline alone makes IsRecoveryActive
        /// true for every slot. Per-slot deadlines are also written for the origin NPC when it is
        /// not the player, and for each live non-player slot. Those slots also get the combat
        /// recovery applied immediately. Negative durations clamp to 0. Example: switch at T with
        /// 3500 ms keeps every slot active until T plus 3.5 seconds.
        /// </summary>
        private void MarkPostSwitchRecovery(CompanionOperationContext context, int milliseconds, string reason)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(Math.Max(0, milliseconds));
            _globalPostSwitchRecoveryUntilUtc = until;
            if (context != null)
            {
                // The inactive origin NPC gets the same window; Tick's slot loop
                // starts at 1.
                if (!context.ActiveIsOrigin && context.OriginPedHandle != 0)
                {
                    _postSwitchRecoveryUntilBySlot[0] = until;
                }
                for (int slot = 1; slot <= 8; slot++)
                {
                    CompanionActorSnapshot actor = context.GetActor(slot);
                    if (actor != null && actor.PedHandle != 0 && actor.PedHandle != context.PlayerPedHandle)
                    {
                        _postSwitchRecoveryUntilBySlot[slot] = until;
                        CompanionNativeBridge.ApplyPostSwitchCombatRecovery(actor.PedHandle);
                    }
                }
            }
            CompanionOperationsLog.Write(_logPath, "Post-switch recovery marked for " + milliseconds.ToString() + "ms. reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// Opens a window for a single slot without touching the global deadline; slots outside 0
        /// to 8 are ignored and negative durations clamp to 0.
        /// </summary>
        private void MarkSlotRecovery(int slot, int milliseconds, string reason)
        {
            if (slot < 0 || slot > 8)
            {
                return;
            }

            _postSwitchRecoveryUntilBySlot[slot] = DateTime.UtcNow.AddMilliseconds(Math.Max(0, milliseconds));
            CompanionOperationsLog.Write(_logPath, "Slot recovery marked. slot=" + slot.ToString() + ", ms=" + milliseconds.ToString() + ", reason=" + (reason ?? string.Empty) + ".");
        }

        /// <summary>
        /// A slot is in recovery while either the global deadline or its own deadline has not
        /// passed, comparing inclusively. An expired per-slot entry is removed on the first check
        /// after it lapses, so the dictionary does not accumulate stale slots.
        /// </summary>
        private bool IsRecoveryActive(int slot)
        {
            DateTime now = DateTime.UtcNow;
            if (now <= _globalPostSwitchRecoveryUntilUtc)
            {
                return true;
            }

            DateTime until;
            if (_postSwitchRecoveryUntilBySlot.TryGetValue(slot, out until))
            {
                if (now <= until)
                {
                    return true;
                }
                _postSwitchRecoveryUntilBySlot.Remove(slot);
            }
            return false;
        }

        /// <summary>
        /// Builds a temporary origin snapshot from live queries, with seat -2 when on foot. It goes
        /// through recovery with bodyguard treated as on, so the origin engages ground threats or
        /// supports instead of only defending itself. The return value is not used; the origin's
        /// regroup step runs next either way.
        /// </summary>
        private void TickOriginPostSwitchRecovery(CompanionOperationContext context, ThreatScanResult threats)
        {
            if (context == null || context.ActiveIsOrigin || context.OriginPedHandle == 0)
            {
                return;
            }

            // Origin NPC is not a profile slot, but participates in the same
            // post-switch window.
            if (!IsRecoveryActive(0))
            {
                return;
            }

            int originVehicle = CompanionNativeBridge.GetVehiclePedIsIn(context.OriginPedHandle);
            CompanionActorSnapshot origin = new CompanionActorSnapshot
            {
                Slot = 0,
                PedHandle = context.OriginPedHandle,
                VehicleHandle = originVehicle,
                SeatIndex = originVehicle == 0 ? -2 : CompanionVehicleSeatUtility.FindSeatOfPed(originVehicle, context.OriginPedHandle),
                Kind = CompanionActorKind.OriginNpc,
                IsActivePlayer = false,
                DisplayName = "origin"
            };

            TickPostSwitchRecovery(origin, context, threats, true, VehicleSeatModeResolver.Resolve(origin, _vehicleWeapons), "origin");
        }

        /// <summary>
        /// Returns true when it has issued the actor's task for this tick, telling Tick to skip
        /// regroup and role handling; false lets normal handling continue. In a vehicle it only
        /// reasserts the seat lock and returns false so vehicle roles still run. On foot, the order
        /// is: a live threat (ground for bodyguards, self-defense otherwise) gets ammo refresh and
        /// assault. A bodyguard with any threat gets support. A fleeing ped is stopped.
        /// </summary>
        private bool TickPostSwitchRecovery(CompanionActorSnapshot actor, CompanionOperationContext context, ThreatScanResult threats, bool bodyguardEnabled, VehicleSeatMode mode, string source)
        {
            if (actor == null)
            {
                throw new ArgumentNullException("actor");
            }

            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (threats == null)
            {
                throw new ArgumentNullException("threats");
            }

            if (mode == null)
            {
                throw new ArgumentNullException("mode");
            }

            if (string.IsNullOrEmpty(source))
            {
                throw new ArgumentException("'source' cannot be null or empty.", "source");
            }
            if (actor == null || actor.PedHandle == 0 || context == null) return false;
            // The active player is never put through recovery, whether matched by handle or by
            // flag.
            if (actor.PedHandle == context.PlayerPedHandle || actor.IsActivePlayer) return false;
            if (!IsRecoveryActive(actor.Slot)) return false;

            // Do not clear all tasks here; only reapply the combat recovery.
            CompanionNativeBridge.ApplyPostSwitchCombatRecovery(actor.PedHandle);

            if (actor.VehicleHandle != 0 || CompanionNativeBridge.IsPedInAnyVehicle(actor.PedHandle))
            {
                NormalizeActorVehicleSnapshot(actor);
                _seatLock.Apply(actor, mode ?? VehicleSeatModeResolver.Resolve(actor, _vehicleWeapons));
                _diagnostics.TraceThrottled("recovery:seat:" + actor.Slot.ToString(), "post-switch recovery kept " + FormatSlot(actor.Slot) + " in seat.");
                return false;
            }

            ThreatTarget recoveryThreat = bodyguardEnabled
                ? threats.FindBestGroundThreatFor(actor.Slot)
                : threats.FindBestSelfDefenseThreatFor(actor.Slot, actor.PedHandle);

            // The threat must still exist as an entity; a stale handle falls through to the
            // support and flee checks.
            if (recoveryThreat != null && recoveryThreat.PedHandle != 0 && CompanionNativeBridge.DoesEntityExist(recoveryThreat.PedHandle))
            {
                // A fleeing ped has its tasks cleared before recovery and the new attack are
                // applied.
                if (CompanionNativeBridge.IsPedFleeing(actor.PedHandle))
                {
                    CompanionNativeBridge.ClearPedTasks(actor.PedHandle);
                }

                CompanionNativeBridge.ApplyPostSwitchCombatRecovery(actor.PedHandle);

                // Infantry Ammo Stream refreshes weapon/mags, then Assault
                // reissues the attack.
                _infantryAmmo.Tick(actor, recoveryThreat, _diagnostics);
                _assault.Tick(actor, recoveryThreat, _diagnostics);
                _diagnostics.TraceThrottled("recovery:combat:" + actor.Slot.ToString(), "post-switch recovery reissued combat for " + FormatSlot(actor.Slot) + ".");
                return true;
            }

            if (bodyguardEnabled && threats != null && threats.HasAnyThreat)
            {
                if (CompanionNativeBridge.IsPedFleeing(actor.PedHandle))
                {
                    CompanionNativeBridge.ClearPedTasks(actor.PedHandle);
                }

                CompanionNativeBridge.ApplyPostSwitchCombatRecovery(actor.PedHandle);
                _support.Tick(actor, threats, _diagnostics);
                _diagnostics.TraceThrottled("recovery:support:" + actor.Slot.ToString(), "post-switch recovery moved " + FormatSlot(actor.Slot) + " to support.");
                return true;
            }

            // No threat: only stop a flee state; no automatic regroup.
            if (CompanionNativeBridge.IsPedFleeing(actor.PedHandle))
            {
                CompanionNativeBridge.ClearPedTasks(actor.PedHandle);
                CompanionNativeBridge.ApplyPostSwitchCombatRecovery(actor.PedHandle);
                _diagnostics.TraceThrottled("recovery:stabilize:" + actor.Slot.ToString(), "post-switch recovery stopped flee state for " + FormatSlot(actor.Slot) + " without auto-regroup.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Carries out a stored regroup command for the origin NPC while the player is someone
        /// else. Context is not null-checked because Tick returns on null before calling this. The
        /// heli setdown is passed null threats here, unlike in the slot loop.
        /// </summary>
        private void TickOriginForcedRegroup(CompanionOperationContext context)
        {
            if (context.ActiveIsOrigin || context.OriginPedHandle == 0)
            {
                return;
            }

            int forcedRegroupTarget;
            if (!_state.TryGetForcedRegroupTargetForActor(0, out forcedRegroupTarget))
            {
                return;
            }

            // Use the same forced regroup runner as normal companions.
            int originVehicle = CompanionNativeBridge.GetVehiclePedIsIn(context.OriginPedHandle);
            CompanionActorSnapshot origin = new CompanionActorSnapshot
            {
                Slot = 0,
                PedHandle = context.OriginPedHandle,
                VehicleHandle = originVehicle,
                SeatIndex = originVehicle == 0 ? -2 : CompanionVehicleSeatUtility.FindSeatOfPed(originVehicle, context.OriginPedHandle),
                Kind = CompanionActorKind.OriginNpc,
                IsActivePlayer = false,
                DisplayName = "origin"
            };

            // A heli pilot is set down first, as in Tick.
            VehicleSeatMode originMode = VehicleSeatModeResolver.Resolve(origin, _vehicleWeapons);
            if (originMode.IsPilotSeat
                && (originMode.PlatformKind == VehicleCombatPlatformKind.Helicopter || originMode.PlatformKind == VehicleCombatPlatformKind.VtolCandidate)
                && _heliPilot.TickRecallOrSetdown(origin, context, forcedRegroupTarget, null, _state, _diagnostics))
            {
                return;
            }

            _forcedRegroup.Tick(origin, context, forcedRegroupTarget, _state, _diagnostics);
        }

        /// <summary>
        /// The target is wherever the player is. It is 0 for no context or when the origin is
        /// active. Otherwise it is ActiveProfileSlot when that is 1 to 8, else ActiveSlot when that
        /// is 0 to 8, else 0. Example: ActiveProfileSlot 0 with ActiveSlot 5 gives 5.
        /// </summary>
        private static int ResolveForcedRegroupTargetSlot(CompanionOperationContext context)
        {
            if (context == null)
            {
                return 0;
            }

            if (context.ActiveIsOrigin)
            {
                return 0;
            }

            if (context.ActiveProfileSlot >= 1
                && context.ActiveProfileSlot <= 8)
            {
                return context.ActiveProfileSlot;
            }

            if (context.ActiveSlot >= 0
                && context.ActiveSlot <= 8)
            {
                return context.ActiveSlot;
            }

            return 0;
        }

        private static string FormatSlot(int slot)
        {
            return slot == 0
                ? "origin"
                : "slot " + slot.ToString();
        }

        /// <summary>
        /// Fills in the vehicle from a live query only when the snapshot has none; an existing
        /// vehicle handle is kept and just the seat is re-queried. On foot the seat becomes -2, the
        /// same on-foot value the seat checks elsewhere test for.
        /// </summary>
        private static void NormalizeActorVehicleSnapshot(CompanionActorSnapshot actor)
        {
            if (actor == null || actor.PedHandle == 0)
            {
                return;
            }

            int vehicle = actor.VehicleHandle != 0
                ? actor.VehicleHandle
                : CompanionNativeBridge.GetVehiclePedIsIn(actor.PedHandle);
            actor.VehicleHandle = vehicle;
            actor.SeatIndex = vehicle == 0
                ? -2
                : CompanionVehicleSeatUtility.FindSeatOfPed(vehicle, actor.PedHandle);
        }

        /// <summary>
        /// Acts only on actors in a vehicle. The seat lock is always applied. A bodyguard whose
        /// vehicle is not the player's gets a synthetic driver ensured. Idle driver upkeep follows,
        /// except for mounted weapon stations; storage drive-by stations still get it.
        /// </summary>
        private void StabilizeVehicleOccupancy(CompanionActorSnapshot actor, VehicleSeatMode mode, bool bodyguardEnabled, CompanionOperationContext context)
        {
            if (actor == null || actor.PedHandle == 0 || actor.VehicleHandle == 0)
            {
                return;
            }

            VehicleSeatMode stabilizedMode = mode ?? VehicleSeatModeResolver.Resolve(actor, _vehicleWeapons);
            _seatLock.Apply(actor, stabilizedMode);

            if (bodyguardEnabled)
            {
                int playerVehicle = context == null ? 0 : CompanionNativeBridge.GetVehiclePedIsIn(context.PlayerPedHandle);
                if (playerVehicle != actor.VehicleHandle)
                {
                    _syntheticDrivers.EnsureDriverForPassengerVehicle(actor, stabilizedMode, _diagnostics);
                }
            }

            // Do not move stationary weapon passengers back into driver tuning.
            if (stabilizedMode != null
                && stabilizedMode.Mode == CompanionVehicleSeatMode.MountedWeaponStation)
            {
                return;
            }

            _driver.MaintainIdleDriver(actor, _diagnostics);
        }

        /// <summary>
        /// Reapplies relationships for slots 1 to 8 from the stored bodyguard flags, as needed
        /// after the groups are reset.
        /// </summary>
        private void ApplyAllSlotRelationships(CompanionOperationContext context)
        {
            if (context == null)
            {
                return;
            }

            for (int slot = 1; slot <= 8; slot++)
            {
                ApplySlotRelationship(slot, context, _state.IsBodyguardEnabled(slot) ? CompanionRoleState.BodyguardFriend : CompanionRoleState.Neutral);
            }
        }

        /// <summary>
        /// Empty slots and the active player are skipped, so the player's own ped never receives a
        /// companion relationship.
        /// </summary>
        private void ApplySlotRelationship(int slot, CompanionOperationContext context, CompanionRoleState role)
        {
            CompanionActorSnapshot actor = context == null ? null : context.GetActor(slot);
            if (actor == null || actor.PedHandle == 0)
            {
                return;
            }

            if (actor.IsActivePlayer || actor.PedHandle == context.PlayerPedHandle)
            {
                return;
            }

            if (role == CompanionRoleState.BodyguardFriend)
            {
                _relationships.ApplyFriend(actor.PedHandle);
            }
            else
            {
                _relationships.ApplyNeutral(actor.PedHandle);
            }
        }
    }
}
