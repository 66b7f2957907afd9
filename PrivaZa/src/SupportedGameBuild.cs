/*
 * Immutable snapshot of the resolved game: family, build number, raw file version, and whether the
 * catalog lists the build; IsLegacy and IsEnhanced derive from the family.
 */
using System;

namespace PrivaZa
{
    // Stores the resolved game-family and build information used by native support checks.
    public readonly struct SupportedGameBuild
    {
        public SupportedGameBuild(GameFamily family, int build, Version rawVersion, bool isKnown)
        {
            Family = family;
            Build = build;
            RawVersion = rawVersion;
            IsKnown = isKnown;
        }

        public GameFamily Family { get; }

        public int Build { get; }

        public Version RawVersion { get; }

        public bool IsKnown { get; }

        public bool IsLegacy => Family == GameFamily.Legacy;

        public bool IsEnhanced => Family == GameFamily.Enhanced;

        public override string ToString()
        {
            // A build of 0 or below prints Unknown whatever the family, which covers the result
            // when no file version was found.
            if (Build <= 0)
                return "Unknown";

            // Example: Legacy build 400, which is not in the catalog, prints as Legacy v1.0.400
            // (unknown build).
            return Family + " v1.0." + Build + (IsKnown ? string.Empty : " (unknown build)");
        }
    }
}
