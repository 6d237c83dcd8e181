/*
 * Filters, scores, sorts and displays pattern-scan hits in the _lvSu list view, then runs a timed
 * intraday monitor over the rows shown there. FillStartup keeps the raw hits in _suHits, hands the
 * displayed subset to RegisterSuLive, and builds one row per hit, tagged with its code.
 * SuLiveToggle owns a WinForms timer whose ticks call SuLiveTick. SuLiveTick fetches quotes on a
 * background thread and posts the results through BeginInvoke to SuLiveApply, which updates
 * matching rows. _suLiveBusy stops fetches from overlapping, and _suLiveAlerted keeps the first
 * alert time per code until monitoring is switched on again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Scan;
using ChanAlert.Data;
using ChanAlert.Core;

namespace ChanAlert.App
{
    // 形态选股面板
    public partial class ScanPanel : UserControl
    {
        // ---------- 形态选股 Tab ----------
        private void FillStartup(List<StartupScan.Hit> hits, bool stopped)
        {
            // Any exception is logged through ErrLog.Note and swallowed, so a failure can leave
            // the list partly rebuilt.
            try
            {
                if (_lvSu == null) return;
                // A null input becomes an empty list, so the status count and the live monitor's
                // lookups see zero hits rather than null.
                _suHits = hits ?? new List<StartupScan.Hit>();
                // ---- 过滤 / Top N ----
                bool noLimit = (_chkSuNoLimit == null) || _chkSuNoLimit.Checked;      // 默认排除收盘已涨停
                // A missing above-cost checkbox counts as unchecked, while a missing no-limit
                // checkbox counts as checked.
                bool aboveCost = (_chkSuAboveCost != null) && _chkSuAboveCost.Checked;
                // A Top N of 0 means no trimming.
                int topN = (_nSuTopN != null) ? (int)_nSuTopN.Value : 0;
                int concMode = (_cbSuConc != null) ? _cbSuConc.SelectedIndex : 0;
                double concTh = (_nSuConc != null) ? (double)_nSuConc.Value : 12.0;
                List<StartupScan.Hit> list = new List<StartupScan.Hit>();
                foreach (StartupScan.Hit h in _suHits)
                {
                    if (noLimit && h.AtLimit) continue;
                    // CostDev exactly 0 still counts as at or above cost.
                    if (aboveCost && !(h.ChipOK && h.CostDev >= 0)) continue;
                    // Mode 1 filters on ConcMin4, mode 2 on Conc, both below the threshold, and
                    // mode 3 on Conc above it. Values of 0 or less count as missing and fail modes
                    // 1 and 2.
                    if (concMode == 1 && !(h.ConcMin4 > 0 && h.ConcMin4 < concTh)) continue;
                    if (concMode == 2 && !(h.Conc > 0 && h.Conc < concTh)) continue;
                    if (concMode == 3 && !(h.Conc > concTh)) continue;
                    list.Add(h);
                }
                // ---- 排序 (组合强度每次进来都重算一次) ----
                int sortMode = (_cbSuSort != null) ? _cbSuSort.SelectedIndex : 0;
                // Strength is written onto the same Hit objects that _suHits holds. For example,
                // HistRate 15 and Score 50 give 15 + 6 = 21.
                foreach (StartupScan.Hit h in list) h.Strength = h.HistRate + h.Score * 0.12;
                list.Sort(delegate(StartupScan.Hit a, StartupScan.Hit b)
                {
                    int c = 0;
                    // Modes 0 and 4 sort by ConcMinAt, newest first for 0 and oldest first for 4.
                    // DateTime.MinValue marks a hit with no such date.
                    if (sortMode == 0 || sortMode == 4)
                    {
                        bool an = (a.ConcMinAt != DateTime.MinValue), bn = (b.ConcMinAt != DateTime.MinValue);
                        // 没有最低日期的无论升降序都排在最后
                        if (an != bn) return an ? -1 : 1;
                        // When neither hit has a date, c stays 0 and the tie-break decides.
                        if (an && bn) c = (sortMode == 0) ? b.ConcMinAt.CompareTo(a.ConcMinAt) : a.ConcMinAt.CompareTo(b.ConcMinAt);
                    }
                    else if (sortMode == 1) c = b.Strength.CompareTo(a.Strength);
                    else if (sortMode == 2) c = b.HistRate.CompareTo(a.HistRate);
                    else c = b.Score.CompareTo(a.Score);
                    if (c != 0) return c;
                    // tie-break: 组合强度 → 形态分 → 代码
                    if (Math.Abs(a.Strength - b.Strength) > 0.0001) return b.Strength.CompareTo(a.Strength);
                    if (a.Score != b.Score) return b.Score.CompareTo(a.Score);
                    // The code comparison makes the order deterministic for distinct codes.
                    return string.Compare(a.Code, b.Code);
                });
                // The count is taken before trimming, so the status note reports only rows cut by
                // Top N. For example, 300 hits with 250 passing the filters and Top N 100 read 扫出
                // 300 → 显示 100（筛掉 150）.
                int total = list.Count;
                // The list is already sorted, so GetRange keeps the highest-ranked hits.
                if (topN > 0 && list.Count > topN) list = list.GetRange(0, topN);
                RegisterSuLive(list);   // 给盘中监控提供观察名单
                _lvSu.BeginUpdate();
                _lvSu.Items.Clear();
                int today = 0, hasChip = 0, atLimit = 0, filtered = 0;
                // Today is matched by comparing local dates formatted as yyyy-MM-dd.
                string tdKey = DateTime.Now.ToString("yyyy-MM-dd");
                foreach (StartupScan.Hit h in list)
                {
                    bool isToday = (h.Day.ToString("yyyy-MM-dd") == tdKey);
                    if (isToday) today++;
                    bool chipGood = (h.ChipOK && h.CostDev >= 0);
                    if (chipGood) hasChip++;
                    if (h.AtLimit) atLimit++;
                    // filtered doubles as the 1-based row number shown in column 0.
                    filtered++;
                    // Column indices used below and in SuLiveApply: 4 close, 5 change, 6 volume
                    // ratio, 7 amplitude, 8 close position, 12 cost deviation, 13 concentration,
                    // 14 minimum date, 15 ConcMin4, 18 day/limit label. Columns 19–22 start as
                    // "-".
                    ListViewItem it = new ListViewItem(filtered.ToString());
                    it.SubItems.Add(h.HistRate.ToString("F1") + "%");
                    it.SubItems.Add(h.Code);
                    it.SubItems.Add(h.Name);
                    it.SubItems.Add(h.Close.ToString("F2"));
                    it.SubItems.Add((h.Chg >= 0 ? "+" : "") + h.Chg.ToString("F2"));
                    it.SubItems.Add(h.VolRatio.ToString("F2"));
                    it.SubItems.Add(h.Amp.ToString("F2"));
                    it.SubItems.Add(h.ClosePos.ToString("F0") + "%");
                    it.SubItems.Add(h.Ma5Dev.ToString("F2"));
                    it.SubItems.Add(h.Ma20Dev.ToString("F2"));
                    it.SubItems.Add(h.ChipOK ? h.Profit.ToString("F0") + "%" : "-");
                    it.SubItems.Add(h.ChipOK ? h.CostDev.ToString("F2") : "-");
                    it.SubItems.Add(h.ConcDays > 0 ? h.Conc.ToString("F1") : "-");
                    it.SubItems.Add(h.ConcMinAt == DateTime.MinValue ? "-" : h.ConcMinAt.ToString("MM-dd"));
                    it.SubItems.Add(h.ConcMin4 > 0 ? h.ConcMin4.ToString("F1") : "-");
                    it.SubItems.Add(string.IsNullOrEmpty(h.Shape) ? "-" : h.Shape);
                    it.SubItems.Add(h.Score.ToString());
                    it.SubItems.Add(h.AtLimit ? "今日已涨停" : (isToday ? "今日" : h.Day.ToString("MM-dd")));
                    it.SubItems.Add("-");
                    it.SubItems.Add("-");
                    it.SubItems.Add("-");
                    it.SubItems.Add("-");
                    // The code in Tag is how SuLiveTick and SuLiveApply find rows, so matching
                    // still works after the user re-sorts the columns.
                    it.Tag = h.Code;
                    // Without this, the per-column colors and fonts set below would be ignored.
                    it.UseItemStyleForSubItems = false;
                    // 涨幅着色 / 胜率着色 / 量比振幅黑字 / 站上成本标红
                    it.SubItems[0].ForeColor = Color.FromArgb(140, 140, 145);
                    // HistRate of 17 or more is bold in the buy color, 12 up to 17 is orange, and
                    // anything lower is gray.
                    it.SubItems[1].Font = h.HistRate >= 17.0 ? _fBoldHist : _fNormHist;
                    it.SubItems[1].ForeColor = h.HistRate >= 17.0 ? BuyColor : (h.HistRate >= 12.0 ? Color.FromArgb(200, 120, 0) : Color.DimGray);
                    it.SubItems[5].ForeColor = h.Chg >= 0 ? BuyColor : SellColor;
                    it.SubItems[6].ForeColor = h.VolRatio >= 3.0 ? BuyColor : Color.Black;
                    it.SubItems[7].ForeColor = h.Amp >= 10.0 ? BuyColor : Color.Black;
                    it.SubItems[12].ForeColor = chipGood ? BuyColor : Color.DimGray;
                    // 集中度/最低值: <8% 红粗 / 8-12% 橙 / >33% 蓝 / 其余灰
                    if (h.ConcHit15)
                    {
                        // A ConcHit15 hit highlights both the minimum value (15) and its date
                        // (14).
                        it.SubItems[15].ForeColor = BuyColor;
                        it.SubItems[15].Font = _fBoldHist;
                        it.SubItems[14].ForeColor = BuyColor;
                    }
                    else if (h.ConcMin4 > 0) it.SubItems[15].ForeColor = Color.DimGray;
                    // Concentration is colored only when ConcDays > 0, which matches the "-" shown
                    // otherwise. For example, Conc 10 turns orange.
                    if (h.ConcDays > 0)
                    {
                        if (h.Conc < 8) { it.SubItems[13].ForeColor = BuyColor; it.SubItems[13].Font = _fBoldHist; }
                        else if (h.Conc < 12) it.SubItems[13].ForeColor = Color.FromArgb(220, 120, 0);
                        else if (h.Conc > 33) it.SubItems[13].ForeColor = Color.FromArgb(30, 90, 200);
                        else it.SubItems[13].ForeColor = Color.DimGray;
                    }
                    // WinForms shows item tooltips only when ShowItemToolTips is enabled on the
                    // list view.
                    it.ToolTipText = h.Tip;
                    _lvSu.Items.Add(it);
                }
                _lvSu.EndUpdate();
                ListSort.Reapply(_lvSu);   // 保住用户点列头选的排序
                // The tab title shows the displayed count after trimming, not the raw hit count.
                SetTabTitle(_lvSu, "筹码集中选股 (" + list.Count + ")");
                if (_lblSuStatus != null)
                {
                    // _cbSuConc.Text is read only when concMode > 0, which requires _cbSuConc to
                    // be non-null.
                    string f = (noLimit ? "已排除今日已涨停" : "含今日已涨停")
                        + (aboveCost ? " · 只看站上平均成本" : "")
                        + (concMode > 0 ? " · " + _cbSuConc.Text + concTh.ToString("F0") : "")
                        + (topN > 0 ? " · 只看前 " + topN + " 只" : "")
                        + " · 排序: " + (_cbSuSort == null ? "" : _cbSuSort.Text);
                    // "停止" versus "完成" reflects the stopped flag passed in by the caller.
                    _lblSuStatus.Text = (stopped ? "已停止 · " : "完成 · ")
                        + "扫出 " + _suHits.Count + " 只 → 显示 " + list.Count + " 只"
                        + (total != list.Count ? "（筛掉 " + (total - list.Count) + "）" : "")
                        + " · " + f
                        + " · 其中今日 " + today + " 只 · 站上平均成本 " + hasChip + " 只"
                        + (atLimit > 0 && !noLimit ? " · 今日已涨停 " + atLimit + " 只" : "")
                        + " · 【次日涨停率】= 近一年同类形态历史统计（基准 " + 6.83.ToString("F1") + "%），不是对个股的预测";
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.FillStartup", ex); }
        }

        // ===================== 筹码集中 · 盘中监控 =====================
        /// <summary>当日已开盘的交易分钟数 (0..240)</summary>
        private static int TradingMinutes(DateTime t)
        {
            // Returns elapsed trading minutes for a 09:30–11:30 plus 13:00–15:00 session. For
            // example, 10:00 gives 30, 12:00 gives 120, and 14:00 gives 180.
            if (t.Hour >= 9 && t.Hour < 15)
            {
                DateTime d = t.Date;
                DateTime am0 = d.AddHours(9).AddMinutes(30), am1 = d.AddHours(11).AddMinutes(30),
                         pm0 = d.AddHours(13), pm1 = d.AddHours(15);
                // From 09:00 through 09:30, no trading minutes have elapsed yet.
                if (t <= am0) return 0;
                if (t >= pm1) return 240;
                // The cast truncates, so 09:45:50 counts as 15 minutes.
                if (t <= am1) return (int)(t - am0).TotalMinutes;
                if (t <= pm0) return 120;
                return 120 + (int)(t - pm0).TotalMinutes;
            }
            // Before 09:00 the result is 0; from 15:00 on it is the full 240.
            if (t.Hour < 9) return 0;
            return 240;    // 盘后: 已经是全日量了
        }

        private void SuLiveToggle()
        {
            try
            {
                // This runs when the live checkbox changes, and reads its new state.
                if (_chkSuLive == null) return;
                if (_chkSuLive.Checked)
                {
                    // Monitoring needs rows to watch, so the checkbox is unticked again and a hint
                    // is shown.
                    if (_lvSu == null || _lvSu.Items.Count == 0)
                    {
                        _chkSuLive.Checked = false;
                        if (_lblSuStatus != null) _lblSuStatus.Text = "表里还没有票 —— 先点【扫描启动】扫一遍, 再来开盘中监控。";
                        return;
                    }
                    // On weekends only a message is set; the timer still starts below.
                    if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday || (int)DateTime.Now.DayOfWeek == (int)DayOfWeek.Sunday)
                    {
                        if (_lblSuStatus != null) _lblSuStatus.Text = "今天是周末, 没有盘中数据。勾选已保留, 开盘后会自动开始。";
                    }
                    // The timer and its Tick handler are created once, so toggling repeatedly
                    // never attaches duplicate handlers.
                    if (_tmSuLive == null)
                    {
                        _tmSuLive = new System.Windows.Forms.Timer();
                        _tmSuLive.Tick += delegate { SuLiveTick(); };
                    }
                    // The interval is set in seconds from the spinner, so 30 becomes 30000 ms.
                    _tmSuLive.Interval = (int)_nSuLiveSec.Value * 1000;
                    // Alerts and counters reset on every enable, so first-alert times and round
                    // counts start fresh.
                    _suLiveAlerted.Clear();
                    _suLiveRound = 0;
                    _suLiveFired = 0;
                    _tmSuLive.Start();
                    // One tick runs immediately instead of waiting a full interval.
                    SuLiveTick();
                }
                else
                {
                    if (_tmSuLive != null) _tmSuLive.Stop();
                    // The round and alert counts remain visible until the next enable clears them.
                    if (_lblSuStatus != null) _lblSuStatus.Text = "盘中监控已停止（刷新了 " + _suLiveRound + " 轮 · 报过 " + _suLiveAlerted.Count + " 只）。";
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.SuLiveToggle", ex); }
        }

        /// <summary>定时刷新: 把选股表里每只票最新行情算一下 "盘中量比/振幅", 达标的标出来</summary>
        private void SuLiveTick()
        {
            try
            {
                // A tick is skipped while the previous worker is still running.
                if (_suLiveBusy) return;
                if (_lvSu == null || _lvSu.Items.Count == 0) return;
                if (_suHits == null) return;
                List<string> codes = new List<string>();
                Dictionary<string, StartupScan.Hit> map = new Dictionary<string, StartupScan.Hit>();
                // If a code appears more than once in _suHits, its last hit wins.
                foreach (StartupScan.Hit h in _suHits) map[h.Code] = h;   // 同一只票只保留一条命中
                // Codes are collected in row order, once each, and only when _suHits still has a
                // hit for them.
                List<string> seen = new List<string>();
                foreach (ListViewItem it in _lvSu.Items)
                {
                    string code = it.Tag as string;
                    if (string.IsNullOrEmpty(code)) continue;
                    if (!map.ContainsKey(code)) continue;   // 不在命中里的跳过
                    if (seen.Contains(code)) continue;
                    seen.Add(code);
                }
                codes.AddRange(seen);
                if (codes.Count == 0) return;

                // The flag is set before the thread starts. The outer catch clears it if starting
                // the thread fails.
                _suLiveBusy = true;
                // The minutes are computed once here and passed to SuLiveApply, so the thresholds
                // and the status text agree.
                int mins = TradingMinutes(DateTime.Now);
                // Alerts stay off for the first 15 trading minutes, when the volume extrapolation
                // has too little sample.
                bool canFire = (mins >= 15);
                Thread th = new Thread(delegate()
                {
                    try
                    {
                        Dictionary<string, Quote> quotes = null;
                        // Fetch failures are swallowed. Returning leaves the table unchanged, and
                        // finally still clears the busy flag.
                        try { quotes = MarketData.GetQuotes(codes); }
                        catch { quotes = null; }
                        if (quotes == null) return;
                        // 算完之后切回 UI 线程再去写表格 (避免多线程并发碰 ListView)
                        List<object[]> apply = new List<object[]>();
                        foreach (string code in codes)
                        {
                            Quote q;
                            if (!quotes.TryGetValue(code, out q) || q == null || !q.Valid || q.Price <= 0) continue;
                            // Quotes stamped with another day are dropped, while quotes with no
                            // timestamp (MinValue) are kept.
                            if (q.Time != DateTime.MinValue && q.Time.Date != DateTime.Now.Date) continue;   // 不是今天的数据
                            StartupScan.Hit h;
                            if (!map.TryGetValue(code, out h)) continue;
                            // The quote's previous close is preferred, falling back to the hit's
                            // PrevClose.
                            double pre = (q.PreClose > 0) ? q.PreClose : h.PrevClose;
                            if (pre <= 0) continue;
                            double chg = (q.Price - pre) / pre * 100.0;
                            // Amplitude is measured against the previous close. For example, high
                            // 11, low 10 and pre 10 give 10%.
                            double amp = (q.High > 0 && q.Low > 0) ? (q.High - q.Low) / pre * 100.0 : 0;
                            // When high equals low there is no range, so the close position
                            // defaults to the midpoint, 50.
                            double cpos = (q.High > q.Low) ? (q.Price - q.Low) / (q.High - q.Low) * 100.0 : 50;
                            // Minutes are floored at 5, so the expected volume is not a tiny
                            // divisor right after the open.
                            int k = (mins < 5) ? 5 : mins;
                            double need = h.Avg60Vol * k / 240.0;   // 把过去 60 天全日量按已开盘比例折算
                            // For example, Avg60Vol 1,000,000 at 60 minutes needs 250,000. A quote
                            // volume of 6,000 times 100 is 600,000, giving a ratio of 2.4.
                            double vr = (h.Avg60Vol > 0 && need > 0) ? (q.Volume * 100.0) / need : 0;
                            // A row fires only when monitoring is past 15 minutes and both the 2x
                            // volume and 8% amplitude thresholds are met.
                            bool fire = canFire && vr >= 2.0 && amp >= 8.0;
                            // SuLiveApply reads this array by position with casts: 0 code, 1
                            // price, 2 change, 3 ratio, 4 amplitude, 5 close position, 6 fire flag
                            // as a boxed int. The order and types must stay in step.
                            apply.Add(new object[] { code, q.Price, chg, vr, amp, cpos, (fire ? 1 : 0), DateTime.Now });
                        }
                        int fired = 0;
                        foreach (object[] r in apply) if ((int)r[6] == 1) fired++;
                        int mins2 = mins;
                        // The ListView is touched only on the UI thread. If the control's handle
                        // is gone, BeginInvoke throws and the worker's catch logs it.
                        BeginInvoke((Action)delegate { SuLiveApply(apply, fired, mins2); });
                    }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.SuLiveTick.worker", ex); }
                    finally
                    {
                        // The flag clears on every exit path, right after posting and before
                        // SuLiveApply runs.
                        _suLiveBusy = false;
                    }
                });
                th.IsBackground = true;
                th.Start();
            }
            catch (Exception ex) { _suLiveBusy = false; ErrLog.Note("ScanPanel.SuLiveTick", ex); }
        }

        /// <summary>把盘中新的价格/量比/振幅写回表格行 (UI 线程)</summary>
        private void SuLiveApply(List<object[]> apply, int fired, int mins)
        {
            try
            {
                // The call arrives asynchronously, so the control may already be disposed.
                if (_lvSu == null || _lvSu.IsDisposed) return;
                // Every posted result counts as a round, even one with no rows.
                _suLiveRound++;
                _suLiveFired = fired;
                _suLiveAt = DateTime.Now;
                int newlyAlerted = 0;
                Dictionary<string, object[]> byCode = new Dictionary<string, object[]>();
                foreach (object[] r in apply) byCode[(string)r[0]] = r;
                _lvSu.BeginUpdate();
                foreach (ListViewItem it in _lvSu.Items)
                {
                    string code = it.Tag as string;
                    if (string.IsNullOrEmpty(code)) continue;
                    object[] r;
                    if (!byCode.TryGetValue(code, out r)) continue;
                    // Rows need at least 19 columns because index 18 receives the alert text.
                    if (it.SubItems.Count < 19) continue;
                    it.SubItems[4].Text = ((double)r[1]).ToString("F2");
                    double chg = (double)r[2];
                    it.SubItems[5].Text = (chg >= 0 ? "+" : "") + chg.ToString("F2");
                    it.SubItems[5].ForeColor = chg >= 0 ? BuyColor : SellColor;
                    double vr = (double)r[3];
                    it.SubItems[6].Text = vr.ToString("F2");
                    it.SubItems[7].Text = ((double)r[4]).ToString("F2");
                    it.SubItems[8].Text = ((double)r[5]).ToString("F0") + "%";
                    bool fire = ((int)r[6] == 1);
                    if (fire)
                    {
                        // Only a code's first firing since the last enable records a time and
                        // counts as new. Later rounds keep that original time.
                        if (!_suLiveAlerted.ContainsKey(code)) { _suLiveAlerted[code] = DateTime.Now.ToString("HH:mm"); newlyAlerted++; }
                        string at = _suLiveAlerted.ContainsKey(code) ? _suLiveAlerted[code] : "";
                        it.SubItems[18].Text = "★ 盘中达标 " + at + "（量能 " + vr.ToString("F1") + "倍 · 振幅 " + ((double)r[4]).ToString("F1") + "%）";
                        it.SubItems[18].ForeColor = BuyColor;
                        it.SubItems[6].ForeColor = BuyColor;
                        it.SubItems[7].ForeColor = BuyColor;
                        it.SubItems[6].Font = _fBoldHist;
                        it.SubItems[7].Font = _fBoldHist;
                        it.BackColor = Color.FromArgb(255, 246, 230);
                    }
                    else
                    {
                        // This branch recolors only columns 6 and 7, so background, bold fonts and
                        // column 18 text from an earlier firing stay in place.
                        it.SubItems[6].ForeColor = (vr >= 2.0) ? BuyColor : Color.Black;
                        it.SubItems[7].ForeColor = ((double)r[4] >= 8.0) ? BuyColor : Color.Black;
                    }
                }
                _lvSu.EndUpdate();
                // Reapplies the user's chosen column sort now that the cell values have changed.
                ListSort.Reapply(_lvSu);
                if (_lblSuStatus != null)
                {
                    string t = _suLiveAt.ToString("HH:mm:ss");
                    string s = "盘中监控 第 " + _suLiveRound + " 轮 · " + t + " · 盯 " + _lvSu.Items.Count + " 只";
                    // TradingMinutes never goes below 0, so this branch covers the time before the
                    // open.
                    if (mins <= 0) s += " · 还没开盘（只更新价格，不判断门槛）";
                    else if (mins < 15) s += " · 开盘 " + mins + " 分钟（样本太短，先只看不报）";
                    else s += " · 已开盘 " + mins + " 分钟";
                    s += " · 本轮达标 " + fired + " 只";
                    if (newlyAlerted > 0) s += " · ★ 新达标 " + newlyAlerted + " 只";
                    _lblSuStatus.Text = s + " · 门槛: 量能≥" + 2.0.ToString("F0") + "倍 且 振幅≥" + 8.0.ToString("F0") + "%（只是达到形态门槛，不代表可以买）";
                }
                // 有新达标就提示一下
                if (newlyAlerted > 0)
                {
                    // A failing beep is ignored so it cannot abort the update.
                    try { Console.Beep(1000, 160); } catch { }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.SuLiveApply", ex); }
        }
    }
}
