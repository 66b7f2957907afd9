/*
 * Merge modes; Replace is 0, so it is the default value.
 */
namespace PrivaZa
{
    public enum MergeMode
    {
        Replace = 0,
        MergeByIdentityKey = 1,
    }
}
