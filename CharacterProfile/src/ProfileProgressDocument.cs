/*
 * Stores a profile's last known runtime state (position, heading, health, armour, vehicle and
 * seat), plus the file name, size and write time of the last save seen and flags from the last
 * sync. CreateDefault returns a fresh instance with no position recorded, health 200, seat index
 * -1, and empty strings rather than nulls.
 */
using System.Runtime.Serialization;

namespace CharacterProfile
{
    [DataContract]
    public sealed class ProfileProgressDocument
    {
        /// <summary>
        /// This flag is needed because LastKnownPosition defaults to the zero vector, so the
        /// position alone cannot tell an unset value from a real origin point.
        /// </summary>
        [DataMember(Order = 1)]
        public bool HasLastKnownPosition { get; set; }

        [DataMember(Order = 2)]
        public ProfileVector3 LastKnownPosition { get; set; }

        [DataMember(Order = 3)]
        public float LastKnownHeading { get; set; }

        [DataMember(Order = 4)]
        public int LastKnownHealth { get; set; }

        [DataMember(Order = 5)]
        public int LastKnownArmour { get; set; }

        [DataMember(Order = 6)]
        public string LastKnownVehicleModel { get; set; }

        [DataMember(Order = 7)]
        public string LastKnownVehicleName { get; set; }

        [DataMember(Order = 8)]
        public int LastKnownSeatIndex { get; set; }

        [DataMember(Order = 9)]
        public string LastSeenSaveFile { get; set; }

        /// <summary>
        /// Kept as a string, not a DateTime, so the default is an empty string and any parsing is
        /// left to whoever reads it.
        /// </summary>
        [DataMember(Order = 10)]
        public string LastSeenSaveWriteTimeUtc { get; set; }

        [DataMember(Order = 11)]
        public long LastSeenSaveSizeBytes { get; set; }

        [DataMember(Order = 12)]
        public string LastSyncReason { get; set; }

        [DataMember(Order = 13)]
        public bool LastAutoSaveOff { get; set; }

        [DataMember(Order = 14)]
        public bool LastAutoSaveInProgress { get; set; }

        public static ProfileProgressDocument CreateDefault()
        {
            return new ProfileProgressDocument
            {
                HasLastKnownPosition = false,
                LastKnownPosition = ProfileVector3.Zero(),
                LastKnownHeading = 0.0f,
                LastKnownHealth = 200,
                LastKnownArmour = 0,
                LastKnownVehicleModel = string.Empty,
                LastKnownVehicleName = string.Empty,
                LastKnownSeatIndex = -1,
                LastSeenSaveFile = string.Empty,
                LastSeenSaveWriteTimeUtc = string.Empty,
                LastSeenSaveSizeBytes = 0L,
                LastSyncReason = string.Empty,
                LastAutoSaveOff = false,
                LastAutoSaveInProgress = false
            };
        }
    }
}
