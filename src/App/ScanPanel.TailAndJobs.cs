/*
 * Builds the scan panel's result tables and runs its background scans. FillWeakStrong and FillTail
 * turn hit and pick lists into colored ListView rows, and ApplyFilter first narrows the tail watch
 * list by the panel's checkbox and numeric controls before FillTail draws it. The nested job
 * classes each run a scan on a worker thread, report progress through the owner's Post methods,
 * and hand results back to the UI thread with BeginInvoke. The chan and chip jobs clear their busy
 * flags in finally blocks, while Ma108Job clears its flag itself only in its catch path. Every
 * row's Tag holds the stock code, which TdxJumpFromItem reads from the selected row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Scan;
using ChanAlert.Data;   // IndustryMap

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        private void BuildTailSortUI(Panel top)
        {
        }

        /// <summary>
        /// Rebuilds the weak-to-strong list from scratch on each call, then updates the tab title
        /// and status label with counts; a null hits list yields an empty table and zero counts.
        /// </summary>
        private void FillWeakStrong(List<WeakStrongScan.Hit> hits)
        {
            try
            {
                if (_lvWs == null) return;
                // Live results take over from replay mode, so the headers are switched to the live
                // layout before any rows are added.
                _wsReplay = false;          // 实时结果覆盖回放
                SetWsHeaders(false);
                if (_wsAll != null) RegisterWsLive(_wsAll);
                _lvWs.BeginUpdate();
                _lvWs.Items.Clear();
                if (hits != null)
                {
                    // 按「高开估算涨停率」降序，同档再看溢价
                    List<WeakStrongScan.Hit> sorted = new List<WeakStrongScan.Hit>(hits);
                    // Ordering is estimated limit-up rate descending, then gap descending, then
                    // boards descending; two hits in the same rate bucket with gaps 6.2 and 5.4
                    // put 6.2 first, and equal gaps fall back to the higher board count.
                    sorted.Sort((a, b) =>
                    {
                        double ra = EstLimitUpRate(a.GapPct);
                        double rb = EstLimitUpRate(b.GapPct);
                        if (ra != rb) return rb.CompareTo(ra);
                        int c = b.GapPct.CompareTo(a.GapPct);
                        if (c != 0) return c;
                        return b.Boards.CompareTo(a.Boards);
                    });
                    foreach (WeakStrongScan.Hit h in sorted)
                    {
                        // A GapPct of -998 or lower marks a stock with no open yet; its rate is
                        // forced to 0, so the rate cell shows "-" and the gap cell shows a gray
                        // waiting label.
                        bool notOpenedYet = h.GapPct <= -998;
                        double rate = notOpenedYet ? 0 : EstLimitUpRate(h.GapPct);
                        // Column positions are fixed by the order of the Add calls: 0 kind, 5 gap,
                        // 6 rate, 8 today, 9 yesterday's close, 12 boards, 13 activity; the
                        // index-based coloring below depends on this order.
                        ListViewItem it = new ListViewItem(h.Kind);
                        it.SubItems.Add(h.Code);
                        it.SubItems.Add(h.Name);
                        it.SubItems.Add(IndustryMap.Text(h.Code));
                        it.SubItems.Add(h.Open > 0 ? h.Open.ToString("F2") : "-");
                        if (notOpenedYet)
                        {
                            it.SubItems.Add("等9:25");
                            it.SubItems[it.SubItems.Count - 1].ForeColor = Color.FromArgb(150, 150, 158);
                        }
                        else
                        {
                            it.SubItems.Add((h.GapPct >= 0 ? "+" : "") + h.GapPct.ToString("F2"));
                        }
                        it.SubItems.Add(rate > 0 ? rate.ToString("F0") + "%" : "-");
                        it.SubItems.Add(h.Price.ToString("F2"));
                        it.SubItems.Add((h.TodayPct >= 0 ? "+" : "") + h.TodayPct.ToString("F2"));
                        it.SubItems.Add((h.YClosePct >= 0 ? "+" : "") + h.YClosePct.ToString("F2"));
                        it.SubItems.Add((h.YHighPct >= 0 ? "+" : "") + h.YHighPct.ToString("F2"));
                        it.SubItems.Add(h.WeakReason);
                        it.SubItems.Add(h.Boards > 0 ? h.Boards + "板" : "-");
                        it.SubItems.Add(h.Act10 + "板");
                        // Line breaks in the tip are flattened so the text fits in one cell; the
                        // full tip still appears in the tooltip.
                        it.SubItems.Add((h.Tip ?? "").Replace("\r\n", "  "));
                        // Four placeholder cells keep the three percentage columns that follow at
                        // fixed positions.
                        it.SubItems.Add("-");
                        it.SubItems.Add("-");
                        it.SubItems.Add("-");
                        it.SubItems.Add("-");
                        // 新增 3 列：今日最高、现价相对开盘的涨幅
                        double todayHigh = (h.TodayHigh > 0 && h.Open > 0) ? (h.TodayHigh - h.Open) / h.Open * 100 : 0;
                        double priceGap = (h.Open > 0) ? (h.Price - h.Open) / h.Open * 100 : 0;
                        it.SubItems.Add((todayHigh >= 0 ? "+" : "") + todayHigh.ToString("F1"));
                        it.SubItems.Add((priceGap >= 0 ? "+" : "") + priceGap.ToString("F1"));
                        it.SubItems.Add((priceGap >= 0 ? "+" : "") + priceGap.ToString("F1"));
                        // 今日最高 / 现价：红涨绿跌
                        it.SubItems[it.SubItems.Count - 3].ForeColor = todayHigh >= 0 ? BuyColor : SellColor;
                        it.SubItems[it.SubItems.Count - 2].ForeColor = priceGap >= 0 ? BuyColor : SellColor;
                        it.SubItems[it.SubItems.Count - 1].ForeColor = priceGap >= 0 ? BuyColor : SellColor;
                        it.Tag = h.Code;
                        // Without this, the per-cell ForeColor, BackColor and Font settings would
                        // be ignored in favor of the item's style.
                        it.UseItemStyleForSubItems = false;
                        // 档位着色 + 类型标签
                        it.SubItems[0].ForeColor = h.IsBig ? Color.FromArgb(180, 0, 90) : (h.IsWeakStrong ? BuyColor : Color.FromArgb(200, 120, 0));
                        it.SubItems[0].Font = _fBoldHist;
                        // 高开 ≥5% 标红
                        if (!notOpenedYet)
                            it.SubItems[5].ForeColor = h.GapPct >= 5 ? BuyColor : Color.Black;
                        // 估算涨停率：加粗
                        it.SubItems[6].ForeColor = notOpenedYet ? Color.FromArgb(120, 120, 125) : EstRateColor(h.GapPct);
                        it.SubItems[6].Font = _fBoldHist;
                        // 今日涨跌：红涨绿跌
                        it.SubItems[8].ForeColor = h.TodayPct >= 0 ? BuyColor : SellColor;
                        // 昨跌 ≤-4%：绿跌
                        it.SubItems[9].ForeColor = h.YClosePct <= -4 ? SellColor : Color.Black;
                        // 昨板：≥2 标红加粗
                        // ★ 「昨板」是进入今天时已经连了几板（不含今天）
                        if (h.Boards >= 2) { it.SubItems[12].ForeColor = Color.FromArgb(190, 20, 20); it.SubItems[12].Font = _fBoldHist; }
                        // 活跃度：≥2=绿加粗 / 0=橙 / 1=灰
                        // ★ 扫描日之前 N 个交易日里涨停过几次
                        if (h.Act10 >= 2) { it.SubItems[13].ForeColor = Color.FromArgb(20, 120, 60); it.SubItems[13].Font = _fBoldHist; }
                        else if (h.Act10 == 0) it.SubItems[13].ForeColor = Color.FromArgb(190, 130, 30);
                        else it.SubItems[13].ForeColor = Color.FromArgb(120, 120, 125);
                        // The tooltip shows the rate to one decimal, while the cell shows it
                        // rounded to a whole percent.
                        it.ToolTipText = h.Tip + "\r\n\r\n" +
                            "★ 预估涨停率 " + (rate > 0 ? rate.ToString("F1") + "%" : "无") + "（按当天高开幅度查档, 样本 = 近15个交易日 4254 个）\r\n" +
                            "   高开 2~3% → 17.9%    3~5% → 34.4%\r\n" +
                            "   高开 5~7% → 64.9%    7% 以上 → 92.6%\r\n" +
                            "★ 这是「盘中能摸到涨停」的历史比例, 不是保证。\r\n\r\n" +
                            "★ 连板 " + (h.Boards > 0 ? h.Boards + " 板" : "（昨天没涨停）") + " —— 进入今天时已经连了几板（不含今天）\r\n" +
                            "   ★★★ 10933 个涨停样本回测（2026-01~09 全历史）:\r\n" +
                            "     3板及以上 -> 次日涨停 43.07%   n= 606\r\n" +
                            "     2板      -> 26.69%            n=1274\r\n" +
                            "     首板     -> 13.93%            n=9053\r\n" +
                            "   这是排在【明日高开】之后的第二强因子。\r\n\r\n" +
                            "★ 活跃度 " + h.Act10 + " 板（扫描日之前 " + (h.Act10Bars > 0 ? h.Act10Bars.ToString() : "0") + " 个交易日里涨停过几次）\r\n" +
                            "   ★ 同一份回测: 前10日涨停 4+次 -> 27.05% / 2~3次 -> 21.08%\r\n                 / 只1次 -> 12.91%\r\n" +
                            "   ★ 0 板不是没戏 —— 冷门票突然启动会落在这一档\r\n     （09-28 的 深物业A 前10日 0 板, 照样涨停）。";
                        // Items are added one by one between BeginUpdate and EndUpdate so the list
                        // repaints once.
                        _lvWs.Items.Add(it);
                    }
                }
                _lvWs.EndUpdate();
                // Called after EndUpdate so ListSort works on the complete row set.
                ListSort.Reapply(_lvWs);
                // The counts come from the unsorted input; a hit flagged both IsBig and
                // IsWeakStrong adds to both counts.
                int bigCnt = 0, wsCnt = 0;
                if (hits != null)
                    for (int i = 0; i < hits.Count; i++)
                    {
                        if (hits[i].IsBig) bigCnt++;
                        if (hits[i].IsWeakStrong) wsCnt++;
                    }
                SetTabTitle(_lvWs, "弱转强 (" + (hits == null ? 0 : hits.Count) + ") 大阴" + bigCnt + " 弱转强" + wsCnt);
                {
                    if (_lblWsStatus != null)
                    {
                        // Total uses the full _wsAll set when present, so "shown / total" shows
                        // how much filtering happened before this call; without _wsAll both
                        // numbers are the same.
                        int total = _wsAll == null ? (hits == null ? 0 : hits.Count) : _wsAll.Count;
                        int shown = hits == null ? 0 : hits.Count;
                        _lblWsStatus.Text = "完成 · 显示 " + shown + " / 全量 " + total + " 只（其中 弱转强·大阴 " + bigCnt + " / 弱转强 " + wsCnt + "） · 勾选框即时生效，不用重扫 · 买点在开盘, 跟尾盘低吸不是一回事";
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the table can be left partly rebuilt.
                ErrLog.Note("ScanPanel.FillWeakStrong", ex);
            }
        }

        /// <summary>
        /// Returns an empty string for a null pick or one without MA5 data, so callers can append
        /// the result unconditionally. The deviation is the percentage distance of price from the
        /// 5-day average: price 10.50 against 10.00 gives +5.00% and "above"; if either value is
        /// not positive it is 0 and reads as above.
        /// </summary>
        private static string Ma5Tip(Pick p)
        {
            if (p == null || !p.HasMa5) return "";
            double dev = (p.Price > 0 && p.Ma5 > 0) ? (p.Price - p.Ma5) / p.Ma5 * 100 : 0;
            StringBuilder sb = new StringBuilder();
            sb.Append("\r\n\r\n【5 日线】(含今天现价, 跟通达信同口径)\r\n");
            sb.Append("  5 日线   ").Append(p.Ma5.ToString("F2")).Append("\r\n");
            sb.Append("  现价     ").Append(p.Price.ToString("F2"))
              .Append("    在线").Append(dev >= 0 ? "上方 " : "下方 ")
              .Append(dev >= 0 ? "+" : "").Append(dev.ToString("F2")).Append("%\r\n");
            sb.Append("  站上?    ").Append(p.Above5 ? "是（没跌破）" : "否（已跌破）").Append("\r\n");
            sb.Append("  方向     ").Append(p.Ma5Up ? "向上 ↑" : "走平/向下 →").Append("\r\n");
            sb.Append("\r\n★ 回测依据（1 年, 两个样本）:\r\n");
            sb.Append("  「5日线没跌破 且 向上 + 缩量」是唯一在 300 只和 800 只\r\n");
            sb.Append("  两个样本里都稳定的正向组合 ——\r\n");
            sb.Append("    D+5 +1.29%   砸-5% 24%（对照是 41%）\r\n");
            sb.Append("  光「站上」不够, 线本身还得在往上走。\r\n");
            sb.Append("  这一列只描述形态, 不判断该不该买。");
            return sb.ToString();
        }

        /// <summary>
        /// Packs the MA5 state into one cell: a check or cross for above or below, the average
        /// formatted by PxFmt, and an arrow for rising or flat/falling; a pick with Above5 true,
        /// Ma5 12.34 and Ma5Up true gives the check mark, then "12.34↑".
        /// </summary>
        private static string Ma5Cell(Pick p)
        {
            if (p == null || !p.HasMa5) return "-";
            string arrow = p.Ma5Up ? "↑" : "→";
            return (p.Above5 ? "✔站上 " : "✘跌破 ") + PxFmt(p.Ma5) + arrow;
        }

        /// <summary>
        /// Prices of 100 or more drop decimals: 123.4 gives "123", while 99.5 gives "99.50".
        /// </summary>
        private static string PxFmt(double v)
        {
            return v >= 100 ? v.ToString("F0") : v.ToString("F2");
        }

        /// <summary>
        /// Passes picks through SortFilterTail before drawing, then clears and refills lv. Unjudged
        /// picks (HasTail false) show a pending label and "-" in the judgment-only columns.
        /// </summary>
        private void FillTail(ListView lv, List<Pick> picks)
        {
            picks = SortFilterTail(picks);
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (Pick p in picks)
            {
                // Column order here is 0 verdict, 1 score, 7 auction, 14 MA5, 15 stop, 16 target,
                // 17 hold; the coloring below indexes these positions.
                ListViewItem it = new ListViewItem(p.HasTail ? VerdictMark(p.BuyVerdict) : "待判定");
                it.SubItems.Add(p.HasTail ? p.BuyScore.ToString() : "-");
                it.SubItems.Add(p.Code);
                it.SubItems.Add(p.Name);
                it.SubItems.Add(IndustryMap.Text(p.Code));
                it.SubItems.Add(p.Price.ToString("F2"));
                // Judged rows show TodayPct, and unjudged rows fall back to ChangePct.
                it.SubItems.Add((p.HasTail ? p.TodayPct : p.ChangePct).ToString("F2"));
                it.SubItems.Add(p.AuctionText);
                // PullPct is a fraction: 0.23 shows as "23%". Wave1Pct below uses the same scale.
                it.SubItems.Add((p.PullPct * 100).ToString("F0") + "%");
                it.SubItems.Add(p.PullDays.ToString());
                it.SubItems.Add(p.BoardsText);
                // Themes longer than 14 characters are cut to their first 14.
                string theme = string.IsNullOrEmpty(p.Theme) ? "-" : (p.Theme.Length > 14 ? p.Theme.Substring(0, 14) : p.Theme);
                it.SubItems.Add(theme);
                it.SubItems.Add(VolText(p));
                it.SubItems.Add(FundText(p));
                it.SubItems.Add(Ma5Cell(p));
                it.SubItems.Add(p.HasTail ? p.StopText : "-");
                it.SubItems.Add(p.HasTail ? p.TargetText : "-");
                // Every judged row shows the same hold period, taken from Selector.TailHoldDays.
                it.SubItems.Add(p.HasTail ? Selector.TailHoldDays + "日" : "-");
                it.SubItems.Add("-");
                string wave = "第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%  ";
                it.SubItems.Add(p.HasTail ? wave + p.BuyReasonText : "待 14:50 判定 · " + wave + p.ReasonText);
                it.Tag = p.Code;
                it.UseItemStyleForSubItems = false;

                // Level 2 gets buy color on OkBack, 1 orange on HiBack, 0 gray on NoBack; any
                // other value, for example -1, gets dim gray on white. Levels 1 and 2 also get a
                // bold verdict cell.
                int level = p.VerdictLevel;
                Color fore, back;
                if (level == 2) { fore = BuyColor; back = OkBack; }
                else if (level == 1) { fore = Color.FromArgb(200, 120, 0); back = HiBack; }
                else if (level == 0) { fore = Color.Gray; back = NoBack; }
                else { fore = Color.DimGray; back = Color.White; }
                it.SubItems[0].ForeColor = fore;
                it.SubItems[0].BackColor = back;
                it.SubItems[0].Font = level >= 1 ? _fBoldHist : _fNormHist;
                if (p.HasTail)
                {
                    it.SubItems[1].ForeColor = fore;
                    it.SubItems[1].Font = _fBoldHist;
                }
                // 竞价列
                if (p.HasAuction)
                {
                    // Auction change of 2 or more is red, below -1 is green, and anything between
                    // is black: 1.5 and -1.0 both show black.
                    it.SubItems[7].ForeColor = p.AuctionPct >= 2 ? BuyColor : (p.AuctionPct < -1 ? SellColor : Color.Black);
                    it.SubItems[7].BackColor = AuctionBack;
                }
                // 5 日线列
                if (p.HasMa5 && it.SubItems.Count > 14)
                {
                    // The MA5 cell is bold only when price is above the average and the average is
                    // rising.
                    it.SubItems[14].ForeColor = p.Above5 ? BuyColor : SellColor;
                    it.SubItems[14].Font = (p.Above5 && p.Ma5Up) ? _fBoldHist : _fNormHist;
                }
                // 止损 / 目标 / 持有
                if (p.HasTail)
                {
                    it.SubItems[15].ForeColor = SellColor;
                    it.SubItems[15].Font = _fBoldHist;
                    it.SubItems[16].ForeColor = BuyColor;
                    it.SubItems[16].Font = _fBoldHist;
                    it.SubItems[17].ForeColor = Color.Gray;
                    // The tooltip is set only for judged rows; unjudged rows get no tooltip.
                    it.ToolTipText = p.PlanText + Ma5Tip(p);
                }
                lv.Items.Add(it);
            }
            lv.EndUpdate();
            // Runs after EndUpdate so any sort ListSort applies covers every row.
            ListSort.Reapply(lv);
        }

        /// <summary>
        /// Filters _tailWatch into the rows FillTail shows; it does nothing while _reviewing is set
        /// or before the list and watch data exist.
        /// </summary>
        private void ApplyFilter()
        {
            try
            {
                if (_reviewing) return;
                if (_lvTail == null || _tailWatch == null) return;
                bool onlyBuy = _cbOnlyBuy.Checked;
                int minScore = (int)_nMinScore.Value;
                int minBoards = (int)_nMinBoards.Value;
                List<Pick> shown = new List<Pick>();
                foreach (Pick p in _tailWatch)
                {
                    // The board minimum applies to every pick, judged or not.
                    if (p.Boards < minBoards) continue;
                    // With only-buy checked, unjudged picks and every verdict other than "高分" are
                    // dropped.
                    if (onlyBuy && !(p.HasTail && p.BuyVerdict == "高分")) continue;
                    if (!p.HasTail)
                    {
                        // Unjudged picks are tested against the pattern Score.
                        if (p.Score < minScore) continue;
                    }
                    else if (p.BuyVerdict != "低分" && p.BuyScore < minScore)
                    {
                        // Judged picks are tested against BuyScore, except that a "低分" verdict
                        // skips the score test: with a minimum of 60, a "低分" row scoring 30 is
                        // kept while another verdict scoring 50 is dropped.
                        continue;
                    }
                    shown.Add(p);
                }
                FillTail(_lvTail, shown);
                // The score label is chosen from the first watch entry alone, so a list mixing
                // judged and unjudged picks is labeled by that entry.
                string scoreName = (_tailWatch.Count > 0 && _tailWatch[0].HasTail) ? "结构分" : "形态分";
                _status.Text = string.Format("筛选后 {0} / {1} 只（{2}≥{3}，连板≥{4}{5}）",
                    shown.Count, _tailWatch.Count, scoreName, minScore, minBoards, onlyBuy ? "，只看高分" : "");
                UpdateTailHiddenHint();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the table and status keep their previous
                // content.
                ErrLog.Note("ScanPanel", ex);
            }
        }

        /// <summary>
        /// Reads the code that the fill methods stored in Tag; with nothing selected it does
        /// nothing.
        /// </summary>
        private void TdxJumpFromItem(ListView lv)
        {
            if (lv == null || lv.SelectedItems.Count == 0) return;
            string code = lv.SelectedItems[0].Tag as string;
            TdxJumpFromItem(code);
        }

        /// <summary>
        /// TdxJumpFromItem runs TdxActivator.Jump on a new thread so the UI is not blocked. A
        /// non-empty return string, or an exception turned into one, is shown in a message box on
        /// the UI thread; an empty string means no message.
        /// </summary>
        private void TdxJumpFromItem(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            Thread t = new Thread(() =>
            {
                string err = "";
                try
                {
                    err = TdxActivator.Jump(_cfg, code);
                }
                catch (Exception ex)
                {
                    err = "联通通达信时出错：" + ex.Message;
                }
                try
                {
                    // BeginInvoke can throw if the control's handle is gone, for example after the
                    // panel closes; the empty catch keeps that from ending the worker thread with
                    // an unhandled exception.
                    BeginInvoke((Action)(() =>
                    {
                        if (err.Length > 0)
                            MessageBox.Show(this, err, "通达信联动", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }));
                }
                catch { }
            });
            // A background thread does not keep the process alive if the window closes mid-jump.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Red marks rises and green marks falls, as in the "红涨绿跌" comments above.
        /// </summary>
        static readonly Color BuyColor = Color.FromArgb(200, 30, 30);
        static readonly Color SellColor = Color.FromArgb(0, 130, 60);
        static readonly Color HiBack = Color.FromArgb(255, 245, 200);
        static readonly Color AuctionBack = Color.FromArgb(225, 240, 255);
        static readonly Color OkBack = Color.FromArgb(220, 255, 225);
        static readonly Color NoBack = Color.FromArgb(245, 245, 245);

        static readonly string[] CloudModes = new string[] { "全部", "⚡弱转强", "1进2", "2进3", "今日精选", "N字股尾盘低吸" };

        static readonly Color RiskBack = Color.FromArgb(255, 232, 232);
        static readonly Color RiskFore = Color.FromArgb(170, 30, 30);

        private static readonly Dictionary<string, long> _bigBuy = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> _bigSell = new Dictionary<string, long>();
        private static readonly Dictionary<string, long> _bigLastAmt = new Dictionary<string, long>();

        private static readonly DateTime HistEraStart = new DateTime(2026, 10, 19);

        /// <summary>
        /// Collects the counts behind the history view's status line; Summary uses ShowAll to pick
        /// between listing every record and listing only buyable ones.
        /// </summary>
        private sealed class HistFilterInfo
        {
            public int Total;         // 总条数
            public int BuyTotal;
            public int CutMa5;        // 因为没站上 5 日线被挡掉的
            public int CutRule;
            public List<HistRec> Shown = new List<HistRec>();
            public bool Ma5On;
            public bool ShowAll;
            public int NewHigh;   // 现规则重判为高分的条数

            public string Summary()
            {
                // In show-all mode the MA5 and rule counts are left out of the text.
                if (ShowAll)
                    return "共 " + Total + " 条 · 显示全部 " + Shown.Count
                         + " 条（含待判定 / 观望中等 / 放弃低分）";
                string s = "共 " + Total + " 条 · 显示 " + Shown.Count
                         + " 条（只显示可买档：✔ 可低吸 / ✔ 高分";
                // The re-judged count appears only when it is positive.
                if (NewHigh > 0) s += " ＋ 现规则重判为高分 " + NewHigh + " 条";
                s += "）";
                // CutMa5 is reported either as rows already removed, when the MA5 filter is on, or
                // as rows the filter would remove.
                if (Ma5On) s += " · 只看站上5日线 · 挡掉 " + CutMa5 + " 条";
                else if (CutMa5 > 0) s += " · （勾上「只看站上5日线」还会再少 " + CutMa5 + " 条）";
                s += "\u3000★ 别的记录用「显示全部」看";
                return s;
            }
        }

        /// <summary>
        /// String fields start as empty strings rather than null.
        /// </summary>
        private sealed class HistRec
        {
            public string Date = "", Code = "", Name = "";
            public string Score = "", Verdict = "";
            public string BaseText = "", StopText = "", TargetText = "";
            public double Base, Stop, Target1, Amp, Today, Shrink, ClosePos, Ma20Dev;
            public bool RejudgeDone, RejudgePass;
            public string Reason = "", RejudgeWhy = "";
            public double PullPct;
            public int PullDays, Boards;
            public int NewLow = -1;
            public double Wave1; // 第一波
        }

        // ---- 缠论选股线程 ----
        private sealed class ChanPickJob
        {
            /// <summary>
            /// The scan options are copied into fields before the thread starts, so the worker
            /// reads fixed values; note the Run call passes bDiv before bLei, the reverse of the
            /// field order.
            /// </summary>
            public bool b1;
            public bool b2;
            public bool b3;
            public bool bLei;
            public bool bDiv;
            public int within;
            public int scope;
            public string scopeText;
            public List<string> watch;
            public ChanPickScan.StopFlag stopRef;
            public ScanPanel owner;
            public bool dailyFullMarket;

            /// <summary>
            /// Runs on a worker thread: ChanPickScan.Run does the scan, progress goes through
            /// owner.Post, and everything that touches controls or shared panel state is queued
            /// with BeginInvoke.
            /// </summary>
            public void Run()
            {
                try
                {
                    int eligibleTotal = ChanAlert.Data.IndustryMap.Count;
                    List<ChanPickScan.Hit> hits = ChanPickScan.Run(b1, b2, b3, bDiv, bLei, within, 600,
                        scope, watch,
                        delegate (string m) { owner.Post(m); },
                        delegate (int d, int tot)
                        {
                            // The counters are updated even after a stop request; only the
                            // progress message is skipped.
                            owner._cpDone = d;
                            owner._cpTotal = tot;
                            if (stopRef.Stopped) return;
                            // Progress is posted every 20 items, or every TailMinute items when
                            // scope is 3, plus at the end: with a step of 20 and 95 items,
                            // messages appear at 20, 40, 60, 80 and 95.
                            int mod = 20;
                            if (scope == 3) mod = TailMinute;
                            if (d % mod == 0 || d == tot) owner.Post("缠论判定 " + d + "/" + tot + " ... 想停点【停止】");
                        }, stopRef);
                    // Reads the stop flag through Take after the scan returns, so a stop that
                    // arrives at the very end is still seen.
                    bool stopped = stopRef.Take();
                    owner.BeginInvoke((Action)(() =>
                    {
                        owner.FillChanPick(hits, stopped, scopeText, b1, b2, b3, bLei, bDiv, dailyFullMarket);

                        // 全市场每日缠论选股：记下当日标记并推送；中途停止的不算
                        if (dailyFullMarket && !stopped)
                        {
                            // The eight-digit year-month-day tag goes both on the panel and into
                            // the config, and the config is saved right away. Stopped runs never
                            // record it.
                            DateTime now = DateTime.Now;
                            string dayTag = now.ToString("yyyyMMdd");
                            owner._lastCpDailyDay = dayTag;
                            if (owner._cfg != null)
                            {
                                owner._cfg.ChanPickDailyLastDay = dayTag;
                                owner._cfg.Save();
                            }

                            // A push failure is logged but does not stop the pool setup that
                            // follows.
                            try
                            {
                                if (owner.PushSink != null)
                                    owner.PushSink("北辰投研 每日全市场缠论选股", BuildDailyChanPickSummary(hits));
                            }
                            catch (Exception pex)
                            {
                                ErrLog.Note("ScanPanel.每日缠论选股推送", pex);
                            }
                        }

                        // Live tracking is seeded only from a complete run with hits; a stopped or
                        // empty run leaves the pool untouched.
                        if (hits != null && hits.Count > 0 && !stopped)
                        {
                            owner.CpSetPool(hits);
                            owner._cpLiveSince = DateTime.Now.AddSeconds(-1);

                            // 把首轮命中标记为已见，后续轮次只产出「新增」的项
                            for (int idx = 0; idx < hits.Count; idx++)
                            {
                                ChanPickScan.Hit hh = hits[idx];
                                if (hh == null) continue;
                                // The seen key joins code, numeric kind and signal time to the
                                // minute, so a signal found again later with the same code, kind
                                // and minute matches this key.
                                owner._cpSeen.Add(hh.Code + "|" + (int)hh.Kind + "|" + hh.SignalTime.ToString("yyyyMMddHHmm"));
                            }

                            if (owner._chkCpLive != null && owner._chkCpLive.Checked)
                            {
                                owner.PostCp("★ 实时盯盘已启动 —— 正在盯首轮命中的 " + owner._cpPool.Count
                                    + " 只票，每 3~5 秒重算一次，出现新买点会直接显示到表格最上面。");
                            }
                        }
                    }));
                }
                catch (Exception ex)
                {
                    owner.Post("缠论选股出错: " + ex.Message);
                }
                finally
                {
                    // The flags are cleared on the worker thread. The UI callback is queued after
                    // the result fill from the try block, and BeginInvoke runs callbacks in the
                    // order they were posted, so the buttons come back after the table is filled.
                    owner._cpBusy = false;
                    owner._cpDailyBusy = false;
                    owner._cpAutoPending = false;
                    owner.BeginInvoke((Action)(() =>
                    {
                        bool autoOn = owner._chkCpAuto != null && owner._chkCpAuto.Checked;
                        if (owner._btnCpScan != null) owner._btnCpScan.Enabled = true;
                        if (owner._btnCpStop != null) owner._btnCpStop.Enabled = false;
                        if (!dailyFullMarket)
                        {
                            if (autoOn && owner._lblCpStat != null)
                            {
                                // For auto mode the next round time is now plus the configured
                                // seconds, or 60 if that control does not exist; daily full-market
                                // runs skip this label.
                                int sec = owner._nCpAutoSec == null ? 60 : (int)owner._nCpAutoSec.Value;
                                owner._lblCpStat.Text = owner._cpLastSummary
                                    + (string.IsNullOrEmpty(owner._cpLastSummary) ? "" : "    ")
                                    + "｜下一轮 " + DateTime.Now.AddSeconds(sec).ToString("HH:mm:ss")
                                    + "（每 " + sec + " 秒一轮）";
                            }
                        }
                    }));
                }
            }
        }

        // ---- 筹码集中选股线程 ----
        private sealed class StartupJob
        {
            public ChanPickScan.StopFlag sr;
            public ScanPanel owner;

            /// <summary>
            /// Gets every code from ZtHistory.AllCodes; if that throws, codes stays null and is
            /// passed on as null. Progress is posted every TailMinute items and at the end, and the
            /// finally block clears _suBusy and resets both buttons on the UI thread.
            /// </summary>
            public void Run()
            {
                try
                {
                    List<string> codes = null;
                    try { codes = ZtHistory.AllCodes(); } catch { }
                    List<StartupScan.Hit> hits = StartupScan.Run(codes,
                        delegate(string m) { owner.Post(m); },
                        delegate(int d, int tot)
                        {
                            if (sr.Stopped) return;
                            if (d % TailMinute == 0 || d == tot) owner.Post("扫 " + d + "/" + tot + " ...");
                        }, sr);
                    // The stop state is read once here and passed to FillStartup, so the result
                    // display knows whether the run was cut short.
                    bool stopped = sr.Take();
                    owner.BeginInvoke((Action)(() => owner.FillStartup(hits, stopped)));
                }
                catch (Exception ex)
                {
                    owner.Post("筹码集中选股出错: " + ex.Message);
                }
                finally
                {
                    owner._suBusy = false;
                    owner.BeginInvoke((Action)(() =>
                    {
                        if (owner._btnSuScan != null) owner._btnSuScan.Enabled = true;
                        if (owner._btnSuStop != null) owner._btnSuStop.Enabled = false;
                    }));
                }
            }
        }

        // ---- 5+108 扫描线程 ----
        private sealed partial class Ma108Job
        {
            public int days;
            public ScanPanel owner;

            /// <summary>
            /// Runs the 5+108 scan on a worker thread, wrapping the hits in a Ma108Result and
            /// queuing its ShowHits on the UI thread. On failure it logs the error, then posts the
            /// message, clears _ma108Busy and re-enables the scan button on the UI thread.
            /// </summary>
            public void Run()
            {
                try
                {
                    Ma108Result result = new Ma108Result();
                    result.job = this;
                    // Records the current activity with CrashGuard before the long scan starts.
                    CrashGuard.SetActivity("5+108扫描");
                    result.hits = Ma108Scan.Run(days,
                        delegate (string m) { owner.PostMa108(m); },
                        delegate (int d, int tot)
                        {
                            // The percent uses integer division: 37 of 150 gives 3700 / 150 = 24%;
                            // a zero total shows 0 and avoids dividing by zero.
                            if (d % TailMinute == 0 || d == tot)
                                owner.PostMa108("判定 " + d + "/" + tot + "（" + (tot > 0 ? (d * 100 / tot).ToString() : "0") + "%）...");
                        }, null, 12, true);
                    owner.BeginInvoke(new Action(result.ShowHits));
                }
                catch (Exception ex)
                {
                    ErrLog.Note("ScanPanel.Ma108Scan", ex);
                    owner.BeginInvoke((Action)(() =>
                    {
                        owner.PostMa108("扫描出错：" + ex.Message + "（详情在 crash.log）");
                        owner._ma108Busy = false;
                        if (owner._btnMa108Scan != null) owner._btnMa108Scan.Enabled = true;
                    }));
                }
            }

            internal sealed partial class Ma108Result
            {
                /// <summary>
                /// Holds a back-reference to the job, giving ShowHits access to the job's fields,
                /// including owner, alongside the hits.
                /// </summary>
                public Ma108Job job;
                public List<Ma108Scan.Hit> hits;
            }
        }
    }
}
