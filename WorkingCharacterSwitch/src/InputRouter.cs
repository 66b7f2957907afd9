/*
 * Turns keyboard and controller input into pending slot requests that the rest of the mod collects
 * one at a time. Key-down and key-up events set and clear modifier flags. A slot key pressed while
 * a modifier is held stores a request to switch, teleport, toggle a companion, force a regroup or
 * teleport a vehicle. The controller path in Tick cycles a selected slot and commits it as a
 * switch or a teleport. Each request type holds one slot and source, so a newer press replaces an
 * unconsumed one. The TryConsume methods read and clear a request in one call.
 */
using System.Windows.Forms;
using CharacterSwitchCore;
using GTA.Native;

namespace WorkingCharacterSwitch
{
    public sealed class InputRouter
    {
        private readonly ModKernel _kernel;
        private bool _swapModifierDown;
        private bool _teleportModifierDown;
        private bool _companionModifierDown;
        private bool _forcedRegroupModifierDown;
        private bool _vehicleTeleportModifierDown;
        private int _pendingSwitchSlot;
        private int _pendingTeleportSlot;
        private int _pendingCompanionToggleSlot;
        private string _pendingSwitchSource;
        private string _pendingTeleportSource;
        private string _pendingCompanionToggleSource;
        private string _pendingForcedRegroupSource;
        private string _pendingVehicleTeleportSource;
        /// <summary>
        /// Forced regroup and vehicle teleport can target Origin. Their empty marker is therefore
        /// int.MinValue rather than 0, and they are consumed with IsValid instead of IsProfile.
        /// </summary>
        private int _pendingForcedRegroupTargetSlot = int.MinValue;
        private int _pendingVehicleTeleportSlot = int.MinValue;
        /// <summary>
        /// The controller selection persists between ticks and wraps within the profile range.
        /// </summary>
        private int _controllerSelectedSlot = IdentitySlots.FirstProfile;

        public InputRouter(ModKernel kernel)
        {
            _kernel = kernel;
        }

        public void ClearPendingRequests()
        {
            _pendingSwitchSlot = 0;
            _pendingTeleportSlot = 0;
            _pendingCompanionToggleSlot = 0;
            _pendingForcedRegroupTargetSlot = int.MinValue;
            _pendingVehicleTeleportSlot = int.MinValue;
            _pendingSwitchSource = null;
            _pendingTeleportSource = null;
            _pendingCompanionToggleSource = null;
            _pendingForcedRegroupSource = null;
            _pendingVehicleTeleportSource = null;
        }

        public void OnKeyDown(Keys key)
        {
            if (key == _kernel.SwapModifierKey)
            {
                _swapModifierDown = true;
            }

            if (key == _kernel.TeleportModifierKey)
            {
                _teleportModifierDown = true;
            }

            if (key == Keys.Y)
            {
                _companionModifierDown = true;
            }

            if (key == Keys.I)
            {
                _forcedRegroupModifierDown = true;
            }

            if (key == Keys.U)
            {
                _vehicleTeleportModifierDown = true;
            }

            // The 0 key, top row or keypad, targets Origin only for forced regroup and vehicle
            // teleport. The slot-key loop below never produces Origin.
            if (_forcedRegroupModifierDown)
            {
                if (key == Keys.D0 || key == Keys.NumPad0)
                {
                    _pendingForcedRegroupTargetSlot = IdentitySlots.Origin;
                    _pendingForcedRegroupSource = "keyboard";
                }
            }

            if (_vehicleTeleportModifierDown)
            {
                if (key == Keys.D0 || key == Keys.NumPad0)
                {
                    _pendingVehicleTeleportSlot = IdentitySlots.Origin;
                    _pendingVehicleTeleportSource = "keyboard";
                }
            }

            // SlotKeys[i] maps to slot i + 1. When several modifiers are held, the first match
            // wins in this order: vehicle teleport, forced regroup, companion, teleport, swap. If
            // TeleportModifierKey is U, its ParseKey fallback, pressing U raises both flags and
            // slot keys go to vehicle teleport. A key listed twice in SlotKeys sets the later slot
            // because the loop keeps going.
            for (int i = 0; i < _kernel.SlotKeys.Length; i++)
            {
                if (key != _kernel.SlotKeys[i])
                {
                    continue;
                }

                int slot = i + 1;
                if (_vehicleTeleportModifierDown)
                {
                    _pendingVehicleTeleportSlot = slot;
                    _pendingVehicleTeleportSource = "keyboard";
                    continue;
                }
                if (_forcedRegroupModifierDown)
                {
                    _pendingForcedRegroupTargetSlot = slot;
                    _pendingForcedRegroupSource = "keyboard";
                    continue;
                }
                if (_companionModifierDown)
                {
                    _pendingCompanionToggleSlot = slot;
                    _pendingCompanionToggleSource = "keyboard";
                    continue;
                }
                if (_teleportModifierDown)
                {
                    _pendingTeleportSlot = slot;
                    _pendingTeleportSource = "keyboard";
                    continue;
                }

                // A slot key pressed with no modifier held does nothing.
                if (_swapModifierDown)
                {
                    _pendingSwitchSlot = slot;
                    _pendingSwitchSource = "keyboard";
                }
            }
        }

