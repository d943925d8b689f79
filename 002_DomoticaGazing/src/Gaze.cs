using System;
using System.Drawing;
using System.Windows.Forms;
using Domotica.Gazing.Calibration;
using Domotica.Gazing.Extenders;
using Emgu.CV;
using Emgu.CV.Structure;
using Point = System.Drawing.Point;

namespace Domotica.Gazing
{
    /// <summary>
    /// Captures webcam frames on Application.Idle, tracks face and eyes and turns the face position
    /// into a screen point.
    /// </summary>
    public class Gaze: IDisposable
    {
        private readonly Calibrator _Calibrator;
        private readonly GazeCursorForm _CameraCursor;
        private readonly GazeClicker _Clicker;
        private Camera _Camera;
        private Capture _Capture;

        private bool _CaptureInProgress;
        private Config _Config;
        private Image<Bgr, byte> _CurrentImage;
        private FeatureTracker _FaceFeatureTracker;
        private bool _FaceInit = true;
        private bool _LeftEyeInit = true;
        private EyeState _LeftEyeStatus = EyeState.Unknown;
        private FeatureTracker _LeftEyeFeatureTracker;
        private Point _Position;
        private Face _RecognizedFace;
        private bool _RightEyeInit = true;
        private EyeState _RightEyeStatus = EyeState.Unknown;
        private FeatureTracker _RightEyeFeatureTracker;
        private PointF _TrackingPoint = Point.Empty;
        private const bool UseCapture = true;

        public Gaze()
        {
            DrawFace = DrawFace.All;
            LoadConfig();
            Initialize();

            _CameraCursor = new GazeCursorForm();
            _CameraCursor.Show();

            _Clicker = new GazeClicker(this, _Config);

            _Calibrator = new Calibrator(_Config);

            StartCapture();
        }

        private void LoadConfig()
        {
            _Config = Config.Load();
            if (_Config == null)
            {
                _Config = new Config();
            }
        }

        public DrawFace DrawFace { get; set; }

        public PointF TrackingPoint
        {
            get { return _TrackingPoint; }
        }

        public Image<Bgr, byte> CurrentImage
        {
            get { return _CurrentImage; }
        }

        public EyeState LeftEyeStatus
        {
            get
            {
                // Reports Unknown while the eye tracker is being rebuilt, so stale state is not
                // exposed.
                if (_LeftEyeInit)
                {
                    return EyeState.Unknown;
                }
                return _LeftEyeStatus;
            }
        }

        public EyeState RightEyeStatus
        {
            get
            {
                if (_RightEyeInit)
                {
                    return EyeState.Unknown;
                }
                return _RightEyeStatus;
            }
        }

        public Point Position
        {
            get { return _Position; }
        }

        public bool CaptureInProgress
        {
            get { return _CaptureInProgress; }
        }

        public event GazeEventHandler FaceMove;

