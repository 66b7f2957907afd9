/*
 * Primary write-back modes; None is 0, so it is the default.
 */
namespace PrivaZa
{
    public enum PrimaryWriteBackMode
    {
        None = 0,
        WriteMergedResult = 1,
    }
}
