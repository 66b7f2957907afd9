namespace WorkingCompanionOperations
{
    /// <summary>
    /// Per-call snapshot of the active identity and the eight profile slots, built by the host.
    /// Slot 0 is the origin character; the arrays are indexed by slot - 1.
    /// </summary>
    public sealed class CompanionOperationContext
    {
        public int ActiveSlot { get; set; }
        public bool ActiveIsOrigin { get; set; }
        public int ActiveProfileSlot { get; set; }
        public int PlayerPedHandle { get; set; }
        public int OriginPedHandle { get; set; }
        public CompanionActorKind ActorKind { get; set; }
        public int SubjectPedHandle { get; set; }
        public string Reason { get; set; }
        public int WantedLevel { get; set; }
        public int TargetPedHandle { get; set; }
        public int[] ProfilePedHandles { get; set; }
        public int[] ProfileVehicleHandles { get; set; }
        public int[] ProfileSeatIndexes { get; set; }
        public CompanionActorSnapshot[] Actors { get; set; }

        /// <summary>
        /// Returns the stored snapshot itself for slots 1 to 8, so changes made to it are seen by
        /// later readers. Slot 0 has no snapshot and returns null, as does any other slot.
        /// </summary>
        public CompanionActorSnapshot GetActor(int slot)
        {
            if (slot < 1 || slot > 8 || Actors == null || Actors.Length < slot)
            {
                return null;
            }

            return Actors[slot - 1];
        }

        /// <summary>
        /// Slot 0 is the player's ped while the origin is active, else the origin NPC. A profile
        /// slot that is the active identity gives the player's ped; otherwise its profile ped,
        /// then its snapshot's ped. Returns 0 for unknown slots.
        /// </summary>
        public int GetIdentityPedHandle(int slot)
        {
            if (slot == 0)
            {
                return ActiveIsOrigin ? PlayerPedHandle : OriginPedHandle;
            }

            if (slot < 1 || slot > 8)
            {
                return 0;
            }

            if (!ActiveIsOrigin && slot == ActiveProfileSlot)
            {
                return PlayerPedHandle;
            }

            if (ProfilePedHandles != null && ProfilePedHandles.Length >= slot && ProfilePedHandles[slot - 1] != 0)
            {
                return ProfilePedHandles[slot - 1];
            }

            CompanionActorSnapshot actor = GetActor(slot);
            return actor == null ? 0 : actor.PedHandle;
        }
    }
}
