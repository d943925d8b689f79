/*
 * A plain list of Processor objects that adds no members of its own.
 */
using System.Collections.Generic;

namespace Domotica.Gazing.Calibration
{
    internal class ProcessorList : List<Processor>
    {
        public ProcessorList() : base()
        {
        }
    }
}
