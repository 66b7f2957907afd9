/*
 * Holds the recognised build numbers for the Legacy and Enhanced families and answers three
 * questions from them: whether an exact build is listed, what min-to-max range spans a family, and
 * which builds are listed. Exact lookups use hash sets built from the arrays. The ranges come from
 * each array's smallest and largest entry when the type initialises.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrivaZa
{
    // Stores the known Legacy and Enhanced build ranges used for native availability checks.
    public static class GameBuildCatalog
    {
        private static readonly int[] LegacyBuildNumbers = new[]
        {
            323, 331, 335, 350, 372, 393,
            463, 505, 573, 617, 678, 757,
            791, 877, 944, 1011, 1032, 1103,
            1180, 1290, 1365, 1493, 1604, 1737,
            1868, 2060, 2189, 2215, 2245, 2372,
            2545, 2612, 2628, 2699, 2802, 2824,
            2845, 2944, 3028, 3095, 3179, 3258,
            3274, 3323, 3337, 3351, 3407, 3411,
            3442, 3504, 3521, 3570, 3586, 3717,
            3751, 3788,
        };

        private static readonly int[] EnhancedBuildNumbers = new[]
        {
            811, 812, 813, 814, 889, 1011, 1013,
        };

        /// <summary>
        /// The sets give constant-time lookups for IsKnown. The arrays remain the source for the
        /// ranges and for the copies handed out.
        /// </summary>
        private static readonly HashSet<int> LegacySet = new HashSet<int>(LegacyBuildNumbers);
        private static readonly HashSet<int> EnhancedSet = new HashSet<int>(EnhancedBuildNumbers);

        /// <summary>
        /// Declared after the arrays, so they are already filled when Min and Max run. The range
        /// covers every integer between the extremes, for example Legacy 323 to 3788. An unlisted
        /// build such as 400 therefore still lies inside it, and only IsKnown tells listed builds
        /// apart.
        /// </summary>
        public static NativeBuildRange LegacyRange { get; } = new NativeBuildRange(GameFamily.Legacy, LegacyBuildNumbers.Min(), LegacyBuildNumbers.Max());

        public static NativeBuildRange EnhancedRange { get; } = new NativeBuildRange(GameFamily.Enhanced, EnhancedBuildNumbers.Min(), EnhancedBuildNumbers.Max());

        public static bool IsKnown(GameFamily family, int build)
        {
            if (family == GameFamily.Legacy)
                return LegacySet.Contains(build);

            if (family == GameFamily.Enhanced)
                return EnhancedSet.Contains(build);

            return false;
        }

        public static NativeBuildRange GetRange(GameFamily family)
        {
            if (family == GameFamily.Legacy)
                return LegacyRange;

            if (family == GameFamily.Enhanced)
                return EnhancedRange;

            // An unknown family gets a 0-0 range, which contains only build 0.
            return new NativeBuildRange(GameFamily.Unknown, 0, 0);
        }

        public static int[] GetKnownBuilds(GameFamily family)
        {
            // Clone returns a copy, so callers cannot change the private array that the sets and
            // ranges were built from.
            if (family == GameFamily.Legacy)
                return (int[])LegacyBuildNumbers.Clone();

            if (family == GameFamily.Enhanced)
                return (int[])EnhancedBuildNumbers.Clone();

            return System.Array.Empty<int>();
        }
    }
}
