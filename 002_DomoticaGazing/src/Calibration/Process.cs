namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// One step of a calibration script; DoProcess returns true when the step is done.
    /// </summary>
    abstract class Process
    {
        public abstract bool DoProcess(Calibrator calibrator);

        public virtual void OnFaceMove(GazeEventArgs e)
        {

        }

        public virtual void OnGazeClick(GazeClickEventArgs e)
        {
        }

        public virtual void OnGazeClickElapsed(GazeClickElapsedEventArgs args, Calibrator calibrator)
        {

        }
    }
}
