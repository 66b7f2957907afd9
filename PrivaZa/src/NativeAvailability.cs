/*
 * Builds an availability result for a native from any of the three hash enums. Each overload asks
 * NativeRegistry for the support record tied to that enum type. It then pairs the record with the
 * member's name, its 64-bit value and the build resolved at call time. A native counts as declared
 * exactly when the registry returned support.
 */
using System;

namespace PrivaZa
{
    public static class NativeAvailability
    {
        public static NativeAvailabilityResult Inspect(Unified64 native)
        {
            // The bool result is not needed because support is null whenever the lookup fails, and
            // declared is derived from that.
            NativeRegistry.TryGetSupport(native, out NativeSupport support);
            return Build(native.ToString(), Convert.ToUInt64(native), support, support != null);
        }

        public static NativeAvailabilityResult Inspect(LegacyOnly64 native)
        {
            NativeRegistry.TryGetSupport(native, out NativeSupport support);
            return Build(native.ToString(), Convert.ToUInt64(native), support, support != null);
        }

        public static NativeAvailabilityResult Inspect(EnhancedOnly64 native)
        {
            NativeRegistry.TryGetSupport(native, out NativeSupport support);
            return Build(native.ToString(), Convert.ToUInt64(native), support, support != null);
        }

        private static NativeAvailabilityResult Build(string nativeName, ulong hash64, NativeSupport support, bool declared)
        {
            // Each access re-resolves the game version, so every Inspect reads the file version
            // again.
            SupportedGameBuild currentBuild = UnifiedNative.CurrentBuild;
            return new NativeAvailabilityResult(nativeName, hash64, declared, support, currentBuild);
        }
    }
}
