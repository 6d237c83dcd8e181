/*
 * Builds a fixed-size statistics dialog from a comma-separated signal log and a watch count passed
 * in by the caller. The constructor calls ReadStats once, then lays out labels top to bottom.
 * AddRow and AddSmall share a running y offset passed by ref, so rows stack in the order they are
 * called. ReadStats catches its own exceptions, so a missing or unreadable log just leaves the
 * defaults and the dialog still opens. The four fonts are created as fields along with the form
 * and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    /// <summary>
    /// “我的使用数据”页：工具自己记下来的轻量统计（跑了多少天、盯了多少只、识别出多少次买卖点、
    /// 多周期共振多少次、覆盖多少品种）。只读信号日志，不联网、不发任何数据、不接触账户值。
    /// </summary>
    public class UsageForm : Form
    {
        public UsageForm(string logPath, int watchCount)
        {
            Text = "我的使用数据";
            ClientSize = new Size(430, 400);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            // Field initializers run before the constructor body, so _fLabel already exists here.
            Font = _fLabel;
            Icon = AppIcon.Create();

            Label title = new Label();
            title.Text = "这个软件为你跑了多少活";
            title.Font = _fTitle;
            title.ForeColor = Color.FromArgb(30, 30, 30);
            title.Location = new Point(24, 18);
            title.AutoSize = true;
            Controls.Add(title);

            // The whole log is read synchronously before the dialog is shown.
            Stat st = ReadStats(logPath, watchCount);

            // Each AddRow moves y down 28 and each AddSmall moves it down 18. For example, three
            // rows take y from 60 to 144.
            int y = 60;
            AddRow("已为你运行", st.Days > 0 ? st.Days + " 天" : "今天刚开始", ref y);
            AddRow("监控标的", st.Watch > 0 ? st.Watch + " 只" : "还没加自选", ref y);
            // The resonance and variety rows appear only when at least one signal line was
            // counted, and only when their own count is nonzero.
            if (st.Signals > 0)
            {
                AddRow("累计识别买卖点", st.Signals.ToString("N0") + " 次", ref y);
                if (st.Resonance > 0)
                {
                    AddRow("其中多周期共振", st.Resonance.ToString("N0") + " 次", ref y);
                }
                if (st.Codes > 0)
                {
                    AddRow("覆盖品种", st.Codes + " 只", ref y);
                }
            }
            else
            {
                AddRow("累计识别买卖点", "还没有记录", ref y);
            }

            y += 6;
            Label sep = new Label();
            sep.BorderStyle = BorderStyle.Fixed3D;
            sep.Location = new Point(24, y);
            sep.Size = new Size(382, 2);
            Controls.Add(sep);
            y += 14;

            if (st.FirstTime != DateTime.MinValue)
            {
                AddSmall("首次使用　" + st.FirstTime.ToString("yyyy-MM-dd"), ref y);
            }
            if (st.LastTime != DateTime.MinValue)
            {
                AddSmall("最近信号　" + st.LastTime.ToString("yyyy-MM-dd HH:mm"), ref y);
            }
            // LogPath is "" rather than null when no path was given, so this Length check cannot
            // throw.
            if (st.LogPath.Length > 0)
            {
                AddSmall("信号日志　" + ShortPath(st.LogPath), ref y);
            }

            Label note = new Label();
            note.Text = "以上是程序按固定规则识别出的信号条数，\r\n" +
                "只反映运行工作量，不代表任何收益。\r\n" +
                "所有信号仅供技术研究参考，不构成投资建议。";
            note.Font = _fSmall;
            note.ForeColor = Color.FromArgb(120, 120, 120);
            // The note goes 8 px below wherever the last small line left y.
            note.Location = new Point(24, y + 8);
            note.Size = new Size(382, 54);
            Controls.Add(note);

            Button ok = new Button();
            ok.Text = "关闭";
            ok.Size = new Size(88, 30);
            // With the 430x400 client area, the button sits at (318, 354), a fixed place near the
            // bottom-right corner.
            ok.Location = new Point(ClientSize.Width - 112, ClientSize.Height - 46);
            ok.DialogResult = DialogResult.OK;
            ok.FlatStyle = FlatStyle.System;
            Controls.Add(ok);
            // Setting the same button as both Accept and Cancel makes Enter and Esc each close the
            // dialog with DialogResult.OK.
            AcceptButton = ok;
            CancelButton = ok;
        }

        private void AddRow(string label, string value, ref int y)
        {
            Label l = new Label();
            l.Text = label;
            l.Font = _fLabel;
            l.ForeColor = Color.FromArgb(90, 90, 90);
            // The label is pushed down 3 px to line up with the larger bold value font, which
            // starts at the unshifted y.
            l.Location = new Point(26, y + 3);
            l.AutoSize = true;
            Controls.Add(l);

            Label v = new Label();
            v.Text = value;
            v.Font = _fValue;
            v.ForeColor = Color.FromArgb(20, 90, 170);
            v.Location = new Point(150, y);
            v.AutoSize = true;
            Controls.Add(v);

            y += 28;
        }

        private void AddSmall(string text, ref int y)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = _fSmall;
            l.ForeColor = Color.FromArgb(110, 110, 110);
            l.Location = new Point(26, y);
            l.AutoSize = true;
            Controls.Add(l);
            y += 18;
        }

        /// <summary>
        /// Paths of up to 44 characters are returned unchanged. A longer path keeps its last 41
        /// characters behind "...", so the result is 44 characters; a 60-character path becomes
        /// "..." followed by characters 19 through 59.
        /// </summary>
        private static string ShortPath(string p)
        {
            try
            {
                if (p.Length <= 44)
                {
                    return p;
                }
                return "..." + p.Substring(p.Length - 41);
            }
            catch
            {
                return p;
            }
        }

        private static Stat ReadStats(string logPath, int watchCount)
        {
            Stat st = new Stat();
            st.Watch = watchCount;
            // Null is normalized to "" so callers can test Length without a null check.
            st.LogPath = logPath == null ? "" : logPath;
            try
            {
                if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath))
                {
                    return st;
                }
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(logPath, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // 日志读不出来时“没有记录”和“读失败”要能区分开，两者都会让使用数据
                    // 显示成空——这里记疑点，让“为什么是 0”自己可追溯。
                    ErrLog.Note("UsageForm.ReadStats", ex);
                    return st;
                }
                HashSet<string> codes = new HashSet<string>();
                DateTime now = DateTime.Now;
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i];
                    if (ln.Length == 0)
                    {
                        continue;
                    }
                    // Only the first line is checked for the header word. A matching line further
                    // down is treated as data if it has enough fields.
                    if (i == 0 && ln.IndexOf("记录时间") >= 0)
                    {
                        continue;
                    }
                    string[] c = ln.Split(',');
                    // Lines with fewer than 6 fields are skipped and are not counted as signals.
                    if (c.Length < 6)
                    {
                        continue;
                    }
                    // A line is counted even when its time field does not parse; it then just
                    // doesn't move FirstTime or LastTime.
                    st.Signals++;
                    DateTime t;
                    if (DateTime.TryParse(c[0], out t))
                    {
                        // MinValue marks "no time yet". Without the explicit check, t < FirstTime
                        // could never be true at the start.
                        if (st.FirstTime == DateTime.MinValue || t < st.FirstTime)
                        {
                            st.FirstTime = t;
                        }
                        // LastTime also starts at MinValue, so the first parsed time always
                        // replaces it.
                        if (t > st.LastTime)
                        {
                            st.LastTime = t;
                        }
                    }
                    if (c[1].Length > 0)
                    {
                        codes.Add(c[1]);
                    }
                    // A resonance is counted only when the line has at least 9 fields and the
                    // ninth field, after trimming, equals "是".
                    if (c.Length >= 9 && c[8].Trim() == "是")
                    {
                        st.Resonance++;
                    }
                }
                st.Codes = codes.Count;
                if (st.FirstTime != DateTime.MinValue)
                {
                    // Days are counted inclusively by calendar date. A first signal yesterday at
                    // 23:00 seen today at 01:00 gives 1 + 1 = 2.
                    int days = (int)(now.Date - st.FirstTime.Date).TotalDays + 1;
                    // A first time later than today would give zero or less, so the count is
                    // clamped to 1.
                    if (days < 1)
                    {
                        days = 1;
                    }
                    st.Days = days;
                }
            }
            catch (Exception ex)
            {
                ErrLog.Note("UsageForm.ReadStats.outer", ex);
            }
            return st;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each font is disposed in its own try, so one failure does not stop the others
                // from being released.
                try { _fLabel.Dispose(); } catch { }
                try { _fValue.Dispose(); } catch { }
                try { _fSmall.Dispose(); } catch { }
                try { _fTitle.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Holds the values ReadStats produces. Days stays 0 and both times stay MinValue when no
        /// line has a parseable time.
        /// </summary>
        private class Stat
        {
            public int Days;
            public int Watch;
            public long Signals;
            public long Resonance;
            public int Codes;
            public DateTime FirstTime = DateTime.MinValue;
            public DateTime LastTime = DateTime.MinValue;
            public string LogPath = "";
        }

        private readonly Font _fLabel = new Font("Microsoft YaHei UI", 9.5f);
        private readonly Font _fValue = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
        private readonly Font _fSmall = new Font("Microsoft YaHei UI", 8.5f);
        private readonly Font _fTitle = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
    }
}
