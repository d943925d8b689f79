/*
 * Holds one detected eye as a rectangle in frame coordinates plus a side label. It can shrink that
 * rectangle, outline it on a color image, or crop it out of a gray or color image.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;

namespace Domotica.Gazing
{
    public class Eye
    {
        public Eye(Rectangle rect, EyePosition position)
        {
            this.Rectangle = rect;
            this.Position = position;
        }
        public Rectangle Rectangle
        {
            get;
            set;
        }
        public Rectangle CalculateRectangle()
        {
            // Returns the centered inner half of the rectangle. For example, (100,40,40,20) gives
            // (110,45,20,10), and integer division truncates odd sizes.
            return new Rectangle(this.Rectangle.X + this.Rectangle.Width / 4, this.Rectangle.Y + this.Rectangle.Height / 4, this.Rectangle.Width / 2, this.Rectangle.Height / 2);
        }
        public EyePosition Position
        {
            get;
            set;
        }
        public void Draw(Image<Bgr, byte> image)
        {
            // Unknown, or any other position, keeps the gray outline.
            Color color = Color.Gray;
            switch (this.Position)
            {
                case EyePosition.Right:
                    color = Color.Green;
                    break;
                case EyePosition.Left:
                    color = Color.Yellow;
                    break;
            }
            image.Draw(this.Rectangle, new Bgr(color), 2);
        }
        public Image<Gray, byte> GetImage(Image<Gray, byte> image)
        {
            // Returns a new image cropped to the eye rectangle.
            return image.Copy(this.Rectangle);
        }
        public Image<Bgr, byte> GetImage(Image<Bgr, byte> image)
        {
            return image.Copy(this.Rectangle);
        }
    }
}
