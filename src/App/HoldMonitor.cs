/*
 * Watches the saved holdings on a 30-second UI timer and raises stop-loss, target and
 * floating-loss alerts. Each timer tick, and each CheckNow call, hands DoCheck to a background
 * thread. The _busy flag keeps rounds from overlapping. DoCheck loads the list and refreshes
 * quotes. On a trading day it compares each item against its thresholds, sends alerts through
 * PushSink and posts a round summary through StatusSink. Each alert kind is gated by the item's
 * Fired check for that tag and today's date, marked afterwards, and new marks are written back
 * with Holdings.MergeFired. On a closed day only quotes are refreshed. BuildSummary is a separate
 * static text report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>持仓前台监控。</summary>
    public class HoldMonitor
    {
        /// <summary>
        /// Receives (title, body) for each alert. It is called from the background check thread, so
        /// a UI handler must marshal to the UI thread itself; Push swallows any exception it
        /// throws.
        /// </summary>
        public Action<string, string> PushSink;
        /// <summary>
        /// Receives one-line status text, also from the background thread; Post swallows any
        /// exception it throws.
        /// </summary>
        public Action<string> StatusSink;
        /// <summary>
        /// Floating-loss threshold in percent. The LOSS alert only runs while this is negative;
        /// with -7 it fires once ProfitPct is -7.00 or lower.
        /// </summary>
        public double LossAlertPct = -7.0;
        private AppConfig _cfg;
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Tick sets this before starting a check thread and the thread's finally block clears it;
        /// it is volatile because the UI thread reads it and the worker writes it.
        /// </summary>
        private volatile bool _busy;
        private DateTime _lastCheck = DateTime.MinValue;
        private int _checkCount;
        /// <summary>
        /// Counts consecutive closed-market rounds for the status text; DoCheck resets it to zero
        /// on the first open round.
        /// </summary>
        private int _skippedClosed;      // 开市检查跳过的次数

        /// <summary>
        /// Closed-day path: copies price, previous close and change onto the in-memory items
        /// without evaluating any alert or saving; failures go to ErrLog instead of the status
        /// line.
        /// </summary>
        private void RefreshQuotesOnly(System.Collections.Generic.List<ChanAlert.Scan.Holdings.Item> list)
        {
            try
            {
                // Codes are de-duplicated so a stock held in several rows is requested once; items
                // with an empty code are left out.
                System.Collections.Generic.List<string> codes = new System.Collections.Generic.List<string>();
                foreach (ChanAlert.Scan.Holdings.Item it in list)
                    if (!string.IsNullOrEmpty(it.Code) && !codes.Contains(it.Code)) codes.Add(it.Code);
                if (codes.Count == 0) return;
                var quotes = ChanAlert.Data.MarketData.GetQuotes(codes);
                if (quotes == null) return;
                for (int i = 0; i < list.Count; i++)
                {
                    var it = list[i]; ChanAlert.Data.Quote q;
                    // Items whose code is missing from the result, or whose quote is not Valid,
                    // keep their previous values and HasQuote flag.
                    if (quotes.TryGetValue(it.Code, out q) && q != null && q.Valid)
                    {
                        it.Price     = q.Price;
                        it.PreClose  = q.PreClose;
                        it.ChangePct = q.ChangePct;
                        it.HasQuote  = true;
                        // A name from the quote only fills a blank name and never replaces one
                        // already set.
                        if (string.IsNullOrEmpty(it.Name) && !string.IsNullOrEmpty(q.Name)) it.Name = q.Name;
                    }
                }
            } catch (Exception ex) { ChanAlert.Core.ErrLog.Note("HoldMonitor.RefreshQuotesOnly", ex); }
        }

        public HoldMonitor(AppConfig cfg) { _cfg = cfg; }

        public void Start()
        {
            // Calling Start twice does nothing; Stop clears the field so a later Start creates a
            // fresh timer.
            if (_timer != null) return;
            _timer = new System.Windows.Forms.Timer();
            // A Windows Forms timer raises Tick on the UI thread, which is why Tick moves the work
            // onto a worker thread.
            _timer.Interval = 30000; // 30 秒一轮
            _timer.Tick += delegate { Tick(); };
            _timer.Start();
        }

        public void Stop()
        {
            if (_timer != null) { _timer.Stop(); _timer = null; }
        }

        public void CheckNow()
        {
            Tick();
        }

        private void Tick()
        {
            // Drops this tick entirely while the previous round is still running, so slow quote
            // fetches never stack up threads; CheckNow is skipped the same way.
            if (_busy) return;
            _busy = true;
            new Thread(new ThreadStart(delegate
            {
                // Any exception escaping DoCheck is discarded, and finally always clears _busy so
                // later ticks can run.
                try { DoCheck(); } catch { }
                finally { _busy = false; }
            })) { IsBackground = true, Name = "HoldMonitor" }.Start();
        }

        private void Post(string s) { if (StatusSink != null) try { StatusSink(s); } catch { } }
        private void Push(string title, string body) { if (PushSink != null) try { PushSink(title, body); } catch { } }

        private void DoCheck()
        {
            List<Holdings.Item> list = Holdings.Load();
            // Incremented before the empty check, so the round number in the status text also
            // counts rounds that found no holdings.
            _checkCount++;
            if (list.Count == 0) { Post("持仓为空（可在【持仓】里添加买过的票）"); return; }
            // 非交易日不触发止损/目标价提醒
            bool open = false;
            // If the trading-day query throws, open stays false and the round takes the quote-only
            // path.
            try { open = MarketData.MarketOpenToday(); } catch { }
            if (!open)
            {
                _skippedClosed++;
                Post("今天没有开市（休市或还没开盘）—— 只刷新持仓行情，不发止损/目标提醒（已跳过 " + _skippedClosed + " 次）");
                RefreshQuotesOnly(list);
                return;
            }
            _skippedClosed = 0;
            // Built the same way as in RefreshQuotesOnly; unlike there, a failed fetch is reported
            // on the status line and ends the round.
            List<string> codes = new List<string>();
            foreach (Holdings.Item it in list)
                if (!string.IsNullOrEmpty(it.Code) && !codes.Contains(it.Code)) codes.Add(it.Code);
            Dictionary<string, Quote> quotes = null;
            try { quotes = MarketData.GetQuotes(codes); }
            catch (Exception ex) { Post("持仓行情取不到: " + ex.Message); return; }
            if (quotes == null) { Post("持仓行情取不到"); return; }
            DateTime today = DateTime.Now.Date;
            int fired = 0;
            bool changed = false;           // 有没有新的"已提醒"要写回
            StringBuilder log = new StringBuilder();
            foreach (Holdings.Item it in list)
            {
                Quote q;
                // Items without a valid quote are skipped for every alert.
                if (!quotes.TryGetValue(it.Code, out q) || !q.Valid) continue;
                it.Price = q.Price; it.PreClose = q.PreClose; it.ChangePct = q.ChangePct;
                it.HasQuote = true;
                if (string.IsNullOrEmpty(it.Name) && !string.IsNullOrEmpty(q.Name)) it.Name = q.Name;
                // The four checks are independent, so one item can fire several in a round. A
                // price of 12.5 with Target1 10 and Target2 12 fires both T1 and T2. A threshold
                // of 0 or less disables its check.
                if (it.StopPrice > 0 && it.Price <= it.StopPrice && !it.Fired("STOP", today))
                {
                    Push("⚠ 跌破止损价", BuildBody(it, "现价 " + it.Price.ToString("F2") + " 跌破止损价 " + it.StopPrice.ToString("F2")));
                    it.MarkFired("STOP", today); changed = true; fired++;
                }
                if (it.Target1 > 0 && it.Price >= it.Target1 && !it.Fired("T1", today))
                {
                    Push("✔ 到目标价1", BuildBody(it, "现价 " + it.Price.ToString("F2") + " 到第一目标 " + it.Target1.ToString("F2")));
                    it.MarkFired("T1", today); changed = true; fired++;
                }
                if (it.Target2 > 0 && it.Price >= it.Target2 && !it.Fired("T2", today))
                {
                    Push("✔ 到目标价2", BuildBody(it, "现价 " + it.Price.ToString("F2") + " 到第二目标 " + it.Target2.ToString("F2")));
                    it.MarkFired("T2", today); changed = true; fired++;
                }
                // Requires a positive cost, so holdings without one never raise the floating-loss
                // alert.
                if (LossAlertPct < 0 && it.Cost > 0 && it.ProfitPct <= LossAlertPct && !it.Fired("LOSS", today))
                {
                    Push("⚠ 持仓浮亏超 " + LossAlertPct.ToString("F0") + "%", BuildBody(it, "浮亏 " + it.ProfitPct.ToString("F2") + "%"));
                    it.MarkFired("LOSS", today); changed = true; fired++;
                }
                if (log.Length < 200) log.Append(it.Name).Append(' ').Append(it.Price.ToString("F2")).Append(' ').Append(it.ProfitPct >= 0 ? "+" : "").Append(it.ProfitPct.ToString("F2")).Append("%  ");
            }
            // Writes back only when a new mark was set; a failing write is ignored and the round
            // still reports its alerts.
            if (changed) { try { Holdings.MergeFired(list); } catch { } }
            _lastCheck = DateTime.Now;
            // The count is list.Count, which includes items that got no quote this round.
            Post(string.Format("持仓监控 · 第{0}轮 · {1} 只 · {2}", _checkCount, list.Count, (fired > 0 ? "触发 " + fired + " 条提醒" : "无触发")));
        }

        /// <summary>
        /// Alert text, built line by line: the name (or the code when unnamed) with the prefix-free
        /// code, then the trigger line. Cost and percentage follow when a cost is set, and quantity
        /// and amount only when quantity and cost are both positive. A timestamp ends it.
        /// </summary>
        private string BuildBody(Holdings.Item it, string what)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[持仓] ").Append(string.IsNullOrEmpty(it.Name) ? it.Code : it.Name).Append(' ').Append(ShortCode(it.Code));
            sb.AppendLine();
            sb.AppendLine(what);
            if (it.Cost > 0) sb.AppendLine(string.Format("成本 {0:F2} · 浮动 {1}{2:F2}%", it.Cost, it.ProfitPct >= 0 ? "+" : "", it.ProfitPct));
            if (it.Qty > 0 && it.Cost > 0) sb.AppendLine(string.Format("数量 {0} 股 · 浮动盈亏 {1}{2:F0} 元", it.Qty, it.ProfitAmt >= 0 ? "+" : "", it.ProfitAmt));
            sb.Append(DateTime.Now.ToString("MM-dd HH:mm:ss"));
            return sb.ToString();
        }

        /// <summary>
        /// Strips a two-letter sh, sz or bj prefix in any letter case, so "SZ000001" gives
        /// "000001"; codes of two characters or fewer and other prefixes come back unchanged.
        /// </summary>
        private static string ShortCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            if (code.Length > 2)
            {
                string p = code.Substring(0, 2).ToLowerInvariant();
                if (p == "sh" || p == "sz" || p == "bj") return code.Substring(2);
            }
            return code;
        }

        /// <summary>
        /// Static report over a list whose quotes are already filled in. Only items with HasQuote
        /// and a positive cost add to the totals, each weighted by Qty.
        /// </summary>
        public static string BuildSummary(System.Collections.Generic.List<ChanAlert.Scan.Holdings.Item> list)
        {
            if (list == null || list.Count == 0) return "（没有持仓）";
            double totalCost = 0, totalVal = 0;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (ChanAlert.Scan.Holdings.Item it in list)
            {
                sb.Append(string.Format("{0,-10} {1,-10} ", it.Code, it.Name));
                if (it.HasQuote)
                {
                    sb.Append(string.Format("现价{0,8:F2}  浮动{1}{2,6:F2}%",
                        it.Price, it.ProfitPct >= 0 ? "+" : "", it.ProfitPct));
                    if (it.Cost > 0) { totalCost += it.Cost * it.Qty; totalVal += it.Price * it.Qty; }
                }
                else sb.Append("（没有行情）");
                sb.AppendLine();
            }
            if (totalCost > 0)
            {
                // Cost 10 × 100 shares at price 11 gives totalCost 1000 and totalVal 1100, so tot
                // = 100 / 1000 × 100 = +10.00%. The totalCost guard avoids dividing by zero when
                // no item qualified or every quantity is 0.
                double tot = (totalVal - totalCost) / totalCost * 100.0;
                sb.AppendLine();
                sb.AppendLine(string.Format("合计  成本 {0:F0} 元   市值 {1:F0} 元   浮动 {2}{3:F2}%   ({4}{5:F0} 元)",
                    totalCost, totalVal, tot >= 0 ? "+" : "", tot,
                    totalVal - totalCost >= 0 ? "+" : "", totalVal - totalCost));
            }
            return sb.ToString();
        }
    }
}
