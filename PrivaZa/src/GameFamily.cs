/*
 * Game family values; Unknown is 0, so it is the default.
 */
namespace PrivaZa
{
    public enum GameFamily
    {
        Unknown = 0,
        Legacy = 1,
        Enhanced = 2,
    }
}
