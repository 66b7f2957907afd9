namespace ParseModifier
{
    /// <summary>
    /// Holds only a descriptive constant and has no behavior.
    /// </summary>
    internal static class ArchiveV0ParseModifierBoundary7
    {
        public const string Purpose = "Hybrid configuration/addon boundary";
    }
}
