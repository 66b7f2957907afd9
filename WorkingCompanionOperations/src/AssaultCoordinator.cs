using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Sends a companion at its threat. The attack is reissued at once for a new target, and
    /// otherwise only when the ped has dropped out of combat with it, at most every 1500 ms, since
    /// every reissue restarts the combat task.
    /// </summary>
    public sealed class AssaultCoordinator
    {
        private const int ReissueMilliseconds = 1500;
        private const int FullAutoFiringPattern = unchecked((int)0xC6EE6B4C);

        private readonly Dictionary<int, int> _targetBySlot = new Dictionary<int, int>();
        private readonly Dictionary<int, DateTime> _nextIssueAtUtc = new Dictionary<int, DateTime>();

        public void Tick(CompanionActorSnapshot actor, ThreatTarget target, CompanionDiagnostics diagnostics)
        {
            if (actor == null || actor.PedHandle == 0 || target == null || target.PedHandle == 0)
            {
                return;
            }

            if (!ThreatTargetValidator.IsTargetStillValid(target))
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            int lastTarget;
            DateTime next;
            bool targetChanged = !_targetBySlot.TryGetValue(actor.Slot, out lastTarget) || lastTarget != target.PedHandle;
            if (!targetChanged
                && (CompanionNativeBridge.IsPedInCombatWithTarget(actor.PedHandle, target.PedHandle)
                    || (_nextIssueAtUtc.TryGetValue(actor.Slot, out next) && now < next)))
            {
                return;
            }

            _targetBySlot[actor.Slot] = target.PedHandle;
            _nextIssueAtUtc[actor.Slot] = now.AddMilliseconds(ReissueMilliseconds);

            CompanionNativeBridge.SetPedShootRate(actor.PedHandle, 1000);
            CompanionNativeBridge.SetPedFiringPattern(actor.PedHandle, FullAutoFiringPattern);
            // A seated companion shoots from its seat, so the attack does not fight the seat lock.
            if (actor.VehicleHandle != 0 && actor.SeatIndex != -2)
            {
                CompanionNativeBridge.TaskVehicleShootAtPed(actor.PedHandle, target.PedHandle);
            }
            else
            {
                CompanionNativeBridge.TaskCombatPed(actor.PedHandle, target.PedHandle);
            }

            diagnostics.TraceThrottled("assault:" + actor.Slot.ToString(), "Assault slot=" + actor.Slot.ToString() + ", target=" + target.PedHandle.ToString() + ".");
        }
    }
}
