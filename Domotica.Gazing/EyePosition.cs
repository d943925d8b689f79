/*
 * Tells which eye is meant, with Unknown as the zero default.
 */
namespace Domotica.Gazing
{
    public enum EyePosition
    {
        Unknown,
        Left,
        Right,
    }
}
