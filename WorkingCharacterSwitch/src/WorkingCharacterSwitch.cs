/*
 * Builds the mod's runtime services once and then drives them from the script host's tick and key
 * events. Each tick, the switch scene runs first against the player ped. Identity sync, vehicle
 * ownership, save progress, weapon caching, the identity monitor and companions then run against a
 * freshly read ped, using the live identity the scene reports. After that, queued user input is
 * consumed in a fixed priority: vehicle teleport, forced regroup, companion toggle, teleport, then
 * switch. Only the first request found is acted on, and its branch ends the tick. Abort snapshots
 * weapons before tearing services down. A static builder turns the store's per-slot peds, vehicles
 * and seats into the context object that every companion call receives.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PrivaZa;
using CharacterSwitchCore;
using GTA;
using GTA.Native;

namespace WorkingCharacterSwitch
{
    /// <summary>
    /// Script entry point; it holds every service it builds for the script's whole life, and all of
    /// them share the same kernel and data store.
    /// </summary>
    public sealed class WorkingCharacterSwitch : Script
    {
        private readonly ModKernel _kernel;
        private readonly GameDataStore _data;
        private readonly SwitchSceneCoordinator _switchScene;
        private readonly SwitchRuntimeHost _switchHost;
        private readonly InputRouter _input;
        private readonly SaveProgressCoordinator _saveProgress;
        private readonly IdentityRuntimeMonitor _identityMonitor;
        private readonly WorldRuntimeServices _world;
        /// <summary>
        /// Held through its interface, so every companion call made from the tick goes through this
        /// contract rather than the concrete runtime.
        /// </summary>
        private readonly WorkingCompanionOperations.ICompanionOperationsRuntime _companion;
        private readonly WeaponStorageRuntime _weaponStorage;

        /// <summary>
        /// Construction order follows the dependencies: the kernel comes first because every
        /// service takes it, and the data store comes next because most services read from it. The
        /// companion runtime is created and given every profile name before the switch host and
        /// identity monitor receive it.
        /// </summary>
        public WorkingCharacterSwitch()
        {
            string scriptsDir = ResolveScriptsDir();
            _kernel = new ModKernel(scriptsDir);
            _data = new GameDataStore(_kernel);
            _companion = new WorkingCompanionOperations.CompanionOperationsRuntime(scriptsDir);
            // Walks every profile slot from FirstProfile to LastProfile inclusive, so the
            // companion runtime knows each slot's display name before any tick runs.
            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
                _companion.OnProfileLoaded(slot, _data.GetProfileDisplayName(slot));
            _world = new WorldRuntimeServices(_kernel, _data);
            _weaponStorage = new WeaponStorageRuntime(_kernel, _data);
            _switchHost = new SwitchRuntimeHost(_kernel, _data, _companion, _weaponStorage);
            // The switch scene wraps the host and writes diagnostics to the core log path, at the
            // level set in the kernel's debug config.
            _switchScene = new SwitchSceneCoordinator(
                _switchHost,
                SwitchCoreDiagnostics.ForFile(
                    _kernel.GetCharacterSwitchCoreLogPath(),
                    true,
                    _kernel.DebugConfig.Level));
            _input = new InputRouter(_kernel);
            _saveProgress = new SaveProgressCoordinator(_kernel, _data, _weaponStorage);
            _identityMonitor = new IdentityRuntimeMonitor(_kernel, _data, _weaponStorage, _companion);

            // An interval of 0 asks the script host to raise Tick with no delay between calls,
            // which the per-tick request handling below relies on.
            Interval = 0;
            Tick += OnTick;
            KeyDown += OnKeyDown;
            KeyUp += OnKeyUp;
            Aborted += OnAborted;

            _kernel.Debug.Info("Boot complete.");
            _kernel.NotifyRaw(_kernel.ModName + " ready | switch " + _kernel.SwapModifierKey + "+1-8 | teleport " + _kernel.TeleportModifierKey + "+1-8 | vehicle U+0-8");
        }

        /// <summary>
        /// Runs once per script tick and returns early at several points, so the steps after a
        /// return are skipped for that tick only.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            // With no valid player ped the whole tick is skipped, including input handling, so
            // requests stay queued until a ped exists.
            Ped player = Game.Player?.Character;
            if (!NativeBridge.IsValid(player))
            {
                _kernel.Debug.Trace("Tick skipped because player ped is invalid.");
                return;
            }

            // The switch scene may swap the player ped during its tick, so every later step uses a
            // freshly read ped rather than the one read above.
            _switchScene.Tick(player);

            Ped livePlayer = Game.Player?.Character;
            if (!NativeBridge.IsValid(livePlayer))
            {
                _kernel.Debug.Trace("Live player ped became invalid after switch tick.");
                return;
            }

            // The store's idea of who is being played is refreshed from the scene's live identity
            // each tick, before ownership, saving and companions use it.
            _data.SyncLivePlayerIdentity(
                livePlayer,
                _switchScene.LiveIdentityIsOrigin,
                _switchScene.LiveIdentityProfileSlot);

            _data.TickVehicleOwnership(
                livePlayer,
                _switchScene.LiveIdentityIsOrigin,
                _switchScene.LiveIdentityProfileSlot,
                "TickVehicleOwnership");

            _saveProgress.Tick(
                livePlayer,
                _switchScene.LiveIdentityIsOrigin,
                _switchScene.LiveIdentityProfileSlot);

            // Weapons of all live profile slots are cached every tick, so the abort snapshot and
            // later switches start from recent loadouts.
            _weaponStorage.CacheAllLiveProfileSlots("TickLiveCache");

            _identityMonitor.Tick(
                livePlayer,
                _switchScene.LiveIdentityIsOrigin,
                _switchScene.LiveIdentityProfileSlot);

            // Computed once per tick and shared by every teleport branch below to resolve
            // requested slots.
            var activeSlot = IdentitySlots.NormalizeActive(
                _switchScene.LiveIdentityIsOrigin,
                _switchScene.LiveIdentityProfileSlot);

            // This per-tick snapshot feeds the companion tick; the request branches below build
            // their own snapshots with a reason naming the request and its source.
            var companionContext = CompanionRuntimeSnapshotBuilder.Build(
                _data,
                livePlayer,
                _switchScene.LiveIdentityIsOrigin,
                _switchScene.LiveIdentityProfileSlot,
                "Tick");

            _companion.Tick(companionContext);

            // While the scene is busy, queued requests are dropped instead of kept, so a key
            // pressed mid-switch does not fire once the switch ends.
            if (!_switchScene.CanAcceptUserRequests)
            {
                _input.ClearPendingRequests();
                return;
            }

            _input.Tick();

            // The same gate is repeated after polling, so anything the input tick queued is
            // dropped, not consumed, whenever the scene reports it cannot accept requests.
            if (!_switchScene.CanAcceptUserRequests)
            {
                _input.ClearPendingRequests();
                return;
            }

            // Vehicle teleport requests are checked first, so one pending alongside any other
            // request wins this tick.
            int vehicleTeleportSlot;
            string vehicleTeleportSource;
            if (_input.TryConsumeVehicleTeleportSlot(out vehicleTeleportSlot, out vehicleTeleportSource))
            {
                var currentVehicle = NativeBridge.GetVehiclePedIsIn(livePlayer);
                // A vehicle handle alone is not enough; the player must be found in one of its
                // seats before the companion vehicle teleport is tried.
                var actuallyInVehicle = IsPedActuallyInVehicle(livePlayer, currentVehicle);

                if (actuallyInVehicle)
                {
                    // Slot 0 is the origin character, readied only while it is not the player (else
                    // a second copy would spawn); slots that are neither 0 nor a profile slot skip
                    // preparation and go straight to the companion call.
                    if (vehicleTeleportSlot == IdentitySlots.Origin && !_switchScene.LiveIdentityIsOrigin)
                        _data.EnsureOriginReady(livePlayer, false);
                    else if (IdentitySlots.IsProfile(vehicleTeleportSlot))
                    {
                        // A profile target is cleaned up for explicit use and then readied, so the
                        // companion call finds a prepared ped for that slot.
                        _data.PrepareIdentityForExplicitUse(vehicleTeleportSlot, livePlayer,
                            "vehicle teleport request cleanup");
                        _data.EnsureProfileReady(vehicleTeleportSlot, null, false);
                    }

                    var vehicleContext = CompanionRuntimeSnapshotBuilder.Build(
                        _data,
                        livePlayer,
                        _switchScene.LiveIdentityIsOrigin,
                        _switchScene.LiveIdentityProfileSlot,
                        "VehicleTeleport." + (vehicleTeleportSource ?? "keyboard"));

                    // Asks the companion runtime to place the target slot's character into the
                    // player's vehicle; the result drives either the fallback or the message
                    // below.
                    var vehicleResult = _companion.ForceTeleportIntoVehicle(
                        vehicleTeleportSlot,
                        vehicleContext);

                    // A null result skips this fallback and falls through to the generic
                    // unavailable message.
                    if (vehicleResult != null
                        && (vehicleResult.ShouldFallbackToDistance
                            || vehicleResult.Outcome == WorkingCompanionOperations.CompanionVehicleTeleportOutcome.ActorMissing))
                    {
                        // The requested slot is resolved against the active slot, so asking for
                        // the character currently being played maps to another target rather than
                        // teleporting the player to itself.
                        // The teleport itself does not notify: the notification throttle would
                        // drop the fallback message below.
                        int fallbackSlot = IdentitySlots.ResolveTeleportTarget(activeSlot, vehicleTeleportSlot);
                        bool fallbackOk = _data.TryTeleportIdentityToActivePlayer(
                            fallbackSlot,
                            livePlayer,
                            _switchScene.LiveIdentityIsOrigin,
                            activeSlot,
                            false);

                        _kernel.Debug.Info("Vehicle teleport fallback result="
                            + vehicleResult.Outcome
                            + ", requested=" + vehicleTeleportSlot
                            + ", resolved=" + fallbackSlot
                            + ", ok=" + fallbackOk + ".");
                        // The message suffix follows the outcome; for example, NoSeat gives "slot
                        // 3 nearby; active vehicle has no free seat." when the fallback succeeds
                        // for slot 3.
                        string fallbackReason =
                            vehicleResult.Outcome == WorkingCompanionOperations.CompanionVehicleTeleportOutcome.NoSeat
                                ? "active vehicle has no free seat."
                                : vehicleResult.Outcome == WorkingCompanionOperations.CompanionVehicleTeleportOutcome.NoPlayerVehicle
                                    ? "vehicle position preserved."
                                    : vehicleResult.Outcome == WorkingCompanionOperations.CompanionVehicleTeleportOutcome.ActorMissing
                                        ? "respawned/nearby fallback."
                                        : "nearby fallback.";
                        _kernel.NotifyRaw(fallbackOk
                            ? "slot " + vehicleTeleportSlot + " nearby; " + fallbackReason
                            : "slot " + vehicleTeleportSlot + " fallback failed: " + (vehicleResult.Message ?? "vehicle teleport unavailable."));
                        return;
                    }

                    // Reached on a non-fallback result; its own message is shown when present,
                    // otherwise for slot 2 the text is "slot 2 vehicle teleport unavailable."
                    _kernel.NotifyRaw(
                        vehicleResult != null && !string.IsNullOrWhiteSpace(vehicleResult.Message)
                            ? vehicleResult.Message
                            : "slot " + vehicleTeleportSlot + " vehicle teleport unavailable.");
                }
                else
                {
                    // On foot, the vehicle path is never tried; the request becomes a plain nearby
                    // teleport of the resolved target.
                    int fallbackSlot = IdentitySlots.ResolveTeleportTarget(activeSlot, vehicleTeleportSlot);
                    _kernel.Debug.Info("Vehicle teleport requested while active player is on-foot. requested slot "
                        + vehicleTeleportSlot
                        + ", resolved target slot "
                        + fallbackSlot
                        + ".");

                    // Not notified here, so the throttle keeps the message below.
                    bool fallbackOk = _data.TryTeleportIdentityToActivePlayer(
                        fallbackSlot,
                        livePlayer,
                        _switchScene.LiveIdentityIsOrigin,
                        activeSlot,
                        false);

                    _kernel.Debug.Info("On-foot vehicle teleport fallback TryTeleportIdentityToActivePlayer(slot="
                        + fallbackSlot
                        + ") => "
                        + fallbackOk);
                    _kernel.NotifyRaw(fallbackOk
                        ? "slot " + vehicleTeleportSlot + " nearby."
                        : "slot " + vehicleTeleportSlot + " unavailable.");
                }

                return;
            }

            int regroupSlot;
            string regroupSource;
            // Forced regroup is second in priority; the slot is passed on as requested, without
            // resolving it against the active slot.
            if (_input.TryConsumeForcedRegroupTargetSlot(out regroupSlot, out regroupSource))
            {
                // Only the origin needs readying here, and only while it is not the player (else a
                // second copy would spawn); profile slots are passed as they are.
                if (regroupSlot == IdentitySlots.Origin && !_switchScene.LiveIdentityIsOrigin)
                    _data.EnsureOriginReady(livePlayer, false);

                var regroupContext = CompanionRuntimeSnapshotBuilder.Build(
                    _data,
                    livePlayer,
                    _switchScene.LiveIdentityIsOrigin,
                    _switchScene.LiveIdentityProfileSlot,
                    "ForcedRegroup." + (regroupSource ?? "keyboard"));

                // Returns whether the regroup target was usable, and only the notification text
                // depends on it.
                bool regrouped = _companion.ForceRegroupToSlot(regroupSlot, regroupContext);
                _kernel.NotifyRaw(regrouped
                    ? "Companions regroup to slot " + regroupSlot + "."
                    : "Companion regroup target unavailable: slot " + regroupSlot + ".");
                return;
            }

            int companionToggleSlot;
            string companionToggleSource;
            // The toggle returns the slot's new bodyguard state, and the message reports that
            // state rather than the request.
            if (_input.TryConsumeCompanionToggleRequestedSlot(out companionToggleSlot, out companionToggleSource))
            {
                var toggleContext = CompanionRuntimeSnapshotBuilder.Build(
                    _data,
                    livePlayer,
                    _switchScene.LiveIdentityIsOrigin,
                    _switchScene.LiveIdentityProfileSlot,
                    "CompanionToggle." + (companionToggleSource ?? "keyboard"));

                bool on = _companion.ToggleBodyguardMode(companionToggleSlot, toggleContext);
                _kernel.NotifyRaw("Companion slot " + companionToggleSlot + (on ? " bodyguard on." : " bodyguard off."));
                return;
            }

            int teleportRequestedSlot;
            string teleportRequestSource;
            // Unlike the fallback paths, this teleport passes true as its last argument and this
            // branch sends no notification of its own.
            if (_input.TryConsumeTeleportRequestedSlot(out teleportRequestedSlot, out teleportRequestSource))
            {
                var teleportTargetSlot = IdentitySlots.ResolveTeleportTarget(activeSlot, teleportRequestedSlot);
                _kernel.Debug.Info("Teleport request received from " + teleportRequestSource
                    + " for requested slot " + teleportRequestedSlot
                    + ", resolved target slot " + teleportTargetSlot + ".");
                var teleportAccepted = _data.TryTeleportIdentityToActivePlayer(
                    teleportTargetSlot,
                    livePlayer,
                    _switchScene.LiveIdentityIsOrigin,
                    activeSlot,
                    true);

                // A pending loadout is applied only after an accepted teleport of a profile slot.
                // The flag is cleared only when applying succeeds, so a failed apply leaves it
                // set.
                if (teleportAccepted
                    && IdentitySlots.IsProfile(teleportTargetSlot)
                    && _data.HasProfileWeaponLoadoutPendingApply(teleportTargetSlot))
                {
                    var teleportPed = _data.GetProfilePed(teleportTargetSlot);
                    if (_weaponStorage.EnsureAppliedForActiveSlot(
                            teleportTargetSlot,
                            teleportPed,
                            "TeleportSpawn"))
                    {
                        _data.ClearProfileWeaponLoadoutPendingApply(teleportTargetSlot);
                    }
                }

                _kernel.Debug.Info("TryTeleportIdentityToActivePlayer(slot=" + teleportTargetSlot + ") => " + teleportAccepted);
                return;
            }

            int requestedSlot;
            string requestSource;
            // Switch requests come last and are the only branch that reaches the method's end
            // without an explicit return.
            if (_input.TryConsumeSwitchRequestedSlot(out requestedSlot, out requestSource))
            {
                // Read before RequestToggle, so the message reflects the state the request was
                // made from and not any change the request causes.
                bool returningToOrigin = _switchScene.WouldReturnToOrigin(requestedSlot);
                _kernel.Debug.Info("Input request received from " + requestSource + " for slot " + requestedSlot + ".");
                bool accepted = _switchScene.RequestToggle(requestedSlot, livePlayer, requestSource);
                _kernel.Debug.Info("RequestToggle(slot=" + requestedSlot + ") => " + accepted);
                if (accepted)
                    _kernel.NotifyRaw(returningToOrigin ? "Switch request accepted: return to origin." : "Switch request accepted: slot " + requestedSlot);
            }
        }

        /// <summary>
        /// Checks the driver seat (-1) first, then passenger seats 0 up to the reported maximum. A
        /// negative maximum is clamped to 0, which skips the passenger loop. Invalid ped or vehicle
        /// gives false.
        /// </summary>
        private static bool IsPedActuallyInVehicle(GTA.Ped ped, GTA.Vehicle vehicle)
        {
            if (!NativeBridge.IsValid(ped) || !NativeBridge.IsValid(vehicle)) return false;
            var driver = NativeBridge.GetPedInVehicleSeat(vehicle, -1);
            if (NativeBridge.IsValid(driver) && driver.Handle == ped.Handle) return true;
            int maxPassengers = Math.Max(0, NativeBridge.GetVehicleMaxPassengers(vehicle));
            for (int seat = 0; seat < maxPassengers; seat++)
            {
                var occupant = NativeBridge.GetPedInVehicleSeat(vehicle, seat);
                if (NativeBridge.IsValid(occupant) && occupant.Handle == ped.Handle) return true;
            }
            return false;
        }

        /// <summary>
        /// Key events only record state in the input router; requests are acted on later, in the
        /// tick.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            _input.OnKeyDown(e.KeyCode);
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            _input.OnKeyUp(e.KeyCode);
        }

        /// <summary>
        /// Weapons are snapshotted before the scene, spawned entities and services are torn down,
        /// while profile peds can still be read. The player ped read here may be null.
        /// </summary>
        private void OnAborted(object sender, EventArgs e)
        {
            _kernel.Debug.Info("Script aborted.");
            _weaponStorage.SnapshotAllLiveProfileSlots("ScriptAborted");
            _switchScene.Dispose();
            _data.CleanupSpawnedEntities(Game.Player?.Character, "Script aborted");
            _world.Dispose();
            _saveProgress.Dispose();
            _companion.Dispose();
        }

        /// <summary>
        /// Prefers a "scripts" folder under the current directory and falls back to the current
        /// directory itself. Any exception while probing gives the relative path ".".
        /// </summary>
        private static string ResolveScriptsDir()
        {
            try
            {
                string cwd = Directory.GetCurrentDirectory();
                string scriptsDir = Path.Combine(cwd, "scripts");
                return Directory.Exists(scriptsDir) ? scriptsDir : cwd;
            }
            catch
            {
                return ".";
            }
        }
    }

    /// <summary>
    /// Configuration document whose constructor sets every default; the base receives its name, the
    /// Replace method and 1.
    /// </summary>
    public sealed class WorkingCharacterSwitchConfigDocument : ConfigDocumentBase
    {
        public bool UseNotifications { get; set; }
        public string SwapModifierKey { get; set; }
        public string TeleportModifierKey { get; set; }
        public string[] SlotKeys { get; set; }
        public ControllerConfig Controller { get; set; }
        public SwitchConfig Switch { get; set; }
        public DebugConfig Debug { get; set; }
        public StartupRuntimeConfig Startup { get; set; }
        public SeatingConfig Seating { get; set; }
        public RuntimeLayoutConfig Layout { get; set; }

        public WorkingCharacterSwitchConfigDocument()
            : base("WorkingCharacterSwitchConfig", ConfigDataMethod.Replace, 1)
        {
            UseNotifications = true;
            SwapModifierKey = "T";
            TeleportModifierKey = "U";
            // Eight entries, matching the 1-8 range that the boot notification advertises for
            // switching and teleporting.
            SlotKeys = new[] { "D1", "D2", "D3", "D4", "D5", "D6", "D7", "D8" };
            Controller = new ControllerConfig(true);
            Switch = new SwitchConfig(true);
            Debug = new DebugConfig(true);
            Startup = new StartupRuntimeConfig(true);
            Seating = new SeatingConfig(true);
            Layout = new RuntimeLayoutConfig(true);
        }
    }

    /// <summary>
    /// Controller bindings held as plain numbers; passing false leaves Mode empty and every control
    /// 0.
    /// </summary>
    public struct ControllerConfig
    {
        public string Mode { get; set; }
        public int ModifierControl { get; set; }
        public int TeleportModifierControl { get; set; }
        public int CommitControl { get; set; }
        public int CancelControl { get; set; }
        public int PrevSlotControl { get; set; }
        public int NextSlotControl { get; set; }

        /// <summary>
        /// Chaining to this() zero-initialises the struct, including auto-property backing fields,
        /// before the properties are assigned.
        /// </summary>
        public ControllerConfig(bool initializeDefaults = true)
            : this()
        {
            Mode = initializeDefaults ? "Auto" : string.Empty;
            ModifierControl = initializeDefaults ? 85 : 0;
            TeleportModifierControl = initializeDefaults ? 86 : 0;
            CommitControl = initializeDefaults ? 201 : 0;
            CancelControl = initializeDefaults ? 202 : 0;
            PrevSlotControl = initializeDefaults ? 189 : 0;
            NextSlotControl = initializeDefaults ? 190 : 0;
        }
    }

    /// <summary>
    /// Builds the per-call context that companion operations receive, reading profile peds and
    /// their vehicles from the data store at call time.
    /// </summary>
    public static class CompanionRuntimeSnapshotBuilder
    {
        /// <summary>
        /// Returns -1 for the driver seat, a passenger seat index from 0 up, or -2 when either
        /// entity is invalid or the ped is in no seat; a ped in passenger seat 1 gives 1.
        /// </summary>
        private static int ResolveSeatIndex(GTA.Ped ped, GTA.Vehicle vehicle)
        {
            if (!NativeBridge.IsValid(ped) || !NativeBridge.IsValid(vehicle))
                return -2;

            var driver = NativeBridge.GetPedInVehicleSeat(vehicle, -1);
            if (NativeBridge.IsValid(driver) && driver.Handle == ped.Handle)
                return -1;

            int maxSeats = Math.Max(0, NativeBridge.GetVehicleMaxPassengers(vehicle));
            for (int seat = 0; seat < maxSeats; seat++)
            {
                var occupant = NativeBridge.GetPedInVehicleSeat(vehicle, seat);
                if (NativeBridge.IsValid(occupant) && occupant.Handle == ped.Handle)
                    return seat;
            }

            return -2;
        }

        /// <summary>
        /// Gives 0 when there is no player or when the native call throws, so a snapshot never
        /// fails on wanted level.
        /// </summary>
        private static int ResolveWantedLevel()
        {
            try
            {
                return Game.Player == null
                    ? 0
                    : Function.Call<int>(Hash.GET_PLAYER_WANTED_LEVEL, Game.Player.Handle);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A null store is tolerated: the origin handle and every profile entry then come out as
        /// handle 0 with seat -2.
        /// </summary>
        public static WorkingCompanionOperations.CompanionOperationContext Build(
            GameDataStore data,
            GTA.Ped livePlayer,
            bool liveIsOrigin,
            int liveProfileSlot,
            string reason)
        {
            // ActorKind follows only the origin flag, and both player and subject handles are the
            // live ped's handle, or 0 when it is invalid. The four arrays have a fixed length of
            // 8.
            var ctx = new WorkingCompanionOperations.CompanionOperationContext
            {
                ActiveSlot = IdentitySlots.NormalizeActive(liveIsOrigin, liveProfileSlot),
                ActiveIsOrigin = liveIsOrigin,
                ActiveProfileSlot = liveProfileSlot,
                PlayerPedHandle = NativeBridge.IsValid(livePlayer) ? livePlayer.Handle : 0,
                OriginPedHandle = NativeBridge.IsValid(data?.GetOriginPed(livePlayer, liveIsOrigin)) ? data.GetOriginPed(livePlayer, liveIsOrigin).Handle : 0,
                ActorKind = liveIsOrigin
                    ? WorkingCompanionOperations.CompanionActorKind.OriginNpc
                    : WorkingCompanionOperations.CompanionActorKind.ProfileNpc,
                SubjectPedHandle = NativeBridge.IsValid(livePlayer) ? livePlayer.Handle : 0,
                Reason = reason ?? string.Empty,
                WantedLevel = ResolveWantedLevel(),
                ProfilePedHandles = new int[8],
                ProfileVehicleHandles = new int[8],
                ProfileSeatIndexes = new int[8],
                Actors = new WorkingCompanionOperations.CompanionActorSnapshot[8]
            };

            for (int slot = IdentitySlots.FirstProfile; slot <= IdentitySlots.LastProfile; slot++)
            {
                // Each profile slot is stored at index slot - 1; for example, profile slot 1 lands
                // at index 0 in all four arrays.
                int idx = slot - 1;
                var ped = data?.GetProfilePed(slot);
                int pedHandle = NativeBridge.IsValid(ped) ? ped.Handle : 0;
                int vehicleHandle = 0;
                // -2 is the same "not seated" value that ResolveSeatIndex returns, so a ped
                // without a vehicle matches a ped found in none of the seats.
                int seatIndex = -2;

                if (NativeBridge.IsValid(ped))
                {
                    var vehicle = NativeBridge.GetVehiclePedIsIn(ped);
                    if (NativeBridge.IsValid(vehicle))
                    {
                        vehicleHandle = vehicle.Handle;
                        seatIndex = ResolveSeatIndex(ped, vehicle);
                    }
                }

                ctx.ProfilePedHandles[idx] = pedHandle;
                ctx.ProfileVehicleHandles[idx] = vehicleHandle;
                ctx.ProfileSeatIndexes[idx] = seatIndex;
                // IsActivePlayer is true only when a profile is live and it is this slot; while
                // the origin is live, every entry has it false.
                ctx.Actors[idx] = new WorkingCompanionOperations.CompanionActorSnapshot
                {
                    Slot = slot,
                    Kind = WorkingCompanionOperations.CompanionActorKind.ProfileNpc,
                    PedHandle = pedHandle,
                    VehicleHandle = vehicleHandle,
                    SeatIndex = seatIndex,
                    IsActivePlayer = !liveIsOrigin && liveProfileSlot == slot
                };
            }

            return ctx;
        }
    }
}
