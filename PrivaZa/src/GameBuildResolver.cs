/*
 * Reads the running game's executable file version and turns it into a SupportedGameBuild. The
 * major number picks the family, the third component is the build, and the catalog says whether
 * that build is listed.
 */
using System;

namespace PrivaZa
{
    // Resolves the currently running game family and build from the active GTA V executable.
    public static class GameBuildResolver
    {
        public static SupportedGameBuild Resolve()
        {
            Version raw = GTA.Game.FileVersion;
            // With no version the result is Unknown family and build 0, which SupportedGameBuild
            // prints as Unknown.
            if (raw == null)
                return new SupportedGameBuild(GameFamily.Unknown, 0, null, false);

            GameFamily family = ResolveFamily(raw);
            int build = raw.Build;
            bool isKnown = GameBuildCatalog.IsKnown(family, build);
            return new SupportedGameBuild(family, build, raw, isKnown);
        }

        private static GameFamily ResolveFamily(Version raw)
        {
            // For example, version 1.0.3788.0 gives Legacy build 3788, and 2.x gives Enhanced; any
            // other major is Unknown.
            if (raw.Major == 1)
                return GameFamily.Legacy;
            if (raw.Major == 2)
                return GameFamily.Enhanced;
            return GameFamily.Unknown;
        }
    }
}
