/*
 * Declares a static class holding only a constant descriptive label.
 */
namespace ParseModifier
{
    internal static class AddonJsonSourceBoundary
    {
        public const string Purpose = "Addon JSON source boundary";
    }
}
