namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Sets the middle label and completes immediately.
    /// </summary>
    class ProcessSetFormMiddleText : Process
    {
        private readonly string _Text;

        public ProcessSetFormMiddleText(string text)
        {
            this._Text = text;
        }
        public override bool DoProcess(Calibrator calibrator)
        {
            calibrator.Form.SetMiddleText(_Text);
            return true;
        }
    }
}
