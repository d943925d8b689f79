namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Sets the top label and completes immediately.
    /// </summary>
    class ProcessSetFormTopText : Process
    {
        private readonly string _Text;

        public ProcessSetFormTopText(string text)
        {
            this._Text = text;
        }
        public override bool DoProcess(Calibrator calibrator)
        {
            calibrator.Form.SetTopText(_Text);
            return true;
        }
    }
}
