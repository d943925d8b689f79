/*
 * Flags that choose which face and eye overlays are drawn, with each value on its own bit.
 */
using System;

namespace Domotica.Gazing
{
    [Flags]
    public enum DrawFace
    {
        None = 0,
        FaceTracking = 1 << 0,
        EyeTracking = 1 << 1,
        FaceFeatures = 1 << 2,
        EyeFeatures = 1 << 3,
        FaceBox = 1 << 4,
        EyeBox = 1 << 5,
        /// <summary>
        /// Sets bits 0 to 5 at once, so All equals 63.
        /// </summary>
        All = FaceTracking | EyeTracking | FaceFeatures | EyeFeatures | FaceBox | EyeBox,
    }
}
