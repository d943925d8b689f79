using System.Collections.Generic;

namespace Domotica.Gazing.Calibration
{
    /// <summary>
    /// Ordered calibration steps.
    /// </summary>
    class ProcessList : List<Process>
    {

    }
}
