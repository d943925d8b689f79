using System.Drawing;

namespace Domotica.Gazing
{
    /// <summary>
    /// Snapshot of gaze state, copied at construction so later changes to the source don't alter
    /// it.
    /// </summary>
    public class GazeEventArgs
    {
        private readonly Point _Position;
        private readonly EyeState _LeftEyeState;
        private readonly EyeState _RightEyeState;

        internal GazeEventArgs(Gaze cameraMouse)
        {
            _LeftEyeState = cameraMouse.LeftEyeStatus;
            _RightEyeState = cameraMouse.RightEyeStatus;
            _Position = cameraMouse.Position;
        }

        public Point Position { get { return _Position; } }

        public EyeState LeftEyeState { get { return _LeftEyeState; } }

        public EyeState RightEyeState { get { return _RightEyeState; } }
    }

    /// <summary>
    /// Snapshot of the gaze position and tracking point taken when a gaze click fires.
    /// </summary>
    public class GazeClickEventArgs
    {
        private readonly Point _Position;
        private readonly PointF _TrackingPoint;

        internal GazeClickEventArgs(Gaze cameraMouse)
        {
            _TrackingPoint = cameraMouse.TrackingPoint;
            _Position = cameraMouse.Position;
        }

        public Point Position { get { return _Position; } }

        public PointF TrackingPoint { get { return _TrackingPoint; } }
    }
}
