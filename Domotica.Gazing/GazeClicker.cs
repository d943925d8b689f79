/*
 * Implements dwell clicking over Gaze.Position. While the position stays within MouseClickRadius
 * of a reference point, the elapsed time grows. At MouseClickDwell milliseconds a click is raised
 * if MouseClicks is set, and the timer restarts.
 */
namespace Domotica.Gazing
{
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;

    class GazeClicker
    {
        private readonly Gaze _Gaze;
        private readonly Config _Config;

        private DateTime _LastMove;
        private PointF _MouseClickRefPos;
        private int _LastElapsed;

        public GazeClicker(Gaze gaze, Config config)
        {
            _Gaze = gaze;
            _Config = config;
            _LastMove = DateTime.Now;
        }

        /// <summary>
        /// Leaving the radius makes the current point the new reference and reports 0. Progress is
        /// reported only when the whole-millisecond value changes. With radius 30 and reference
        /// (100,100), a position of (120,115) is 25 away and counts as staying.
        /// </summary>
        public void CheckClicker()
        {
            Point p = _Gaze.Position;
            float r = _Config.MouseClickRadius;
            if (!WithinRadius(p, _MouseClickRefPos, r))
            {
                _LastMove = DateTime.Now;
                _MouseClickRefPos = p;
                _Gaze.OnGazeClickElapsedChanged(new GazeClickElapsedEventArgs(_Gaze, 0));
            }
            else if (Elapsed() >= _Config.MouseClickDwell)
            {
                _LastMove = DateTime.Now;
                if (_Config.MouseClicks)
                {
                    _Gaze.OnGazeClick(new GazeClickEventArgs(_Gaze));
                }
                _Gaze.OnGazeClickElapsedChanged(new GazeClickElapsedEventArgs(_Gaze, _Config.MouseClickDwell));
            }
            else
            {
                int e = Elapsed();
                if (e != _LastElapsed)
                {
                    _LastElapsed = e;
                    _Gaze.OnGazeClickElapsedChanged(new GazeClickElapsedEventArgs(_Gaze, e));
                }
            }
        }

        private int Elapsed()
        {
            return (int)(DateTime.Now - _LastMove).TotalMilliseconds;
        }

        /// <summary>
        /// The comparison is strict, so a point exactly r away counts as having moved.
        /// </summary>
        private static bool WithinRadius(PointF center, PointF p, float r)
        {
            float dx = center.X - p.X;
            float dy = center.Y - p.Y;
            float l = (float)Math.Sqrt(dx * dx + dy * dy);

            return l < r;
        }
    }
}