        /// <summary>
        /// The cursor and calibrator are updated before outside subscribers see the event.
        /// </summary>
        protected virtual void OnFaceMove(GazeEventArgs e)
        {
            _CameraCursor.SetLocation(e.Position);

            _Calibrator.OnFaceMove(e);

            var handler = FaceMove;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event ImageProcessedEventHandler ImageProcessed;

        protected virtual void OnImageProcessed(ImageProcessedEventArgs e)
        {
            var handler = ImageProcessed;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event GazeClickEventHandler GazeClicked;

        public void OnGazeClick(GazeClickEventArgs e)
        {
            _Calibrator.OnGazeClick(e);

            var handler = GazeClicked;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event GazeClickElapsedEventHandler GazeClickedElapsed;

        public void OnGazeClickElapsedChanged(GazeClickElapsedEventArgs e)
        {
            _Calibrator.OnGazeClickedElapsed(e);

            var handler = GazeClickedElapsed;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void Dispose()
        {
            if (_Capture != null)
            {
                _Capture.Dispose();
            }
            if (_Camera != null)
            {
                _Camera.Dispose();
            }
        }

        private bool CheckDrawFace(DrawFace drawFace)
        {
            return (DrawFace & drawFace) != 0;
        }

        private void ProcessImage(object sender, EventArgs arg)
        {
            var image = ProcessCapture();

            if (image != null)
            {
                _CurrentImage = image;
                // Detection and tracking work on an equalized grayscale copy; drawing goes onto
                // the colour frame.
                var grayFrame = image.Convert<Gray, byte>();
                grayFrame._EqualizeHist();

                ProcessInitialize(image, grayFrame);

                // Once a face is found and no calibration is stored, the quick calibration starts;
                // Quick ignores repeat calls.
                if (!_FaceInit && !_Calibrator.Calibrated)
                {
                    _Calibrator.Quick();
                }

                ProcessFace(image, grayFrame);
                ProcessRightEye(image, grayFrame);
                ProcessLeftEye(image, grayFrame);
            }

            // Raised every idle tick, even when no frame came back.
            OnImageProcessed(new ImageProcessedEventArgs(this));
        }

        private Image<Bgr, byte> ProcessCapture()
        {
            Image<Bgr, byte> image = null;
            if (UseCapture)
            {
                image = _Capture.QueryFrame();
            }
            else
            {
                var bitmap = _Camera.GetCurrentImage();
                if (bitmap != null)
                {
                    image = new Image<Bgr, byte>(bitmap);
                }
            }
            return image;
        }

        private void ProcessLeftEye(Image<Bgr, byte> image, Image<Gray, byte> grayFrame)
        {
            if (_LeftEyeFeatureTracker != null && !_LeftEyeInit)
            {
                if (_LeftEyeFeatureTracker.Track(grayFrame))
                {
                    if (CheckDrawFace(DrawFace.EyeFeatures))
                    {
                        _LeftEyeFeatureTracker.DrawFeatures(image);
                    }
                    if (CheckDrawFace(DrawFace.EyeTracking))
                    {
                        _LeftEyeFeatureTracker.DrawTrackingPoint(image);
                    }
                    _LeftEyeStatus = _LeftEyeFeatureTracker.CheckEyeStatus();
                    // A reopened eye forces the eye tracker to be rebuilt from a fresh detection
                    // next frame.
                    if (LeftEyeStatus == EyeState.ReOpen)
                    {
                        _LeftEyeInit = true;
                        // Blocks the UI thread briefly; this runs inside the Idle handler.
                        System.Threading.Thread.Sleep(100);
                    }
                }
                else
                {
                    _LeftEyeInit = true;
                }
            }
        }

        private void ProcessRightEye(Image<Bgr, byte> image, Image<Gray, byte> grayFrame)
        {
            if (_RightEyeFeatureTracker != null && !_RightEyeInit)
            {
                if (_RightEyeFeatureTracker.Track(grayFrame))
                {
                    if (CheckDrawFace(DrawFace.EyeFeatures))
                    {
                        _RightEyeFeatureTracker.DrawFeatures(image);
                    }
                    if (CheckDrawFace(DrawFace.EyeTracking))
                    {
                        _RightEyeFeatureTracker.DrawTrackingPoint(image);
                    }
                    _RightEyeStatus = _RightEyeFeatureTracker.CheckEyeStatus();
                    if (_RightEyeStatus == EyeState.Closed)
                    {
                        return;
                    }
                    if (RightEyeStatus == EyeState.ReOpen)
                    {
                        _RightEyeInit = true;
                        System.Threading.Thread.Sleep(100);
                        return;
                    }
                }
                else
                {
                    _RightEyeInit = true;
                }
            }
        }

        private void ProcessFace(Image<Bgr, byte> image, Image<Gray, byte> grayFrame)
        {
            if (_FaceFeatureTracker != null)
            {
                if (_FaceFeatureTracker.Track(grayFrame))
                {
                    if (CheckDrawFace(DrawFace.FaceFeatures))
                    {
                        _FaceFeatureTracker.DrawFeatures(image);
                    }
                    if (CheckDrawFace(DrawFace.FaceTracking))
                    {
                        _FaceFeatureTracker.DrawTrackingPoint(image);
                    }
                    // Dwell checking runs on every tracked frame, even if the position change is
                    // then rejected.
                    _Clicker.CheckClicker();
                    if (CalculateFacePosition())
                    {
                        OnFaceMove(new GazeEventArgs(this));
                    }
                }
                else
                {
                    // Losing the face invalidates the eye trackers too, so everything is detected
                    // again.
                    _FaceInit = true;
                    _RightEyeInit = true;
                    _LeftEyeInit = true;
                }
            }
        }

        private void ProcessInitialize(Image<Bgr, byte> image, Image<Gray, byte> grayFrame)
        {
            // Detection runs only while some tracker still needs initialising, keeping steady
            // tracking cheap.
            if (_FaceInit || _RightEyeInit || _LeftEyeInit)
            {
                var tracker = new FaceTracker(grayFrame);
                if (_FaceInit && CheckDrawFace(DrawFace.FaceBox))
                {
                    tracker.DrawFaces(image);
                }
                if (CheckDrawFace(DrawFace.EyeBox))
                {
                    tracker.DrawEyes(image);
                }

                if (tracker.HasOneFace())
                {
                    _RecognizedFace = tracker.Faces[0];
                    if (_FaceInit)
                    {
                        _FaceFeatureTracker = new FeatureTracker(grayFrame, _RecognizedFace.CalculateRectangle());
                    }
                    if (_RightEyeInit)
                    {
                        _RightEyeFeatureTracker = new FeatureTracker(grayFrame, _RecognizedFace.RightEye.Rectangle);
                        // An eye stays in init mode when its tracker found nothing usable,
                        // retrying next frame.
                        _RightEyeInit = (!_RightEyeFeatureTracker.Valid);
                    }
                    if (_LeftEyeInit)
                    {
                        _LeftEyeFeatureTracker = new FeatureTracker(grayFrame, _RecognizedFace.LeftEye.Rectangle);
                        _LeftEyeInit = (!_LeftEyeFeatureTracker.Valid);
                    }
                    // The face flag clears only when exactly one face with two eyes is seen.
                    _FaceInit = false;
                }
            }
        }

        /// <summary>
        /// Rejects a jump of more than 35 image pixels from the last point; an empty last point
        /// always passes.
        /// </summary>
        private bool LimitTrackpointDelta(PointF cur, PointF last)
        {
            if (last != Point.Empty)
            {
                if (Math.Sqrt(Math.Pow(cur.X - last.X, 2) + Math.Pow(cur.Y - last.Y, 2)) > 35)
                {
                    return false;
                }
            }
            return true;
        }

        private bool CalculateFacePosition()
        {
            if (LimitTrackpointDelta(_FaceFeatureTracker.TrackingPoint, _TrackingPoint))
            {
                // Blends new and old positions; smoothing 0.3 with new 100 and old 0 gives 30.
                var screenPoint = Image2Screen(_FaceFeatureTracker.TrackingPoint);
                var smoothing = _Config.Smoothing;
                _Position = new Point(
                    (int) (screenPoint.X*smoothing + Position.X*(1f - smoothing)),
                    (int) (screenPoint.Y*smoothing + Position.Y*(1f - smoothing))
                    );
                return true;
            }

            // The reference point is updated only on rejection, so accepted moves keep comparing
            // with the last rejected point.
            _TrackingPoint = _FaceFeatureTracker.TrackingPoint;
            return false;
        }

        /// <summary>
        /// Maps image coordinates to screen coordinates around the configured screen middle.
        /// </summary>
        private PointF Image2Screen(PointF p)
        {
            float x = p.X;
            float y = p.Y;

            float imageMiddleX, imageMiddleY;
            float screenMiddleX, screenMiddleY;

            float ratioX, ratioY;

            imageMiddleX = _Config.ImageSize.Width/2f;
            imageMiddleY = _Config.ImageSize.Height/2f;

            screenMiddleX = _Config.ScreenMiddle.X;
            screenMiddleY = _Config.ScreenMiddle.Y;

            // Image half-size scaled to screen half-size, e.g. 320 px image on 1920 px screen
            // gives 6.
            ratioX = _Config.ScreenSize.Width / 2f / imageMiddleX;
            ratioY = _Config.ScreenSize.Height / 2f / imageMiddleY;

            // Image x is mirrored by default since the camera faces the user; ReverseHorizon flips
            // it back.
            x = _Config.HorizontalGain * (imageMiddleX - x) * ratioX;
            if (_Config.ReverseHorizon)
            {
                x *= -1;
            }
            x += screenMiddleX;

            y = -1f * _Config.VerticalGain * (imageMiddleY - y) * ratioY;
            y += screenMiddleY;

            // The stored offset applies only after calibration has completed.
            if (_Config.Calibrated)
            {
                x += _Config.ScreenOffset.Width;
                y += _Config.ScreenOffset.Height;
            }

            return new PointF(x, y);
        }

        public void ResetCapture()
        {
            _FaceInit = true;
            _RightEyeInit = true;
            _LeftEyeInit = true;
        }

        public void StartCapture()
        {
            // Subscribes to Idle only on the first start, so repeated calls do not process frames
            // twice.
            if (!_CaptureInProgress)
            {
                _FaceInit = true;
                _RightEyeInit = true;
                _LeftEyeInit = true;
                Application.Idle += ProcessImage;
            }
            _CaptureInProgress = true;
        }

        public void StopCapture()
        {
            if (_CaptureInProgress)
            {
                Application.Idle -= ProcessImage;
            }
            _CaptureInProgress = false;
        }

        private void Initialize()
        {
            if (UseCapture)
            {
                try
                {
                    // A camera that fails this way leaves the capture null after the message is
                    // shown.
                    _Capture = new Capture(_Config.CameraNumber);
                }
                catch (NullReferenceException ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else
            {
                _Camera = Camera.GetCamera(_Config.CameraNumber);
                _Camera.CaptureWidth = 320;
                _Camera.CaptureHeight = 240;
            }
        }

        public bool ShowConfig()
        {
            var f = new ConfigForm();
            f.SetConfig(_Config);

            if (f.ShowDialog() == DialogResult.OK)
            {
                // Replaces the config object, but the clicker and calibrator keep the one given at
                // construction.
                _Config = f.GetConfig();
                return true;
            }
            return false;
        }

    }
}
