/*
 * Eye states; Open comes first, so it is the zero default.
 */
namespace Domotica.Gazing
{
    public enum EyeState
    {
        Open,
        Closed,
        ReOpen,
        Unknown
    }
}
