namespace Domotica.Gazing.Calibration
{
    internal class DoneProcessor : Processor
    {
        public DoneProcessor(Calibrator calibrator)
            : base(calibrator, CalibrationState.Smoothing)
        { }

        /// <summary>
        /// Steps run in list order, so the cursor step runs only after the wait step completes,
        /// with the finish texts already shown.
        /// </summary>
        protected override ProcessList Initialize()
        {
            var processList = new ProcessList();

            var screen = this.Calibrator.ScreenList.GetPrimary();

            processList.Add(new ProcessSetForm(screen.GetCenter(this.Calibrator.Form)));
            processList.Add(new ProcessSetFormTopText("Calibration Finished"));
            processList.Add(new ProcessSetFormMiddleText("Done"));
            processList.Add(new ProcessWait(2000));
            processList.Add(new ProcessCursorShow(false));
            processList.Add(new ProcessSetFormBottomText("Done"));

            return processList;
        }
    }
}
