/*
 * Scales both coordinates by an integer, e.g. (3,4) times 2 gives (6,8).
 */
namespace Domotica.Gazing.Extenders
{
    using System.Drawing;

    static public class PointExtender
    {
        static public Point Multiply(this Point p, int s)
        {
            return new Point(p.X * s, p.Y * s);
        }
    }
}
