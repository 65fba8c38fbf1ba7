/*
 * The shared look of every form: a dark palette, the text and figure fonts, factory helpers for
 * labels, flat buttons and text boxes, rounded corners for borderless forms, and the clock and
 * rupee formats that the timer shows.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace CafeManager.Client
{
    static class UI
    {
        public static readonly Color Bg1 = Color.FromArgb(2, 6, 23), Card = Color.FromArgb(15, 23, 42);
        public static readonly Color Text = Color.FromArgb(241, 245, 249), Muted = Color.FromArgb(148, 163, 184);
        public static readonly Color Accent = Color.FromArgb(37, 99, 235), Accent2 = Color.FromArgb(56, 189, 248);
        public static readonly Color Bad = Color.FromArgb(220, 38, 38), Warn = Color.FromArgb(245, 158, 11);

        /// <summary>Text font; Nirmala UI also holds the Telugu script.</summary>
        public static Font T(float size, bool bold = false) { return new Font("Nirmala UI", size, bold ? FontStyle.Bold : FontStyle.Regular); }
        /// <summary>Figure font for the clock and amounts.</summary>
        public static Font F(float size, bool bold) { return new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular); }

        public static Label Lbl(string text, Font font, Color fore)
        {
            return new Label { Text = text, Font = font, ForeColor = fore, BackColor = Color.Transparent, AutoSize = true };
        }

        public static Button Btn(string text, Color back, Color fore, int w, int h)
        {
            var b = new Button { Text = text, BackColor = back, ForeColor = fore, Size = new Size(w, h), FlatStyle = FlatStyle.Flat, Font = T(11, true), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        public static TextBox Box(int w, bool password = false)
        {
            var t = new TextBox { Width = w, Font = T(13), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Text, BorderStyle = BorderStyle.FixedSingle };
            if (password) t.UseSystemPasswordChar = true;
            return t;
        }

        /// <summary>Clips the form to a rounded rectangle of its current size.</summary>
        public static void Round(Form f, int r)
        {
            int d = r * 2, w = f.Width, h = f.Height;
            var p = new GraphicsPath();
            p.AddArc(0, 0, d, d, 180, 90); p.AddArc(w - d, 0, d, d, 270, 90);
            p.AddArc(w - d, h - d, d, d, 0, 90); p.AddArc(0, h - d, d, d, 90, 90);
            p.CloseFigure();
            f.Region = new Region(p);
        }

        /// <summary>Seconds as H:MM:SS, so 3909 gives "1:05:09".</summary>
        public static string Clock(int s) { return string.Format("{0}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60); }

        /// <summary>Rupees: whole amounts without decimals ("₹13"), others with two ("₹17.50").</summary>
        public static string Money(double a) { return "₹" + a.ToString(a == Math.Floor(a) ? "0" : "0.00", CultureInfo.InvariantCulture); }
    }
}
