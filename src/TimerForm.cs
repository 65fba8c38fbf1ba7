/*
 * A borderless, top-most, rounded timer strip that switches between a customer session view and an
 * owner view. Button presses go out through the EndClicked, LockClicked and ExitClicked events;
 * the form does not act on them itself. ShowSession or ShowOwner sets the mode flag, the buttons
 * and the labels, then places and shows the window. SetLeft or SetOpen then refreshes the time and
 * amount. The owner flag decides what the End/Lock button raises. The moved flag, set by dragging,
 * stops later Show calls from snapping the window back to the top-right corner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CafeManager.Client
{
    internal class TimerForm : Form
    {
        readonly Label lblPc, lblTime, lblAmt;
        readonly Button btnEnd, btnSetup, btnExit;
        /// <summary>
        /// True after ShowOwner and false after ShowSession.
        /// </summary>
        bool owner;
        /// <summary>
        /// Once a drag sets this, nothing here clears it, so Place leaves the window where the user
        /// put it.
        /// </summary>
        bool moved;
        /// <summary>
        /// Last cursor position seen during a drag, in screen coordinates.
        /// </summary>
        Point drag;

        public TimerForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(380, 70);
            BackColor = Color.FromArgb(15, 23, 42);
            UI.Round(this, 16);

            lblPc = UI.Lbl(string.Empty, UI.T(9), UI.Muted); lblPc.Location = new Point(16, 8);
            lblTime = UI.Lbl(string.Empty, UI.F(18, true), UI.Text); lblTime.Location = new Point(14, 28);
            lblAmt = UI.Lbl(string.Empty, UI.F(13, true), UI.Accent2); lblAmt.Location = new Point(150, 34);

            btnEnd = UI.Btn("End", UI.Bad, Color.White, 80, 42); btnEnd.Location = new Point(290, 14); btnEnd.Font = UI.F(11, true);
            btnSetup = UI.Btn("⚙", Color.FromArgb(30, 41, 59), UI.Text, 42, 42); btnSetup.Location = new Point(196, 14); btnSetup.Visible = false;
            btnExit = UI.Btn("Exit", Color.FromArgb(30, 41, 59), UI.Text, 46, 42); btnExit.Location = new Point(242, 14); btnExit.Visible = false; btnExit.Font = UI.F(10, true);
            btnEnd.Click += (s, e) =>
            {
                // In owner mode the button reads Lock and raises LockClicked at once, with no
                // prompt. In session mode EndClicked is raised only after Yes. Each event is
                // raised only if a handler is attached.
                if (owner) { if (LockClicked != null) LockClicked(); return; }
                if (MessageBox.Show(this, "Session end చేసి logout అవ్వాలా?\nEnd your session?", "EVVIRIO Cafe Manager", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    if (EndClicked != null) EndClicked();
            };
            btnExit.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "ఈ PC లో Cafe Manager close చేయాలా?", "EVVIRIO Cafe Manager", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    if (ExitClicked != null) ExitClicked();
            };
            btnSetup.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "PC పేరు / shop account మార్చాలా? Cafe Manager restart అవుతుంది.", "Setup", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // A new instance is started with the /setup argument, and any failure to start it
                // is swallowed. ExitClicked is raised either way, so this instance exits even if
                // the new one never started.
                try { System.Diagnostics.Process.Start(Application.ExecutablePath, "/setup"); } catch { }
                if (ExitClicked != null) ExitClicked();
            };
            Controls.AddRange(new Control[] { lblPc, lblTime, lblAmt, btnSetup, btnExit, btnEnd });

            // drag to move
            foreach (Control c in new Control[] { this, lblPc, lblTime, lblAmt })
            {
                // Screen coordinates are used instead of e.Location so that the movement is
                // measured the same way whichever label or the form itself is under the mouse.
                c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) drag = Cursor.Position; };
                c.MouseMove += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        Point p = Cursor.Position;
                        // Example: drag (500,300) and cursor (510,295) move the window 10 px right
                        // and 5 px up. Drag is then updated so the next move is measured from the
                        // new point.
                        Location = new Point(Left + p.X - drag.X, Top + p.Y - drag.Y);
                        drag = p; moved = true;
                    }
                };
            }
        }
        public event Action EndClicked;
        protected override CreateParams CreateParams
        {
            // Adds an extended window style bit, which is read when the window handle is created.
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x00000080; return cp; }
        }

        void Place()
        {
            if (moved) return;
            // Example: a 1920x1040 work area at the origin and a width of 380 give Location
            // (1524,16).
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(wa.Right - Width - 16, wa.Top + 16);
        }
        public void ShowSession(string pc, string cust)
        {
            owner = false; btnEnd.Text = "End"; btnEnd.BackColor = UI.Bad; btnExit.Visible = false; btnSetup.Visible = false; lblAmt.Visible = true;
            // Example: "PC-3" and "Guest" give "PC-3 · Guest"; an empty or null customer gives
            // just "PC-3".
            lblPc.Text = pc + (string.IsNullOrEmpty(cust) ? string.Empty : " · " + cust);
            Place(); Show();
        }
        public void ShowOwner(string pc)
        {
            owner = true; btnEnd.Text = "Lock"; btnEnd.BackColor = UI.Accent; btnExit.Visible = true; btnSetup.Visible = true; lblAmt.Visible = false;
            // The time label is set directly, and a later SetLeft or SetOpen call would overwrite
            // it.
            lblPc.Text = pc + " · Owner mode"; lblTime.Text = "🔓 Owner";
            Place(); Show();
        }
        public void SetLeft(int secs, double amt)
        {
            lblTime.Text = UI.Clock(secs) + " left";
            // At 300 seconds (five minutes) or less, the time turns to the warning colour.
            lblTime.ForeColor = secs <= 300 ? UI.Warn : UI.Text;
            lblAmt.Text = UI.Money(amt);
            // Placing the amount 8 px past the time label's right edge keeps it next to the time
            // as the time text changes width.
            lblAmt.Left = lblTime.Right + 8;
        }
        public void SetOpen(int usedSecs, double amt)
        {
            lblTime.Text = UI.Clock(usedSecs) + " used";
            // Resets the colour, which SetLeft may have left at the warning colour.
            lblTime.ForeColor = UI.Text;
            lblAmt.Text = UI.Money(amt);
            lblAmt.Left = lblTime.Right + 8;
        }
        public event Action LockClicked;
        public event Action ExitClicked;
    }
}
