using System.Drawing;

namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Moves the calibration form instantly and finishes in one call.
    /// </summary>
    class ProcessSetForm : Process
    {
        private readonly Point _Position;

        public ProcessSetForm(Point position)
        {
            this._Position = position;
        }

        public override bool DoProcess(Calibrator calibrator)
        {
            calibrator.Form.Location = _Position;
            return true;
        }
    }
}
