using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// Runs for a bodyguard with no valid ground threat while other threats remain: it fires at
    /// the best air threat, and with only a wanted level it keeps the companion combat ready. No
    /// movement task is issued, so there is no automatic regroup.
    /// </summary>
    public sealed class SupportCoordinator
    {
        private const int ReadinessMilliseconds = 2000;

        private readonly AssaultCoordinator _antiAir = new AssaultCoordinator();
        private readonly Dictionary<int, DateTime> _nextReadinessAtUtc = new Dictionary<int, DateTime>();

        public void Tick(CompanionActorSnapshot actor, ThreatScanResult threats, CompanionDiagnostics diagnostics)
        {
            if (actor == null || actor.PedHandle == 0 || threats == null)
            {
                return;
            }

            ThreatTarget air = threats.FindBestAirThreatFor(actor.Slot);
            if (air != null && air.PedHandle != 0)
            {
                _antiAir.Tick(actor, air, diagnostics);
                diagnostics.TraceThrottled("support:" + actor.Slot.ToString(), "Support slot=" + actor.Slot.ToString() + " firing at air threat.");
                return;
            }

            DateTime now = DateTime.UtcNow;
            DateTime next;
            if (_nextReadinessAtUtc.TryGetValue(actor.Slot, out next) && now < next)
            {
                return;
            }

            _nextReadinessAtUtc[actor.Slot] = now.AddMilliseconds(ReadinessMilliseconds);
            CompanionNativeBridge.ApplyPostSwitchCombatRecovery(actor.PedHandle);
            diagnostics.TraceThrottled("support:" + actor.Slot.ToString(), "Support slot=" + actor.Slot.ToString() + " holding combat ready.");
        }
    }
}
