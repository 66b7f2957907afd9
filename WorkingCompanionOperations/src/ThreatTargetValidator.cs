using System;
using GTA.Math;

namespace WorkingCompanionOperations
{
    public static class ThreatTargetValidator
    {
        /// <summary>
        /// Reads only; marking is left to the caller. Vehicle and aircraft threats carry their
        /// occupant in PedHandle, which must be alive as well.
        /// </summary>
        public static bool IsTargetStillValid(ThreatTarget target)
        {
            if (target == null || target.KilledInAction || target.EntityHandle == 0)
            {
                return false;
            }

            if (!CompanionNativeBridge.DoesEntityExist(target.EntityHandle) || CompanionNativeBridge.IsEntityDead(target.EntityHandle))
            {
                return false;
            }

            if (target.PedHandle != 0 && target.PedHandle != target.EntityHandle)
            {
                return CompanionNativeBridge.DoesEntityExist(target.PedHandle) && !CompanionNativeBridge.IsEntityDead(target.PedHandle);
            }

            return true;
        }

        public static void MarkKilledInAction(ThreatTarget target)
        {
            if (target == null)
            {
                return;
            }

            target.KilledInAction = true;
            target.KilledInActionUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// A zero position stands for "unknown" (GetEntityPosition's failure value) and is never in
        /// range.
        /// </summary>
        public static bool IsTargetInFireDistance(int vehicleHandle, Vector3 targetPosition, float minDistance, float maxDistance)
        {
            Vector3 vehiclePosition = CompanionNativeBridge.GetEntityPosition(vehicleHandle);
            if (targetPosition == Vector3.Zero || vehiclePosition == Vector3.Zero)
            {
                return false;
            }

            float distance = (vehiclePosition - targetPosition).Length();
            return distance >= minDistance && distance <= maxDistance;
        }
    }
}
