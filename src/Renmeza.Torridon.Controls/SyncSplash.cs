/*
 * A small fixed window with one centred label and no control box, placed by hand so its middle
 * lands on the given point.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Renmeza.Torridon.Controls
{
    /// <summary>
    ///     A small window shown while the screen reads the module's settings
    /// </summary>
    public class SyncSplash : Form
    {
        public SyncSplash(Point Centre)
        {
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(300, 80);
            // E.g. centre (500, 400) puts the 300 by 80 window at (350, 360).
            Location = new Point(Centre.X - Width / 2, Centre.Y - Height / 2);
            Text = "TestMonkey";
            Controls.Add(new Label { Text = "Synchronising with the module...", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }
    }
}
