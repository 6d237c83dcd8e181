/*
 * Runs two scan pages of the scan panel: the M5×M108 hit list and the PT chan intraday dip page.
 * RunMa108PickScan runs Ma108Scan on a background thread and stores the hits and scan time in
 * _ma108All and _ma108At. It then calls RefillMa108 through SafeMutate, which filters and sorts
 * the cached hits by the checkboxes and writes a summary through PostMa108. BuildChanDipTab
 * creates the dip controls, loads the tracking list and any result already saved today, and
 * renders them with FillDipHold and FillChanDip. DipStateText and DipPaintState turn a hit plus a
 * price into status text and colours. PostMa108 and PostDip forward label updates to the UI
 * thread, and busy flags stop a second scan from starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    // 一键扫描 —— 颜色约定: 红=买 绿=卖
    public partial class ScanPanel
    {
        /// <summary>M5 × M108 —— 按勾选的筛选条件重填表格, 并更新状态行。</summary>
        void RefillMa108()
        {
            // Returns quietly if the list view was never built. The rest sits in a try, so any
            // failure is written to ErrLog.Note instead of reaching the caller.
            if (_lvMa108 == null) return;
            try
            {
                // Suspends redraw while every row is cleared and rebuilt. EndUpdate below repaints
                // once at the end.
                _lvMa108.BeginUpdate();
                _lvMa108.Items.Clear();
                // A null cache means no scan has finished yet. It is treated as an empty list, so
                // the filters, counts and status line all work with zero hits.
                var all = _ma108All == null ? new List<Ma108Scan.Hit>() : _ma108All;
                // A checkbox that does not exist counts as unchecked, so the filter is off.
                bool onlyPull = _chkMa108Pull != null && _chkMa108Pull.Checked;      // 只看「回踩不破」
                bool onlyRush = _chkMa108Rush != null && _chkMa108Rush.Checked;      // 只看「直接上攻」
                bool onlyRec  = _chkMa108Rec  != null && _chkMa108Rec.Checked;       // 只看「推荐」

                // 先筛类型, 再筛推荐档
                var hits = new List<Ma108Scan.Hit>();
                // Keeps the cache order and drops rows that fail a checked filter. An empty string
                // from Ma108RecGroup means the hit has no recommendation tier, so "only
                // recommended" drops it.
                for (int i = 0; i < all.Count; i++)
                {
                    var h = all[i];
                    if (onlyPull && h.KindText != "回踩不破") continue;
                    if (onlyRush && h.KindText != "直接上攻") continue;
                    if (onlyRec && Ma108RecGroup(h) == "") continue;
                    hits.Add(h);
                }

                // 排序: 全部 → 直接上攻在前、刚金叉其次, 组内按收盘距M108%降序;  只看推荐 → 先按推荐档, 再按量比降序
                hits.Sort(delegate(Ma108Scan.Hit a, Ma108Scan.Hit b)
                {
                    // In recommended mode, rows sort by the rank Ma108RecRank gives their tier,
                    // lower rank first. Ties are broken by VolRatio descending, because b is
                    // compared to a; a row with volume ratio 2.5 comes before one with 1.8.
                    if (onlyRec)
                    {
                        int ra = Ma108RecRank(Ma108RecGroup(a)), rb = Ma108RecRank(Ma108RecGroup(b));
                        if (ra != rb) return ra.CompareTo(rb);
                        return b.VolRatio.CompareTo(a.VolRatio);
                    }
                    // Otherwise each kind maps to a group: 直接上攻 is 0, 刚金叉 is 1, and any other
                    // kind, including 回踩不破, is 2. Within a group, AbovePct sorts descending, so
                    // two 刚金叉 rows at 5.0 and 3.2 appear in that order.
                    int ga = a.KindText == "直接上攻" ? 0 : (a.KindText == "刚金叉" ? 1 : 2);
                    int gb = b.KindText == "直接上攻" ? 0 : (b.KindText == "刚金叉" ? 1 : 2);
                    if (ga != gb) return ga.CompareTo(gb);
                    return b.AbovePct.CompareTo(a.AbovePct);
                });

                // Adds subitems in a fixed order that must stay in step with the list's columns.
                // Moving one line here shifts every later column.
                for (int i = 0; i < hits.Count; i++)
                {
                    var h = hits[i];
                    var it = new ListViewItem(h.Code);
                    it.Tag = h.Code;  // 看图/题材切换
                    it.SubItems.Add(h.Name);
                    it.SubItems.Add(IndustryMap.Text(h.Code));
                    it.SubItems.Add(h.Close.ToString("F2"));
                    it.SubItems.Add(h.AbovePct.ToString("F1"));
                    it.SubItems.Add(h.MinAbovePct.ToString("F1"));
                    it.SubItems.Add(h.VolRatio.ToString("F1"));
                    it.SubItems.Add(h.BaseAmp.ToString("F0"));
                    it.SubItems.Add(h.GainPct.ToString("F1"));
                    it.SubItems.Add(h.DaysSince.ToString());
                    it.SubItems.Add(h.KindText);
                    // The tier string is computed once and used both as a cell and to choose the
                    // row colour.
                    string rec = Ma108RecGroup(h);  // 推荐档(★C/★B/★A/★A2)
                    it.SubItems.Add(rec);
                    it.SubItems.Add(h.CrossTime.ToString("MM-dd"));
                    it.SubItems.Add(h.Ma5.ToString("F2"));
                    it.SubItems.Add(h.Ma108.ToString("F2"));
                    it.SubItems.Add(Ma108Note(h));
                    // Colour precedence: any recommendation tier overrides the kind colour, and
                    // only rows without a tier fall through to the kind checks. The trailing space
                    // in "★A " keeps ★A2 rows out of that branch, since StartsWith("★A") would
                    // match both. A 回踩不破 row with no tier keeps the default colour.
                    if (rec.StartsWith("★C")) it.ForeColor = System.Drawing.Color.FromArgb(210, 20, 20);
                    else if (rec.StartsWith("★B")) it.ForeColor = System.Drawing.Color.FromArgb(200, 80, 10);
                    else if (rec.StartsWith("★A ")) it.ForeColor = System.Drawing.Color.FromArgb(20, 115, 60);   // 推荐档(★A)
                    else if (rec.StartsWith("★A2")) it.ForeColor = System.Drawing.Color.FromArgb(70, 120, 100);  // 边际档(★A2)
                    else if (h.KindText == "直接上攻") it.ForeColor = System.Drawing.Color.FromArgb(190, 30, 30);  // 直接上攻 —— 看涨
                    else if (h.KindText == "刚金叉") it.ForeColor = System.Drawing.Color.FromArgb(190, 110, 20);
                    _lvMa108.Items.Add(it);
                }
                // Ends the batch update so the rebuilt rows are drawn in one pass.
                _lvMa108.EndUpdate();
                // Counts over the whole unfiltered cache, so the totals in the status line stay
                // the same whichever boxes are ticked.
                int rush = 0, pull = 0, recCount = 0;
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].KindText == "直接上攻") rush++; else if (all[i].KindText == "回踩不破") pull++;
                }
                // Applies the kind filters but not the recommended filter. The result is how many
                // rows would remain if ★只看推荐 were ticked.
                for (int i = 0; i < all.Count; i++)
                {
                    var h = all[i];
                    if (onlyPull && h.KindText != "回踩不破") continue;
                    if (onlyRush && h.KindText != "直接上攻") continue;
                    if (Ma108RecGroup(h) != "") recCount++;
                }

                string head = "";
                // _ma108At still at DateTime.MinValue means no scan time is known, so the time
                // prefix is left out.
                if (_ma108At != DateTime.MinValue) head = "扫描于 " + _ma108At.ToString("HH:mm") + "：";
                // When both kind boxes are ticked, the label reports the 直接上攻 filter.
                head += onlyRush ? "只看【直接上攻】" : (onlyPull ? "只看【回踩不破】" : "全部");
                if (onlyRec) head += " + 只看推荐";
                // Shows the number of rows displayed against all hits and the per-kind totals. The
                // extra hint sentence appears only when the cache holds at least one hit.
                PostMa108(head + " —— 显示 " + hits.Count + " 只（全部命中 " + all.Count + " 只：直接上攻 " + rush + " / 回踩不破 " + pull + "）"
                    + (all.Count > 0 ? (onlyRec ? "。★ 推荐档按 C>B>A>A2 排序，同档按量能降序。" : "。其中【推荐档】" + recCount + " 只 —— 勾上★只看推荐 只看这些。") : "")
                    + "  这一页只描述结构，不构成买卖建议。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.RefillMa108", ex); }
        }

        /// <summary>
        /// Can be called from any thread, and serves as the progress callback for the scan. Off the
        /// UI thread it re-posts itself with BeginInvoke and returns at once, so the worker never
        /// waits for the UI.
        /// </summary>
        void PostMa108(string msg)
        {
            try
            {
                if (InvokeRequired) { BeginInvoke(new Action<string>(PostMa108), msg); return; }
                if (_lblMa108St != null) _lblMa108St.Text = msg;
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.PostMa108", ex); }
        }

        void RunMa108PickScan()
        {
            // Guards against re-entry. The flag is set here on the UI thread and cleared only in
            // the worker's finally block, so clicks during a scan are ignored.
            if (_ma108Busy) return;
            // Takes the window from the numeric box. It falls back to 30 trading days when the box
            // is missing or holds a value below 1.
            int days = _nMa108Days == null ? 30 : (int)_nMa108Days.Value;
            if (days < 1) days = 30;
            _ma108Busy = true;
            // The button stays disabled until the worker's finally block re-enables it.
            if (_btnMa108Scan != null) _btnMa108Scan.Enabled = false;
            PostMa108("开始扫：金叉距今≤" + days + " 个交易日 —— 全市场逐只拉日线判 M5×M108（12 线程）。");
            var th = new System.Threading.Thread(delegate()
            {
                try
                {
                    Func<string, double> getM108 = delegate(string c)
                    {
                        var bars = MabKline.GetKline(c, 108 + 5); // 5 = MA5
                        if (bars == null || bars.Count < 108) return double.NaN;
                        var maSeries = MabData.BuildSeries(bars, r => r.Close, 108, 1);
                        var m108 = maSeries.Count > 0 ? maSeries[0] : null;
                        if (m108 == null || m108.Count == 0) return double.NaN;
                        double last = m108[m108.Count - 1];
                        return last > 0 ? last : double.NaN;
                    };
                    // Runs the scan on this worker thread and streams progress text through
                    // PostMa108. The 12 matches the thread count announced in the start message.
                    var hits = Ma108Scan.Run(days, PostMa108, null, null, 12, true);
                    // The results and the time are stored before the refill, because RefillMa108
                    // reads both from these fields rather than from parameters.
                    _ma108All = hits;
                    _ma108At = DateTime.Now;
                    // The table is rebuilt through SafeMutate rather than being touched directly
                    // from this worker thread.
                    SafeMutate(delegate { RefillMa108(); });
                    SaveMa108Voice();
                    PostMa108("扫描完成 —— 命中 " + hits.Count + " 只。这一页只描述结构，不构成买卖建议。");
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunMa108PickScan", ex); PostMa108("M5×M108 扫描出错，详见 error_note.txt。"); }
                finally
                {
                    // Runs whether the scan succeeded or threw. The button is re-enabled on the UI
                    // thread, and exceptions from that step are swallowed so the busy flag below
                    // is still cleared.
                    try
                    {
                        if (InvokeRequired) BeginInvoke(new Action(delegate { if (_btnMa108Scan != null) _btnMa108Scan.Enabled = true; }));
                        else { if (_btnMa108Scan != null) _btnMa108Scan.Enabled = true; }
                    }
                    catch { }
                    // The flag is cleared last. A new scan can only start after the button state
                    // has been restored.
                    _ma108Busy = false;
                }
            });
            // A background thread does not keep the process alive, so closing the app during a
            // scan does not hang on it.
            th.IsBackground = true;
            th.Start();
        }

        // ================= PT缠论盘中低吸 ─ 把 PTrade 那套盘中低吸策略搬过来 =================
        //
        //  原策略(「缠论初级」= 盘中低吸)的白话:
        //   ① 选股: 主板 + 均线多头(MA5>MA10>MA20, MA60>MA120, 在 MA60 上)
        //           + 20日均额>5000万, 排 ST/退市/次新
        //   ② 买点(全部满足):  均线多头 · 非跌停 · 回调 3~10% · 缩量(近5日均量≤前5日×0.8)
        //                      三日跌幅≤3% · 单日跌幅≤1.5% · 未涨停 · 近30日有涨停
        //   ③ 支撑: 5分钟 120 根的【中枢】上下沿中值 ; 止损 = 支撑×0.98 ; 止盈 = 现价×1.12
        //   ④ 取不到中枢时拿 现价×0.94 兜底(策略原话)
        //
        //  这一页只做【提示】—— 扫出来的【可低吸】票会自动进下面的「我的低吸跟踪」表, 跌到【低吸价】就实时提示。
        //  ★ 低吸价 = min(现价, 中枢支撑×1.02): 现价还悬在支撑上方就挂在「支撑 ×1.02」等它回调。

        /// <summary>建「PT缠论盘中低吸」这一页: 按钮、跟踪表、候选表, 并载入今天已存的扫描结果。</summary>
        void BuildChanDipTab()
        {
            try
            {
                var top = new Panel();
                top.Dock = DockStyle.Top;
                // 64 pixels holds two rows: buttons at Top 6 with height 26, and the second row at
                // Top 36 with height 24, ending at 60.
                top.Height = 64;   // 两行: 第2行放「历史回看 / 回到最新」独立一行, 不挤「扫描低吸」那行
                top.BackColor = Color.FromArgb(248, 248, 250);

                _btnDipScan = new Button();
                _btnDipScan.Text = "扫描低吸";
                _btnDipScan.Left = 8; _btnDipScan.Top = 6; _btnDipScan.Width = 96; _btnDipScan.Height = 26;
                _btnDipScan.FlatStyle = FlatStyle.System;
                // Every button handler only forwards to a method. Scanning, tracking and history
                // logic live in those methods, not in this builder.
                _btnDipScan.Click += delegate { RunChanDipScan(); };
                top.Controls.Add(_btnDipScan);

                _btnDipTrack = new Button();
                _btnDipTrack.Text = "加入跟踪";
                _btnDipTrack.Left = 114; _btnDipTrack.Top = 6; _btnDipTrack.Width = 84; _btnDipTrack.Height = 26;
                _btnDipTrack.FlatStyle = FlatStyle.System;
                _btnDipTrack.ForeColor = Color.FromArgb(190, 60, 30);
                _btnDipTrack.Click += delegate { AddDipTrackFromCandidate(); };
                top.Controls.Add(_btnDipTrack);

                _btnDipDrop = new Button();
                _btnDipDrop.Text = "移出跟踪";
                _btnDipDrop.Left = 206; _btnDipDrop.Top = 6; _btnDipDrop.Width = 84; _btnDipDrop.Height = 26;
                _btnDipDrop.FlatStyle = FlatStyle.System;
                _btnDipDrop.Click += delegate { DropDipTrack(); };
                top.Controls.Add(_btnDipDrop);

                var lbl = new Label();
                lbl.Left = 302; lbl.Top = 12; lbl.AutoSize = true;
                lbl.ForeColor = Color.FromArgb(110, 110, 115);
                lbl.Text = "【可低吸】的票会自动进入下面的跟踪表, 跌到【低吸价】就实时提示";
                top.Controls.Add(lbl);

                // —— 第2行: 历史回看 / 回到最新 ——
                _btnDipHist = new Button();
                _btnDipHist.Text = "历史回看";
                _btnDipHist.Left = 8; _btnDipHist.Top = 36; _btnDipHist.Width = 84; _btnDipHist.Height = 24;
                _btnDipHist.FlatStyle = FlatStyle.System;
                _btnDipHist.ForeColor = Color.FromArgb(150, 70, 20);
                _btnDipHist.Click += delegate { DipHistoryDialog(); };
                top.Controls.Add(_btnDipHist);

                _btnDipLive = new Button();
                _btnDipLive.Text = "回到最新";
                _btnDipLive.Left = 100; _btnDipLive.Top = 36; _btnDipLive.Width = 84; _btnDipLive.Height = 24;
                _btnDipLive.FlatStyle = FlatStyle.System;
                // Starts disabled, because the page opens on the latest results rather than a
                // history snapshot.
                _btnDipLive.Enabled = false;
                _btnDipLive.Click += delegate { DipShowLatest(); };
                top.Controls.Add(_btnDipLive);

                _lblDipStatus = new Label();
                // The status label has a fixed width and ellipsis, so long messages are cut off on
                // one line instead of wrapping into the tables.
                _lblDipStatus.Left = 196; _lblDipStatus.Top = 40; _lblDipStatus.AutoSize = false; _lblDipStatus.Width = 1132; _lblDipStatus.Height = 18;
                _lblDipStatus.AutoEllipsis = true;
                _lblDipStatus.ForeColor = Color.FromArgb(90, 90, 95);
                _lblDipStatus.Text = "点【扫描低吸】开始。";
                top.Controls.Add(_lblDipStatus);

                // 「我的低吸跟踪」表格 —— 放在「可低吸候选」上面
                _lvDipHold = new ListView();
                _lvDipHold.Dock = DockStyle.Top;
                _lvDipHold.Height = 150;
                _lvDipHold.View = View.Details;
                _lvDipHold.FullRowSelect = true;
                _lvDipHold.GridLines = true;
                _lvDipHold.HideSelection = false;
                _lvDipHold.MultiSelect = true;
                // Column order here must match the subitem order that FillDipHold writes, starting
                // with the record date.
                _lvDipHold.Columns.Add("记录日", 84);
                _lvDipHold.Columns.Add("代码", 74);
                _lvDipHold.Columns.Add("名称", 90);
                _lvDipHold.Columns.Add("买入价", 70, HorizontalAlignment.Right);
                _lvDipHold.Columns.Add("现价", 70, HorizontalAlignment.Right);
                _lvDipHold.Columns.Add("今日%", 66, HorizontalAlignment.Right);
                _lvDipHold.Columns.Add("浮动%", 70, HorizontalAlignment.Right);
                _lvDipHold.Columns.Add("中枢支撑", 78, HorizontalAlignment.Right);
                _lvDipHold.Columns.Add("止损价", 70, HorizontalAlignment.Right);
                _lvDipHold.Columns.Add("止盈价", 70, HorizontalAlignment.Right);
                _lvDipHold.Columns.Add("持有天", 58, HorizontalAlignment.Right);
                _lvDipHold.Columns.Add("状态", 100);
                Ui.DoubleBuffer(_lvDipHold);
                HookChartClick(_lvDipHold);

                _lvDip = new ListView();
                _lvDip.Dock = DockStyle.Fill;
                _lvDip.View = View.Details;
                _lvDip.FullRowSelect = true;
                _lvDip.GridLines = true;
                _lvDip.HideSelection = false;
                _lvDip.MultiSelect = true; // 批量选择
                // DipPaintState colours SubItems[2] (状态) and SubItems[3] (可低吸价). Inserting a
                // column before them would colour the wrong cells.
                _lvDip.Columns.Add("代码", 74);
                _lvDip.Columns.Add("名称", 90);
                _lvDip.Columns.Add("状态", 116);
                _lvDip.Columns.Add("可低吸价", 76, HorizontalAlignment.Right);
                _lvDip.Columns.Add("现价", 70, HorizontalAlignment.Right);   // 实时现价 · 3 秒一跳
                _lvDip.Columns.Add("今日%", 66, HorizontalAlignment.Right);  // 实时今日% · 3 秒一跳
                _lvDip.Columns.Add("距支撑%", 76, HorizontalAlignment.Right);
                _lvDip.Columns.Add("中枢支撑", 78, HorizontalAlignment.Right);
                _lvDip.Columns.Add("止损价", 70, HorizontalAlignment.Right);
                _lvDip.Columns.Add("止盈价", 70, HorizontalAlignment.Right);
                _lvDip.Columns.Add("回调%", 66, HorizontalAlignment.Right);
                _lvDip.Columns.Add("量比", 60, HorizontalAlignment.Right);
                _lvDip.Columns.Add("涨停", 52, HorizontalAlignment.Right);
                _lvDip.Columns.Add("说明", 420);
                _lvDip.Columns.Add("优先级", 60, HorizontalAlignment.Right);
                Ui.DoubleBuffer(_lvDip);
                HookChartClick(_lvDip);

                var page = new TabPage("  PT缠论盘中低吸  ");
                // WinForms lays out docked controls in reverse of the order they were added.
                // Adding Fill first and the top panel last puts the panel on top, the tracking
                // list under it, and the candidate list in the remaining space.
                page.Controls.Add(_lvDip);
                page.Controls.Add(_lvDipHold);
                page.Controls.Add(top);
                _tabs.TabPages.Add(page);
                // ReorderTabs runs after this page is added so it can place the new page among the
                // existing tabs.
                ReorderTabs();

                // —— 我的低吸跟踪: 载入已存的跟踪列表
                _dipWatch = ChanAlert.Scan.ChanDipScan.LoadWatch();
                FillDipHold();

                // —— 开软件自动载入「今天已经扫过的结果」——
                // 选票那层用的全是日线, 当天不变; 重扫一遍池子还是这几只票, 只会白等 1~3 分钟。
                // 现价/今日%/距支撑/状态这几列本来就 3 秒一跳 —— 刷新它们根本用不着重扫。
                try
                {
                    // There are three outcomes. A non-empty list becomes _dipAll and is shown. An
                    // empty but non-null list counts as scanned with no picks. Null leaves the
                    // default prompt. Load errors are only logged.
                    var savedDip = ChanAlert.Scan.ChanDipScan.LoadDay(DateTime.Today);
                    if (savedDip != null && savedDip.Count > 0)
                    {
                        _dipAll = savedDip;
                        FillChanDip(savedDip);
                        // A saved time of DateTime.MinValue shows as 早些时候 instead of a clock time.
                        DateTime savedAt = ChanAlert.Scan.ChanDipScan.DaySavedAt(DateTime.Today);
                        int okN = 0;
                        // okN counts only hits whose Ok flag is set, giving the 可低吸 figure against
                        // the full candidate count.
                        for (int i = 0; i < savedDip.Count; i++) { if (savedDip[i].Ok) okN++; }
                        _lblDipStatus.Text = "这份是今天 " + (savedAt != DateTime.MinValue ? savedAt.ToString("HH:mm") : "早些时候") + " 扫的（已存盘\uFF0C开软件自动载入）：可低吸 "
                            + okN + " 只 / 候选 " + savedDip.Count + " 只。  今天不用再扫了 —— 价格、距支撑、状态这几列已经在实时刷新。";
                        _lblDipStatus.ForeColor = Color.FromArgb(30, 110, 60);
                    }
                    else if (savedDip != null)
                    {
                        // 这一天扫过但一只票都没选出来 —— 也算扫过了, 提示一声, 别让人以为没扫
                        _dipAll = savedDip;
                        _lblDipStatus.Text = "今天已经扫过一次（那会儿没选出票）。今天不用再扫了。";
                    }
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.BuildChanDipTab.LoadDay", ex); }

                // The tooltips hold the user-facing explanation of the history view, the tracking
                // table and the strategy rules.
                var tip = new ToolTip();
                tip.SetToolTip(_btnDipHist,
                    "看之前几天 PT缠论盘中低吸 扫出来的票（昨天、前天、上周几号都行）。\r\n\r\n" +
                    "★ 每次扫描出结果就自动存档（空结果不存、当天不重复存）。\r\n" +
                    "★ 选日期 → 上面那张表换成那天的快照（只读, 价格不随行情动）→\r\n" +
                    "  点【回到最新】回到今天。");
                tip.SetToolTip(_btnDipLive,
                    "从【历史回看】切回今天的实时结果。\r\n回看是只读快照, 不会自己跳回最新 —— 看完记得点这里。");
                tip.SetToolTip(_lvDipHold,
                    "【我的低吸跟踪】—— 扫描出【可低吸】的票会【自动】进这张表。\r\n\r\n" +
                    "「买入价」= 加入那一刻的现价（当成本价用）\r\n" +
                    "「止损价」= 中枢支撑 × 0.98 —— 跌破就提示【⛔ 止损】\r\n" +
                    "「止盈价」= 买入价 × 1.12 —— 到价就提示【⇧ 止盈】\r\n" +
                    "「浮动%」= (现价 − 买入价) ÷ 买入价\r\n\r\n" +
                    "★ 实时提示（每 3 秒一轮）:\r\n" +
                    "   现价跌到【低吸价】 → 状态列变红字「✔ 可低吸 @低吸价」,\r\n" +
                    "   同时在上面的状态行留一条, 开声音的话还会响一声。\r\n" +
                    "   同一天同一只票只提示一次（不然价格在低吸价上下抖会刷屏）。\r\n\r\n" +
                    "★ 这一页只是【提示】, 不代下单 —— 天枢不碰交易通道。\r\n" +
                    "★ 卖了（或不想盯了）点【移出跟踪】把它拿掉。");
                tip.SetToolTip(_lvDip,
                    "【PT缠论盘中低吸】—— 把 PTrade「缠论初级」那套策略搬过来了。\r\n\r\n" +
                    "── 选股（盘前一次）──\r\n" +
                    "   主板（600/601/603/605/000/001）· 排 ST/退市/次新\r\n" +
                    "   均线多头 MA5>MA10>MA20 · MA60>MA120 且在 MA60 上\r\n" +
                    "   20 日均额 > 5000 万\r\n\r\n" +
                    "── 买点（8 条，全过 = 可低吸）──\r\n" +
                    "   均线多头 · 非跌停 · 回调 3~10% · 缩量(近5日均量 ≤ 前5日×0.8)\r\n" +
                    "   三日跌幅 ≤ 3% · 单日跌幅 ≤ 1.5% · 未涨停 · 近30日有涨停\r\n\r\n" +
                    "── 支撑 / 止损 / 止盈 ──\r\n" +
                    "   支撑 = 5 分钟 120 根的【中枢】上下沿中值\r\n" +
                    "        （取不到中枢时按现价 × 0.94 兜底，跟 PT 原策略一致）\r\n" +
                    "   止损 = 支撑 × 0.98      止盈 = 现价 × 1.12\r\n\r\n" +
                    "── 可低吸价（这一列就是答案）──\r\n" +
                    "   可低吸价 = min(现价, 中枢支撑 × 1.02)   ← 跟着现价实时变\r\n" +
                    "     · 现价已经贴着支撑 → 就是现价, 现在就能买\r\n" +
                    "     · 现价还悬在上面   → 挂到「支撑上方 2%」等它回调\r\n" +
                    "     买在这里到止损（支撑×0.98）只有 4% 空间, 跟 PT 的盈亏结构一致。\r\n" +
                    "   ★ 现价已经进区间的那一格【红字加粗】—— 一眼扫下去就看得到。\r\n\r\n" +
                    "★ 「状态」列: ✔可低吸·现价买 / ✔可低吸·等回调 / 差N条 / ⚠跌破支撑\r\n" +
                    "★ 扫出来的【可低吸】会【自动】进上面的跟踪表, 跌到低吸价就实时提示。\r\n" +
                    "★ 【历史回看】: 每天扫完自动存档, 选日期就能看昨天/前天几号选出来的票。\r\n" +
                    "★ 扫一次管一天: 结果存进 dip_scan_今天.tsv, 当天关掉软件再打开会自动载入, 不用重扫。\r\n" +
                    "★ 今天已经扫过了就【不用再扫】—— 选股那层用的全是日线, 当天不变,\r\n" +
                    "  重扫一遍池子还是这几只票, 只会白等 1~3 分钟。\r\n" +
                    "  现价 / 今日% / 距支撑 / 状态 这几列本来就 3 秒一跳, 不用靠重扫刷新。\r\n" +
                    "  （真要重扫点【扫描低吸】, 会先问一句确认。）\r\n" +
                    "★ 全天第一次扫要拉两千多只日线, 约 1~3 分钟（界面会报进度）。\r\n" +
                    "  建议【盘前跑一次】—— 这也是 PT 原策略的用法。\r\n" +
                    "★ 这一页只做【提示】, 不代下单 —— 天枢不碰交易通道。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.BuildChanDipTab", ex); }
        }

        /// <summary>
        /// Same pattern as PostMa108. From a worker thread it re-posts itself through BeginInvoke;
        /// on the UI thread it sets the dip status label.
        /// </summary>
        void PostDip(string msg)
        {
            try
            {
                if (InvokeRequired) { BeginInvoke(new Action<string>(PostDip), msg); return; }
                if (_lblDipStatus != null) _lblDipStatus.Text = msg;
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.PostDip", ex); }
        }

        /// <summary>代码取纯 6 位(跟踪表里存的是纯 6 位)。</summary>
        static string DipPure6(string code)
        {
            // Null or empty becomes an empty string. Otherwise the code is trimmed and
            // lower-cased, and a two-letter sh, sz or bj prefix is removed only when the result is
            // longer than 6 characters. "SH600519" becomes "600519", while "600519" and "sh60" are
            // returned as they are after lower-casing.
            if (string.IsNullOrEmpty(code)) return "";
            string c = code.Trim().ToLowerInvariant();
            if (c.Length > 6 && (c.StartsWith("sh") || c.StartsWith("sz") || c.StartsWith("bj"))) return c.Substring(2);
            return c;
        }

        /// <summary>现价 vs 支撑 —— 状态列的文字。</summary>
        static string DipStateText(ChanAlert.Scan.ChanDipScan.Hit h, double price)
        {
            if (h == null) return "";
            // Checked before anything else, and only when both support and price are positive.
            // With support 10.00 the cut-off is 9.80, so a price of 9.79 reads ⚠ 跌破支撑 even for an
            // Ok hit.
            if (h.Support > 0 && price > 0 && price < h.Support * 0.98) return "⚠ 跌破支撑";
            // InDipZone decides from support, dip price and current price whether the price has
            // reached the dip zone.
            bool zone = ChanAlert.Scan.ChanDipScan.InDipZone(h.Support, h.DipPrice, price);
            if (h.Ok)
            {
                if (zone) return "✔ 可买·已到低吸价";
                return h.DipPrice > 0 ? ("✔ 可买·等回调 " + h.DipPrice.ToString("0.00")) : "✔ 可买·等回调";
            }
            // Assumes 8 buy conditions: PassCount 6 gives "差 2 条". The zone suffix is still added
            // for hits that are not Ok.
            string s = "差 " + (8 - h.PassCount) + " 条";
            if (zone) s += "·已到低吸价";
            return s;
        }

        /// <summary>按现价给「状态」列和「可低吸价」列上色（已进区间的那一格红字加粗）。</summary>
        static void DipPaintState(ListViewItem it, ChanAlert.Scan.ChanDipScan.Hit h, double price)
        {
            // Fewer than 4 subitems would make indexes 2 and 3 invalid, so such rows are left
            // unpainted.
            if (it == null || h == null || it.SubItems.Count < 4) return;
            // Uses the same broken test as DipStateText so the text and its colour agree. The zone
            // test here also requires Ok, so a hit that is not Ok never gets the bold price cell.
            bool broken = h.Support > 0 && price > 0 && price < h.Support * 0.98;
            bool zone = h.Ok && ChanAlert.Scan.ChanDipScan.InDipZone(h.Support, h.DipPrice, price);
            // 状态文本: 可低吸 = 买色; 差N条 / 跌破 = 卖色
            if (broken) Ui.SetFore(it.SubItems[2], SellColor);      // ⚠ 跌破支撑
            else if (h.Ok) Ui.SetFore(it.SubItems[2], BuyColor);    // 可低吸 —— 红
            else Ui.SetFore(it.SubItems[2], SellColor);             // 差N条 —— 绿
            // 可低吸价格列: 已进区间的格子红字加粗
            try
            {
                if (zone)
                {
                    Ui.SetFore(it.SubItems[3], Color.FromArgb(190, 20, 20));
                    // The bold font is created once from the list's own font and stored in
                    // _dipBoldFont, then reused for every row that needs it.
                    if (_dipBoldFont == null && it.ListView != null) _dipBoldFont = new Font(it.ListView.Font, FontStyle.Bold);
                    if (_dipBoldFont != null) it.SubItems[3].Font = _dipBoldFont;
                }
                else
                {
                    Ui.SetFore(it.SubItems[3], Color.FromArgb(70, 70, 75));
                    // Setting Font to null returns the cell to the list's font, which removes bold
                    // left over from an earlier repaint.
                    it.SubItems[3].Font = null;
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipPaintState", ex); }
        }

        /// <summary>点「扫描低吸」: 后台跑 1~3 分钟, 扫完存盘。
        /// 今天已经扫过一次就先问一句 —— 结果是存过盘的, 关掉软件再开会自动载入, 没必要重扫。</summary>
        void RunChanDipScan()
        {
            // Busy guard: clicks during a running dip scan are ignored.
            if (_dipBusy) return;
            // 当日已扫 → 先确认是否重扫
            if (!_dipRescanOk)
            {
                List<ChanAlert.Scan.ChanDipScan.Hit> savedDip = null;
                // A load failure is swallowed and treated as "nothing saved", so the scan goes
                // ahead without asking.
                try { savedDip = ChanAlert.Scan.ChanDipScan.LoadDay(DateTime.Today); } catch { }
                // Only a non-empty saved result triggers the question. A day saved with no picks
                // rescans without asking.
                if (savedDip != null && savedDip.Count > 0)
                {
                    DateTime savedAt2 = ChanAlert.Scan.ChanDipScan.DaySavedAt(DateTime.Today);
                    System.Windows.Forms.DialogResult rr = System.Windows.Forms.MessageBox.Show(this,
                        "今天 " + (savedAt2 != DateTime.MinValue ? savedAt2.ToString("HH:mm") : "早些时候") + " 已经扫过了，结果已经存盘 —— 关掉软件再打开会自动载入，不用重扫。\n\n" +
                        "选股那层用的全是日线，当天是不变的；重扫一遍池子还是这几只票，\n只是白等 1~3 分钟。（现价、距支撑、状态这几列本来就实时在跳。）\n\n确定要重新扫描吗？",
                        "PT缠论盘中低吸", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
                    // Any answer other than Yes returns before the busy flag or the button change,
                    // so nothing needs undoing.
                    if (rr != System.Windows.Forms.DialogResult.Yes) return;
                    _dipRescanOk = true; // 确认重扫后本次会话不再提示
                }
            }
            _dipBusy = true;
            if (_btnDipScan != null) _btnDipScan.Enabled = false;
            // One stop flag is created and reused across runs. It is reset to false each time so a
            // stop from an earlier run does not end the new scan at once.
            if (_dipStop == null) _dipStop = new ChanAlert.Scan.ChanDipScan.StopFlag();
            var stopRef = _dipStop;
            stopRef.Stopped = false;
            StartDipScan(stopRef);   // 扫完存盘、记历史，【可低吸】的自动进跟踪表
        }

        void FillChanDip(List<ChanAlert.Scan.ChanDipScan.Hit> hits)
        {
            if (_lvDip == null) return;
            // BeginUpdate sits before the try, and the finally block always ends the update and
            // reapplies sorting, including on the early return for null hits.
            _lvDip.BeginUpdate();
            try
            {
                _lvDip.Items.Clear();
                if (hits == null) return;
                for (int i = 0; i < hits.Count; i++)
                {
                    var h = hits[i];
                    // The first column shows the 6-digit code, while Tag below keeps the code
                    // exactly as the scan returned it.
                    var it = new ListViewItem(DipPure6(h.Code));
                    // 「状态」列紧跟名称 —— 一眼就能看出「这只今天能不能买」
                    it.SubItems.Add(h.Name);
                    it.SubItems.Add(DipStateText(h, h.Price));                               // 状态
                    it.SubItems.Add(h.DipPrice > 0 ? h.DipPrice.ToString("0.00") : "-");      // 可低吸价
                    it.SubItems.Add(h.Price.ToString("0.00"));                               // 现价 · 3 秒一跳
                    it.SubItems.Add(h.ChangePct.ToString("0.00"));                           // 今日% · 3 秒一跳
                    // Distance above support as a percentage: price 10.40 with support 10.00 gives
                    // 4.0, and "-" when there is no support.
                    it.SubItems.Add(h.Support > 0 ? ((h.Price - h.Support) / h.Support * 100).ToString("0.0") : "-");  // 距支撑%
                    it.SubItems.Add(h.Support > 0 ? h.Support.ToString("0.00") : "-");       // 中枢支撑
                    it.SubItems.Add(h.StopPrice > 0 ? h.StopPrice.ToString("0.00") : "-");   // 止损价
                    it.SubItems.Add(h.TargetPrice > 0 ? h.TargetPrice.ToString("0.00") : "-"); // 止盈价
                    // Pullback is stored as a fraction, so 0.065 is shown as 6.5.
                    it.SubItems.Add((h.Pullback * 100).ToString("0.0"));                     // 回调%
                    it.SubItems.Add(h.VolRatio.ToString("0.00"));                            // 量比
                    it.SubItems.Add(h.Zt30.ToString());                                      // 涨停
                    it.SubItems.Add(h.Ok
                        ? "8 条全过（均线多头·回调适中·缩量·近30日有涨停）"
                        : h.Fail);                                                            // 说明
                    it.SubItems.Add(h.Score > 0 ? h.Score.ToString("0.00") : "-");            // 优先级
                    it.Tag = h.Code;
                    // The row is coloured using the scan-time price, the same price that fed its
                    // status text.
                    DipPaintState(it, h, h.Price);
                    _lvDip.Items.Add(it);
                }
            }
            finally { _lvDip.EndUpdate(); ListSort.Reapply(_lvDip); }
        }

        ChanAlert.Scan.ChanDipScan.Hit FindDipHit(string code)
        {
            // Returns null when nothing is loaded or the code is empty. Otherwise the first hit
            // whose Code matches exactly wins, with no prefix normalisation.
            if (_dipAll == null || string.IsNullOrEmpty(code)) return null;
            for (int i = 0; i < _dipAll.Count; i++)
            {
                if (_dipAll[i].Code == code) return _dipAll[i];
            }
            return null;
        }

        /// <summary>填「我的低吸跟踪」表: 现价/今日%/浮动% 先填「-」, 状态先写「持有」。</summary>
        void FillDipHold()
        {
            if (_lvDipHold == null) return;
            // Loads the tracking list if it is still null, so this can be called before
            // BuildChanDipTab has set it.
            if (_dipWatch == null) _dipWatch = ChanAlert.Scan.ChanDipScan.LoadWatch();
            _lvDipHold.BeginUpdate();
            try
            {
                _lvDipHold.Items.Clear();
                // Today is read once so every row's holding days are counted against the same
                // date.
                DateTime today = DateTime.Today;
                for (int i = 0; i < _dipWatch.Count; i++)
                {
                    var w = _dipWatch[i];
                    var it = new ListViewItem(w.BuyDate);
                    it.SubItems.Add(DipPure6(w.Code));
                    it.SubItems.Add(w.Name);
                    it.SubItems.Add(w.BuyPrice.ToString("0.00"));            // 买入价
                    it.SubItems.Add("-");                                    // 现价
                    it.SubItems.Add("-");                                    // 今日%
                    it.SubItems.Add("-");                                    // 浮动%
                    it.SubItems.Add(w.Support > 0 ? w.Support.ToString("0.00") : "-");  // 中枢支撑
                    it.SubItems.Add(w.StopPrice > 0 ? w.StopPrice.ToString("0.00") : "-");  // 止损价
                    it.SubItems.Add(w.Target > 0 ? w.Target.ToString("0.00") : "-");   // 止盈价
                    // HoldDays receives the watch entry and today's date and returns the day count
                    // shown in 持有天.
                    it.SubItems.Add(ChanAlert.Scan.ChanDipScan.HoldDays(w, today).ToString()); // 持有天
                    it.SubItems.Add("持有");                                  // 状态
                    // Tag keeps the stored code, while the visible code column uses DipPure6.
                    it.Tag = w.Code;
                    _lvDipHold.Items.Add(it);
                }
            }
            finally { _lvDipHold.EndUpdate(); ListSort.Reapply(_lvDipHold); }
        }

        bool HadDipWatch(string code)
        {
            // Exact string comparison against stored codes: "sh600519" and "600519" do not match
            // each other here.
            if (_dipWatch == null || string.IsNullOrEmpty(code)) return false;
            for (int i = 0; i < _dipWatch.Count; i++)
            {
                if (_dipWatch[i].Code == code) return true;
            }
            return false;
        }
    }
}
