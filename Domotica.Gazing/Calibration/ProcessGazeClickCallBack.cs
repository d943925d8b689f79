/*
 * Defines a callback that takes a gaze click's event arguments and returns nothing.
 */
namespace Domotica.Gazing.Calibration
{
    public delegate void ProcessGazeClickCallBack(GazeClickEventArgs e);
}
