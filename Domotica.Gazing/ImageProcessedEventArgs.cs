/*
 * Event data holding the same image object that Gaze.CurrentImage referred to when the event was
 * raised, which is the previous frame if the latest read failed.
 */
namespace Domotica.Gazing
{
    using System.Runtime.CompilerServices;

    public class ImageProcessedEventArgs
    {
        readonly Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> _CurrentImage;
        internal ImageProcessedEventArgs(Gaze gaze)
        {
            _CurrentImage = gaze.CurrentImage;
        }

        public Emgu.CV.Image<Emgu.CV.Structure.Bgr, byte> CurrentImage
        {
            get { return _CurrentImage; }
        }
    }
}
