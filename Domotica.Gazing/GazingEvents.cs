/*
 * Declares sender-plus-arguments handler signatures for the gaze click elapsed, gaze click, gaze
 * and image processed events.
 */
namespace Domotica.Gazing
{
    public delegate void GazeClickElapsedEventHandler(object sender, GazeClickElapsedEventArgs e);
    public delegate void GazeClickEventHandler(object sender, GazeClickEventArgs e);
    public delegate void GazeEventHandler(object sender, GazeEventArgs e);
    public delegate void ImageProcessedEventHandler(object sender, ImageProcessedEventArgs e);

}
