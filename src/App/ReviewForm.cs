/*
 * Shows a read-only daily summary of limit-up pools over the last 5, 10 or 20 trading days, and a
 * second table of theme groups for the most recent day. Run fetches the pools on a background
 * thread, sorts them oldest first, and hands the list to Fill on the UI thread. Fill compares each
 * day with the one before it to count promotions. Post routes status text to the UI thread. The
 * shared _busy flag blocks a second run until the finally block clears it. The hot-money button
 * hands its fetch and row building to RowsForm.Run.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 封板结构复盘: 每日涨停 / 炸板 / 连板 / 热门题材的日级汇总,
    /// 供盘后判断情绪强度与断板风险。
    /// 只读。按 Esc 或点击 × 关闭。
    /// </summary>
    public class ReviewForm : Form
    {
        private ListView _lv;
        private ListView _lvTheme;
        private Label _head;
        private Label _status;
        private Button _btnRun, _btnClose;
        private ComboBox _cbDays;
        /// <summary>
        /// Set on the UI thread and cleared through BeginInvoke from the worker, so a click during
        /// a fetch returns early instead of starting a second thread.
        /// </summary>
        private volatile bool _busy;
        /// <summary>
        /// Created lazily in Fill the first time a row is styled, then shared by every row, so it
        /// is released here instead of per item.
        /// </summary>
        private Font _fNumBold;
        protected override void Dispose(bool disposing)
        {
            if (disposing) { try { if (_fNumBold != null) { _fNumBold.Dispose(); _fNumBold = null; } } catch { } }
            base.Dispose(disposing);
        }

        public ReviewForm()
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            Text = "天枢量化 · 涨停复盘";
            Width = 1040; Height = 680;
            StartPosition = FormStartPosition.CenterParent;
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            MinimumSize = new Size(760, 460);
            BuildUI();
        }

        private void BuildUI()
        {
            // --- 顶部按钮行 ---
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 76;
            top.BackColor = Color.FromArgb(248, 249, 252);

            _head = new Label();
            _head.Left = 12; _head.Top = 8; _head.Width = 990; _head.Height = 22;
            _head.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            _head.Text = "每天的涨停家数 / 炸板率 / 晋级率 —— 用来判断当天该不该动手";
            top.Controls.Add(_head);

            Label l2 = new Label(); l2.Text = "统计范围:"; l2.Left = 12; l2.Top = 42; l2.Width = 62; l2.Height = 20;
            l2.AutoSize = false; l2.ForeColor = Color.FromArgb(90, 90, 95);
            top.Controls.Add(l2);
            _cbDays = new ComboBox();
            _cbDays.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbDays.Left = 78; _cbDays.Top = 39; _cbDays.Width = 120;
            _cbDays.Items.AddRange(new object[] { "最近 5 个交易日", "最近 10 个交易日", "最近 20 个交易日" });
            _cbDays.SelectedIndex = 1;
            top.Controls.Add(_cbDays);

            _btnRun = new Button(); _btnRun.Text = "开始复盘"; _btnRun.Left = 210; _btnRun.Top = 38; _btnRun.Width = 90; _btnRun.Height = 26;
            _btnRun.Click += delegate { Run(); };
            top.Controls.Add(_btnRun);

            _btnClose = new Button(); _btnClose.Text = "关闭"; _btnClose.Left = 308; _btnClose.Top = 38; _btnClose.Width = 70; _btnClose.Height = 26;
            _btnClose.Click += delegate { Close(); };
            top.Controls.Add(_btnClose);

            Button btnYouzi = UiKit.Button("游资席位", 386, 38, 90, 26);
            btnYouzi.Click += delegate { RunYouzi(btnYouzi); };
            top.Controls.Add(btnYouzi);

            _status = new Label(); _status.Left = 488; _status.Top = 43; _status.Width = 514; _status.Height = 20; _status.AutoSize = false;
            _status.ForeColor = Color.Gray;
            _status.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            top.Controls.Add(_status);
            // The top panel is added first, and sc is brought to the front later so that the panel
            // docks before the fill area.
            Controls.Add(top);

            // --- 上下分栏: 每日阶梯(上) + 题材分布(下) ---
            SplitContainer sc = new SplitContainer();
            sc.Dock = DockStyle.Fill;
            sc.Orientation = Orientation.Horizontal;
            sc.SplitterDistance = 330;

            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = true;
            _lv.HideSelection = false;
            _lv.Columns.Add("日期", 96);
            _lv.Columns.Add("涨停", 60);
            _lv.Columns.Add("最高连板", 76);
            _lv.Columns.Add("炸板", 60);
            _lv.Columns.Add("炸板率", 70);
            _lv.Columns.Add("昨日首板", 76);
            _lv.Columns.Add("今日晋级", 76);
            _lv.Columns.Add("晋级率", 70);
            _lv.Columns.Add("情绪判断", 260);
            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);
            sc.Panel1.Controls.Add(_lv);

            _lvTheme = new ListView();
            _lvTheme.Dock = DockStyle.Fill;
            _lvTheme.View = View.Details;
            _lvTheme.FullRowSelect = true;
            _lvTheme.GridLines = true;
            _lvTheme.HideSelection = false;
            _lvTheme.Columns.Add("题材/板块", 180);
            _lvTheme.Columns.Add("涨停家数", 90);
            _lvTheme.Columns.Add("连板家数", 90);
            _lvTheme.Columns.Add("最高板", 70);
            _lvTheme.Columns.Add("代表个股", 520);
            Ui.DoubleBuffer(_lvTheme);
            ListSort.Attach(_lvTheme);
            sc.Panel2.Controls.Add(_lvTheme);

            Controls.Add(sc);
            // Without this, the Fill-docked container would be laid out first and would reach
            // under the 76-pixel top panel.
            sc.BringToFront();
        }

        /// <summary>
        /// 跑一遍: 拉最近 N 个交易日的涨停池 + 炸板回捞。
        /// </summary>
        private void Run()
        {
            if (_busy) return;
            _busy = true;
            _btnRun.Enabled = false;
            _lv.Items.Clear();
            _lvTheme.Items.Clear();

            // Falls back to 10 if no index is matched; BuildUI starts the combo at index 1, which
            // also gives 10.
            int days = 10;
            switch (_cbDays.SelectedIndex) { case 0: days = 5; break; case 1: days = 10; break; case 2: days = 20; break; }

            // 收集最近 N 个交易日(自然日前推, 跳过周末)
            Thread th = new Thread(delegate()
            {
                try
                {
                    DateTime today = DateTime.Now.Date;
                    List<LimitUpBoard> boards = new List<LimitUpBoard>();
                    // Walks back one calendar day at a time from today, up to days*2+5 offsets.
                    // For days=10 that is offsets 0 to 25, which is 26 dates. The loop stops as
                    // soon as enough non-empty pools are collected. Weekday holidays cost an
                    // offset but add nothing.
                    for (int i = 0; i <= days * 2 + 5 && boards.Count < days; i++)
                    {
                        DateTime d = today.AddDays(-i);
                        if (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) continue;
                        Post("正在取 " + d.ToString("MM-dd") + " 的涨停池 ...");
                        LimitUpBoard lb = null;
                        // A failed fetch is treated the same as an empty pool: the date is skipped
                        // without an error.
                        try { lb = LimitUpPool.Fetch(d, false); } catch { }
                        if (lb == null || lb.Items.Count == 0) continue;
                        // 炸板回捞
                        try { LimitUpPool.FetchBroken(lb, lb.Date); } catch { }
                        boards.Add(lb);
                    }
                    if (boards.Count == 0) { Post("取不到涨停池数据"); return; }
                    Post(string.Format("已取到 {0} 个交易日的数据", boards.Count));
                    // Fill relies on ascending order. Index bi-1 must be the previous trading day,
                    // and the last element must be the latest day.
                    boards.Sort(delegate(LimitUpBoard a, LimitUpBoard b) { return a.Date.CompareTo(b.Date); });
                    // The list is handed to the UI thread only after the worker has stopped
                    // changing it.
                    this.BeginInvoke((Action)delegate { Fill(boards); });
                    Post("复盘完成。");
                }
                catch (Exception ex) { Post("复盘失败: " + ex.Message); }
                finally
                {
                    try
                    {
                        // Re-enables the run button on every exit path, including the early return
                        // when no pool was found.
                        this.BeginInvoke((Action)delegate { _busy = false; _btnRun.Enabled = true; });
                    }
                    catch { _busy = false; _btnRun.Enabled = true; }
                }
            });
            th.IsBackground = true; th.Start();
        }

        private void Post(string m)
        {
            try
            {
                // Re-queues itself on the UI thread when called from the worker. Exceptions are
                // swallowed, so a status update after the form has gone does not crash the thread.
                if (this.InvokeRequired) { this.BeginInvoke((Action<string>)Post, new object[] { m }); return; }
                _status.Text = m;
            }
            catch { }
        }

        private void Fill(List<LimitUpBoard> boards)
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            for (int bi = 0; bi < boards.Count; bi++)
            {
                LimitUpBoard b = boards[bi];
                // 首板 = Boards==1; 晋级 = 昨日首板今日连板(≥2 板)
                int firstBoard = 0;
                foreach (LimitUpItem it in b.Items) if (it.Boards == 1) firstBoard++;

                string promo = "-";
                int promoCount = 0;
                if (bi > 0)
                {
                    LimitUpBoard prev = boards[bi - 1];
                    // Maps each code to its board count for today. If a code appears twice, the
                    // first entry wins.
                    Dictionary<string, int> todayBoards = new Dictionary<string, int>();
                    foreach (LimitUpItem it in b.Items)
                        if (!todayBoards.ContainsKey(it.Code)) todayBoards[it.Code] = it.Boards;
                    int prevNum = 0;
                    foreach (LimitUpItem p in prev.Items)
                    {
                        if (p.Boards != 1) continue;
                        prevNum++;
                        int todayB;
                        // A promotion is a stock that was a first board yesterday and is at two or
                        // more boards today. Example: 40 first boards yesterday, of which 12 show
                        // Boards ≥ 2 today, gives 12*100/40 = "30.0%".
                        if (todayBoards.TryGetValue(p.Code, out todayB) && todayB >= 2) promoCount++;
                    }
                    // With no first boards yesterday, the rate is "-" instead of a division by
                    // zero.
                    promo = prevNum > 0 ? ((double)promoCount * 100.0 / prevNum).ToString("F1") + "%" : "-";
                }

                ListViewItem li = new ListViewItem(b.Date.ToString("MM-dd"));
                li.SubItems.Add(b.Items.Count.ToString());
                li.SubItems.Add(b.MaxBoards > 0 ? b.MaxBoards + "板" : "-");
                li.SubItems.Add(b.TotalBroken.ToString());
                // A zero rate prints "-", the same as missing data.
                string brokenPct = b.BrokenRate > 0 ? (b.BrokenRate * 100.0).ToString("F0") + "%" : "-";
                li.SubItems.Add(brokenPct);
                // 昨日首板数
                string ydFirst = "-";
                if (bi > 0)
                {
                    int yd = 0;
                    // Repeats the prevNum count from the promotion block for display. The first
                    // row has no previous day, so it shows "-".
                    foreach (LimitUpItem it in boards[bi - 1].Items) if (it.Boards == 1) yd++;
                    ydFirst = yd.ToString();
                }
                li.SubItems.Add(ydFirst);
                li.SubItems.Add(bi > 0 ? promoCount.ToString() : "-");
                li.SubItems.Add(promo);
                li.SubItems.Add(JudgeMood(b, promo));
                // 按列着色
                li.UseItemStyleForSubItems = false;
                // 炸板率着色
                Color brokenColor = b.BrokenRate > 0.40 ? Color.FromArgb(200, 30, 30) : b.BrokenRate > 0.25 ? Color.FromArgb(200, 120, 0) : Color.FromArgb(0, 130, 60);
                li.SubItems[4].ForeColor = brokenColor;
                if (_fNumBold == null) _fNumBold = new Font(_lv.Font, FontStyle.Bold);
                li.SubItems[4].Font = _fNumBold;
                li.SubItems[8].ForeColor = brokenColor;
                // 最后一天给一个浅底, 锚当前情绪
                if (bi == boards.Count - 1) li.BackColor = Color.FromArgb(250, 248, 235);
                _lv.Items.Add(li);
            }
            _lv.EndUpdate();
            ListSort.Reapply(_lv);

            // 下半部分题材分布 = 最近一天的概念聚合 (用 LimitUp 自带的 Plates)
            _lvTheme.BeginUpdate();
            _lvTheme.Items.Clear();
            // Run only calls Fill when at least one board was fetched, so this index is never -1.
            LimitUpBoard last = boards[boards.Count - 1];
            foreach (PlateStat p in last.Plates)
            {
                ListViewItem li = new ListViewItem(p.Name);
                li.SubItems.Add(p.LimitUpNum.ToString());
                li.SubItems.Add(p.ContinuousNum.ToString());
                li.SubItems.Add(p.HighBoards > 0 ? p.HighBoards + "板" : "-");
                // 题材的代表个股
                li.SubItems.Add(string.Join(" ", p.Stocks.ToArray()));
                _lvTheme.Items.Add(li);
            }
            _lvTheme.EndUpdate();
            ListSort.Reapply(_lvTheme);
            _head.Text = string.Format("共 {0} 个交易日 —— 下半部分是 {1} 的题材分布", boards.Count, last.Date.ToString("MM-dd"));
        }

        /// <summary>最近一个龙虎榜日的游资席位（YouziFeed：游资外号、营业部、买卖净额），列成一张表。</summary>
        private void RunYouzi(Button btn)
        {
            RowsForm.Run(btn, _status, "游资席位",
                new[] { "游资", "营业部", "代码", "名称", "题材", "买入(万)", "卖出(万)", "净买(万)", "来源" },
                say =>
                {
                    // Asks LhbFeed for the latest trading day and fetches that single day.
                    DateTime day = ChanAlert.Data.LhbFeed.LatestTradingDay();
                    say("正在取 " + day.ToString("MM-dd") + " 的游资席位 ...");
                    string err, note;
                    var list = ChanAlert.Data.YouziFeed.Fetch(day, out err, out note, false);
                    // A null list raises an exception carrying the date and the feed's error text.
                    // An empty list just produces no rows.
                    if (list == null) throw new Exception(day.ToString("MM-dd") + " " + err);
                    // Produces one string array per record in the same order as the nine headers.
                    // Amounts are rounded to whole numbers, and the feed's note fills the source
                    // column of every row.
                    return list.ConvertAll(r => new[] { r.Youzi, r.Yyb, r.Code, r.Name, r.Concept,
                        r.Buy.ToString("F0"), r.Sell.ToString("F0"), r.Net.ToString("F0"), note });
                });
        }

        /// <summary>把当日数据翻译成一句人话:  涨停家数 + 炸板率。</summary>
        private static string JudgeMood(LimitUpBoard b, string promoRate)
        {
            // Checks run in order, so the broken-board rate wins over the count. For example, 70
            // limit-ups at 0.35 return the medium message. At least 60 limit-ups with a rate from
            // 0.25 to 0.30 falls through to the last line. These cut-offs differ from the colour
            // cut-offs in Fill, so 0.42 is coloured red but described as medium.
            double broken = b.BrokenRate;
            if (broken > 0.45) return "炸板率偏高（>45%），封板不稳";
            if (broken > 0.30) return "炸板率中等（30~45%）";
            if (b.Items.Count >= 60 && broken < 0.25) return "涨停家数多（≥60）且炸板率低（<25%）";
            if (b.Items.Count < 25) return "涨停家数偏少（<25）";
            return "涨停家数与炸板率均在常规区间";
        }
    }
}
