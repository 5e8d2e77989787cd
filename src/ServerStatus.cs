/*
 * Lists server states; Unknown is zero, the default value.
 */
namespace WELLELIN
{
    public enum ServerStatus
    {
        Unknown,
        Live,
        Unstable,
        Down,
        Maintenance,
    }
}
