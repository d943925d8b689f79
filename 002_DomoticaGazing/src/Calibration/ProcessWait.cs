using System;

namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Completes once the given time has passed since its first DoProcess call.
    /// </summary>
    class ProcessWait : Process
    {
        private readonly int _Milliseconds;
        private bool _First;
        private DateTime _Start;

        public ProcessWait(int miliSeconds)
        {
            _Milliseconds = miliSeconds;
            _First = true;
        }
        public override bool DoProcess(Calibrator calibrator)
        {
            // The clock starts on first call, not at construction, so queued waits do not expire
            // early.
            if (_First)
            {
                _First = false;
                _Start = DateTime.Now;
            }
            return (DateTime.Now - _Start).TotalMilliseconds >= _Milliseconds;
        }
    }
}
