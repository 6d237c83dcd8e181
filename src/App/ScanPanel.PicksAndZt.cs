/*
 * Puts the smart-pick scan results on the panel and runs a limit-up monitor for the picked codes.
 * ShowAll moves itself onto the UI thread and writes the market header. It then fills the ladder,
 * applies the cached fund flow to every pick and fills the candidate, tail and summary lists. When
 * not reviewing, it saves those rows to ScanHistory and writes a status line that explains empty
 * or fully vetoed results. Big-order buy and sell totals are read from _bigBuy and _bigSell under
 * a lock on _bigLastAmt, both by the table painters and by the monitor. The monitor runs on a
 * 3-second UI timer that starts one background poll at a time; each poll compares quotes with a
 * computed limit price, keeps each code's state in _ztState, raises ZtAlert and posts FillZt back
 * to the UI thread.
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
    /// <summary>「智能选股」面板：涨停梯队、1进2 / 2进3 候选、尾盘买点、买点总表与涨停追踪。</summary>
    public partial class ScanPanel : UserControl
    {
        /// <summary>
        /// failN, staleN and candCount are used only to explain why the watch list came back empty.
        /// </summary>
        void ShowAll(LimitUpBoard board, List<Pick> p12, List<Pick> p23, List<Pick> watch,
                     MarketMood mood, bool withAuction, int aucCount, int failN, int staleN, int candCount)
        {
            // A call from a worker thread re-posts itself with the same arguments and returns at
            // once, so every control below is touched only on the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(() =>
                ShowAll(board, p12, p23, watch, mood, withAuction, aucCount, failN, staleN, candCount))); return; }
            try
            {
                // 统计「今日结论」：有多少只被判定，多少只过了严格否决，主因是什么
                int verdicts = 0, pass = 0;
                // Only picks that already carry a tail verdict are counted, and pass counts those
                // marked "高分". When verdicts is above zero and pass is zero, the status line
                // switches to the all-vetoed explanation.
                foreach (var w in watch) if (w.HasTail) { verdicts++; if (w.BuyVerdict == "高分") pass++; }
                string basis;
                DateTime today = DateTime.Now;
                // The wording depends on the board's date. A board from today yields tomorrow's
                // candidates; an older board yields today's candidates, and for BoardBasis values
                // other than 0 or 3 it is labelled as a fallback.
                if (board.Date.Date == today.Date)
                    basis = string.Format("基准 {0:MM-dd} 涨停池（＝今天涨停的票）→ 【明天】晋级候选（明天才可操作）", board.Date);
                else if (_cfg.BoardBasis == 3 || _cfg.BoardBasis == 0)
                    basis = string.Format("基准 {0:MM-dd} 涨停池（＝昨天涨停的票）→ 【今天】冲二板候选（今天可操作）", board.Date);
                else
                    basis = string.Format("基准 {0:MM-dd} 涨停池（＝昨天涨停的票·当日无数据已回退）→ 【今天】冲二板候选", board.Date);
                _mood.Text = string.Format("{0}   {1}   涨停 {2} 家   最高 {3} 连板   炸板 {4} 家（炸板率 {5:P0}）   数据 {6}",
                    basis, board.Date.ToString("yyyy-MM-dd"), board.Items.Count, board.MaxBoards,
                    board.TotalBroken, board.BrokenRate, DateTime.Now.ToString("HH:mm"));
                // _prevMktDate stays at DateTime.MinValue when no previous index move is known.
                // Otherwise +0.3% reads as flat, +0.5% or more as strong and −0.5% or less as
                // weak.
                if (_prevMktDate != DateTime.MinValue)
                {
                    string chg = _prevMktPct >= 0.5 ? "（偏强，1进2 胜率相对好）"
                               : _prevMktPct <= -0.5 ? "（偏弱，注意控制仓位）" : "（走平，历史上这档最差）";
                    _mood.Text += string.Format("\r\n昨日大盘 {0:MM-dd}：{1}{2:F2}%   {3}",
                        _prevMktDate, _prevMktPct >= 0 ? "+" : "", _prevMktPct, chg);
                }
                // At most one of these lines is added, in this order: market mood, then a finished
                // tail verdict, then auction scoring, then the schedule hint.
                if (mood != null)
                    _mood.Text += string.Format("\r\n全市场: 上涨 {0} / 下跌 {1}   跌停 {2}   赚钱效应 {3:F0}/100 → {4}",
                        mood.Up, mood.Down, mood.LimitDown, mood.Score, mood.MoodText);
                else if (watch.Count > 0 && watch[0].HasTail)
                    _mood.Text += "\r\n已完成尾盘买点判定（结论看【龙头二波·尾盘低吸】标签，标题上有统计）";
                else if (withAuction && aucCount > 0)
                    _mood.Text += string.Format("\r\n已叠加集合竞价评分（{0} 只）—— 竞价高开 2%~6% 加分最多", aucCount);
                else _mood.Text += "\r\n（9:25 自动选观察池 · 14:50 自动判定买点 · 也可手动点按钮）";
                // A broken-board rate above 0.4 colours the whole header with SellColor; 0.4
                // itself stays BuyColor.
                _mood.ForeColor = board.BrokenRate > 0.4 ? SellColor : BuyColor;

                string pretag = "";
                // A failure while refreshing the date list is swallowed so the tab titles and
                // tables below still update.
                try { RefreshDateList(); } catch { }
                SetTabTitle(_lv12, "1进2候选 (" + p12.Count + ")" + pretag);
                SetTabTitle(_lv23, "2进3候选 (" + p23.Count + ")" + pretag);
                RefreshTailTab();

                _lvLadder.BeginUpdate(); _lvLadder.Items.Clear();
                foreach (var x in board.Items)
                {
                    // The cells follow the ladder's column order, twelve cells in all, ending with
                    // a "-" placeholder in the fund column.
                    var li = new ListViewItem(x.Boards + "板");
                    li.SubItems.Add(x.Code); li.SubItems.Add(x.Name);
                    li.SubItems.Add(x.Price.ToString("F2"));
                    li.SubItems.Add(x.ChangePct.ToString("F2"));
                    li.SubItems.Add(x.FirstSealText);
                    li.SubItems.Add(x.SealText);
                    li.SubItems.Add(x.OpenTimes.ToString());
                    li.SubItems.Add(x.TurnoverRate.ToString("F1"));
                    li.SubItems.Add(x.CapText);
                    li.SubItems.Add(x.Reason);
                    // 资金列：梯队表不算，占位
                    li.SubItems.Add("-");
                    // The code is kept in Tag so later lookups by code work without parsing cell
                    // text.
                    li.Tag = x.Code;
                    li.UseItemStyleForSubItems = false;
                    // Per-cell colours only show because UseItemStyleForSubItems was turned off
                    // above; stocks on three or more boards get every cell highlighted.
                    if (x.Boards >= 3) { for (int i = 0; i < li.SubItems.Count; i++) { li.SubItems[i].ForeColor = BuyColor; li.SubItems[i].BackColor = HiBack; } }
                    _lvLadder.Items.Add(li);
                }
                _lvLadder.EndUpdate();
                // Clearing and refilling drops the user's sort, so the last sort is reapplied.
                ListSort.Reapply(_lvLadder);

                // ---- 1. 资金流（1进2 · 2进3 · 尾盘 共用这一份缓存）
                try
                {
                    var all = new List<Pick>();
                    all.AddRange(p12); all.AddRange(p23); all.AddRange(watch);
                    // One cache pass covers all three lists; a note is posted only when at least
                    // one pick was filled.
                    int filled = FundFlow.ApplyFlowCacheTo(all);
                    if (filled > 0) Post("资金流: 从当天缓存补上 " + filled + " 只（不用等刷新）");
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.ShowAll", ex); }

                // ---- 2. 填表，并把这次选出来的票记到存储里
                _lastP12 = p12; _lastP23 = p23;
                // _lastP12 and _lastP23 keep the raw picks for later code lookups, while these
                // calls redraw each table from the new lists.
                FillLianban(_lv12, p12);
                FillLianban(_lv23, p23);
                FillTail(_lvTail, watch);
                FillPick(_lvPick, p12, p23);
                SetBigWatch(p12, p23, watch);
                // The history flag is reset because the tables now show live data, not a loaded
                // past day.
                _histLoaded = false;
                // Saving happens only for live scans, so reviewing a past date never overwrites
                // today's stored rows.
                if (!_reviewing)
                {
                    string td = DateTime.Now.ToString("yyyy-MM-dd");
                    _live12 = CaptureRows(_lv12); _live23 = CaptureRows(_lv23);
                    _liveTail = CaptureRows(_lvTail, 4);
                    ScanHistory.SaveRows(td, "1进2", _live12);
                    ScanHistory.SaveRows(td, "2进3", _live23);
                    // The "龙头" rows are saved only when none exist for today, so the first saved
                    // tail set is kept through later rescans.
                    if (!ScanHistory.HasRows(td, "龙头"))
                        ScanHistory.SaveRows(td, "龙头", _liveTail);
                    RefreshDateList();
                }
                _lastScanTime = DateTime.Now;
                // An empty theme list adds a note that themes come from an external source that
                // may throttle requests.
                string themeNote = board.Plates.Count == 0 ? "（题材来自同花顺，可能被限流）" : "";
                // All judged picks were rejected: veto reasons from "低分" picks are tallied, sorted
                // by count and the top three listed. For example {A:5, B:2, C:1, D:1} gives "A(5只)
                // B(2只) C(1只)".
                if (verdicts > 0 && pass == 0)
                {
                    // 全军覆没：把主因写清楚，别让用户以为程序没跑
                    var reasons = new System.Collections.Generic.Dictionary<string, int>();
                    foreach (var w in watch)
                    {
                        if (w.BuyVerdict != "低分" || w.VetoReason.Length == 0) continue;
                        string k = w.VetoReason;
                        int n; reasons.TryGetValue(k, out n); reasons[k] = n + 1;
                    }
                    var rl = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,int>>(reasons);
                    rl.Sort((a, b) => b.Value.CompareTo(a.Value));
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < rl.Count && i < 3; i++) sb.Append(rl[i].Key).Append("(").Append(rl[i].Value).Append("只) ");
                    _status.Text = string.Format("今日无符合严格风控的低吸标的（判定 {0} 只全部否决）。主因: {1}—— 弱势普跌日空仓也是一种决策，别硬做。",
                        verdicts, sb.ToString());
                }
                else if (watch.Count == 0)
                {
                    // Fetch failures take priority over stale data, and stale data over a genuine
                    // absence of the N pattern; only the first matching cause is reported.
                    string why;
                    if (failN > 0) why = string.Format("{0}/{1} 只取不到日线（行情接口在抽风）→ 等 2~3 分钟再点【开始选股】", failN, candCount);
                    else if (staleN > 0) why = string.Format("{0}/{1} 只日线还没更新到今天（早盘 9:35 前常见，不是接口问题）→ 9:35 后再点一次就有了", staleN, candCount);
                    else why = string.Format("候选 {0} 只全部不符合 N 字结构（不是接口问题，是今天真没这个形态）", candCount);
                    _status.Text = string.Format("完成 · 涨停池 {0} 家 · N字观察池 0 只｜{1}",
                        board.Items.Count, why);
                }
                else
                {
                    // The pending-verdict note appears when the first watch pick has no tail
                    // verdict yet, meaning the 14:50 judgement has not run.
                    _status.Text = string.Format("完成 · 涨停池 {0} 家 · N字观察池 {1} 只{2} · 题材 {3} 个{4}",
                        board.Items.Count, watch.Count,
                        (watch.Count > 0 && !watch[0].HasTail) ? "（尚未判定 —— 盘中数据还在变；14:50 后会自动判定，也可点【14:50 尾盘判定】手动触发）" : "",
                        board.Plates.Count, themeNote);
                }
            }
            catch (Exception e) { _status.Text = "界面刷新出错: " + e.Message; }
        }

        /// <summary>涨停基因单元格：日线不足 60 根或算不出时显示「-」。</summary>
        static string ZtGeneCell(Pick p)
        {
            // Any exception is logged and shown as "-", so one bad code cannot break the table
            // fill.
            try
            {
                // The default number of daily bars is requested on every call; fewer than 60 bars,
                // or a gene that is invalid or has a non-positive total, yields "-".
                var bars = MarketData.GetKline(p.Code, Period.Day, Periods.DefaultLimit(Period.Day));
                if (bars == null || bars.Count < 60) return "-";
                var gene = ZtGene.Calc(p.Code, bars);
                if (gene == null || !gene.Valid || gene.Total <= 0) return "-";
                return gene.Short();
            }
            catch (Exception e) { ErrLog.Note("ScanPanel.ZtGeneCell", e); return "-"; }
        }

        /// <summary>竞价高开 2%~6% 为最佳竞价。</summary>
        static bool IsBestAuction(Pick p)
        {
            // The lower bound is inclusive and the upper one exclusive: an open of 2.0% counts,
            // 6.0% does not, and picks without auction data never count.
            return p.HasAuction && p.AuctionPct >= 2 && p.AuctionPct < 6;
        }

        // ============ 买点总表（智能选股的汇总）============

        /// <summary>买点总表：1进2 取排名前 10、2进3 取排名前 5，合并列出。</summary>
        void FillPick(ListView lv, List<Pick> p12, List<Pick> p23)
        {
            // A null list is a no-op. Rows are labelled "1-1" upward for the first group and "2-1"
            // upward for the second, each group holding at most what RankTop returns.
            if (lv == null) return;
            var n10 = RankTop(p12, 10);
            var t5  = RankTop(p23, 5);
            lv.BeginUpdate(); lv.Items.Clear();
            int i = 0;
            foreach (var p in n10)
            {
                i++;
                AddPickRow(lv, p, "1-" + i);
            }
            int j = 0;
            foreach (var p in t5)
            {
                j++;
                AddPickRow(lv, p, "2-" + j);
            }
            lv.EndUpdate();
            ListSort.Reapply(lv);
            // The tab title uses the actual counts, which can be below 10 and 5 when fewer picks
            // exist.
            SetPickTabTitle(n10.Count, t5.Count);
        }

        // ============ 大单净额 ============

        string BigNetText(string code)
        {
            // An empty code shows "—". With no buy or sell amount recorded, the cell shows "抓取中"
            // while big-order codes are being tracked and "—" otherwise.
            if (string.IsNullOrEmpty(code)) return "—";
            long b, s;
            // Both dictionaries are read under the same lock the feed uses, so buy and sell come
            // from one consistent moment.
            lock (_bigLastAmt) { b = _bigBuy.ContainsKey(code) ? _bigBuy[code] : 0; s = _bigSell.ContainsKey(code) ? _bigSell[code] : 0; }
            if (b == 0 && s == 0) return (_bigCodes != null && _bigCodes.Count > 0) ? "抓取中" : "—";
            return BigOrderFeed.Money(b - s);
        }

        /// <summary>
        /// Colours the big-order net cell and fills the fund-nature cell. Positive net is BuyColor,
        /// negative is SellColor, zero is DimGray and no data at all is Silver.
        /// </summary>
        void PaintBigCells(ListViewItem li, Pick p)
        {
            if (li == null || li.SubItems.Count < 10) return;
            string code = li.Tag as string;
            long bB = 0, bS = 0; bool got = false;
            if (!string.IsNullOrEmpty(code))
                lock (_bigLastAmt)
                {
                    got = _bigBuy.ContainsKey(code) || _bigSell.ContainsKey(code);
                    if (_bigBuy.ContainsKey(code)) bB = _bigBuy[code];
                    if (_bigSell.ContainsKey(code)) bS = _bigSell[code];
                }
            long net = bB - bS;
            li.SubItems[9].ForeColor = got ? (net > 0 ? BuyColor : (net < 0 ? SellColor : Color.DimGray)) : Color.Silver;
            li.SubItems[12].Font = _fBoldHist;
            li.SubItems[10].Text = FundNature(p, bB, bS, got);
            // The fund-nature colour is chosen by keyword: text containing "虚涨" is drawn in
            // SellColor and "真拉升" in BuyColor, with dark grey otherwise.
            li.SubItems[10].ForeColor = li.SubItems[10].Text.IndexOf("虚涨") >= 0 ? SellColor
                : (li.SubItems[10].Text.IndexOf("真拉升") >= 0 ? BuyColor : Color.FromArgb(70, 70, 70));
        }

        /// <summary>
        /// Rewrites the net-amount text and colours for every pick row that has a code, then
        /// re-sorts because these values may be the sort key.
        /// </summary>
        void UpdatePickBigCells()
        {
            try
            {
                if (_lvPick == null || _lvPick.Items.Count == 0) return;
                _lvPick.BeginUpdate();
                foreach (ListViewItem li in _lvPick.Items)
                {
                    string code = li.Tag as string;
                    if (string.IsNullOrEmpty(code) || li.SubItems.Count < 10) continue;
                    li.SubItems[9].Text = BigNetText(code);
                    PaintBigCells(li, FindPick(code));
                }
                _lvPick.EndUpdate();
                ListSort.Reapply(_lvPick);
            }
            catch (Exception e) { ErrLog.Note("ScanPanel.UpdatePickBigCells", e); }
        }

        // ============ 涨停追踪 ============

        /// <summary>用昨收推算涨停价：ST 按 5%，其余按板块涨幅限制（取不到时按 10%）。</summary>
        static double LimitPriceUp(string code, string name, double preClose)
        {
            // For example, a previous close of 10.00 gives 10.50 for names containing "ST", 11.00
            // with a 10% limit and 12.00 with a 20% limit. The result is rounded to two decimals,
            // and 0 means no usable limit.
            if (preClose <= 0 || string.IsNullOrEmpty(code)) return 0;
            if (!string.IsNullOrEmpty(name) && name.IndexOf("ST") >= 0) return Math.Round(preClose * 1.05, 2);
            double pct = 10;
            // If LimitPct throws or returns zero or less, 10% is used.
            try { pct = Scan.ZtGene.LimitPct(code); } catch { }
            if (pct <= 0) pct = 10;
            return Math.Round(preClose * (1 + pct / 100.0), 2);
        }

        bool IsZtTabActive()
        {
            return IsTabActive(_lvZt);
        }

        /// <summary>
        /// The timer is created once and started only if it is stopped, so repeated calls neither
        /// add handlers nor restart it.
        /// </summary>
        void StartZtTimer()
        {
            if (_ztTimer == null)
            {
                _ztTimer = new System.Windows.Forms.Timer();
                _ztTimer.Interval = 3000;
                _ztTimer.Tick += (s, e) => ZtTimerTick();
            }
            if (!_ztTimer.Enabled) _ztTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread. _ztBusy makes sure only one background poll is in flight, and the
        /// finally block clears it even when a poll throws.
        /// </summary>
        void ZtTimerTick()
        {
            // 切走标签时整块跳过（不取数据、不发提醒）
            if (!Visible || !IsZtTabActive()) return;
            if (_ztBusy) return;
            _ztBusy = true;
            new Thread(() =>
            {
                try { ZtTick(); }
                catch (Exception e) { ErrLog.Note("ScanPanel.ZtTick", e); }
                finally { _ztBusy = false; }
            }) { IsBackground = true, Name = "ZtMonitor" }.Start();
        }

        /// <summary>
        /// Collects codes from the 1进2, 2进3 and pick tables. Codes for which IsBeiJiao is true are
        /// dropped, and their count is kept in ZtSkippedBj.
        /// </summary>
        List<string> ZtCodes()
        {
            var codes = new List<string>();
            int bj = 0;
            try
            {
                AddCodesFromList(codes, _lv12);
                AddCodesFromList(codes, _lv23);
                AddCodesFromList(codes, _lvPick);
            }
            catch (Exception e) { ErrLog.Note("ScanPanel.ZtCodes", e); }
            try
            {
                var keep = new List<string>();
                for (int i = 0; i < codes.Count; i++)
                {
                    string c = codes[i];
                    if (string.IsNullOrEmpty(c)) continue;
                    if (ZtGene.IsBeiJiao(c)) bj++; else keep.Add(c);
                }
                // The filtered list replaces the original only when at least one code was
                // excluded.
                if (bj > 0) codes = keep;
                ZtSkippedBj = bj;
            }
            catch (Exception e) { ErrLog.Note("ScanPanel.ZtCodes.排北交所", e); }
            return codes;
        }

        /// <summary>封板结构分（满分 6），炸板次数另算。</summary>
        static int ZtQualityBase(Quote q, double ratio, long bigNet)
        {
            // One point each for a price at the limit, a seal-to-turnover ratio of at least 5%, a
            // positive big-order net, outer volume above inner volume and turnover of at least
            // 2e8, plus one unconditional point. For example, sealed, ratio 0.08, no big-order
            // data, no volume split and turnover 3e8 scores 4.
            int s = 0;
            double limit = LimitPriceUp(q.MarketCode, q.Name, q.PreClose);
            if (q.Price >= limit - 0.001) s++;
            if (ratio >= 0.05) s++;
            if (bigNet > 0) s++;
            if (q.InVol > 0 && q.OutVol > q.InVol) s++;
            if (q.Amount >= 2e8) s++;
            s++;
            return s;
        }

        /// <summary>封板结构优秀/良好/一般/偏弱（炸过板则降一级，0 次不影响）。</summary>
        static string ZtQualityText(int score, int brokeTimes)
        {
            // Any number of breaks costs exactly one level, and the score is floored at 0. For
            // example, score 5 with 2 breaks gives "4/6 结构良好".
            int cur = score - (brokeTimes > 0 ? 1 : 0);
            if (cur < 0) cur = 0;
            string tag;
            if (cur >= 6) tag = "结构完整";
            else if (cur >= 4) tag = "结构良好";
            else if (cur >= 2) tag = "结构一般";
            else tag = "结构偏弱";
            return cur + "/6 " + tag;
        }

        void ZtTick()
        {
            // An empty code list or an empty quote result ends the tick without alerts or a
            // redraw. Only the first 200 codes are polled.
            var codes = ZtCodes();
            if (codes.Count == 0) return;
            if (codes.Count > 200) codes = codes.GetRange(0, 200);
            Dictionary<string, Quote> map = null;
            try { map = MarketData.GetQuotes(codes); }
            catch (Exception e) { ErrLog.Note("ScanPanel.ZtTick", e); }
            if (map == null || map.Count == 0) return;

            var alertTexts = new List<string>();
            var alertSealFlags = new List<bool>();
            foreach (var kv in map)
            {
                string code = kv.Key; var q = kv.Value;
                if (q == null || !q.Valid || q.PreClose <= 0) continue;
                double limit = LimitPriceUp(code, q.Name, q.PreClose);
                if (limit <= 0) continue;
                // State 1 means the price is at the limit, 2 means the limit was touched today but
                // the price is below it, and 0 means neither; prev is −1 for a code not seen
                // before.
                bool sealed_ = q.Price >= limit - 0.001;   // 以现价为准：摸板不算封板
                bool touched = q.High >= limit - 0.001;    // 盘中摸过板
                int st = sealed_ ? 1 : (touched ? 2 : 0);
                int prev; if (!_ztState.TryGetValue(code, out prev)) prev = -1;
                // Entering the sealed state records the first seal time, but an alert is raised
                // only for a known previous state. A code already sealed at its first poll
                // therefore stays silent.
                if (st == 1 && prev != 1)
                {
                    // For example, 50,000 hands bid at 11.00 gives 55,000,000 yuan; against
                    // 500,000,000 turnover the ratio text shows 11.0%.
                    double bid = q.Bid1Vol * 100 * q.Bid1Price;       // 买一封单金额（量单位：手）
                    string sealText = bid > 0 ? FundFlow.Money((long)bid) : "?";
                    double ratio = bid > 0 && q.Amount > 0 ? bid / q.Amount : 0;
                    string ratioText = ratio > 0 ? ("  封成比 " + (ratio * 100).ToString("F1") + "%") : "";
                    long bigNet = 0;
                    bool hasL2;
                    lock (_bigLastAmt)
                    {
                        long b = _bigBuy.ContainsKey(code) ? _bigBuy[code] : 0;
                        long s = _bigSell.ContainsKey(code) ? _bigSell[code] : 0;
                        bigNet = b - s; hasL2 = _bigCodes != null && _bigCodes.Count > 0;
                    }
                    string bigText = hasL2 ? ("  大单 " + BigOrderFeed.Money(bigNet)) : "";
                    int brokeTimes = _ztBreaks.ContainsKey(code) ? _ztBreaks[code] : 0;
                    int bScore = ZtQualityBase(q, ratio, bigNet);
                    string qualityText = "  封板结构 " + ZtQualityText(bScore, brokeTimes);
                    if (!_ztSealAt.ContainsKey(code)) _ztSealAt[code] = DateTime.Now.ToString("HH:mm:ss");
                    // Coming from state 2 is reported as a re-seal, and coming from state 0 as a
                    // fresh seal.
                    if (prev == 2)
                    {
                        alertTexts.Add("🔁 " + q.Name + "（" + code + "）回封  " + limit.ToString("F2") + "  封单 " + sealText + ratioText + bigText + qualityText);
                        alertSealFlags.Add(true);
                    }
                    else if (prev >= 0)
                    {
                        alertTexts.Add("⚡ " + q.Name + "（" + code + "）封板  " + limit.ToString("F2") + "  封单 " + sealText + ratioText + bigText + qualityText);
                        alertSealFlags.Add(true);
                    }
                }
                else if (st == 2 && prev == 1)
                {
                    // Only a move from sealed to touched counts as a break, and that count later
                    // lowers the quality label by one level.
                    _ztBreaks[code] = (_ztBreaks.ContainsKey(code) ? _ztBreaks[code] : 0) + 1;
                    alertTexts.Add("💥 " + q.Name + "（" + code + "）炸板了！现价 " + q.Price.ToString("F2"));
                    alertSealFlags.Add(false);
                }
                // The state is stored on every quote, so each transition is reported only once.
                _ztState[code] = st;
            }
            // 先发提醒，再刷新界面（界面在主线程刷新）
            for (int i = 0; i < alertTexts.Count; i++)
            {
                // Each handler call is guarded on its own, so one failing alert does not stop the
                // rest.
                try { if (ZtAlert != null) ZtAlert(alertTexts[i], alertSealFlags[i]); }
                catch (Exception e) { ErrLog.Note("ScanPanel.ZtAlert", e); }
            }
            // The table is redrawn on the UI thread after the alerts, and a failure to post is
            // ignored.
            try { BeginInvoke(new Action(() => FillZt(map))); } catch { }
        }
    }
}
