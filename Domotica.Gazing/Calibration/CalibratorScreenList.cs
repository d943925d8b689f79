/*
 * Holds calibrator screens as a list, and GetPrimary returns the first whose Screen is primary,
 * otherwise the default value.
 */
using System.Collections.Generic;

namespace Domotica.Gazing.Calibration
{
    internal class CalibratorScreenList :
        List<CalibratorScreen>
    {
        public CalibratorScreen GetPrimary() {
            return this.Find(p => p.Screen.Primary);
        }
    }
}
