/*
 * Declares a static class holding only a constant descriptive label.
 */
namespace ParseModifier
{
    internal static class CrudExpansionBoundary
    {
        public const string Purpose = "CRUD expansion boundary";
    }
}
