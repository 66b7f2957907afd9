namespace WorkingCompanionOperations
{
    /// <summary>
    /// One companion as seen this call. A class, so the runtime's seat and vehicle updates reach
    /// later steps that read the same snapshot from the context. SeatIndex -2 means on foot.
    /// </summary>
    public sealed class CompanionActorSnapshot
    {
        public int Slot { get; set; }
        public int PedHandle { get; set; }
        public int VehicleHandle { get; set; }
        public int SeatIndex { get; set; }
        public CompanionActorKind Kind { get; set; }
        public bool IsActivePlayer { get; set; }
        public string DisplayName { get; set; }
    }
}
