/*
 * Shows a fixed-size dialog that displays one notice: a heading, an optional publish-time line,
 * and a read-only scrolling box holding the notice title and body, closed by a single OK button.
 * The layout is placed by hand from top to bottom with a running y cursor, so each control's
 * position depends on whether the optional line above it was added.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ChanAlert.App
{
    public class NoticeForm : Form
    {
        private readonly NoticeInfo _n;

        public NoticeForm(NoticeInfo n)
        {
            // A null notice becomes an empty NoticeInfo, so the reads of Updated, Body and Title
            // below need no null checks.
            _n = n ?? new NoticeInfo();
            Text = "天枢量化 - 公告";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            BackColor = Color.White;
            ClientSize = new Size(560, 420);
            Font = new Font("Microsoft YaHei UI", 9.5f);
            // If the icon can't be pulled from the executable, the failure is ignored and the form
            // keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // With the 560-wide client area, w = 560 - 40 = 520, so every control spans the width
            // between 20-pixel margins; y is the next free row.
            int pad = 20, w = ClientSize.Width - pad * 2, y = 18;
            var title = new Label
            {
                Text = "公告",
                Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold),
                ForeColor = Color.FromArgb(28, 28, 30),
            };
            title.SetBounds(pad, y, w, 28);
            Controls.Add(title);
            y += 34;
            // The publish-time line is only added when Updated has text, and it pushes the text
            // box down by 24 pixels.
            if (!string.IsNullOrEmpty(_n.Updated))
            {
                var sub = new Label
                {
                    Text = "发布于 " + _n.Updated,
                    ForeColor = Color.FromArgb(130, 130, 140),
                };
                sub.SetBounds(pad, y, w, 18);
                Controls.Add(sub);
                y += 24;
            }

            string body = _n.Body ?? "";
            if (!string.IsNullOrEmpty(_n.Title)) body = _n.Title.Trim() + "\r\n\r\n" + body;
            // Collapsing every CRLF to LF first and then expanding every LF back to CRLF makes
            // both kinds of line end show as breaks in the TextBox without ever doubling a CRLF.
            body = body.Replace("\r\n", "\n").Replace("\n", "\r\n");
            var tb = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(250, 250, 252),
                BorderStyle = BorderStyle.FixedSingle,
                Text = body,
            };
            // The box fills down to 62 pixels above the bottom, leaving room for the button row;
            // with the publish line, y = 18 + 34 + 24 = 76, giving a height of 420 - 76 - 62 =
            // 282.
            tb.SetBounds(pad, y, w, ClientSize.Height - y - 62);
            Controls.Add(tb);

            var ok = new Button
            {
                Text = "知道了",
            };
            // x = 560 - 116 = 444 and width 96 put the right edge at 540, matching the 20-pixel
            // margin.
            ok.SetBounds(ClientSize.Width - 116, ClientSize.Height - 46, 96, 32);
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(ok);
            // Enter closes the dialog with OK, the same as a click.
            AcceptButton = ok;
            ActiveControl = tb;
        }
    }
}
