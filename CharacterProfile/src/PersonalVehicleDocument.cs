/*
 * Defines a profile's serialized personal vehicle list, with two lists of model names and the
 * active and last-used model. LoadedCharacterProfile reads the Vehicles entries and their Enabled,
 * UseAsStartupVehicle and RandomCandidate flags to choose a startup vehicle.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CharacterProfile
{
    public struct PersonalVehicleEntry
    {
        public string Name { get; set; }
        [DataMember(Order = 1)] public string VehicleModel { get; set; }
        [DataMember(Order = 2)] public bool Enabled { get; set; }
        [DataMember(Order = 3)] public bool UseAsStartupVehicle { get; set; }
        [DataMember(Order = 4)] public bool RandomCandidate { get; set; }
        [DataMember(Order = 5)] public int PreferredSeat { get; set; }
    }

    [DataContract]
    public sealed class PersonalVehicleDocument
    {
        [DataMember(Order = 1)] public List<PersonalVehicleEntry> Vehicles { get; set; }
        [DataMember(Order = 2)] public List<string> RandomVehicleAllowList { get; set; }
        [DataMember(Order = 3)] public List<string> RandomVehicleBlockList { get; set; }
        [DataMember(Order = 4)] public string ActivePersonalVehicleModel { get; set; }
        [DataMember(Order = 5)] public string LastUsedVehicleModel { get; set; }

        /// <summary>
        /// Starts with no vehicles, so a startup vehicle resolves to none until entries are added.
        /// Both model lists are prefilled, and the model strings are empty rather than null.
        /// </summary>
        public static PersonalVehicleDocument CreateDefault()
        {
            return new PersonalVehicleDocument
            {
                Vehicles = new List<PersonalVehicleEntry>(),
                RandomVehicleAllowList = new List<string>
                {
                    "sultan", "tailgater", "buffalo", "oracle", "baller", "fugitive"
                },
                RandomVehicleBlockList = new List<string>
                {
                    "trailer", "trailerlogs", "trailers", "docktrailer", "raketrailer", "freight",
                    "metrotrain", "cargoplane", "besra_wreck"
                },
                ActivePersonalVehicleModel = string.Empty,
                LastUsedVehicleModel = string.Empty
            };
        }
    }
}
