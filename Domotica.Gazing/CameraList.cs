/*
 * A plain list of Camera objects that adds no members of its own.
 */
using System.Collections.Generic;

namespace Domotica.Gazing
{
    internal class CameraList : List<Camera>
    {
        public CameraList() : base()
        {
        }
    }
}
