/*
 * Checks the rules the jobs rest on by calling Gaze's private methods and setting its private
 * fields by reflection. Each test gets a new Gaze built on one frame with capture stopped, so no
 * idle tick changes its position while a test sets it. The quick calibrator is built directly on
 * the same Config and driven by calling Process and its event handlers by hand. Dispose unhooks
 * that calibrator from Application.Idle and disposes the Gaze.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Domotica.Gazing.Calibration;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace Domotica.Gazing.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the screen mapping, the jump limit, calibration stepping and
    /// timing, and the click radius.
    /// </summary>
    public class RuleTests : IDisposable
    {
        private readonly Gaze _Gaze;
        private readonly Config _Config;
        /// <summary>
        /// Set only by StartQuick, so Dispose knows whether a calibrator needs unhooking.
        /// </summary>
        private Calibrator _Calibrator;

        public RuleTests()
        {
            Helpers.RemoveConfig();
            Helpers.WriteFrames(1.2, 0);
            _Gaze = new Gaze();
            // With capture stopped, only SetPosition changes the position.
            _Gaze.StopCapture();
            _Config = Helpers.Field<Config>(_Gaze, "_Config");
        }

        public void Dispose()
        {
            // Removing a handler that was never added does nothing in .NET, so this is harmless
            // when Quick did not attach Process.
            if (_Calibrator != null)
                Application.Idle -= _Calibrator.Process;
            _Gaze.Dispose();
        }

        private Calibrator StartQuick()
        {
            // Clearing Calibrated first lets the calibrator pass gaze events on; a later step in
            // the processor test sets it back to true to check that events are then ignored.
            _Config.Calibrated = false;
            _Calibrator = new Calibrator(_Config);
            _Calibrator.Quick();
            return _Calibrator;
        }

        private void SetPosition(int x, int y)
        {
            // Writes the private _Position that the offset, the click radius and the calibrator
            // read.
            typeof(Gaze).GetField("_Position", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(_Gaze, new Point(x, y));
        }

        [Fact]
        public void Image2ScreenMirrorsXUnlessReversedAndAddsTheOffsetOnlyOnceCalibrated()
        {
            _Config.HorizontalGain = 1;
            _Config.VerticalGain = 1;
            _Config.ScreenOffset = new Size(50, 30);
            // g and h scale half the 320x240 image to half the screen; on a 1280x1024 screen, g =
            // 640 / 160 = 4 and h = 512 / 120.
            float g = _Config.ScreenSize.Width / 2f / 160f, h = _Config.ScreenSize.Height / 2f / 120f;
            // (60, 90) lies 100 pixels left of the image centre (160, 120) and 30 pixels above it.
            var left = new PointF(60, 90);
            Func<PointF> map = () => (PointF)Helpers.Call(_Gaze, "Image2Screen", left);

            _Config.Calibrated = false;
            // Not reversed, the X offset is mirrored: 100 pixels left in the image becomes 100g
            // right of the screen middle, and Y moves 30h up.
            Assert.Equal(new PointF(_Config.ScreenMiddle.X + 100 * g, _Config.ScreenMiddle.Y - 30 * h), map());
            _Config.ReverseHorizon = true;
            Assert.Equal(new PointF(_Config.ScreenMiddle.X - 100 * g, _Config.ScreenMiddle.Y - 30 * h), map());
            _Config.Calibrated = true;
            // Only once calibrated is ScreenOffset (50, 30) added to the mirrored result.
            Assert.Equal(new PointF(_Config.ScreenMiddle.X - 100 * g + 50, _Config.ScreenMiddle.Y - 30 * h + 30), map());
        }

        [Fact]
        public void ScreenBoundsSpanScreensStackedOneUnderTheOther()
        {
            // Mono keeps the screens in Screen.all_screens: a second one is put under the first.
            var field = typeof(Screen).GetField("all_screens", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var saved = field.GetValue(null);
            // Builds a Screen through its non-public constructor, giving the same rectangle as
            // bounds and working area.
            Func<bool, Rectangle, Screen> screen = (primary, bounds) => (Screen)Activator.CreateInstance(typeof(Screen),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { primary, "test", bounds, bounds }, null);
            // A 1280x1024 primary at the origin and a 1024x768 screen at (100, 1024), directly
            // below it.
            field.SetValue(null, new[] { screen(true, new Rectangle(0, 0, 1280, 1024)), screen(false, new Rectangle(100, 1024, 1024, 768)) });
            try
            {
                var config = new Config();
                // The union spans x 0 to 1280, since the second screen reaches only 1124, and y 0
                // to 1024 + 768 = 1792; the middle is half of that, (640, 896).
                Assert.Equal(new Rectangle(0, 0, 1280, 1792), config.ScreenBounds);
                Assert.Equal(new Size(1280, 1792), config.ScreenSize);
                Assert.Equal(new PointF(640, 896), config.ScreenMiddle);
            }
            finally
            {
                // The saved list is put back even when an assertion fails, so later tests see the
                // real screens.
                field.SetValue(null, saved);
            }
        }

        [Fact]
        public void TrackPointJumpsOfMoreThan35PixelsAreRejected()
        {
            Func<PointF, PointF, bool> limit = (cur, last) => (bool)Helpers.Call(_Gaze, "LimitTrackpointDelta", cur, last);
            // A jump of (30, 20) has length about 36.1, over 35, so it is rejected; (20, 20) has
            // length about 28.3 and passes.
            Assert.False(limit(new PointF(130, 120), new PointF(100, 100)));
            Assert.True(limit(new PointF(120, 120), new PointF(100, 100)));
            // With an empty last point any jump is accepted.
            Assert.True(limit(new PointF(300, 300), PointF.Empty));
        }

        [Fact]
        public void ProcessorStepsUntilAStepWaitsAndForwardsEventsOnlyWhileUncalibrated()
        {
            Calibrator calibrator = StartQuick();
            Func<string, string> text = name => Helpers.Field<Label>(calibrator.Form, name).Text;
            // The first tick is expected to centre the form on the primary screen and show the
            // quick-calibration texts.
            calibrator.Process(null, EventArgs.Empty);
            Assert.Equal(calibrator.ScreenList.GetPrimary().GetCenter(calibrator.Form), calibrator.Form.Location);
            Assert.Equal("Quick Calibrate", text("_TopText"));
            Assert.Equal("Look at this", text("_BottomText"));

            SetPosition(100, 200);
            calibrator.OnGazeClickedElapsed(new GazeClickElapsedEventArgs(_Gaze, 700));
            Assert.Equal("0", text("_MiddleText"));
            // The click must set the offset to the screen centre minus the position (100, 200);
            // with a centre of (640, 512) that is (540, 312).
            calibrator.OnGazeClick(new GazeClickEventArgs(_Gaze));
            Point center = calibrator.ScreenList.GetPrimary().GetCenter();
            Assert.Equal(new Size(center.X - 100, center.Y - 200), _Config.ScreenOffset);

            // The next tick must finish, showing Done and resetting _Current to 0.
            calibrator.Process(null, EventArgs.Empty);
            Assert.Equal("Done", text("_BottomText"));
            Assert.Equal(0, Helpers.Field<int>(calibrator, "_Current"));

            _Config.Calibrated = true;
            // Once calibrated, a 2000 ms elapsed event must leave the middle text unchanged.
            calibrator.OnGazeClickedElapsed(new GazeClickElapsedEventArgs(_Gaze, 2000));
            Assert.Equal("0", text("_MiddleText"));
        }

        [Fact]
        public void WaitAndFormMoveFinishOnTimeAndTheMoveEndsOnItsTarget()
        {
            // A 100 ms wait must not finish at once but must after 150 ms.
            var wait = new ProcessWait(100);
            Assert.False(wait.DoProcess(null));
            Thread.Sleep(150);
            Assert.True(wait.DoProcess(null));

            Calibrator calibrator = StartQuick();
            calibrator.Form.Location = Point.Empty;
            // A move from the origin to (200, 100) over 400 ms.
            var move = new ProcessFormMove(new Point(200, 100), 400);
            Assert.False(move.DoProcess(calibrator));
            Thread.Sleep(200);
            Assert.False(move.DoProcess(calibrator));
            // After about 200 ms the form is expected near halfway; the X range allows for timing,
            // and Y must stay at half of X, on the straight line to the target.
            Assert.InRange(calibrator.Form.Location.X, 60, 160);
            Assert.InRange(calibrator.Form.Location.Y, calibrator.Form.Location.X / 2 - 1, calibrator.Form.Location.X / 2 + 1);
            Thread.Sleep(250);
            // About 450 ms in, past the 400 ms, the move must finish exactly on its target.
            Assert.True(move.DoProcess(calibrator));
            Assert.Equal(new Point(200, 100), calibrator.Form.Location);
        }

        [Fact]
        public void FeatureTrackerFollowsShiftsOneStepLateAndLosesAnotherPicture()
        {
            Func<string, Image<Gray, byte>> load = folder =>
            {
                var gray = new Image<Bgr, byte>(new Bitmap(Path.Combine(folder, "frame000.png"))).Convert<Gray, byte>();
                gray._EqualizeHist();
                return gray;
            };
            // Each call writes a new folder whose one frame is cut dx pixels further right, so the
            // face moves left by dx.
            Func<int, Image<Gray, byte>> shifted = dx => load(Helpers.WriteFrames(1.2, dx));
            Image<Gray, byte> first = shifted(0);
            // The tracker is built on the face found in the unshifted frame.
            var tracker = new FeatureTracker(first, FaceRecognizer.FindFaces(first)[0].CalculateRectangle());
            Assert.True(tracker.Valid);

            Assert.True(tracker.Track(first));
            PointF start = tracker.TrackingPoint;
            Assert.True(tracker.Track(shifted(3)));
            // After a 3-pixel shift the point is still where it was, since each result follows one
            // step late.
            Assert.Equal(start, tracker.TrackingPoint);
            Assert.True(tracker.Track(shifted(6)));
            // After the 6-pixel frame the point must have moved left by 2 to 4 pixels, the 3-pixel
            // shift of the frame before, with Y within one pixel.
            Assert.InRange(tracker.TrackingPoint.X, start.X - 4, start.X - 2);
            Assert.InRange(tracker.TrackingPoint.Y, start.Y - 1, start.Y + 1);
            // Tracking is expected to fail on a blank grey frame.
            Assert.False(tracker.Track(load(Helpers.WriteFrames(0, 0))));
        }

        [Fact]
        public void ClickerRestartsTheDwellWhenThePositionLeavesTheRadius()
        {
            var elapsed = new List<int>();
            int clicks = 0;
            _Gaze.GazeClickedElapsed += (sender, e) => elapsed.Add(e.Elapsed);
            _Gaze.GazeClicked += (sender, e) => clicks++;
            var clicker = new GazeClicker(_Gaze, _Config);
            // The first check, at the starting position, counts the dwell from the clicker's start.
            clicker.CheckClicker();
            // The count after the first check, so the three checks below are found by index.
            int first = elapsed.Count;
            // The first point jumps from the start and restarts the dwell at 0. The second is
            // about 18 pixels from (500, 500) and must keep counting. The third is 20 pixels from
            // (500, 500) but only about 2 from the second, and must restart, so the distance is
            // taken from where the dwell began.
            foreach (Point p in new[] { new Point(500, 500), new Point(510, 515), new Point(512, 516) })
            {
                // The sleep makes the elapsed time of the second check greater than zero.
                Thread.Sleep(20);
                SetPosition(p.X, p.Y);
                clicker.CheckClicker();
            }
            Assert.Equal(0, clicks);
            // None of the checks may reach a click, and every elapsed value must lie between 0 and
            // 1000 ms.
            Assert.All(elapsed, e => Assert.InRange(e, 0, 1000));
            Assert.Equal(first + 3, elapsed.Count);
            Assert.Equal(0, elapsed[first]);
            Assert.True(elapsed[first + 1] > 0);
            Assert.Equal(0, elapsed[first + 2]);
        }
    }
}
