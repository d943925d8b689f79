/*
 * Runs a calibration as an ordered list of steps that a subclass builds in Initialize. The steps
 * are handled one at a time through a shared index. Each call to Process moves that index forward.
 * Face and gaze events go only to the step at that index. Once every step has finished, Process
 * keeps returning true and events are ignored.
 */
namespace Domotica.Gazing.Calibration
{
    internal abstract class Processor
    {
        private readonly Calibrator _Calibrator;
        private readonly CalibrationState _State;
        private readonly ProcessList _Processes;
        private int _Current;

        protected abstract ProcessList Initialize();

        protected Processor(Calibrator calibrator, CalibrationState state)
        {
            // Calibrator must be set before Initialize runs, because a subclass such as
            // QuickProcessor reads this.Calibrator while building its list. State is still unset
            // at that point.
            _Calibrator = calibrator;
            _Processes = this.Initialize();
            _State = state;
            _Current = 0;
        }

        public ProcessList Processes { get { return _Processes; } }

        public CalibrationState State { get { return _State; } }

        public Calibrator Calibrator { get { return _Calibrator; } }

        public bool Process()
        {
            // Finished steps are passed in a single call while DoProcess returns true. A step that
            // returns false stops the loop and is run again on the next call. The result is true
            // once the index passes the last step, and at once for an empty list.
            while (_Current < _Processes.Count &&
                _Processes[_Current].DoProcess(_Calibrator))
            {
                _Current++;
            }
            return (_Current >= _Processes.Count);
        }

        public void OnFaceMove(GazeEventArgs e)
        {
            // Events arriving after the last step has finished are dropped.
            if (_Current >= _Processes.Count) { return; }
            _Processes[_Current].OnFaceMove(e);
        }

        public void OnGazeClick(GazeClickEventArgs e)
        {
            if (_Current >= _Processes.Count) { return; }
            _Processes[_Current].OnGazeClick(e);
        }

        public void OnGazeClickElapsed(GazeClickElapsedEventArgs e)
        {
            if (_Current >= _Processes.Count) { return; }
            _Processes[_Current].OnGazeClickElapsed(e, this.Calibrator);
        }
    }
}
