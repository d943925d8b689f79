/*
 * Smoothing stage: it centres the form on the primary screen, asks the user to look in the circle,
 * waits 2000 and then waits for one gaze click before showing Done.
 */
namespace Domotica.Gazing.Calibration
{
    using System.Runtime.CompilerServices;

    class SmoothingProcessor : Processor
    {
        public SmoothingProcessor(Calibrator calibrator)
            : base(calibrator, CalibrationState.Smoothing)
        {
        }

        protected override ProcessList Initialize()
        {
            ProcessList processes = new ProcessList();
            CalibratorScreen primary = this.Calibrator.ScreenList.GetPrimary();

            processes.Add(new ProcessSetForm(primary.GetCenter(this.Calibrator.Form)));
            processes.Add(new ProcessSetFormTopText("Calibrate Smoothing"));
            processes.Add(new ProcessSetFormMiddleText("Look in the circle"));
            processes.Add(new ProcessWait(2000));
            // Given null instead of a screen setter, unlike the corner steps in ScreensProcessor.
            processes.Add(new ProcessGazeClick(null));
            processes.Add(new ProcessSetFormBottomText("Done"));

            return processes;
        }
    }
}
