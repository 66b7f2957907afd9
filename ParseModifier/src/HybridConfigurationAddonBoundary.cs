/*
 * Declares a static class holding only a constant descriptive label.
 */
namespace ParseModifier
{
    internal static class HybridConfigurationAddonBoundary
    {
        public const string Purpose = "Hybrid configuration/addon boundary";
    }
}
