namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Receives the click arguments when a ProcessGazeClick step fires.
    /// </summary>
    delegate void ProcessGazeClickCallBack(GazeClickEventArgs args);
}
