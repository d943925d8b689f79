// Stand-in for Emgu CV 2.x (Image.GoodFeaturesToTrack, Image.FindCornerSubPix, OpticalFlow.PyrLK):
// corner features, their sub-pixel refinement and pyramidal Lucas-Kanade optical flow.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>
    /// Grey values of an image as floats, sampled between pixels by bilinear interpolation, with
    /// the border pixels repeated outside.
    /// </summary>
    internal class Plane
    {
        public readonly int Width, Height;
        public readonly float[] Values;

        public Plane(int width, int height, float[] values)
        {
            Width = width;
            Height = height;
            Values = values;
        }

        public Plane(int width, int height, byte[] gray)
            : this(width, height, gray.Select(v => (float)v).ToArray())
        {
        }

        public float At(int x, int y)
        {
            x = Math.Max(0, Math.Min(Width - 1, x));
            y = Math.Max(0, Math.Min(Height - 1, y));
            return Values[y * Width + x];
        }

        public float Sample(float x, float y)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            return (At(x0, y0) * (1 - fx) + At(x0 + 1, y0) * fx) * (1 - fy) + (At(x0, y0 + 1) * (1 - fx) + At(x0 + 1, y0 + 1) * fx) * fy;
        }

        /// <summary>
        /// Half the size, blurred first by the 5-tap kernel 1 4 6 4 1 in each direction.
        /// </summary>
        public Plane Half()
        {
            // The size is halved rounding down, unlike OpenCV's pyrDown, which rounds up; a width
            // of 5 gives 2 here and 3 there.
            int w = Math.Max(1, Width / 2), h = Math.Max(1, Height / 2);
            var rows = new float[w * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < w; x++)
                    rows[y * w + x] = (At(2 * x - 2, y) + 4 * At(2 * x - 1, y) + 6 * At(2 * x, y) + 4 * At(2 * x + 1, y) + At(2 * x + 2, y)) / 16;
            var blurred = new Plane(w, Height, rows);
            var values = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    values[y * w + x] = (blurred.At(x, 2 * y - 2) + 4 * blurred.At(x, 2 * y - 1) + 6 * blurred.At(x, 2 * y) + 4 * blurred.At(x, 2 * y + 1) + blurred.At(x, 2 * y + 2)) / 16;
            return new Plane(w, h, values);
        }
    }

    public partial class Image<TColor, TDepth>
    {
        internal Plane ToPlane()
        {
            return new Plane(Width, Height, GrayRegion());
        }

        /// <summary>
        /// Corners by the smaller eigenvalue of the gradient matrix summed over a blockSize window:
        /// local maxima of at least qualityLevel times the strongest, strongest first, none closer
        /// than minDistance to a stronger one kept, at most maxFeaturesPerChannel.
        /// </summary>
        public PointF[][] GoodFeaturesToTrack(int maxFeaturesPerChannel, double qualityLevel, double minDistance, int blockSize)
        {
            Plane p = ToPlane();
            int w = p.Width, h = p.Height;
            var gxx = new float[w * h];
            var gxy = new float[w * h];
            var gyy = new float[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float dx = (p.At(x + 1, y - 1) + 2 * p.At(x + 1, y) + p.At(x + 1, y + 1)) - (p.At(x - 1, y - 1) + 2 * p.At(x - 1, y) + p.At(x - 1, y + 1));
                    float dy = (p.At(x - 1, y + 1) + 2 * p.At(x, y + 1) + p.At(x + 1, y + 1)) - (p.At(x - 1, y - 1) + 2 * p.At(x, y - 1) + p.At(x + 1, y - 1));
                    gxx[y * w + x] = dx * dx;
                    gxy[y * w + x] = dx * dy;
                    gyy[y * w + x] = dy * dy;
                }
            }
            var eigen = new float[w * h];
            int r = blockSize / 2;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double a = 0, b = 0, c = 0;
                    for (int j = Math.Max(0, y - r); j <= Math.Min(h - 1, y + r); j++)
                        for (int i = Math.Max(0, x - r); i <= Math.Min(w - 1, x + r); i++)
                        {
                            a += gxx[j * w + i];
                            b += gxy[j * w + i];
                            c += gyy[j * w + i];
                        }
                    eigen[y * w + x] = (float)((a + c) / 2 - Math.Sqrt((a - c) * (a - c) / 4 + b * b));
                }
            }
            float threshold = (float)(eigen.DefaultIfEmpty(0).Max() * qualityLevel);
            var candidates = new List<int>();
            for (int y = 1; y < h - 1; y++)
            {
                for (int x = 1; x < w - 1; x++)
                {
                    float e = eigen[y * w + x];
                    if (e <= 0 || e < threshold)
                        continue;
                    bool peak = true;
                    for (int j = -1; j <= 1 && peak; j++)
                        for (int i = -1; i <= 1; i++)
                            if (eigen[(y + j) * w + x + i] > e)
                                peak = false;
                    if (peak)
                        candidates.Add(y * w + x);
                }
            }
            var kept = new List<PointF>();
            foreach (int i in candidates.OrderByDescending(i => eigen[i]))
            {
                var pt = new PointF(i % w, i / w);
                if (kept.Any(k => (k.X - pt.X) * (k.X - pt.X) + (k.Y - pt.Y) * (k.Y - pt.Y) < minDistance * minDistance))
                    continue;
                kept.Add(pt);
                if (kept.Count >= maxFeaturesPerChannel)
                    break;
            }
            // Always returns a single array taken from one grey plane, whereas Emgu CV gives one
            // array per channel of the image.
            return new[] { kept.ToArray() };
        }

        /// <summary>
        /// Moves each point in place to the spot where the gradients around it, within win and
        /// outside zeroZone, are orthogonal to their offsets from it.
        /// </summary>
        public void FindCornerSubPix(PointF[][] corners, Size win, Size zeroZone, MCvTermCriteria criteria)
        {
            Plane p = ToPlane();
            foreach (PointF[] points in corners)
            {
                for (int n = 0; n < points.Length; n++)
                {
                    PointF start = points[n], c = start;
                    for (int iter = 0; iter < criteria.max_iter; iter++)
                    {
                        double a = 0, b = 0, cc = 0, b1 = 0, b2 = 0;
                        for (int j = -win.Height; j <= win.Height; j++)
                        {
                            for (int i = -win.Width; i <= win.Width; i++)
                            {
                                if (Math.Abs(i) <= zeroZone.Width && Math.Abs(j) <= zeroZone.Height)
                                    continue;
                                double m = Math.Exp(-(i * i) / (double)(win.Width * win.Width)) * Math.Exp(-(j * j) / (double)(win.Height * win.Height));
                                float x = c.X + i, y = c.Y + j;
                                double gx = (p.Sample(x + 1, y) - p.Sample(x - 1, y)) / 2;
                                double gy = (p.Sample(x, y + 1) - p.Sample(x, y - 1)) / 2;
                                double xx = gx * gx * m, xy = gx * gy * m, yy = gy * gy * m;
                                a += xx;
                                b += xy;
                                cc += yy;
                                b1 += xx * x + xy * y;
                                b2 += xy * x + yy * y;
                            }
                        }
                        double det = a * cc - b * b;
                        if (Math.Abs(det) <= double.Epsilon)
                            break;
                        var next = new PointF((float)((cc * b1 - b * b2) / det), (float)((a * b2 - b * b1) / det));
                        double moved = (next.X - c.X) * (next.X - c.X) + (next.Y - c.Y) * (next.Y - c.Y);
                        c = next;
                        if (moved < criteria.epsilon * criteria.epsilon)
                            break;
                    }
                    if (Math.Abs(c.X - start.X) > win.Width || Math.Abs(c.Y - start.Y) > win.Height)
                        c = start;
                    points[n] = c;
                }
            }
        }
    }

    public static class OpticalFlow
    {
        /// <summary>
        /// Pyramidal Lucas-Kanade: each point is followed from prev to curr over level extra
        /// pyramid levels, coarse to fine, iterating on each until the criteria stop it, over a
        /// window reaching winSize from the point on each side. status is 0 for a point that left
        /// the image or whose window has no usable gradient; trackError is the square root of the
        /// sum of squared grey differences between its window in prev and in curr.
        /// </summary>
        public static void PyrLK(Image<Gray, byte> prev, Image<Gray, byte> curr, PointF[] prevFeatures, Size winSize, int level, MCvTermCriteria criteria, out PointF[] currFeature, out byte[] status, out float[] trackError)
        {
            var prevPyramid = new List<Plane> { prev.ToPlane() };
            var currPyramid = new List<Plane> { curr.ToPlane() };
            for (int l = 1; l <= level; l++)
            {
                prevPyramid.Add(prevPyramid[l - 1].Half());
                currPyramid.Add(currPyramid[l - 1].Half());
            }
            int hw = winSize.Width, hh = winSize.Height;
            int count = (2 * hw + 1) * (2 * hh + 1);
            currFeature = new PointF[prevFeatures.Length];
            status = new byte[prevFeatures.Length];
            trackError = new float[prevFeatures.Length];
            for (int n = 0; n < prevFeatures.Length; n++)
            {
                bool lost = false;
                float dx = 0, dy = 0;
                for (int l = level; l >= 0 && !lost; l--)
                {
                    Plane I = prevPyramid[l], J = currPyramid[l];
                    float px = prevFeatures[n].X / (1 << l), py = prevFeatures[n].Y / (1 << l);
                    double a = 0, b = 0, c = 0;
                    var ix = new float[count];
                    var iy = new float[count];
                    var iv = new float[count];
                    int k = 0;
                    for (int j = -hh; j <= hh; j++)
                        for (int i = -hw; i <= hw; i++, k++)
                        {
                            ix[k] = (I.Sample(px + i + 1, py + j) - I.Sample(px + i - 1, py + j)) / 2;
                            iy[k] = (I.Sample(px + i, py + j + 1) - I.Sample(px + i, py + j - 1)) / 2;
                            iv[k] = I.Sample(px + i, py + j);
                            a += ix[k] * ix[k];
                            b += ix[k] * iy[k];
                            c += iy[k] * iy[k];
                        }
                    double minEigen = ((a + c) / 2 - Math.Sqrt((a - c) * (a - c) / 4 + b * b)) / count;
                    if (minEigen < 0.01)
                    {
                        lost = true;
                        break;
                    }
                    double det = a * c - b * b;
                    for (int iter = 0; iter < criteria.max_iter; iter++)
                    {
                        double bx = 0, by = 0;
                        k = 0;
                        for (int j = -hh; j <= hh; j++)
                            for (int i = -hw; i <= hw; i++, k++)
                            {
                                double diff = iv[k] - J.Sample(px + dx + i, py + dy + j);
                                bx += diff * ix[k];
                                by += diff * iy[k];
                            }
                        float sx = (float)((c * bx - b * by) / det), sy = (float)((a * by - b * bx) / det);
                        dx += sx;
                        dy += sy;
                        if (sx * sx + sy * sy < criteria.epsilon * criteria.epsilon)
                            break;
                    }
                    if (l > 0)
                    {
                        dx *= 2;
                        dy *= 2;
                    }
                }
                var p = new PointF(prevFeatures[n].X + dx, prevFeatures[n].Y + dy);
                currFeature[n] = p;
                Plane I0 = prevPyramid[0], J0 = currPyramid[0];
                if (lost || float.IsNaN(p.X) || float.IsNaN(p.Y) || p.X < 0 || p.Y < 0 || p.X > J0.Width - 1 || p.Y > J0.Height - 1)
                    continue;
                status[n] = 1;
                float error = 0;
                for (int j = -hh; j <= hh; j++)
                    for (int i = -hw; i <= hw; i++)
                    {
                        float diff = I0.Sample(prevFeatures[n].X + i, prevFeatures[n].Y + j) - J0.Sample(p.X + i, p.Y + j);
                        error += diff * diff;
                    }
                trackError[n] = (float)Math.Sqrt(error);
            }
        }
    }
}
