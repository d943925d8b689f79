/*
 * Runs Gaze end to end on the astronaut photo, one test per job. Each test writes frames with
 * Helpers.WriteFrames, which points CAPTURE_FRAMES at them, builds a Gaze, and raises
 * Application.Idle through Helpers.Pump until an event count or a flag is reached or the time runs
 * out. The settings file is deleted before and after each test, so a Gaze starts without saved
 * settings unless the test saves a Config first. Private fields such as _Config, _Calibrator and
 * _CameraCursor are read by reflection to check state that no event reports.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Domotica.Gazing.Calibration;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace Domotica.Gazing.Tests
{
    /// <summary>
    /// One test for each job, through Gaze as a program uses it, on frames of the astronaut photo.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The Gaze under test, or null; Dispose stops capture on it and disposes it.
        /// </summary>
        private Gaze _Gaze;

        public JobTests()
        {
            // xUnit makes a new instance for each test, so this runs before every test and leaves
            // no settings from an earlier one.
            Helpers.RemoveConfig();
        }

        public void Dispose()
        {
            // Tests that throw before building a Gaze leave this null, so the check keeps Dispose
            // from failing and hiding the real error.
            if (_Gaze != null)
            {
                _Gaze.StopCapture();
                _Gaze.Dispose();
            }
            Helpers.RemoveConfig();
        }

        [Fact]
        public void TrackingMovesThePositionMirroredWithTheFaceAndTheCursorFollows()
        {
            // Six frames at scale 1.2: two unshifted, then the cut moves right by 3 pixels per
            // frame, moving the face left by the same amount.
            Helpers.WriteFrames(1.2, 0, 0, 3, 6, 9, 12);
            _Gaze = new Gaze();
            var moves = new List<Point>();
            Image<Bgr, byte> frame = null;
            int images = 0;
            _Gaze.FaceMove += (sender, e) => moves.Add(e.Position);
            _Gaze.ImageProcessed += (sender, e) => { frame = e.CurrentImage; images++; };
            // Stops after six FaceMove events, one per frame, or after 20 seconds.
            Helpers.Pump(() => moves.Count >= 6, 20000);

            Assert.Equal(6, moves.Count);
            // The processed image keeps the 320-pixel width that WriteFrames gives every frame.
            Assert.Equal(320, frame.Width);
            // The face moves left in the picture, so the gaze moves right on the screen.
            // Each position comes from the points before the step, so it follows one frame late.
            for (int i = 3; i < 6; i++)
                Assert.True(moves[i].X > moves[i - 1].X + 20, string.Join(" ", moves));
            var cursor = Helpers.Field<GazeCursorForm>(_Gaze, "_CameraCursor");
            // The cursor form is expected to be centred on the last position, so its Location is
            // that point less half its size.
            Assert.Equal(new Point(moves[5].X - cursor.Width / 2, moves[5].Y - cursor.Height / 2), cursor.Location);

            // Disposed while capturing: no frame is handled after, and the cursor is gone.
            _Gaze.Dispose();
            // The count is taken at disposal; 200 ms of idle ticks, with a condition that is never
            // true, must not add to it.
            int handled = images;
            Helpers.Pump(() => false, 200);
            Assert.Equal(handled, images);
            Assert.True(cursor.IsDisposed);
        }

        [Fact]
        public void WithoutACameraTheErrorIsShownAndIdleTicksHandleNoFrame()
        {
            // With CAPTURE_FRAMES cleared, Gaze has no frames to capture.
            Environment.SetEnvironmentVariable("CAPTURE_FRAMES", null);
            // Closes the message box that shows the camera error.
            EventHandler close = (sender, e) =>
            {
                // ToList takes a snapshot first, since closing a form removes it from
                // Application.OpenForms during the loop; the cursor forms are left open.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is GazeCursorForm)).ToList())
                    box.Close();
            };
            // The handler is attached only while the constructor runs, because that is when the
            // error box is expected, and it is removed in finally even if construction throws.
            Application.Idle += close;
            try
            {
                _Gaze = new Gaze();
            }
            finally
            {
                Application.Idle -= close;
            }
            int images = 0;
            _Gaze.ImageProcessed += (sender, e) => { Assert.Null(e.CurrentImage); images++; };
            // Each idle tick must still raise ImageProcessed, with a null image; the pump stops at
            // three, so exactly three are counted.
            Helpers.Pump(() => images >= 3, 2000);
            Assert.Equal(3, images);
        }

        [Fact]
        public void DwellClickFiresAfterTheDwellOnlyWithMouseClicksOn()
        {
            // Runs twice, with mouse clicks on and then off, saving a fresh Config each time
            // before building a new Gaze.
            foreach (bool mouseClicks in new[] { true, false })
            {
                new Config { MouseClickDwell = 500, MouseClicks = mouseClicks }.Save();
                Helpers.WriteFrames(1.2, 0);
                _Gaze = new Gaze();
                int clicks = 0, elapsed = 0;
                _Gaze.GazeClicked += (sender, e) => clicks++;
                _Gaze.GazeClickedElapsed += (sender, e) => elapsed = Math.Max(elapsed, e.Elapsed);
                // Waits until the reported dwell reaches 500 ms, then pumps 200 ms more so a click
                // raised after the dwell ends has time to arrive.
                Helpers.Pump(() => elapsed >= 500, 10000);
                Helpers.Pump(() => false, 200);
                _Gaze.StopCapture();

                // The largest elapsed value must equal the dwell exactly, so Elapsed is not
                // expected to run past MouseClickDwell.
                Assert.Equal(500, elapsed);
                // A click is expected exactly when MouseClicks is true.
                Assert.Equal(mouseClicks, clicks > 0);
            }
        }

        [Fact]
        public void EyeStatesGoClosedWhileTheEyeBandIsSqueezedAndReOpenAfter()
        {
            // Seven identical frames at scale 1.7, so the face is large enough for the eye band
            // drawn below.
            string folder = Helpers.WriteFrames(1.7, 0, 0, 0, 0, 0, 0, 0);
            // Frames 3 to 5 squeeze the band across both eyes to 88 % of its height, as in a blink.
            for (int i = 3; i < 6; i++)
            {
                string file = System.IO.Path.Combine(folder, string.Format("frame{0:000}.png", i));
                Bitmap frame;
                // The frame is copied into memory so the file can be saved over while the loaded
                // bitmap is released.
                using (var saved = new Bitmap(file))
                    frame = new Bitmap(saved);
                // The 150x70 band starting at (140, 80) is redrawn as 150x62 at (140, 84): 62 / 70
                // is about 88 %, with 4 pixels cut at the top and 4 at the bottom.
                using (var band = frame.Clone(new Rectangle(140, 80, 150, 70), frame.PixelFormat))
                using (var g = Graphics.FromImage(frame))
                    g.DrawImage(band, new Rectangle(140, 84, 150, 62));
                frame.Save(file);
            }
            _Gaze = new Gaze();
            var states = new List<string>();
            _Gaze.FaceMove += (sender, e) => states.Add(e.LeftEyeState + " " + e.RightEyeState);
            // Waits for fourteen FaceMove events, twice the number of frames written.
            Helpers.Pump(() => states.Count >= 14, 20000);

            // Each state once, in order, for both eyes together.
            var steps = states.Where((state, i) => i == 0 || state != states[i - 1]).Take(4);
            Assert.Equal("Unknown Unknown,Open Open,Closed Closed,ReOpen ReOpen", string.Join(",", steps));
        }

        [Fact]
        public void QuickCalibrationSetsTheOffsetFromTheDwellClick()
        {
            // A dwell over one second, so the step must wait for the click itself.
            new Config { MouseClickDwell = 1500 }.Save();
            Helpers.WriteFrames(1.2, 0);
            _Gaze = new Gaze();
            var clicks = new List<Point>();
            _Gaze.GazeClicked += (sender, e) => clicks.Add(e.Position);
            // The private config is read so the loop below can stop when calibration completes.
            var config = Helpers.Field<Config>(_Gaze, "_Config");
            Helpers.Pump(() => config.Calibrated, 15000);

            Assert.True(config.Calibrated);
            // The centre of the primary screen, in screen coordinates.
            Point center = new Point(Screen.PrimaryScreen.Bounds.X + Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Y + Screen.PrimaryScreen.Bounds.Height / 2);
            // The offset must move the first clicked position onto the screen centre, so it is the
            // centre minus that click.
            Assert.Equal(new Size(center.X - clicks[0].X, center.Y - clicks[0].Y), config.ScreenOffset);
        }

        [Fact]
        public void FullCalibrationWalksTheCornersAndRecordsTheirTrackPoints()
        {
            // No saved settings: a new config starts out calibrated.
            Helpers.WriteFrames(1.2, 0);
            _Gaze = new Gaze();
            var calibrator = Helpers.Field<Calibrator>(_Gaze, "_Calibrator");
            var config = Helpers.Field<Config>(_Gaze, "_Config");
            // A shorter dwell makes each corner step finish sooner within the 30-second limit.
            config.MouseClickDwell = 500;
            _Gaze.StartCalibration();
            var places = new HashSet<Point>();
            var texts = new HashSet<string>();
            // The condition runs on every pump tick, so it also records each form location and top
            // text seen during calibration.
            Helpers.Pump(() =>
            {
                places.Add(calibrator.Form.Location);
                texts.Add(Helpers.Field<Label>(calibrator.Form, "_TopText").Text);
                return config.Calibrated;
            }, 30000);

            Assert.True(config.Calibrated);
            // After a full calibration the calibrator's processor list is expected to hold exactly
            // these three states in this order.
            Assert.Equal(new[] { CalibrationState.Screens, CalibrationState.Smoothing, CalibrationState.Done },
                Helpers.Field<ProcessorList>(calibrator, "_Processors").Select(p => p.State).ToArray());
            CalibratorScreen screen = calibrator.ScreenList[0];
            // The form must have stood at the top-left and bottom-right corners of the first
            // screen, and a track point must be recorded for each.
            Assert.Contains(screen.TopLeft(calibrator.Form), places);
            Assert.Contains(screen.BottomRight(calibrator.Form), places);
            Assert.NotEqual(PointF.Empty, screen.TrackPointTopLeft);
            Assert.NotEqual(PointF.Empty, screen.TrackPointBottomRight);
            Assert.Contains("Calibration Finished", texts);
            Assert.False(calibrator.Form.Visible);
        }

        [Fact]
        public void SettingsDialogSavesOnOkForTheNextGazeAndAnUnreadableFileLoadsAsNull()
        {
            Helpers.WriteFrames(1.2, 0);
            _Gaze = new Gaze();
            // Capture is stopped because only the settings dialog is tested.
            _Gaze.StopCapture();
            var config = Helpers.Field<Config>(_Gaze, "_Config");
            // Values that differ from those of a new config, so the reloaded config shows they
            // were saved.
            config.CameraNumber = 2;
            config.Smoothing = 0.5f;
            config.HorizontalGain = 4f;
            config.ReverseHorizon = true;
            config.MouseClicks = false;
            config.MouseClickRadius = 40f;
            config.MouseClickDwell = 1500;
            // Cancel first, then OK: after Cancel ReverseHorizon must stay true; after OK it must
            // be false.
            foreach (bool ok in new[] { false, true })
            {
                // Unticks Reverse horizon in the open dialog, then presses OK or Cancel.
                EventHandler press = null;
                // Declared as null first so the lambda can refer to itself and unhook after its
                // first run.
                press = (sender, e) =>
                {
                    var form = Application.OpenForms.OfType<ConfigForm>().FirstOrDefault();
                    // Idle ticks can come before the dialog is shown; the handler waits until the
                    // dialog is visible.
                    if (form == null || !form.Visible)
                        return;
                    Application.Idle -= press;
                    form.Controls[0].Controls.OfType<CheckBox>().First().Checked = false;
                    (ok ? form.AcceptButton : form.CancelButton).PerformClick();
                };
                Application.Idle += press;
                // ShowConfig is expected to return true for OK and false for Cancel.
                Assert.Equal(ok, _Gaze.ShowConfig());
                Assert.Equal(!ok, config.ReverseHorizon);
            }

            using (var next = new Gaze())
            {
                next.StopCapture();
                var loaded = Helpers.Field<Config>(next, "_Config");
                // The loaded settings must not count as calibrated. VerticalGain was never set, so
                // 6 is the value the config already had.
                Assert.False(loaded.Calibrated);
                Assert.Equal(new object[] { 2, 0.5f, 4f, 6f, false, false, 40f, 1500 },
                    new object[] { loaded.CameraNumber, loaded.Smoothing, loaded.HorizontalGain, loaded.VerticalGain, loaded.ReverseHorizon, loaded.MouseClicks, loaded.MouseClickRadius, loaded.MouseClickDwell });
            }

            // A file that is not valid settings must make Load return null rather than throw.
            System.IO.File.WriteAllText(Helpers.ConfigFile, "not a config");
            Assert.Null(Config.Load());
        }

        [Fact]
        public void DetectionFindsOneFaceWithBothEyesAndNoneOnABlankFrame()
        {
            // Two folders; the second call also resets CAPTURE_FRAMES, which no Gaze reads here.
            string faceFrames = Helpers.WriteFrames(1.0, 0);
            string blankFrames = Helpers.WriteFrames(0, 0);
            Func<string, FaceList> find = folder =>
            {
                // The same preparation as in the tracking test: grey conversion, then histogram
                // equalisation.
                var gray = new Image<Bgr, byte>(new Bitmap(System.IO.Path.Combine(folder, "frame000.png"))).Convert<Gray, byte>();
                gray._EqualizeHist();
                return FaceRecognizer.FindFaces(gray);
            };

            FaceList faces = find(faceFrames);
            Assert.Single(faces);
            Rectangle face = faces[0].Rectangle;
            // At scale 1.0 the one face found must be 80 to 120 pixels wide.
            Assert.InRange(face.Width, 80, 120);
            // Each eye must lie in its half of a band from one fifth to three fifths of the face
            // height. For a 100x100 face at (110, 40), the band is (110, 60, 50, 40) for the right
            // eye and (160, 60, 50, 40) for the left; the right eye is on the image's left.
            Assert.True(new Rectangle(face.X, face.Y + face.Height / 5, face.Width / 2, face.Height * 2 / 5).Contains(faces[0].RightEye.Rectangle));
            Assert.True(new Rectangle(face.X + face.Width / 2, face.Y + face.Height / 5, face.Width / 2, face.Height * 2 / 5).Contains(faces[0].LeftEye.Rectangle));
            // A blank grey frame must give no face.
            Assert.Empty(find(blankFrames));
        }
    }
}
