/*
 * Drives calibration as a chain of processors stepped from the WinForms Application.Idle event.
 * Start or Quick builds the screen list, shows a CalibrationForm and subscribes Process. On each
 * idle call the current processor works until it reports completion, and then the next one takes
 * over. Gaze events are forwarded only to the current processor. Once the chain is exhausted,
 * Finish hides the form, unsubscribes and sets Config.Calibrated, which also stops the forwarding.
 */
namespace Domotica.Gazing.Calibration
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    class Calibrator
    {
        private readonly Config _Config;

        /// <summary>
        /// Index of the running processor; it only grows and is never reset.
        /// </summary>
        private int _Current;
        private CalibrationForm _Form;
        private ProcessorList _Processors;
        private CalibratorScreenList _ScreenList;
        private CalibrationState _State;
        private bool _Started;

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

        #region Main Process

        /// <summary>
        /// Full calibration runs screens, then smoothing, then the finish step, with the config
        /// uncalibrated until Finish. _Started is never cleared here, so after one start both Start
        /// and Quick return at once.
        /// </summary>
        public void Start()
        {
            if (_Started) return;
            _Config.Calibrated = false;
            MakeScreenList();
            Application.Idle += Process;

            _Form = new CalibrationForm();
            _Form.Show();
            _State = CalibrationState.Smoothing;

            _Processors = new ProcessorList
                              {
                                  new ScreensProcessor(this),
                                  new SmoothingProcessor(this),
                                  new DoneProcessor(this)
                              };
            _Started = true;
        }

        /// <summary>
        /// Same setup as Start but with a one-processor chain, and it leaves Config.Calibrated
        /// unchanged. Gaze calls this on every frame while uncalibrated, so only the _Started guard
        /// keeps it from rebuilding.
        /// </summary>
        public void Quick()
        {
            if (_Started) return;
        
            MakeScreenList();
            Application.Idle += Process;

            _Form = new CalibrationForm();
            _Form.Show();
            _State = CalibrationState.Smoothing;

            _Processors = new ProcessorList
                              {
                                  new QuickProcessor(this),
                              };
            _Started = true;
        }

        /// <summary>
        /// Runs on the first idle event after the last processor completes; removing the handler
        /// keeps it from running on later idle events.
        /// </summary>
        private void Finish()
        {
            _Form.Hide();
            Application.Idle -= Process;
            _Config.Calibrated = true;
        }

        /// <summary>
        /// A processor returning true advances on the following idle event, so a chain of three
        /// needs at least four idle calls before Finish runs: three to advance past each processor,
        /// then one for Finish.
        /// </summary>
        public void Process(object sender, EventArgs e)
        {
            if (_Current >= _Processors.Count)
            {
                Finish();
            }
            else if (_Processors[_Current].Process())
            {
                _Current++;
            }
        }

        #endregion

        public void OnFaceMove(GazeEventArgs e)
        {
            // Calibrated is tested first, so when the loaded config is already calibrated this
            // returns before touching _Processors, which stays null until Start or Quick runs.
            if (Calibrated || _Current >= _Processors.Count)
                return;

            _Processors[_Current].OnFaceMove(e);
        }
        public void OnGazeClick(GazeClickEventArgs e)
        {
            if (Calibrated || _Current >= _Processors.Count)
                return;

            _Processors[_Current].OnGazeClick(e);
        }

        private void MakeScreenList()
        {
            _ScreenList = new CalibratorScreenList();

            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                _ScreenList.Add(new CalibratorScreen(i, screens[i]));
            }

        }

        public void OnGazeClickedElapsed(GazeClickElapsedEventArgs e)
        {
            if (Calibrated || _Current >= _Processors.Count)
                return;

            _Processors[_Current].OnGazeClickElapsed(e);
        }
    }
}
