// Stand-in for Emgu CV 2.x (Emgu.CV.Structure, Emgu.CV.CvEnum): the colour and result types the
// project uses.
using System.Drawing;

namespace Emgu.CV
{
    /// <summary>
    /// A pixel colour type: how many channels it has and its value in each.
    /// </summary>
    public interface IColor
    {
        int Dimension { get; }
        double[] Values { get; }
    }
}

namespace Emgu.CV.Structure
{
    public struct Bgr : IColor
    {
        public double Blue, Green, Red;

        public Bgr(Color color)
        {
            Blue = color.B;
            Green = color.G;
            Red = color.R;
        }

        public int Dimension { get { return 3; } }
        public double[] Values { get { return new[] { Blue, Green, Red }; } }
    }

    public struct Gray : IColor
    {
        public double Intensity;

        public int Dimension { get { return 1; } }
        public double[] Values { get { return new[] { Intensity }; } }
    }

    /// <summary>
    /// One detected object: its rectangle and how many raw hits were grouped into it.
    /// </summary>
    public struct MCvAvgComp
    {
        public Rectangle rect;
        public int neighbors;
    }

    /// <summary>
    /// Stops an iteration after max_iter steps or once a step moves less than epsilon.
    /// </summary>
    public struct MCvTermCriteria
    {
        public int max_iter;
        public double epsilon;

        public MCvTermCriteria(int maxIteration, double eps)
        {
            max_iter = maxIteration;
            epsilon = eps;
        }
    }
}

namespace Emgu.CV.CvEnum
{
    public enum HAAR_DETECTION_TYPE
    {
        DO_CANNY_PRUNING = 1
    }
}
