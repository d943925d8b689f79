using Emgu.CV;
using Emgu.CV.Structure;

namespace Domotica.Gazing
{
    /// <summary>
    /// Wraps one grayscale frame and finds its faces lazily, at most once per instance.
    /// </summary>
    internal class FaceTracker
    {
        private readonly Image<Gray, byte> _GrayImage;
        private FaceList _Faces;

        public FaceTracker(Image<Gray, byte> grayImage)
        {
            _GrayImage = grayImage;
        }

        public Image<Gray, byte> GrayImage
        {
            get
            {
                return _GrayImage;
            }
        }

        public FaceList Faces
        {
            get
            {
                // Detection runs on first access only; later reads reuse the same list.
                if (_Faces == null)
                {
                    _Faces = FaceRecognizer.FindFaces(GrayImage);
                }
                return _Faces;
            }
        }

        public bool HasOneFace()
        {
            // Requires exactly one face with both eyes, so the eye rectangles can be used without
            // null checks.
            return Faces.Count == 1 && Faces[0].LeftEye != null && Faces[0].RightEye != null;
        }

        public void DrawFaces(Image<Bgr, byte> image)
        {
            foreach(var f in Faces)
            {
                f.Draw(image);
            }
        }

        public void DrawAllEyes(Image<Bgr, byte> image)
        {
            foreach (var f in Faces)
            {
                f.DrawAllEyes(image);
            }
        }

        public void DrawEyes(Image<Bgr, byte> image)
        {
            foreach (var f in Faces)
            {
                f.DrawEyes(image);
            }
        }
    }
}
