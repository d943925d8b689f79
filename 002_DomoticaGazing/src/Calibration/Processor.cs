using System;
using System.Diagnostics;

namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Runs a list of calibration steps in order, one step at a time, and passes face and click
    /// events to the step that is running.
    /// </summary>
    internal abstract class Processor
    {
        private readonly Calibrator _Calibrator;
        private readonly CalibrationState _State;
        private readonly ProcessList _Processes;

        private int _Current;

        protected Processor(Calibrator calibrator, CalibrationState state)
        {
            // _Calibrator must be set before Initialize runs, because subclasses read Calibrator
            // while they build their step list.
            _Calibrator = calibrator;
            _Processes = Initialize();
            _State = state;

            _Current = 0;
        }

        protected abstract ProcessList Initialize();

        public ProcessList Processes { get { return _Processes; } }
        public CalibrationState State { get { return _State; } }
        public Calibrator Calibrator { get { return _Calibrator; } }

        /// <summary>
        /// A step that returns false stops the loop and is retried on the next call. Returns true
        /// once all steps are done, and at once for an empty list.
        /// </summary>
        public bool Process()
        {
            while (_Current < _Processes.Count && _Processes[_Current].DoProcess(_Calibrator))
                _Current++;

            return _Current >= _Processes.Count;
        }

        public void OnFaceMove(GazeEventArgs e)
        {
            // Events go only to the current step and are dropped after the last step.
            if (_Current >= _Processes.Count)
                return;

            _Processes[_Current].OnFaceMove(e);
        }

        public void OnGazeClick(GazeClickEventArgs e)
        {
            if (_Current >= _Processes.Count)
                return;

            _Processes[_Current].OnGazeClick(e);
        }

        public void OnGazeClickElapsed(GazeClickElapsedEventArgs e)
        {
            if (_Current >= _Processes.Count)
                return;

            _Processes[_Current].OnGazeClickElapsed(e, this.Calibrator);
        }
    }
}
