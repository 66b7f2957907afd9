using System;
using System.Collections.Generic;

namespace WorkingCompanionOperations
{
    /// <summary>
    /// A companion at the wheel of a ground vehicle with nothing to fight holds the vehicle ready:
    /// engine on and driver tuning reapplied every 5000 ms per slot. It gets no driving task, so
    /// it never drives off on its own; aircraft, boats and submarines are left to their pilots.
    /// </summary>
    public sealed class NpcDriverCoordinator
    {
        private const int MaintainMilliseconds = 5000;

        private readonly Dictionary<int, DateTime> _nextMaintainAtUtc = new Dictionary<int, DateTime>();

        /// <summary>
        /// Returns true while the actor holds the wheel of a ground vehicle.
        /// </summary>
        public bool MaintainIdleDriver(CompanionActorSnapshot actor, CompanionDiagnostics diagnostics)
        {
            if (actor == null || actor.PedHandle == 0 || actor.VehicleHandle == 0 || actor.SeatIndex != -1)
            {
                return false;
            }

            if (CompanionNativeBridge.InferVehiclePlatformKind(actor.VehicleHandle) != VehicleCombatPlatformKind.GroundVehicle)
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            DateTime next;
            if (_nextMaintainAtUtc.TryGetValue(actor.Slot, out next) && now < next)
            {
                return true;
            }

            _nextMaintainAtUtc[actor.Slot] = now.AddMilliseconds(MaintainMilliseconds);
            CompanionNativeBridge.SetVehicleEngineOn(actor.VehicleHandle, true);
            CompanionNativeBridge.SetDriverAbility(actor.PedHandle, 1.0f);
            CompanionNativeBridge.SetDriverAggressiveness(actor.PedHandle, 0.5f);
            diagnostics.TraceThrottled("driver:idle:" + actor.Slot.ToString(), "Companion slot=" + actor.Slot.ToString() + " holds the wheel, engine on.");
            return true;
        }
    }
}
