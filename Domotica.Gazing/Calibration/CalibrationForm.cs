/*
 * Builds a fixed 240 by 120 white window with no border or taskbar entry that stays above other
 * windows and shows three centred lines of text, largest in the middle. Its start position is
 * manual, so callers place it themselves and change each line through its setter.
 */
namespace Domotica.Gazing.Calibration
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The borderless, top-most form the calibration steps move around the screens, with a top, a
    /// middle and a bottom line of text.
    /// </summary>
    class CalibrationForm : Form
    {
        private readonly Label _TopText;
        private readonly Label _MiddleText;
        private readonly Label _BottomText;

        public CalibrationForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Size = new Size(240, 120);

            _BottomText = AddLabel(DockStyle.Bottom, 10f);
            _TopText = AddLabel(DockStyle.Top, 12f);
            _MiddleText = AddLabel(DockStyle.Fill, 16f);
            // Docking lays out the last control in the collection first. Bringing the middle label
            // to the front makes it docked last, so it fills only the space left between the top
            // and bottom labels.
            _MiddleText.BringToFront();
        }

        private Label AddLabel(DockStyle dock, float fontSize)
        {
            Label label = new Label();
            label.Dock = dock;
            label.Height = 30;
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Font = new Font(FontFamily.GenericSansSerif, fontSize);
            Controls.Add(label);
            return label;
        }

        public void SetTopText(string text)
        {
            _TopText.Text = text;
        }

        public void SetMiddleText(string text)
        {
            _MiddleText.Text = text;
        }

        public void SetBottomText(string text)
        {
            _BottomText.Text = text;
        }
    }
}
