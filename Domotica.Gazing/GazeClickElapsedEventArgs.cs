/*
 * Dwell progress data: Elapsed is milliseconds since the gaze settled, 0 after a move and
 * MouseClickDwell when a click fires.
 */
namespace Domotica.Gazing
{
    using System.Runtime.CompilerServices;

    public class GazeClickElapsedEventArgs : GazeClickEventArgs
    {
        private int _Elapsed;

        internal GazeClickElapsedEventArgs(Gaze gaze, int elapsed)
            : base(gaze)
        {
            _Elapsed = elapsed;
        }
        public int Elapsed
        {
            get { return _Elapsed; }
        }
    }
}
