using System;
using System.Drawing;

namespace Domotica.Gazing
{
    internal class GazeClicker
    {
        #region Fields (5)

        private readonly Gaze _Mouse;
        private readonly Config _Config;

        private DateTime _LastMove;
        private PointF _MouseClickRefPos;
        private int _LastElapsed;

        #endregion Fields

        #region Constructors (1)

        public GazeClicker(Gaze mouse, Config config)
        {
            _Mouse = mouse;
            _Config = config;
        }

        #endregion Constructors

        #region Methods (3)

        /// <summary>
        /// Meant to be called repeatedly. Moving outside the radius around the reference point
        /// restarts the timing from the new position and reports 0.
        /// </summary>
        public void CheckClicker()
        {
            Point mousePos = _Mouse.Position;
            float maxMoveRad = (float)_Config.MouseClickRadius;

            // The test is strict. With radius 20, a move of exactly 20 (12 across and 16 down)
            // counts as leaving.
            if (!WithinRadius(mousePos, _MouseClickRefPos, maxMoveRad))
            {
                _LastMove = DateTime.Now;
                _MouseClickRefPos = mousePos;
                _Mouse.OnGazeClickElapsedChanged(new GazeClickElapsedEventArgs(0));
            }
            else if (Elapsed() >= _Config.MouseClickDwell)
            {
                    // Restarting the timer means that staying still gives the next click only
                    // after another full dwell.
                    _LastMove = DateTime.Now;
                    if (_Config.MouseClicks)
                        _Mouse.OnGazeClick(new GazeClickEventArgs(_Mouse));
                    _Mouse.OnGazeClickElapsedChanged(new GazeClickElapsedEventArgs(_Config.MouseClickDwell));
            }
            else
            {
                var elapsed = Elapsed();
                // Progress is reported only when the millisecond count changes, so repeated calls
                // within the same millisecond raise no event.
                if (elapsed != _LastElapsed)
                {
                    _LastElapsed = elapsed;
                    _Mouse.OnGazeClickElapsedChanged(new GazeClickElapsedEventArgs(elapsed));
                }
            }
        }

        private int Elapsed()
        {
            return (int)(DateTime.Now - _LastMove).TotalMilliseconds;
        }

        private static bool WithinRadius(PointF center, PointF p, float r)
        {
            var dx = center.X - p.X;
            var dy = center.Y - p.Y;
            var d = (float)Math.Sqrt(dx * dx + dy * dy);
            return d < r;
        }

        #endregion Methods
    }
}
