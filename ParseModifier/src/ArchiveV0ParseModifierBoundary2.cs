namespace ParseModifier
{
    /// <summary>
    /// Holds only a descriptive constant and has no behavior.
    /// </summary>
    internal static class ArchiveV0ParseModifierBoundary2
    {
        public const string Purpose = "Addon JSON source boundary";
    }
}
