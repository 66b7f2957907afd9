/*
 * Declares a static class holding only a constant descriptive label.
 */
namespace ParseModifier
{
    internal static class PrimaryJsonSourceBoundary
    {
        public const string Purpose = "Primary JSON source boundary";
    }
}
