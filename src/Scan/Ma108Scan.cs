/*
 * Screens main-board and ChiNext stocks for a recent upward cross of the 5-day moving average over
 * the 108-day moving average, where the close has not dropped below the 108-day line since that
 * cross. Run takes the code list from the market snapshot and starts worker threads that share one
 * index counter. Each worker loads daily bars and passes them to One, which calls OneCore for the
 * moving averages, the cross search and the hold check, then replaces the name and price from a
 * live quote. Hits are gathered under one lock and sorted by cross date.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 5日×108日·金叉扫描：前一根 5日均线 ≤ 108日均线，当根 5日 > 108日（刚金叉），
    /// 收盘全程站在 108 日均线之上（MinAbovePct ≥ 0）。
    /// 只在最近 crossWithin 根内向前找最近一次金叉。
    /// </summary>
    public static class Ma108Scan
    {
        /// <summary>
        /// One result per matching code, filled by OneCore; Name stays empty unless One gets a live
        /// quote that carries a name.
        /// </summary>
        public class Hit
        {
            public string Code = "";
            public string Name = "";
            public DateTime CrossTime;
            /// <summary>
            /// Bars between the cross bar and the latest bar, so it is 0 when the latest bar is
            /// itself the cross.
            /// </summary>
            public int DaysSince;

            public double CrossClose;       // 金叉日收盘
            public double Close;            // 最新收盘
            public double Ma5;              // 当前5日均线
            public double Ma108;            // 当前108日均线
            public double AbovePct;         // 最新收盘高于108日均线 %
            public double GainPct;          // 从金叉日至今涨幅 %
            public double MinAbovePct;      // 金叉后收盘高于 108 日均线的最低百分比
            public int PullbackDays;        // 金叉后收盘低于前一日收盘的天数
            public double VolRatio;         // 金叉日起至多3日均量 / 前20日均量
            public double BaseAmp;          // 前20日振幅 %
            public string KindText = "";    // 刚金叉 / 回踩不破 / 直接上攻
        }

        /// <summary>
        /// 扫描全市场（沪深主板+创业板）
        /// - 日线不足 110 根的剔除
        /// </summary>
        public static List<Hit> Run(int crossWithin,
            Action<string> log, Action<int, int> progress, PtPickScan.StopFlag stop)
        {
            // Uses 6 threads with fast mode off, so suspended or unquoted codes are still scanned.
            return Run(crossWithin, log, progress, stop, 6, false);
        }

        /// <summary>
        /// threads：并行线程数（默认 6）；fast：快速模式（仅跳停牌/无报价）。
        /// </summary>
        public static List<Hit> Run(int crossWithin,
            Action<string> log, Action<int, int> progress, PtPickScan.StopFlag stop,
            int threads, bool fast)
        {
            DateTime t0 = DateTime.Now;
            // A window below 1 falls back to 30 bars, and the thread count is kept between 1 and
            // 24 (below 1 becomes 6).
            if (crossWithin < 1) crossWithin = 30;
            if (threads < 1) threads = 6;
            if (threads > 24) threads = 24;

            // ---------- 名单: 7709 实时全市场快照 ----------
            Dictionary<string, Tdx7709.Snap> snap = null;
            // A snapshot exception is logged and handled the same way as an empty snapshot, so the
            // scan returns no hits.
            try { snap = MarketSnapshot.All(); } catch (Exception e) { ErrLog.Note("Ma108Scan.Snapshot", e); }
            if (snap == null || snap.Count == 0)
            {
                if (log != null) log("拿不到全市场名单（7709 快照失败），本次不扫。");
                return new List<Hit>();
            }

            List<string> pool = new List<string>(snap.Count);
            int skipped = 0;
            foreach (KeyValuePair<string, Tdx7709.Snap> it in snap)
            {
                // Codes outside the three prefixes are dropped without counting; skipped only
                // counts fast-mode codes with a non-positive price.
                string c = it.Key;
                // 仅 沪深主板 + 创业板 ; 去掉科创板/北交所 和 指数 等
                if (!(c.StartsWith("sh60") || c.StartsWith("sz00") || c.StartsWith("sz30"))) continue;
                // 快速模式才跳停牌/无报价
                if (fast && it.Value.Price <= 0) { skipped++; continue; }
                pool.Add(c);
            }
            if (log != null) log("名单: 7709 全市场快照 " + snap.Count + " 只"
                + "，沪深主板+创业板留 " + pool.Count + " 只"
                + "（已排科创板/北交所/指数" + (fast ? "，另跳过停牌/无报价 " + skipped + " 只" : "") + "）");

            // ---------- 并行扫 ----------
            int nidx = 0, done = 0;
            object lk = new object();
            List<Hit> bag = new List<Hit>();
            int noData = 0, tooShort = 0;

            // Worker loop: each pass claims the next pool index under lk, so every code is scanned
            // by exactly one thread, and the loop ends on a stop request or when the pool runs
            // out.
            System.Threading.ThreadStart close = () =>
            {
                for (; ; )
                {
                    if (stop != null && stop.Stopped) return;
                    int i;
                    lock (lk) { i = nidx; nidx++; }
                    if (i >= pool.Count) return;
                    string c = pool[i];
                    try
                    {
                        // Asks for 175 daily bars; fewer than 110 is counted as too short, which
                        // matches the minimum OneCore needs for a 108-day average plus a cross.
                        List<Bar> bars = MarketData.GetKline(c, Period.Day, 175);
                        if (bars == null || bars.Count < 110)
                        { lock (lk) { tooShort++; } continue; }
                        Hit h = One(c, bars, crossWithin);
                        if (h != null) lock (lk) { bag.Add(h); }
                    }
                    catch { lock (lk) { noData++; } }
                    lock (lk) { done++; }
                    // The progress callback runs on the worker thread, not on the caller's thread.
                    if (progress != null) progress(done, pool.Count);
                }
            };

            List<Thread> threadsList = new List<Thread>();
            // Background threads do not keep the process alive if the app closes during a scan.
            for (int t = 0; t < threads; t++) { Thread th = new Thread(close); th.IsBackground = true; threadsList.Add(th); }
            for (int t = 0; t < threadsList.Count; t++) threadsList[t].Start();
            // Each Join waits at most 600000 ms (10 minutes).
            for (int t = 0; t < threadsList.Count; t++) { try { threadsList[t].Join(600000); } catch { } }
            List<Hit> result;
            // Copies the bag under the lock so the sort works on its own list.
            lock (lk) { result = new List<Hit>(bag); }
            // Most recent cross first.
            result.Sort((a, b) => b.CrossTime.CompareTo(a.CrossTime));
            if (log != null)
            {
                double sec = (DateTime.Now - t0).TotalSeconds;
                log("扫完 " + pool.Count + " 只（日线不足 " + tooShort + " / 取数失败 " + noData + "），命中 " + result.Count + " 只，耗时 " + sec.ToString("F0") + " 秒");
            }
            return result;
        }

        public static Hit One(string code, List<Bar> bars, int crossWithin)
        {
            if (bars == null) return null;
            // Uses the latest bar as the current one.
            Hit h = OneCore(code, bars, crossWithin, bars.Count - 1);
            if (h == null) return null;
            // 用实时报价刷新名称和现价
            try
            {
                Quote q = MarketData.GetQuote(code);
                if (q != null && q.Valid)
                {
                    if (!string.IsNullOrEmpty(q.Name)) h.Name = q.Name;
                    // Only Name and Close are replaced; AbovePct, GainPct and the other values
                    // keep what OneCore computed from the bars.
                    if (q.Price > 0) h.Close = q.Price;
                }
            }
            catch { }
            return h;
        }

        /// <summary>
        /// 核心计算：把第 upto 根 K 线（含）视作最新一根：
        /// · 算 5日/ 108 日均线（独立保存 ma5[]/ma108[]）
        /// · 在最近 crossWithin 根内从新往旧找最近一次 5日上穿108日
        /// · 金叉那根及之后每根收盘都 >= 108 均线 → 命中；否则 null
        /// </summary>
        public static Hit OneCore(string code, List<Bar> bars, int crossWithin, int upto)
        {
            if (bars == null || upto < 0) return null;
            // upto is inclusive and clipped to the bar count, so only bars 0..upto are used; for
            // example upto 99 gives 100 bars and returns null.
            int total = upto + 1;
            if (total > bars.Count) total = bars.Count;
            if (total < 110) return null;

            int n = total;
            double[] ma5 = new double[n];
            double[] ma108 = new double[n];

            double sum5 = 0, sum108 = 0;
            // Rolling sums: each close is added and the close 5 or 108 bars back is removed. ma5
            // is filled from index 4 and ma108 from index 107, and earlier entries stay 0, which
            // the > 0 checks below rely on.
            for (int i = 0; i < n; i++)
            {
                sum5 += bars[i].Close;
                sum108 += bars[i].Close;
                if (i >= 5) sum5 -= bars[i - 5].Close;
                if (i >= 108) sum108 -= bars[i - 108].Close;
                if (i >= 4) ma5[i] = sum5 / 5.0;
                if (i >= 107) ma108[i] = sum108 / 108.0;
            }

            int gd = -1;
            // Bounds the search window and keeps i-1 at 108 or more, where ma108 is set. With 175
            // bars and a window of 30, lo is 144, so bars 174 down to 145 are tested.
            int lo = Math.Max(108, n - 1 - crossWithin);
            for (int i = n - 1; i > lo; i--)
            {
                // Cross rule: the 5-day average is at or below the 108-day average on the previous
                // bar and strictly above it on this bar. The scan runs newest to oldest, so the
                // first match is the latest cross.
                if (ma108[i - 1] > 0 && ma5[i - 1] > 0 && ma5[i - 1] <= ma108[i - 1] && ma5[i] > ma108[i])
                {
                    gd = i;
                    break;
                }
            }
            if (gd < 0) return null;

            // 从金叉那根到最新根：每根收盘都必须 >= 108日均线
            double minAbovePct = double.MaxValue;
            int pbDays = 0;
            for (int i = gd; i < n; i++)
            {
                // A single close below the 108-day average anywhere from the cross bar to the
                // latest bar rejects the stock.
                if (ma108[i] <= 0 || bars[i].Close < ma108[i]) return null;
                double pct = (bars[i].Close - ma108[i]) / ma108[i] * 100.0;
                if (pct < minAbovePct) minAbovePct = pct;
                // Counts bars after the cross that closed lower than the bar before them.
                if (i > gd && bars[i].Close < bars[i - 1].Close) pbDays++;
            }

            Hit h = new Hit();
            h.Code = code;
            h.CrossTime = bars[gd].Time;
            h.DaysSince = n - 1 - gd;
            h.CrossClose = bars[gd].Close;
            h.Close = bars[n - 1].Close;
            h.Ma5 = ma5[n - 1]; h.Ma108 = ma108[n - 1];
            h.AbovePct = (h.Close - h.Ma108) / h.Ma108 * 100.0;
            h.GainPct = (h.Close - h.CrossClose) / h.CrossClose * 100.0;
            h.MinAbovePct = minAbovePct;

            // 前20日基期
            double hh = 0, ll = double.MaxValue, vol = 0; int no = 0;
            // Base window is up to 20 bars just before the cross bar, with the cross bar itself
            // excluded.
            int s = Math.Max(1, gd - 20);
            for (int i = s; i < gd; i++)
            {
                if (bars[i].High > hh) hh = bars[i].High;
                if (bars[i].Low > 0 && bars[i].Low < ll) ll = bars[i].Low;
                vol += bars[i].Volume; no++;
            }
            // Range as a percent of the low; for example a high of 11 and a low of 10 gives 10.
            // Without a usable low the value is 0.
            h.BaseAmp = no > 0 && ll > 0 ? (hh - ll) / ll * 100.0 : 0;
            double avgVol = no > 0 ? vol / no : 0;
            double vv = 0; int vn = 0;
            // Averages the cross bar and up to two bars after it. If that average is 1500 and the
            // base average is 1000, VolRatio is 1.5.
            for (int i = gd; i <= Math.Min(n - 1, gd + 2); i++) { vv += bars[i].Volume; vn++; }
            h.VolRatio = avgVol > 0 && vn > 0 ? vv / vn / avgVol : 0;
            h.PullbackDays = pbDays;
            // A cross 0 or 1 bars old is labelled just crossed. An older cross is labelled as a
            // held pullback if any close fell, and as a straight climb if none did.
            h.KindText = h.DaysSince <= 1 ? "刚金叉" : (pbDays > 0 ? "回踩不破" : "直接上攻");
            return h;
        }
    }
}
