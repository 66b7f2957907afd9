/*
 * Serializable record of one weapon component: its names, active flag, kind hint and numeric hash.
 */
using System.Runtime.Serialization;

namespace CharacterProfile
{
    [DataContract]
    public sealed class WeaponComponentEntry
    {
        [DataMember(Order = 1)] public string ComponentName { get; set; }
        [DataMember(Order = 2)] public string ComponentHashName { get; set; }
        [DataMember(Order = 3)] public bool IsActive { get; set; }
        [DataMember(Order = 4)] public string ComponentKindHint { get; set; }
        [DataMember(Order = 5)] public int ComponentHash { get; set; }

        /// <summary>
        /// A null name becomes empty text and fills both name fields; the entry starts active, with
        /// an empty kind hint and a hash of 0.
        /// </summary>
        public static WeaponComponentEntry Create(string componentName)
        {
            return new WeaponComponentEntry
            {
                ComponentName = componentName ?? string.Empty,
                ComponentHashName = componentName ?? string.Empty,
                IsActive = true,
                ComponentKindHint = string.Empty,
                ComponentHash = 0
            };
        }
    }
}
