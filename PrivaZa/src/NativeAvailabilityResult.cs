/*
 * Computes, once at construction, why a native cannot be used on a given build, and derives the
 * rest from that reason. Supported is true exactly when the reason is null, and ToHash and
 * ThrowIfUnsupported refuse to proceed otherwise. The checks run in order: not declared, then
 * missing metadata, then the build-specific reason from NativeSupport.
 */
using System;
using GTA.Native;

namespace PrivaZa
{
    // Describes whether a declared native is usable on the current game build and can be converted to GTA.Native.Hash.
    public sealed class NativeAvailabilityResult
    {
        public NativeAvailabilityResult(string nativeName, ulong hash64, bool declared, NativeSupport support, SupportedGameBuild currentBuild)
        {
            NativeName = nativeName;
            Hash64 = hash64;
            Declared = declared;
            Support = support;
            CurrentBuild = currentBuild;
            // Set last because it reads Declared, Support and CurrentBuild, which must already be
            // assigned.
            UnsupportedReason = BuildUnsupportedReason();
        }

        public string NativeName { get; }

        public ulong Hash64 { get; }

        public bool Declared { get; }

        public NativeSupport Support { get; }

        public SupportedGameBuild CurrentBuild { get; }

        public string UnsupportedReason { get; }

        public bool Supported => UnsupportedReason == null;

        /// <summary>
        /// Without metadata the kind reports Common, even though such a result is always
        /// unsupported.
        /// </summary>
        public NativeSetKind Kind => Support != null ? Support.Kind : NativeSetKind.Common;

        public Hash ToHash()
        {
            ThrowIfUnsupported();
            // The 64-bit value is cast directly to the game's Hash enum, and only after the
            // support check has passed.
            return (Hash)Hash64;
        }

        public void ThrowIfUnsupported()
        {
            if (!Supported)
                throw new InvalidOperationException(DescribeFailure());
        }

        public string DescribeFailure()
        {
            // The hash prints as 0x plus 16 uppercase hex digits, and the build uses
            // SupportedGameBuild's text, for example Legacy v1.0.3788.
            return "Native " + NativeName + " (0x" + Hash64.ToString("X16") + ") is not available on " + CurrentBuild + ": " + UnsupportedReason;
        }

        private string BuildUnsupportedReason()
        {
            if (!Declared)
                return "native is not declared in PrivaZa.";
            if (Support == null)
                return "native support metadata is missing.";
            return Support.GetUnsupportedReason(CurrentBuild);
        }
    }
}
