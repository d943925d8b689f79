/*
 * A plain list of Eye objects that adds no members of its own.
 */
using System.Collections.Generic;

namespace Domotica.Gazing
{
    public class EyeList : List<Eye>
    {
        public EyeList() : base()
        {
        }
    }
}
