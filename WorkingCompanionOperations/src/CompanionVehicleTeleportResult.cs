namespace WorkingCompanionOperations
{
    /// <summary>
    /// Result of ForceTeleportIntoVehicle. The default Outcome is None and Success is false.
    /// </summary>
    public sealed class CompanionVehicleTeleportResult
    {
        public int ActorSlot { get; set; }
        public int SeatIndex { get; set; }
        public CompanionVehicleTeleportOutcome Outcome { get; set; }
        public bool Success { get; set; }
        public bool ShouldFallbackToDistance { get; set; }
        public string Message { get; set; }
    }
}
