/*
 * Shows a counter message as a borderless, rounded, top-most card centered on screen. The card has
 * a sender heading, the message text, and an OK button that closes it. The private constructor
 * makes callers go through the static Show, which opens the card modelessly and activates it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CafeManager.Client
{
    internal class NoticeForm : Form
    {
        NoticeForm(string from, string text)
        {
            Text = "Message";
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            Size = new Size(520, 270);
            BackColor = UI.Card; ForeColor = UI.Text;
            UI.Round(this, 18);

            // A null or empty sender is shown as "Counter".
            Label h = UI.Lbl("📢  " + (string.IsNullOrEmpty(from) ? "Counter" : from), UI.T(12, true), UI.Accent2);
            h.Location = new Point(28, 22);
            Label t = new Label { Text = text, Font = UI.T(15, true), ForeColor = UI.Text, Location = new Point(28, 60), Size = new Size(464, 120) };
            Button ok = UI.Btn("OK", UI.Accent, Color.White, 464, 48); ok.Location = new Point(28, 196);
            ok.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { h, t, ok });
            // The sound plays during construction, before the card is shown.
            System.Media.SystemSounds.Exclamation.Play();
        }
        public static void Show(string from, string text)
        {
            NoticeForm f = new NoticeForm(from, text);
            // Show is modeless, so the caller does not wait, and several notices can be open at
            // once.
            f.Show(); f.Activate();
        }
    }
}
