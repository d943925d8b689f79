using System;
using System.Drawing;

namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Slides the form to a target point over the given time.
    /// </summary>
    class ProcessFormMove : Process
    {
        private readonly int _Milliseconds;
        private bool _First;
        private DateTime _Start;
        private Point _ToPoint;
        private int _Width;
        private int _Height;

        public ProcessFormMove(Point toPoint, int miliSeconds)
        {
            _Milliseconds = miliSeconds;
            _First = true;
            _ToPoint = toPoint;
        }
        public override bool DoProcess(Calibrator calibrator)
        {
            if (_First)
            {
                _First = false;
                _Start = DateTime.Now;
                var formLocation = calibrator.Form.Location;
                // Stored as the start offset from the target, which shrinks linearly to zero.
                _Width = formLocation.X - _ToPoint.X;
                _Height = formLocation.Y - _ToPoint.Y;
            }

            var elapsed = (int)(DateTime.Now - _Start).TotalMilliseconds;
            // After the time is up the form snaps exactly onto the target, hiding rounding from
            // the integer steps.
            if (elapsed > _Milliseconds)
            {
                calibrator.Form.Location = _ToPoint;
                return true;
            }

            // E.g. offset 200, elapsed 250 of 1000 ms gives 200 - 50 = 150 pixels from the target.
            var currentPoint = new Point(_Width - (_Width * elapsed / _Milliseconds) + _ToPoint.X, _Height - (_Height * elapsed / _Milliseconds) + _ToPoint.Y);
            calibrator.Form.Location = currentPoint;
            return false;
        }
    }
}
