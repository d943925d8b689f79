// Stand-in for Emgu CV 2.x (Emgu.CV.HaarCascade and Image.DetectHaarCascade): reads OpenCV's
// boosted Haar cascade XML and runs it over every window position and scale.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class HaarCascade
    {
        internal readonly Size WindowSize;
        // Stages end at StageEnd[s] in the weak classifiers; weak classifier k has its tree nodes
        // from WeakNode[k] and its leaves from WeakLeaf[k]; a child index of 0 or less is leaf -index.
        internal readonly int[] StageEnd, WeakNode, WeakLeaf, NodeFeature, NodeLeft, NodeRight;
        internal readonly double[] StageThreshold, NodeThreshold, Leaves;
        // Feature f has the rectangles (x, y, width, height, weight) in Rects[f].
        internal readonly double[][] Rects;

        public HaarCascade(string fileName)
        {
            XElement cascade = XDocument.Load(fileName).Root.Element("cascade");
            WindowSize = new Size(int.Parse(cascade.Element("width").Value), int.Parse(cascade.Element("height").Value));
            var stages = cascade.Element("stages").Elements("_").ToArray();
            var weaks = stages.SelectMany(s => s.Element("weakClassifiers").Elements("_")).ToArray();
            StageThreshold = stages.Select(s => Number(s.Element("stageThreshold").Value)).ToArray();
            StageEnd = new int[stages.Length];
            for (int s = 0, end = 0; s < stages.Length; s++)
                StageEnd[s] = end += stages[s].Element("weakClassifiers").Elements("_").Count();
            double[][] nodes = weaks.Select(w => Numbers(w.Element("internalNodes").Value)).ToArray();
            double[][] leaves = weaks.Select(w => Numbers(w.Element("leafValues").Value)).ToArray();
            WeakNode = new int[weaks.Length];
            WeakLeaf = new int[weaks.Length];
            for (int k = 1; k < weaks.Length; k++)
            {
                WeakNode[k] = WeakNode[k - 1] + nodes[k - 1].Length / 4;
                WeakLeaf[k] = WeakLeaf[k - 1] + leaves[k - 1].Length;
            }
            double[] all = nodes.SelectMany(n => n).ToArray();
            NodeLeft = Enumerable.Range(0, all.Length / 4).Select(i => (int)all[i * 4]).ToArray();
            NodeRight = Enumerable.Range(0, all.Length / 4).Select(i => (int)all[i * 4 + 1]).ToArray();
            NodeFeature = Enumerable.Range(0, all.Length / 4).Select(i => (int)all[i * 4 + 2]).ToArray();
            NodeThreshold = Enumerable.Range(0, all.Length / 4).Select(i => all[i * 4 + 3]).ToArray();
            Leaves = leaves.SelectMany(l => l).ToArray();
            Rects = cascade.Element("features").Elements("_")
                .Select(f => f.Element("rects").Elements("_").SelectMany(r => Numbers(r.Value)).ToArray()).ToArray();
        }

        private static double Number(string text)
        {
            return double.Parse(text.Trim(), CultureInfo.InvariantCulture);
        }

        private static double[] Numbers(string text)
        {
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray();
        }
    }

    public partial class Image<TColor, TDepth>
    {
        /// <summary>
        /// Runs the cascade over every window from the larger of minSize and the cascade's window up
        /// to the region of interest, growing by scaleFactor, and groups overlapping hits: a group
        /// of more than minNeighbors hits is reported once, as the average of its rectangles, unless
        /// it lies inside a stronger one.
        /// DO_CANNY_PRUNING skips windows with few edge pixels.
        /// </summary>
        public MCvAvgComp[][] DetectHaarCascade(HaarCascade haarObj, double scaleFactor, int minNeighbors, HAAR_DETECTION_TYPE flag, Size minSize)
        {
            int w = Width, h = Height, stride = w + 1;
            byte[] gray = GrayRegion();
            // Integral images of the values, their squares and the edge pixels (a Sobel response
            // over 100).
            var sum = new int[stride * (h + 1)];
            var sqsum = new long[stride * (h + 1)];
            var edges = new int[stride * (h + 1)];
            for (int y = 0; y < h; y++)
            {
                int row = 0, edgeRow = 0;
                long sqrow = 0;
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x, v = gray[i];
                    row += v;
                    sqrow += v * v;
                    if (x > 0 && y > 0 && x < w - 1 && y < h - 1)
                    {
                        int gx = gray[i - w + 1] + 2 * gray[i + 1] + gray[i + w + 1] - gray[i - w - 1] - 2 * gray[i - 1] - gray[i + w - 1];
                        int gy = gray[i + w - 1] + 2 * gray[i + w] + gray[i + w + 1] - gray[i - w - 1] - 2 * gray[i - w] - gray[i - w + 1];
                        if (Math.Abs(gx) + Math.Abs(gy) > 100)
                            edgeRow++;
                    }
                    int at = (y + 1) * stride + x + 1;
                    sum[at] = sum[at - stride] + row;
                    sqsum[at] = sqsum[at - stride] + sqrow;
                    edges[at] = edges[at - stride] + edgeRow;
                }
            }

            var hits = new List<Rectangle>();
            Size win = haarObj.WindowSize;
            double[][] rects = haarObj.Rects;
            double scale = Math.Max(1.0, Math.Max(minSize.Width / (double)win.Width, minSize.Height / (double)win.Height));
            for (; ; scale *= scaleFactor)
            {
                int winW = (int)Math.Round(win.Width * scale), winH = (int)Math.Round(win.Height * scale);
                if (winW > w || winH > h)
                    break;
                // The window less a border, over which its mean and deviation are taken.
                int nx = (int)Math.Round(scale), nw = (int)Math.Round((win.Width - 2) * scale), nh = (int)Math.Round((win.Height - 2) * scale);
                double normArea = nw * nh;
                int n0 = nx * stride + nx, n1 = n0 + nw, n2 = n0 + nh * stride, n3 = n2 + nw;

                // Each feature rectangle grown to the window, as the integral-image offsets of its
                // corners from the window's corner, with its weight divided by the normalising area;
                // the first weight is set so that each feature still sums to zero over a flat window.
                var start = new int[rects.Length + 1];
                for (int f = 0; f < rects.Length; f++)
                    start[f + 1] = start[f] + rects[f].Length / 5;
                var offsets = new int[start[rects.Length] * 4];
                var weights = new double[start[rects.Length]];
                for (int f = 0; f < rects.Length; f++)
                {
                    double rest = 0;
                    int firstArea = 0;
                    for (int r = 0; r < rects[f].Length / 5; r++)
                    {
                        double[] v = rects[f];
                        int x = (int)Math.Round(v[r * 5] * scale), y = (int)Math.Round(v[r * 5 + 1] * scale);
                        int rw = Math.Min((int)Math.Round(v[r * 5 + 2] * scale), winW - x), rh = Math.Min((int)Math.Round(v[r * 5 + 3] * scale), winH - y);
                        int k = start[f] + r, o = y * stride + x;
                        offsets[k * 4] = o;
                        offsets[k * 4 + 1] = o + rw;
                        offsets[k * 4 + 2] = o + rh * stride;
                        offsets[k * 4 + 3] = o + rh * stride + rw;
                        weights[k] = v[r * 5 + 4] / normArea;
                        if (r == 0)
                            firstArea = rw * rh;
                        else
                            rest += weights[k] * rw * rh;
                    }
                    weights[start[f]] = -rest / firstArea;
                }

                int step = Math.Max(2, (int)Math.Round(scale));
                for (int y = 0; y + winH <= h; y += step)
                {
                    for (int x = 0; x + winW <= w; x += step)
                    {
                        int b = y * stride + x;
                        if (flag == HAAR_DETECTION_TYPE.DO_CANNY_PRUNING && (edges[b + n3] - edges[b + n1] - edges[b + n2] + edges[b + n0]) * 20 < normArea)
                            continue;
                        double mean = (sum[b + n3] - sum[b + n1] - sum[b + n2] + sum[b + n0]) / normArea;
                        double variance = (sqsum[b + n3] - sqsum[b + n1] - sqsum[b + n2] + sqsum[b + n0]) / normArea - mean * mean;
                        double norm = variance > 0 ? Math.Sqrt(variance) : 1;
                        if (Passes(haarObj, start, offsets, weights, sum, b, norm))
                            hits.Add(new Rectangle(x, y, winW, winH));
                    }
                }
            }
            return new[] { Group(hits, minNeighbors) };
        }

        private static bool Passes(HaarCascade c, int[] start, int[] offsets, double[] weights, int[] sum, int b, double norm)
        {
            int weak = 0;
            for (int s = 0; s < c.StageEnd.Length; s++)
            {
                double stageSum = 0;
                for (; weak < c.StageEnd[s]; weak++)
                {
                    int node = c.WeakNode[weak];
                    for (; ; )
                    {
                        int f = c.NodeFeature[node];
                        double value = 0;
                        for (int k = start[f]; k < start[f + 1]; k++)
                        {
                            int o = k * 4;
                            value += weights[k] * (sum[b + offsets[o + 3]] - sum[b + offsets[o + 1]] - sum[b + offsets[o + 2]] + sum[b + offsets[o]]);
                        }
                        int next = value < c.NodeThreshold[node] * norm ? c.NodeLeft[node] : c.NodeRight[node];
                        if (next <= 0)
                        {
                            stageSum += c.Leaves[c.WeakLeaf[weak] - next];
                            break;
                        }
                        node = c.WeakNode[weak] + next;
                    }
                }
                if (stageSum < c.StageThreshold[s])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Joins rectangles whose sides all lie within a fifth of their mean size of each other, and
        /// drops small groups inside bigger ones.
        /// </summary>
        private static MCvAvgComp[] Group(List<Rectangle> hits, int minNeighbors)
        {
            var parent = Enumerable.Range(0, hits.Count).ToArray();
            Func<int, int> root = null;
            root = i => parent[i] == i ? i : (parent[i] = root(parent[i]));
            for (int i = 0; i < hits.Count; i++)
            {
                for (int j = i + 1; j < hits.Count; j++)
                {
                    Rectangle a = hits[i], b = hits[j];
                    double delta = 0.2 * (Math.Min(a.Width, b.Width) + Math.Min(a.Height, b.Height)) * 0.5;
                    if (Math.Abs(a.X - b.X) <= delta && Math.Abs(a.Y - b.Y) <= delta &&
                        Math.Abs(a.Right - b.Right) <= delta && Math.Abs(a.Bottom - b.Bottom) <= delta)
                        parent[root(i)] = root(j);
                }
            }
            MCvAvgComp[] groups = Enumerable.Range(0, hits.Count).GroupBy(root).Where(g => g.Count() > minNeighbors).Select(g => new MCvAvgComp
            {
                rect = new Rectangle(
                    (int)Math.Round(g.Average(i => hits[i].X)), (int)Math.Round(g.Average(i => hits[i].Y)),
                    (int)Math.Round(g.Average(i => hits[i].Width)), (int)Math.Round(g.Average(i => hits[i].Height))),
                neighbors = g.Count()
            }).ToArray();
            // A group inside another one widened by a fifth of its width is dropped when the other
            // has more hits than both 3 and this one, or this one has fewer than 3.
            return groups.Where((a, i) => !groups.Where((b, j) => j != i).Any(b =>
            {
                int d = (int)Math.Round(b.rect.Width * 0.2);
                return Rectangle.Inflate(b.rect, d, d).Contains(a.rect) && (b.neighbors > Math.Max(3, a.neighbors) || a.neighbors < 3);
            })).ToArray();
        }
    }
}
