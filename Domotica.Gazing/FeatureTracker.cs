/*
 * Tracks corner features inside one region of a grayscale frame from frame to frame, using Emgu
 * CV's pyramidal Lucas-Kanade optical flow. The constructor must find the starting features before
 * the other members are used. After every detection or track, the points are sorted top to bottom.
 * Height then sums their vertical spread, CheckEyeStatus turns changes in that height into an
 * open, closed and reopened state, and a median-like average of the middle points gives the
 * tracking point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu;
using Emgu.CV.Structure;
using Emgu.CV;

namespace Domotica.Gazing
{
	class FeatureTracker
	{
		private Image<Gray, Byte> _FaceFrame;
		private PointF[] _GoodFeaturesToTrack;
		private EyeState _EyeStatus;
		private float _StartHeight;
		private PointF _TrackingPoint;

		public FeatureTracker(Image<Gray, Byte> faceFrame ,Rectangle rectangle)
		{
			_FaceFrame = faceFrame;
			this.FindGoodFeaturesToTrack(rectangle);
		}

		/// <summary>
		/// Fewer than 21 features is treated as not enough to track.
		/// </summary>
		public bool Valid { get { return _GoodFeaturesToTrack.Length > 20; } }

		/// <summary>
		/// Calculates the total height of the points put together.
		/// </summary>
		public float Height {
			get {
				float height = 0;

				// We take points 3 untill Length -3 (the n points in the above and 
				// n points below the center of the eye in which we're interested)
				if (_GoodFeaturesToTrack.Length > 3) {
					PointF p = _GoodFeaturesToTrack[3];
					// Only points from index 3 up to Length-4 count, each as its Y minus the Y of
					// point 3; with sorted Ys 0,1,2,3,4,6,9,10,11,12 the sum is 0+1+3+6 = 10.
					for (int i = 3; i < _GoodFeaturesToTrack.Length - 3; i++) {
						PointF c = _GoodFeaturesToTrack[i];
						height += (c.Y - p.Y);
					}
				}
				return height;
			}
		}

		/// <summary>
		/// Check the current evestatus.
		/// function is looking a bit weird, bit it's a state machine
		/// </summary>
		/// <returns>Enumeration with current state</returns>
		public EyeState CheckEyeStatus()
		{
			float h = Height;
			switch (_EyeStatus) {
				case EyeState.Open:
					// In the Open state, the baseline is updated on every call, so a drop below
					// 90% is measured against the previous call's height, and the dropped height
					// becomes the new baseline.
					if ((h / _StartHeight) < 0.90) {
						_EyeStatus = EyeState.Closed;
					}
					_StartHeight = h;
					break;
				case EyeState.Closed:
					// While closed, the baseline stays frozen; for example, 100 then 85 gives
					// Closed with baseline 85, and a later 94 gives 94/85 ≈ 1.106 and so ReOpen,
					// which then stays.
					if ((h / _StartHeight) > 1.10) {
						_EyeStatus = EyeState.ReOpen;
					}
					break;
			}
			return _EyeStatus;
		}

		/// <summary>
		/// Finds good features to track between image
		/// </summary>
		/// <param name="rectangle"></param>
		private void FindGoodFeaturesToTrack(Rectangle rectangle)
		{
			// The ROI limits corner detection to the rectangle; resetting it afterwards lets the
			// later refinement and optical flow use the whole frame.
			_FaceFrame.ROI = rectangle;

			// Up to 500 corners are returned, with quality level 0.01, minimum distance 5 and
			// block size 3; only the first channel's result is used.
			PointF[][] points = _FaceFrame.GoodFeaturesToTrack(500, 0.01, 5, 3);

			_FaceFrame.ROI = Rectangle.Empty ;
	
			// Detected corners are relative to the ROI, so they are shifted by the rectangle's
			// left and top into full-frame coordinates.
			for (int i = 0; i < points[0].Length; i++) {
				PointF p = points[0][i];
				points[0][i] = new PointF(p.X + rectangle.Left, p.Y + rectangle.Top);
			}

			// Refines the corners to sub-pixel accuracy with a 10x10 search window, no dead zone,
			// and at most 20 iterations or 0.03 change.
			_FaceFrame.FindCornerSubPix(points, new Size(10, 10), new Size(-1, -1), new MCvTermCriteria(20, 0.03));

			_GoodFeaturesToTrack = points[0];

			Array.Sort(_GoodFeaturesToTrack, new PointFComparer());
			// The height of the first detected features is the baseline for the first
			// CheckEyeStatus call.
			_StartHeight = Height;
		}

		public class PointFComparer : IComparer<PointF>
		{
			public int Compare(PointF x, PointF y)
			{
				// Orders by Y and then by X, which is the order Height and DrawFeatures rely on.
				int c = x.Y.CompareTo(y.Y);
				if (c != 0) return c;
				return x.X.CompareTo(y.X);
			}
		}

		public static Point[][] ConvertToPoint(PointF[][] goodFeaturesToTrack)
		{
			Point[][] points = new Point[goodFeaturesToTrack.Length][];
			for (int s = 0; s < goodFeaturesToTrack.Length; s++) {
				points[s] = new Point[goodFeaturesToTrack[s].Length];
				for (int i = 0; i < goodFeaturesToTrack[s].Length; i++) {
					var p = goodFeaturesToTrack[s][i];
					// Casting truncates toward zero, so (3.7, 2.2) becomes (3, 2).
					points[s][i] = new Point((int)p.X, (int)p.Y);
				}
			}
			return points;
		}

		public static Point[] ConvertToPoint(PointF[] goodFeaturesToTrack)
		{
			Point[] points = new Point[goodFeaturesToTrack.Length];
			for (int i = 0; i < goodFeaturesToTrack.Length; i++) {
				var p = goodFeaturesToTrack[i];
				points[i] = new Point((int)p.X, (int)p.Y);
			}
			return points;
		}

		public bool Track(Image<Gray, Byte> frame)
		{
			PointF[] points;
			Byte[] status;
			float[] readErrors;

			// Flow runs from the stored frame to the new one with a 10x10 window and one pyramid
			// level; the output points keep the input order, so status and error indices match the
			// stored points.
			Emgu.CV.OpticalFlow.PyrLK(_FaceFrame, frame, _GoodFeaturesToTrack, new Size(10, 10), 1, new MCvTermCriteria(20, 0.03), out points, out status, out readErrors);

			for (int i = 0; i < _GoodFeaturesToTrack.Length; i++) {
				// if the point no longer is available
				// or if the read error was to big, 
				// it means that we have lost the tracking.
				if (status[i] == 0 || readErrors[i] > 600) {
					// On failure, the stored frame and points are left untouched.
					return false;
				}
			}
			// The tracking point is computed here from the points as they were before this frame's
			// flow result replaces them.
			CalculateTrackingPoint();

			_FaceFrame = frame;
			_GoodFeaturesToTrack = points;

			// The output follows the input order, not position, so it is sorted again for Height.
			Array.Sort(_GoodFeaturesToTrack, new PointFComparer());
			
			return true;
		}

		#region DrawFeatures (method)

		public void DrawFeatures(Image<Bgr, byte> image)
		{
			Point[] points = ConvertToPoint(_GoodFeaturesToTrack);
			// Connects the sorted points as an open polyline from top to bottom.
			image.DrawPolyline(points, false, new Bgr(Color.Yellow), 1);
		}

		public void DrawTrackingPoint(Image<Bgr, byte> image)
		{
			// The 5x5 square's top-left corner, not its centre, sits on the tracking point.
			image.Draw(new Rectangle(new Point((int)TrackingPoint.X, (int)TrackingPoint.Y), new Size(5, 5)), new Bgr(Color.Green), 1);
		}

		public PointF TrackingPoint {
			get {
				return _TrackingPoint;
			}
		}

		#endregion

		private void CalculateTrackingPoint()
		{
			// With fewer than 10 points, the previous tracking point is kept.
			if (_GoodFeaturesToTrack.Length < 10) return;

			float[] xs = new float[_GoodFeaturesToTrack.Length];
			float[] ys = new float[_GoodFeaturesToTrack.Length];

			for (int i = 0; i < _GoodFeaturesToTrack.Length; i++) {
				xs[i] = _GoodFeaturesToTrack[i].X;
				ys[i] = _GoodFeaturesToTrack[i].Y;
			}

			Array.Sort(xs);
			Array.Sort(ys);

			float sum_x = 0;
			float sum_y = 0;
			// X and Y are sorted separately and the ten values around the middle of each are
			// averaged; with 30 points, groupStart is 10, so indices 10 to 19 are used.
			int groupStart = (_GoodFeaturesToTrack.Length / 2) - 5;

			for (int i = 0; i < 10; i++) {
				sum_x += xs[i + groupStart];
				sum_y += ys[i + groupStart];
			}
			_TrackingPoint = new PointF(sum_x / 10, sum_y / 10);
		}
	}
}
