/*
 * Describes where a native set may run through three presets and turns a resolved build into a
 * failure message, or null when the native may be used. For the build's family,
 * GetUnsupportedReason checks in order that the family is supported, that the build lies in that
 * family's catalog range, and, for the two family-only presets, that the catalog lists the build.
 * Any other family fails outright. The constructor is private, so the presets are the only way to
 * obtain an instance.
 */
using System;

namespace PrivaZa
{
    // Describes which game builds a native is expected to work on and how strictly that should be checked.
    public sealed class NativeSupport
    {
        private NativeSupport(NativeSetKind kind, bool supportsLegacy, NativeBuildRange legacyRange, bool supportsEnhanced, NativeBuildRange enhancedRange, bool requiresKnownBuild)
        {
            Kind = kind;
            SupportsLegacy = supportsLegacy;
            LegacyRange = legacyRange;
            SupportsEnhanced = supportsEnhanced;
            EnhancedRange = enhancedRange;
            RequiresKnownBuild = requiresKnownBuild;
        }

        public NativeSetKind Kind { get; }

        public bool SupportsLegacy { get; }

        public NativeBuildRange LegacyRange { get; }

        public bool SupportsEnhanced { get; }

        public NativeBuildRange EnhancedRange { get; }

        public bool RequiresKnownBuild { get; }

        /// <summary>
        /// Common accepts any build inside either family's range, even one the catalog does not
        /// list, because it does not require a known build.
        /// </summary>
        public static NativeSupport Common()
        {
            return new NativeSupport(
                NativeSetKind.Common,
                true,
                GameBuildCatalog.LegacyRange,
                true,
                GameBuildCatalog.EnhancedRange,
                false);
        }

        public static NativeSupport LegacyOnly()
        {
            // The Enhanced side gets a 0-0 range, but that range is never consulted because
            // SupportsEnhanced is false.
            return new NativeSupport(
                NativeSetKind.LegacyOnly,
                true,
                GameBuildCatalog.LegacyRange,
                false,
                new NativeBuildRange(GameFamily.Enhanced, 0, 0),
                true);
        }

        public static NativeSupport EnhancedOnly()
        {
            return new NativeSupport(
                NativeSetKind.EnhancedOnly,
                false,
                new NativeBuildRange(GameFamily.Legacy, 0, 0),
                true,
                GameBuildCatalog.EnhancedRange,
                true);
        }

        public bool IsSupported(SupportedGameBuild build)
        {
            return GetUnsupportedReason(build) == null;
        }

        public string GetUnsupportedReason(SupportedGameBuild build)
        {
            if (build.Family == GameFamily.Legacy)
            {
                if (!SupportsLegacy)
                    return "native set " + Kind + " is not available on Legacy.";
                // Example with the Legacy range 323-3788: build 3800 fails here. Build 400 passes
                // here, then fails the known-build check under LegacyOnly, while Common accepts
                // it.
                if (!LegacyRange.Contains(build.Build))
                    return "Legacy build v1.0." + build.Build + " is outside " + LegacyRange + ".";
                if (RequiresKnownBuild && !build.IsKnown)
                    return "Legacy build v1.0." + build.Build + " is not listed in GameBuildCatalog.";
                return null;
            }

            if (build.Family == GameFamily.Enhanced)
            {
                if (!SupportsEnhanced)
                    return "native set " + Kind + " is not available on Enhanced.";
                if (!EnhancedRange.Contains(build.Build))
                    return "Enhanced build v1.0." + build.Build + " is outside " + EnhancedRange + ".";
                if (RequiresKnownBuild && !build.IsKnown)
                    return "Enhanced build v1.0." + build.Build + " is not listed in GameBuildCatalog.";
                return null;
            }

            // An Unknown family, including the build-0 result when no file version exists, is
            // unsupported under every preset.
            return "current game family is unknown.";
        }
    }
}
