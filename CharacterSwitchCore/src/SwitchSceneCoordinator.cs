/*
 * Runs one character switch at a time as a state machine that Tick advances. A request checks both
 * peds, snapshots source and target, freezes them with collision off, and starts the native player
 * switch. Tick then waits for native progress, then for a target-region gate, applies the target
 * as the player ped, releases the descent and finalizes once the native switch ends. Abort stops
 * the switch, restores the snapshot peds and returns to Idle. Profile-slot and external-ped
 * identities share the pending and active fields, which FinalizeSwitch commits and reports to the
 * host. Callers must keep calling Tick with the current player for a started switch to progress.
 */
using System;
using GTA;
using GTA.Math;

namespace CharacterSwitchCore
{
    public sealed class SwitchSceneCoordinator : IDisposable
    {
        /// <summary>
        /// Phases of one switch; every state other than Idle is left only through SetState calls in
        /// the tick handlers, FinalizeSwitch or Abort.
        /// </summary>
        private enum CoordinatorState
        {
            Idle,
            WaitingForSwitchProgress,
            WaitingForTargetRegionGate,
            ApplyingPlayerPed,
            WaitingForNativeComplete
        }

        /// <summary>
        /// Supplies target peds, records origin and applied bodies, and receives completion reports
        /// and notifications.
        /// </summary>
        private readonly ISwitchRuntimeHost _host;

        private CoordinatorState _state;
        /// <summary>
        /// Committed identity; it starts at Origin and changes only in FinalizeSwitch.
        /// </summary>
        private int _activeSlot;
        /// <summary>
        /// Destination of the in-flight switch; -1 means no switch is pending, and
        /// ResetPendingState restores that value.
        /// </summary>
        private int _pendingSlot;
        /// <summary>
        /// Non-null from BeginPrepareResolvedTarget until ResetPendingState; while it is set,
        /// CanAcceptUserRequests stays false, and release and gate checks read handles and
        /// positions from it.
        /// </summary>
        private SwitchStateSnapshot _snapshot;

        /// <summary>
        /// True once the target has been applied as the player ped but before FinalizeSwitch; the
        /// Live* properties then answer from the pending fields.
        /// </summary>
        private bool _playerPedApplied;
        private bool _hasEnteredNativeSwitchProgress;
        /// <summary>
        /// Chosen from the two ped positions in BeginPrepareResolvedTarget and passed to
        /// StartPlayerSwitch.
        /// </summary>
        private int _activeSwitchType;
        private string _requestSource;
        /// <summary>
        /// Last switch state written to the trace; int.MinValue means nothing has been observed for
        /// this switch yet.
        /// </summary>
        private int _lastObservedSwitchState;
        /// <summary>
        /// Together with _lastObservedSwitchState, this keeps the gate trace to one line per change
        /// instead of one per tick.
        /// </summary>
        private bool _lastCameraGateValue;

        // External target extension state. Standard profile slots use _pendingSlot/_activeSlot.
        // External/random targets use these handles and keep slot namespace separated.
        private string _activeExternalKey;
        private string _pendingExternalKey;
        private string _pendingExternalDisplayName;
        private bool _pendingIsExternalTarget;
        private bool _pendingReturnsToExternalOrigin;
        /// <summary>
        /// Handle of the body to return to from an external session; 0 means none was captured, and
        /// ResetPendingState does not clear it, so it survives between switches.
        /// </summary>
        private int _externalOriginPedHandle;

        /// <summary>
        /// Never null; when no log is passed in, a disabled diagnostics instance is used.
        /// </summary>
        private readonly SwitchCoreDiagnostics _switchLog;

        public SwitchSceneCoordinator(ISwitchRuntimeHost host)
            : this(host, null)
        {
        }

        public SwitchSceneCoordinator(ISwitchRuntimeHost host, SwitchCoreDiagnostics switchLog)
        {
            // The host is required, while the log may be null.
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _switchLog = switchLog ?? SwitchCoreDiagnostics.Disabled();
            _activeSlot = IdentitySlots.Origin;
            _pendingSlot = -1;
            _state = CoordinatorState.Idle;
            _lastObservedSwitchState = int.MinValue;

            CoreInfo("SwitchSceneCoordinator constructed with " + "START_PLAYER_SWITCH " + "target-region gate core and reusable ped-target APIs.");
        }

        /// <summary>
        /// Reports only this coordinator's own state; a native switch started elsewhere does not
        /// make it busy.
        /// </summary>
        public bool IsBusy
        {
            get { return _state != CoordinatorState.Idle; }
        }

        /// <summary>
        /// Stricter than IsBusy: leftover snapshot or applied-ped state, or any native switch in
        /// progress, also blocks new requests.
        /// </summary>
        public bool CanAcceptUserRequests
        {
            get
            {
                return _state == CoordinatorState.Idle &&
                       _snapshot == null &&
                       !_playerPedApplied &&
                       !NativeBridge.IsPlayerSwitchInProgress();
            }
        }

