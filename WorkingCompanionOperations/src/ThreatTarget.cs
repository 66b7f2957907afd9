/*
 * Mutable data holder for one threat returned by the scan lookups: which entity, ped and vehicle
 * it is, whom it attacks, its score, which slot claimed it, and its seen and killed times.
 */
using System;

namespace WorkingCompanionOperations
{
    public sealed class ThreatTarget
    {
        public int EntityHandle { get; set; }
        public int PedHandle { get; set; }
        public int VehicleHandle { get; set; }
        public ThreatTargetKind Kind { get; set; }
        public int VictimHandle { get; set; }
        public int VictimSlot { get; set; }
        public bool DirectAssault { get; set; }
        public float Score { get; set; }
        public int ClaimedBySlot { get; set; }
        public bool KilledInAction { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public DateTime KilledInActionUtc { get; set; }
    }
}
