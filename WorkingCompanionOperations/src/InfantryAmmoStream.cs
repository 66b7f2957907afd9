using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// On-foot counterpart of MountedWeaponAmmoStream: before Assault tasks the companion, its
    /// selected firearm is topped up once it runs low, checked at most every 2000 ms per slot.
    /// Example: 40 rounds left is under the 60-round floor, so the weapon is refilled to 250.
    /// </summary>
    public sealed class InfantryAmmoStream
    {
        private const int CheckMilliseconds = 2000;
        // IS_PED_ARMED type flags: 4 = any firearm, so melee weapons are never refilled.
        private const int FirearmFlags = 4;
        private const int AmmoFloor = 60;
        private const int AmmoRefill = 250;

        private readonly Dictionary<int, DateTime> _nextCheckAtUtc = new Dictionary<int, DateTime>();

        public void Tick(CompanionActorSnapshot actor, ThreatTarget target, CompanionDiagnostics diagnostics)
        {
            if (actor == null || actor.PedHandle == 0 || target == null)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            DateTime next;
            if (_nextCheckAtUtc.TryGetValue(actor.Slot, out next) && now < next)
            {
                return;
            }

            _nextCheckAtUtc[actor.Slot] = now.AddMilliseconds(CheckMilliseconds);
            if (!CompanionNativeBridge.IsPedArmed(actor.PedHandle, FirearmFlags))
            {
                return;
            }

            int ammo = CompanionNativeBridge.GetCurrentWeaponAmmo(actor.PedHandle);
            if (ammo >= 0 && ammo < AmmoFloor)
            {
                CompanionNativeBridge.SetCurrentWeaponAmmo(actor.PedHandle, AmmoRefill);
                diagnostics.TraceThrottled("infantry-ammo:" + actor.Slot.ToString(), "Companion slot=" + actor.Slot.ToString() + " weapon refilled from " + ammo.ToString() + ".");
            }
        }
    }
}