        // Final-state truth used by menu/actions and sync. For internal switches, this is post-commit state.
        // During an in-flight switch, pending identity is the intended destination.
        public bool LiveIdentityIsOrigin
        {
            get
            {
                // While a switch is applied but not yet finalized, or during an external session,
                // the answer comes from the pending fields. An active external target with nothing
                // applied yet gives false. An applied slot-to-origin switch gives true.
                if (_playerPedApplied || !string.IsNullOrEmpty(_activeExternalKey))
                {
                    // Returning from an external target to its origin counts as origin, as it does
                    // after finalize.
                    return _playerPedApplied && _pendingSlot == IdentitySlots.Origin && (!_pendingIsExternalTarget || _pendingReturnsToExternalOrigin);
                }

                return _activeSlot == IdentitySlots.Origin;
            }
        }

        /// <summary>
        /// Origin and -1 both map to 0. During an external session _activeSlot is Origin, so the
        /// result is also 0.
        /// </summary>
        public int LiveIdentityProfileSlot
        {
            get
            {
                if (!_playerPedApplied)
                {
                    return _activeSlot <= 0 ? 0 : _activeSlot;
                }

                return _pendingSlot <= 0 ? 0 : _pendingSlot;
            }
        }

        public bool LiveIdentityIsExternalTarget
        {
            get
            {
                // True during an external session unless the applied switch is the return to its
                // origin, or once an applied switch targets a new external ped.
                return (!string.IsNullOrEmpty(_activeExternalKey) && !(_playerPedApplied && _pendingReturnsToExternalOrigin)) ||
                       (_playerPedApplied && _pendingIsExternalTarget && !_pendingReturnsToExternalOrigin);
            }
        }

        public string LiveExternalTargetKey
        {
            get
            {
                // The pending key is reported only after the body has changed; before that the
                // committed key is reported.
                if (_playerPedApplied && _pendingIsExternalTarget)
                {
                    return _pendingExternalKey;
                }

                return _activeExternalKey;
            }
        }

        /// <summary>
        /// Matches the test RequestToggle uses to turn a repeat request for the active slot into a
        /// return to Origin, with the extra requirement that the active slot is positive.
        /// </summary>
        public bool WouldReturnToOrigin(int slot1To8)
        {
            return string.IsNullOrEmpty(_activeExternalKey) &&
                   _activeSlot > 0 &&
                   _activeSlot == slot1To8;
        }

