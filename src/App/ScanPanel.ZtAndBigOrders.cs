/*
 * Builds the limit-up monitor list from a quote snapshot and keeps a running daily tally of
 * large-trade buy and sell money for a set of watched codes. FillZt filters and sorts quotes,
 * works out each row's seal status, seal money, big-order net and quality grade, then puts the
 * sealed and broken counts into the tab title. SetBigWatch merges the pick lists into _pickPool
 * and the supported codes into _bigCodes, then starts a 20-second UI timer. On each tick, while
 * the panel is visible and the limit-up or pick tab is active, a background thread polls up to 12
 * codes round-robin. It adds new amounts into _bigBuy and _bigSell under a lock on _bigLastAmt,
 * then posts FillBig back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        /// <summary>
        /// Quotes that are null, not Valid, or have a PreClose of zero or less are dropped, because
        /// the limit price is derived from PreClose.
        /// </summary>
        private void FillZt(Dictionary<string, Quote> qs)
        {
            if (_lvZt == null || qs == null) return;
            List<Quote> up = new List<Quote>();
            foreach (KeyValuePair<string, Quote> kv in qs)
            {
                Quote q = kv.Value;
                if (q == null || !q.Valid || q.PreClose <= 0) continue;
                up.Add(q);
            }
            // Rows are ordered by ZtRank ascending (0 sealed, 1 touched, 2 other, 3 no limit
            // price), then by ChangePct descending. For example, a sealed stock at +10% lists
            // ahead of a broken one at +9.9%.
            up.Sort(delegate (Quote a, Quote b)
            {
                int ra = ZtRank(a), rb = ZtRank(b);
                if (ra != rb) return ra.CompareTo(rb);
                return b.ChangePct.CompareTo(a.ChangePct);
            });
            // EndUpdate sits in finally so drawing resumes even if a row throws. ListSort.Reapply
            // then re-sorts the rebuilt rows by the list's current sort.
            _lvZt.BeginUpdate();
            try
            {
                _lvZt.Items.Clear();
                for (int i = 0; i < up.Count; i++)
                {
                    Quote q = up[i];
                    string code = q.MarketCode;
                    double limitUp = LimitPriceUp(code, q.Name, q.PreClose);
                    // The 0.001 tolerance absorbs floating-point error, so a price of 11.00
                    // against a computed limit of 10.9999 still counts. Sealed compares the
                    // current price with the limit; touched compares the day's high with it.
                    bool sealed_ = q.Price >= limitUp - 0.001;
                    bool touched = q.High >= limitUp - 0.001;

                    string status;
                    Color stCol;
                    // Sealed takes precedence over touched, so the broken status means the high
                    // reached the limit but the price is below it now. Otherwise a gain above 7%
                    // is shown as approaching the limit.
                    if (sealed_) { status = "🔴 封板中"; stCol = BuyColor; }
                    else if (touched) { status = "💥 炸板"; stCol = SellColor; }
                    else if (q.ChangePct > 7.0) { status = "○ 冲板中"; stCol = Color.FromArgb(210, 120, 0); }
                    else { status = "○ 未封板"; stCol = Color.Gray; }

                    // Bid1Vol is multiplied by 100 and then by the bid-1 price, and only while
                    // sealed. For example, 50,000 × 100 × 10.00 = 50,000,000.
                    double sealMoney = sealed_ ? q.Bid1Vol * 100 * q.Bid1Price : 0;
                    string sealText = sealMoney > 0 ? FundFlow.Money((long)sealMoney) : "-";
                    string sealPct = "-";
                    double sealRatio = 0;
                    if (sealMoney > 0 && q.Amount > 0)
                    {
                        // The ratio compares seal money with the day's traded Amount. For example,
                        // 50,000,000 / 400,000,000 = 0.125, shown as "12.5%"; ratios above 0.10
                        // are coloured BuyColor further down.
                        sealRatio = sealMoney / q.Amount;
                        sealPct = (sealRatio * 100).ToString("F1") + "%";
                    }

                    string vol5 = "-";
                    // Shows OutVol and InVol in hand units. The cell stays "-" only when both are
                    // zero or negative.
                    if (q.OutVol > 0 || q.InVol > 0)
                    {
                        double th = q.OutVol, ph = q.InVol;
                        vol5 = FmtHand(th) + " / " + FmtHand(ph);
                    }

                    long bb, bs;
                    // The poll thread writes _bigBuy and _bigSell while holding the _bigLastAmt
                    // lock, so both values are read under that same lock to get a consistent pair.
                    lock (_bigLastAmt)
                    {
                        bb = _bigBuy.ContainsKey(code) ? _bigBuy[code] : 0;
                        bs = _bigSell.ContainsKey(code) ? _bigSell[code] : 0;
                    }
                    long bigNet = bb - bs;
                    // With no watched codes at all, the cell shows a dash instead of a net of zero
                    // that would suggest real data.
                    bool hasBig = _bigCodes != null && _bigCodes.Count > 0;
                    string bigText = hasBig ? BigOrderFeed.Money(bigNet) : "—";

                    int breaks;
                    if (!_ztBreaks.TryGetValue(code, out breaks)) breaks = 0;

                    // 封板质量
                    int qBase = ZtQualityBase(q, sealRatio, bigNet);
                    // The quality text takes the break count into account. The colour below uses
                    // qBase reduced by one when the stock has broken at least once.
                    string qText = ZtQualityText(qBase, breaks);

                    string sealAt;
                    if (!_ztSealAt.TryGetValue(code, out sealAt)) sealAt = "-";
                    if (!_ztBreaks.TryGetValue(code, out breaks)) breaks = 0;
                    string breakText = breaks > 0 ? breaks.ToString() : "-";

                    ListViewItem li = new ListViewItem(code);
                    li.SubItems.Add(q.Name);
                    li.SubItems.Add(q.Price.ToString("F2"));
                    li.SubItems.Add(((q.ChangePct >= 0 ? "+" : "") + q.ChangePct.ToString("F2")));
                    li.SubItems.Add(limitUp.ToString("F2"));
                    li.SubItems.Add(status);
                    li.SubItems.Add(sealText);
                    li.SubItems.Add(sealPct);
                    li.SubItems.Add(bigText);
                    li.SubItems.Add(qText);
                    li.SubItems.Add(q.TurnoverRate.ToString("F2"));
                    li.SubItems.Add(vol5);
                    li.SubItems.Add(sealAt);
                    li.SubItems.Add(breakText);
                    // The code is kept in Tag so it can be read back from rows later, as
                    // AddCodesFromList does.
                    li.Tag = code;
                    // Without this, the per-cell colours and fonts set below would be ignored in
                    // favour of the item's style.
                    li.UseItemStyleForSubItems = false;

                    // Cell indexes follow the add order above: 2 price, 3 change, 5 status, 6 seal
                    // money, 7 seal ratio, 8 big net, 9 quality, 13 breaks.
                    li.SubItems[2].ForeColor = q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray);
                    li.SubItems[3].ForeColor = li.SubItems[2].ForeColor;
                    li.SubItems[5].ForeColor = stCol;
                    li.SubItems[5].Font = _fBoldHist;
                    if (sealed_)
                    {
                        li.SubItems[6].ForeColor = BuyColor;
                        li.SubItems[6].Font = _fBoldHist;
                        li.SubItems[7].ForeColor = sealRatio > 0.10 ? BuyColor : Color.FromArgb(90, 90, 95);
                    }
                    if (hasBig && bigNet != 0)
                    {
                        li.SubItems[8].ForeColor = bigNet > 0 ? BuyColor : SellColor;
                        // A big-order net of 50,000,000 or more in either direction is shown in
                        // bold.
                        if (Math.Abs(bigNet) >= 50000000) li.SubItems[8].Font = _fBoldHist;
                    }
                    // For example, qBase 4 with one break gives 3, which is drawn orange and not
                    // bold.
                    int qShow = qBase - (breaks > 0 ? 1 : 0);
                    if (qShow >= 4) li.SubItems[9].ForeColor = BuyColor;
                    else if (qShow >= 2) li.SubItems[9].ForeColor = Color.FromArgb(210, 120, 0);
                    else li.SubItems[9].ForeColor = Color.DimGray;
                    if (qShow >= 4) li.SubItems[9].Font = _fBoldHist;
                    if (breaks > 0) li.SubItems[13].ForeColor = SellColor;

                    _lvZt.Items.Add(li);
                }
            }
            finally
            {
                _lvZt.EndUpdate();
                ListSort.Reapply(_lvZt);
            }

            // The counts reuse the row rules: sealed rows count toward the first figure, and rows
            // touched but not sealed count toward the second.
            int sc = 0, brc = 0;
            for (int i = 0; i < up.Count; i++)
            {
                double lu = LimitPriceUp(up[i].MarketCode, up[i].Name, up[i].PreClose);
                if (up[i].Price >= lu - 0.001) sc++;
                else if (up[i].High >= lu - 0.001) brc++;
            }
            SetZtTabTitle("涨停监控 封" + sc + " 炸" + brc + " · " + DateTime.Now.ToString("HH:mm:ss"));
        }

        /// <summary>
        /// Only the inner tabs are searched, and the first page that contains marker decides the
        /// result. Any exception returns false.
        /// </summary>
        private bool TabTitleIs(Control marker, string title)
        {
            try
            {
                if (_tabs == null || marker == null) return false;
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                    if (_tabs.TabPages[i].Controls.Contains(marker))
                        return _tabs.TabPages[i].Text == title;
            }
            catch { }
            return false;
        }

        // 任意标签在异动/涨停/精选 tab 里都能刷标题；覆盖里层+外层
        private void SetTabTitle(Control marker, string title)
        {
            try
            {
                // Inner tabs are checked before outer ones, and the first page that contains
                // marker wins. Text is assigned only when it differs, so an unchanged title is not
                // re-set.
                if (marker == null || title == null) return;
                if (_tabs != null)
                {
                    for (int i = 0; i < _tabs.TabPages.Count; i++)
                        if (_tabs.TabPages[i].Controls.Contains(marker))
                        {
                            if (_tabs.TabPages[i].Text != title) _tabs.TabPages[i].Text = title;
                            return;
                        }
                }
                if (OuterTabs != null)
                    for (int i = 0; i < OuterTabs.TabPages.Count; i++)
                        if (OuterTabs.TabPages[i].Controls.Contains(marker))
                        {
                            if (OuterTabs.TabPages[i].Text != title) OuterTabs.TabPages[i].Text = title;
                            return;
                        }
            }
            catch { }
        }

        // 动态更新涨停tab标注（封板/炸板计数）
        private void SetZtTabTitle(string title)
        {
            try
            {
                // Only the inner tabs are searched for the page that holds _lvZt; the outer tabs
                // are not.
                if (_tabs == null || _lvZt == null) return;
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                    if (_tabs.TabPages[i].Controls.Contains(_lvZt))
                    {
                        if (_tabs.TabPages[i].Text != title) _tabs.TabPages[i].Text = title;
                        break;
                    }
            }
            catch { }
        }

        private static int ZtRank(Quote q)
        {
            double u = LimitPriceUp(q.MarketCode, q.Name, q.PreClose);
            // A limit price of zero or less ranks 3, which sorts the stock after every comparable
            // row.
            if (u <= 0) return 3;
            if (q.Price >= u - 0.001) return 0;
            if (q.High >= u - 0.001) return 1;
            return 2;
        }

        private static string FmtHand(double hands)
        {
            // Examples: 250,000,000 becomes "2.50亿手", 123,456 becomes "12.3万手", and 800 becomes
            // "800手".
            if (hands >= 1e8) return (hands / 1e8).ToString("F2") + "亿手";
            if (hands >= 1e4) return (hands / 1e4).ToString("F1") + "万手";
            return hands.ToString("F0") + "手";
        }

        /// <summary>
        /// Returns at most n picks, with one pick per code. A null source gives an empty list, and
        /// null picks or picks with empty codes are skipped.
        /// </summary>
        private static List<Pick> RankTop(List<Pick> src, int n)
        {
            List<Pick> outList = new List<Pick>();
            if (src == null) return outList;
            // 合并重复：同code保留最高分
            Dictionary<string, Pick> best = new Dictionary<string, Pick>();
            for (int i = 0; i < src.Count; i++)
            {
                Pick p = src[i];
                if (p == null || string.IsNullOrEmpty(p.Code)) continue;
                // ScoreRaw is used when it is positive; otherwise Score is used. A later duplicate
                // replaces the kept pick only when its score is strictly higher, so ties keep the
                // first pick seen.
                double sc = p.ScoreRaw > 0 ? p.ScoreRaw : p.Score;
                Pick ex;
                if (best.TryGetValue(p.Code, out ex))
                {
                    double es = ex.ScoreRaw > 0 ? ex.ScoreRaw : ex.Score;
                    if (sc <= es) continue;
                }
                best[p.Code] = p;
            }
            foreach (KeyValuePair<string, Pick> kv in best) outList.Add(kv.Value);
            // Picks that pass IsBestAuction always sort ahead of the rest; the remaining order
            // comes from Pick.ByRank. The dictionary's enumeration order therefore has no effect
            // on the final ranking.
            outList.Sort(delegate (Pick a, Pick b)
            {
                bool oa = IsBestAuction(a), ob = IsBestAuction(b);
                if (oa != ob) return oa ? -1 : 1;
                return Pick.ByRank(a, b);
            });
            if (outList.Count > n) outList = outList.GetRange(0, n);
            return outList;
        }

        private void SetPickTabTitle(int n1, int n2)
        {
            try
            {
                if (_tabs == null || _lvPick == null) return;
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                    if (_tabs.TabPages[i].Controls.Contains(_lvPick))
                    {
                        // The title is rewritten on every call, even when it is unchanged.
                        _tabs.TabPages[i].Text = "今日精选 (1进2 " + n1 + " + 2进3 " + n2 + ")";
                        break;
                    }
            }
            catch { }
        }

        private void AddPickRow(ListView lv, Pick p, string rank)
        {
            ListViewItem li = new ListViewItem(rank);
            li.SubItems.Add(p.Score.ToString("F0"));
            li.SubItems.Add(p.Code);
            li.SubItems.Add(p.Name);
            li.SubItems.Add(IndustryMap.Text(p.Code));
            li.SubItems.Add(p.AuctionText);
            li.SubItems.Add(p.Price.ToString("F2"));
            li.SubItems.Add(p.ChangePct.ToString("F2"));
            li.SubItems.Add(FundCell(p));
            li.SubItems.Add(BigNetText(p.Code));
            // Big-order amounts are passed as zero with hasBig false, so the mismatch marker from
            // FundNature never appears in this column.
            li.SubItems.Add(FundNature(p, 0, 0, false));
            li.SubItems.Add(p.CapText);
            li.SubItems.Add(string.IsNullOrEmpty(p.SealText) ? "-" : p.SealText);
            li.SubItems.Add(string.IsNullOrEmpty(p.SealTimeText) ? "-" : p.SealTimeText);
            li.SubItems.Add(ZtGeneCell(p));
            li.SubItems.Add("-");
            li.SubItems.Add(Selector.RiskTag(p) + p.ReasonText);
            li.Tag = p.Code;
            li.UseItemStyleForSubItems = false;
            li.SubItems[0].Font = _fBoldHist;
            li.SubItems[0].ForeColor = Color.FromArgb(40, 60, 110);
            // Scores of 85 or more are bold and BuyColor, scores from 70 up are orange, and lower
            // scores are dim gray.
            li.SubItems[1].Font = p.Score >= 85 ? _fBoldHist : _fNormHist;
            li.SubItems[1].ForeColor = p.Score >= 85 ? BuyColor : (p.Score >= 70 ? Color.FromArgb(200, 120, 0) : Color.DimGray);
            if (IsBestAuction(p))
            {
                li.SubItems[5].BackColor = AuctionBack;
                li.SubItems[5].ForeColor = BuyColor;
                li.SubItems[5].Font = _fBoldHist;
            }
            List<string> risks = Selector.RiskFlags(p);
            // A pick with any risk flag gets the risk background on every cell, and cells from
            // index 4 onward also get the risk text colour.
            if (risks.Count > 0)
            {
                for (int k = 0; k < li.SubItems.Count; k++)
                {
                    li.SubItems[k].BackColor = RiskBack;
                    if (k >= 4) li.SubItems[k].ForeColor = RiskFore;
                }
            }
            // This is set after the risk loop, so the fund cell's own colour overrides RiskFore.
            // PaintBigCells runs last, so it can override both.
            li.SubItems[7].ForeColor = FundCellColor(p);
            li.SubItems[7].Font = _fBoldHist;
            PaintBigCells(li, p);
            lv.Items.Add(li);
        }

        /// <summary>
        /// A null pick returns "-" and a pick without fund data returns "—". A move within ±0.3%
        /// counts as flat.
        /// </summary>
        private string FundNature(Pick p, long bigBuy, long bigSell, bool hasBig)
        {
            if (p == null) return "-";
            double pct = p.ChangePct;
            bool up = pct > 0.3;
            bool down = pct < -0.3;
            if (!p.HasFund) return "—";
            long main = (long)p.MainNetIn;
            // A MainNetIn of exactly zero counts as outflow. For example, zero main net with a +2%
            // change gives "虚涨".
            bool flowIn = main > 0;
            string nature;
            if (flowIn && up) nature = "真拉升";
            else if (flowIn && down) nature = "压着买";
            else if (!flowIn && up) nature = "虚涨";
            else if (!flowIn && down) nature = "资金退";
            else nature = flowIn ? "资金进·价平" : "资金出·价平";
            if (hasBig)
            {
                long big = bigBuy - bigSell;
                // The marker is appended when the big-order net's sign disagrees with the main
                // flow. A big net of zero counts as not positive.
                if ((big > 0) != flowIn) nature += " ⚠";
            }
            return nature;
        }

        private static long BigThreshold(Pick p)
        {
            // FloatCap is converted to units of 1e8. For example, FloatCap 8e9 gives 80, which
            // falls in the band below 100, so the threshold is 1,000,000. An unknown or zero cap
            // also gives 1,000,000.
            double cap = (p == null ? 0 : p.FloatCap) / 1e8;
            if (cap <= 0) return 100 * 10000;
            if (cap < 50) return 50 * 10000;
            if (cap < 100) return 100 * 10000;
            if (cap < 300) return 200 * 10000;
            if (cap < 1000) return 500 * 10000;
            return 1000 * 10000;
        }

        private void SetBigWatch(List<Pick> p12, List<Pick> p23, List<Pick> tail)
        {
            List<Pick> pool = new List<Pick>();
            // The lists are merged in the order p12, p23, tail, so when a code repeats, the pick
            // from the earlier list stays in the pool.
            MergePool(pool, p12);
            MergePool(pool, p23);
            MergePool(pool, tail);
            _pickPool = pool;

            List<string> codes = new List<string>();
            AddWatchCodes(codes, p12);
            AddWatchCodes(codes, p23);
            AddWatchCodes(codes, tail);
            _bigCodes = codes;

            // The lock is shared with the poll thread, which writes _bigLastAmt while holding it.
            lock (_bigLastAmt) _bigLastAmt.Clear();

            StartBigTimer();

            // An immediate refresh gives data at once instead of waiting for the first 20-second
            // tick.
            if (codes.Count > 0) RefreshBigQuotes();
        }

        private static void MergePool(List<Pick> into, List<Pick> from)
        {
            // Duplicates are found by a linear scan of the target list, and the first pick seen
            // for a code is kept.
            if (from == null) return;
            for (int i = 0; i < from.Count; i++)
            {
                Pick p = from[i];
                if (p == null || string.IsNullOrEmpty(p.Code)) continue;
                bool dup = false;
                for (int k = 0; k < into.Count; k++)
                    if (into[k].Code == p.Code) { dup = true; break; }
                if (!dup) into.Add(p);
            }
        }

        private void StartBigTimer()
        {
            // The timer and its Tick handler are created only once, so repeated calls never attach
            // a second handler. A Windows Forms timer raises Tick on the UI thread.
            if (_bigTimer == null)
            {
                _bigTimer = new System.Windows.Forms.Timer();
                _bigTimer.Interval = 20000;
                _bigTimer.Tick += delegate { BigTimerTick(); };
            }
            if (!_bigTimer.Enabled) _bigTimer.Start();
        }

        private static void AddCodesFromList(List<string> into, ListView lv)
        {
            if (lv == null) return;
            try
            {
                foreach (ListViewItem li in lv.Items)
                {
                    // Row Tags that are not non-empty strings are skipped, and codes already in
                    // the list are not added again.
                    string c = li.Tag as string;
                    if (!string.IsNullOrEmpty(c) && !into.Contains(c)) into.Add(c);
                }
            }
            catch { }
        }

        private void AddWatchCodes(List<string> into, List<Pick> from)
        {
            if (from == null) return;
            for (int i = 0; i < from.Count; i++)
            {
                Pick p = from[i];
                if (p == null || string.IsNullOrEmpty(p.Code)) continue;
                // Only codes that BigOrderFeed reports as supported are watched, each code at most
                // once.
                if (!BigOrderFeed.Supports(p.Code)) continue;
                if (!into.Contains(p.Code)) into.Add(p.Code);
            }
        }

        private bool IsBigTabActive()
        {
            return IsTabActive(_lvBig);
        }

        private bool IsPickTabActive()
        {
            return IsTabActive(_lvPick);
        }

        // 里层或外层标签任一选中目标所在页即视为活跃
        private bool IsTabActive(Control target)
        {
            try
            {
                if (target == null) return false;
                // The target counts as active when the selected page of either the inner or the
                // outer tab control contains it.
                if (_tabs != null) { TabPage sel = _tabs.SelectedTab; if (sel != null && sel.Controls.Contains(target)) return true; }
                if (OuterTabs != null) { TabPage outSel = OuterTabs.SelectedTab; if (outSel != null && outSel.Controls.Contains(target)) return true; }
                return false;
            }
            catch { return false; }
        }

        private void BigTimerTick()
        {
            // 涨停 tab 或 精选 tab 活跃时才拉大单
            if (!Visible || (!IsZtTabActive() && !IsPickTabActive())) return;
            // _bigBusy stops a tick from starting a second poll while one is running. It is
            // cleared in the worker's finally block, so an exception does not halt later polling.
            if (_bigBusy) return;
            // With no codes to watch, this tick only fills _bigCodes from the config, and polling
            // starts on the next tick.
            if (_bigCodes.Count == 0) { TrackBigPool(); return; }
            _bigBusy = true;
            Thread th = new Thread(delegate ()
                {
                    try { PollBigOnce(); }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.PollBigOnce", ex); }
                    finally { _bigBusy = false; }
                });
            // A background thread does not keep the process alive after the main window closes.
            th.IsBackground = true;
            th.Start();
        }

        private void TrackBigPool()
        {
            try
            {
                List<string> codes = new List<string>();
                // 锁 _cfg：防止与其他线程增删 Items 并发
                lock (_cfg)
                {
                    // At most 40 supported codes are taken, in config order. _bigCodes is left
                    // unchanged when none are supported.
                    for (int i = 0; i < _cfg.Items.Count && codes.Count < 40; i++)
                    {
                        string c = _cfg.Items[i].Code;
                        if (BigOrderFeed.Supports(c)) codes.Add(c);
                    }
                }
                if (codes.Count > 0) _bigCodes = codes;
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.TrackBigPool", ex); }
        }

        /// <summary>
        /// Runs on the worker thread. All dictionary writes happen under the _bigLastAmt lock, and
        /// the UI refresh is posted back to the UI thread at the end.
        /// </summary>
        private void PollBigOnce()
        {
            DateTime day = DateTime.Now.Date;
            // On the first poll of a new calendar day, all tallies and per-code feed state are
            // cleared and the round starts again from index 0.
            if (_bigDay != day)
            {
                _bigDay = day;
                lock (_bigLastAmt)
                {
                    _bigBuy.Clear();
                    _bigSell.Clear();
                    _bigLast.Clear();
                    _bigLastAmt.Clear();
                }
                for (int z = 0; z < _bigCodes.Count; z++) BigOrderFeed.ResetDay(_bigCodes[z]);
                _bigRound = 0;
            }
            int total = _bigCodes.Count;
            if (total <= 0) return;
            const int CHUNK = 12;
            int n = CHUNK;
            if (n > total) n = total;
            for (int i = 0; i < n; i++)
            {
                // Polling is round-robin. For example, with 30 codes and _bigRound at 24, this
                // round reads indexes 24 to 29 and then 0 to 5, and the next round starts at 6.
                int idx = (_bigRound + i) % total;
                string code = _bigCodes[idx];
                Pick p = FindPick(code);
                // A code that is not in the pick pool gets a null pick here, so it uses the
                // default threshold of 1,000,000.
                long thr = BigThreshold(p);
                string te;
                List<Tick> fresh = null;
                try
                {
                    // 跳过总手数
                    fresh = BigOrderFeed.FetchNewNoTotals(code, thr, out te);
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.PollBigOnce", ex); continue; }
                // A fetch that throws or returns nothing skips only that code; the rest of the
                // round continues.
                if (fresh == null || fresh.Count == 0) continue;
                long s_b = 0, s_s = 0;
                DateTime lastT = DateTime.MinValue;
                for (int k = 0; k < fresh.Count; k++)
                {
                    Tick t = fresh[k];
                    // Each fresh tick's Amount goes to the buy or sell sum by IsBuy, and lastT
                    // keeps the latest tick time.
                    if (t.IsBuy) s_b += t.Amount; else s_s += t.Amount;
                    if (t.Time > lastT) lastT = t.Time;
                }
                lock (_bigLastAmt)
                {
                    if (s_b > 0)
                    {
                        _bigBuy[code] = (_bigBuy.ContainsKey(code) ? _bigBuy[code] : 0L) + s_b;
                        // _bigLastAmt holds only the buy sum from the latest batch, not a running
                        // total; sells are not recorded there.
                        _bigLastAmt[code] = s_b;
                    }
                    if (s_s > 0)
                    {
                        _bigSell[code] = (_bigSell.ContainsKey(code) ? _bigSell[code] : 0L) + s_s;
                    }
                    if (lastT > DateTime.MinValue) _bigLast[code] = lastT;
                }
            }
            _bigRound = (_bigRound + n) % total;
            // FillBig touches controls, so it is posted to the UI thread. A failure to post is
            // ignored.
            try { BeginInvoke((Action)(() => FillBig())); } catch { }
        }

        private Pick FindPick(string code)
        {
            try
            {
                // _pickPool is copied into a local once, so a concurrent SetBigWatch that swaps
                // the list cannot mix two pools within one search. Any exception returns null.
                List<Pick> pool = _pickPool;
                for (int i = 0; i < pool.Count; i++)
                    if (pool[i] != null && pool[i].Code == code) return pool[i];
            }
            catch { }
            return null;
        }
    }
}
