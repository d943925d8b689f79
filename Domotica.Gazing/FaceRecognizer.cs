/*
 * Finds faces in a grayscale frame with one Haar cascade, then searches each face region for eyes
 * with a second cascade. Eye hits come back relative to the face, so they are shifted into frame
 * coordinates and labeled by which half of an upper face band they fall in. Both cascades load
 * once, from relative file paths, when the class is first used.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Drawing;

namespace Domotica.Gazing
{
    internal class FaceRecognizer
    {
        private static readonly HaarCascade HaarFace;
        private static readonly HaarCascade HaarEye;

        static FaceRecognizer()
        {
            HaarFace = new HaarCascade(@"Recognition\haarcascade_frontalface_alt_tree.xml");
            HaarEye = new HaarCascade(@"Recognition\haarcascade_eye.xml");
        }

        public static FaceList FindFaces(Image<Gray, byte> gray)
        {
            FaceList faces = new FaceList();
            // The arguments are scale step 1.1, minimum neighbours 1, Canny pruning, and a 20x20
            // minimum size. Index 0 takes the hits for the image's single channel.
            var detectedFaces = gray.DetectHaarCascade(HaarFace, 1.1, 1, HAAR_DETECTION_TYPE.DO_CANNY_PRUNING, new Size(20, 20));
            foreach (var face in detectedFaces[0])
            {
                Face f = new Face(face.rect);
                faces.Add(f);
                // Setting the ROI limits the eye search to the face. It is cleared afterward so
                // the caller gets the full image back.
                gray.ROI = face.rect;
                var detectedEye = gray.DetectHaarCascade(HaarEye, 1.1, 1, HAAR_DETECTION_TYPE.DO_CANNY_PRUNING, new Size(20, 20));
                gray.ROI = Rectangle.Empty;

                // The band starts 20% down the face and is 40% tall. For example, a face 100
                // pixels high at Y=50 gives a band from 70 to 110.
                int bandTop = face.rect.Height * 2 / 10;

                int halfWidth = face.rect.Width / 2;

                Rectangle topLeft = new Rectangle(face.rect.X, face.rect.Y + bandTop, halfWidth, bandTop * 2);
                Rectangle topRight = new Rectangle(face.rect.X + halfWidth, face.rect.Y + bandTop, halfWidth, bandTop * 2);



                foreach (MCvAvgComp itemRect in detectedEye[0])
                {
                    Rectangle inFace = itemRect.rect;
                    Rectangle inFrame = new Rectangle(inFace.X + face.rect.X, inFace.Y + face.rect.Y, inFace.Width, inFace.Height);
                    EyePosition position = EyePosition.Unknown;
                    // An eye wholly inside the band's left half is labeled Right, and one inside
                    // the right half is labeled Left. An eye crossing the midline or leaving the
                    // band stays Unknown but is still added.
                    if (topLeft.Contains(inFrame))
                    {
                        position = EyePosition.Right;
                    }
                    else if (topRight.Contains(inFrame))
                    {
                        position = EyePosition.Left;
                    }
                    var eye = new Eye(inFrame, position);
                    f.Eyes.Add(eye);
                }
            }
            return faces;
        }
    }
}