        public bool WouldReturnToExternalOrigin(SwitchTarget target)
        {
            if (target == null)
            {
                return false;
            }

            // Keys are compared case-insensitively, so "Ped:5" matches "ped:5".
            return !string.IsNullOrEmpty(_activeExternalKey) &&
                   string.Equals(_activeExternalKey, target.Key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Toggles between profile slots and the origin. For example, with slot 3 active, a request
        /// for 3 resolves to Origin and a request for 5 resolves to slot 5. Lock and validity
        /// rejections return false without calling Abort. A failure after that point goes through
        /// Abort, which resets state and notifies the host.
        /// </summary>
        public bool RequestToggle(int slot1To8, Ped currentPlayer, string source)
        {
            if (!NativeBridge.IsAlivePed(currentPlayer))
            {
                CoreWarn("RequestToggle rejected: current player is not alive or valid.");
                return false;
            }

            if (!CanAcceptUserRequests)
            {
                CoreWarn("RequestToggle rejected: switch transaction lock is active. " +
                          "state=" + _state + ", nativeProgress=" + NativeBridge.IsPlayerSwitchInProgress() + ".");
                return false;
            }

            if (!IdentitySlots.IsProfile(slot1To8))
            {
                CoreWarn("RequestToggle rejected: invalid requested slot " + slot1To8 + ".");
                return false;
            }

            // No return to origin is resolved during an external session; the request then targets
            // the slot itself.
            var returnsToOrigin = string.IsNullOrEmpty(_activeExternalKey) && _activeSlot == slot1To8;
            var requested = returnsToOrigin ? IdentitySlots.Origin : slot1To8;

            _requestSource = source ?? "unknown";

            // The origin body is registered with the host only when leaving Origin, so the host
            // can resolve it for a later return.
            if (_activeSlot == IdentitySlots.Origin && string.IsNullOrEmpty(_activeExternalKey))
            {
                _host.RegisterOriginFromCurrentPlayer(currentPlayer);
                CoreInfo("RequestToggle resolved origin -> slot " + requested + ".");
            }
            else if (requested == IdentitySlots.Origin)
            {
                CoreInfo("RequestToggle resolved slot " + _activeSlot + " -> origin.");
            }
            else
            {
                CoreInfo("RequestToggle resolved slot " + _activeSlot + " -> slot " + requested + ".");
            }

            // The host maps the resolved slot, including Origin, to a concrete ped.
            var target = _host.ResolveTargetPed(requested, currentPlayer);
            if (!NativeBridge.IsAlivePed(target))
            {
                Abort("Target is not alive or ready.");
                return false;
            }

            // Clearing the external fields makes FinalizeSwitch take the slot branch.
            _pendingSlot = requested;
            _pendingIsExternalTarget = false;
            _pendingReturnsToExternalOrigin = false;
            _pendingExternalKey = null;
            _pendingExternalDisplayName = null;

            // Key and name feed the snapshot and the log; for example slot 4 gives "slot:4" and
            // "slot 4", while Origin gives "origin" and "original".
            var key = IdentitySlots.IsProfile(requested) ? "slot:" + requested : "origin";
            var name = IdentitySlots.IsProfile(requested) ? "slot " + requested : "original";
            BeginPrepareResolvedTarget(currentPlayer, target, source ?? "unknown", key, name);
            // Abort sets _pendingSlot to -1 and the state to Idle, so a failed start returns
            // false.
            return _state != CoordinatorState.Idle || _pendingSlot != -1;
        }

        /// <summary>
        /// Start a guarded native switch to an existing ped target supplied by an external/random target provider.
        ///
        /// This API preserves the normal fail-closed gate and intentionally does NOT expose CHANGE_PLAYER_PED as a public fallback.
        /// Random/external targets are owned by the provider and are not written into Character Switch / Switch Body profiles.
        /// </summary>
        public bool RequestSwitchToPed(Ped target, Ped currentPlayer, string source)
        {
            // With no key, the target is keyed as "ped:" plus its handle.
            return RequestSwitchToPed(target, currentPlayer, source, null, null);
        }

        /// <summary>
        /// Start a guarded native switch to an existing ped target with a stable external key and metadata.
        /// The external key namespace is intentionally separated from character profile slots 0..8.
        /// </summary>
        public bool RequestSwitchToPed(Ped target, Ped currentPlayer, string source, string externalKey, string displayName)
        {
            // Checks run in this order: player, target, then the lock. Rejections only log and
            // return false.
            if (!NativeBridge.IsAlivePed(currentPlayer))
            {
                CoreWarn("RequestSwitchToPed rejected: current player is not alive or valid.");
                return false;
            }

            if (!NativeBridge.IsAlivePed(target))
            {
                CoreWarn("RequestSwitchToPed rejected: target ped is not alive or ready.");
                return false;
            }

            if (!CanAcceptUserRequests)
            {
                CoreWarn("RequestSwitchToPed rejected: switch transaction lock is active. " +
                          "state=" + _state + ", nativeProgress=" + NativeBridge.IsPlayerSwitchInProgress() + ".");
                return false;
            }

            // For example, target handle 1234 with a blank key gives "ped:1234"; a blank display
            // name then falls back to that key.
            var key = string.IsNullOrWhiteSpace(externalKey)
                ? "ped:" + target.Handle
                : externalKey.Trim();
            var name = string.IsNullOrWhiteSpace(displayName) ? key : displayName.Trim();

            // The external origin is captured only once per external session: a new session takes
            // the current player, and within a session it is kept while the stored handle still
            // resolves to a valid ped. Switching from one external target to another does not
            // overwrite the body to return to.
            if (string.IsNullOrEmpty(_activeExternalKey) || _externalOriginPedHandle == 0 || !NativeBridge.IsValid(NativeBridge.ResolvePed(_externalOriginPedHandle)))
            {
                _externalOriginPedHandle = currentPlayer.Handle;
            }

            // External targets keep the slot namespace at Origin, so FinalizeSwitch leaves
            // _activeSlot at Origin and records the key instead.
            _pendingSlot = IdentitySlots.Origin;
            _pendingIsExternalTarget = true;
            _pendingReturnsToExternalOrigin = false;
            _pendingExternalKey = key;
            _pendingExternalDisplayName = name;
            _requestSource = source ?? "external";

            CoreInfo("RequestSwitchToPed resolved current player -> external target " + key + ".");
            BeginPrepareResolvedTarget(currentPlayer, target, _requestSource, key, name);
            // After an Abort, _pendingIsExternalTarget is false and the state is Idle, so the
            // result is false.
            return _state != CoordinatorState.Idle || _pendingIsExternalTarget;
        }

        /// <summary>
        /// Deterministic external target return path. If the target snapshot is currently the active external target,
        /// this method switches back to the external origin saved when the external session was first started.
        /// </summary>
        public bool RequestToggle(SwitchTarget target, Ped currentPlayer, string source)
        {
            if (target == null)
            {
                CoreWarn("RequestToggle(SwitchTarget) rejected: target is null.");
                return false;
            }

            if (!NativeBridge.IsAlivePed(currentPlayer))
            {
                CoreWarn("RequestToggle(SwitchTarget) rejected: current player is not alive or valid.");
                return false;
            }

            if (!CanAcceptUserRequests)
            {
                CoreWarn("RequestToggle(SwitchTarget) rejected: switch transaction lock is active. " +
                          "state=" + _state + ", nativeProgress=" + NativeBridge.IsPlayerSwitchInProgress() + ".");
                return false;
            }

            if (WouldReturnToExternalOrigin(target))
            {
                // The origin is re-resolved from its stored handle and must still be alive;
                // otherwise the request is refused without any state change.
                var origin = NativeBridge.ResolvePed(_externalOriginPedHandle);
                if (!NativeBridge.IsAlivePed(origin))
                {
                    CoreWarn("RequestToggle(SwitchTarget) rejected: external origin ped is no longer alive or valid.");
                    return false;
                }

                // With _pendingReturnsToExternalOrigin set, FinalizeSwitch clears the external key
                // instead of storing it.
                _pendingSlot = IdentitySlots.Origin;
                _pendingIsExternalTarget = true;
                _pendingReturnsToExternalOrigin = true;
                _pendingExternalKey = target.Key;
                _pendingExternalDisplayName = target.DisplayName;
                _requestSource = source ?? "external";

                CoreInfo("RequestToggle(SwitchTarget) resolved external target " + target.Key + " -> external origin.");
                BeginPrepareResolvedTarget(currentPlayer, origin, _requestSource, "origin", "original");
                return _state != CoordinatorState.Idle || _pendingReturnsToExternalOrigin;
            }

            return RequestSwitchToPed(target.Ped, currentPlayer, source, target.Key, target.DisplayName);
        }

        /// <summary>
        /// Each call runs at most one state handler; Idle does nothing, and a null player throws
        /// even when Idle.
        /// </summary>
        public void Tick(Ped currentPlayer)
        {
            if (currentPlayer == null)
            {
                throw new ArgumentNullException(nameof(currentPlayer));
            }

            switch (_state)
            {
                case CoordinatorState.WaitingForSwitchProgress:
                    TickWaitingForSwitchProgress();
                    break;
                case CoordinatorState.WaitingForTargetRegionGate:
                    TickWaitingForTargetRegionGate();
                    break;
                case CoordinatorState.ApplyingPlayerPed:
                    TickApplyingPlayerPed();
                    break;
                case CoordinatorState.WaitingForNativeComplete:
                    TickWaitingForNativeComplete();
                    break;
            }
        }

        /// <summary>
        /// Normalizes source and target labels, resets per-switch flags, snapshots both peds,
        /// protects them, picks the switch type, then starts the native switch. When no key is
        /// given, the fallback key is "slot:N" for a profile destination, "external" for a new
        /// external target and "origin" otherwise.
        /// </summary>
        private void BeginPrepareResolvedTarget(Ped currentPlayer, Ped target, string source, string targetKey, string targetDisplayName)
        {
            if (currentPlayer == null)
            {
                throw new ArgumentNullException(nameof(currentPlayer));
            }

            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            if (string.IsNullOrWhiteSpace(source))
            {
                source = "unknown";
            }
            else
            {
                source = source.Trim();
            }

            var resolvedTargetKey = string.IsNullOrWhiteSpace(targetKey)
                ? (IdentitySlots.IsProfile(_pendingSlot) ? "slot:" + _pendingSlot
                    : _pendingIsExternalTarget && !_pendingReturnsToExternalOrigin ? "external" : "origin")
                : targetKey.Trim();

            var resolvedTargetName = string.IsNullOrWhiteSpace(targetDisplayName)
                ? (IdentitySlots.IsProfile(_pendingSlot) ? "slot " + _pendingSlot
                    : _pendingIsExternalTarget && !_pendingReturnsToExternalOrigin ? resolvedTargetKey : "original")
                : targetDisplayName.Trim();

            // Flags from any earlier switch are cleared before this one can reach the gate or
            // Abort.
            _playerPedApplied = false;
            _hasEnteredNativeSwitchProgress = false;
            _lastObservedSwitchState = int.MinValue;
            _lastCameraGateValue = false;
            _requestSource = source ?? "unknown";

            // The target is checked again before any snapshot exists, so an Abort here only
            // releases the current player.
            if (!NativeBridge.IsAlivePed(target))
            {
                Abort("Target is not alive or ready.");
                return;
            }

            // The source key describes the committed identity, for example "slot:2", "origin" or
            // the active external key.
            var sourceKey = string.IsNullOrEmpty(_activeExternalKey)
                ? (IdentitySlots.IsProfile(_activeSlot) ? "slot:" + _activeSlot : "origin")
                : _activeExternalKey;
            _snapshot = SwitchStateSnapshot.Build(currentPlayer, target, _activeSlot, _pendingSlot, sourceKey, resolvedTargetKey);

            // Both peds stay frozen with collision off until ReleaseProtectedEntities, or, for the
            // target, until it is applied.
            ProtectForSwitch(currentPlayer, true);
            ProtectForSwitch(target, true);

            _activeSwitchType = NativeBridge.GetIdealPlayerSwitchType(currentPlayer.Position, target.Position);
            CoreInfo("BeginPrepare " +
                     "active=" + _activeSlot +
                     " pending=" + _pendingSlot +
                     " sourceHandle=" + _snapshot.SourcePedHandle +
                     " targetHandle=" + _snapshot.TargetPedHandle +
                     " switchType=" + _activeSwitchType +
                     " sourceKey=" + _snapshot.SourceKey +
                     " targetKey=" + _snapshot.TargetKey +
                     " targetName=" + resolvedTargetName);

            BeginNativeSwitch(currentPlayer, target);
        }

        /// <summary>
        /// Starts only the native switch flow; a failure at any step aborts instead of changing the
        /// ped directly.
        /// </summary>
        private void BeginNativeSwitch(Ped currentPlayer, Ped target)
        {
            if (!NativeBridge.IsAlivePed(currentPlayer) || !NativeBridge.IsAlivePed(target))
            {
                Abort("Cannot begin native switch because source or target is not alive or valid.");
                return;
            }

            // The host's strategy is only logged; this flow runs whatever the value.
            if (!string.Equals(_host.PreferredStrategy, "StartPlayerSwitchTargetRegionGate", StringComparison.OrdinalIgnoreCase))
            {
                CoreWarn("PreferredStrategy=" + _host.PreferredStrategy +
                         " ignored by this core; forcing " +
                         "START_PLAYER_SWITCH " +
                         "target-region gate flow.");
            }

            if (!NativeBridge.IsSafeToStartPlayerSwitch())
            {
                Abort("Native reported not safe to start player switch. Direct CHANGE_PLAYER_PED fallback is disabled; retry later.");
                return;
            }

            // The descent pause set here is what TickApplyingPlayerPed releases with
            // AllowPlayerSwitchDescent after the ped change.
            NativeBridge.DisableSwitchOutroFx();
            NativeBridge.EnableSwitchPauseBeforeDescent();

            if (!NativeBridge.StartPlayerSwitch(currentPlayer, target, 0, _activeSwitchType))
            {
                Abort("START_PLAYER_SWITCH failed. Direct CHANGE_PLAYER_PED fallback is disabled to avoid preview snap.");
                return;
            }

            CoreInfo("START_PLAYER_SWITCH called with source and target. " +
                     "Waiting for target-region/camera gate before CHANGE_PLAYER_PED.");
            // The progress flag is cleared so that only progress seen after this start can move
            // the switch to the gate state.
            _hasEnteredNativeSwitchProgress = false;
            SetState(CoordinatorState.WaitingForSwitchProgress);
        }

        /// <summary>
        /// Any tick without native progress leaves the state unchanged; the first tick with
        /// progress records the switch state and moves on to the gate.
        /// </summary>
        private void TickWaitingForSwitchProgress()
        {
            var nativeInProgress = NativeBridge.IsPlayerSwitchInProgress();
            var switchState = NativeBridge.GetPlayerSwitchState();
            if (nativeInProgress)
            {
                _hasEnteredNativeSwitchProgress = true;
                _lastObservedSwitchState = switchState;
                CoreTrace("Native player switch entered progress. switchState=" + switchState +
                          "; waiting for target-region gate before CHANGE_PLAYER_PED.");
                SetState(CoordinatorState.WaitingForTargetRegionGate);
                return;
            }
        }

        /// <summary>
        /// All native values are read up front so both the trace and the gate decision use the same
        /// sample. A native switch that has already ended goes to early recovery or Abort before
        /// the gate is tested.
        /// </summary>
        private void TickWaitingForTargetRegionGate()
        {
            var nativeInProgress = NativeBridge.IsPlayerSwitchInProgress();
            var switchState = NativeBridge.GetPlayerSwitchState();
            var readyForDescent = NativeBridge.IsSwitchReadyForDescent();
            var skippingDescent = NativeBridge.IsSwitchSkippingDescent();
            float cameraSourceDistance;
            float cameraTargetDistance;
            var cameraNearTargetRegion = IsSwitchCameraNearTargetRegion(out cameraSourceDistance, out cameraTargetDistance);
            var stateGateReached = IsTargetRegionSwitchState(switchState);

            if (!_hasEnteredNativeSwitchProgress)
            {
                Abort("Native switch ended before target-region gate. Direct CHANGE_PLAYER_PED fallback is disabled.");
                return;
            }

            // The native switch finished while this code was still waiting, so the ped change has
            // not happened yet.
            if (!nativeInProgress)
            {
                if (TryFinalizeEarlyNativeSwitchEnd(switchState, cameraSourceDistance, cameraTargetDistance))
                {
                    return;
                }

                Abort("Native switch ended before target-region gate and early-complete recovery was not safe.");
                return;
            }

            // Logs only when the switch state or the camera result changes.
            if (switchState != _lastObservedSwitchState || cameraNearTargetRegion != _lastCameraGateValue)
            {
                CoreTrace("Waiting for target-region gate. " +
                          "switchState=" + switchState +
                          ", stateGate=" + stateGateReached +
                          ", cameraNearTargetRegion=" + cameraNearTargetRegion +
                          ", cameraSourceDistance=" + cameraSourceDistance.ToString("0.00") +
                          ", cameraTargetDistance=" + cameraTargetDistance.ToString("0.00") +
                          ", readyForDescent=" + readyForDescent +
                          ", skippingDescent=" + skippingDescent + ".");
                _lastObservedSwitchState = switchState;
                _lastCameraGateValue = cameraNearTargetRegion;
            }

            // Either test opens the gate. For example, a camera 150 units from the target and 400
            // from the source passes even when the state check fails.
            if (stateGateReached || cameraNearTargetRegion)
            {
                CoreInfo("Target-region gate reached. " +
                         "switchState=" + switchState +
                         ", stateGate=" + stateGateReached +
                         ", cameraNearTargetRegion=" + cameraNearTargetRegion +
                         ", cameraSourceDistance=" + cameraSourceDistance.ToString("0.00") +
                         ", cameraTargetDistance=" + cameraTargetDistance.ToString("0.00") +
                         "; applying CHANGE_PLAYER_PED while native switch is still in progress.");
                SetState(CoordinatorState.ApplyingPlayerPed);
                return;
            }

            // Do not use a time-only fallback here.
        }

        /// <summary>
        /// Only this single switch-state value opens the gate; every other value leaves the
        /// decision to the camera test.
        /// </summary>
        private static bool IsTargetRegionSwitchState(int switchState)
        {
            return switchState == 10;
        }

        /// <summary>
        /// Accepts an ended switch if the native reported state 12, the source started within 35
        /// units of the target, or the camera is within 220 units and closer to the target than to
        /// the source. For example, peds 30 units apart pass regardless of the camera. On success
        /// it applies the ped and finalizes directly, without a descent step.
        /// </summary>
        private bool TryFinalizeEarlyNativeSwitchEnd(int switchState, float cameraSourceDistance, float cameraTargetDistance)
        {
            var target = ResolveSnapshotTargetPed();
            if (!NativeBridge.IsAlivePed(target) || _snapshot == null)
            {
                CoreWarn("Early native switch end recovery rejected because target is not alive or snapshot is missing.");
                return false;
            }

            // Square root of the squared length gives the straight-line distance between the
            // snapshot positions.
            var sourceTargetDistance = (float)Math.Sqrt((_snapshot.TargetPosition - _snapshot.SourcePosition).LengthSquared());
            var nativeReportedFinish = switchState == 12;
            var sourceNearTarget = sourceTargetDistance <= 35.0f;
            var cameraNearTarget = cameraTargetDistance <= 220.0f && cameraTargetDistance < cameraSourceDistance;

            if (!nativeReportedFinish && !sourceNearTarget && !cameraNearTarget)
            {
                CoreWarn("Early native switch end recovery rejected. " +
                         "switchState=" + switchState +
                         ", sourceTargetDistance=" + sourceTargetDistance.ToString("0.00") +
                         ", cameraSourceDistance=" + cameraSourceDistance.ToString("0.00") +
                         ", cameraTargetDistance=" + cameraTargetDistance.ToString("0.00") + ".");
                return false;
            }

            CoreWarn("Native switch ended before target-region gate; applying guarded early-complete CHANGE_PLAYER_PED recovery. " +
                     "switchState=" + switchState +
                     ", sourceTargetDistance=" + sourceTargetDistance.ToString("0.00") +
                     ", cameraSourceDistance=" + cameraSourceDistance.ToString("0.00") +
                     ", cameraTargetDistance=" + cameraTargetDistance.ToString("0.00") + ".");

            ProtectForSwitch(target, false);
            // A false result returns false, and the caller then aborts.
            if (!NativeBridge.ChangePlayerPed(Game.Player, target, true, true))
            {
                CoreWarn("Early native switch end recovery failed because CHANGE_PLAYER_PED returned false.");
                return false;
            }

            NativeBridge.SetPlayerControl(Game.Player, true);
            // External targets are not reported to the host as applied slots; only slot and origin
            // switches are.
            if (!_pendingIsExternalTarget)
            {
                _host.MarkPlayerAppliedAs(_pendingSlot, target);
            }
            _playerPedApplied = true;
            FinalizeSwitch();
            return true;
        }

        /// <summary>
        /// Both outputs stay at float.MaxValue when there is no snapshot or no camera coordinate.
        /// That also makes the camera test in early recovery fail, because MaxValue exceeds 220.
        /// </summary>
        private bool IsSwitchCameraNearTargetRegion(out float sourceDistance, out float targetDistance)
        {
            sourceDistance = float.MaxValue;
            targetDistance = float.MaxValue;

            if (_snapshot == null)
            {
                return false;
            }

            Vector3 cameraCoord;
            if (!NativeBridge.TryGetSwitchCameraCoord(out cameraCoord))
            {
                return false;
            }

            sourceDistance = (float)Math.Sqrt((cameraCoord - _snapshot.SourcePosition).LengthSquared());
            targetDistance = (float)Math.Sqrt((cameraCoord - _snapshot.TargetPosition).LengthSquared());

            // The camera must be within 180 units of the target and closer to it than to the
            // source; early recovery allows 220.
            var targetGateDistance = 180.0f;
            return targetDistance <= targetGateDistance && targetDistance < sourceDistance;
        }

        /// <summary>
        /// The target is re-resolved from the snapshot handle, and only validity is required here,
        /// not that it is alive. It is unfrozen before the ped change, then the paused descent is
        /// released.
        /// </summary>
        private void TickApplyingPlayerPed()
        {
            var target = ResolveSnapshotTargetPed();
            if (!NativeBridge.IsValid(target))
            {
                Abort("Apply target not ready.");
                return;
            }

            ProtectForSwitch(target, false);

            CoreInfo("Applying player ped at target-region gate. targetHandle=" + target.Handle + ".");
            if (!NativeBridge.ChangePlayerPed(Game.Player, target, true, true))
            {
                Abort("CHANGE_PLAYER_PED failed.");
                return;
            }

            NativeBridge.SetPlayerControl(Game.Player, true);
            // As in early recovery, only non-external switches are reported to the host.
            if (!_pendingIsExternalTarget)
            {
                _host.MarkPlayerAppliedAs(_pendingSlot, target);
            }
            _playerPedApplied = true;

            // Let the native switch continue or finish naturally. Do not abort here.
            NativeBridge.AllowPlayerSwitchDescent();
            CoreInfo("ALLOW_PLAYER_SWITCH_DESCENT called after CHANGE_PLAYER_PED.");

            // From here no Abort is issued; the coordinator waits only for the native switch to
            // end.
            SetState(CoordinatorState.WaitingForNativeComplete);
        }

        /// <summary>
        /// Finalization waits for the native switch to finish.
        /// </summary>
        private void TickWaitingForNativeComplete()
        {
            if (!NativeBridge.IsPlayerSwitchInProgress())
            {
                FinalizeSwitch();
            }
        }

        /// <summary>
        /// Commits the pending identity. For external switches _activeSlot becomes Origin and the
        /// key is stored, or cleared on a return. For slot switches a pending -1 keeps the current
        /// slot. It then releases the protected peds while the snapshot still exists, reports and
        /// notifies, and only afterwards resets.
        /// </summary>
        private void FinalizeSwitch()
        {
            CoreInfo("FinalizeSwitch reached.");

            if (_pendingIsExternalTarget)
            {
                if (_pendingReturnsToExternalOrigin)
                {
                    _activeExternalKey = null;
                    _activeSlot = IdentitySlots.Origin;
                }
                else
                {
                    _activeExternalKey = _pendingExternalKey;
                    _activeSlot = IdentitySlots.Origin;
                }
            }
            else
            {
                _activeExternalKey = null;
                _activeSlot = _pendingSlot == -1 ? _activeSlot : _pendingSlot;
            }

            // The final player is read after the ped change, so the body that now belongs to the
            // player is unfrozen.
            var finalPlayer = Game.Player == null ? null : Game.Player.Character;
            ReleaseProtectedEntities(finalPlayer);

            var finalHandle = NativeBridge.IsValid(finalPlayer) ? finalPlayer.Handle : 0;
            // The context is built only from committed values; the source and target keys come
            // from the snapshot before it is cleared.
            _host.OnIdentitySwitched(new SwitchCompletedContext
            {
                ActiveSlot = _activeSlot,
                ActiveIsOrigin = string.IsNullOrEmpty(_activeExternalKey) && _activeSlot == IdentitySlots.Origin,
                ActiveProfileSlot = string.IsNullOrEmpty(_activeExternalKey) && IdentitySlots.IsProfile(_activeSlot) ? _activeSlot : 0,
                ActiveIsExternalTarget = !string.IsNullOrEmpty(_activeExternalKey),
                ActiveExternalKey = _activeExternalKey,
                PlayerPedHandle = finalHandle,
                SourceKey = _snapshot != null ? _snapshot.SourceKey : null,
                TargetKey = _snapshot != null ? _snapshot.TargetKey : null,
                Reason = _requestSource ?? "SwitchComplete"
            });

            if (!string.IsNullOrEmpty(_activeExternalKey))
            {
                // The display name comes from the pending fields, which is why the notification
                // runs before ResetPendingState.
                _host.NotifyRaw("Switched to " + (string.IsNullOrEmpty(_pendingExternalDisplayName) ? _activeExternalKey : _pendingExternalDisplayName) + ".");
            }
            else if (_activeSlot == IdentitySlots.Origin)
            {
                _host.NotifyRaw("Switched to original.");
            }
            else
            {
                _host.NotifyRaw("Switched to slot " + _activeSlot + ".");
            }

            ResetPendingState();
            SetState(CoordinatorState.Idle);
            NativeBridge.ClearFocus();
        }

        /// <summary>
        /// Stops the native switch, restores control and the snapshot peds, and returns to Idle.
        /// The committed active slot and external key are left unchanged, and the reason is shown
        /// to the host. It can also run before any snapshot exists, in which case only the current
        /// player is released.
        /// </summary>
        private void Abort(string reason)
        {
            CoreError("Switch aborted: " + reason);
            NativeBridge.StopPlayerSwitch();
            NativeBridge.AllowPlayerSwitchOutro();
            NativeBridge.SetPlayerControl(Game.Player, true);

            var currentPlayer = Game.Player == null ? null : Game.Player.Character;
            ReleaseProtectedEntities(currentPlayer);

            ResetPendingState();
            SetState(CoordinatorState.Idle);
            NativeBridge.ClearFocus();
            _host.NotifyRaw(reason);
        }

        /// <summary>
        /// Returns null when there is no snapshot; otherwise the ped is re-resolved from its stored
        /// handle.
        /// </summary>
        private Ped ResolveSnapshotTargetPed()
        {
            if (_snapshot == null)
            {
                return null;
            }

            return NativeBridge.ResolvePed(_snapshot.TargetPedHandle);
        }

        /// <summary>
        /// Protecting freezes the entity with collision off, and unprotecting reverses both;
        /// invalid entities are ignored.
        /// </summary>
        private void ProtectForSwitch(Entity entity, bool protect)
        {
            if (!NativeBridge.IsValid(entity))
            {
                return;
            }

            NativeBridge.SetEntityCollision(entity, !protect);
            NativeBridge.FreezeEntityPosition(entity, protect);
        }

        /// <summary>
        /// The current player is released even if it is neither snapshot ped. Each snapshot ped is
        /// put back into its recorded vehicle seat before being unfrozen.
        /// </summary>
        private void ReleaseProtectedEntities(Ped currentPlayer)
        {
            if (NativeBridge.IsValid(currentPlayer))
            {
                ProtectForSwitch(currentPlayer, false);
            }

            if (_snapshot == null)
            {
                return;
            }

            var sourcePed = NativeBridge.ResolvePed(_snapshot.SourcePedHandle);
            if (NativeBridge.IsValid(sourcePed))
            {
                if (_snapshot.SourceWasInVehicle)
                {
                    NativeBridge.RestorePedIntoVehicle(sourcePed, _snapshot.SourceVehicleHandle, _snapshot.SourceSeatIndex);
                }

                ProtectForSwitch(sourcePed, false);
            }

            var targetPed = NativeBridge.ResolvePed(_snapshot.TargetPedHandle);
            if (NativeBridge.IsValid(targetPed))
            {
                if (_snapshot.TargetWasInVehicle)
                {
                    NativeBridge.RestorePedIntoVehicle(targetPed, _snapshot.TargetVehicleHandle, _snapshot.TargetSeatIndex);
                }

                ProtectForSwitch(targetPed, false);
            }
        }

        /// <summary>
        /// Clears only per-switch data; _activeSlot, _activeExternalKey and
        /// _externalOriginPedHandle persist across switches.
        /// </summary>
        private void ResetPendingState()
        {
            _pendingSlot = -1;
            _playerPedApplied = false;
            _hasEnteredNativeSwitchProgress = false;
            _lastObservedSwitchState = int.MinValue;
            _lastCameraGateValue = false;
            _snapshot = null;
            _requestSource = null;
            _pendingIsExternalTarget = false;
            _pendingReturnsToExternalOrigin = false;
            _pendingExternalKey = null;
            _pendingExternalDisplayName = null;
        }

        private void CoreTrace(string message)
        {
            _switchLog.Trace(message);
        }

        private void CoreInfo(string message)
        {
            _switchLog.Info(message);
        }

        private void CoreWarn(string message)
        {
            _switchLog.Warn(message);
        }

        private void CoreError(string message)
        {
            _switchLog.Error(message);
        }

        /// <summary>
        /// Repeated transitions to the same state are neither logged nor applied again.
        /// </summary>
        private void SetState(CoordinatorState state)
        {
            if (_state == state)
            {
                return;
            }

            _state = state;
            CoreInfo("SwitchSceneCoordinator state -> " + state);
        }

        /// <summary>
        /// Only resets native outro and focus; coordinator state and protected peds are not
        /// touched.
        /// </summary>
        public void Dispose()
        {
            NativeBridge.AllowPlayerSwitchOutro();
            NativeBridge.ClearFocus();
        }
    }
}
