using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Domotica.Gazing.Tests
{
    /// <summary>
    /// Camera frames for the Capture stand-in, the settings file, the idle loop Gaze runs on, and
    /// private fields.
    /// </summary>
    internal static class Helpers
    {
        /// <summary>
        /// Writes one 320x240 frame per shift into a new folder that CAPTURE_FRAMES then names: cut
        /// from the astronaut photo grown by scale, each shift moving the cut right and so the face
        /// left. A scale of 0 gives blank grey frames.
        /// </summary>
        public static string WriteFrames(double scale, params int[] shifts)
        {
            string folder = Path.Combine(Path.GetTempPath(), "gazing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (var photo = new Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "astronaut.png")))
            using (var grown = scale > 0 ? new Bitmap(photo, (int)(photo.Width * scale), (int)(photo.Height * scale)) : null)
            {
                for (int i = 0; i < shifts.Length; i++)
                {
                    using (var frame = new Bitmap(320, 240))
                    {
                        using (var g = Graphics.FromImage(frame))
                        {
                            if (scale > 0)
                                g.DrawImage(grown, new Rectangle(0, 0, 320, 240), new Rectangle((int)(100 * scale) + shifts[i], (int)(35 * scale), 320, 240), GraphicsUnit.Pixel);
                            else
                                g.Clear(Color.Gray);
                        }
                        frame.Save(Path.Combine(folder, string.Format("frame{0:000}.png", i)), ImageFormat.Png);
                    }
                }
            }
            Environment.SetEnvironmentVariable("CAPTURE_FRAMES", folder);
            return folder;
        }

        public static string ConfigFile
        {
            get { return Path.Combine(Application.UserAppDataPath, "WebCamConfig.xml"); }
        }

        public static void RemoveConfig()
        {
            File.Delete(ConfigFile);
        }

        /// <summary>
        /// Raises Application.Idle, on which Gaze handles a frame, until done or the time is up.
        /// </summary>
        public static void Pump(Func<bool> done, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.RaiseIdle(EventArgs.Empty);
                Thread.Sleep(5);
            }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }
    }
}
