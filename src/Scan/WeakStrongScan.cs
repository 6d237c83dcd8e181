/*
 * Finds stocks that were weak yesterday and opened higher today, for a pre-auction candidate list
 * or a final list after 9:25. A full scan (JudgeScan → Run → RunCore) builds a pool from the
 * recent limit-up list. It fetches daily bars on 12 worker threads, caches a slim copy per
 * calendar day through CacheBars, and judges each stock with One. JudgeAuction skips fetching: it
 * re-judges the cached bars against a quote map passed by the caller. That map stays in the static
 * _liveMap, which One and TryApplyLiveBar use to replace a stale or placeholder today bar. Static
 * counters are reset at the start of Run and read afterwards, so overlapping scans share them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 弱转强候选扫描器（实时方案）。
    /// ★ 产品定义：昨天弱的票"今天集合竞价高开"才叫弱转强；开盘前高开还没发生。
    /// 本机拿不到今天零时基线，所以必须靠外部"实时快照"产品给 [昨收, 今日开盘价]。
    /// </summary>
    public static class WeakStrongScan
    {
        /// <summary>盘前候选的高开幅度占位值（高开还没发生）。</summary>
        public const double GapPending = -999d;

        /// <summary>外部实时快照批量注入口（由 UI 在缺闭市成交观察时调用同口径快照）：返回 codeNormalized → Quote</summary>
        public delegate Dictionary<string, Quote> LiveQuoteBatch(List<string> codes);
        /// <summary>
        /// Replacing the snapshot source clears _liveMap, so One and TryApplyLiveBar stop using
        /// quotes from the earlier batch until JudgeAuction supplies a new map.
        /// </summary>
        public static void SetLiveQuoteBatch(LiveQuoteBatch f)
        {
            _liveBatch = f;
            _liveMap = null;            // 换了快照实现就丢掉旧批次
        }
        static LiveQuoteBatch _liveBatch;
        /// <summary>
        /// Set by JudgeAuction and cleared only by SetLiveQuoteBatch. Run does not reset it, so a
        /// map from JudgeAuction still feeds the next full scan. Lookups try the raw code first,
        /// then the MarketData.Normalize form.
        /// </summary>
        static Dictionary<string, Quote> _liveMap;   // 本轮扫描的即时快照（o=开盘价）
        /// <summary>
        /// Bumped with Interlocked in TryApplyLiveBar because the worker threads reach it at the
        /// same time through One. It is reset to 0 at the start of Run.
        /// </summary>
        public static int LiveFallbackUsed;          // 本轮有多少只走了"实时快照降级"
        /// <summary>★ 本轮判不了（今天 0 成交占位行）的只数。判不了不是"不达标"，是不能太早用。</summary>
        public static int PlaceholderSkipped;

        /// <summary>
        /// ★ 最快档：纯内存判定（9:25 竞价后用）。
        /// 前提：扫描时已经把涨停池的日线缓存过（CacheBars）。
        /// ★ 只信【扫描时缓存下来的快照】。盘中口径不稳（今天的线会变），拿 _barCache 判才定。
        /// </summary>
        static Dictionary<string, List<Bar>> _barCache;
        /// <summary>
        /// Holds the yyyyMMdd of the day the cache was filled. The first CacheBars call on a new
        /// day throws away the whole dictionary.
        /// </summary>
        static string _barCacheDay = "";
        /// <summary>
        /// Only this property checks the day. JudgeAuction reads whatever _barCache holds.
        /// </summary>
        public static int CachedCount { get { return _barCache == null || _barCacheDay != DateTime.Now.ToString("yyyyMMdd") ? 0 : _barCache.Count; } }
        public static void PrimeBars(string code, List<Bar> bars) { CacheBars(code, bars); }   // ★ 公开口：手动扫前先灌一遍，9:25 强制扫才有东西可判
        /// <summary>
        /// Keeps only the newest 20 bars, and lists with fewer than 3 are ignored. Example: 25 bars
        /// gives keep=5, so indices 5..24 are stored; 12 bars gives keep=0 and all 12 are stored.
        /// The type lock is needed because RunCore's worker threads call this together. Any
        /// exception is swallowed.
        /// </summary>
        static void CacheBars(string code, List<Bar> bars)
        {
            try
            {
                string d = DateTime.Now.ToString("yyyyMMdd");
                if (bars == null || bars.Count < 3) return;
                int keep = bars.Count - 20; if (keep < 0) keep = 0;
                var slim = new List<Bar>(bars.Count - keep);
                for (int i = keep; i < bars.Count; i++) slim.Add(bars[i]);
                lock (typeof(WeakStrongScan))
                {
                    if (_barCache == null || _barCacheDay != d) { _barCache = new Dictionary<string, List<Bar>>(); _barCacheDay = d; }
                    _barCache[code] = slim;
                }
            }
            catch { }
        }

        /// <summary>
        /// Calls One with marketDay=MinValue, so there is no freshness check, and it never runs in
        /// pre-auction mode. Codes missing from the cache, or with fewer than 3 cached bars, are
        /// dropped silently. The quotes map is kept in _liveMap after this returns.
        /// </summary>
        public static List<Hit> JudgeAuction(List<string> codes, double minGap, Dictionary<string, Quote> quotes)
        {
            var outp = new List<Hit>();
            if (codes == null || codes.Count == 0) return outp;
            _liveMap = quotes;
            foreach (string code in codes)
            {
                try
                {
                    List<Bar> bars;
                    if (_barCache == null || !_barCache.TryGetValue(code, out bars) || bars == null) continue;
                    if (bars.Count < 3) continue;
                    int last = bars.Count - 1;
                    // A cached last bar that is still a placeholder is replaced from the quote
                    // map. If the map has nothing usable, the code is skipped here and not counted
                    // in PlaceholderSkipped.
                    if (!TodayBarIsReal(bars[last]) && !TryApplyLiveBar(code, ref bars, ref last)) continue;
                    string why;
                    var h = One(code, bars, minGap, DateTime.MinValue, out why, false);
                    if (h != null) outp.Add(h);
                }
                catch { }
            }
            // Ranks hits as big weak-to-strong 0, weak-to-strong 1, open-up only 2, anything else
            // 3. Within a rank, the larger GapPct comes first. Example: two weak-to-strong hits
            // with gaps 3.1 and 5.4 sort 5.4 then 3.1. RunCore uses the same order when not in
            // pre-auction mode.
            outp.Sort((a, b) =>
            {
                int ra = a.IsBig ? 0 : a.IsWeakStrong ? 1 : a.IsOpenUp ? 2 : 3;
                int rb = b.IsBig ? 0 : b.IsWeakStrong ? 1 : b.IsOpenUp ? 2 : 3;
                if (ra != rb) return ra.CompareTo(rb);
                return b.GapPct.CompareTo(a.GapPct);
            });
            return outp;
        }

        /// <summary>
        /// A bar counts as real only if it is dated today or later and has either volume or any
        /// price movement. Bars from FetchFreshDaily's direct HTTP path never set Volume, so for
        /// those only price movement counts.
        /// </summary>
        static bool TodayBarIsReal(Bar t)
        {
            if (t == null) return false;
            if (t.Time.Date < DateTime.Now.Date) return false;
            return t.Volume > 0 || (t.Open != t.Close || t.High != t.Low);
        }

        /// <summary>
        /// One result row. In pre-auction mode GapPct is GapPending, Open is -1 and TodayHigh is 0,
        /// because there is no opening print yet.
        /// </summary>
        public class Hit
        {
            public string Code = "", Name = "", Kind = "", WeakReason = "", Theme = "";
            public double Open, GapPct, Price, TodayPct, YClosePct, YHighPct;
            public int Act10, Act10Bars;     // ★ 近10根里达到涨停阈值的根数（分母=有效根）
            public int Boards;   // ★ 今天之前连续涨停根数
            public bool IsWeakStrong, IsBig, IsOpenUp;
            public double TodayHigh;
            public string Tip = "";
        }

        /// <summary>
        /// Builds today's bar from a live quote. It needs a positive open and a positive previous
        /// close; the previous close comes from the quote or, failing that, from the close of the
        /// bar before last. That previous close is only checked, never stored. High and low fall
        /// back to the open and are widened to cover the open and the price. Example: open 10.5,
        /// price 10.8, no high or low gives High 10.8 and Low 10.5. A missing volume becomes 1,
        /// which keeps the new bar out of One's zero-volume placeholder test. The list is copied,
        /// so a cached list passed in is left as it was.
        /// </summary>
        static bool TryApplyLiveBar(string code, ref List<Bar> bars, ref int last)
        {
            if (_liveMap == null || _liveMap.Count == 0) return false;
            Quote mq = null;
            try
            {
                string n = "";
                try { n = MarketData.Normalize(code); } catch { n = code; }
                if (!_liveMap.TryGetValue(code, out mq))
                {
                    mq = null;
                    if (!string.IsNullOrEmpty(n) && n != code) _liveMap.TryGetValue(n, out mq);
                }
            }
            catch { mq = null; }
            if (mq == null) return false;

            double o = mq.Open, pc = mq.PreClose;
            if (pc <= 0 && last >= 1) pc = bars[last - 1].Close;
            if (o <= 0 || pc <= 0) return false;

            double px = mq.Price > 0 ? mq.Price : o;
            double hi = mq.High > 0 ? mq.High : o;
            double lo = mq.Low > 0 ? mq.Low : o;
            if (hi < o) hi = o;
            if (lo > o) lo = o;
            if (hi < px) hi = px;
            if (lo > px) lo = px;
            double vol = mq.Volume > 0 ? mq.Volume : 1;

            var t = new Bar { Time = DateTime.Now.Date, Open = o, Close = px, High = hi, Low = lo, Volume = vol };
            var lst = new List<Bar>(bars);
            // If the last bar is already dated today it is overwritten; otherwise the new bar is
            // appended and the caller's last index moves forward by one.
            bool needReplace = last >= 0 && last < lst.Count && lst[last].Time.Date >= DateTime.Now.Date;
            if (needReplace) lst[last] = t;
            else { lst.Add(t); last = last + 1; }
            bars = lst;
            Interlocked.Increment(ref LiveFallbackUsed);
            return true;
        }

        /// <summary>按钮那一趟的结果：全部命中、是不是盘前口径、候选只数、给状态行的补充说明。</summary>
        public class JudgeResult
        {
            public List<Hit> All = new List<Hit>();
            public bool PreAuction;
            /// <summary>
            /// Stays -1 if the progress callback never reported a total, which happens when the
            /// pool was empty.
            /// </summary>
            public int Candidates = -1;
            public string HintSuffix = "";
        }

        /// <summary>本轮判不了（今天还是占位行）的只数。</summary>
        public static int LastSkippedByHandover;
        /// <summary>本轮「昨天弱」里昨天收在跌停的只数（自动跳过）；其中近 10 日涨停过的只数。</summary>
        public static int LastYzDt, LastYzDtWithB;

        /// <summary>
        /// 「扫描弱转强」按钮的全量判定：组池 → 逐只拉日线 → 判【昨天弱 + 今天高开】。
        /// 昨天收在跌停的不算弱转强（跌停是没人接，不是走弱），从名单里拿掉并计数。
        /// </summary>
        public static JudgeResult JudgeScan(double minGap, bool preAuction)
        {
            var res = new JudgeResult { PreAuction = preAuction };
            string last = "";
            int total = -1;
            // The last log line becomes the status hint, and the last progress call gives the
            // candidate total.
            List<Hit> all = Run(minGap, false, delegate(string m) { last = m; }, delegate(int d, int t) { total = t; }, preAuction);
            LastSkippedByHandover = PlaceholderSkipped;
            LastYzDt = 0; LastYzDtWithB = 0;
            foreach (Hit h in all)
            {
                // Drops stocks whose change yesterday was within 0.3 points of the negative limit.
                // Example: if LimitPct gives 10, anything at or below -9.7% is dropped and
                // counted. It is also counted in LastYzDtWithB when Act10 is positive.
                if (h.YClosePct <= -(ZtGene.LimitPct(h.Code) - 0.3)) { LastYzDt++; if (h.Act10 > 0) LastYzDtWithB++; continue; }
                res.All.Add(h);
            }
            res.Candidates = total;
            // The "not open yet" text is used only when nothing survived and at least one stock
            // was stopped at the placeholder step.
            if (res.All.Count == 0 && PlaceholderSkipped > 0) res.HintSuffix = "现在还没开盘，今天的K线是占位行，9:25 之后再扫一次就有结果。";
            else res.HintSuffix = last;
            return res;
        }

        /// <summary>兼容老调用点（UI 扫描弱转强按钮），按非盘前口径转发。</summary>
        public static List<Hit> Run(double minGap, bool onlyWeakStrong, Action<string> log, Action<int, int> progress)
        {
            // Older signature; it always runs the normal post-open judgement.
            return Run(minGap, onlyWeakStrong, log, progress, false);
        }

        /// <summary>
        /// The counters are reset before the scan. The RealtimeScope is disposed even if RunCore
        /// throws.
        /// </summary>
        public static List<Hit> Run(double minGap, bool onlyWeakStrong, Action<string> log, Action<int, int> progress, bool preAuction)
        {
            PlaceholderSkipped = 0;
            LiveFallbackUsed = 0;
            using (MarketData.RealtimeScope()) return RunCore(minGap, onlyWeakStrong, log, progress, preAuction);
        }

        /// <summary>
        /// Steps: build and dedupe the pool, log the situation, fetch and judge in parallel, log
        /// skip reasons grouped by cause, then sort. Every failure before the parallel part leaves
        /// an empty pool, not an exception.
        /// </summary>
        static List<Hit> RunCore(double minGap, bool onlyWeakStrong, Action<string> log, Action<int, int> progress, bool preAuction)
        {
            var outp = new List<Hit>();
            var pool = new List<string>();
            var seen = new HashSet<string>();
            int days = 0, keChuangBei = 0, todayZt = 0;
            try
            {
                List<ZtRecord> ZtPool = null;
                try
                {
                    List<LiveZt> live = null;
                    // Asks for 15 days of live limit-ups. Any exception, null or empty result
                    // falls through to the local history.
                    try { live = FastZtScan.Scan(15, true, log); } catch { }
                    if (live != null && live.Count > 0)
                    {
                        ZtPool = new List<ZtRecord>(live.Count);
                        for (int li = 0; li < live.Count; li++)
                        {
                            var lz = live[li];
                            if (lz == null) continue;
                            // Live records have no name, and MaxBoards is set equal to Boards.
                            ZtPool.Add(new ZtRecord { Date = lz.Date, Code = lz.Code, Name = "", Boards = lz.Boards, MaxBoards = lz.Boards, Reason = "实时扫描" });
                        }
                    }
                }
                catch { }
                if (ZtPool == null || ZtPool.Count == 0)
                {
                    if (log != null) log("实时扫不到涨停池，回退到本地库");
                    ZtPool = ZtHistory.RecentByDay(15);
                }
                if (log != null) log("涨停池来源: " + ZtPool.Count + " 条");
                var dset = new HashSet<string>();
                for (int i = 0; i < ZtPool.Count; i++)
                {
                    var z = ZtPool[i]; if (z == null || string.IsNullOrEmpty(z.Code)) continue;
                    // Limit-ups dated today are excluded and only counted, so the pool holds
                    // stocks that hit the limit before today.
                    if (z.Date.Date >= DateTime.Now.Date) { todayZt++; continue; }
                    // Distinct dates are counted here to give the "last N trading days" figure in
                    // the log.
                    dset.Add(z.Date.ToString("yyyy-MM-dd"));
                    if (ZtGene.IsKeChuang(z.Code) || ZtGene.IsBeiJiao(z.Code)) { keChuangBei++; continue; }
                    // Duplicate codes keep their first appearance, so each stock is fetched once.
                    if (seen.Contains(z.Code)) continue;
                    seen.Add(z.Code); pool.Add(z.Code);
                }
                days = dset.Count;
            }
            catch { }
            if (log != null) log("近 " + days + " 个交易日的涨停票 " + pool.Count + " 只（已去重"
                + (keChuangBei > 0 ? "，已排除科创板/北交所 " + keChuangBei + " 条" : "")
                + (todayZt > 0 ? "，已剔掉【今天才涨停】" + todayZt + " 条" : "")
                + "），开始逐只判定 ...");
            if (todayZt > 0 && log != null)
                log("   ★ 弱转强 = 「昨天弱 + 今天高开」，两个数 9:25 竞价结束就定死了 ——所以名单按【9:25 的口径】冻结，盘中新封板的票不再补进来。");
            // ★ 盘前 / 周末：开盘价不存在。这时扫"弱转强"永远是 0（拿不到高开幅度）。
            // 用户搞不清为什么，以为程序坏了 —— 这里先把现状说明白。产品允许【盘前候选】：
            // 只看昨天弱（炸板/长上影/大阴）的票，高开幅度 9:25 再定。正式名单还是 9:25 判。
            int hhmm = DateTime.Now.Hour * 100 + DateTime.Now.Minute;
            // True only on Saturday or Sunday. On those days the before-9:30 warning below is not
            // printed.
            bool preMarket = DateTime.Now.DayOfWeek == DayOfWeek.Saturday || DateTime.Now.DayOfWeek == DayOfWeek.Sunday;
            if (preAuction)
            {
                if (log != null)
                {
                    log("★ 盘前候选模式：只判【昨天弱】（炸板/长上影/大阴），高开幅度等 9:25 竞价出来才定。");
                    log("   9:25 会自动正式判定一次（勾着【9:25选股】就自动），到时按高开门槛过滤出最终名单。");
                }
            }
            else
            {
                if (!preMarket && hhmm < 930 && log != null)
                {
                    log("⚠ 注意：现在 " + DateTime.Now.ToString("HH:mm") + "，开盘价还没定下来（9:25 才出集合竞价）。");
                    log("   弱转强要拿【今天的开盘价】算高开幅度 —— 这个数现在还不存在，所以此刻扫出来的结果没有参考价值。");
                    log("   ★ 请在 9:25 之后再扫一次。");
                }
            }
            // ★ 基准用【大盘最新交易日】避免沿用上一交易日
            DateTime marketDay = MarketLatestDay();
            if (preAuction)
            {
                // 盘前：若大盘最新交易日已经是今天，就不做日线新鲜度校验（marketDay 置空）。
                if (marketDay >= DateTime.Now.Date) marketDay = DateTime.MinValue;
            }
            if (log != null)
                log(marketDay > DateTime.MinValue
                    ? "大盘最新交易日 " + marketDay.ToString("MM-dd") + "，逐只判 ..."
                    : "拿不到大盘最新交易日（网络受限），只按已有K线判 ...");

            // ---- 并行拉日线 + 判定 ----
            int nidx = 0, done = 0;
            // This one lock guards nidx, done, bag and skipped across all worker threads.
            var lk = new object();
            var bag = new List<Hit>();
            var skipped = new Dictionary<string, string>();

            // Each worker takes the next pool index under the lock until the pool is used up, so
            // each code is handled by exactly one thread. Only the first skip reason stored for a
            // code is kept. The progress callback runs outside the lock from whichever worker
            // finished, so its calls can come from different threads.
            ThreadStart ali = () =>
            {
                while (true)
                {
                    int i;
                    lock (lk) { i = nidx; nidx++; }
                    if (i >= pool.Count) return;
                    string code = pool[i];
                    string why = "";
                    try
                    {
                        var bars = FetchFreshDaily(code, out why);
                        if (bars == null) { lock (lk) { if (!skipped.ContainsKey(code)) skipped[code] = why; } }
                        else
                        {
                            // Caching here fills the store that JudgeAuction reads later.
                            CacheBars(code, bars);  // ★ 一趟顺手缓存，盘前预热也能吃到
                            string wwhy;
                            var h = One(code, bars, minGap, marketDay, out wwhy, preAuction);
                            if (h != null) { lock (lk) { bag.Add(h); } }
                            else
                            {
                                if (wwhy.Length > 0) lock (lk) { if (!skipped.ContainsKey(code)) skipped[code] = wwhy; }
                            }
                        }
                    }
                    catch { }

                    lock (lk) { done++; }
                    if (progress != null) progress(done, pool.Count);
                }
            };
            // Twelve background threads each get up to 300000 ms to join. The copy taken under the
            // lock is what gets returned, and anything a still-running worker adds after that is
            // not included.
            int wCap = 12;
            var ths = new List<Thread>();
            for (int i = 0; i < wCap; i++) { var th = new Thread(ali); th.IsBackground = true; ths.Add(th); }
            for (int i = 0; i < ths.Count; i++) ths[i].Start();
            for (int i = 0; i < ths.Count; i++) { try { ths[i].Join(300000); } catch { } }
            lock (lk) outp = new List<Hit>(bag);

            if (log != null && outp.Count == 0 && PlaceholderSkipped > 0)
            {
                log("");
                log("════ 为什么一个都没有 ════");
                log("  现在还没开盘。今天的K线还是【占位行】（开盘价=昨收、成交量=0），所以判断不了。");
                log("  " + PlaceholderSkipped + " 只票全部卡在这一步 —— 这不是程序坏了，是行情还没开始。");
                log("  弱转强 = 「昨天弱 + 今天高开」。高开要看【今天的开盘价】，而开盘价要等 9:25 集合竞价才定。");
                log("  ★ 9:25 之后再点一次【扫描弱转强】立刻就有结果。");
                log("════════════════════");
            }
            if (log != null && skipped.Count > 0)
            {
                // Counts every code under its reason but keeps at most 4 example codes per reason
                // for the log line.
                var byReason = new Dictionary<string, List<string>>();
                var byCount = new Dictionary<string, int>();
                foreach (var kv in skipped)
                {
                    int cnt; if (!byCount.TryGetValue(kv.Value, out cnt)) cnt = 0;
                    byCount[kv.Value] = cnt + 1;
                    List<string> lst; if (!byReason.TryGetValue(kv.Value, out lst)) { lst = new List<string>(); byReason[kv.Value] = lst; }
                    if (lst.Count < 4) lst.Add(kv.Key);
                }
                log("⚠ 跳过 " + skipped.Count + " 只，原因分类：");
                foreach (var g in byReason)
                {
                    int cnt = 0; byCount.TryGetValue(g.Key, out cnt);
                    log("   · 这一类共 " + cnt + " 只 —— " + g.Key + "   例: " + string.Join(" ", g.Value.ToArray()));
                }
            }
            // Pre-auction order puts the most negative yesterday change first, then the higher
            // yesterday high. Example: -6% comes before -2%; two at -2% with highs of 8% and 5%
            // put the 8% one first.
            if (preAuction) outp.Sort((a, b) =>
            {
                int r = a.YClosePct.CompareTo(b.YClosePct);
                if (r != 0) return r;
                return b.YHighPct.CompareTo(a.YHighPct);
            });
            else outp.Sort((a, b) =>
            {
                int ra = a.IsBig ? 0 : a.IsWeakStrong ? 1 : a.IsOpenUp ? 2 : 3;
                int rb = b.IsBig ? 0 : b.IsWeakStrong ? 1 : b.IsOpenUp ? 2 : 3;
                if (ra != rb) return ra.CompareTo(rb);
                return b.GapPct.CompareTo(a.GapPct);
            });
            return outp;
        }

        /// <summary>东财单只日线（走 MarketData 的统一链路，拿不到再直打东财）。</summary>
        static List<Bar> FetchFreshDaily(string code, out string why)
        {
            why = "";
            // An empty normalized code ends the fetch at once with a reason string.
            string mc = MarketData.Normalize(code);
            if (string.IsNullOrEmpty(mc)) { why = "代码无法识别"; return null; }
            try
            {
                // Tries MarketData's own daily feed for 25 bars first. Fewer than 3 bars, or an
                // exception, falls through to the direct HTTP request.
                var via = MarketData.GetKline(mc, Period.Day, 25);
                if (via != null && via.Count >= 3) return via;
            }
            catch { }
            string secid = null;
            // Codes starting "sh" map to prefix "1.", while "sz" and "bj" map to "0.". Anything
            // else is rejected.
            if (mc.StartsWith("sh")) secid = "1." + mc.Substring(2);
            else if (mc.StartsWith("sz")) secid = "0." + mc.Substring(2);
            else if (mc.StartsWith("bj")) secid = "0." + mc.Substring(2);
            if (secid == null) { why = "非沪深京代码"; return null; }
            string url = "https://push2his.eastmoney.com/api/qt/stock/kline/get?secid=" + secid + "&fields1=f1,f2,f3,f4,f5,f6&fields2=f51,f52,f53,f54,f55,f56,f57&klt=101&fqt=1&end=20500101&lmt=60";
            string body = null;
            // At most two attempts. A body without a "klines" key counts as a failure, and each
            // failed attempt waits 400 ms.
            for (int pass = 0; pass < 2; pass++)
            {
                try
                {
                    body = MarketData.HttpGet(url, "https://quote.eastmoney.com/");
                    if (!string.IsNullOrEmpty(body) && body.IndexOf("\"klines\"") >= 0) break;
                    body = null;
                }
                catch { body = null; }
                Thread.Sleep(400);
            }
            if (string.IsNullOrEmpty(body)) { why = "所有源都没拿到日线（东财超时, 源链也没给）"; return null; }
            Js j = null;
            try { j = Js.Parse(body); } catch { why = "行情解析失败"; return null; }
            if (j == null) { why = "行情解析失败"; return null; }
            var d = j["data"];
            if (d == null || !d.Exists) { why = "东财没有这只票的日线"; return null; }
            var ks = d["klines"];
            if (ks == null || !ks.IsArr || ks.Count == 0) { why = "东财返回的K线是空的"; return null; }
            var list = new List<Bar>();
            for (int i = 0; i < ks.Count; i++)
            {
                var s = ks[i].AsString(); if (string.IsNullOrEmpty(s)) continue;
                var f = s.Split(',');
                if (f.Length < 5) continue;
                var b = new Bar();
                DateTime t; double o, c, hh, ll;
                // Each entry is a comma-separated line. Fields 0 to 4 are read as date, open,
                // close, high and low, and a line that fails any parse is skipped.
                if (DateTime.TryParse(f[0], out t) && double.TryParse(f[1], out o) && double.TryParse(f[2], out c)
                    && double.TryParse(f[3], out hh) && double.TryParse(f[4], out ll))
                {
                    b.Time = t; b.Open = o; b.Close = c; b.High = hh; b.Low = ll;
                    list.Add(b);
                }
            }
            if (list.Count == 0) { why = "日线解析后为空"; return null; }
            return list;
        }

        /// <summary>
        /// Returns MinValue on failure, which turns off the freshness check in One.
        /// </summary>
        static DateTime MarketLatestDay()
        {
            try { return MarketData.MarketLatestDay(); } catch { }
            return DateTime.MinValue;
        }

        // ============================================================
        //  核心：单只判定（扫描 + 体检共用入口）
        // ============================================================
        public static Hit One(string code, List<Bar> bars, double minGap)
        {
            // Convenience form with no freshness check and normal post-open judgement.
            string why;
            return One(code, bars, minGap, DateTime.MinValue, out why, false);
        }

        public static Hit One(string code, List<Bar> bars, double minGap,
            DateTime marketDay, out string why)
        {
            return One(code, bars, minGap, marketDay, out why, false);
        }

        public static Hit One(string code, List<Bar> bars, double minGap,
            DateTime marketDay, out string why, bool preAuction)
        {
            // Order inside One: a synthetic today bar in pre-auction mode, then the freshness
            // check, then the placeholder check, then the weak/strong decision from Selector, then
            // figures used only for display. A stale or placeholder bar can still pass if
            // TryApplyLiveBar finds a quote in _liveMap.
            why = "";
            if (bars == null || bars.Count < 3) { why = "日线不足3根"; return null; }

            int last = bars.Count - 1;
            // Appends a flat zero-volume bar at yesterday's close, so bars[last-1] is always
            // yesterday. Example: last bar is yesterday's close of 12.30, so the added bar has all
            // four prices at 12.30 and Volume 0.
            if (preAuction && bars[last].Time.Date < DateTime.Now.Date)
            {
                var rs = new List<Bar>(bars);
                var syn = new Bar
                {
                    Time = DateTime.Now.Date,
                    Open = bars[last].Close, Close = bars[last].Close,
                    High = bars[last].Close, Low = bars[last].Close,
                    Volume = 0
                };
                rs.Add(syn);
                bars = rs;
                last = last + 1;
            }
            if (marketDay > DateTime.MinValue)
            {
                // In pre-auction mode freshness is checked on yesterday's bar, because today's bar
                // is synthetic.
                DateTime barday = preAuction ? bars[last - 1].Time.Date : bars[last].Time.Date;
                if (!Selector.IsFreshDay(barday, marketDay, DateTime.Now)
                    && !TryApplyLiveBar(code, ref bars, ref last))
                {
                    why = "日线未更新到 " + marketDay.ToString("MM-dd") + "（最后一根 " + barday.ToString("MM-dd") + "）";
                    return null;
                }
            }
            // ★ 没开盘占位行（今天 0 成交 + 开收高低相等）先挡一下，让"9:25 阶段"的弱转强不会误报
            // 9:25 之后东财开始返回有成交的今日K线，这一步就自然放行 —— 不改排序、不改基线
            // preAuction 放行今天 0 成交的占位行（productize：允许盘前候选）
            if (bars[last].Volume <= 0 && bars[last].Open == bars[last].Close && bars[last].High == bars[last].Low && !preAuction
                && !TryApplyLiveBar(code, ref bars, ref last))
            { PlaceholderSkipped++; why = "今天这根K线还没成交（占位行，行情未开始）"; return null; }

            var pick = new Pick { Code = code };
            // Selector decides the weak/strong label, the open-up flag and the gap. The rest of
            // One only filters on and decorates that result.
            Selector.FillWeakStrong(pick, bars, last, minGap);
            pick.WeakStrongText = pick.WeakStrongText ?? "";
            if (preAuction)
            {
                // 盘前口径：只要昨天弱就算候选，高开要等 9:25 才能定
                if (pick.WeakStrongText != "昨天弱") { why = "昨天不算弱"; return null; }
            }
            else
            {
                // Normal mode needs a label, an up-open and a gap of at least minGap. Example:
                // minGap 2.0 and OpenGap 1.5 is rejected with "高开 1.50% 未达门槛 2.0%".
                if (pick.WeakStrongText.Length == 0 || pick.WeakStrongText == "-") { why = "既不弱也没高开"; return null; }
                if (!pick.IsOpenUp) { why = "今天没高开"; return null; }
                if (pick.OpenGap < minGap) { why = "高开 " + pick.OpenGap.ToString("F2") + "% 未达门槛 " + minGap.ToString("F1") + "%"; return null; }
            }

            // Price starts at yesterday's close in pre-auction mode and today's close otherwise.
            // The quote step below may overwrite it.
            var h = new Hit {
                Code = code,
                Kind = pick.WeakStrongText,
                IsWeakStrong = pick.IsWeakStrong,
                IsBig = pick.IsWeakStrongBig,
                IsOpenUp = pick.IsOpenUp,
                GapPct = preAuction ? GapPending : pick.OpenGap,   // ★ 盘前还没开盘，高开幅度用占位值
                Open = preAuction ? -1 : bars[last].Open,
                Price = preAuction ? bars[last - 1].Close : bars[last].Close,
                TodayHigh = preAuction ? 0 : bars[last].High,
                Tip = pick.WeakStrongTip
            };
            if (preAuction && h.Tip != null)
                h.Tip = h.Tip + "\r\n\r\n★ 盘前候选：高开幅度等 9:25 集合竞价出来才定，9:25 正式判定会按【高开≥】门槛过滤。";

            // Both figures are measured against the close two bars back. Example: prior close
            // 10.00, yesterday close 10.20 and high 11.00 give YClosePct 2 and YHighPct 10.
            var yb = bars[last - 1];
            if (last >= 2 && bars[last - 2].Close > 0)
            {
                h.YClosePct = (yb.Close - bars[last - 2].Close) / bars[last - 2].Close * 100;
                h.YHighPct = (yb.High - bars[last - 2].Close) / bars[last - 2].Close * 100;
            }
            if (yb.Close > 0)
                h.TodayPct = (bars[last].Close - yb.Close) / yb.Close * 100;

            // limPct is the stock's limit minus 0.2. Example: LimitPct 10 gives 9.8, so "炸板" means
            // a high of at least 9.5 with a close under 9.3. A high of 10 and a close of 0.8 gives
            // "炸板/长上影". These reasons are display text only; they do not decide whether the stock
            // passes.
            double limPct = ZtGene.LimitPct(code) - 0.2;
            var reasons = new List<string>();
            if (h.YHighPct >= limPct - 0.3 && h.YClosePct < limPct - 0.5) reasons.Add("炸板");
            if (h.YHighPct >= 5.0 && h.YClosePct <= 1.0) reasons.Add("长上影");
            if (h.YClosePct <= -4.0) reasons.Add("大阴线");
            h.WeakReason = reasons.Count > 0 ? string.Join("/", reasons.ToArray()) : "（昨天不算弱）";

            Quote q = null;
            try
            {
                q = null;
                // Tries the live map by raw code, then by normalized code, and only then a
                // MarketData.GetQuote call. A valid quote replaces the name and any positive
                // price.
                if (_liveMap != null && _liveMap.Count > 0)
                {
                    try { _liveMap.TryGetValue(code, out q); } catch { q = null; }
                    if (q == null)
                    {
                        try { string n = MarketData.Normalize(code); if (!string.IsNullOrEmpty(n)) _liveMap.TryGetValue(n, out q); } catch { q = null; }
                    }
                }
                if (q == null) q = MarketData.GetQuote(code);
                if (q != null && q.Valid)
                {
                    if (!string.IsNullOrEmpty(q.Name)) h.Name = q.Name;
                    if (q.Price > 0) h.Price = q.Price;
                }
            }
            catch { }
            // Falls back to the code so the row never shows an empty name.
            if (string.IsNullOrEmpty(h.Name)) h.Name = code;

            // ★ 近10根里达到涨停阈值的根数，以及有效根数（分母）
            try
            {
                // Computed on the possibly patched bars. A failure leaves Act10 and Act10Bars at
                // 0.
                ComputeAct10(bars, last, limPct, h);
            }
            catch { }

            // ★ N 板计算: 从昨天起往前数连续涨停根数
            try
            {
                h.Boards = ComputeBoards(bars, last, limPct);
            }
            catch { }

            return h;
        }

        /// <summary>从昨天起往前数连续涨停根数（不含今天），遇到不涨停的一根就停。</summary>
        static int ComputeBoards(List<Bar> bars, int last, double limPct)
        {
            // Walks back from yesterday and stops at the first bar below limPct or with no
            // positive previous close. k stops at 1 because each bar needs the one before it.
            // Example: closes 10, 11, 12.1 ending yesterday, with limPct 9.8, give 2.
            int n = 0;
            for (int k = last - 1; k >= 1; k--)
            {
                double pc = bars[k-1].Close;
                if (pc <= 0) break;
                double pct = (bars[k].Close - pc) / pc * 100;
                if (pct >= limPct) n++;
                else break;
            }
            return n;
        }

        static void ComputeAct10(List<Bar> bars, int last, double limPct, Hit h)
        {
            if (bars == null || h == null) return;
            // Looks at up to 10 bars before today, indices max(1, last-10) to last-1. Example:
            // last=19 checks bars 9 to 18. The hit threshold is 0.5 below limPct, so it is looser
            // than ComputeBoards.
            int start = last - 10; if (start < 1) start = 1;
            int ztCount = 0, bagCount = 0;
            for (int i = start; i <= last - 1; i++)
            {
                double pc = bars[i-1].Close;
                if (pc <= 0) continue;
                // The denominator counts only bars whose previous close is positive. With fewer
                // than 11 bars the window is shorter, and Act10Bars shows that.
                bagCount++;
                double pct = (bars[i].Close - pc) / pc * 100;
                if (pct >= limPct - 0.5) ztCount++;
            }
            h.Act10 = ztCount;
            h.Act10Bars = bagCount;
        }

    }
}
