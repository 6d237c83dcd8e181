using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    /// <summary>
    /// 一张只读结果表。Run 在后台跑一件事（ETF 缠论、买点回算、信号日志跟踪、游资席位……），
    /// 跑完把它返回的行列进这张表。
    /// </summary>
    public class RowsForm : Form
    {
        public readonly ListView List;

        public RowsForm(string title, string[] cols, List<string[]> rows)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            Text = title;
            ClientSize = new Size(1100, 560);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();

            List = new ListView();
            List.Dock = DockStyle.Fill;
            List.View = View.Details;
            List.FullRowSelect = true;
            List.GridLines = true;
            List.HideSelection = false;
            foreach (string c in cols) List.Columns.Add(c, 90);
            ListSort.Attach(List);
            Controls.Add(List);
            // 行在窗口显示后再填（Mono 下先填再显示，表头出不来）
            Shown += delegate {
                List.BeginUpdate();
                foreach (string[] r in rows) List.Items.Add(new ListViewItem(r));
                List.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
                foreach (ColumnHeader h in List.Columns) h.Width = Math.Max(h.Width, 60);
                List.EndUpdate();
            };
        }

        /// <summary>按下 btn：work 在后台线程跑，进度写进 status；跑完弹出结果表（没有行就只在 status 里说）。</summary>
        public static void Run(Button btn, Label status, string title, string[] cols, Func<Action<string>, List<string[]>> work)
        {
            Form owner = btn.FindForm();
            btn.Enabled = false;
            Action<string> say = delegate(string m) {
                try { owner.BeginInvoke((Action)delegate { status.Text = m; }); } catch { }
            };
            say(title + " ...");
            Thread t = new Thread(delegate() {
                List<string[]> rows = null; string err = "";
                try { rows = work(say); }
                catch (Exception ex) { err = ex.Message; ErrLog.Note("RowsForm.Run", ex); }
                try {
                    owner.BeginInvoke((Action)delegate {
                        btn.Enabled = true;
                        if (rows == null) { status.Text = title + " 出错：" + err; return; }
                        status.Text = title + "：" + (rows.Count > 0 ? rows.Count + " 行" : "没有结果");
                        if (rows.Count > 0) new RowsForm(title, cols, rows).Show(owner);
                    });
                } catch { }
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
