/*
 * Runs one window whose background shows each processed frame, logs face moves, dwell times and
 * clicks to the console, and disposes the gaze object when the window closes. The --config and
 * --calibrate arguments start those steps, in that order, before the message loop.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Domotica.Gazing.Example
{
    /// <summary>
    /// Shows each processed camera frame with its overlays and prints the gaze events.
    /// Arguments: --config opens the settings dialog first, --calibrate starts the full calibration.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var form = new Form { Text = "Domotica.Gazing", ClientSize = new System.Drawing.Size(320, 240) };

            var gaze = new Gaze();
            gaze.ImageProcessed += (sender, e) =>
            {
                if (e.CurrentImage != null)
                {
                    // The previous bitmap is disposed only after the new one is shown, so the form
                    // never paints a disposed image.
                    var old = form.BackgroundImage;
                    form.BackgroundImage = e.CurrentImage.ToBitmap();
                    form.Refresh();
                    if (old != null) old.Dispose();
                }
            };
            gaze.FaceMove += (sender, e) => Console.WriteLine("move {0} left eye {1} right eye {2}", e.Position, e.LeftEyeState, e.RightEyeState);
            gaze.GazeClickedElapsed += (sender, e) => Console.WriteLine("dwell {0} ms", e.Elapsed);
            gaze.GazeClicked += (sender, e) => Console.WriteLine("click {0}", e.Position);
            form.FormClosed += (sender, e) => gaze.Dispose();

            if (args.Contains("--config"))
                gaze.ShowConfig();
            if (args.Contains("--calibrate"))
                gaze.StartCalibration();
            Application.Run(form);
        }
    }
}
