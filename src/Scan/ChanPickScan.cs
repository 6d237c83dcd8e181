/*
 * Builds a pool of stock codes from recent limit-up records, a watch list or the whole market,
 * runs ChanEngine on each one's daily bars across several worker threads, and returns the newest
 * selected buy signal per stock. Run and Scan both wrap RunCore inside MarketData.RealtimeScope.
 * RunCore builds the pool, fills a shared cursor, and lets each worker call One until the pool is
 * used up or the StopFlag is set. One skips codes with too few or stale bars and records them as
 * ShortMark entries. RunCore then turns those entries into ⚠ log lines and returns hits sorted by
 * age.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.Scan
{
    // ============================================================
    //  缠论 选股扫描
    //
    //  候选池（近期涨停 / 自选 / 全市场）里的每只票跑一遍 ChanEngine（日线），
    //  报最近出现的买点。
    //
    //  可以勾的买点（只扫 A 股日线）：
    //      一买 / 二买 / 三买 / 底背驰
    //      类二买      一买之后的向下笔低点都不破一买低点
    //
    //  输出：买点·日 / 距现在几根日线 / 从哪来的 / 提示文字。
    // ============================================================
    public static class ChanPickScan
    {
        /// <summary>
        /// Scope selectors for RunCore: ScopeBoth runs both the limit-up branch and the watch-list
        /// branch, and ScopeAll uses only the market list, ignoring the watch list.
        /// </summary>
        public const int ScopeZt    = 0;
        public const int ScopeWatch = 1;
        public const int ScopeBoth  = 2;
        public const int ScopeAll   = 3;

        // 日线少于这么多根的票跳过。
        public const int BarFloor = 60;

        //涨停股池的时间范围：最近这么多根真实交易日内见过的所有票。
        public const int ZtWindowTradeDays = 15;

        // ---------------- 候选池 ----------------
        public static System.Collections.Generic.List<string> MarketCodes(Action<string> log, StopFlag stop)
        {
            // Rows are kept in the order the ranking returns them (by changepercent), with
            // duplicates dropped via seen.
            var codes = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>();
            try
            {
                // At most 56 pages of 100 rows each, so at most 5,600 codes; an empty or null page
                // ends the loop early.
                for (int p = 1; p <= 56; p++)
                {
                    // Returning null rather than the partial list lets RunCore tell "stopped"
                    // apart from "market list empty" and abort the pass.
                    if (stop != null && stop.Stopped) return null;
                    // Logs on pages 1, 11, 21, 31, 41 and 51 only.
                    if (log != null && p % 10 == 1) log("取全市场名单 " + p + "/56 页 ...");
                    List<MktRow> page = MarketRank.FetchPage(p, 100, "changepercent", false);
                    if (page == null || page.Count == 0) break;
                    for (int k = 0; k < page.Count; k++)
                    {
                        string c = page[k].Code;
                        // Codes shorter than 8 characters are dropped as well as repeats.
                        if (string.IsNullOrEmpty(c) || c.Length < 8 || seen.Contains(c)) continue;
                        seen.Add(c); codes.Add(c);
                    }
                }
            }
            catch { }
            // Any exception from a page fetch ends the loop, and the codes gathered so far are
            // returned, not null.
            return codes;
        }

        // ---------------- 一次扫描 ----------------
        public static List<Hit> Run(bool wantBuy1, bool wantBuy2, bool wantBuy3,
                                    int withinBars, int poolCap, int scope,
                                    List<string> watch, Action<string> log, Action<int, int> progress,
                                    StopFlag stop)
        {
            // Same scan with the bottom-divergence and LeiBuy2 gates both off.
            return Run(wantBuy1, wantBuy2, wantBuy3, false, false, withinBars, poolCap, scope, watch, log, progress, stop);
        }

        // 重载：多接底背驰 / 类二买这两扇门（wantBottomDiv / wantLeiBuy2）。
        public static List<Hit> Run(bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv, bool wantLeiBuy2,
                                    int withinBars, int poolCap, int scope,
                                    List<string> watch, Action<string> log, Action<int, int> progress,
                                    StopFlag stop)
        {
            // The scope object is disposed as soon as RunCore returns, so the whole scan,
            // including all worker threads, runs inside it.
            using (MarketData.RealtimeScope())
            return RunCore(wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2,
                           withinBars, poolCap, scope, watch, log, progress, stop);
        }

        /// <summary>
        /// shared, when given, is the single engine every worker uses; when null, each worker makes
        /// its own ChanEngine. bag, nidx and done are guarded by lk.
        /// </summary>
        static List<Hit> RunCore(bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv, bool wantLeiBuy2,
                                    int withinBars, int poolCap, int scope,
                                    List<string> watch, Action<string> log, Action<int, int> progress,
                                    StopFlag stop, ChanEngine shared = null)
        {
            var bag = new List<Hit>();
            var pool = new List<string>();
            var seen = new HashSet<string>();
            // A later branch may overwrite the label, e.g. a limit-up code that is also in the
            // watch list ends up tagged 自选.
            var fromOf = new Dictionary<string, string>();   // 代码 → 从哪来的（只报个名头，不加任何评分）

            string poolDesc = "";

            // 0) 近期涨停过的：先实时扫，扫不到再用本地涨停库。
            if (scope == ScopeZt || scope == ScopeBoth)
            {
                var src = new List<string>();
                try
                {
                    List<ZtRecord> recs = null;
                    try
                    {
                        // Live results carry only one board count, so both Boards and MaxBoards
                        // are set from it, and Name is left empty for the quote lookup in One to
                        // fill.
                        var live = FastZtScan.Scan(ZtWindowTradeDays, true, log);
                        if (live != null && live.Count > 0)
                        {
                            recs = new List<ZtRecord>(live.Count);
                            for (int i = 0; i < live.Count; i++)
                            {
                                var z = live[i];
                                if (z == null || string.IsNullOrEmpty(z.Code)) continue;
                                var rec = new ZtRecord();
                                rec.Date = z.Date;
                                rec.Code = z.Code;
                                rec.Name = "";
                                rec.Boards = z.Boards;
                                rec.MaxBoards = z.Boards;
                                rec.Reason = "实时扫描";
                                recs.Add(rec);
                            }
                        }
                    }
                    catch (Exception ex) { ErrLog.Note("ChanPickScan.实时池", ex); }
                    // Falls back to the local history both when the live scan threw and when it
                    // returned nothing.
                    if (recs == null || recs.Count == 0)
                    {
                        if (log != null) log("实时扫不到涨停池，改用本地涨停库");
                        recs = ZtHistory.RecentStocksTradeDays(ZtWindowTradeDays);
                    }
                    // Highest MaxBoards first, then highest Boards, so poolCap keeps the
                    // strongest: (3,1),(5,2),(5,4) sorts to (5,4),(5,2),(3,1).
                    recs.Sort((a, b) => a.MaxBoards == b.MaxBoards
                        ? b.Boards.CompareTo(a.Boards) : b.MaxBoards.CompareTo(a.MaxBoards));
                    for (int i = 0; i < recs.Count; i++)
                    {
                        string c = recs[i].Code;
                        if (string.IsNullOrEmpty(c) || seen.Contains(c)) continue;
                        seen.Add(c); src.Add(c);
                    }
                }
                catch { }
                // Trimmed codes are removed from seen so the watch-list branch can still add them.
                // With poolCap 600 and 750 codes, entries 600 to 749 are freed; poolCap ≤ 0 means
                // no cap.
                if (poolCap > 0 && src.Count > poolCap) { for (int i = poolCap; i < src.Count; i++) seen.Remove(src[i]); src = src.GetRange(0, poolCap); }
                for (int i = 0; i < src.Count; i++) { pool.Add(src[i]); fromOf[src[i]] = "涨停过"; }
                poolDesc = "近期涨停过的 " + src.Count + " 只";
            }

            // 1) 自选：放在【最前面】。
            if (scope == ScopeWatch || scope == ScopeBoth)
            {
                // front collects only watch codes not already in the pool, in watch-list order.
                var front = new List<string>();
                if (watch != null)
                    for (int i = 0; i < watch.Count; i++)
                    {
                        string c = watch[i];
                        if (string.IsNullOrEmpty(c)) continue;
                        // A watch code already pulled in by the limit-up branch keeps its place in
                        // the pool and only gets relabeled; it is not moved to the front.
                        if (fromOf.ContainsKey(c)) { fromOf[c] = "自选"; continue; }
                        if (!seen.Contains(c)) { seen.Add(c); front.Add(c); }
                    }
                // Inserting at 0 from the last element backwards keeps the watch order: front
                // [A,B,C] inserts C, then B, then A, giving A,B,C ahead of the limit-up codes.
                for (int i = front.Count - 1; i >= 0; i--) { pool.Insert(0, front[i]); fromOf[front[i]] = "自选"; }
                // wn counts only newly added codes, so relabeled overlaps are not included in the
                // description.
                int wn = front.Count;
                poolDesc = scope == ScopeWatch ? "我的自选 " + wn + " 只" : poolDesc + " + 自选 " + wn + " 只";
            }

            // 2) 全部
            if (scope == ScopeAll)
            {
                if (log != null) log("正在取全市场名单（约 56 页, 1 分钟内）... 想停在右上角点【停止】");
                var all = MarketCodes(log, stop);
                // null means the user stopped during the list download, and this pass returns no
                // hits.
                if (all == null)
                {
                    if (log != null) log("已停止（名单还没拉完, 这一遍没有结果）。");
                    return bag;
                }
                for (int i = 0; i < all.Count; i++)
                    if (!seen.Contains(all[i])) { seen.Add(all[i]); pool.Add(all[i]); fromOf[all[i]] = "全市场"; }
                // The pool is empty before this branch, so pool.Count equals the number of
                // distinct market codes.
                poolDesc = "全市场 A 股 " + pool.Count + " 只";
            }

            // Also reached when the live scan, the local history and the watch list all yield
            // nothing.
            if (pool.Count == 0)
            {
                if (log != null) log("候选池是空的 —— 换个范围, 或者先往自选里加几只票。");
                return bag;
            }

            if (log != null) log("候选池 " + pool.Count + " 只（" + poolDesc + "），开始逐只跑日线缠论 ..."
                + (scope == ScopeAll ? "  这一遍要几分钟。想停在右上角点【停止】。" : ""));

            // nidx is the next unclaimed pool index, and done counts finished stocks; both change
            // only under lk.
            int nidx = 0;
            int done = 0;
            object lk = new object();
            // bag 上面已经定义过：命中票。
            var shortMarks = new Dictionary<string, ShortMark>();   // 日线不足 / 没更新到大盘最新日而跳过的票

            // The market-wide pool gets twice the workers of the smaller pools.
            int workers = scope == ScopeAll ? 12 : 6;
            // 大盘最新交易日：日线没更新到这天的票跳过，不拿旧K线当今天用。
            DateTime marketDay = DateTime.MinValue;
            // If this throws, marketDay stays MinValue, and One then skips its freshness check for
            // every stock.
            try { marketDay = MarketData.MarketLatestDay(); } catch { }
            if (log != null)
            {
                if (marketDay != DateTime.MinValue)
                    log("大盘最新交易日 = " + marketDay.ToString("yyyy-MM-dd")
                        + "（日线没更新到这天的票会被跳过, 不再拿旧K线当今天用）");
                else
                    log("⚠ 取不到大盘最新交易日 —— 本轮【不校验数据新鲜度】, 结果里可能混着旧数据");
            }

            // Threads are created first and started together afterwards, so every worker shares
            // one cursor from the start.
            var ths = new List<Thread>();
            for (int w = 0; w < workers; w++)
            {
                ThreadStart run = delegate
                {
                    // When shared is non-null, all workers call Compute on that same instance.
                    var eng = shared ?? new ChanEngine();
                    while (true)
                    {
                        if (stop != null && stop.Stopped) return;
                        int i;
                        // Taking and incrementing under the lock hands each pool index to exactly
                        // one worker.
                        lock (lk) { i = nidx++; }
                        if (i >= pool.Count) return;
                        try
                        {
                            var code = pool[i];
                            string from; if (!fromOf.TryGetValue(code, out from) || from == null) from = "";
                            // Passing marketDay avoids fetching the market day again for each
                            // stock.
                            var h = One(code, eng, wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2, withinBars, from, shortMarks, marketDay);
                            if (h != null)
                                lock (lk) { bag.Add(h); }
                        }
                        catch { }
                        lock (lk) { done++; }
                        // progress runs on the worker threads, so a Windows Forms caller has to
                        // marshal to the UI thread itself.
                        if (progress != null) progress(done, pool.Count);
                    }
                };
                // Background threads do not keep the process alive if the application exits
                // mid-scan.
                var th = new Thread(run);
                th.IsBackground = true;
                ths.Add(th);
            }
            for (int i = 0; i < ths.Count; i++) ths[i].Start();
            // Each Join waits up to 1,800,000 ms (30 minutes); after that RunCore carries on with
            // whatever is in bag.
            for (int i = 0; i < ths.Count; i++) { try { ths[i].Join(1800000); } catch { } }

            if (stop != null && stop.Stopped && log != null)
                log("已停止 · 扫到 " + done + "/" + pool.Count + " 只, 命中 " + bag.Count + " 只（下面显示的就是已经扫出来的这些）。");

            // Splits ShortMark entries into stale ones (enough bars but an old last date) and
            // short ones (fewer than BarFloor bars).
            if (shortMarks != null && shortMarks.Count > 0)
            {
                int fewest = int.MaxValue;
                int shortN = 0;
                // shortNewest tracks the earliest last-bar date among stale stocks and shortLast
                // the latest, giving the range shown in the log.
                DateTime shortNewest = DateTime.MaxValue, shortLast = DateTime.MinValue;
                foreach (var kv in shortMarks)
                {
                    var m = kv.Value;
                    if (m == null) continue;
                    if (m.Stale)
                    {
                        shortN++;
                        if (m.Newest < shortNewest) shortNewest = m.Newest;
                        if (m.Newest > shortLast)   shortLast   = m.Newest;
                    }
                    else if (m.Bars < fewest) fewest = m.Bars;
                }
                int realShort = shortMarks.Count - shortN;
                // fewest stays int.MaxValue when every entry is stale, so it is reset to 0 here.
                if (fewest == int.MaxValue) fewest = 0;
                if (log != null && realShort > 0)
                    log(string.Format("⚠ {0} 只日线数据不足（少于 {1} 根）, 已跳过 —— 最少的一只只有 {2} 根。"
                        + " 多为北交所/次新股, 数据源不提供完整历史。",
                        realShort, BarFloor, fewest));
                // "?" appears when no stale entry set a date.
                if (log != null && shortN > 0)
                    log(string.Format("⚠ {0} 只【日线没更新到大盘最新日】已跳过（最新只到 {1}~{2}）—— 这些票的行情源还停在旧数据, 拿它们算出来的买点会是几天前的, 所以不用。",
                        shortN, shortNewest == DateTime.MaxValue ? "?" : shortNewest.ToString("MM-dd"),
                        shortLast == DateTime.MinValue ? "?" : shortLast.ToString("MM-dd")));
            }

            List<Hit> result;
            // Copying under lk snapshots bag even if a timed-out worker could still add to it.
            lock (lk) result = new List<Hit>(bag);
            result.Sort(delegate(Hit a, Hit b)
            {
                // 距今越近越靠前；同一天按买点种类排
                if (a.BarsAgo != b.BarsAgo) return a.BarsAgo.CompareTo(b.BarsAgo);
                // Ties on BarsAgo fall back to the numeric SignalKind value, so kinds earlier in
                // the enum come first on the same day.
                return ((int)a.Kind).CompareTo((int)b.Kind);
            });
            return result;
        }

        // ---------------- 选股页的一次扫描：命中 + 统计 + 提示 ----------------
        public class Result
        {
            /// <summary>
            /// Filled from RunCore, already sorted by BarsAgo and then Kind.
            /// </summary>
            public List<Hit> Points = new List<Hit>();
            public string Warning;          // 跳过了票（日线不足 / 没更新）时的那句提示；没有为 null
            /// <summary>
            /// Only Buy1, Buy2 and Buy3 are counted; every other kind falls into the remainder in
            /// Summary.
            /// </summary>
            public int B1, B2, B3;
            public bool Stopped;

            public string Summary(string scopeText)
            {
                // For example, 10 hits with B1 3, B2 2 and B3 1 give other = 4, shown as the
                // 类二买·底背驰 part.
                int other = Points.Count - B1 - B2 - B3;
                return (Stopped ? "已停止 · " : "完成 · ") + scopeText + " · 命中 " + Points.Count + " 只"
                    + "（一买 " + B1 + " / 二买 " + B2 + " / 三买 " + B3 + (other > 0 ? " / 类二买·底背驰 " + other : "") + "）"
                    + " · 日线 · 只描述结构，不判断该不该买";
            }
        }

        /// <summary>
        /// Runs RunCore with poolCap 600 and the caller's engine as the shared one, capturing log
        /// output instead of printing it. The last message travels with each progress report, and ⚠
        /// lines are gathered into Warning.
        /// </summary>
        public static Result Scan(int scope, string scopeText, List<string> watch, int within,
                                  bool wantB1, bool wantB2, bool wantB3, bool wantLei2, bool wantDiv,
                                  ChanEngine eng, StopFlag stop, Action<int, int, string> onProgress)
        {
            var res = new Result();
            // last is shared by both closures, so each progress call reports the most recent log
            // line.
            string last = "";
            Action<string> log = delegate(string m)
            {
                last = m;
                // Several ⚠ lines are joined with a single space into one Warning string.
                if (m != null && m.StartsWith("⚠")) res.Warning = res.Warning == null ? m : res.Warning + " " + m;
            };
            Action<int, int> progress = delegate(int d, int t) { if (onProgress != null) onProgress(d, t, last); };
            using (MarketData.RealtimeScope())
                res.Points = RunCore(wantB1, wantB2, wantB3, wantDiv, wantLei2, within, 600, scope, watch, log, progress, stop, eng);
            // Read after RunCore returns, so a stop during the market-list download also shows as
            // Stopped.
            res.Stopped = stop != null && stop.Stopped;
            foreach (var h in res.Points)
            {
                if (h.Kind == SignalKind.Buy1) res.B1++;
                else if (h.Kind == SignalKind.Buy2) res.B2++;
                else if (h.Kind == SignalKind.Buy3) res.B3++;
            }
            return res;
        }

        /// <summary>好上手的排前面：距今近的在前，同一天里现价离信号价近的在前。</summary>
        public static void SortByEase(List<Hit> points)
        {
            // A null list is ignored; an empty one sorts to nothing.
            if (points == null) return;
            points.Sort(delegate(Hit a, Hit b)
            {
                if (a.BarsAgo != b.BarsAgo) return a.BarsAgo.CompareTo(b.BarsAgo);
                // Within the same BarsAgo, the hit whose price is closer to its signal price comes
                // first.
                return Away(a).CompareTo(Away(b));
            });
        }

        static double Away(Hit h)
        {
            // Relative distance: SignalPrice 10.00 and Price 10.50 give 0.05. A non-positive
            // signal price gives double.MaxValue, which pushes that hit to the end of its day.
            return h.SignalPrice > 0 ? Math.Abs(h.Price - h.SignalPrice) / h.SignalPrice : double.MaxValue;
        }

        // =============================================================
        //  单只票跑一遍缠论 → 看最近有没有买点（日线）
        // =============================================================
        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3,
                              int withinBars, string from, Dictionary<string, ShortMark> shortMarks)
        {
            // Standard buy kinds only; the market day is fetched by the overload below.
            return One(code, eng, wantBuy1, wantBuy2, wantBuy3, false, false, withinBars, from, shortMarks);
        }

        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3,
                              int withinBars, string from, Dictionary<string, ShortMark> shortMarks,
                              DateTime marketDay)
        {
            // Standard buy kinds only, with a caller-supplied market day.
            return One(code, eng, wantBuy1, wantBuy2, wantBuy3, false, false,
                       withinBars, from, shortMarks, marketDay);
        }

        // 重载：多一扇底背驰 / 类二买的闸门；大盘最新交易日自己取。
        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3,
                              bool wantBottomDiv, bool wantLeiBuy2,
                              int withinBars, string from, Dictionary<string, ShortMark> shortMarks)
        {
            DateTime marketDay = DateTime.MinValue;
            // This overload fetches the market day on every call; RunCore avoids that by passing
            // it in.
            try { marketDay = MarketData.MarketLatestDay(); } catch { }
            return One(code, eng, wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2,
                       withinBars, from, shortMarks, marketDay);
        }

        // 日线没更新到大盘最新日时返回 null 并记一笔「没更新」。
        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3,
                              bool wantBottomDiv, bool wantLeiBuy2,
                              int withinBars, string from, Dictionary<string, ShortMark> shortMarks,
                              DateTime marketDay)
        {
            // Non-A codes return null without leaving a ShortMark, so they are not counted as
            // skipped.
            if (Instrument.KindOf(code) != StockKind.A) return null;   // 只扫 A 股

            List<Bar> bars = null;
            try { bars = MarketData.GetKline(code, Period.Day, Periods.DefaultLimit(Period.Day)); } catch { }
            // Covers both a failed fetch (bars null, recorded as 0 bars) and too little history,
            // for example 45 bars against BarFloor 60.
            if (bars == null || bars.Count < BarFloor)
            {
                if (shortMarks != null) { var sm = new ShortMark { Code = code,
                    Bars = bars == null ? 0 : bars.Count,
                    Newest = MarketData.CacheNewestDate(code, Period.Day) }; lock (shortMarks) shortMarks[code] = sm; }
                return null;
            }

            // 日线最新一根没更新到大盘最新交易日的，按「没更新」跳过。
            try
            {
                // With an unknown market day the check is skipped and possibly old bars are
                // scanned.
                if (marketDay != DateTime.MinValue)
                {
                    DateTime newest = bars[bars.Count - 1].Time.Date;
                    // The current time is passed too, so whether a bar counts as fresh can depend
                    // on the time of day.
                    if (!Selector.IsFreshDay(newest, marketDay, DateTime.Now))
                    {
                        if (shortMarks != null) { var sm = new ShortMark { Code = code,
                            Bars = bars.Count, Newest = newest,
                            Stale = true };
                            // Stale = true separates this case from the too-few-bars entry above
                            // in RunCore's summary.
                            lock (shortMarks) shortMarks[code] = sm; }
                        return null;
                    }
                }
            }
            catch { }

            // Only stocks with enough fresh bars reach the engine.
            var r = eng.Compute(bars, code, "日线");
            if (r == null || r.Signals.Count == 0) return null;

            // 从新到旧找最近一个勾选了的买点。
            Hit bestOne = null;
            // Walks from the newest signal backwards and stops at the first one IsFresh rejects,
            // so only the trailing run of fresh signals is checked.
            for (int i = r.Signals.Count - 1; i >= 0; i--)
            {
                var s = r.Signals[i];
                if (!r.IsFresh(s, withinBars)) break;     // 已经太老了, 再往前就更老了
                bool byKind = (s.Kind == SignalKind.Buy1 && wantBuy1)
                           || (s.Kind == SignalKind.Buy2 && wantBuy2)
                           || (s.Kind == SignalKind.Buy3 && wantBuy3)
                           || (s.Kind == SignalKind.BottomDiv && wantBottomDiv);
                // A signal kind that is not ticked is skipped, not treated as a stop, so an older
                // ticked kind can still match.
                if (!byKind) continue;     // ★ 这是「或」的关系: 二买没开也可能是一买开了, `break` 会把一买也一起漏掉

                Hit one = new Hit();
                one.Code      = code;
                one.From      = from;
                one.Kind      = s.Kind;
                one.KindText  = Signal.KindName(s.Kind);
                one.SignalTime = s.Time;
                one.SignalPrice = s.Price;
                one.AgeDays   = r.AgeDays(s);
                int ix = r.IndexOfBar(s.Time);
                // With 250 bars and the signal on index 245, BarsAgo = 4. A signal time not found
                // among the bars gives 0.
                one.BarsAgo = ix >= 0 && r.Bars.Count > 0 ? r.Bars.Count - 1 - ix : 0;
                one.PowerText = BandAlert.BuildPowerText(s);
                int last = bars.Count - 1;
                one.Price = bars[last].Close;
                // Day-over-day change from the last two closes: 10.00 to 10.50 gives 5.0. It stays
                // 0 when there is only one bar or the prior close is not positive.
                if (last >= 1 && bars[last - 1].Close > 0)
                    one.ChangePct = (bars[last].Close - bars[last - 1].Close) / bars[last - 1].Close * 100.0;
                if (r.Macd != null && r.Macd.Length > 0) one.MacdNow = r.Macd[r.Macd.Length - 1];
                // The first match walking backwards is the newest ticked signal.
                bestOne = one; break;
            }

            var lei = wantLeiBuy2 ? MakeLeiBuy2Hit(r, code, from, withinBars, bars) : null;
            if (lei != null)
            {
                // The LeiBuy2 hit replaces the standard one only if it is strictly later; on equal
                // times the standard signal is kept.
                if (bestOne == null || lei.SignalTime > bestOne.SignalTime)
                    bestOne = lei;
            }

            if (bestOne == null) return null;

            try
            {
                // The quote replaces Price, but ChangePct keeps the value computed from the daily
                // bars.
                var q = MarketData.GetQuote(code);
                if (q != null && q.Valid)
                {
                    if (!string.IsNullOrEmpty(q.Name)) bestOne.Name = q.Name;
                    if (q.Price > 0) bestOne.Price = q.Price;
                }
            }
            catch { }
            // The code itself stands in as the name when the quote gives none.
            if (string.IsNullOrEmpty(bestOne.Name)) bestOne.Name = code;

            bestOne.Tip = BuildTip(bestOne);
            return bestOne;
        }

        // 类二买：一买之后的向下笔低点都不破一买低点；从第二个这样的向下笔起，取最近的那一个。
        private static Hit MakeLeiBuy2Hit(ChanResult r, string code, string from, int withinBars,
                                          List<Bar> bars)
        {
            // Needs at least four strokes and a signal list; the search below starts two strokes
            // past each Buy1 stroke.
            if (r == null || r.Bis == null || r.Bis.Count < 4 || r.Signals == null) return null;
            if (bars == null || bars.Count == 0) return null;

            // 一买落在哪一笔的终点上。
            var buy1Idx = new List<int>();
            // Each Buy1 is tied to the first stroke ending at its time; a Buy1 with no matching
            // stroke end is ignored.
            foreach (var s in r.Signals)
            {
                if (s.Kind != SignalKind.Buy1) continue;
                for (int i = 0; i < r.Bis.Count; i++)
                    if (r.Bis[i].EndTime == s.Time) { buy1Idx.Add(i); break; }
            }
            if (buy1Idx.Count == 0) return null;

            int best = -1;
            DateTime bestTime = DateTime.MinValue;

            foreach (int b1 in buy1Idx)
            {
                double low1 = r.Bis[b1].EndPrice;
                int legs = 0;
                // Starting at b1 + 2 and stepping by 2 after each down stroke follows
                // same-direction strokes, and any non-down stroke is passed one at a time. For
                // example: Buy1 low 8.00 on stroke 10, stroke 12 ends at 8.50 (first leg, not
                // taken), stroke 14 at 8.30 (second leg, candidate), stroke 16 at 7.90 (break), so
                // stroke 14 is the result.
                int k = b1 + 2;
                while (k < r.Bis.Count)
                {
                    if (r.Bis[k].Dir != -1) { k++; continue; }           // 只看向下笔
                    // A low equal to the Buy1 low also counts as broken.
                    if (r.Bis[k].EndPrice <= low1) break;                // 破了一买低点, 不取
                    legs++;
                    // bestTime is shared across all Buy1 strokes, so the latest qualifying down
                    // stroke under any Buy1 wins.
                    if (legs > 1 && r.Bis[k].EndTime > bestTime) { bestTime = r.Bis[k].EndTime; best = k; }
                    k += 2;
                }
            }

            if (best < 0) return null;

            // A Signal is built only so the engine's IsFresh and AgeDays can judge this stroke
            // like a normal signal.
            Signal s2 = new Signal();
            s2.Code    = code;
            s2.Period  = "日线";
            s2.Kind    = SignalKind.LeiBuy2;
            s2.Time    = r.Bis[best].EndTime;
            s2.Price   = r.Bis[best].EndPrice;
            // A candidate older than withinBars gives no hit, even if an earlier stroke was
            // rejected only for being older.
            if (!r.IsFresh(s2, withinBars)) return null;

            Hit one = new Hit();
            one.Code      = code;
            one.From      = from;
            one.Kind      = SignalKind.LeiBuy2;
            one.KindText  = "类二买";
            one.SignalTime = s2.Time;
            one.SignalPrice = s2.Price;
            one.AgeDays   = r.AgeDays(s2);
            int ix = r.IndexOfBar(s2.Time);
            one.BarsAgo = ix >= 0 && r.Bars.Count > 0 ? r.Bars.Count - 1 - ix : 0;
            // Left empty so BuildTip leaves out the 力度 line for this kind.
            one.PowerText = "";
            int last = bars.Count - 1;
            one.Price = bars[last].Close;
            if (last >= 1 && bars[last - 1].Close > 0)
                one.ChangePct = (bars[last].Close - bars[last - 1].Close) / bars[last - 1].Close * 100.0;
            if (r.Macd != null && r.Macd.Length > 0) one.MacdNow = r.Macd[r.Macd.Length - 1];
            return one;
        }

        /// <summary>
        /// Builds the multi-line text stored in Hit.Tip, using CRLF line breaks.
        /// </summary>
        static string BuildTip(Hit h)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("【").Append(h.KindText).Append("】日线\r\n");
            sb.Append("\r\n  信号时间  ").Append(h.SignalTime.ToString("yyyy-MM-dd")).Append("\r\n");
            sb.Append("  距今      ").Append(h.BarsAgo).Append(" 根日线 / ")
              .Append(h.AgeDays.ToString("F0")).Append(" 天\r\n");
            sb.Append("  信号价    ").Append(h.SignalPrice.ToString("F2")).Append("\r\n");
            // Only non-negative changes get an explicit "+"; negative values already carry their
            // minus sign from formatting.
            sb.Append("  现价      ").Append(h.Price.ToString("F2")).Append("   ")
              .Append(h.ChangePct >= 0 ? "+" : "").Append(h.ChangePct.ToString("F2")).Append("%\r\n");
            // The 力度 line appears only when PowerText is non-empty.
            if (!string.IsNullOrEmpty(h.PowerText))
                sb.Append("  力度      ").Append(h.PowerText).Append("\r\n");
            sb.Append("  MACD柱    ").Append(h.MacdNow.ToString("F3")).Append("\r\n");
            sb.Append("\r\n★ 判定用的是【日线】，跟「缠论监控」里看到的日线信号是同一套引擎。\r\n");
            sb.Append("★ 一买/二买/三买都只是对当时结构的客观描述，不判断该不该买。");
            return sb.ToString();
        }

        // ---------------- 命中的一只票 ----------------
        public class Hit
        {
            public SignalKind Kind;
            public double SignalPrice;
            public double Price;
            public double ChangePct;
            /// <summary>
            /// 0 means the newest bar, and also the fallback when the signal's bar was not found.
            /// </summary>
            public int BarsAgo;
            /// <summary>
            /// Taken from the engine's AgeDays and shown in BuildTip rounded to whole days.
            /// </summary>
            public double AgeDays;
            public double MacdNow;
            public int BarsAvailable;
            public string Code = "";
            public string Name = "";
            public string KindText = "";
            /// <summary>
            /// MinValue until a signal is assigned; One compares this field to choose between a
            /// standard hit and a LeiBuy2 hit.
            /// </summary>
            public DateTime SignalTime = DateTime.MinValue;
            public string PowerText = "";
            public string Tip = "";
            /// <summary>
            /// Holds the pool label from fromOf, or "" when the code had none.
            /// </summary>
            public string From = "";
        }

        // ---------------- 跳过的一只票（日线不足 / 没更新） ----------------
        public class ShortMark
        {
            /// <summary>
            /// Number of bars fetched, 0 when the fetch failed.
            /// </summary>
            public int Bars;
            /// <summary>
            /// For short stocks this comes from the cache's newest date; for stale ones, from the
            /// last fetched bar.
            /// </summary>
            public DateTime Newest;
            /// <summary>
            /// true means enough bars but not fresh; false means fewer than BarFloor bars.
            /// </summary>
            public bool Stale;
            public string Code = "";
        }

        // ---------------- 停止标志 ----------------
        public class StopFlag
        {
            /// <summary>
            /// volatile so workers polling Stopped see a Stop from the UI thread without locking.
            /// </summary>
            private volatile bool _stop;

            public bool Stopped
            {
                get { return _stop; }
            }

            /// <summary>
            /// Returns true only once per Stop and clears the flag, so a pending stop can be
            /// consumed by a single caller.
            /// </summary>
            public bool Take()
            {
                if (!_stop) return false;
                _stop = false;
                return true;
            }

            public void Stop()
            {
                _stop = true;
            }

            /// <summary>
            /// Clears the flag so the same StopFlag can be reused for the next scan.
            /// </summary>
            public void Reset()
            {
                _stop = false;
            }
        }
    }
}
