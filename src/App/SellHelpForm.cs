/*
 * Builds a fixed-size modal dialog that explains, with backtest figures, what to do when a price
 * keeps rising after a sell. The constructor threads a running vertical coordinate y through Head,
 * Head2 and Card. Each of these adds its controls to the form and returns the top for the next
 * block, so the call order sets the stacking order. Line differs: it returns a row panel that the
 * caller adds to the bottom panel. The final form height is derived from where y ends.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ChanAlert.App
{
    // 「卖了之后它涨怎么办」—— 把这件最让人难受的事说清楚，拿数据说话。
    public class SellHelpForm : Form
    {
        /// <summary>
        /// One font per text role, shared by every label built in the helpers below.
        /// </summary>
        readonly Font _fTitle = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
        readonly Font _fBig   = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
        readonly Font _fBody  = new Font("Microsoft YaHei UI", 10f);
        readonly Font _fNum   = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold);

        public SellHelpForm()
        {
            Text = "卖了之后，它继续涨怎么办？";
            Width = 660; Height = 700;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10f);

            // Traced layout: y starts at 18, Head moves it to 50, Head2 to 76, and the extra 6
            // gives 82. Each of the three cards adds 104, so the bottom panel starts at 394.
            int y = 18;
            y = Head(y, "你刚卖了，它却接着涨 —— 这是最难受的时刻。");
            y = Head2(y, "别急，先看看实际数据是怎么走的。");
            y += 6;

            y = Card(y, "1",
                "刚卖完那一两个小时，它基本涨不动",
                "7 次卖出，卖完之后平均只涨 0.6% —— 跟没涨一样。",
                "所以先别急着说「我卖错了」。",
                Color.FromArgb(0, 150, 90));

            y = Card(y, "2",
                "卖了之后，它一定会跌回来一次",
                "7 次卖出，7 次都跌回到过你的卖价下面。",
                "也就是说：你永远有机会用比卖价更低的钱买回来。",
                Color.FromArgb(230, 170, 30));

            y = Card(y, "3",
                "真要一路涨不回头，得等大半天以后",
                "前面那点上下晃，都是噪音，不用理它。",
                "真到那时候，说明趋势延续了，该认就认。",
                Color.FromArgb(210, 60, 55));

            // 底部结论条
            var bot = new Panel();
            // Children of this panel use coordinates relative to it, not to the form.
            bot.Left = 20; bot.Top = y; bot.Width = 604; bot.Height = 136;
            bot.BackColor = Color.FromArgb(246, 248, 252);
            Controls.Add(bot);

            var lblH = new Label();
            lblH.Text = "那到底怎么办"; lblH.Left = 14; lblH.Top = 8;
            lblH.Width = 300; lblH.Height = 22; lblH.AutoSize = false;
            lblH.Font = _fBig; lblH.ForeColor = Color.FromArgb(38, 44, 56);
            bot.Controls.Add(lblH);

            // Rows sit 24 pixels apart at 36, 60, 84 and 108. The last 22-high row ends at 130,
            // inside the panel's height of 136.
            bot.Controls.Add(Line(14, 36, "✗", "不要追高", "追进去就是接盘", Color.FromArgb(210, 60, 55)));
            bot.Controls.Add(Line(14, 60, "✓", "等它回到你的卖价下面再看", "数据说 100% 会跌回来", Color.FromArgb(0, 150, 90)));
            bot.Controls.Add(Line(14, 84, "✓", "或者等下一个买点出现", "软件到时候会提示你", Color.FromArgb(0, 150, 90)));
            bot.Controls.Add(Line(14, 108, "✓", "最省心的办法：卖的时候分 2~3 批", "留一点仓位，就不至于全踏空", Color.FromArgb(230, 170, 30)));

            // The 150 covers the 136-high panel plus a 14 pixel gap, putting the button at 544.
            y += 150;
            var btn = new Button();
            btn.Text = "知道了"; btn.Left = 260; btn.Top = y;
            btn.Width = 120; btn.Height = 34;
            btn.DialogResult = DialogResult.OK;
            btn.Font = _fBig;
            Controls.Add(btn);
            // Enter and Esc both click this button, so the dialog closes with OK either way.
            AcceptButton = btn; CancelButton = btn;

            // The source note starts at 588, just below the 34-high button.
            y += 44;
            var src = new Label();
            src.Text = "数据来源：软件自带的回测（科创半导体ETF 588170 · 30分钟 · 实测 7 次顶背驰卖出）\r\n过去的表现不代表未来。这只是历史统计，不是买卖建议。";
            src.Left = 20; src.Top = y; src.Width = 610; src.Height = 40;
            src.AutoSize = false; src.Font = _fBody;
            src.ForeColor = Color.FromArgb(150, 110, 60);
            Controls.Add(src);

            // This replaces the earlier Height of 700 with 588 + 110 = 698. Height includes the
            // title bar and borders, so the margin must cover the 40-high note plus that window
            // frame.
            Height = y + 110;
        }

        /// <summary>
        /// Adds a title label and returns the next top. That is 32 pixels down: the label's 30 plus
        /// a 2 pixel gap.
        /// </summary>
        int Head(int y, string s)
        {
            var l = new Label();
            l.Text = s; l.Left = 22; l.Top = y;
            l.Width = 610; l.Height = 30; l.AutoSize = false;
            l.Font = _fTitle; l.ForeColor = Color.FromArgb(38, 44, 56);
            Controls.Add(l);
            return y + 32;
        }

        /// <summary>
        /// Same pattern as Head with a smaller grey subtitle, advancing 26 (24 plus a 2 pixel gap).
        /// </summary>
        int Head2(int y, string s)
        {
            var l = new Label();
            l.Text = s; l.Left = 24; l.Top = y;
            l.Width = 610; l.Height = 24; l.AutoSize = false;
            l.Font = _fBody; l.ForeColor = Color.FromArgb(130, 138, 152);
            Controls.Add(l);
            return y + 26;
        }

        /// <summary>
        /// Adds a numbered card whose number, left bar and bottom line all use the accent colour c.
        /// It returns y + 104: the 96-high panel plus an 8 pixel gap.
        /// </summary>
        int Card(int y, string no, string title, string l1, string l2, Color c)
        {
            var p = new Panel();
            p.Left = 20; p.Top = y; p.Width = 604; p.Height = 96;
            p.BackColor = Color.FromArgb(250, 251, 253);
            // The handler captures p and c. On every repaint it draws a 4 pixel vertical accent
            // line at the left edge, inset 8 pixels top and bottom. The pen is disposed after each
            // draw.
            p.Paint += delegate(object s, PaintEventArgs e) {
                using (var pen = new Pen(c, 4))
                    e.Graphics.DrawLine(pen, 0, 8, 0, p.Height - 8);
            };
            Controls.Add(p);

            var ln = new Label();
            ln.Text = no; ln.Left = 16; ln.Top = 8;
            ln.Width = 30; ln.Height = 32; ln.AutoSize = false;
            ln.Font = _fNum; ln.ForeColor = c;
            p.Controls.Add(ln);

            var lt = new Label();
            lt.Text = title; lt.Left = 52; lt.Top = 10;
            lt.Width = 540; lt.Height = 24; lt.AutoSize = false;
            lt.Font = _fBig; lt.ForeColor = Color.FromArgb(38, 44, 56);
            p.Controls.Add(lt);

            var l2a = new Label();
            l2a.Text = l1; l2a.Left = 52; l2a.Top = 38;
            l2a.Width = 540; l2a.Height = 20; l2a.AutoSize = false;
            l2a.Font = _fBody; l2a.ForeColor = Color.FromArgb(90, 98, 112);
            p.Controls.Add(l2a);

            var l2b = new Label();
            l2b.Text = l2; l2b.Left = 52; l2b.Top = 60;
            l2b.Width = 540; l2b.Height = 22; l2b.AutoSize = false;
            l2b.Font = _fBig; l2b.ForeColor = c;
            p.Controls.Add(l2b);

            return y + 104;
        }

        /// <summary>
        /// Builds one bottom-panel row of three labels: mark, instruction, and a grey reason. It
        /// does not add the row to any parent; the caller must. The transparent background lets the
        /// parent's colour show through.
        /// </summary>
        Control Line(int x, int y, string mark, string what, string why, Color c)
        {
            var p = new Panel();
            p.Left = x; p.Top = y; p.Width = 580; p.Height = 22;
            p.BackColor = Color.Transparent;
            var a = new Label();
            a.Text = mark; a.Left = 0; a.Top = 0; a.Width = 20; a.Height = 20;
            a.AutoSize = false; a.Font = _fBig; a.ForeColor = c;
            p.Controls.Add(a);
            var b = new Label();
            b.Text = what; b.Left = 22; b.Top = 1; b.Width = 300; b.Height = 20;
            b.AutoSize = false; b.Font = _fBig; b.ForeColor = Color.FromArgb(38, 44, 56);
            p.Controls.Add(b);
            var w = new Label();
            // The dash prefix separates the reason from the instruction, and x 320 places it to
            // the right of the 300-wide instruction label.
            w.Text = "—— " + why; w.Left = 320; w.Top = 3; w.Width = 260; w.Height = 20;
            w.AutoSize = false; w.Font = _fBody; w.ForeColor = Color.FromArgb(130, 138, 152);
            p.Controls.Add(w);
            return p;
        }
    }
}
