using System.Collections.Generic;

namespace Domotica.Gazing.Calibration
{
    class CalibratorScreenList : List<CalibratorScreen>
    {
        /// <summary>
        /// Returns null when no screen is marked primary.
        /// </summary>
        public CalibratorScreen GetPrimary()
        {
            return this.Find(p => p.Screen.Primary);
        }
    }
}
