namespace Domotica.Gazing
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// A small borderless, top-most form that marks the gaze point on the screen.
    /// </summary>
    public class GazeCursorForm : Form
    {
        public GazeCursorForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Red;
            Size = new Size(16, 16);
        }

        /// <summary>
        /// Centres the form on the given screen point.
        /// </summary>
        public void SetLocation(Point position)
        {
            Location = new Point(position.X - Width / 2, position.Y - Height / 2);
        }
    }
}
