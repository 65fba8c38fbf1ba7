/*
 * First-run setup: a modal dialog that takes the owner's email and password and this PC's name.
 * OK signs in, and only on success builds Result (the given settings, or new ones) with the
 * account, the PC name and id, the owner password hash and the shop info from the cloud, then
 * closes with DialogResult OK. An empty field or a failed sign-in gets a message and the dialog
 * stays open; Cancel closes it with DialogResult Cancel.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace CafeManager.Client
{
    internal class SetupForm : Form
    {
        readonly TextBox boxEmail, boxPwd, boxPc;
        readonly Config cfg;
        public Config Result { get; private set; }

        public SetupForm(Config c)
        {
            cfg = c;
            Text = "EVVIRIO Cafe Manager - Setup"; Size = new Size(440, 400);
            StartPosition = FormStartPosition.CenterScreen; TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = UI.Bg1; ForeColor = UI.Text;
            Label l1 = UI.Lbl("Owner email", UI.T(10), UI.Muted); l1.Location = new Point(24, 16);
            boxEmail = UI.Box(376); boxEmail.Location = new Point(24, 40); boxEmail.Text = c == null ? "" : c.Login;
            Label l2 = UI.Lbl("Password", UI.T(10), UI.Muted); l2.Location = new Point(24, 86);
            boxPwd = UI.Box(376, true); boxPwd.Location = new Point(24, 110);
            Label l3 = UI.Lbl("ఈ PC పేరు / PC name", UI.T(10), UI.Muted); l3.Location = new Point(24, 150);
            boxPc = UI.Box(376); boxPc.Location = new Point(24, 180); boxPc.Text = c == null ? "" : c.PcName;
            Button ok = UI.Btn("Save", UI.Accent, Color.White, 180, 46); ok.Location = new Point(24, 250);
            Button no = UI.Btn("Cancel", Color.FromArgb(30, 41, 59), UI.Text, 180, 46); no.Location = new Point(220, 250); no.DialogResult = DialogResult.Cancel;
            ok.Click += (s, e) => Finish();
            Controls.AddRange(new Control[] { l1, boxEmail, l2, boxPwd, l3, boxPc, ok, no });
            AcceptButton = ok; CancelButton = no;
        }

        void Finish()
        {
            string email = boxEmail.Text.Trim(), pwd = boxPwd.Text, pc = boxPc.Text.Trim();
            if (email == "" || pwd == "" || pc == "") { MessageBox.Show(this, "అన్ని వివరాలు ఇవ్వండి.\nFill in every field.", Text); return; }
            try
            {
                var r = Cloud.SignIn(email, pwd);
                string uid = Cloud.Str(r, "localId");
                var cloud = new Cloud(uid, Cloud.Str(r, "refreshToken"));
                var info = cloud.Get("shops/" + uid + "/info") as IDictionary;
                var c = cfg ?? new Config();
                c.Login = email; c.Uid = uid; c.Refresh = cloud.RefreshToken;
                c.PcName = pc; c.PcId = Config.SafeKey(pc);
                c.SetPassword(pwd);
                c.ApplyInfo(info);
                Result = c;
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Sign-in కాలేదు. Email, password, internet చూడండి.\nSign-in failed: " + ex.Message, Text);
            }
        }
    }
}
