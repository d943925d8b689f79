using System.Drawing;

namespace Domotica.Gazing.Extenders
{
    public static class PointExtender
    {
        /// <summary>
        /// Scales both coordinates by an integer factor.
        /// </summary>
        public static Point Multiply(this Point p, int s)
        {
            return new Point(p.X*s, p.Y*s);
        }
    }
}
