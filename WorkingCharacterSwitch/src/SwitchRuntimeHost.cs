/*
 * Implements ISwitchRuntimeHost by forwarding work to other parts of the mod: logging and
 * notifications to the kernel, identity lookups to the data store, and post-switch work to weapon
 * storage and the companion runtime. After a completed switch it first applies any pending weapon
 * loadout. It then passes a companion snapshot built from the data store to the companion runtime.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using CharacterSwitchCore;
using CharacterProfile;
using GTA;
using GTA.Math;
using GTA.Native;
using PrivaZa;
using WorkingCompanionOperations;

namespace WorkingCharacterSwitch
{
    public sealed class SwitchRuntimeHost : ISwitchRuntimeHost
    {
        private readonly ModKernel _kernel;
        private readonly GameDataStore _data;
        private readonly ICompanionOperationsRuntime _companion;
        private readonly WeaponStorageRuntime _weaponStorage;

        public SwitchRuntimeHost(ModKernel kernel, GameDataStore data, ICompanionOperationsRuntime companion, WeaponStorageRuntime weaponStorage)
        {
            _kernel = kernel;
            _data = data;
            _companion = companion;
            _weaponStorage = weaponStorage;
        }

        public string PreferredStrategy
        {
            // Falls back to "StartPlayerSwitchTargetRegionGate" when there is no kernel or when
            // its Switch section equals the default value.
            get { return _kernel != null && !_kernel.Switch.Equals(default(SwitchConfig)) ? _kernel.Switch.PreferredStrategy : "StartPlayerSwitchTargetRegionGate"; }
        }

        public void Trace(string message)
        {
            _kernel?.Debug.Trace(message);
        }

        public void Info(string message)
        {
            _kernel?.Debug.Info(message);
        }

        public void Warn(string message)
        {
            _kernel?.Debug.Warn(message);
        }

        public void Error(string message)
        {
            _kernel?.Debug.Error(message);
        }

        public void NotifyRaw(string message)
        {
            _kernel?.NotifyRaw(message);
        }

        public void RegisterOriginFromCurrentPlayer(Ped currentPlayer)
        {
            _data?.RegisterOriginFromCurrentPlayer(currentPlayer);
        }

        public Ped ResolveTargetPed(int pendingSlot, Ped currentPlayer)
        {
            // Without a data store no target can be resolved, and the switch receives null.
            if (_data == null)
            {
                return null;
            }

            // The identity is prepared for explicit use before it is made ready. Origin readiness
            // takes the current player; readiness for a profile slot is given no ped.
            _data.PrepareIdentityForExplicitUse(pendingSlot, currentPlayer, "switch request cleanup");
            return pendingSlot == IdentitySlots.Origin
                ? _data.EnsureOriginReady(currentPlayer, false)
                : _data.EnsureProfileReady(pendingSlot, null, false);
        }

        public void MarkPlayerAppliedAs(int slot, Ped livePlayer)
        {
            _data?.MarkPlayerAppliedAs(slot, livePlayer);
        }

        public void OnIdentitySwitched(SwitchCompletedContext context)
        {
            if (context == null)
            {
                return;
            }

            // Only a profile identity whose loadout is flagged as pending is handled here. The ped
            // comes from the switch handle, or from the game's current player character if that
            // handle is not valid.
            if (!context.ActiveIsOrigin && IdentitySlots.IsProfile(context.ActiveProfileSlot) && _data != null && _data.HasProfileWeaponLoadoutPendingApply(context.ActiveProfileSlot))
            {
                Ped loadoutTarget = NativeBridge.ResolvePed(context.PlayerPedHandle);
                if (!NativeBridge.IsValid(loadoutTarget))
                {
                    loadoutTarget = Game.Player != null ? Game.Player.Character : null;
                }

                // The pending flag is cleared only when the apply reports success, so a failed
                // apply leaves it set.
                if (_weaponStorage != null && _weaponStorage.EnsureAppliedForActiveSlot(context.ActiveProfileSlot, loadoutTarget, "SwitchSpawnComplete"))
                {
                    _data.ClearProfileWeaponLoadoutPendingApply(context.ActiveProfileSlot);
                }
            }

            if (_companion == null)
            {
                return;
            }

            Ped livePlayer = NativeBridge.ResolvePed(context.PlayerPedHandle);
            if (!NativeBridge.IsValid(livePlayer))
            {
                livePlayer = Game.Player != null ? Game.Player.Character : null;
            }

            // A null reason is reported as "SwitchComplete".
            CompanionOperationContext companionContext = CompanionRuntimeSnapshotBuilder.Build(_data, livePlayer, context.ActiveIsOrigin, context.ActiveProfileSlot, context.Reason ?? "SwitchComplete");
            _companion.OnIdentitySwitched(companionContext);
        }
    }

}
