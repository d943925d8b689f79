namespace Domotica.Gazing
{
    using Emgu.CV;
    using System;
    using System.Drawing;

    /// <summary>
    /// A camera read as plain bitmaps of a chosen size, from the same capture device as Gaze's
    /// Capture path.
    /// </summary>
    internal class Camera : IDisposable
    {
        private readonly Capture _Capture;

        private Camera(int number)
        {
            _Capture = new Capture(number);
            CaptureWidth = 320;
            CaptureHeight = 240;
        }

        public static Camera GetCamera(int number)
        {
            return new Camera(number);
        }

        public int CaptureWidth { get; set; }
        public int CaptureHeight { get; set; }

        /// <summary>
        /// The current picture scaled to CaptureWidth by CaptureHeight, or null when the device
        /// gives none.
        /// </summary>
        public Bitmap GetCurrentImage()
        {
            var frame = _Capture.QueryFrame();
            if (frame == null)
                return null;
            using (Bitmap bitmap = frame.ToBitmap())
            {
                return new Bitmap(bitmap, CaptureWidth, CaptureHeight);
            }
        }

        public void Dispose()
        {
            _Capture.Dispose();
        }
    }
}
