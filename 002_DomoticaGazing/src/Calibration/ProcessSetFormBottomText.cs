namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Sets the bottom label and completes immediately.
    /// </summary>
    class ProcessSetFormBottomText : Process
    {
        private readonly string _Text;

        public ProcessSetFormBottomText(string text)
        {
            this._Text = text;
        }
        public override bool DoProcess(Calibrator calibrator)
        {
            calibrator.Form.SetBottomText(_Text);
            return true;
        }
    }
}
