/*
 * First stage of full calibration: it centres the form on the primary screen, then walks the form
 * to two corners of each screen and waits for a gaze click at each corner. The screen's
 * track-point setter is passed with that click step.
 */
namespace Domotica.Gazing.Calibration
{
    using System.Runtime.CompilerServices;

    class ScreensProcessor : Processor
    {
        public ScreensProcessor(Calibrator calibrator)
            : base(calibrator, CalibrationState.Screens)
        {
        }

        protected override ProcessList Initialize()
        {
            ProcessList processes = new ProcessList();
            CalibratorScreen primary = this.Calibrator.ScreenList.GetPrimary();

            processes.Add(new ProcessSetForm(primary.GetCenter(this.Calibrator.Form)));
            processes.Add(new ProcessSetFormTopText("Calibrate screens"));

            // The primary screen goes first; the loop below skips it so it is not calibrated
            // twice.
            AddPerScreenProcesses(processes, primary);

            foreach (CalibratorScreen screen in this.Calibrator.ScreenList)
            {
                if (screen.Screen.Primary)
                    continue;

                AddPerScreenProcesses(processes, screen);
            }
            processes.Add(new ProcessSetFormMiddleText("Done"));

            return processes;
        }

        /// <summary>
        /// Adds two moves per screen, to the top-left and then to the bottom-right. Each move is
        /// followed by a gaze click whose setter stores that corner on the CalibratorScreen, so
        /// every screen contributes twelve steps.
        /// </summary>
        private void AddPerScreenProcesses(ProcessList l, CalibratorScreen screen)
        {
            l.Add(new ProcessSetFormBottomText(""));
            l.Add(new ProcessSetFormMiddleText("Follow me"));
            l.Add(new ProcessWait(500));
            l.Add(new ProcessFormMove(screen.TopLeft(this.Calibrator.Form), 1000));
            l.Add(new ProcessSetFormBottomText("Look at me"));
            l.Add(new ProcessGazeClick(screen.SetTrackPointTopLeft));

            l.Add(new ProcessSetFormBottomText(""));
            l.Add(new ProcessSetFormMiddleText("Follow me"));
            l.Add(new ProcessWait(500));
            l.Add(new ProcessFormMove(screen.BottomRight(this.Calibrator.Form), 2000));
            l.Add(new ProcessSetFormBottomText("Look at me"));
            l.Add(new ProcessGazeClick(screen.SetTrackPointBottomRight));
        }
    }
}
