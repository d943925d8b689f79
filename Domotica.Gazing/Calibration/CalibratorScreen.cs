/*
 * Holds one numbered display for gaze calibration: it works out where to place a form so it sits
 * centered or in a corner of that display's bounds, and it stores the tracking points carried by
 * gaze click events for the top-left and bottom-right positions.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Domotica.Gazing.Calibration
{
    class CalibratorScreen
    {
        public CalibratorScreen(int number, Screen screen)
        {
            Number = number;
            Screen = screen;
        }

        public int Number { get; set; }
        public Screen Screen { get; set; }

        public PointF TrackPointTopLeft;
        public PointF TrackPointBottomRight;

        public Point GetCenter(Form form)
        {
            var screen = Screen.Bounds;
            // Subtracting half the form's size puts the form's middle on the screen's center, e.g.
            // X 1920, width 1920, form width 400 gives 1920+960-200=2680.
            return new Point(screen.X + screen.Width / 2 - form.Width / 2, screen.Y + screen.Height / 2 - form.Height / 2);
        }

        public Point GetCenter()
        {
            var screen = Screen.Bounds;
            // This returns the screen's own midpoint, halved with integer division.
            return new Point(screen.X + screen.Width / 2, screen.Y + screen.Height / 2);
        }

        public Point TopLeft(Form form)
        {
            var screen = Screen.Bounds;
            return new Point(screen.Left, screen.Top);
        }

        public Point BottomRight(Form form)
        {
            var screen = Screen.Bounds;
            // Offsetting by the form's size keeps the whole form on screen, with its bottom-right
            // corner at the screen's bottom-right edge.
            return new Point(screen.Right - form.Width, screen.Bottom - form.Height);
        }

        public void SetTrackPointTopLeft(GazeClickEventArgs e)
        {
            this.TrackPointTopLeft = e.TrackingPoint;
        }

        public void SetTrackPointBottomRight(GazeClickEventArgs e)
        {
            this.TrackPointBottomRight = e.TrackingPoint;
        }

    }
}
