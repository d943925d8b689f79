/*
 * Final stage of full calibration: it centres the form on the primary screen, shows finishing
 * texts, waits 2000, passes false to ProcessCursorShow and sets the bottom text. After it
 * completes, the Calibrator's next idle call runs Finish.
 */
namespace Domotica.Gazing.Calibration
{
    using System.Runtime.CompilerServices;

    class DoneProcessor : Processor
    {
        public DoneProcessor(Calibrator calibrator)
            : base(calibrator, CalibrationState.Done)
        {
        }

        protected override ProcessList Initialize()
        {
            ProcessList processes = new ProcessList();
            CalibratorScreen primary = this.Calibrator.ScreenList.GetPrimary();

            processes.Add(new ProcessSetForm(primary.GetCenter(this.Calibrator.Form)));
            processes.Add(new ProcessSetFormTopText("Calibration Finished"));
            processes.Add(new ProcessSetFormMiddleText("Done"));
            processes.Add(new ProcessWait(2000));
            processes.Add(new ProcessCursorShow(false));
            processes.Add(new ProcessSetFormBottomText("Done"));

            return processes;
        }
    }
}
