/*
 * A WinForms dialog that lists the market-data sources in their current fetch order, plus two
 * extra rows for the 7709 snapshot cache and tick channel, and lets the user flip any row on or
 * off with a double-click or Space. Every change goes through Toggle, which routes by the row's
 * Tag and then calls Reload; Reload rebuilds the whole list from the live flags, so the list never
 * holds its own state. Speed and self tests run on one background thread at a time, guarded by
 * _busy. All output goes through Say, which marshals to the UI thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 数据源管理窗口。
    ///
    /// 三件事：
    ///   ① 列出所有 fetcher，每个一行：名字 + 状态 + 说明
    ///   ② 双击/空格可临时启停一个源（不改源码常量）—— 出问题时立刻退路
    ///   ③ 测一下 7709：连已知主站，显示通没通、几毫秒
    /// </summary>
    public class DataSourcePanel : Form
    {
        ListView _lv;
        TextBox _log;
        Button _btnTest;
        Button _btnSelf;
        Button _btnAll;
        Button _btnNone;
        Button _btnClose;
        Label _hint;
        /// <summary>
        /// Set on the UI thread by RunAsync and cleared from the worker thread's finally block, so
        /// at most one test runs at a time.
        /// </summary>
        bool _busy;

        public DataSourcePanel()
        {
            Text = "数据源管理";
            Size = new Size(880, 620);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = Color.FromArgb(248, 249, 251);
            Font = new Font("Microsoft YaHei", 9f);

            _hint = new Label();
            _hint.Dock = DockStyle.Top;
            _hint.Height = 52;
            _hint.Padding = new Padding(12, 8, 12, 4);
            _hint.ForeColor = Color.FromArgb(60, 64, 72);
            _hint.Text = "双击一行可以【开 / 关】这个数据源。被关掉的源在取数时直接跳过，不会拖慢速度。\r\n"
                       + "取数顺序就是下面的排列顺序：前面拿不到才轮到后面（自动容灾）。";

            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = true;
            _lv.HideSelection = false;
            _lv.MultiSelect = false;
            _lv.Columns.Add("数据源", 190);
            _lv.Columns.Add("状态", 90);
            _lv.Columns.Add("说明", 540);
            // Double-click and Space both reach the same Toggle, which acts on the single selected
            // row.
            _lv.DoubleClick += delegate { Toggle(); };
            _lv.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Space) { Toggle(); e.Handled = true; }
            };

            // 操作日志（写在下半区）
            _log = new TextBox();
            _log.Multiline = true;
            _log.ScrollBars = ScrollBars.Vertical;
            _log.ReadOnly = true;
            _log.BackColor = Color.FromArgb(252, 252, 254);
            _log.Font = new Font("Consolas", 8.6f);
            _log.Dock = DockStyle.Bottom;
            _log.Height = 170;

            // 按钮条（Dock 到 Bottom；WinForms 里后加的 Bottom 控件排在更靠外的位置）
            var bar = new Panel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 44;
            bar.BackColor = Color.FromArgb(238, 240, 244);

            // Buttons sit 96 px apart (88 wide plus an 8 px gap). _btnNone is widened to 110, so
            // Close starts at 300 + 110 + 10 = 420.
            _btnTest = MkBtn("测速 7709", 12);
            _btnTest.Click += delegate { RunAsync("测速", DoSpeedTest); };
            _btnSelf = MkBtn("自检 7709", 108);
            _btnSelf.Click += delegate { RunAsync("自检", DoSelfTest); };
            _btnAll = MkBtn("全部启用", 204);
            _btnAll.Click += delegate
            {
                // ClearDisabled resets only the per-source disabled set. The two 7709 flags live
                // outside that set, so they are switched back on separately.
                MarketData.ClearDisabled();
                Tdx7709Source.Enabled = true;
                MarketSnapshot.Enabled = true;
                Reload();
                Say("已启用全部数据源（恢复默认顺序）");
            };
            _btnNone = MkBtn("全部停用7709", 300);
            _btnNone.Width = 110;
            _btnNone.Click += delegate
            {
                // 强制只走 HTTP —— 这是"出问题时的退路"
                Tdx7709Source.Enabled = false;
                // Both 7709 flags are cleared together, because Toggle keeps the snapshot flag
                // tied to the 7709 flag anyway.
                MarketSnapshot.Enabled = false;
                Reload();
                Say("已停用 7709 相关通道 —— 现在完全走 HTTP（腾讯/新浪/同花顺），");
                Say("速度会回到改善前，但兼容性最好。这是出问题时的退路。");
            };
            _btnClose = MkBtn("关闭", 420);
            _btnClose.Click += delegate { Close(); };

            bar.Controls.Add(_btnTest);
            bar.Controls.Add(_btnSelf);
            bar.Controls.Add(_btnAll);
            bar.Controls.Add(_btnNone);
            bar.Controls.Add(_btnClose);

            // 停靠顺序：后加的控件停在最外侧 —— _log 最后加，贴底最外；
            // bar 在它上方；_lv(Fill) 占中间。
            Controls.Add(_lv);   // 中间
            Controls.Add(bar);   // _log 上方
            Controls.Add(_log);  // 最底
            // _hint is added last, so it takes the outermost Top slot above the list.
            Controls.Add(_hint); // 最上

            // The list is filled before the form is first shown, so it never opens empty.
            Reload();
            Say("提示：7709 是直连协议（没有 WAF、不走 HTTP 节流），");
            Say("      实测单只日K 约 30ms、全市场快照 5578 只约 2.4 秒。");
            Say("      它失效时取数会自动轮到下一个源，不会整个卡住。");
        }

        Button MkBtn(string text, int x)
        {
            return new Button { Text = text, Left = x, Top = 8, Width = 88, Height = 28,
                                FlatStyle = FlatStyle.System };
        }

        void Say(string s)
        {
            // 后台线程调用时选择性 invoke —— 主线程直接写
            if (_log.IsDisposed) return;
            // Writes from a background thread are queued with BeginInvoke back into Say. A failure
            // while the form is closing is swallowed, so a late test result cannot crash the
            // worker.
            if (_log.InvokeRequired)
            {
                try { _log.BeginInvoke((Action<string>)Say, s); } catch { }
                return;
            }
            _log.AppendText(s + "\r\n");
        }

        void Reload()
        {
            // BeginUpdate/EndUpdate stop the ListView repainting once per row while it is rebuilt.
            _lv.BeginUpdate();
            _lv.Items.Clear();
            var names = MarketData.SourceNames();   // 按当前取数顺序
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                bool off = MarketData.IsDisabled(name);
                string caps = CapsOf(name);
                var li = new ListViewItem(name);
                li.SubItems.Add(off ? "已关闭" : "启用中");
                li.SubItems.Add(caps);
                // The Tag carries the source name that Toggle uses as its key. The two extra rows
                // get a null Tag instead.
                li.Tag = name;
                if (off)
                {
                    li.ForeColor = Color.FromArgb(150, 150, 158);
                    li.BackColor = Color.FromArgb(246, 246, 248);
                }
                _lv.Items.Add(li);
            }
            // 两个不在源列表里的独立开关
            AddExtra("通达信7709 · 快照缓存", MarketSnapshot.Enabled,
                     "全市场实时快照（0x054B），供竞价筛/换手/量比用；10 秒 TTL");
            // The tick row shows Tdx7709Source.Enabled, so toggling 7709 from any row changes what
            // this row displays.
            AddExtra("通达信7709 · 逐笔成交", Tdx7709Source.Enabled,
                     "0x0FC5 当日逐笔（HTTP 源没有的能力）；PT 打板层需要");
            _lv.EndUpdate();
        }

        void AddExtra(string name, bool on, string desc)
        {
            var li = new ListViewItem(name);
            li.SubItems.Add(on ? "启用中" : "已关闭");
            li.SubItems.Add(desc);
            li.Tag = null;
            if (!on)
            {
                li.ForeColor = Color.FromArgb(150, 150, 158);
                li.BackColor = Color.FromArgb(246, 246, 248);
            }
            _lv.Items.Add(li);
        }

        /// <summary>每个源能做什么 —— 告诉用户切走它会丢什么能力。</summary>
        string CapsOf(string name)
        {
            // Exact names are matched first and the substring checks come last, so a name
            // containing 期货 or 美股 only falls to those lines when it isn't one of the listed names.
            // Unknown names yield "".
            try
            {
                if (name == "通达信7709") return "1分/5分/15分/30分/60分/日/周 全支持 · 实测 30ms · 不参与HTTP节流";
                if (name == "腾讯")       return "1分/5分/15分/30分/60分/日/周 · HTTP 约 130ms";
                if (name == "新浪")       return "5分/15分/30分/60分/日/周 · HTTP 约 22ms（高频会限流）";
                if (name == "同花顺分时") return "1分（当日分时合成）· HTTP 约 35ms";
                if (name == "同花顺")     return "日线（当天不更新，自带新鲜度闸门）";
                if (name == "东财")       return "各周期（push2his 目前连不上）";
                if (name == "通达信本地") return "1分/5分/日/周（需手动盘后下载）";
                if (name == "富途桥接")   return "各周期（需富途 OpenD 在跑）";
                if (name.IndexOf("期货") >= 0) return "期货专用";
                if (name.IndexOf("美股") >= 0) return "美股专用";
                return "";
            }
            catch { return ""; }
        }

        void Toggle()
        {
            if (_lv.SelectedItems.Count == 0) return;
            var li = _lv.SelectedItems[0];
            // A null Tag marks one of the two extra rows added by AddExtra.
            string key = li.Tag as string;
            if (key == null)
            {
                // 两个独立开关的行
                if (li.Text.IndexOf("快照缓存") > 0)
                {
                    // The snapshot row flips only the snapshot flag. The 7709 flag stays as it is.
                    MarketSnapshot.Enabled = !MarketSnapshot.Enabled;
                    Say("全市场快照缓存 → " + (MarketSnapshot.Enabled ? "启用" : "关闭"));
                }
                else
                {
                    // Any other null-Tag row is the tick row. The snapshot flag is forced to
                    // match, so turning 7709 off also turns the snapshot cache off, and turning it
                    // on brings the cache back.
                    Tdx7709Source.Enabled = !Tdx7709Source.Enabled;
                    MarketSnapshot.Enabled = Tdx7709Source.Enabled;
                    Say("7709 逐笔通道 → " + (Tdx7709Source.Enabled ? "启用" : "关闭"));
                }
                Reload();
                return;
            }
            // The 7709 list row flips the two 7709 flags rather than the per-source disabled set
            // that MarketData.ToggleSource manages.
            if (key == "通达信7709")
            {
                // 7709：逐笔通道开/关，快照缓存跟着一起切
                Tdx7709Source.Enabled = !Tdx7709Source.Enabled;
                MarketSnapshot.Enabled = Tdx7709Source.Enabled;
                Say("通达信7709 → " + (Tdx7709Source.Enabled ? "启用" : "关闭"));
                Reload();
                return;
            }
            // The returned bool is read as "now disabled": true logs it as skipped.
            bool nowOff = MarketData.ToggleSource(key);
            Say(key + " → " + (nowOff ? "已关闭（取数时跳过）" : "已启用"));
            Reload();
        }

        void RunAsync(string what, Action work)
        {
            // A second click while a test runs only logs a notice. The test buttons are also
            // disabled until the worker's finally re-enables them.
            if (_busy) { Say("（上一次 " + what + " 还没跑完）"); return; }
            _busy = true;
            _btnTest.Enabled = false; _btnSelf.Enabled = false;
            Say("");
            Say("==== " + what + " 开始 " + DateTime.Now.ToString("HH:mm:ss") + " ====");
            // Network probes run off the UI thread so the form stays responsive. Any exception
            // from work is logged rather than escaping the thread.
            var th = new System.Threading.Thread(() =>
            {
                try { work(); }
                catch (Exception e) { Say("异常: " + e.Message); }
                finally
                {
                    _busy = false;
                    // Re-enabling goes through BeginInvoke because this runs on the worker thread.
                    // It is skipped once the form is disposed.
                    try { if (!IsDisposed) BeginInvoke((Action)(() => { _btnTest.Enabled = true; _btnSelf.Enabled = true; })); }
                    catch { }
                }
            });
            // As a background thread, it won't keep the process alive after the app exits.
            th.IsBackground = true;
            th.Start();
        }

        void DoSpeedTest()
        {
            Say("向 5 个已知主站发握手，测往返耗时 ...");
            var rs = Tdx7709.ProbeHosts();
            int ok = 0;
            for (int i = 0; i < rs.Count; i++)
            {
                Say("  " + rs[i]);
                // A result counts as reachable only if " ms" appears after its first character.
                // For example, "host … 28 ms" counts, while a failure text without " ms" does not.
                if (rs[i].IndexOf(" ms") > 0) ok++;
            }
            Say("可用 " + ok + "/" + rs.Count + " —— 只要有 1 个能用，7709 通道就能工作。");
            // When every probe fails, the log suggests turning off the 7709 row.
            if (ok == 0)
            {
                Say("★ 全部不可用。可能是：网络封了 7709 端口 / 服务器都挂了。");
                Say("  这时请在列表里关掉「通达信7709」，程序会自动走 HTTP 源。");
            }
        }

        void DoSelfTest()
        {
            // Each step is timed from a DateTime.Now difference, so the millisecond figures are
            // coarse.
            DateTime t0 = DateTime.Now; string err;
            // 1) 日 K
            var bars = Tdx7709.GetKline("600519", Period.Day, 30, out err);
            int ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            // A null result is a failure with its reason in err. A non-null list is indexed at its
            // last element, so an empty list throws, and RunAsync's catch logs that as 异常.
            if (bars == null) Say("日K 自检失败: " + err);
            else Say(string.Format("日K 自检: {0} ms, {1} 根, 末根 {2:yyyy-MM-dd} 收 {3:F2}",
                                   ms, bars.Count, bars[bars.Count - 1].Time, bars[bars.Count - 1].Close));

            // 2) 全市场快照
            t0 = DateTime.Now;
            var snaps = MarketSnapshot.All(true);
            ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            // This call has no out parameter, so its failure reason is read from
            // Tdx7709.LastError.
            if (snaps == null) Say("全市场快照失败: " + Tdx7709.LastError);
            else Say(string.Format("全市场快照: {0} ms, {1} 只", ms, snaps.Count));

            // 3) 逐笔（小量）
            t0 = DateTime.Now;
            // Only 200 ticks are requested, which keeps this step quick.
            var ticks = Tdx7709.GetTicks("600519", 200, out err);
            ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            if (ticks == null) Say("逐笔自检失败: " + err);
            else Say(string.Format("逐笔自检: {0} ms, {1} 笔, 末笔 {2}",
                                   ms, ticks.Count, ticks[ticks.Count - 1]));

            // This line prints no matter what. Health is judged from the three lines logged above
            // it.
            Say("全部通过则 7709 通道健康。");
        }

        /// <summary>给托盘菜单用的一句话状态。</summary>
        public static string SummaryLine()
        {
            // Any exception yields "", so building the tray menu never fails because of this
            // status line.
            try
            {
                // The count covers only MarketData's source list, not the two extra rows shown in
                // the panel.
                int total = MarketData.SourceNames().Count;
                return string.Format("数据源 {0} 个，7709 {1}，快照缓存 {2}",
                    total,
                    Tdx7709Source.Enabled ? "启用" : "关闭",
                    MarketSnapshot.Enabled ? "启用" : "关闭");
            }
            catch { return ""; }
        }
    }
}
