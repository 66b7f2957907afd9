namespace WorkingCompanionOperations
{
    /// <summary>
    /// Keeps a seated companion in its seat through the hard seat lock: no drag-out, stays when
    /// jacked, keeps its task and never shuffles to the driver seat.
    /// </summary>
    public sealed class CompanionSeatLockService
    {
        public void Apply(CompanionActorSnapshot actor, VehicleSeatMode mode)
        {
            // Seat -2 means the ped is not in a seat of the recorded vehicle, so nothing is locked.
            if (actor == null || actor.PedHandle == 0 || actor.VehicleHandle == 0 || actor.SeatIndex == -2)
            {
                return;
            }

            CompanionNativeBridge.ApplyHardSeatLock(actor.PedHandle);
        }
    }
}
