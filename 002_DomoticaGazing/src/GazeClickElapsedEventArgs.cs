namespace Domotica.Gazing
{
    /// <summary>
    /// Carries the dwell time so far, in milliseconds, toward a gaze click.
    /// </summary>
    public class GazeClickElapsedEventArgs
    {
        private int _Elapsed;

        internal GazeClickElapsedEventArgs(int elapsed)
        {
            _Elapsed = elapsed;
        }

        public int Elapsed
        {
            get { return _Elapsed; }
        }
    }
}
