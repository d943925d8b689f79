/*
 * Holds the settings for a camera-driven pointer: camera choice, gains, smoothing, image size and
 * dwell-click options. The constructor fills in defaults and measures the combined area of all
 * attached screens, along with its size and centre. Those screen values are marked to be left out
 * of the XML, so they always come from the current displays. Save writes the object as XML under
 * the user's application data folder. Load reads it back, or returns null when the file is missing
 * or cannot be read.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.Serialization;
using System.IO;


namespace Domotica.Gazing
{
    [Serializable]
    public class Config
    {
        public Config()
        {
            // XmlSerializer creates objects through this constructor, so a loaded config also gets
            // screen values measured fresh rather than stored ones.
            this.ScreenBounds = GetScreenBounds();
            this.ScreenSize = GetScreenSize(ScreenBounds);
            this.ScreenMiddle = GetScreenMiddle(ScreenBounds);
            this.Smoothing = 1.0f;
            this.HorizontalGain = 6.0f;
            this.VerticalGain = 6.0f;
            this.ImageSize = new Size(320, 240);
            this.MouseClickRadius = 20;
            this.MouseClickDwell = 3000;
            this.MouseClicks = true;
            // A new config starts as calibrated, but Load sets this to false.
            this.Calibrated = true;
        }

        public bool MouseClicks { get; set; }

        public string CameraName { get; set; }
        public int CameraNumber { get; set; }

        [XmlIgnore]
        public Rectangle ScreenBounds { get; set; }
        [XmlIgnore]
        public Size ScreenSize { get; set; }
        [XmlIgnore]
        public PointF ScreenMiddle { get; set; }

        public float HorizontalGain { get; set; }
        public float VerticalGain { get; set; }
        public float Smoothing { get; set; }
        public bool ReverseHorizon { get; set; }
        public Size ImageSize { get; set; }
        public float MouseClickRadius { get; set; }
        public int MouseClickDwell { get; set; }
        public bool Calibrated { get; set; }
        public Size ScreenOffset { get; set; }

        private static string GetFileName()
        {
            return Path.Combine(Application.UserAppDataPath, "WebCamConfig.xml");
        }

        public void Save()
        {
            var fileName = GetFileName();

            // The folder may not exist yet, and without it the StreamWriter would fail to open the
            // file.
            Directory.CreateDirectory(Application.UserAppDataPath);

            StreamWriter sw = null;

            try
            {
                sw = new StreamWriter(fileName);
                XmlSerializer XmlSer = new XmlSerializer(typeof(Config));
                XmlSer.Serialize(sw, this);
            }
            catch (Exception e)
            {
                // Errors are shown to the user and not rethrown, so callers cannot tell whether
                // the save succeeded.
                MessageBox.Show(e.Message);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }

        public static Config Load()
        {
            var fileName = GetFileName();
            if (!File.Exists(fileName))
                return null;

            StreamReader sr = null;

            try
            {
                sr = new StreamReader(fileName);
                XmlSerializer XmlSer = new XmlSerializer(typeof(Config));
                Config config = XmlSer.Deserialize(sr) as Config;
                // Every config read from disk is marked uncalibrated.
                config.Calibrated = false;
                return config;
            }
            catch
            {
                // Leave unreadable config-files
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }

            return null;
        }

        private static Size GetScreenSize(Rectangle bounds)
        {
            return new Size(bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
        }

        private static PointF GetScreenMiddle(Rectangle bounds)
        {
            // The halving is integer division before the conversion to float: a width of 1921 with
            // left 0 gives 960, not 960.5.
            return new PointF((bounds.Right - bounds.Left) / 2 + bounds.Left,
                (bounds.Bottom - bounds.Top) / 2 + bounds.Top);
        }

        private static Rectangle GetScreenBounds()
        {
            // The starting values are the extremes, so the first screen replaces them. For
            // example, screens (0,0,1920,1080) and (1920,0,1280,1024) combine to (0,0,3200,1080).
            int left = int.MaxValue;
            int right = int.MinValue;
            int top = int.MaxValue;
            int bottom = int.MinValue;

            foreach (var screen in Screen.AllScreens)
            {
                left = Math.Min(screen.Bounds.Left, left);
                right = Math.Max(screen.Bounds.Right, right);
                top = Math.Min(screen.Bounds.Top, top);
                bottom = Math.Max(screen.Bounds.Bottom, bottom);
            }

            return new Rectangle(left, top, right - left, bottom - top);
        }
    }
}
