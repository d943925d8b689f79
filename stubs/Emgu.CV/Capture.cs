// Stand-in for Emgu CV 2.x (Emgu.CV.Capture). The webcam is a device, so this plays the pictures of
// the folder named by the environment variable CAPTURE_FRAMES instead, in name order, over and over.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class Capture : IDisposable
    {
        private readonly string[] _Frames;
        private int _Next;

        public Capture(int camIndex)
        {
            string folder = Environment.GetEnvironmentVariable("CAPTURE_FRAMES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new NullReferenceException("Camera " + camIndex + ": no frame folder in CAPTURE_FRAMES");
            _Frames = Directory.GetFiles(folder)
                .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (_Frames.Length == 0)
                throw new NullReferenceException("Camera " + camIndex + ": no frames in " + folder);
        }

        public Image<Bgr, byte> QueryFrame()
        {
            string file = _Frames[_Next];
            _Next = (_Next + 1) % _Frames.Length;
            using (var bitmap = new Bitmap(file))
            {
                return new Image<Bgr, byte>(bitmap);
            }
        }

        public void Dispose()
        {
        }
    }
}
