/*
 * Builds a one-point calibration on the primary screen. It centers the form with prompt text,
 * waits for a gaze click, then stores the gap between the screen center and the gazed position as
 * the config's screen offset. Last, it shows a closing message and waits.
 */
using System.Drawing;

namespace Domotica.Gazing.Calibration
{
    internal class QuickProcessor : Processor
    {
        private Point _Center;

        public QuickProcessor(Calibrator calibrator) : base(calibrator, CalibrationState.Smoothing)
        {
        }

        protected override ProcessList Initialize()
        {
            ProcessList list = new ProcessList();

            CalibratorScreen screen = this.Calibrator.ScreenList.GetPrimary();
            // _Center is set here because Initialize runs inside the base constructor, before this
            // class's own constructor body.
            _Center = screen.GetCenter();
            list.Add(new ProcessSetForm(screen.GetCenter(this.Calibrator.Form)));
            list.Add(new ProcessSetFormTopText("Quick Calibrate"));
            list.Add(new ProcessSetFormBottomText("Look at this"));
            list.Add(new ProcessGazeClick(this.SetConfig));
            list.Add(new ProcessSetFormBottomText("Done"));
            list.Add(new ProcessWait(2000));

            return list;
        }

        private void SetConfig(GazeClickEventArgs e)
        {
            // The offset is the center minus the gaze position. For example, center (960,540) and
            // gaze (900,560) give (60,-20).
            Size size = new Size(_Center.X - e.Position.X, _Center.Y - e.Position.Y);
            this.Calibrator.Config.ScreenOffset = size;
        }
    }
}
