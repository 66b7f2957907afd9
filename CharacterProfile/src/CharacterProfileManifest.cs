/*
 * Holds the per-slot character profile settings as a data contract, along with the startup
 * positioning enum it uses. CreateDefault looks up a seed by slot and copies only its ped model.
 * It fills every other member with fixed defaults, then hands the result to
 * PedVoiceGroupRules.NormalizeVoiceLock before returning it. The DataMember Order values set the
 * member order in serialized output.
 */
using System;
using System.Runtime.Serialization;

namespace CharacterProfile
{
    [DataContract]
    public enum StartupPositioningMode
    {
        /// <summary>
        /// The EnumMember Value strings are the serialized names, so renaming a member identifier
        /// alone leaves serialized data unchanged, while changing a Value string changes it.
        /// </summary>
        [EnumMember(Value = @"Random")]
        Random = 0,

        [EnumMember(Value = @"LastKnownPosition")]
        LastKnownPosition = 1
    }

    [DataContract]
    public sealed class CharacterProfileManifest
    {
        [DataMember(Order = 1)]
        public int Slot { get; set; }

        [DataMember(Order = 2)]
        public bool Enabled { get; set; }

        [DataMember(Order = 3)]
        public string PedModel { get; set; }

        [DataMember(Order = 4)]
        public string RequestedPedVoiceGroupName { get; set; }

        [DataMember(Order = 5)]
        public bool PedVoiceGroupHardBlocked { get; set; }

        [DataMember(Order = 6)]
        public StartupPositioningMode StartupPositioningMode { get; set; }

        [DataMember(Order = 7)]
        public string StartupLocationId { get; set; }

        [DataMember(Order = 8)]
        public float MinimumDistanceBetweenCharacters { get; set; }

        [DataMember(Order = 9)]
        public int RandomCandidateRetryCount { get; set; }

        [DataMember(Order = 10)]
        public SwitchWithVehicleMode SwitchWithVehicleMode { get; set; }

        [DataMember(Order = 11)]
        public string PreferredPersonalVehicleName { get; set; }

        [DataMember(Order = 12)]
        public int PreferredSeatIndex { get; set; }

        [DataMember(Order = 13)]
        public string PreferredSeatSetId { get; set; }

        [DataMember(Order = 14)]
        public string PreferredSeatId { get; set; }

        [DataMember(Order = 15)]
        public string LastModelUpdateReason { get; set; }

        [DataMember(Order = 16)]
        public string LastVoiceGroupUpdateReason { get; set; }

        /// <summary>
        /// The slot is not range-checked here; whatever CharacterProfileDefaults.GetBySlot returns
        /// for it supplies PedModel, and the same number is stored in Slot.
        /// </summary>
        public static CharacterProfileManifest CreateDefault(int slot)
        {
            var seed = CharacterProfileDefaults.GetBySlot(slot);

            var manifest = new CharacterProfileManifest
            {
                Slot = slot,
                Enabled = true,
                PedModel = seed.PedModel,
                RequestedPedVoiceGroupName = null,
                StartupPositioningMode = StartupPositioningMode.Random,
                StartupLocationId = "random.default",
                MinimumDistanceBetweenCharacters = 75.0f,
                RandomCandidateRetryCount = 16,
                SwitchWithVehicleMode = SwitchWithVehicleMode.None,
                PreferredPersonalVehicleName = string.Empty,
                PreferredSeatIndex = -1,
                PreferredSeatSetId = string.Empty,
                PreferredSeatId = string.Empty,
                LastModelUpdateReason = string.Empty,
                LastVoiceGroupUpdateReason = string.Empty
            };

            // Runs after the initializer so it sees the complete manifest, including
            // RequestedPedVoiceGroupName set to null rather than empty, and any change it makes is
            // what the caller receives.
            PedVoiceGroupRules.NormalizeVoiceLock(manifest);
            return manifest;
        }
    }
}
