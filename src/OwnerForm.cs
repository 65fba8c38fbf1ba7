/*
 * A modal unlock prompt: a centered, top-most fixed dialog with one text box and Unlock and Cancel
 * buttons that close it with DialogResult OK or Cancel. When it is opened with ShowDialog, the
 * caller gets that result and then reads Secret for what was typed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CafeManager.Client
{
    internal class OwnerForm : Form
    {
        readonly TextBox box;
        public OwnerForm()
        {
            Text = "Owner unlock"; Size = new Size(420, 250);
            StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = UI.Bg1; ForeColor = UI.Text;
            Label l = UI.Lbl("6 అంకెల PIN లేదా Admin password", UI.T(11), UI.Text); l.Location = new Point(24, 20);
            box = UI.Box(356, true); box.Location = new Point(24, 52);
            Button ok = UI.Btn("Unlock", UI.Accent, Color.White, 170, 46); ok.Location = new Point(24, 110); ok.DialogResult = DialogResult.OK;
            Button no = UI.Btn("Cancel", Color.FromArgb(30, 41, 59), UI.Text, 170, 46); no.Location = new Point(210, 110); no.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { l, box, ok, no });
            // Enter presses Unlock and Esc presses Cancel, so either key closes the dialog with
            // that button's result.
            AcceptButton = ok; CancelButton = no;
        }
        /// <summary>
        /// Returns the text box contents as typed, with no trimming or checking here.
        /// </summary>
        public string Secret { get { return box.Text; } }
    }
}