        /// <summary>
        /// Key-up only lowers flags. Pending requests stay until they are consumed or cleared.
        /// </summary>
        public void OnKeyUp(Keys key)
        {
            if (key == _kernel.SwapModifierKey)
            {
                _swapModifierDown = false;
            }

            if (key == _kernel.TeleportModifierKey)
            {
                _teleportModifierDown = false;
            }

            if (key == Keys.Y)
            {
                _companionModifierDown = false;
            }

            if (key == Keys.I)
            {
                _forcedRegroupModifierDown = false;
            }

            if (key == Keys.U)
            {
                _vehicleTeleportModifierDown = false;
            }
        }

        public void Tick()
        {
            // The controller path does nothing unless a controller mode is enabled and one of the
            // two modifier controls is held.
            if (!_kernel.ControllerEnabled)
            {
                return;
            }

            ControllerConfig controller = _kernel.Controller;
            bool modifierPressed = NativeBridge.IsControlPressed(controller.ModifierControl);
            bool teleportModifierPressed = NativeBridge.IsControlPressed(controller.TeleportModifierControl);
            if (!modifierPressed && !teleportModifierPressed)
            {
                return;
            }

            // Only one controller action runs per tick, in this order of priority: previous, next,
            // commit, cancel. For example, with FirstProfile selected, previous wraps to
            // LastProfile.
            if (NativeBridge.IsControlJustPressed(controller.PrevSlotControl))
            {
                _controllerSelectedSlot--;
                if (_controllerSelectedSlot < IdentitySlots.FirstProfile)
                {
                    _controllerSelectedSlot = IdentitySlots.LastProfile;
                }
                return;
            }

            if (NativeBridge.IsControlJustPressed(controller.NextSlotControl))
            {
                _controllerSelectedSlot++;
                if (_controllerSelectedSlot > IdentitySlots.LastProfile)
                {
                    _controllerSelectedSlot = IdentitySlots.FirstProfile;
                }
                return;
            }

            if (NativeBridge.IsControlJustPressed(controller.CommitControl))
            {
                // When both modifiers are held, commit queues a teleport rather than a switch.
                if (teleportModifierPressed)
                {
                    _pendingTeleportSlot = _controllerSelectedSlot;
                    _pendingTeleportSource = "controller";
                }
                else
                {
                    _pendingSwitchSlot = _controllerSelectedSlot;
                    _pendingSwitchSource = "controller";
                }
                return;
            }

            if (NativeBridge.IsControlJustPressed(controller.CancelControl))
            {
                // Cancel drops every pending request, including requests queued from the keyboard.
                ClearPendingRequests();
            }
        }

        /// <summary>
        /// Reads and clears the request in one call, so each request is delivered at most once. An
        /// empty or invalid slot is cleared as well and reports false; slot is 0 when nothing was
        /// pending.
        /// </summary>
        public bool TryConsumeSwitchRequestedSlot(out int slot, out string source)
        {
            slot = _pendingSwitchSlot;
            source = _pendingSwitchSource;
            _pendingSwitchSlot = 0;
            _pendingSwitchSource = null;
            return IdentitySlots.IsProfile(slot);
        }

        public bool TryConsumeTeleportRequestedSlot(out int slot, out string source)
        {
            slot = _pendingTeleportSlot;
            source = _pendingTeleportSource;
            _pendingTeleportSlot = 0;
            _pendingTeleportSource = null;
            return IdentitySlots.IsProfile(slot);
        }

        public bool TryConsumeVehicleTeleportSlot(out int slot, out string source)
        {
            slot = _pendingVehicleTeleportSlot;
            source = _pendingVehicleTeleportSource;
            _pendingVehicleTeleportSlot = int.MinValue;
            _pendingVehicleTeleportSource = null;
            return IdentitySlots.IsValid(slot);
        }

        public bool TryConsumeForcedRegroupTargetSlot(out int slot, out string source)
        {
            slot = _pendingForcedRegroupTargetSlot;
            source = _pendingForcedRegroupSource;
            _pendingForcedRegroupTargetSlot = int.MinValue;
            _pendingForcedRegroupSource = null;
            return IdentitySlots.IsValid(slot);
        }

        public bool TryConsumeCompanionToggleRequestedSlot(out int slot, out string source)
        {
            slot = _pendingCompanionToggleSlot;
            source = _pendingCompanionToggleSource;
            _pendingCompanionToggleSlot = 0;
            _pendingCompanionToggleSource = null;
            return IdentitySlots.IsProfile(slot);
        }
    }

}
