namespace Domotica.Gazing.Calibration
{
    internal class SmoothingProcessor : Processor
    {
        public SmoothingProcessor(Calibrator calibrator)
            : base(calibrator, CalibrationState.Smoothing)
        { }

        /// <summary>
        /// Steps run in list order, each only after the one before reports done. The texts
        /// therefore appear before the wait, and the gaze click step comes after it.
        /// </summary>
        protected override ProcessList Initialize()
        {
            var processList = new ProcessList();

            var screen = this.Calibrator.ScreenList.GetPrimary();

            processList.Add(new ProcessSetForm(screen.GetCenter(this.Calibrator.Form)));
            processList.Add(new ProcessSetFormTopText("Calibrate Smoothing"));
            processList.Add(new ProcessSetFormMiddleText("Look in the circle"));
            processList.Add(new ProcessWait(2000));
            processList.Add(new ProcessGazeClick(null));
            processList.Add(new ProcessSetFormBottomText("Done"));

            return processList;
        }
    }
}
