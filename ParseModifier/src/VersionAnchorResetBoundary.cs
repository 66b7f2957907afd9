/*
 * Declares a static class holding only a constant descriptive label.
 */
namespace ParseModifier
{
    internal static class VersionAnchorResetBoundary
    {
        public const string Purpose = "Version anchor reset boundary";
    }
}
