/*
 * Immutable snapshots copied from a Gaze when an event fires. One carries the position and both
 * eye states for movement. The other carries the position and the tracking point for a click. The
 * constructors are internal, so only this assembly creates them and outside handlers just read
 * them.
 */
using System.Drawing;

namespace Domotica.Gazing
{
    public class GazeEventArgs
    {
        private readonly Point _Position;
        private readonly EyeState _LeftEyeState;
        private readonly EyeState _RightEyeState;

        internal GazeEventArgs(Gaze gaze)
        {
            _LeftEyeState = gaze.LeftEyeStatus;
            _RightEyeState = gaze.RightEyeStatus;
            _Position = gaze.Position;
        }

        public Point Position { get { return _Position; } }

        public EyeState LeftEyeState { get { return _LeftEyeState; } }

        public EyeState RightEyeState { get { return _RightEyeState; } }
    }

    public class GazeClickEventArgs
    {
        private readonly Point _Position;
        private readonly PointF _TrackingPoint;

        internal GazeClickEventArgs(Gaze gaze)
        {
            _TrackingPoint = gaze.TrackingPoint;
            _Position = gaze.Position;
        }

        public Point Position { get { return _Position; } }

        public PointF TrackingPoint { get { return _TrackingPoint; } }
    }
}
