using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Per-slot companion settings and orders for slots 0 to 8; other slots are ignored. A forced
    /// regroup order stays active until it is marked complete or replaced.
    /// </summary>
    public sealed class CompanionRuntimeState
    {
        private sealed class SlotState
        {
            public bool BodyguardEnabled;
            public int? ForcedRegroupTarget;
            public bool ForcedRegroupComplete;
        }

        private readonly Dictionary<int, SlotState> _slots = new Dictionary<int, SlotState>();

        /// <summary>
        /// Returns the new value, so the first toggle of a slot turns bodyguard mode on.
        /// </summary>
        public bool ToggleBodyguard(int slot)
        {
            SlotState state = Get(slot, true);
            if (state == null)
            {
                return false;
            }

            state.BodyguardEnabled = !state.BodyguardEnabled;
            return state.BodyguardEnabled;
        }

        public bool IsBodyguardEnabled(int slot)
        {
            SlotState state = Get(slot, false);
            return state != null && state.BodyguardEnabled;
        }

        /// <summary>
        /// Stores or replaces the order for the actor and clears its complete flag.
        /// </summary>
        public void SetForcedRegroupCommand(int actorSlot, int targetSlot)
        {
            SlotState state = Get(actorSlot, true);
            if (state == null)
            {
                return;
            }

            state.ForcedRegroupTarget = targetSlot;
            state.ForcedRegroupComplete = false;
        }

        /// <summary>
        /// True only while an order exists that is not complete; otherwise target is 0.
        /// </summary>
        public bool TryGetForcedRegroupTargetForActor(int actorSlot, out int targetSlot)
        {
            SlotState state = Get(actorSlot, false);
            if (state == null || !state.ForcedRegroupTarget.HasValue || state.ForcedRegroupComplete)
            {
                targetSlot = 0;
                return false;
            }

            targetSlot = state.ForcedRegroupTarget.Value;
            return true;
        }

        public bool IsForcedRegroupComplete(int actorSlot)
        {
            SlotState state = Get(actorSlot, false);
            return state != null && state.ForcedRegroupTarget.HasValue && state.ForcedRegroupComplete;
        }

        public void MarkForcedRegroupComplete(int actorSlot)
        {
            SlotState state = Get(actorSlot, false);
            if (state != null && state.ForcedRegroupTarget.HasValue)
            {
                state.ForcedRegroupComplete = true;
            }
        }

        public void EnsureSlot(int slot)
        {
            Get(slot, true);
        }

        /// <summary>
        /// A deleted ped drops its own order and every order that targets it, so no companion
        /// waits for a ped that is gone. The bodyguard setting is kept.
        /// </summary>
        public void ClearRuntimePed(int slot, int pedHandle)
        {
            if (slot < 0 || slot > 8)
            {
                return;
            }

            foreach (KeyValuePair<int, SlotState> pair in _slots)
            {
                if (pair.Key == slot || pair.Value.ForcedRegroupTarget == slot)
                {
                    pair.Value.ForcedRegroupTarget = null;
                    pair.Value.ForcedRegroupComplete = false;
                }
            }
        }

        private SlotState Get(int slot, bool create)
        {
            if (slot < 0 || slot > 8)
            {
                return null;
            }

            SlotState state;
            if (!_slots.TryGetValue(slot, out state) && create)
            {
                state = new SlotState();
                _slots[slot] = state;
            }
            return state;
        }
    }
}
