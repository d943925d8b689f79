namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Shows or hides the calibration form, completing immediately.
    /// </summary>
    class ProcessCursorShow : Process
    {
        private readonly bool _Show;

        public ProcessCursorShow(bool show)
        {
            this._Show = show;
        }
        public override bool DoProcess(Calibrator calibrator)
        {
            if (_Show)
            {
                calibrator.Form.Show();
            }
            else
            {
                calibrator.Form.Hide();
            }
            return true;
        }
    }
}
