/*
 * Lists calibration stages; values run from 0 to 3 in declaration order.
 */
namespace Domotica.Gazing.Calibration
{
    public enum CalibrationState
    {
        Smoothing,
        Screens,
        GazeClick,
        Done
    }
}
