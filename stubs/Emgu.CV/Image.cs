// Stand-in for Emgu CV 2.x (Emgu.CV.Image): an 8-bit image with one (Gray) or three (Bgr) channels,
// a region of interest, conversion, histogram equalisation and simple drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Emgu.CV
{
    public partial class Image<TColor, TDepth>
        where TColor : struct, IColor
        where TDepth : struct
    {
        private readonly int _Width;
        private readonly int _Height;
        private readonly int _Channels;
        private readonly byte[] _Data;
        private Rectangle _Roi = Rectangle.Empty;

        public Image(int width, int height)
        {
            _Width = width;
            _Height = height;
            _Channels = new TColor().Dimension;
            _Data = new byte[width * height * _Channels];
        }

        public Image(Bitmap bitmap)
            : this(bitmap.Width, bitmap.Height)
        {
            using (var copy = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(copy))
                {
                    g.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
                }
                var data = copy.LockBits(new Rectangle(0, 0, _Width, _Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var row = new byte[_Width * 3];
                for (int y = 0; y < _Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < _Width; x++)
                    {
                        if (_Channels == 3)
                            Array.Copy(row, x * 3, _Data, (y * _Width + x) * 3, 3);
                        else
                            _Data[y * _Width + x] = Luminance(row[x * 3], row[x * 3 + 1], row[x * 3 + 2]);
                    }
                }
                copy.UnlockBits(data);
            }
        }

        public int Width { get { return Roi().Width; } }
        public int Height { get { return Roi().Height; } }

        /// <summary>
        /// While set, the calls below work inside this rectangle and take and give coordinates
        /// relative to it. Rectangle.Empty means the whole image.
        /// </summary>
        public Rectangle ROI
        {
            get { return _Roi; }
            set { _Roi = value == Rectangle.Empty ? value : Rectangle.Intersect(value, new Rectangle(0, 0, _Width, _Height)); }
        }

        private Rectangle Roi()
        {
            return _Roi == Rectangle.Empty ? new Rectangle(0, 0, _Width, _Height) : _Roi;
        }

        private static byte Luminance(int b, int g, int r)
        {
            return (byte)Math.Min(255, (int)(0.114 * b + 0.587 * g + 0.299 * r + 0.5));
        }

        /// <summary>
        /// The region of interest as grey values, row by row.
        /// </summary>
        internal byte[] GrayRegion()
        {
            Rectangle r = Roi();
            var gray = new byte[r.Width * r.Height];
            for (int y = 0; y < r.Height; y++)
            {
                for (int x = 0; x < r.Width; x++)
                {
                    int i = (r.Y + y) * _Width + r.X + x;
                    gray[y * r.Width + x] = _Channels == 1 ? _Data[i] : Luminance(_Data[i * 3], _Data[i * 3 + 1], _Data[i * 3 + 2]);
                }
            }
            return gray;
        }

        /// <summary>
        /// The region of interest in grey, the one conversion the project makes.
        /// </summary>
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct, IColor
            where TOtherDepth : struct
        {
            // Unlike Emgu CV, whose Convert changes to the requested colour type, this stub always
            // fills the result with grey values of the region of interest, whatever TOtherColor
            // is.
            var result = new Image<TOtherColor, TOtherDepth>(Width, Height);
            Array.Copy(GrayRegion(), result._Data, result._Data.Length);
            return result;
        }

        /// <summary>
        /// Spreads the grey levels of the region of interest over 0..255 by their cumulative
        /// histogram.
        /// </summary>
        public void _EqualizeHist()
        {
            Rectangle r = Roi();
            var hist = new int[256];
            byte[] gray = GrayRegion();
            foreach (byte v in gray)
                hist[v]++;
            int first = 0;
            while (first < 255 && hist[first] == 0)
                first++;
            // When the region holds a single grey level, rest is zero, the loop below never runs
            // and lut stays all zero, so the region turns black; OpenCV's histogram equalisation
            // leaves such an image unchanged.
            int rest = gray.Length - hist[first];
            var lut = new byte[256];
            int sum = 0;
            for (int i = first + 1; i < 256 && rest > 0; i++)
            {
                sum += hist[i];
                lut[i] = (byte)Math.Round(sum * 255.0 / rest);
            }
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                    for (int c = 0; c < _Channels; c++)
                    {
                        int i = ((r.Y + y) * _Width + r.X + x) * _Channels + c;
                        _Data[i] = lut[_Channels == 1 ? _Data[i] : gray[y * r.Width + x]];
                    }
        }

        /// <summary>
        /// A new image holding the given rectangle of the region of interest.
        /// </summary>
        public Image<TColor, TDepth> Copy(Rectangle rectangle)
        {
            Rectangle r = Roi();
            rectangle = Rectangle.Intersect(new Rectangle(rectangle.X + r.X, rectangle.Y + r.Y, rectangle.Width, rectangle.Height), r);
            var result = new Image<TColor, TDepth>(rectangle.Width, rectangle.Height);
            for (int y = 0; y < rectangle.Height; y++)
                Array.Copy(_Data, ((rectangle.Y + y) * _Width + rectangle.X) * _Channels, result._Data, y * rectangle.Width * _Channels, rectangle.Width * _Channels);
            return result;
        }

        private void SetPixel(int x, int y, double[] color)
        {
            Rectangle r = Roi();
            if (x < 0 || y < 0 || x >= r.Width || y >= r.Height)
                return;
            int i = ((r.Y + y) * _Width + r.X + x) * _Channels;
            for (int c = 0; c < _Channels; c++)
                _Data[i + c] = (byte)Math.Max(0, Math.Min(255, color[Math.Min(c, color.Length - 1)]));
        }

        private void DrawLine(Point a, Point b, double[] color, int thickness)
        {
            int steps = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
            int from = -(thickness - 1) / 2;
            for (int s = 0; s <= steps; s++)
            {
                int x = steps == 0 ? a.X : a.X + (int)Math.Round((b.X - a.X) * (double)s / steps);
                int y = steps == 0 ? a.Y : a.Y + (int)Math.Round((b.Y - a.Y) * (double)s / steps);
                for (int dy = from; dy < from + thickness; dy++)
                    for (int dx = from; dx < from + thickness; dx++)
                        SetPixel(x + dx, y + dy, color);
            }
        }

        /// <summary>
        /// A thickness below one draws nothing in this stub, whereas OpenCV fills a rectangle drawn
        /// with a negative thickness.
        /// </summary>
        public void Draw(Rectangle rect, TColor color, int thickness)
        {
            DrawPolyline(new[] { rect.Location, new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom), new Point(rect.Left, rect.Bottom) }, true, color, thickness);
        }

        public void DrawPolyline(Point[] pts, bool isClosed, TColor color, int thickness)
        {
            double[] values = color.Values;
            for (int i = 0; i + 1 < pts.Length; i++)
                DrawLine(pts[i], pts[i + 1], values, thickness);
            if (isClosed && pts.Length > 1)
                DrawLine(pts[pts.Length - 1], pts[0], values, thickness);
        }

        public Bitmap ToBitmap()
        {
            Rectangle r = Roi();
            // This stub always returns a 24-bit colour bitmap, repeating a single grey channel
            // three times; Emgu CV gives an 8-bit indexed bitmap for a grey byte image.
            var bitmap = new Bitmap(r.Width, r.Height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var row = new byte[r.Width * 3];
            for (int y = 0; y < r.Height; y++)
            {
                for (int x = 0; x < r.Width; x++)
                    for (int c = 0; c < 3; c++)
                        row[x * 3 + c] = _Data[((r.Y + y) * _Width + r.X + x) * _Channels + Math.Min(c, _Channels - 1)];
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }
}
