// Stand-in for the game's script host API (GTA): the player, the game's version and string hashing.
using System;
using System.Text;

namespace GTA
{
    public static class Game
    {
        public static Player Player { get; } = new Player(HostWorld.PlayerHandle);

        /// <summary>A Legacy build that GameBuildCatalog lists.</summary>
        public static Version FileVersion { get; set; } = new Version(1, 0, 3095, 0);
    }

    public static class StringHash
    {
        /// <summary>Jenkins one-at-a-time hash over the lower-cased UTF-8 bytes.</summary>
        public static uint AtStringHashUtf8(string input, uint initValue = 0)
        {
            if (string.IsNullOrEmpty(input))
                return initValue;
            uint h = initValue;
            foreach (byte b in Encoding.UTF8.GetBytes(input))
            {
                byte c = b >= (byte)'A' && b <= (byte)'Z' ? (byte)(b + 32) : b == (byte)'\\' ? (byte)'/' : b;
                h += c;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return h;
        }
    }
}
