/*
 * The lock screen: a full-screen, borderless, top-most form that the user cannot close. A centred
 * card shows the shop name, the PC name, a clock that Tick updates, the shop's board text and the
 * online state. A customer asks for time with a name and mobile (RequestTime), and the owner
 * unlocks through OwnerForm (OwnerUnlock answers whether the secret was right).
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CafeManager.Client
{
    internal class LockForm : Form
    {
        readonly Panel card;
        readonly Label lblShop, lblPc, lblClock, lblBoard, lblOnline, lblSent;
        readonly TextBox boxName, boxMobile;

        public event Action<string, string> RequestTime;
        public event Func<string, bool> OwnerUnlock;

        public LockForm(Config cfg)
        {
            Text = "EVVIRIO Cafe Manager";
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = UI.Bg1; ForeColor = UI.Text;

            card = new Panel { Size = new Size(560, 520), BackColor = UI.Card };
            lblShop = UI.Lbl(string.Empty, UI.T(24, true), UI.Text); lblShop.Location = new Point(32, 24);
            lblPc = UI.Lbl(string.Empty, UI.T(13), UI.Accent2); lblPc.Location = new Point(34, 72);
            lblClock = UI.Lbl(string.Empty, UI.F(30, true), UI.Text); lblClock.Location = new Point(30, 104);
            lblBoard = new Label { Font = UI.T(12), ForeColor = UI.Muted, Location = new Point(34, 164), Size = new Size(492, 70) };
            Label l = UI.Lbl("Time కోసం మీ పేరు, mobile ఇవ్వండి / Ask for time", UI.T(11), UI.Text); l.Location = new Point(34, 244);
            boxName = UI.Box(240); boxName.Location = new Point(34, 276);
            boxMobile = UI.Box(240); boxMobile.Location = new Point(286, 276);
            Button req = UI.Btn("Request time", UI.Accent, Color.White, 492, 46); req.Location = new Point(34, 322);
            lblSent = UI.Lbl(string.Empty, UI.T(11), UI.Accent2); lblSent.Location = new Point(34, 378);
            lblOnline = UI.Lbl(string.Empty, UI.T(10), UI.Muted); lblOnline.Location = new Point(34, 470);
            Button own = UI.Btn("🔒 Owner", Color.FromArgb(30, 41, 59), UI.Text, 120, 38); own.Location = new Point(406, 462);
            card.Controls.AddRange(new Control[] { lblShop, lblPc, lblClock, lblBoard, l, boxName, boxMobile, req, lblSent, lblOnline, own });
            Controls.Add(card);

            req.Click += (s, e) =>
            {
                string n = boxName.Text.Trim();
                if (n == "") { MessageBox.Show(this, "మీ పేరు ఇవ్వండి.\nPlease enter your name.", Text); return; }
                if (RequestTime != null) RequestTime(n, boxMobile.Text.Trim());
                lblSent.Text = "Request పంపాం. Counter నుండి time వస్తుంది.\nRequest sent; the counter will start your time.";
            };
            own.Click += (s, e) =>
            {
                using (var f = new OwnerForm())
                    if (f.ShowDialog(this) == DialogResult.OK && OwnerUnlock != null && !OwnerUnlock(f.Secret))
                        MessageBox.Show(this, "PIN లేదా password తప్పు.\nWrong PIN or password.", Text);
            };
            Refresh(cfg);
            SetOnline(false);
            Tick();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            card.Location = new Point((ClientSize.Width - card.Width) / 2, (ClientSize.Height - card.Height) / 2);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only the program itself (or Windows shutting down) may close the lock screen.
            if (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.TaskManagerClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        public void ShowLocked()
        {
            boxName.Text = boxMobile.Text = lblSent.Text = string.Empty;
            Bounds = Screen.PrimaryScreen.Bounds;
            Show(); Activate();
        }

        /// <summary>Raises the screen, and then the open dialogs, which Windows keeps above it by itself and Mono does not.</summary>
        public void KeepOnTop() { TopMost = true; BringToFront(); foreach (Form f in Application.OpenForms) if (f != this && f.Visible) f.BringToFront(); }

        public void Tick() { lblClock.Text = DateTime.Now.ToString("hh:mm:ss tt"); }

        public void SetOnline(bool on)
        {
            lblOnline.Text = on ? "● Online" : "● Offline";
            lblOnline.ForeColor = on ? Color.FromArgb(34, 197, 94) : UI.Bad;
        }

        public void Refresh(Config cfg)
        {
            lblShop.Text = cfg.Shop == "" ? "EVVIRIO Cafe" : cfg.Shop;
            lblPc.Text = cfg.PcName;
            lblBoard.Text = cfg.Board;
        }
    }
}
