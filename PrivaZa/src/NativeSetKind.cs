namespace PrivaZa
{
    // Describes how separate native hashes should be interpreted as parity sets.
    public enum NativeSetKind
    {
        /// <summary>
        /// Each value matches one of the three native enum types.
        /// </summary>
        Common,
        LegacyOnly,
        EnhancedOnly,
    }
}
