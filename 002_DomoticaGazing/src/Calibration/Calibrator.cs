using System;
using System.Windows.Forms;

namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Runs processors one after another from Application.Idle until all report done.
    /// </summary>
    internal class Calibrator
    {
        private int _Current;
        private CalibrationForm _Form;
        private ProcessorList _Processors;
        private CalibratorScreenList _ScreenList;
        private CalibrationState _State;
        private bool _Started = false;
        private readonly Config _Config;

        public Calibrator(Config config)
        {
            _Config = config;
        }
        
        public Config Config
        {
            get { return _Config; }
        }

        public bool Calibrated
        {
            get { return _Config.Calibrated; }
        }
        public CalibrationForm Form
        {
            get { return _Form; }
        }

        public CalibrationState State
        {
            get { return _State; }
        }

        public CalibratorScreenList ScreenList
        {
            get { return _ScreenList; }
        }

        public void Start()
        {
            // Both Start and Quick do nothing while a run is active, so Idle is never subscribed
            // twice.
            if (_Started)
            {
                return;
            }
            // The screen list must exist before the processors are built, since they may read it.
            MakeScreenList();

            Application.Idle += Process;

            _Form = new CalibrationForm();
            _Form.Show();
            _State = CalibrationState.Smoothing;
            
            _Processors = new ProcessorList
                              {
                                  new ScreensProcessor(this),
                                  new SmoothingProcessor(this)
                              };

            _Started = true;
        }

        public void Quick()
        {
            if (_Started)
            {
                return;
            }

            MakeScreenList();
            Application.Idle += Process;

            _Form = new CalibrationForm();
            _Form.Show();
            _State = CalibrationState.Smoothing;

            _Processors = new ProcessorList
                          {
                              new QuickProcessor(this)
                          };

            _Started = true;
        }

        /// <summary>
        /// Unsubscribes from Idle and marks the config calibrated, which also stops event
        /// forwarding.
        /// </summary>
        private void Finish()
        {
            _Form.Hide();
            Application.Idle -= Process;
            _Config.Calibrated = true;
        }

        /// <summary>
        /// Advances only when the current processor reports done; the call after the last one
        /// finishes the run.
        /// </summary>
        public void Process(object sender, EventArgs e)
        {
            if (_Current >= _Processors.Count)
            {
                Finish();
                return;
            }
            if (_Processors[_Current].Process())
            {
                _Current++;
            }
        }



        public void OnFaceMove(GazeEventArgs e)
        {
            // Events are ignored once calibrated or past the last processor, so the index is never
            // out of range.
            if (Calibrated || _Current >= _Processors.Count)
            {
                return;
            }
            _Processors[_Current].OnFaceMove(e);
        }

        public void OnGazeClick(GazeClickEventArgs e)
        {
            if (Calibrated || _Current >= _Processors.Count)
            {
                return;
            }
            _Processors[_Current].OnGazeClick(e);
        }

        private void MakeScreenList()
        {
            _ScreenList = new CalibratorScreenList();

            var screens = Screen.AllScreens;
            // Screen numbers follow the order of Screen.AllScreens.
            for (var i = 0; i < screens.Length; i++)
            {
                _ScreenList.Add(new CalibratorScreen(i, screens[i]));
            }
        }

        public void OnGazeClickedElapsed(GazeClickElapsedEventArgs e)
        {
            if (Calibrated || _Current >= _Processors.Count)
            {
                return;
            }
            _Processors[_Current].OnGazeClickElapsed(e);
        }
    }
}
