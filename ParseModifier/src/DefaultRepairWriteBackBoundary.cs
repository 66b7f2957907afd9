/*
 * Declares a static class holding only a constant descriptive label.
 */
namespace ParseModifier
{
    internal static class DefaultRepairWriteBackBoundary
    {
        public const string Purpose = "Default repair/write-back boundary";
    }
}
