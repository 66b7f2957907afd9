/*
 * Declares a static class holding only a constant descriptive label.
 */
namespace ParseModifier
{
    internal static class MultiJsonSourceBoundary
    {
        public const string Purpose = "Multi-JSON source boundary";
    }
}
