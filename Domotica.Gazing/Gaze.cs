/*
 * Runs the face-tracking loop on the WinForms Application.Idle event. Each call grabs a frame
 * through Emgu CV and equalizes a grayscale copy. When any tracker needs rebuilding, it detects a
 * single face with both eyes, and it then tracks face and eye features frame to frame. The face
 * tracking point is mapped from image to screen coordinates, smoothed into Position and raised as
 * FaceMove, and GazeClicker turns dwell at one Position into click events. Each of these events
 * reaches the Calibrator first, which starts a quick calibration the first time a face is found
 * while the Config is uncalibrated.
 */
namespace Domotica.Gazing
{
    using Domotica.Gazing.Calibration;
    using Domotica.Gazing.Extenders;
    using Emgu.CV;
    using Emgu.CV.Structure;
    using System;
    using System.Drawing;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    public class Gaze : IDisposable
    {
        /// <summary>
        /// Latest frame read successfully; it is kept when a later read returns null.
        /// </summary>
        private Image<Bgr, byte> _CurrentImage;
        private readonly Calibrator _Calibrator;
        private readonly GazeCursorForm _CameraCursor;
        private readonly GazeClicker _Clicker;
        private Camera _Camera;
        private Capture _Capture;
        private bool _CaptureInProgress;
        private Config _Config;
        private FeatureTracker _FaceFeatureTracker;
        private FeatureTracker _LeftEyeFeatureTracker;
        private Face _RecognizedFace;
        private FeatureTracker _RightEyeFeatureTracker;
        private DrawFace _DrawFace;

        private EyeState _LeftEyeStatus = EyeState.Unknown;
        private EyeState _RightEyeStatus = EyeState.Unknown;
        /// <summary>
        /// Last face tracking point in image coordinates, used by LimitTrackpointDelta; Point.Empty
        /// counts as having no previous point.
        /// </summary>
        private PointF _TrackingPoint = Point.Empty;

        /// <summary>
        /// True means the matching tracker must be rebuilt from a fresh detection; all three start
        /// true so the first frames run detection.
        /// </summary>
        private bool _FaceInit = true;
        private bool _LeftEyeInit = true;
        private bool _RightEyeInit = true;

        /// <summary>
        /// Chooses the Emgu Capture path over the Camera path; nothing in this class changes it.
        /// </summary>
        private bool UseCapture = true;
        /// <summary>
        /// Smoothed screen position, starting at (0,0), so the first frames approach the target
        /// gradually from the origin.
        /// </summary>
        private Point _Position;

        private GazeEventHandler _FaceMove;
        private ImageProcessedEventHandler _ImageProcessed;
        private GazeClickEventHandler _GazeClicked;
        private GazeClickElapsedEventHandler _GazeClickedElapsed;

        /// <summary>
        /// The config must be loaded before Initialize opens the camera by CameraNumber, and the
        /// clicker and calibrator receive this same Config object. StartCapture comes last, so no
        /// frame is handled before every field is set.
        /// </summary>
        public Gaze()
        {
            this.DrawFace = DrawFace.All;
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
                _Config = new Config();
        }

        #region Properties

        public DrawFace DrawFace
        {
            get { return _DrawFace; }
            set { _DrawFace = value; }
        }

        public PointF TrackingPoint
        {
            get { return _TrackingPoint; }
        }

        public Image<Bgr, byte> CurrentImage
        {
            get { return _CurrentImage; }
        }

        /// <summary>
        /// Reports Unknown while the eye waits for re-detection, hiding the status left over from
        /// before the loss.
        /// </summary>
        public EyeState LeftEyeStatus
        {
            get
            {
                if (_LeftEyeInit)
                    return EyeState.Unknown;
                else
                    return _LeftEyeStatus;
            }
        }
        public EyeState RightEyeStatus
        {
            get
            {
                if (_RightEyeInit)
                    return EyeState.Unknown;
                else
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

        #endregion

        #region Events

        public event GazeEventHandler FaceMove
        {
            // Synchronized locks on this instance, so concurrent add and remove calls cannot lose
            // a handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _FaceMove += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _FaceMove -= value;
            }
        }
        /// <summary>
        /// The cursor form and the Calibrator see each move before outside subscribers do.
        /// </summary>
        protected virtual void OnFaceMove(GazeEventArgs e)
        {
            _CameraCursor.SetLocation(e.Position);
            _Calibrator.OnFaceMove(e);

            if (_FaceMove != null)
            {
                _FaceMove(this, e);
            }
        }

        public event ImageProcessedEventHandler ImageProcessed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _ImageProcessed += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _ImageProcessed -= value;
            }
        }
        protected virtual void OnImageProcessed(ImageProcessedEventArgs e)
        {
            if (_ImageProcessed != null)
            {
                _ImageProcessed(this, e);
            }
        }

