namespace ParseModifier
{
    /// <summary>
    /// Holds only a descriptive constant and has no behavior.
    /// </summary>
    internal static class ArchiveV0ParseModifierBoundary1
    {
        public const string Purpose = "Primary JSON source boundary";
    }
}
