// Stand-in for the game's script host API (GTA.Math): the vector the mod passes around.
namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public float Length() => (float)System.Math.Sqrt(LengthSquared());

        public float LengthSquared() => X * X + Y * Y + Z * Z;

        public static Vector3 operator +(Vector3 left, Vector3 right) => new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

        public static Vector3 operator *(Vector3 vector, float scale) => new Vector3(vector.X * scale, vector.Y * scale, vector.Z * scale);

        public static bool operator ==(Vector3 left, Vector3 right) => left.X == right.X && left.Y == right.Y && left.Z == right.Z;

        public static bool operator !=(Vector3 left, Vector3 right) => !(left == right);

        public override bool Equals(object obj) => obj is Vector3 other && this == other;

        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);

        /// <summary>
        /// Prints the three numbers with up to two decimals, separated by spaces, in the invariant
        /// culture; the library's Vector3 labels them "X:", "Y:" and "Z:".
        /// </summary>
        public override string ToString() => X.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " "
            + Y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " "
            + Z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
