namespace WorkingCompanionOperations
{
    /// <summary>
    /// Seat scans over the driver seat (-1) and the passenger seats (0 to max-1). -2 means "not in
    /// a seat of this vehicle", -9999 means "no free seat".
    /// </summary>
    public static class CompanionVehicleSeatUtility
    {
        public static int FindSeatOfPed(int vehicle, int ped)
        {
            if (vehicle == 0 || ped == 0 || !CompanionNativeBridge.DoesEntityExist(vehicle))
            {
                return -2;
            }

            if (CompanionNativeBridge.GetPedInVehicleSeat(vehicle, -1) == ped)
            {
                return -1;
            }

            int maxPassengers = CompanionNativeBridge.GetVehicleMaxPassengers(vehicle);
            for (int seat = 0; seat < maxPassengers; seat++)
            {
                if (CompanionNativeBridge.GetPedInVehicleSeat(vehicle, seat) == ped)
                {
                    return seat;
                }
            }

            return -2;
        }

        /// <summary>
        /// Only passenger seats are offered; companions do not take the driver seat. A dead
        /// occupant still fills its seat.
        /// </summary>
        public static int FindFirstFreeSeat(int vehicle)
        {
            if (vehicle == 0 || !CompanionNativeBridge.DoesEntityExist(vehicle))
            {
                return -9999;
            }

            int maxPassengers = CompanionNativeBridge.GetVehicleMaxPassengers(vehicle);
            for (int seat = 0; seat < maxPassengers; seat++)
            {
                if (CompanionNativeBridge.GetPedInVehicleSeat(vehicle, seat) == 0)
                {
                    return seat;
                }
            }

            return -9999;
        }
    }
}
