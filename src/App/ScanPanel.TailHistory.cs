/*
 * Shows a list of big orders, filters tail-session history and recomputes 5-day-line status for
 * the tail list. The big-order view copies the running buy and sell totals under a lock and ranks
 * stocks by net inflow as a share of float cap. History rows become HistRec objects through
 * ParseTailRows and BuildHistRun. ApplyHistFilter then filters them and fills a HistFilterInfo
 * that RebuildHistList turns into a summary. Kline fetches and cloud date lookups run on
 * background threads, and their results go back to the UI through BeginInvoke.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Data;
using ChanAlert.Core;          // ErrLog：吞掉的异常落盘
using ChanAlert.Scan;          // Pick / Selector

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        /// <summary>
        /// Rebuilds the big-order list. Stocks are sorted by net inflow over float cap, strongest
        /// first. Stocks with no buy or sell total are left out, and at most 40 rows are shown.
        /// </summary>
        private void FillBig()
        {
            if (_lvBig == null) return;
            var codes = new List<string>(_bigCodes);
            var rank = new Dictionary<string, double>();   // 净流入占市值比 -> 强弱排序
            var buy = new Dictionary<string, long>(); var sell = new Dictionary<string, long>();
            var when = new Dictionary<string, DateTime>();
            // The three dictionaries are copied while _bigLastAmt is locked. The ranking and row
            // building below then work on a stable snapshot and don't hold the lock.
            lock (_bigLastAmt) { foreach (var kv in _bigBuy) buy[kv.Key] = kv.Value;
                foreach (var kv in _bigSell) sell[kv.Key] = kv.Value; foreach (var kv in _bigLast) when[kv.Key] = kv.Value; }
            for (int i = 0; i < codes.Count; i++) {
                string cd = codes[i]; long b = buy.ContainsKey(cd) ? buy[cd] : 0, sv = sell.ContainsKey(cd) ? sell[cd] : 0;
                Pick pk = FindPick(cd); double cap = pk == null ? 0 : pk.FloatCap;
                // Strength is (buy − sell) / float cap × 100. For example, a buy of 5,000,000 and
                // a sell of 2,000,000 on a float cap of 1,000,000,000 gives 0.3. A missing Pick or
                // a zero cap ranks as 0.
                rank[cd] = cap > 0 ? (b - sv) / cap * 100.0 : 0; }
            // The comparison runs r2 against r1, so the sort is descending and the largest
            // net-inflow ratio comes first.
            codes.Sort((a, b) => { double r1 = rank.ContainsKey(a) ? rank[a] : 0, r2 = rank.ContainsKey(b) ? rank[b] : 0;
                return r2.CompareTo(r1); });
            _lvBig.BeginUpdate(); _lvBig.Items.Clear();
            int n = 0;
            for (int i = 0; i < codes.Count; i++) {
                string code = codes[i];
                long totBuyYuan = buy.ContainsKey(code) ? buy[code] : 0, totSellYuan = sell.ContainsKey(code) ? sell[code] : 0;
                // Codes with no flow on either side are skipped before n is incremented, so the
                // row numbers stay continuous.
                if (totBuyYuan == 0 && totSellYuan == 0) continue;
                n++;
                Pick pk = FindPick(code); double cap = pk == null ? 0 : pk.FloatCap;
                long netYuan = totBuyYuan - totSellYuan; long thr = BigThreshold(pk);
                var it = new ListViewItem(n.ToString());                  // 0 序号
                it.SubItems.Add(code);                                    // 1 代码
                it.SubItems.Add(pk == null ? "" : pk.Name);              // 2 名称
                it.SubItems.Add(pk == null ? "-" : pk.Price.ToString("F2"));    // 3 现价
                it.SubItems.Add(pk == null ? "-" : pk.ChangePct.ToString("F2")); // 4 涨幅
                it.SubItems.Add(BigOrderFeed.Money(totBuyYuan));        // 5 主买
                it.SubItems.Add(BigOrderFeed.Money(totSellYuan));       // 6 主卖
                it.SubItems.Add(BigOrderFeed.Money(netYuan));           // 7 净流入(主买-主卖)
                it.SubItems.Add("-");                                   // 8 间隔
                it.SubItems.Add(cap > 0 ? (netYuan / cap * 100).ToString("F3") + "%" : "-"); // 9 强弱
                it.SubItems.Add(pk == null ? "-" : pk.CapText);         // 10 流通市值
                it.SubItems.Add(BigOrderFeed.Money(thr));               // 11 预警线
                it.SubItems.Add(when.ContainsKey(code) ? when[code].ToString("HH:mm:ss") : "-"); // 12 时间
                it.Tag = code;
                it.UseItemStyleForSubItems = false;
                it.SubItems[0].ForeColor = Color.FromArgb(40, 60, 110);        // 序号
                it.SubItems[0].Font = _fBoldHist;
                it.SubItems[7].ForeColor = netYuan > 0 ? BuyColor : netYuan < 0 ? SellColor : Color.DimGray; it.SubItems[7].Font = _fBoldHist;
                it.SubItems[8].ForeColor = netYuan > 0 ? BuyColor : netYuan < 0 ? SellColor : Color.DimGray;
                if (netYuan > 0) { it.SubItems[3].ForeColor = BuyColor; it.SubItems[4].ForeColor = BuyColor; }
                _lvBig.Items.Add(it);
                // The loop stops after the 40th shown row. Rows ranked lower are never added.
                if (n >= 40) break; }
            // ListSort.Reapply puts back any column sort the user chose, so the rows on screen may
            // not follow the strength order built above.
            _lvBig.EndUpdate(); ListSort.Reapply(_lvBig); UpdatePickBigCells();
        }

        void RefreshBigQuotes()
        {
            // The list is only rebuilt while its tab is showing. Any exception is logged and
            // doesn't reach the caller.
            try { if (IsBigTabActive()) FillBig(); }
            catch (Exception ex) { ErrLog.Note("ScanPanel.RefreshBigQuotes", ex); }
        }

        /// <summary>
        /// A verdict counts as a buy only if it holds one of the buy words and none of the five
        /// excluding words. The exclusions are checked first, so a text holding both kinds is
        /// rejected. Null or empty text gives false.
        /// </summary>
        static bool IsBuyVerdict(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            if (v.IndexOf("待判定") >= 0) return false;
            if (v.IndexOf("放弃") >= 0) return false;
            if (v.IndexOf("低分") >= 0) return false;     // 低分
            if (v.IndexOf("观望") >= 0) return false;     // 中性
            if (v.IndexOf("中等") >= 0) return false;     // 中性
            return v.IndexOf("可低吸") >= 0 || v.IndexOf("高分") >= 0; // 买点
        }

        /// <summary>
        /// Falls back to 3.0 when there is no config or its stop-loss value is zero or negative.
        /// </summary>
        double HistStopPct() { return (_cfg != null && _cfg.StopLossPct > 0) ? _cfg.StopLossPct : 3.0; }

        // 止损判定：盘中最低收盘跌幅 ≤ -止损% 即触发；没有该记录时看规则标记里是否含"止损"
        bool HistStopFired(string key)
        {
            double sp = HistStopPct();
            double mn;
            // The 1e-9 margin lets a lowest close that exactly equals the stop line trigger. With
            // sp = 3, an mn of -3.0 fires but -2.99 does not.
            if (_histMinClosePct.TryGetValue(key, out mn) && mn <= -sp + 1e-9) return true;
            string tag;
            if (_histRuleTag.TryGetValue(key, out tag) && !string.IsNullOrEmpty(tag) && tag.IndexOf("止损") >= 0) return true;
            return false;
        }

        /// <summary>
        /// Passing a null info means no counts are gathered.
        /// </summary>
        List<HistRec> ApplyHistFilter(List<HistRec> all) {
            return ApplyHistFilter(all, null);
        }

        // 把历史记录按上方开关过滤(全部票 / 5日线过滤),供列表与摘要共用
        List<HistRec> ApplyHistFilter(List<HistRec> all, HistFilterInfo info) {
            bool showAll = _chkHistAll != null && _chkHistAll.Checked;
            bool ma5 = _chkTailMa5 != null && _chkTailMa5.Checked;
            if (info != null) { info.ShowAll = showAll; info.Ma5On = ma5; info.Total = all == null ? 0 : all.Count; }
            if (all == null) return new List<HistRec>();
            // With "show all" on, the caller gets back the same list instance. info.Shown gets its
            // own copy.
            if (showAll) { if (info != null) info.Shown = new List<HistRec>(all); return all; }
            var res = new List<HistRec>();
            for (int i = 0; i < all.Count; i++) {
                bool verdictBuy = IsBuyVerdict(all[i].Verdict);
                // A record whose rejudge finished and passed is kept even without a buy verdict.
                // In the counts it goes under NewHigh, not BuyTotal.
                bool brokeIn = all[i].RejudgeDone && all[i].RejudgePass;
                if (verdictBuy || brokeIn) {
                    if (info != null) {
                        if (verdictBuy) info.BuyTotal++;
                        else info.NewHigh++;
                    }
                    if (ma5) { // 5日线开关 -> 收盘跌破 5 日线的票切掉;没记录(未算出)保留
                        string k = HistKey(all[i].Date, all[i].Code); bool above;
                        // Only an entry that exists and says "below" removes the record. A code
                        // with no 5-day result stays in.
                        if (_histAbove5B.TryGetValue(k, out above) && !above) {
                            if (info != null) info.CutMa5++;
                            continue;
                        }
                    }
                    else if (info != null) {                      // 开关关着也数一遍会被切掉的票
                        string k = HistKey(all[i].Date, all[i].Code); bool af;
                        if (_histAbove5B.TryGetValue(k, out af) && !af) info.CutMa5++;
                    }
                    res.Add(all[i]);
                }
            }
            if (info != null) info.Shown = res;
            return res;
        }

        // 按指定日期重算尾盘列表里每只票的收盘是否站上 5 日线,写进 TailHour 列
        void RecomputeTailMa5ForDate(string date) {
            DateTime d0;
            if (_lvTail == null || _lvTail.Items.Count == 0) return;
            if (!DateTime.TryParse(date, out d0)) return;
            var codes = new List<string>();
            var items = new List<ListViewItem>();
            // The codes and items lists are filled in step, so index i of one matches index i of
            // the other when results are written back.
            foreach (ListViewItem it in _lvTail.Items) { string cd = it.Tag as string; if (!string.IsNullOrEmpty(cd)) { codes.Add(cd); items.Add(it); } }
            if (codes.Count == 0) return;
            // Kline fetching runs on a background thread. Only the finished dictionary is applied
            // on the UI thread.
            var th = new Thread(() => {
                var res = new Dictionary<string, string>();          // 票码 -> "✔站上 12.34↑"/"✘跌破 12.34→"
                for (int i = 0; i < codes.Count; i++) {
                    try {
                        var kl = MarketData.GetKline(codes[i], Period.Day, 280);
                        if (kl == null) continue;
                        int jm = -1;
                        // Searches the up to 280 daily bars for the one whose date equals the
                        // chosen date. If there is none, jm stays -1 and the code is skipped.
                        for (int k = 0; k < kl.Count; k++) if (kl[k].Time.Date == d0.Date) { jm = k; break; }
                        // Two 5-bar averages need the bars from jm-5 to jm, so at least five bars
                        // must come before the target bar.
                        if (jm < 5) continue;
                        double now = 0, prev = 0;
                        // "now" is the average close of bars jm-4 to jm, and "prev" is the one
                        // ending a bar earlier. For closes 10, 11, 12, 13, 14, 15, now = 13 and
                        // prev = 12, so the arrow is ↑. The close of 15 is at or above 13, so the
                        // stock counts as standing above.
                        for (int k = jm - 4; k <= jm; k++) now += kl[k].Close;
                        now /= 5;
                        for (int k = jm - 5; k <= jm - 1; k++) prev += kl[k].Close;
                        prev /= 5;
                        // Averages of 100 or more are shown with no decimals, and smaller ones
                        // with two.
                        double cls = kl[jm].Close; string arrow = now > prev ? "↑" : "→"; string v = now >= 100 ? now.ToString("F0") : now.ToString("F2");
                        res[codes[i]] = cls >= now ? "✔站上 " + v + arrow : "✘跌破 " + v + arrow;
                    } catch { }
                }
                try { Action u = () => { try { if (_lvTail == null) return; _lvTail.BeginUpdate();
                    for (int i = 0; i < items.Count; i++) { string v;
                        // A cell is only written when the TailHour column exists and its text
                        // would change. The colour follows the leading tick or cross.
                        if (res.TryGetValue(codes[i], out v)) { var it = items[i]; if (it.SubItems.Count > TailHour && it.SubItems[TailHour].Text != v) { Ui.SetText(it.SubItems[TailHour], v); Ui.SetFore(it.SubItems[TailHour], v.StartsWith("✔") ? BuyColor : SellColor); } } }
                    _lvTail.EndUpdate(); ListSort.Reapply(_lvTail); } catch { } };
                    this.BeginInvoke((Delegate)u); } catch { }
            });
            th.IsBackground = true; th.Start();
        }
        void OnHistFilterChanged() {
            try { RebuildHistList(); }
            catch (Exception ex) { ErrLog.Note("ScanPanel.OnHistFilterChanged", ex); }
        }

        // 从内存里的历史记录重建列表(列表 + 计数摘要一起刷新)
        void RebuildHistList() {
            try {
                if (_lvTailHist == null) return;
                // With no records, the label says loading until _histLoaded is set. After that, an
                // empty summary is shown.
                if (_histRecs == null || _histRecs.Count == 0) {
                    // 还没读完历史时先提示,读过但没记录就显示空摘要
                    if (_lblHistSum != null && !_histLoaded)
                        _lblHistSum.Text = "正在读历史记录 ...";
                    else ShowHistSummary(new HistFilterInfo());
                    return;
                }
                var info = new HistFilterInfo();
                var rows = ApplyHistFilter(_histRecs, info);   // 当前显示的记录
                FillTailHist(rows);                          // 先刷列表
                ShowHistSummary(info);                 // 再刷摘要
            } catch (Exception ex) { ErrLog.Note("ScanPanel.RebuildHistList", ex); }
        }

        // 只写摘要文字,不动列表
        void ShowHistSummary(HistFilterInfo info) {
            if (_lblHistSum == null || info == null) return;
            try {
                string t = info.Summary();
                // The label is only assigned when its text differs, so an unchanged summary is not
                // set again.
                if (_lblHistSum.Text != t) _lblHistSum.Text = t;
            } catch { }
        }

        /// <summary>
        /// Skips characters until it reaches a digit, '-' or '.', then reads digits and dots. For
        /// example, "目标 12.5元" gives 12.5. If no run can be read, or the run won't parse, the
        /// result is 0.
        /// </summary>
        static double FirstNum(string s) {
            if (string.IsNullOrEmpty(s)) return 0;
            int i = 0;
            for (; i < s.Length && !char.IsDigit(s[i]) && s[i] != '-' && s[i] != '.'; i++) { }
            var sb = new System.Text.StringBuilder();
            for (; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++) sb.Append(s[i]);
            double v = 0; double.TryParse(sb.ToString(), out v); return v;
        }

        // key=日期|票码
        static string HistKey(string date, string code) { return date + "|" + code; }
        // 老 reason 里"第一波+NNN%"多乘了 100:≥100 的改成 /100
        static string FixOldWaveText(string s) {
            if (string.IsNullOrEmpty(s) || s.IndexOf("第一波+") < 0) return s;
            // guard caps the loop at 20 passes. This stops the scan even if the search never moves
            // past a match.
            int i = s.IndexOf("第一波+"); int guard = 0;
            while (i >= 0 && guard++ < 20) {
                // "第一波+" is four characters long, so the digits start at i + 4. Only whole digits
                // count: in "+35.5%" the scan stops at the dot, and the text is left alone.
                int a = i + 4, b = a; while (b < s.Length && Char.IsDigit(s[b])) b++;   // 从"+"后的数字起读
                if (b > a && b < s.Length && s[b] == '%') {
                    double v = 0; double.TryParse(s.Substring(a, b - a), out v);
                    // For example, "第一波+3500%" becomes "第一波+35%". Values below 100 are kept as
                    // they are. The search then goes on after the text that was put in.
                    if (v >= 100) { string rep = "第一波+" + (v / 100.0).ToString("F0") + "%";
                        s = s.Substring(0, i) + rep + s.Substring(b + 1); i = s.IndexOf("第一波+", i + rep.Length); continue; } }
                // When there is no match, the search moves past the digits just read, or one
                // character past i. This way the same spot is never found twice.
                i = s.IndexOf("第一波+", (b > i ? b : i + 1));
            }
            return s;
        }
        // 历史「连 N 天」：同一只票作为买点在历史里连续出现的次数(相邻两次 ≤4 自然日算连续)
        void BuildHistRun(List<HistRec> recs) {
            _histRun.Clear();
            try {
                var byCode = new Dictionary<string, List<DateTime>>();
                for (int i = 0; i < recs.Count; i++)
                    if (IsBuyVerdict(recs[i].Verdict)) {   // 只有"买点"才算一天
                        DateTime d; if (!DateTime.TryParse(recs[i].Date, out d)) continue;
                        List<DateTime> lst; if (!byCode.TryGetValue(recs[i].Code, out lst)) { lst = new List<DateTime>(); byCode[recs[i].Code] = lst; }
                        // A date that appears more than once for a code is stored once, so a
                        // repeated record doesn't make a run longer.
                        if (!lst.Contains(d)) lst.Add(d); }
                foreach (var kv in byCode) { kv.Value.Sort(); int run = 0; DateTime prev = DateTime.MinValue;
                    for (int k = 0; k < kv.Value.Count; k++) { DateTime d = kv.Value[k];
                        // For example, Friday and then Monday (3 days apart) gives a run of 2. A
                        // Thursday 3 days later makes it 3, and a 5-day gap resets it to 1.
                        if (run > 0 && (d - prev).TotalDays <= 4) run++; else run = 1;   // 相隔 ≤4 个自然日(跨周末/短假)仍算连续
                        _histRun[HistKey(d.ToString("yyyy-MM-dd"), kv.Key)] = run; prev = d; } }
            } catch (Exception ex) { ErrLog.Note("ScanPanel.BuildHistRun", ex); }
        }
        // 历史「连 N 天」徽章；仅 ≥2 才加,单日不加
        string RunTag(string date, string code)
        { int r; if (!_histRun.TryGetValue(HistKey(date, code), out r) || r < 2) return ""; return "  连" + r + "天"; }

        /// <summary>
        /// Turns raw table rows into HistRec objects for one date. Rows with fewer than five
        /// fields, or an empty code, are dropped.
        /// </summary>
        static List<HistRec> ParseTailRows(string date, List<string[]> rows)
        {
            var list = new List<HistRec>();
            if (rows == null) return list;
            for (int r = 0; r < rows.Count; r++)
            {
                var f = rows[r];
                if (f == null || f.Length < 5) continue;
                var hr = new HistRec();
                hr.Date = date;
                if (f.Length > 0) hr.Verdict = f[0];
                if (f.Length > 1) hr.Score = f[1];
                hr.Code = f[2]; hr.Name = f[3]; hr.BaseText = f[4];
                // 倒数 4 列：止损 / 目标 / 状态 / 判定理由
                int fc = f.Length;
                // The status column (fc - 2) is not read. The reason text passes through
                // FixOldWaveText, so old values that were scaled up too much are shown correctly.
                if (fc >= 4) { hr.StopText = f[fc - 4]; hr.TargetText = f[fc - 3]; hr.Reason = FixOldWaveText(f[fc - 1]); }
                if (string.IsNullOrEmpty(hr.Code)) continue;
                // Pull-back percent, pull-back days and board count are only read when the row has
                // more than nine fields. Otherwise they keep their default values.
                if (f.Length > 9) {
                    hr.PullPct = FirstNum(f[7]) / 100.0;
                    double pd = FirstNum(f[8]);
                    hr.PullDays = (int)pd; hr.Boards = (int)FirstNum(f[9]);
                }
                // reason 里的"第一波+xx%"
                if (!string.IsNullOrEmpty(hr.Reason)) {
                    int wi = hr.Reason.IndexOf("第一波+");
                    // FirstNum reads the number after "第一波+". For example, 35 becomes 0.35. An old
                    // value of 3500 first gives 35, which is 1 or more, so it is divided again to
                    // 0.35.
                    if (wi >= 0) { double v = FirstNum(hr.Reason.Substring(wi)) / 100.0;
                        if (v >= 1.0) v /= 100.0; hr.Wave1 = v; } }
                double bv = 0; Double.TryParse(hr.BaseText, out bv); hr.Base = bv;
                hr.Stop = FirstNum(hr.StopText); hr.Target1 = FirstNum(hr.TargetText);
                // A missing stop or target is worked out from the base price using the Selector
                // percentages, rounded to three decimals. For example, if StopLossPct were 5, a
                // base of 10 would give a stop of 9.5.
                if (bv > 0) { if (hr.Stop <= 0) hr.Stop = Math.Round(bv * (1 - Selector.StopLossPct / 100.0), 3);
                    if (hr.Target1 <= 0) hr.Target1 = Math.Round(bv * (1 + Selector.Target1Pct / 100.0), 3); }
                list.Add(hr);
            }
            return list;
        }

        /// <summary>
        /// The history tab counts as active when the selected tab page holds the history list. Any
        /// exception counts as not active.
        /// </summary>
        bool IsTailHistTabActive() {
            try { if (_tabs == null || _lvTailHist == null) return false;
                TabPage tp = _tabs.SelectedTab; if (tp == null) return false;
                return tp.Controls.Contains(_lvTailHist); } catch { return false; }
        }

        // 切到历史标签才读本机历史记录
        void EnsureTailHist() {
            if (_lvTailHist == null) return;
            if (!IsTailHistTabActive()) return;
            if (_histBusy) return;
            // 当天读过就不再读,跨天重读
            if (_histLoaded && _histLoadDay == DateTime.Now.Date) return;
            ReloadTailHist();
        }

        /// <summary>
        /// Nothing is done before the cloud list has a window handle. Calls from other threads go
        /// through BeginInvoke, and exceptions are swallowed.
        /// </summary>
        void SafeUI(Action a) { try { if (_lvCloud == null || !_lvCloud.IsHandleCreated) return;
                                      if (_lvCloud.InvokeRequired) _lvCloud.BeginInvoke((Delegate)a); else a(); } catch { } }
        bool IsCloudTabActive() { if (_tabs == null || _lvCloud == null) return false;
            TabPage tp = _tabs.SelectedTab; return tp != null && tp.Controls.Contains(_lvCloud); }
        /// <summary>
        /// Fills the cloud date box once, the first time its tab is shown. Server dates and locally
        /// cached dates are combined on a thread-pool thread.
        /// </summary>
        void EnsureCloudTab() {
            if (_lvCloud == null || _cmbCloudDate == null) return;
            if (!IsCloudTabActive()) return;    // 没切到就什么都不做(别每秒打服务器)
            if (_cloudDatesLoaded) return;      // 日期列表只拉一次
            // The flag is set before the worker is queued. Calls that come in while the fetch is
            // still running therefore return early and don't start a second fetch.
            _cloudDatesLoaded = true;
            _lblCloudSt.Text = "正在从服务器拉日期列表 ...";
            ThreadPool.QueueUserWorkItem(delegate(object o) {
                var dates = HistClient.FetchDates();                          // null=连不上
                var cached = HistClient.CacheDates();                         // 本地存过的天
                // 合并服务器 + 本地并去重 + 倒序(新的在上)
                var seen = new Dictionary<string, bool>();
                var all = new List<string>();
                // Server dates are only taken when they are exactly 10 characters long. Cached
                // dates are added without that length check, and any already seen are skipped.
                if (dates != null) foreach (string s in dates) { if (s.Length == 10 && !seen.ContainsKey(s)) { seen[s] = true; all.Add(s); } }
                foreach (string s in cached) if (!seen.ContainsKey(s)) { seen[s] = true; all.Add(s); }
                all.Sort(); all.Reverse();   // 字符串倒序 = 日期新→旧(格式 yyyy-MM-dd,字典序=日期序)
                SafeUI(delegate {
                    if (_cmbCloudDate == null) return;
                    _cmbCloudDate.Items.Clear();
                    for (int i = 0; i < all.Count; i++) _cmbCloudDate.Items.Add(all[i]);
                    if (all.Count > 0) { _cmbCloudDate.SelectedIndex = 0;   // 默认选最新一天
                        // The status says whether the server answered and how many days can be
                        // viewed in total.
                        _lblCloudSt.Text = (dates != null ? "云端 " + dates.Count + " 天" : "服务器连不上（显示本地缓存）") + " · 共 " + all.Count + " 天可看";
                    } else _lblCloudSt.Text = "暂无云端记录（服务器和本地缓存都没有。机器人每个交易日 9:25 出结果）";
                });
            });
        }
        void OnCloudDateChanged() {
            if (_cmbCloudDate == null) return;
            // An empty or null selection is ignored. Otherwise the chosen date string is passed
            // straight to FillCloud.
            string d = _cmbCloudDate.SelectedItem as string;
            if (string.IsNullOrEmpty(d)) return;
            FillCloud(d);
        }

    }
}
