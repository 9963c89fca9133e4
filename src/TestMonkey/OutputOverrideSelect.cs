/*
 * A fixed-size dialog asks which output mode to force, with two radio buttons; 3V3 is selected
 * when it opens. OK and Cancel set the dialog result, and Enter and Escape trigger them through
 * AcceptButton and CancelButton. The choice is read through OverrideMode.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TestMonkey
{
    /// <summary>
    ///     Asked when the module refuses to power up because it cannot tell the output mode (no cable, error 0x60):
    ///     the user chooses the mode to force.
    /// </summary>
    public class OutputOverrideSelect : Form
    {
        public enum OverrideSelectResult
        {
            Override3v3,
            Override5v
        }

        private readonly RadioButton m3v3, m5v;

        /// <summary>
        /// Only 3V3 is tested: any state other than 3V3 checked reads as 5V. The two buttons share
        /// one container, so exactly one is checked.
        /// </summary>
        public OverrideSelectResult OverrideMode => m3v3.Checked ? OverrideSelectResult.Override3v3 : OverrideSelectResult.Override5v;

        public OutputOverrideSelect()
        {
            Text = "Select Output Mode";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 150);
            Label Info = new Label { Text = "The module cannot detect the output mode of the attached cable.\nChoose the mode to use:", Location = new Point(12, 10), Size = new Size(320, 36) };
            m3v3 = new RadioButton { Text = "3V3", Location = new Point(20, 50), Checked = true };
            m5v = new RadioButton { Text = "5V", Location = new Point(20, 75) };
            Button OK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(170, 112) };
            Button Cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(255, 112) };
            Controls.AddRange(new Control[] { Info, m3v3, m5v, OK, Cancel });
            AcceptButton = OK;
            CancelButton = Cancel;
        }
    }
}