        public event GazeClickEventHandler GazeClicked
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _GazeClicked += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _GazeClicked -= value;
            }
        }
        /// <summary>
        /// Public so GazeClicker can raise it; the Calibrator gets the click before subscribers.
        /// </summary>
        public void OnGazeClick(GazeClickEventArgs e)
        {
            _Calibrator.OnGazeClick(e);

            if (_GazeClicked != null)
            {
                _GazeClicked(this, e);
            }
        }

        public event GazeClickElapsedEventHandler GazeClickedElapsed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                _GazeClickedElapsed += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                _GazeClickedElapsed -= value;
            }
        }
        public void OnGazeClickElapsedChanged(GazeClickElapsedEventArgs e)
        {
            _Calibrator.OnGazeClickedElapsed(e);

            if (_GazeClickedElapsed != null)
            {
                _GazeClickedElapsed(this, e);
            }
        }

        #endregion

        #region Main Functions

        /// <summary>
        /// Stops the idle loop first, so ProcessImage is no longer called once the capture objects
        /// are disposed.
        /// </summary>
        public void Dispose()
        {
            StopCapture();
            if (_Capture != null) _Capture.Dispose();
            if (_Camera != null) _Camera.Dispose();
            _CameraCursor.Close();
        }

        /// <summary>
        /// True when any bit of the given flag is set in DrawFace.
        /// </summary>
        private bool CheckDrawFace(DrawFace drawFace)
        {
            return (DrawFace & drawFace) != 0;
        }

        /// <summary>
        /// Runs on the UI thread once per idle event. When no frame arrives, only ImageProcessed is
        /// raised, still carrying the previous CurrentImage.
        /// </summary>
        private void ProcessImage(object sender, EventArgs arg)
        {
            Image<Bgr, byte> image = ProcessCapture();

            if (image != null)
            {
                _CurrentImage = image;
                // Detection and tracking use the equalized gray copy, while drawing goes onto the
                // color image.
                Image<Gray, byte> grayFrame = image.Convert<Gray, byte>();
                grayFrame._EqualizeHist();

                this.ProcessInitialize(image, grayFrame);

                // Sits after ProcessInitialize and before ProcessFace, so in the frame where a
                // face is first found the calibration processors exist before ProcessFace forwards
                // events to the Calibrator.
                if (!_FaceInit)
                {
                    if (!_Calibrator.Calibrated)
                    {
                        _Calibrator.Quick();
                    }
                }

                // The face goes before the eyes: a lost face sets both eye flags, so eye tracking
                // is skipped in that same frame.
                this.ProcessFace(image, grayFrame);
                this.ProcessRightEye(image, grayFrame);
                this.ProcessLeftEye(image, grayFrame);
            }

            OnImageProcessed(new ImageProcessedEventArgs(this));
        }

        /// <summary>
        /// Returns null when the camera could not be opened or delivers no image.
        /// </summary>
        private Image<Bgr, byte> ProcessCapture()
        {
            Image<Bgr, byte> image = null;

            if (UseCapture)
                image = _Capture == null ? null : _Capture.QueryFrame();
            else
            {
                Bitmap current = _Camera.GetCurrentImage();
                if (current != null)
                {
                    image = new Image<Bgr, byte>(current);
                }
            }
            return image;
        }

        /// <summary>
        /// Tracks only while the eye is initialized. A failed track or a ReOpen status sends the
        /// eye back to detection on the next frame, and the 100 ms sleep blocks the UI thread.
        /// </summary>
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
                    if (_LeftEyeStatus == EyeState.ReOpen)
                    {
                        _LeftEyeInit = true;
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
                    // RightEyeStatus returns the field here, since _RightEyeInit is false inside
                    // this branch.
                    if (RightEyeStatus == EyeState.ReOpen)
                    {
                        _RightEyeInit = true;
                        System.Threading.Thread.Sleep(100);
                    }
                }
                else
                {
                    _RightEyeInit = true;
                }
            }
        }

        /// <summary>
        /// Runs whenever a tracker exists, even with _FaceInit set, so the previous tracker keeps
        /// being used until ProcessInitialize builds a new one.
        /// </summary>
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
                    // CheckClicker reads Position before CalculateFacePosition updates it, so
                    // dwell timing uses the previous frame's position.
                    _Clicker.CheckClicker();
                    if (CalculateFacePosition())
                    {
                        OnFaceMove(new GazeEventArgs(this));
                    }
                }
                else
                {
                    // Losing the face also invalidates both eyes, because their trackers were
                    // built from that face's detection.
                    _FaceInit = true;
                    _RightEyeInit = true;
                    _LeftEyeInit = true;
                }
            }
        }

        /// <summary>
        /// Builds one FaceTracker per frame, and only while some flag is set; detection happens
        /// when Faces is first read. Face boxes are drawn only during face re-detection, but eye
        /// boxes whenever any flag is set. With exactly one face that has both eyes, the face
        /// tracker is rebuilt only if _FaceInit is set. Each eye tracker is rebuilt if its flag is
        /// set and stays pending while Valid is false. With zero or several faces every flag stays
        /// as it was and the next frame tries again.
        /// </summary>
        private void ProcessInitialize(Image<Bgr, byte> image, Image<Gray, byte> grayFrame)
        {
            if (_FaceInit || _RightEyeInit || _LeftEyeInit)
            {
                FaceTracker faceTracker = new FaceTracker(grayFrame);
                if (_FaceInit)
                {
                    if (CheckDrawFace(DrawFace.FaceBox))
                    {
                        faceTracker.DrawFaces(image);
                    }
                }
                if (CheckDrawFace(DrawFace.EyeBox))
                {
                    faceTracker.DrawEyes(image);
                }
                if (faceTracker.HasOneFace())
                {
                    _RecognizedFace = faceTracker.Faces[0];
                    if (_FaceInit)
                    {
                        _FaceFeatureTracker = new FeatureTracker(grayFrame, _RecognizedFace.CalculateRectangle());
                    }
                    if (_RightEyeInit)
                    {
                        _RightEyeFeatureTracker = new FeatureTracker(grayFrame, _RecognizedFace.RightEye.Rectangle);
                        _RightEyeInit = !_RightEyeFeatureTracker.Valid;
                    }
                    if (_LeftEyeInit)
                    {
                        _LeftEyeFeatureTracker = new FeatureTracker(grayFrame, _RecognizedFace.LeftEye.Rectangle);
                        _LeftEyeInit = !_LeftEyeFeatureTracker.Valid;
                    }
                    _FaceInit = false;
                }
            }
        }

        /// <summary>
        /// Rejects a jump longer than 35 image pixels. From (100,100) to (130,120) the distance is
        /// sqrt(900+400), about 36.1, so the jump is rejected; to (120,110) it is about 22.4 and is
        /// accepted. With no previous point every move passes.
        /// </summary>
        private bool LimitTrackpointDelta(PointF cur, PointF last)
        {
            if (last != Point.Empty)
                if (Math.Sqrt(Math.Pow(cur.X - last.X, 2) + Math.Pow(cur.Y - last.Y, 2)) > 35)
                {
                    return false;
                }
            return true;
        }

        /// <summary>
        /// Exponential smoothing toward the mapped point. With Smoothing 0.25, a previous X of 400
        /// and a target of 800, the new X is 0.25*800 + 0.75*400 = 500, truncated to int. Accepted
        /// or not, the new point becomes the reference for the next comparison; a rejected jump
        /// reports no move.
        /// </summary>
        private bool CalculateFacePosition()
        {
            if (LimitTrackpointDelta(_FaceFeatureTracker.TrackingPoint, _TrackingPoint))
            {
                PointF sp = Image2Screen(_FaceFeatureTracker.TrackingPoint);
                float s = _Config.Smoothing;
                _Position = new Point((int)(sp.X * s + Position.X * (1 - s)), (int)(sp.Y * s + Position.Y * (1 - s)));
                _TrackingPoint = _FaceFeatureTracker.TrackingPoint;
                return true;
            }
            else
            {
                _TrackingPoint = _FaceFeatureTracker.TrackingPoint;
                return false;
            }
        }

        /// <summary>
        /// Maps an image point linearly around both centers, mirroring X unless ReverseHorizon is
        /// set. With ImageSize 320x240, ScreenSize 1920x1080, ScreenMiddle (960,540) and gains of
        /// 1, g is 960/160=6, so image X 150 gives (160-150)*6+960=1020. Likewise h is 540/120=4.5,
        /// so image Y 130 gives -(120-130)*4.5+540=585.
        /// </summary>
        private PointF Image2Screen(PointF p)
        {
            float x = p.X;
            float y = p.Y;

            float icx = _Config.ImageSize.Width / 2f;
            float icy = _Config.ImageSize.Height / 2f;

            float scx = _Config.ScreenMiddle.X;
            float scy = _Config.ScreenMiddle.Y;

            float g = _Config.ScreenSize.Width / 2f / icx;
            float h = _Config.ScreenSize.Height / 2f / icy;

            x = _Config.HorizontalGain * (icx - x) * g;
            if (_Config.ReverseHorizon)
                x *= -1;
            x += scx;

            y = -1 * _Config.VerticalGain * (icy - y) * h;
            y += scy;

            // ScreenOffset is added only once calibration has finished.
            if (_Config.Calibrated)
            {
                x += _Config.ScreenOffset.Width;
                y += _Config.ScreenOffset.Height;
            }

            return new PointF(x, y);
        }

        #endregion

        /// <summary>
        /// Forces re-detection on the next frame without discarding the current trackers.
        /// </summary>
        public void ResetCapture()
        {
            _FaceInit = true;
            _RightEyeInit = true;
            _LeftEyeInit = true;
        }

        /// <summary>
        /// Starts the full calibration of every screen's corners, unless a calibration has already
        /// started.
        /// </summary>
        public void StartCalibration()
        {
            _Calibrator.Start();
        }

        /// <summary>
        /// Subscribes only once however often it is called, and resets the flags so detection
        /// restarts for the new capture.
        /// </summary>
        public void StartCapture()
        {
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

        /// <summary>
        /// The Capture path shows a NullReferenceException in a message box and leaves _Capture
        /// null, so no frame is read. The Camera path uses a fixed 320x240 capture size.
        /// </summary>
        private void Initialize()
        {
            if (UseCapture)
            {
                try
                {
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

        /// <summary>
        /// Replaces only this class's reference, while _Clicker and _Calibrator keep the Config
        /// object they were given at construction. Any result other than OK returns false and keeps
        /// the old config.
        /// </summary>
        public bool ShowConfig()
        {
            var form = new ConfigForm();
            form.SetConfig(_Config);
            if (form.ShowDialog() == DialogResult.OK)
            {
                _Config = form.GetConfig();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Detection for one gray frame: Faces is computed on first access and cached, so HasOneFace
    /// and the draw methods share a single detection.
    /// </summary>
    class FaceTracker
    {
        private readonly Image<Gray, byte> _GrayImage;
        private FaceList _Faces;

        public FaceTracker(Image<Gray, byte> grayImage)
        {
            _GrayImage = grayImage;
        }

        public Image<Gray, byte> GrayImage
        {
            get
            {
                return _GrayImage;
            }
        }

        public FaceList Faces
        {
            get
            {
                if (_Faces == null)
                {
                    _Faces = FaceRecognizer.FindFaces(GrayImage);
                }
                return _Faces;
            }
        }

        /// <summary>
        /// Requires exactly one face and both of its eyes, because the eye trackers are built from
        /// those rectangles.
        /// </summary>
        public bool HasOneFace()
        {
            if (Faces.Count != 1)
                return false;
            Face face = Faces[0];
            return (face.LeftEye != null && face.RightEye != null);
        }

        public void DrawFaces(Image<Bgr, byte> image)
        {
            foreach (Face face in Faces)
            {
                face.Draw(image);
            }
        }
        public void DrawAllEyes(Image<Bgr, byte> image)
        {
            foreach (Face face in Faces)
            {
                face.DrawAllEyes(image);
            }
        }
        public void DrawEyes(Image<Bgr, byte> image)
        {
            foreach (Face face in Faces)
            {
                face.DrawEyes(image);
            }
        }
    }
}
