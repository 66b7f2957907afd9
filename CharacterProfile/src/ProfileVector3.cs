/*
 * Serializable three-float position written in X, Y, Z order; Zero builds the origin.
 */
using System.Runtime.Serialization;

namespace CharacterProfile
{
    [DataContract]
    public struct ProfileVector3
    {
        [DataMember(Order = 1)] public float X { get; set; }
        [DataMember(Order = 2)] public float Y { get; set; }
        [DataMember(Order = 3)] public float Z { get; set; }

        public static ProfileVector3 Zero()
        {
            return new ProfileVector3 { X = 0f, Y = 0f, Z = 0f };
        }
    }
}
