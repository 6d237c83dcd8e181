/*
 * Builds a daily candidate pool of recently limit-up stocks and scores them for several setups: an
 * N-shaped second wave, a tail-session dip, consecutive-board strength, an opening-auction
 * adjustment and a tail-session buy point. BuildTailPool deduplicates a live scan, keeps
 * main-board codes only, and falls back to local history when the scan yields nothing. It caches
 * the untrimmed list per calendar day in lock-guarded static fields; TrimPool orders and caps each
 * copy. PickNShape, PickTailDip and PickLianban each create fresh Pick lists. ApplyAuction and
 * PickTailBuy then rewrite scores, reasons and order of an existing Pick list in place. Private
 * helpers derive moving averages, prior lows and volume means from daily bars, either relative to
 * today or to a backtest date.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>连板股的候选池、形态打分与尾盘买点判定。</summary>
    public static class Selector
    {
        // ---------------- 过滤阈值 ----------------
        /// <summary>第一波涨幅 10%-70%。</summary>
        public const double MinWave1 = 0.10, MaxWave1 = 0.70;
        /// <summary>回调幅度 3%-20%。</summary>
        public const double MinPull = 0.03, MaxPull = 0.20;
        /// <summary>回调天数 2-15 天。</summary>
        public const int MinPullDays = 2, MaxPullDays = 15;
        /// <summary>最新价 ≥ 第一波起点低点的此倍数。不达标(更弱)即剔除, 不参与选股。</summary>
        public const double MinL0Ratio = 0.96;
        public const int LeaderBoards = 2;
        public const double LeaderWave1 = 0.20;

        /// <summary>
        /// These five are mutable statics rather than constants, so a change affects every later
        /// PickTailBuy call. MaxAmpHard is a percent of the previous close and drives the first
        /// veto there.
        /// </summary>
        public static double MaxAmpHard = 5.0;             // 今日振幅硬剔除(%)
        /// <summary>
        /// The three percentages are applied to the current price in PickTailBuy: at 10.00 with the
        /// defaults, the stop is 9.50 and the targets are 10.50 and 11.00. TailHoldDays only
        /// appears in the PlanText string.
        /// </summary>
        public static double StopLossPct = 5.0;            // 止损(%)
        public static double Target1Pct = 5.0;             // 目标1(%)
        public static double Target2Pct = 10.0;            // 目标2(%)
        public static int TailHoldDays = 5;                // 持有天数

        /// <summary>
        /// Holds the full, untrimmed pool from the last build together with the yyyyMMdd day it was
        /// built. A cache hit re-trims a copy to the caller's cap, so a small cap on one call never
        /// shrinks what later calls get. The list is null until the first build.
        /// </summary>
        static System.Collections.Generic.List<ZtRecord> _tailPoolAll = null;
        static string _tailPoolDay = "";
        /// <summary>
        /// These counts are replayed in the cache-hit log line, so they describe the scan that
        /// filled the cache, not the current call.
        /// </summary>
        static int _tailPoolDrop20 = 0, _tailPoolDrop30 = 0;   // 最近一次建池剔除的 创业板/北交所 只数, 供界面显示
        /// <summary>
        /// Every read and write of the three cache fields happens inside this lock. The scan itself
        /// runs outside it.
        /// </summary>
        static readonly object _tailPoolLock = new object();
        /// <summary>
        /// Only Now() reads this field, and only AnalyzeNShape calls Now(). BuildTailPool,
        /// MaWithToday and the MaBefore-style helpers read DateTime.Now directly.
        /// </summary>
        public static System.DateTime NowForTest = System.DateTime.MinValue;   // 自检假装"现在"用的, 不动真实时间

        /// <summary>按最高连板、再按连板数降序，取前 cap 只。</summary>
        static List<ZtRecord> TrimPool(List<ZtRecord> src, int cap)
        {
            // Sorting a copy keeps the cached list's order and length untouched when a trimmed
            // view is returned.
            List<ZtRecord> c = new List<ZtRecord>(src);
            // Ordering is descending MaxBoards, then descending Boards: (MaxBoards 3, Boards 1)
            // ranks above (MaxBoards 2, Boards 2). List.Sort is not stable, so fully tied records
            // may come out in any order.
            c.Sort(delegate(ZtRecord p, ZtRecord q) {
                if (p.MaxBoards != q.MaxBoards) return q.MaxBoards.CompareTo(p.MaxBoards);
                return q.Boards.CompareTo(p.Boards);
            });
            // A cap of zero or less returns every record.
            if (cap > 0 && c.Count > cap) c = c.GetRange(0, cap);
            return c;
        }

        /// <summary>
        /// 【建候选池】近 days 个交易日触及涨停的票，只留 10cm 主板，按连板数降序前 cap 只。
        /// 同一天再次调用直接用当天已扫出来的名单，不再重扫（force 时强制重扫）。
        /// </summary>
        public static List<ZtRecord> BuildTailPool(int days, int cap, Action<string> log)
        {
            // Defaults force to false, so a same-day call reuses the cached pool.
            return BuildTailPool(days, cap, log, false);
        }

        /// <summary>
        /// force only skips the cache read. A forced scan still overwrites the cache for the day.
        /// </summary>
        public static List<ZtRecord> BuildTailPool(int days, int cap, Action<string> log, bool force)
        {
            // Zero or negative days falls back to MaxPullDays, i.e. 15.
            if (days <= 0) days = MaxPullDays;
            // The cache key uses the wall clock, not Now(), so NowForTest does not change which
            // day's cache is used.
            string today = DateTime.Now.ToString("yyyyMMdd");

            if (!force) lock (_tailPoolLock)
            {
                // The key is the day alone; days is not compared. A second call on the same day
                // with a different days value gets the list scanned with the earlier value,
                // although the log line prints the new one.
                if (_tailPoolAll != null && _tailPoolDay == today)
                {
                    List<ZtRecord> trimmed = TrimPool(_tailPoolAll, cap);
                    if (log != null) log(string.Format(
                        "候选池 {0} 只 · 用【当天已扫的名单】（近 {1} 日涨停 · 只留 10cm 主板，已排除 20cm {2} 只 / 30cm {3} 只）· 当天不再重扫",
                        trimmed.Count, days, _tailPoolDrop20, _tailPoolDrop30));
                    return trimmed;
                }
            }

            List<ZtRecord> pool = new List<ZtRecord>();
            string src = "";
            int drop20 = 0, drop30 = 0;
            try
            {
                // A null or empty result, or any exception from the scan, leaves pool empty, and
                // control falls through to the local-history fallback.
                List<LiveZt> live = FastZtScan.Scan(days, true, log);
                if (live != null && live.Count > 0)
                {
                    // The scan can report the same stock several times, for example once per
                    // limit-up day. byCode folds those repeats into one record keyed by normalized
                    // code.
                    Dictionary<string, ZtRecord> byCode = new Dictionary<string, ZtRecord>();
                    // 被排除的同一只票只计一次。
                    HashSet<string> removed = new HashSet<string>();
                    for (int i = 0; i < live.Count; i++)
                    {
                        LiveZt item = live[i];
                        if (item == null || string.IsNullOrEmpty(item.Code)) continue;
                        // Normalizing first means differently written forms of one code merge into
                        // one record and are counted only once when rejected.
                        string code = MarketData.Normalize(item.Code);
                        if (string.IsNullOrEmpty(code)) continue;
                        // Codes failing IsMainBoard are dropped. The removed set ensures each is
                        // counted once: Beijing-exchange codes go to drop30, and all other
                        // non-main-board codes go to drop20.
                        if (!ZtGene.IsMainBoard(code))   // 只交易 10cm 主板
                        {
                            if (removed.Add(code))
                            {
                                string pure = ZtGene.Pure(code);
                                if (ZtGene.IsBeiJiao(pure)) drop30++; else drop20++;
                            }
                            continue;
                        }
                        ZtRecord rec;
                        if (!byCode.TryGetValue(code, out rec))
                        {
                            // The first sighting seeds Boards and MaxBoards with the same value.
                            // Reason is a fixed source label, not a theme.
                            rec = new ZtRecord();
                            rec.Code = code;
                            rec.Date = item.Date;
                            rec.Boards = item.Boards;
                            rec.MaxBoards = item.Boards;
                            rec.Reason = "通达信实时扫描";
                            byCode[code] = rec;
                        }
                        else
                        {
                            // Later sightings keep the latest date and the largest board count,
                            // each taken independently. Entries (d1, 1), (d2, 2), (d3, 1) end as
                            // Date d3, Boards 2, MaxBoards 2.
                            if (item.Date > rec.Date) rec.Date = item.Date;
                            if (item.Boards > rec.MaxBoards) rec.MaxBoards = item.Boards;
                            if (item.Boards > rec.Boards) rec.Boards = item.Boards;
                        }
                    }
                    // Order follows dictionary enumeration; TrimPool reorders the list later.
                    pool = new List<ZtRecord>(byCode.Values);
                    src = "通达信实时扫描";

                    // 扫描结果没有名称时用 HTTP 行情补。
                    try
                    {
                        // Only records with a null or empty name are queried. A failure anywhere
                        // in this block is logged and leaves those names empty, but keeps the
                        // pool.
                        List<string> needNames = new List<string>();
                        foreach (ZtRecord r in pool)
                            if (r != null && !string.IsNullOrEmpty(r.Code) && (r.Name == null || r.Name.Length == 0)) needNames.Add(r.Code);
                        if (needNames.Count > 0)
                        {
                            Dictionary<string, ChanAlert.Data.Quote> snap = MarketData.GetQuotes(needNames);
                            int filled = 0;
                            ChanAlert.Data.Quote q;
                            // A name is written only when the snapshot has a quote for the
                            // record's normalized code and that quote's name is non-empty. filled
                            // counts these writes for the log line.
                            foreach (ZtRecord r in pool)
                                if (r != null && (r.Name == null || r.Name.Length == 0) && snap != null && snap.TryGetValue(r.Code, out q) && q != null && !string.IsNullOrEmpty(q.Name))
                                { r.Name = q.Name; filled++; }
                            if (log != null) log(string.Format("补名称 {0}/{1} 只（HTTP 行情）", filled, needNames.Count));
                        }
                    }
                    catch (Exception ex) { ChanAlert.Core.ErrLog.Note("Selector.BuildTailPool.补名", ex); }
                }
            }
            catch (Exception ex) { ChanAlert.Core.ErrLog.Note("Selector.BuildTailPool.实时", ex); }

            // Reached both when the live scan threw and when it produced no main-board records. In
            // the latter case drop20 and drop30 keep the counts from the live pass.
            if (pool.Count == 0)
            {
                // 实时扫描拿不到时回退本地库
                try
                {
                    if (log != null) log("通达信实时扫不到涨停池，回退到本地库");
                    List<ZtRecord> list = ZtHistory.RecentStocks(days);
                    if (list != null)
                        for (int i = 0; i < list.Count; i++)
                        {
                            ZtRecord r = list[i];
                            // Fallback records are filtered by IsMainBoard but are not counted in
                            // the drop totals and are not merged by code here.
                            if (r != null && !string.IsNullOrEmpty(r.Code) && ZtGene.IsMainBoard(r.Code)) pool.Add(r);
                        }
                    src = "本地涨停库（回退）";
                }
                catch (Exception ex) { ChanAlert.Core.ErrLog.Note("Selector.BuildTailPool.回退", ex); }
            }

            // rawCount is taken before trimming so the log can show how many the cap cut off.
            int rawCount = pool.Count;
            lock (_tailPoolLock)
            {
                // The cache is written even when pool is empty, so an empty result is reused for
                // the rest of the day unless force is passed.
                _tailPoolAll = new List<ZtRecord>(pool);
                _tailPoolDay = today;
                _tailPoolDrop20 = drop20;
                _tailPoolDrop30 = drop30;
            }
            pool = TrimPool(pool, cap);
            if (log != null)
            {
                string dropNote = "";
                if (drop20 > 0 || drop30 > 0) dropNote = string.Format("，已排除 20cm {0} 只 / 30cm 北交所 {1} 只", drop20, drop30);
                // Example: 80 records with cap 30 produce the note with 80 as the filtered count
                // and 30 as the number kept. When nothing was cut, the note is empty.
                string capNote = pool.Count < rawCount ? string.Format("（过滤后 {0} 只，按连板数取前 {1}）", rawCount, pool.Count) : "";
                log(string.Format("候选池 {0} 只{1}（{2} · 近 {3} 个交易日涨停 · 只留 10cm 主板{4}）", pool.Count, capNote, src, days, dropNote));
            }
            return pool;
        }

        /// <summary>【N字龙头二波形态】逐只分析候选，按排名取前 topN。</summary>
        public static List<Pick> PickNShape(List<ZtRecord> candidates, Action<string> progress, int topN)
        {
            int failed;
            // Each shorter overload discards the extra out values and fills in defaults. The
            // three-out overload below also looks up the market's latest trading day.
            return PickNShape(candidates, progress, topN, out failed);
        }

        public static List<Pick> PickNShape(List<ZtRecord> candidates, Action<string> progress, int topN, out int failed)
        {
            int stale;
            return PickNShape(candidates, progress, topN, out failed, out stale);
        }

        public static List<Pick> PickNShape(List<ZtRecord> candidates, Action<string> progress, int topN, out int failed, out int skippedStale)
        {
            DateTime marketDay = DateTime.MinValue;
            // If the lookup throws, marketDay stays MinValue. That disables the staleness check in
            // AnalyzeNShape and IsFreshDay, so old bars are scored.
            try { marketDay = MarketData.MarketLatestDay(); } catch { }
            return PickNShape(candidates, progress, topN, out failed, out skippedStale, marketDay);
        }

        public static List<Pick> PickNShape(List<ZtRecord> candidates, Action<string> progress, int topN, out int failed, out int skippedStale, DateTime marketDay)
        {
            List<Pick> list = new List<Pick>();
            failed = 0;
            skippedStale = 0;
            if (candidates == null) return list;
            // The notice about skipping stale stocks is printed only when a real market day is
            // known.
            if (progress != null && marketDay > DateTime.MinValue)
                progress("大盘最新交易日 " + marketDay.ToString("MM-dd") + " —— 日线没更新到这天的票会跳过, 不用旧K线算分");

            int done = 0;
            int consecFail = 0;
            DateTime t0 = DateTime.Now;
            foreach (ZtRecord rec in candidates)
            {
                done++;
                // Progress is reported every fifth candidate and on the last one.
                if (progress != null && (done % 5 == 0 || done == candidates.Count))
                {
                    double elapsed = (DateTime.Now - t0).TotalSeconds;
                    double avg = done > 0 ? elapsed / done : 0;
                    // The ETA is the remaining count times the mean seconds so far. After 10 of 50
                    // candidates in 20 s, eta = ceil(40 × 2) = 80.
                    int eta = (int)Math.Ceiling((candidates.Count - done) * avg);
                    progress(string.Format("正在分析 N字龙头二波形态：第 {0}/{1} 只（{2} {3}）· 已命中 {4} 只 · 取数失败 {5} · 数据陈旧跳过 {6} · 预计还需 {7}s",
                        done, candidates.Count, rec.Name, rec.Code, list.Count, failed, skippedStale, eta));
                }

                bool dataOk;
                string why;
                Pick p = AnalyzeNShape(rec, marketDay, out dataOk, out why);
                // Stale detection matches the text prefix that AnalyzeNShape writes when the
                // freshness check fails, so rewording that message changes this count. Stale
                // stocks neither add to nor reset consecFail.
                if (dataOk && why != null && why.StartsWith("日线未更新到"))
                {
                    skippedStale++;
                    continue;
                }
                // dataOk is false only for a null record or fewer than 40 usable bars. A fetched
                // stock that fails the shape thresholds still counts as a success and resets the
                // streak.
                if (!dataOk)
                {
                    failed++;
                    consecFail++;
                    // Twelve fetch failures in a row end the scan early. Picks found before the
                    // break are still sorted, capped and returned.
                    if (consecFail >= 12)
                    {
                        if (progress != null)
                            progress(string.Format("连续 {0} 只取不到行情，已中止扫描。多半是行情接口被限流，等几分钟再点【开始选股】重试。", consecFail));
                        break;
                    }
                }
                else consecFail = 0;
                // A null Pick with good data means the stock failed a hard threshold; it is simply
                // not added.
                if (p != null) list.Add(p);
            }

            // Ranking is delegated to Pick.ByRank, and the cap is applied only after sorting, so
            // topN keeps the best-ranked picks.
            list.Sort(delegate(Pick a, Pick b) { return Pick.ByRank(a, b); });
            if (topN > 0 && list.Count > topN) list = list.GetRange(0, topN);
            return list;
        }

        /// <summary>周末或 09:35 前：日线可能还没刷新到当天。</summary>
        public static bool BeforeOpenGrace(System.DateTime now)
        {
            // Weekends count as grace all day. On weekdays the cutoff is minute 575 (09:35), so
            // 09:34 returns true and 09:35 returns false.
            if (now.DayOfWeek == System.DayOfWeek.Saturday || now.DayOfWeek == System.DayOfWeek.Sunday) return true;
            int m = now.Hour * 60 + now.Minute;
            return m < 9 * 60 + 35;
        }

        /// <summary>最后一根真实 K 线的下标：今天成交量为 0 的占位行不算。</summary>
        public static int LastRealIndex(List<Bar> bars, DateTime now)
        {
            if (bars == null || bars.Count == 0) return -1;
            int last = bars.Count - 1;
            Bar bar = bars[last];
            // Only the final bar is examined. A lone zero-volume bar dated today gives −1, which
            // callers must treat as no real bar.
            if (bar != null && bar.Time.Date == now.Date && bar.Volume <= 0) return last - 1;
            return last;
        }

        /// <summary>日线是否已经更新到 marketDay（盘前允许停在上一个交易日）。</summary>
        public static bool IsFreshDay(DateTime gotDay, DateTime marketDay, DateTime now)
        {
            // An unknown market day (MinValue) never marks data stale.
            if (marketDay <= DateTime.MinValue) return true;
            gotDay = gotDay.Date; marketDay = marketDay.Date;
            if (gotDay == marketDay) return true;
            // Bars newer than the market day, or a market day later than today, both count as
            // fresh.
            if (gotDay > marketDay) return true;
            if (marketDay > now.Date) return true;
            // 盘前当天还没有日线，上一个交易日的 K 线仍算有效。
            if (marketDay == now.Date && BeforeOpenGrace(now) && gotDay == PrevTradeDay(marketDay)) return true;
            return false;
        }

        /// <summary>前一个交易日(跳过周六周日)。不处理节假日。</summary>
        public static DateTime PrevTradeDay(DateTime d)
        {
            // Steps back one day, then past Saturday and Sunday, so Monday maps to the previous
            // Friday. Holidays are treated as trading days.
            DateTime x = d.Date.AddDays(-1);
            while (x.DayOfWeek == DayOfWeek.Saturday || x.DayOfWeek == DayOfWeek.Sunday) x = x.AddDays(-1);
            return x;
        }

        /// <summary>算某只连板股的 N 字 + 二波形态分</summary>
        public static Pick AnalyzeNShape(ZtRecord rec) { bool ok; string why; return AnalyzeNShape(rec, DateTime.MinValue, out ok, out why); }
        /// <summary>
        /// Both short overloads pass MinValue as the market day, so they never reject stale bars.
        /// </summary>
        public static Pick AnalyzeNShape(ZtRecord rec, out bool dataOk) { string w; return AnalyzeNShape(rec, DateTime.MinValue, out dataOk, out w); }

        public static Pick AnalyzeNShape(ZtRecord rec, DateTime marketDay, out bool dataOk, out string why)
        {
            // From here on, dataOk stays false only for fetch problems. Every later null return
            // with dataOk true is a shape rejection, which PickNShape counts differently.
            dataOk = false; why = "";
            if (rec == null) { why = "记录为空"; return null; }
            // Asks for 150 daily bars. Fewer than 40 is reported as a data failure.
            List<Bar> ks = MarketData.GetKline(rec.Code, Period.Day, 150);
            if (ks == null || ks.Count < 40) { why = "日线不足40根"; return null; }
            dataOk = true;
            int b = ks.Count - 1;
            // A zero-volume bar dated today by Now() is a placeholder and is cut off.
            // LastRealIndex then repeats the check on the shortened list, so b ends on the newest
            // real bar.
            if (ks.Count >= 2 && ks[b].Time.Date == Now().Date && ks[b].Volume <= 0) { ks = ks.GetRange(0, b); b = ks.Count - 1; if (ks.Count < 40) { why = "日线不足40根（今天占位行已剔除）"; return null; } }
            b = LastRealIndex(ks, Now());
            if (b < ks.Count - 1) { ks = ks.GetRange(0, b + 1); if (ks.Count < 40) { why = "日线不足40根（今天占位行已剔除）"; return null; } }
            // With a known market day, a series whose newest real bar lags behind it returns null
            // with a why text starting with the stale prefix that PickNShape counts.
            if (marketDay > DateTime.MinValue && !IsFreshDay(ks[b].Time.Date, marketDay, Now()))
            { why = "日线未更新到 " + marketDay.ToString("MM-dd") + "（最后一根 " + ks[b].Time.ToString("MM-dd") + "）"; return null; }
            // ---- 定位龙头那次涨停(第一波起点) ----
            int idxLimitUp = -1;
            // Walks back from the newest bar to the first one dated on or before rec.Date. That is
            // the limit-up day itself or, if that day is missing, the nearest earlier bar.
            for (int i = b; i >= 0; i--)
                if (ks[i].Time.Date <= rec.Date) { idxLimitUp = i; break; }
            if (idxLimitUp < 0) { why = "K线窗口里找不到 " + rec.Date.ToString("MM-dd") + " 那次涨停（数据太旧或太短）"; return null; }
            // Requires at least 10 earlier bars. The wave-low scan reaches 6 bars before the
            // limit-up, and index b − 1 is used later for ChangePct.
            if (idxLimitUp < 10) { why = "那次涨停距窗口起点太近（前不足10根）"; return null; }  // 第一波低点需再往前 6 根
            // A limit-up on the newest bar leaves no pullback to measure.
            if (idxLimitUp == b) { why = "涨停就在最新一天, 不是回调形态"; return null; }

            // ---- 均线 ----
            double[] closes = new double[ks.Count];
            for (int i = 0; i < ks.Count; i++) closes[i] = ks[i].Close;
            // Both averages end at b inclusive. Avg clamps the start at 0 and divides by the
            // actual window length.
            double ma10 = Avg(closes, Math.Max(0, b - 9), b);
            double ma20 = Avg(closes, Math.Max(0, b - 19), b);

            // ---- 第一波起点低点 / 龙头高点 ----
            int waveLowFrom = Math.Max(0, idxLimitUp - 6);
            double waveLow = double.MaxValue;
            for (int i = waveLowFrom; i <= idxLimitUp; i++) if (ks[i].Low < waveLow) waveLow = ks[i].Low;

            // The leader high is the highest High from the limit-up bar to b. The strict
            // comparison keeps the earliest bar reaching that high, which sets pullDays.
            double leaderHigh = double.MinValue; int leaderIdx = idxLimitUp;
            for (int i = idxLimitUp; i <= b; i++) if (ks[i].High > leaderHigh) { leaderHigh = ks[i].High; leaderIdx = i; }

            double curClose = ks[b].Close;
            // Non-positive prices would break the ratios below, so the stock is rejected.
            if (waveLow <= 0 || leaderHigh <= 0 || curClose <= 0) return null;

            // Worked numbers: waveLow 10.00, leaderHigh 14.00, close 12.60 give wave1 0.40 and
            // pull 0.10. With the high five bars ago, pullDays is 5.
            double wave1 = (leaderHigh - waveLow) / waveLow;                  // 第一波涨幅
            double pull = (leaderHigh - curClose) / leaderHigh;               // 调整幅度
            int pullDays = b - leaderIdx;                                      // 调整天数
            // The board count comes from ZtHistory over the last 20 days, not from rec.Boards or
            // rec.MaxBoards.
            int boards = ZtHistory.MaxBoards(rec.Code, 20);                    // 近 20 日最高连板

            // ---- 硬门槛剔除 ----
            if (wave1 < MinWave1) return null;                                 // 第一波不够
            if (wave1 > MaxWave1) return null;                                 // 涨幅过大不接
            if (pull < MinPull || pull > 0.20) return null;                    // 调整质量
            if (pullDays < MinPullDays || pullDays > MaxPullDays) return null;
            if (curClose < waveLow * MinL0Ratio) return null;                  // 跌破起点
            // Stocks with two or more boards skip this gate.
            if (boards < 2 && wave1 < 0.20) return null;                       // 1板且第一波弱

            // ---- 打分 ----
            Pick p = new Pick();
            p.Code = rec.Code; p.Name = rec.Name;
            p.Kind = PickKind.NShape;
            p.Price = curClose;
            // A percent change against the prior bar. b − 1 is valid because the limit-up index is
            // at least 10 and below b.
            p.ChangePct = ks[b - 1].Close > 0 ? (curClose - ks[b - 1].Close) / ks[b - 1].Close * 100 : 0;
            // FloatCap is fixed at 0 for this setup. Theme takes rec.Reason, which for
            // live-scanned records is the source label set in BuildTailPool.
            p.Boards = boards; p.FloatCap = 0; p.Theme = rec.Reason;
            p.Wave1Pct = wave1; p.PullPct = pull; p.PullDays = pullDays;
            // MA5（今天 vs 昨天的 5 日均线），只记录不拦
            try
            {
                // These averages refetch bars by code against the wall clock, not ks. Any
                // exception is swallowed and leaves the MA5 fields at their defaults, so the pick
                // still scores.
                double cur = curClose;
                double ma5a = MaWithToday(rec.Code, cur, 5);        // 今天 5 日均线
                double ma5b = MaBeforeToday(rec.Code, 5);           // 昨天的 5 日均线
                p.Ma5 = ma5a; p.HasMa5 = ma5a > 0; p.Above5 = ma5a > 0 && cur >= ma5a; p.Ma5Up = ma5a > 0 && ma5b > 0 && ma5a > ma5b;
            }
            catch { }

            // Section maxima are 25 + 20 + 20 + 15 + 15 + 10 + 5 + 8 = 118, so the raw total can
            // exceed 100 before the cap.
            double sc = 0;

            // 1. 第一波强度 (25 分)
            if (wave1 >= 0.60) { sc += 25; p.Reasons.Add("第一波翻倍级 +" + (wave1 * 100).ToString("F0") + "%"); }
            else if (wave1 >= 0.35) { sc += 20; p.Reasons.Add("第一波强 +" + (wave1 * 100).ToString("F0") + "%"); }
            else if (wave1 >= 0.20) { sc += 14; p.Reasons.Add("第一波 +" + (wave1 * 100).ToString("F0") + "%"); }
            else { sc += 8; p.Reasons.Add("第一波 +" + (wave1 * 100).ToString("F0") + "%"); }

            // 2. 龙头连板数 (20 分)
            if (p.Boards >= 4) { sc += 20; p.Reasons.Add("曾" + p.Boards + "连板(龙头)"); }
            else if (p.Boards == 3) { sc += 15; p.Reasons.Add("曾3连板"); }
            else if (p.Boards == 2) { sc += 10; p.Reasons.Add("曾2连板"); }
            else { sc += 5; p.Reasons.Add("曾涨停"); }

            // 3. 回调幅度 (20 分)
            if (pull >= 0.12 && pull <= 0.28) { sc += 20; p.Reasons.Add("回调" + (pull * 100).ToString("F0") + "%(黄金坑)"); }
            else if (pull < 0.12) { sc += 12; p.Reasons.Add("回调" + (pull * 100).ToString("F0") + "%(浅)"); }
            else if (pull <= 0.38) { sc += 10; p.Reasons.Add("回调" + (pull * 100).ToString("F0") + "%"); }
            else { sc += 3; p.Reasons.Add("回调" + (pull * 100).ToString("F0") + "%(较深)"); }

            // 4. 调整天数 (15 分)
            if (pullDays >= 3 && pullDays <= 8) { sc += 15; p.Reasons.Add("回调" + pullDays + "天(节奏好)"); }
            else if (pullDays < 3) { sc += 8; p.Reasons.Add("回调" + pullDays + "天(刚开始)"); }
            else { sc += 6; p.Reasons.Add("回调" + pullDays + "天(偏久)"); }

            // 5. 缩量质量 (15 分) —— 近 3 日 vs 龙头那几根的平均量
            double leaderAvg = AvgVol(ks, idxLimitUp, Math.Min(idxLimitUp + 3, b));
            // leaderAvg covers the limit-up bar and up to three bars after it, capped at b.
            // recentAvg covers the last three bars.
            double recentAvg = AvgVol(ks, Math.Max(0, b - 2), b);
            double shrink = leaderAvg > 0 ? recentAvg / leaderAvg : 1;
            // Example: leaderAvg 1,000,000 and recentAvg 350,000 give shrink 0.35, worth +15. If
            // leaderAvg is 0, shrink is taken as 1, which scores as flat volume (+4).
            if (shrink <= 0.40) { sc += 15; p.Reasons.Add("缩量到位" + (shrink * 100).ToString("F0") + "%"); }
            else if (shrink <= 0.70) { sc += 10; p.Reasons.Add("缩量" + (shrink * 100).ToString("F0") + "%"); }
            else if (shrink <= 1.0) { sc += 4; p.Reasons.Add("量能持平"); }
            else { p.Reasons.Add("仍在放量(未缩量)"); }
            p.ShrinkRatio = shrink;

            // 6. 10 日线附近 (只加分)
            if (ma10 > 0)
            {
                // Close within −2% to +6% of MA10 earns the most. At MA10 10.00, a close of 10.40
                // (d10 0.04) gets +10.
                double d10 = (curClose - ma10) / ma10;
                if (d10 >= -0.02 && d10 <= 0.06) { sc += 10; p.Reasons.Add("紧贴10日线"); }
                else if (curClose > ma10) { sc += 5; p.Reasons.Add("站上10日线"); }
                else { sc += 3; p.Reasons.Add("跌破10日线" + (d10 * 100).ToString("F0") + "%"); }
            }

            // 7. 站上 20 日线 (加分；不剔除)
            if (ma20 > 0 && curClose > ma20) sc += 5;

            // 8. 今天收阳 (加分)
            if (ks[b].Close > ks[b].Open && ks[b].Close > ks[b - 1].Close) { sc += 8; p.Reasons.Add("今日收阳企稳"); }

            // ScoreRaw keeps the uncapped total. Example: wave 0.40 (+20), 3 boards (+15), pull
            // 0.10 (+12), 5 days (+15), shrink 0.35 (+15), near MA10 (+10), above MA20 (+5),
            // rising day (+8) totals 100.
            p.ScoreRaw = sc;
            if (sc > 100) sc = 100;                                            // UI 统一按 0~100 展示
            p.Score = sc;
            return p;
        }

        /// <summary>【尾盘低吸】今日涨 1%~8.5%、从日内高点回落 0.5%~5% 的近期涨停股。</summary>
        public static List<Pick> PickTailDip(List<ZtRecord> candidates, Action<string> progress, int topN)
        {
            List<Pick> list = new List<Pick>();
            if (candidates == null) return list;
            List<string> codes = new List<string>();
            // Codes are deduplicated in first-seen order for one batched quote request. Candidates
            // themselves are not deduplicated in the loop below.
            foreach (ZtRecord r in candidates) if (!codes.Contains(r.Code)) codes.Add(r.Code);
            if (codes.Count == 0) return list;

            // One batch fetch serves the whole loop. Lookups in the loop use the normalized code.
            Dictionary<string, ChanAlert.Data.Quote> quotes = MarketData.GetQuotes(codes);
            if (progress != null) progress("取到 " + quotes.Count + " 只快照, 开始筛选...");
            int n = 0;
            foreach (ZtRecord r in candidates)
            {
                n++;
                if (progress != null && n % 20 == 0) progress("分析 " + n + "/" + candidates.Count);
                string code = MarketData.Normalize(r.Code);
                ChanAlert.Data.Quote q;
                // A candidate needs a valid quote, a change between 1% and 8.5% inclusive, and a
                // positive previous close.
                if (!quotes.TryGetValue(code, out q) || !q.Valid || q.ChangePct < 1 || q.ChangePct > 8.5 || q.PreClose <= 0) continue;
                // dip is the fraction below the intraday high. High 10.40 with price 10.20 gives
                // 0.0192, inside the 0.5%–5% window and in the 1%–3% best band.
                double dip = q.High > 0 ? (q.High - q.Price) / q.High : 0;
                if (dip < 0.005 || dip > 0.05) continue;

                Pick p = new Pick();
                p.Code = code; p.Name = q.Name;
                p.Kind = PickKind.TailDip;
                p.Price = q.Price; p.ChangePct = q.ChangePct;
                p.Boards = ZtHistory.MaxBoards(r.Code, 20);
                p.Theme = r.Reason;

                double sc = 0;
                // Maximum is 25 + 25 + 25 + 10 + 5 = 90. Example: change 3.5% (+25), dip 1.9%
                // (+25), two boards (+18), a reason (+10) and the final +5 give 83.
                if (q.ChangePct >= 2 && q.ChangePct <= 6) { sc += 25; p.Reasons.Add("涨幅" + q.ChangePct.ToString("F1") + "%(适中)"); }
                else { sc += 12; p.Reasons.Add("涨幅" + q.ChangePct.ToString("F1") + "%"); }

                if (dip >= 0.01 && dip <= 0.03) { sc += 25; p.Reasons.Add("尾盘回落" + (dip * 100).ToString("F1") + "%(低吸位)"); }
                else { sc += 12; p.Reasons.Add("回落" + (dip * 100).ToString("F1") + "%"); }

                if (p.Boards >= 3) { sc += 25; p.Reasons.Add("近期" + p.Boards + "连板(人气股)"); }
                else if (p.Boards == 2) { sc += 18; p.Reasons.Add("近期2连板"); }
                else { sc += 10; p.Reasons.Add("近期涨停"); }

                if (!string.IsNullOrEmpty(r.Reason)) { sc += 10; p.Reasons.Add("题材:" + Trim(r.Reason, 18)); }
                // Every pick reaching here has ChangePct of at least 1, so each gets this +5.
                if (q.ChangePct > 0) sc += 5;

                // The cap to 100 cannot trigger given the 90 maximum, but ScoreRaw and Score are
                // set the same way as in the other selectors.
                p.ScoreRaw = sc;
                if (sc > 100) sc = 100;
                p.Score = sc;
                list.Add(p);
            }

            list.Sort(delegate(Pick a, Pick b) { return Pick.ByRank(a, b); });
            if (topN > 0 && list.Count > topN) list = list.GetRange(0, topN);
            return list;
        }

        /// <summary>【竞价修正】按开盘竞价涨幅给已有评分加减分，并重新排序。返回修正的只数。</summary>
        public static int ApplyAuction(List<Pick> picks, Action<string> progress)
        {
            // Returns how many picks were adjusted. Picks without usable auction data keep their
            // score and HasAuction value.
            if (picks == null || picks.Count == 0) return 0;
            List<string> codes = new List<string>();
            foreach (Pick p in picks) if (!codes.Contains(p.Code)) codes.Add(p.Code);

            Dictionary<string, ChanAlert.Data.Quote> quotes;
            // A quote failure returns 0 before any pick is touched.
            try { quotes = MarketData.GetQuotes(codes); } catch { return 0; }
            if (progress != null) progress("已取到 " + quotes.Count + " 只竞价数据");

            int applied = 0;
            foreach (Pick p in picks)
            {
                ChanAlert.Data.Quote q;
                // A missing, invalid or zero open or previous-close quote skips the pick.
                if (!quotes.TryGetValue(p.Code, out q) || !q.Valid || q.Open <= 0 || q.PreClose <= 0) continue;
                p.HasAuction = true;
                p.Price = q.Price; p.ChangePct = q.ChangePct;
                p.OpenPrice = q.Open;
                // AuctionPct is the opening gap in percent: open 10.30 against previous close
                // 10.00 gives 3.0, which lands in the +18 band.
                p.AuctionPct = (q.Open - q.PreClose) / q.PreClose * 100;
                // The pre-adjustment score is taken from the current Score so the delta can be
                // reported separately.
                p.BaseScore = p.Score;
                // Earlier auction notes are removed first so a rerun leaves only one auction note
                // at the head of Reasons.
                p.Reasons.RemoveAll(delegate(string s) { return s.StartsWith("竞价"); });

                double delta;
                string note;
                // Bands run from the top down. A gap of 9.5% or more is treated as a one-price
                // open (−6). The best band is 2%–6% (+18). Below −6% is the heaviest penalty
                // (−26).
                if (p.AuctionPct >= 9.5) { delta = -6; note = "竞价一字(+" + p.AuctionPct.ToString("F1") + "%)"; }
                else if (p.AuctionPct >= 6) { delta = -2; note = "竞价高开" + p.AuctionPct.ToString("F1") + "%(偏高)"; }
                else if (p.AuctionPct >= 2) { delta = 18; note = "竞价高开" + p.AuctionPct.ToString("F1") + "%(最佳)"; }
                else if (p.AuctionPct >= 0.5) { delta = 10; note = "竞价小高开" + p.AuctionPct.ToString("F1") + "%"; }
                else if (p.AuctionPct >= -1) { delta = 2; note = "竞价平开" + p.AuctionPct.ToString("F1") + "%"; }
                else if (p.AuctionPct >= -3) { delta = -6; note = "竞价低开" + p.AuctionPct.ToString("F1") + "%(分歧)"; }
                else if (p.AuctionPct >= -6) { delta = -16; note = "竞价低开" + p.AuctionPct.ToString("F1") + "%(弱)"; }
                else { delta = -26; note = "竞价大幅低开" + p.AuctionPct.ToString("F1") + "%(资金出逃)"; }

                // SealTimeText is compared as HH:mm:ss text, which orders correctly for
                // zero-padded times. An early seal plus a gap of at least 2% adds 6. A gap below
                // −1% on a stock whose ReasonText mentions no board opening also adds 6.
                if (p.SealTimeText.Length > 0 && p.SealTimeText.CompareTo("10:00:00") < 0 && p.AuctionPct >= 2) { delta += 6; note += " · 早封+高开共振"; }
                if (p.AuctionPct < -1 && p.ReasonText.IndexOf("未开板") >= 0) { delta += 6; note += " · 昨硬板错杀?"; }

                p.AuctionDelta = delta;
                // Clamped to 0–100. Example: base 70, gap 3% (+18) and an early seal (+6) give 94.
                p.Score = p.BaseScore + delta;
                if (p.Score < 0) p.Score = 0;
                if (p.Score > 100) p.Score = 100;
                p.Reasons.Insert(0, note);
                applied++;
            }
            // All picks are re-ranked, including ones that received no auction data.
            picks.Sort(delegate(Pick a, Pick b) { return Pick.ByRank(a, b); });
            return applied;
        }

        /// <summary>
        /// ---- 尾盘买点细化 ----
        /// 对入围票用尾盘行情 + 日 K 细化买点评分。返回完成判定的只数。
        /// </summary>
        public static int PickTailBuy(List<Pick> watch, Action<string> progress) { return PickTailBuy(watch, progress, DateTime.MinValue); }

        public static int PickTailBuy(List<Pick> watch, Action<string> progress, DateTime asOf)
        {
            if (watch == null || watch.Count == 0) return 0;
            // A MinValue asOf means live mode. Any other date switches to backtest mode, which
            // judges from that day's daily bar and never queries live prices.
            bool bt = (asOf != DateTime.MinValue);   // 回测: 用当日日线代替尾盘实时行情

            List<string> codes = new List<string>();
            foreach (Pick p in watch) if (!codes.Contains(p.Code)) codes.Add(p.Code);

            Dictionary<string, ChanAlert.Data.Quote> quotes = null;
            Dictionary<string, ChanAlert.Data.Tdx7709.Snap> snap7709 = null;
            // 优先用全市场快照，拿不到时用 HTTP 实时行情兜底。
            if (!bt)
            {
                // The market-wide snapshot is used only when it has at least 100 entries.
                // Otherwise HTTP quotes are fetched for the watch codes, and a failure there
                // returns 0 with watch untouched.
                try { snap7709 = ChanAlert.Data.MarketSnapshot.All(); } catch { snap7709 = null; }
                if (snap7709 != null && snap7709.Count >= 100)
                {
                    if (progress != null) progress(string.Format("已取到 7709 全市场快照 {0} 只（{1} ms），开始逐只判定尾盘买点 ...", snap7709.Count, ChanAlert.Data.MarketSnapshot.LastMs));
                }
                else
                {
                    try { quotes = MarketData.GetQuotes(codes); } catch { return 0; }
                    if (progress != null) progress(string.Format("已取到 {0} 只实时行情，开始逐只判定尾盘买点 ...", quotes.Count));
                }
            }
            else if (progress != null) progress(string.Format("基准 {0:yyyy-MM-dd} 收盘（通达信日线）· 开始逐只判定尾盘买点 ...", asOf));

            DateTime t0 = DateTime.Now;
            int judged = 0;
            int scored = 0;
            foreach (Pick p in watch)
            {
                judged++;
                if (progress != null && (judged % 10 == 0 || judged == watch.Count))
                {
                    double elapsed = (DateTime.Now - t0).TotalSeconds;
                    double avg = judged > 0 ? elapsed / judged : 0;
                    int eta = (int)Math.Ceiling((watch.Count - judged) * avg);
                    progress(string.Format("正在判定尾盘买点：第 {0}/{1} 只（{2} {3}）· 已用 {4:F0}s · 预计还需 {5}s",
                        judged, watch.Count, p.Name, p.Code, elapsed, eta));
                }

                // 取尾盘行情：price/low/振幅/涨跌幅/日内位置/均价。振幅按前收计算。
                ChanAlert.Data.Quote q = null;
                double price, low, amp, changePct, pos, avgPrice;
                double vr;            // 今日/前5日 量比
                bool aboveAvg;        // 站上均价线
                if (bt)
                {
                    // Backtest mode needs at least 8 bars. idx must be at least 6 so a previous
                    // bar and earlier bars for averaging exist.
                    List<Bar> bars = MarketData.GetKline(p.Code, Period.Day, 40);
                    if (bars == null || bars.Count < 8) continue;
                    int idx = LastIndexOnOrBefore(bars, asOf);
                    if (idx < 6) continue;
                    Bar tb = bars[idx], pb = bars[idx - 1];
                    if (pb.Close <= 0) continue;
                    price = tb.Close; low = tb.Low;
                    changePct = (tb.Close - pb.Close) / pb.Close * 100;
                    // Amplitude is the day's range over the previous close, in percent. High
                    // 10.60, low 10.00, previous close 10.20 give 5.88%, above the default 5% hard
                    // limit, so the stock is vetoed.
                    amp = tb.High > tb.Low ? (tb.High - tb.Low) / pb.Close * 100 : 0;   // 回测按前收算振幅
                    // pos places the close within the day's range from 0 (low) to 1 (high). A
                    // zero-range day is set to the neutral 0.5.
                    pos = tb.High > tb.Low ? (tb.Close - tb.Low) / (tb.High - tb.Low) : 0.5;
                    // The average price is amount over volume. A close at or above 99.8% of it
                    // still counts as above the average-price line.
                    avgPrice = tb.Volume > 0 ? tb.Amount / tb.Volume : 0;
                    aboveAvg = avgPrice > 0 && tb.Close >= avgPrice * 0.998;
                    // vr is the bar's volume over the mean of the five bars before it, or 1 when
                    // that mean is unavailable. In scoring, 0.40–0.55 earns 20, then 0.55–0.70
                    // (MaxWave1's value) 17, below 0.40 12, below 0.90 14, up to 1.10 10, and
                    // anything higher 4.
                    vr = AvgVolBefore(p.Code, asOf);
                    vr = vr > 0 ? tb.Volume / vr : 1;
                }
                else if (snap7709 != null && snap7709.Count >= 100)
                {
                    // 只用快照，股票不在快照里就跳过。
                    ChanAlert.Data.Tdx7709.Snap sp;
                    // In snapshot mode a stock missing from the snapshot, or lacking a price or
                    // previous close, is skipped. There is no per-stock HTTP fallback.
                    if (!snap7709.TryGetValue(p.Code, out sp) || sp == null || sp.Price <= 0 || sp.PreClose <= 0) continue;
                    price = sp.Price; low = sp.Low;
                    changePct = sp.ChangePct;
                    amp = sp.High > sp.Low ? (sp.High - sp.Low) / sp.PreClose * 100 : 0;
                    pos = sp.High > sp.Low ? (sp.Price - sp.Low) / (sp.High - sp.Low) : 0.5;
                    avgPrice = sp.Volume > 0 ? sp.Amount / sp.Volume : 0;
                    aboveAvg = avgPrice > 0 && sp.Price >= avgPrice * 0.998;
                    // 今日量/前5日平均量
                    { double av = AvgVolBeforeToday(p.Code); vr = av > 0 ? sp.Volume / av : 1; }
                }
                else
                {
                    if (!quotes.TryGetValue(p.Code, out q) || !q.Valid || q.PreClose <= 0) continue;
                    price = q.Price; low = q.Low;
                    changePct = q.ChangePct;
                    amp = q.High > q.Low ? (q.High - q.Low) / q.PreClose * 100 : 0;
                    pos = q.High > q.Low ? (q.Price - q.Low) / (q.High - q.Low) : 0.5;
                    // Volume is multiplied by 100 both here and in the vr line below, so both
                    // quantities use the same units as the daily-bar volumes.
                    avgPrice = q.Volume > 0 ? q.Amount / (q.Volume * 100) : 0; // 实时接口 volume 是"手"，不是"股"
                    aboveAvg = avgPrice > 0 && q.Price >= avgPrice * 0.998;
                    // 今日量/前5日平均量（前5日不含今天）
                    { double av = AvgVolBeforeToday(p.Code); double today = q.Volume * 100; vr = av > 0 ? today / av : 1; }
                }

                // The scoring sections top out at 20 + 20 + 15 + 15 + 15 + 8 + 7 = 100. For
                // pullback length, 6+ days earns 20, 4–5 earns 14, 3 earns 10, 2 earns 6, and
                // fewer earns 2.
                double score = 0;
                List<string> buyReasons = new List<string>();

                // Scoring still runs after a veto, so the reasons list stays complete, but a veto
                // later forces BuyScore to 0. The two lines that add reasons without setting veto
                // are warnings only.
                bool veto = false;
                // 振幅硬剔除
                if (amp > MaxAmpHard) { veto = true; buyReasons.Add("振幅" + amp.ToString("F1") + "%(超过" + MaxAmpHard.ToString("F0") + "%)"); }
                // A drop worse than −5%, or vr above 1.3 on a down day, sets veto.
                if (changePct < -5) { veto = true; buyReasons.Add("今日跌" + changePct.ToString("F1") + "%(仍在杀跌)"); }
                if (vr > 1.3 && changePct < 0) { veto = true; buyReasons.Add("放量下跌(出逃特征)"); }
                if (!aboveAvg && changePct < 0) buyReasons.Add("跌破均价线且收绿");
                if (pos < 0.3) buyReasons.Add("收在日内低位(尾盘走弱)");
                if (amp > 9) { veto = true; buyReasons.Add("振幅" + amp.ToString("F1") + "%过大(分歧剧烈)"); }

                double ma20 = MaBefore(p.Code, 20, asOf);
                // Both averages exclude the reference bar and return 0 when bars are short, which
                // skips these checks. Example: MA20 10.00 and price 9.40 (−6%) is below the 95%
                // line and vetoes.
                if (ma20 > 0 && price < ma20 * 0.95) { veto = true; buyReasons.Add("跌破20日线" + ((price - ma20) / ma20 * 100).ToString("F1") + "%(趋势破坏)"); }
                double low5 = LowBefore(p.Code, 5, asOf);
                // A new low below the prior five bars' low vetoes only together with a drop worse
                // than −1.5%.
                if (low5 > 0 && low < low5 && changePct < -1.5) { veto = true; buyReasons.Add("创近5日新低且今日续跌(下跌未止)"); }

                // Below 85% of MA20 also meets the 95% condition, so both reasons are listed.
                if (ma20 > 0 && price < ma20 * 0.85) { veto = true; buyReasons.Add("跌破20日线超15%(趋势已坏)"); }

                // Four or more boards, or a first wave above 60%, vetoes regardless of today's
                // trading.
                if (p.Boards >= 4) { veto = true; buyReasons.Add(p.Boards + "板+(高位板回调)"); }
                if (p.Wave1Pct > 0.6) { veto = true; buyReasons.Add("第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%(涨幅过大)"); }

                // ========== 买点评分 ============
                // ① 回调天数
                if (p.PullDays >= 6) { score += 20; buyReasons.Add("回调" + p.PullDays + "天(抛压已衰竭)"); }
                else if (p.PullDays >= 4) { score += 14; buyReasons.Add("回调" + p.PullDays + "天"); }
                else if (p.PullDays == 3) { score += 10; buyReasons.Add("回调" + p.PullDays + "天"); }
                else if (p.PullDays == 2) { score += 6; buyReasons.Add("回调" + p.PullDays + "天(偏短)"); }
                else { score += 2; buyReasons.Add("回调" + p.PullDays + "天(太短)"); }

                // ② 量比 (20 分) —— 今日量 / 前5日均量
                if (vr >= 0.40 && vr < 0.55) { score += 20; buyReasons.Add("缩量" + (vr * 100).ToString("F0") + "%(甜点)"); }
                else if (vr >= 0.55 && vr < MaxWave1) { score += 17; buyReasons.Add("缩量" + (vr * 100).ToString("F0") + "%"); }
                else if (vr < 0.40) { score += 12; buyReasons.Add("地量" + (vr * 100).ToString("F0") + "%(流动性差)"); }
                else if (vr < 0.9) { score += 14; buyReasons.Add("量能" + (vr * 100).ToString("F0") + "%"); }
                else if (vr <= 1.1) { score += 10; buyReasons.Add("量能" + (vr * 100).ToString("F0") + "%(未缩量)"); }
                else { score += 4; buyReasons.Add("放量" + (vr * 100).ToString("F0") + "%"); }

                // ③ 支撑位 (15 分)
                if (p.PullPct >= 0.2)
                {
                    // For pullbacks of 20% or more, support means not undercutting the prior
                    // five-bar low (+8) and closing in the upper part of the day's range, pos ≥
                    // 0.4 (+7).
                    if (low5 == double.MaxValue || low >= low5 - 0.001) { score += 8; buyReasons.Add("不创5日新低(支撑成立)"); }
                    else { buyReasons.Add("创5日新低(支撑未明)"); }
                    if (pos >= 0.4) { score += 7; buyReasons.Add("收在日内上半区"); }
                }
                else
                {
                    // For shallower pullbacks, support is distance from MA20 in percent. Example:
                    // MA20 10.00 and price 10.15 give 1.5, inside −3..2, for +15.
                    double distMa20 = ma20 > 0 ? (price - ma20) / ma20 * 100 : 0;
                    if (distMa20 >= -3 && distMa20 <= 2) { score += 15; buyReasons.Add("贴着20日线(支撑位)"); }
                    else if (distMa20 > 2 && distMa20 <= 8) { score += 13; buyReasons.Add("20日线上方" + distMa20.ToString("F1") + "%"); }
                    else if (distMa20 >= -8) { score += 11; buyReasons.Add("20日线下方" + distMa20.ToString("F1") + "%"); }
                    else if (distMa20 >= -15) { score += 6; buyReasons.Add("20日线下方" + distMa20.ToString("F1") + "%(偏深)"); }
                    else { score += 2; buyReasons.Add("20日线下方" + distMa20.ToString("F1") + "%(过深)"); }
                }

                // ④ 今日涨跌 (15 分)
                if (changePct > -1.5 && changePct <= 0) { score += 15; buyReasons.Add("今日" + changePct.ToString("F2") + "%(小阴线)"); }
                else if (changePct > -4 && changePct <= -1.5) { score += 12; buyReasons.Add("今日" + changePct.ToString("F2") + "%"); }
                else if (changePct > 0 && changePct <= 1) { score += 9; buyReasons.Add("今日" + changePct.ToString("F2") + "%(平盘)"); }
                else if (changePct > 1 && changePct <= 3) { score += 6; buyReasons.Add("今日" + changePct.ToString("F2") + "%"); }
                else if (changePct > 3) { score += 4; buyReasons.Add("今日" + changePct.ToString("F2") + "%(反抽过)"); }
                else { score += 3; buyReasons.Add("今日" + changePct.ToString("F2") + "%(续跌)"); }

                // ⑤ 回调幅度 (15 分)
                if (p.PullPct >= 0.2 && p.PullPct < 0.35) { score += 15; buyReasons.Add("回调" + (p.PullPct * 100).ToString("F0") + "%(充分)"); }
                else if (p.PullPct >= 0.35) { score += 3; buyReasons.Add("回调" + (p.PullPct * 100).ToString("F0") + "%(过深)"); }
                else if (p.PullPct >= 0.08) { score += 9; buyReasons.Add("回调" + (p.PullPct * 100).ToString("F0") + "%"); }
                else { score += 5; buyReasons.Add("回调" + (p.PullPct * 100).ToString("F0") + "%(偏浅)"); }
                // 均线状态仅作参考信息（不入评分，不进 veto）
                double ma5a = bt ? MaOnOrBefore(p.Code, 5, asOf) : MaWithToday(p.Code, price, 5);     // 今天 5 日均线
                // The MA5 fields are information only. Backtest mode averages up to and before
                // asOf, while live mode uses the current price and the bars before today.
                double ma5b = bt ? MaBefore(p.Code, 5, asOf) : MaBeforeToday(p.Code, 5);             // 昨天的 5 日均线
                p.Ma5 = ma5a; p.HasMa5 = ma5a > 0; p.Above5 = ma5a > 0 && price >= ma5a; p.Ma5Up = ma5a > 0 && ma5b > 0 && ma5a > ma5b;

                // 板数与第一波加分
                if (p.Boards == 1) score += 8;
                else if (p.Boards <= 3) score += 6;
                // Boards of 1 add 8 and boards of 2–3 add 6; four or more were vetoed above. A
                // first wave under 25% adds 7, under 40% adds 5, and larger adds 3.
                if (p.Wave1Pct < 0.25) { score += 7; buyReasons.Add("第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%(小波)"); }
                else if (p.Wave1Pct < 0.4) { score += 5; buyReasons.Add("第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%"); }
                else { score += 3; buyReasons.Add("第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%(偏大)"); }

                if (p.HasAuction) buyReasons.Add("竞价" + (p.AuctionPct >= 0 ? "+" : "") + p.AuctionPct.ToString("F1") + "%");
                if (aboveAvg) buyReasons.Add("站上均价线");
                // pos at or above 0.70 (MaxWave1's value) is tagged as a high close, and below 0.3
                // as a low close. These tags add no points.
                if (pos >= MaxWave1) buyReasons.Add("收在日内高位");
                else if (pos < 0.3) buyReasons.Add("收在日内低位");

                // ---- 结构化字段 ----
                p.HasTail = true;
                p.TodayPct = changePct; p.ShrinkRatio = vr; p.BuyReasons = buyReasons;
                // Falls back to the pick's earlier price when the tail price is zero.
                double curPrice = price > 0 ? price : p.Price;
                // Stop and targets are rounded to three decimals. The text fields show two.
                p.StopPrice = Math.Round(curPrice * (1 - StopLossPct / 100.0), 3);
                p.Target1 = Math.Round(curPrice * (1 + Target1Pct / 100.0), 3);
                p.Target2 = Math.Round(curPrice * (1 + Target2Pct / 100.0), 3);
                p.StopText = string.Format("{0:F2}(-{1:F0}%)", p.StopPrice, StopLossPct);
                p.TargetText = string.Format("{0:F2} / {1:F2}", p.Target1, p.Target2);
                p.PlanText = string.Format("止损{0:F2}(-{1:F0}%)  目标{2:F2}(+{3:F0}%)/{4:F2}(+{5:F0}%)  持有{6}日  跌破今日最低{7:F2}也走",
                    p.StopPrice, StopLossPct, p.Target1, Target1Pct, p.Target2, Target2Pct, TailHoldDays, low);

                // A vetoed stock gets BuyScore 0 and the low verdict. Its plan fields are still
                // filled above, and it counts as judged.
                if (veto)
                {
                    // 命中硬剔除条件：记为低分，并给出第一条剔除理由
                    p.BuyScore = 0; p.BuyVerdict = "低分";
                    // Every veto reason contains one of these keywords and is added before any
                    // scoring reason, while the two warning-only reasons match none. So the first
                    // match is the first veto reason.
                    foreach (string r in buyReasons)
                    {
                        if (r.IndexOf("未缩量") >= 0 || r.IndexOf("仍在杀跌") >= 0 || r.IndexOf("放量下跌") >= 0 || r.IndexOf("振幅") >= 0 ||
                            r.IndexOf("跌破20日线") >= 0 || r.IndexOf("创近5日新低") >= 0 || r.IndexOf("趋势已坏") >= 0 ||
                            r.IndexOf("高位板") >= 0 || r.IndexOf("第一波") >= 0)
                        {
                            p.VetoReason = r; break;
                        }
                    }
                    scored++;
                    continue;
                }

                // Example: a total of 87 is high, 80 is medium, and 74 is low.
                p.BuyScore = (int)Math.Round(score);
                if (p.BuyScore > 100) p.BuyScore = 100;
                // After this, a high verdict with today's change above 5% is lowered to medium and
                // given a VetoReason, while BuyScore stays as computed.
                p.BuyVerdict = p.BuyScore >= 85 ? "高分" : (p.BuyScore >= 75 ? "中等" : "低分");
                // 今日大涨(>+5%)的"高分"降为"中等"，不追高
                if (p.TodayPct > 5 && p.BuyVerdict == "高分") { p.BuyVerdict = "中等"; p.VetoReason = "今日+" + p.TodayPct.ToString("F1") + "%(涨幅过大, 不追)"; }
                scored++;
            }

            // 排序：先按判定等级(高分>中等>低分)，再按分数。
            watch.Sort(delegate(Pick x, Pick y)
            {
                // Order is by Pick's VerdictLevel descending, then BuyScore descending. Stocks
                // skipped earlier keep their old fields and are sorted among the rest.
                if (x.VerdictLevel != y.VerdictLevel) return y.VerdictLevel.CompareTo(x.VerdictLevel);
                return y.BuyScore.CompareTo(x.BuyScore);
            });
            // The returned count includes vetoed stocks but not stocks skipped for missing data.
            return scored;
        }

        /// <summary>
        /// 【弱转强】昨天弱（炸板 / 长上影 / 大阴线）+ 今天高开 ≥ minGap%（默认 2%）。
        /// 只描述形态，不判断该不该买。
        /// </summary>
        public static void FillWeakStrong(Pick p, List<Bar> bars, int last) { FillWeakStrong(p, bars, last, 2.0); }
        /// <summary>
        /// last is the index of today's bar. Yesterday is last − 1, and its percentages are
        /// measured against the close two bars back, so nothing is written unless last is at least
        /// 2.
        /// </summary>
        public static void FillWeakStrong(Pick p, List<Bar> bars, int last, double minGap)
        {
            if (p == null || bars == null || last < 1) return;
            Bar prev = bars[last - 1];
            if (prev.Close <= 0) return;
            // zt is the base close for yesterday's move. Without a positive base close, the pick
            // is left unchanged.
            double zt = last >= 2 && bars[last - 2].Close > 0 ? bars[last - 2].Close : 0;
            if (zt <= 0) return;
            // Example with base 10.00: a high of 10.98 gives prevMax 9.8, and a close of 10.30
            // gives prevClose 3.0.
            double prevMax = (prev.High - zt) / zt * 100;
            double prevClose = (prev.Close - zt) / zt * 100;
            double lim = ZtGene.LimitPct(p.Code);
            double bad = lim - 0.2;
            // bad sits 0.2 below the stock's limit percent. If LimitPct returns 10, bad is 9.8,
            // and a failed limit-up needs a high of at least 9.5% with a close under 9.3%.
            bool zha = prevMax >= bad - 0.3 && prevClose < bad - 0.5;
            // A long upper shadow means the day reached +5% but closed at or below +1%. A big down
            // day closes at −4% or worse.
            bool head = prevMax >= 5 && prevClose <= 1;
            bool big = prevClose <= -4;
            bool weak = zha || head || big;
            double open = bars[last].Open;
            if (open <= 0) return;
            // OpenGap is written before strength is decided, so it is set whenever today's open is
            // positive.
            double gapPct = (open - prev.Close) / prev.Close * 100;
            p.OpenGap = gapPct;
            bool strong = gapPct >= minGap;
            // A gap within 0.3 of bad, i.e. at least lim − 0.5 (9.5 if the limit is 10), counts as
            // a near-limit open and is not counted as strong.
            bool lim2 = gapPct >= (bad - 0.3);
            // 开盘接近涨停不算高开
            if (lim2) strong = false;
            p.IsOpenUp = strong;
            p.IsWeakStrong = weak && strong;
            p.IsWeakStrongBig = p.IsWeakStrong && big;
            // The label picks the most specific case first: weak-to-strong after a big down day,
            // plain weak-to-strong, gap up only, weak yesterday only, or a dash.
            p.WeakStrongText = p.IsWeakStrongBig ? "⚡弱转强·大阴" : p.IsWeakStrong ? "⚡弱转强" : strong ? "今天高开" : (weak ? "昨天弱" : "-");

            // The tooltip shows the live threshold and values. The lines after the verdict are
            // fixed text that does not depend on the inputs.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("\r\n\r\n【弱转强】\r\n");
            sb.Append("  本次高开门槛  ≥ ").Append(minGap.ToString("F1")).Append("%   （界面上【高开≥】框可调，默认 2.0）\r\n");
            sb.Append("  昨天最高涨幅  ").Append(prevMax.ToString("F2")).Append("%\r\n");
            sb.Append("  昨天收盘涨幅  ").Append(prevClose.ToString("F2")).Append("%    ");
            if (zha) sb.Append("[炸板] ");
            if (head) sb.Append("[长上影] ");
            if (big) sb.Append("[大阴线] ");
            if (!weak) sb.Append("（昨天不算弱）");
            sb.Append("\r\n");
            sb.Append("  今天开盘      ").Append(open.ToString("F2")).Append("   高开 ").Append(gapPct >= 0 ? "+" : "").Append(gapPct.ToString("F2")).Append("%\r\n");
            sb.Append("\r\n  判定: ").Append(p.WeakStrongText).Append("\r\n");
            sb.Append("\r\n★ 回测依据（1 年, 只用开盘前已知的信息, 无未来函数）:\r\n");
            sb.Append("    只要昨天弱         D+3 -0.24%\r\n");
            sb.Append("    只要今天高开        D+3 +0.76%\r\n");
            sb.Append("    ★ 弱转强（两者同现） D+3 +1.40%\r\n");
            sb.Append("    ★ 弱转强+昨天大阴线 D+3 +1.45%\r\n");
            sb.Append("  两者同时出现明显好过单边 —— 说明这个概念成立。\r\n");
            sb.Append("\r\n★ 这一列只描述形态, 不判断该不该买。");
            p.WeakStrongTip = sb.ToString();
        }

        /// <summary>
        /// 含今天在内的 n 日均线。
        /// 最后一根已是今天(或现价等于最后收盘)时直接算最近 n 根收盘；否则用"前 n-1 根收盘 + 现价"。
        /// </summary>
        static double MaWithToday(string code, double price, int n)
        {
            // Returns 0 for any input it cannot average, so callers test for a positive result
            // before using it.
            if (price <= 0) return 0;
            List<Bar> bars = MarketData.GetKline(code, Period.Day, n + 20);
            if (bars == null || bars.Count < n) return 0;
            int last = bars.Count - 1;
            // Uses the wall clock, so a bar dated today means the current session is already in
            // the series.
            bool hasToday = (bars[last].Time.Date == DateTime.Now.Date);
            double lastClose = bars[last].Close;
            // A price within 0.1% of the last close is treated as that close, avoiding counting
            // the same day twice.
            bool priceIsLastClose = lastClose > 0 && Math.Abs(price - lastClose) / lastClose < 0.001;
            // When today is already present, the average is simply the last n closes.
            if (hasToday || priceIsLastClose)
            {
                if (last - n + 1 < 0) return 0;
                double s = 0; for (int i = last - n + 1; i <= last; i++) s += bars[i].Close;
                return s / n;
            }
            // Otherwise the average is the live price plus the n − 1 latest closes: for n = 5, it
            // is price plus the last four closes, divided by 5.
            double sum = price; int cnt = 1;
            for (int i = last; cnt < n && i >= 0; cnt++, i--) sum += bars[i].Close;
            if (cnt < n) return 0;
            return sum / n;
        }

        /// <summary>昨天的 n 日均线（不含今天）</summary>
        static double MaBeforeToday(string code, int n) { return MaBefore(code, n, DateTime.MinValue); }

        /// <summary>今天之前的 n 日最低价 (不含今天的)</summary>
        static double LowBeforeToday(string code, int n) { return LowBefore(code, n, DateTime.MinValue); }

        /// <summary>前5日平均成交量 (不含今天的)</summary>
        static double AvgVolBeforeToday(string code) { return AvgVolBefore(code, DateTime.MinValue); }

        /// <summary>
        /// 找到 ≤ asOf 的最后一根 K 线（回测只能用当根及更早的数据）。
        /// </summary>
        static int LastIndexOnOrBefore(List<Bar> bars, DateTime asOf)
        {
            if (bars == null || bars.Count == 0) return -1;
            DateTime d = asOf.Date;
            for (int i = bars.Count - 1; i >= 0; i--) if (bars[i].Time.Date <= d) return i;
            return -1;
        }

        /// <summary>基准日(或今天)之前的 n 日均线，不含基准日当根。</summary>
        static double MaBefore(string code, int n, DateTime asOf)
        {
            // Needs n + 2 bars. In backtest mode the window ends on the bar before the asOf bar;
            // in live mode a bar dated today is dropped.
            List<Bar> bars = MarketData.GetKline(code, Period.Day, n + 20);
            if (bars == null || bars.Count < n + 2) return 0;
            int last = bars.Count - 1;
            if (asOf != DateTime.MinValue) { int e0 = LastIndexOnOrBefore(bars, asOf); if (e0 < 0) return 0; last = e0 - 1; }
            else if (bars[last].Time.Date == DateTime.Now.Date) last--;
            // Example: n = 20 with the asOf bar at index 30 averages closes 10 through 29. If
            // fewer than n bars remain before the end, it returns 0.
            if (last < n - 1) return 0;
            double sum = 0; for (int i = last - n + 1; i <= last; i++) sum += bars[i].Close;
            return sum / n;
        }
        /// <summary>
        /// Mirrors MaBefore's window rules but returns the lowest Low, or 0 when the window is
        /// unavailable.
        /// </summary>
        static double LowBefore(string code, int n, DateTime asOf)
        {
            List<Bar> bars = MarketData.GetKline(code, Period.Day, n + 20);
            if (bars == null || bars.Count < n + 2) return 0;
            int last = bars.Count - 1;
            if (asOf != DateTime.MinValue) { int e1 = LastIndexOnOrBefore(bars, asOf); if (e1 < 0) return 0; last = e1 - 1; }
            else if (bars[last].Time.Date == DateTime.Now.Date) last--;
            if (last < n - 1) return 0;
            double lo = double.MaxValue; for (int i = last - n + 1; i <= last; i++) if (bars[i].Low < lo) lo = bars[i].Low;
            return lo == double.MaxValue ? 0 : lo;
        }

        /// <summary>含基准日当根在内的 n 日均线。</summary>
        static double MaOnOrBefore(string code, int n, DateTime asOf)
        {
            // Unlike MaBefore, the asOf bar itself is included. With n = 5 and the asOf bar at
            // index 12, it averages closes 8 through 12.
            List<Bar> bars = MarketData.GetKline(code, Period.Day, n + 20);
            if (bars == null || bars.Count < n) return 0;
            int idx = LastIndexOnOrBefore(bars, asOf);
            if (idx < n - 1) return 0;
            double sum = 0; for (int i = idx - n + 1; i <= idx; i++) sum += bars[i].Close;
            return sum / n;
        }

        /// <summary>基准日(或今天)之前 5 根的成交量均值</summary>
        static double AvgVolBefore(string code, DateTime asOf)
        {
            // Fetches 20 bars and needs at least 7. The window is the five bars ending just before
            // the reference bar, i.e. before asOf or before today.
            List<Bar> bars = MarketData.GetKline(code, Period.Day, 20);
            if (bars == null || bars.Count < 7) return 0;
            int last = bars.Count - 1;
            if (asOf != DateTime.MinValue) { int e2 = LastIndexOnOrBefore(bars, asOf); if (e2 < 0) return 0; last = e2 - 1; }
            else if (bars[last].Time.Date == DateTime.Now.Date) last--;
            // last must be at least 5 so the window last − 4..last stays in range with at least
            // one bar before it.
            if (last < 5) return 0;
            double sum = 0; for (int i = last - 4; i <= last; i++) sum += bars[i].Volume;
            return sum / 5;
        }

        /// <summary>截断过长的文字</summary>
        static string Trim(string s, int n)
        {
            // Example: a 25-character reason with n = 18 becomes its first 18 characters plus an
            // ellipsis.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > n ? s.Substring(0, n) + "…" : s;
        }
        /// <summary>
        /// Clamps s and e to the array and returns 0 for an empty range. It divides by the clamped
        /// length, not the requested one.
        /// </summary>
        static double Avg(double[] a, int s, int e)
        {
            if (s < 0) s = 0; if (e >= a.Length) e = a.Length - 1; if (e < s) return 0;
            double x = 0; for (int i = s; i <= e; i++) x += a[i];
            return x / (e - s + 1);
        }
        /// <summary>
        /// Same clamping as Avg, applied to bar volumes.
        /// </summary>
        static double AvgVol(List<Bar> bars, int s, int e)
        {
            if (s < 0) s = 0; if (e >= bars.Count) e = bars.Count - 1; if (e < s) return 0;
            double x = 0; for (int i = s; i <= e; i++) x += bars[i].Volume;
            return x / (e - s + 1);
        }
        /// <summary>
        /// A NowForTest later than MinValue replaces the wall clock for AnalyzeNShape's placeholder
        /// and freshness checks.
        /// </summary>
        static DateTime Now() { return NowForTest > DateTime.MinValue ? NowForTest : DateTime.Now; }

        /// <summary>风控旗标：不剔票，只做提示。</summary>
        public static List<string> RiskFlags(Pick p)
        {
            // Three independent flags: an auction gap of at least 6% (only when auction data
            // exists), turnover above 15%, and two or more board openings.
            List<string> f = new List<string>();
            if (p.HasAuction && p.AuctionPct >= 6) f.Add("高开≥6%");
            if (p.TurnoverRate > 15) f.Add("换手>15%");
            if (p.OpenTimes >= 2) f.Add("开板≥2次");
            return f;
        }

        /// <summary>没有任何风控旗标。</summary>
        public static bool IsSafe(Pick p) { return RiskFlags(p).Count == 0; }

        /// <summary>风控标签文字</summary>
        public static string RiskTag(Pick p)
        {
            // With flags it returns, for example, "⚠ 高开≥6%+换手>15% ｜ "; otherwise it returns an
            // empty string.
            List<string> f = RiskFlags(p);
            return f.Count == 0 ? "" : "⚠ " + string.Join("+", f.ToArray()) + " ｜ ";
        }

        /// <summary>
        /// 【连板打分】当天涨停板中连板数为 targetBoards 的票，
        /// 按封板时间 / 封单 / 开板次数 / 换手 / 流通盘 / 题材热度打分，取前 topN。
        /// </summary>
        public static List<Pick> PickLianban(LimitUpBoard board, int targetBoards, int topN)
        {
            // Returns an empty list for a null board. Kind maps targetBoards 1 to Lian1to2 and
            // every other value to Lian2to3.
            List<Pick> outList = new List<Pick>();
            if (board == null) return outList;

            // 构建题材统计：每个题材当天有多少只涨停
            Dictionary<string, int> themeCount = new Dictionary<string, int>();
            // themeCount counts, per theme token, how many board entries mention it. A stock
            // listing the same token twice adds two.
            foreach (LimitUpItem it in board.Items)
            {
                if (string.IsNullOrEmpty(it.Reason)) continue;
                // Reasons are split on plus signs, both comma forms, the enumeration comma and
                // spaces. Tokens shorter than two characters are ignored.
                string[] parts = it.Reason.Split(new char[] { '+', '，', ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    string th = part.Trim();
                    if (th.Length < 2) continue;
                    int v; themeCount.TryGetValue(th, out v); themeCount[th] = v + 1;
                }
            }

            // Only stocks whose board count equals targetBoards exactly are scored.
            foreach (LimitUpItem it in board.Items)
            {
                if (it.Boards != targetBoards) continue;

                Pick p = new Pick();
                p.Code = it.Code; p.Name = it.Name;
                p.Kind = targetBoards == 1 ? PickKind.Lian1to2 : PickKind.Lian2to3;
                p.Price = it.Price; p.ChangePct = it.ChangePct; p.Boards = it.Boards;
                p.FloatCap = it.FloatCap; p.Theme = it.Reason;
                p.SealText = it.SealText; p.SealTimeText = it.FirstSealText;
                p.TurnoverRate = it.TurnoverRate; p.OpenTimes = it.OpenTimes;

                double sc = 0;

                // ---------- 1. 封板时间 (30 分) ----------
                double sealMin = it.SealMinutes;
                // Seal-time points fall as SealMinutes rises: up to 5 earns 30, up to 30 earns 26,
                // up to 60 earns 20, up to 150 earns 13, and later earns 5.
                if (sealMin <= 5) { sc += 30; p.Reasons.Add("开盘秒板"); }
                else if (sealMin <= 30) { sc += 26; p.Reasons.Add("早盘封板 " + it.FirstSealText); }
                else if (sealMin <= 60) { sc += 20; p.Reasons.Add("上午封板 " + it.FirstSealText); }
                else if (sealMin <= 150) { sc += 13; p.Reasons.Add("午后封板 " + it.FirstSealText); }
                else { sc += 5; p.Reasons.Add("尾盘封板 " + it.FirstSealText); }

                // ---------- 2. 封单强度 (25 分) ----------
                double sealRatio = it.SealRatio;
                // A seal ratio of 0 or less adds nothing and no reason.
                if (sealRatio >= 0.03) { sc += 25; p.Reasons.Add("封单极强 " + it.SealText); }
                else if (sealRatio >= 0.015) { sc += 19; p.Reasons.Add("封单强 " + it.SealText); }
                else if (sealRatio >= 0.008) { sc += 12; p.Reasons.Add("封单尚可 " + it.SealText); }
                else if (sealRatio > 0) { sc += 6; p.Reasons.Add("封单偏弱 " + it.SealText); }

                // ---------- 3. 开板次数 (15 分) ----------
                if (it.OpenTimes == 0) { sc += 15; p.Reasons.Add("未开板"); }
                else if (it.OpenTimes == 1) { sc += 9; p.Reasons.Add("开板1次"); }
                else if (it.OpenTimes == 2) { sc += 4; p.Reasons.Add("开板2次"); }
                else { p.Reasons.Add("开板" + it.OpenTimes + "次(不稳)"); }

                // ---------- 4. 换手率 (15 分) ----------
                double turn = it.TurnoverRate;
                // Turnover of exactly 0 matches no band and adds nothing. Healthy turnover (5–15%)
                // earns the full 15.
                if (turn >= 5 && turn <= 15) { sc += 15; p.Reasons.Add("换手" + turn.ToString("F1") + "%(健康)"); }
                else if (turn > 15 && turn <= 25) { sc += 12; p.Reasons.Add("换手" + turn.ToString("F1") + "%"); }
                else if (turn > 25 && turn <= 40) { sc += 7; p.Reasons.Add("换手" + turn.ToString("F1") + "%(偏大)"); }
                else if (turn < 5 && turn > 0) { sc += 7; p.Reasons.Add("换手" + turn.ToString("F1") + "%(惜售)"); }
                else if (turn > 40) { sc += 2; p.Reasons.Add("换手" + turn.ToString("F1") + "%(过大)"); }

                // ---------- 5. 流通盘大小 (15 分) ----------
                double capYi = it.FloatCap / 1e8;
                // FloatCap is divided by 1e8 to get units of 100 million. For example, 8e9 gives
                // 80, in the 30–150 band, for +15. A cap of 0 adds nothing.
                if (capYi >= 30 && capYi <= 150) { sc += 15; p.Reasons.Add("流通" + capYi.ToString("F0") + "亿(适中)"); }
                else if (capYi > 150 && capYi <= 300) { sc += 10; p.Reasons.Add("流通" + capYi.ToString("F0") + "亿"); }
                else if (capYi >= 15 && capYi < 30) { sc += 8; p.Reasons.Add("流通" + capYi.ToString("F0") + "亿(偏小)"); }
                else if (capYi > 300) { sc += 4; p.Reasons.Add("流通" + capYi.ToString("F0") + "亿(偏大)"); }
                else if (capYi > 0) { sc += 3; p.Reasons.Add("流通" + capYi.ToString("F0") + "亿(易被砸)"); }

                // ---------- 6. 所属题材热度 ----------
                if (!string.IsNullOrEmpty(it.Reason))
                {
                    // Any stated reason earns a flat 10, whether or not its themes are shared by
                    // other stocks.
                    sc += 10;                                        // 有题材基础分

                    // 板块效应：这只股所属题材当天最多有几只涨停
                    int peerMax = 0;
                    // peerMax includes the stock itself, so a theme used only by this stock gives
                    // 1 and no bonus. Two to three stocks add 6, and four or more add 12.
                    string[] ths = it.Reason.Split(new char[] { '+', '，', ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string t in ths)
                    {
                        int v2; if (themeCount.TryGetValue(t.Trim(), out v2) && v2 > peerMax) peerMax = v2;
                    }
                    if (peerMax >= 4) { sc += 12; p.Reasons.Add("板块爆发(" + peerMax + "家涨停)"); }
                    else if (peerMax >= 2) { sc += 6; p.Reasons.Add("板块效应(" + peerMax + "家)"); }
                }

                // ---------- 7. 一字板 ----------
                if (it.IsOneWord) { sc -= 10; p.Reasons.Add("一字板(难买入)"); }                   // 一字板买不进，扣分但保留

                // The one-price deduction can push the total negative, so it is floored at 0. The
                // maximum before the cap is 30 + 25 + 15 + 15 + 15 + 10 + 12 = 122.
                if (sc < 0) sc = 0;
                p.ScoreRaw = sc;

                // UI 统一按 0~100 展示；原始分保留在 ScoreRaw
                if (sc > 100) sc = 100;
                p.Score = sc;

                outList.Add(p);
            }

            // Ranked by Pick.ByRank, then cut to topN when topN is positive.
            outList.Sort(delegate(Pick a, Pick b) { return Pick.ByRank(a, b); });
            if (topN > 0 && outList.Count > topN) outList = outList.GetRange(0, topN);
            return outList;
        }
    }
}
