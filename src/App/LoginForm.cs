/*
 * Shows a fixed-size card-number login dialog, optionally topped by a notice from
 * Notice.EnsureLoaded that shifts every later control down. The entered card is checked by a
 * blocking NetAuth.Verify call. On success the card is stored and passed to NetAuth.Remember with
 * the expiry, and the dialog closes with DialogResult.OK. On failure the dialog stays open and
 * shows the returned message. Exit closes with DialogResult.Cancel and leaves Card empty.
 */
namespace ChanAlert.App
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Card-number login.  Shows the server notice above the card box when one is
    /// loaded.  Card is set only after the server accepts the card.
    /// </summary>
    public class LoginForm : Form
    {
        /// <summary>
        /// Stays empty unless DoLogin accepted the card, so a cancelled dialog yields an empty
        /// string.
        /// </summary>
        public string Card { get { return _card; } }

        private TextBox _txtCard;
        private Label _lblStatus;
        private Button _btnOk;
        private string _card = "";

        /// <summary>
        /// remembered pre-fills the card box. failReason, if given, is shown in the status area
        /// with its line breaks flattened to spaces.
        /// </summary>
        public LoginForm(string remembered, string failReason)
        {
            // If the notice cannot be loaded the form is shown without it.
            NoticeInfo n = null;
            // Any failure while loading the notice leaves n null, and the dialog is built without
            // the notice block.
            try { n = Notice.EnsureLoaded(1500); } catch { }
            bool hasNotice = (n != null && n.HasText);
            // The notice heading and box span roughly 14 to 144, so 152 pushes every later control
            // below them. For example, the title moves from 20 to 172 and the client height grows
            // from 348 to 500.
            int noticeH = hasNotice ? 152 : 0;
            this.Text = "天枢量化 - 卡号登录";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            this.BackColor = Color.White;
            ClientSize = new Size(520, 348 + noticeH);
            this.Font = F(9.5f);
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            int pad = 28;
            int w = ClientSize.Width - pad * 2;

            // Server-published notice above the title.
            if (hasNotice)
            {
                Label nh = new Label();
                nh.Text = "公告";
                nh.Font = F(11f, FontStyle.Bold);
                nh.ForeColor = Accent;
                nh.SetBounds(pad, 14, w, 22);
                this.Controls.Add(nh);
                TextBox nb = new TextBox();
                nb.Multiline = true;
                nb.ReadOnly = true;
                nb.ScrollBars = ScrollBars.Vertical;
                nb.BorderStyle = BorderStyle.FixedSingle;
                nb.BackColor = Color.FromArgb(250, 250, 252);
                nb.Font = F(9.5f);
                // A non-blank title is followed by a blank line. Body line breaks are first folded
                // to LF and then expanded to CRLF, so mixed endings become single CRLF breaks that
                // the multiline TextBox displays.
                nb.Text = ((n.Title ?? "").Trim().Length > 0 ? (n.Title ?? "").Trim() + "\r\n\r\n" : "")
                          + (n.Body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
                nb.SetBounds(pad, 38, w, 106);
                this.Controls.Add(nb);
                // The notice is marked seen as soon as it is displayed.
                try { Notice.MarkSeen(n.Id); } catch { }
            }

            Label h1 = new Label();
            h1.Text = "天枢量化 · 卡号登录";
            h1.Font = F(15f, FontStyle.Bold);
            h1.ForeColor = Ink;
            h1.SetBounds(pad, 20 + noticeH, w, 30);
            this.Controls.Add(h1);

            Label h2 = new Label();
            h2.Text = "第一次用要输卡号，验证过之后就不用再输了。";
            h2.ForeColor = Sub;
            h2.SetBounds(pad, 54 + noticeH, w, 22);
            this.Controls.Add(h2);

            Label lblCard = new Label();
            lblCard.Text = "卡号";
            lblCard.Font = F(9.5f, FontStyle.Bold);
            lblCard.SetBounds(pad, 90 + noticeH, w, 20);
            this.Controls.Add(lblCard);

            _txtCard = new TextBox();
            _txtCard.Text = remembered ?? "";
            _txtCard.Font = new Font("Consolas", 12f, FontStyle.Bold);
            _txtCard.BorderStyle = BorderStyle.FixedSingle;
            _txtCard.SetBounds(pad, 112 + noticeH, w, 32);
            // Typing in the card box is forced to upper case.
            _txtCard.CharacterCasing = CharacterCasing.Upper;
            this.Controls.Add(_txtCard);

            _btnOk = new Button();
            _btnOk.Text = "验证并进入";
            _btnOk.Font = F(11f, FontStyle.Bold);
            _btnOk.BackColor = Accent;
            _btnOk.ForeColor = Color.White;
            _btnOk.FlatStyle = FlatStyle.Flat;
            _btnOk.FlatAppearance.BorderSize = 0;
            _btnOk.SetBounds(pad, 160 + noticeH, 200, 42);
            // Both this click handler and the Enter key (through AcceptButton below) go through
            // DoLogin.
            _btnOk.Click += delegate { DoLogin(); };
            this.Controls.Add(_btnOk);

            Button btnCancel = new Button();
            btnCancel.Text = "退出";
            btnCancel.SetBounds(pad + 216, 160 + noticeH, 110, 42);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            this.Controls.Add(btnCancel);

            _lblStatus = new Label();
            _lblStatus.ForeColor = Color.FromArgb(180, 40, 40);
            _lblStatus.SetBounds(pad, 214 + noticeH, w, 60);
            if (!string.IsNullOrEmpty(failReason)) _lblStatus.Text = failReason.Replace("\n", " ");
            this.Controls.Add(_lblStatus);

            // "购买卡号" link copies the contact number to the clipboard.
            LinkLabel buy = new LinkLabel();
            buy.Text = "还没有卡号？联系作者 QQ 12345678 购买";
            buy.ForeColor = Accent;
            buy.SetBounds(pad, 282 + noticeH, w, 20);
            buy.Click += delegate
            {
                try { System.Windows.Forms.Clipboard.SetText("12345678"); buy.Text = "作者 QQ 已复制：12345678"; }
                catch { }
            };
            this.Controls.Add(buy);

            AcceptButton = _btnOk;
            this.ActiveControl = _txtCard;
        }

        /// <summary>
        /// Blank input is rejected locally without a server call. Otherwise the button is disabled
        /// and a status is shown; DoEvents lets them paint before the blocking Verify call. The
        /// button is re-enabled whatever the result.
        /// </summary>
        private void DoLogin()
        {
            string c = (_txtCard.Text ?? "").Trim();
            if (c.Length == 0)
            {
                Say("先把卡号粘进来。", false);
                _txtCard.Focus();
                return;
            }
            _btnOk.Enabled = false;
            _btnOk.Text = "验证中…";
            _lblStatus.ForeColor = Sub;
            _lblStatus.Text = "正在连接服务器…";
            Application.DoEvents();

            NetAuth.Result r = NetAuth.Verify(c);
            _btnOk.Enabled = true;
            _btnOk.Text = "验证并进入";
            if (r.Ok)
            {
                _card = c;
                // Remember receives the card and the expiry from the server. The success text is
                // set just before Close, so it is visible at most briefly.
                NetAuth.Remember(c, r.ExpireTime);
                _lblStatus.ForeColor = Color.FromArgb(0, 130, 60);
                // The expiry line appears only when the server returned an expiry time.
                string exp = string.IsNullOrEmpty(r.ExpireTime) ? "" : ("\n到期时间：" + r.ExpireTime);
                _lblStatus.Text = "验证通过" + exp;
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                Say(r.Message, true);
            }
        }

        private static Font F(float size) { return F(size, FontStyle.Regular); }
        /// <summary>
        /// Tries the listed families in order. Font silently substitutes another family when one is
        /// missing, so the resulting Name is compared to detect that. If none match, the generic
        /// sans-serif family is used.
        /// </summary>
        private static Font F(float size, FontStyle style)
        {
            string[] fams = { "Microsoft YaHei UI", "Microsoft YaHei", "SimSun" };
            for (int i = 0; i < fams.Length; i++)
            {
                try
                {
                    Font f = new Font(fams[i], size, style);
                    if (string.Equals(f.Name, fams[i], StringComparison.OrdinalIgnoreCase)) return f;
                }
                catch { }
            }
            return new Font(FontFamily.GenericSansSerif, size, style);
        }

        /// <summary>
        /// bad selects red and otherwise near-black. Carriage returns are removed so CRLF text
        /// shows as single line breaks in the label.
        /// </summary>
        private void Say(string msg, bool bad)
        {
            _lblStatus.ForeColor = bad ? Color.FromArgb(180, 40, 40) : Color.FromArgb(40, 40, 44);
            _lblStatus.Text = (msg ?? "").Replace("\r", "");
        }

        /// <summary>
        /// Ink colours the title, Sub the secondary text and progress status, and Accent the notice
        /// heading, the button and the link.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(28, 28, 30);
        private static readonly Color Sub = Color.FromArgb(110, 110, 118);
        private static readonly Color Accent = Color.FromArgb(0, 122, 204);
    }
}
