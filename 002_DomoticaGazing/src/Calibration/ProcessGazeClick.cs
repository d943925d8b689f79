namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Waits until a gaze click arrives, then clears the bottom text.
    /// </summary>
    class ProcessGazeClick : Process
    {
        private bool _Clicked = false;
        private readonly ProcessGazeClickCallBack _Callback;

        public ProcessGazeClick(ProcessGazeClickCallBack callback)
        {
            _Callback = callback;
        }

        public override bool DoProcess(Calibrator calibrator)
        {
            if (_Clicked)
            {
                calibrator.Form.SetBottomText("");
            }
            return _Clicked;
        }

        /// <summary>
        /// The callback runs before the step is marked done, so it can record the tracking point.
        /// </summary>
        public override void OnGazeClick(GazeClickEventArgs e)
        {
            if (_Callback != null)
            {
                _Callback(e);
            }
            _Clicked = true;
        }

        public override void OnGazeClickElapsed(GazeClickElapsedEventArgs e, Calibrator calibrator)
        {
            // Integer division shows whole seconds, e.g. 2500 ms shows 2.
            calibrator.Form.SetMiddleText((e.Elapsed / 1000).ToString());
        }

    }
}
