/*
 * Keeps a deduplicated in-memory list of past limit-up records (date, code, name, consecutive
 * boards, theme), loaded from and saved to a CSV cache, and answers window queries over it for the
 * callers that score stocks. Records come in from four paths: whole limit-up pools (Backfill,
 * Append), daily-kline scans run on eight threads (BackfillFromKline, BackfillFromMarket,
 * BackfillThese), today's market snapshot (TodayLimitUp then MergeToday), and AutoHeal, which
 * picks a kline path when the library is empty or behind. _recs and its key set _key are shared by
 * all paths and changed only under _lk. Readers go through Snapshot, which on first use loads the
 * cache once if Load was never called, so CachePath should be set before the first Load or read. A
 * separate 60-second cache holds the live scan used by RecentByDay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 涨停历史库：记录股票"过去哪天涨过停板"，供【集体异动封板预期】与【涨停基因评分】使用。<para/>
    /// 涨停本来就是日线规则（涨幅 ≥ 涨停限制），可以从通达信日线现算，不依赖当天有没有跑过涨停池。<br/>
    /// 首次运行库为空时 HistoryFactor 全算成"未涨停过=0 分"，所以库为空/过期时可用 AutoHeal 自动回补。
    /// </summary>
    public static class ZtHistory
    {
        /// <summary>
        /// Read by Load, Save and Diagnose on every call, so set it before Load; if it is still
        /// empty at the first lazy load, EnsureLoaded fills it with zt_history.csv under
        /// AppConfig.BaseDir(), and Save does nothing while it is empty.
        /// </summary>
        public static string CachePath = "";
        /// <summary>
        /// Written only by Append when it rejects a whole pool whose date is later than the
        /// market's latest day; it is not guarded by a lock and is never cleared here.
        /// </summary>
        public static string LastNote = "";

        /// <summary>
        /// 最近一次读取的说明，让用户知道"到底在用哪个文件、结果如何"。
        /// </summary>
        public static string LoadNote { get { lock (_lk) return _loadNote; } }

        /// <summary>
        /// 兜底：首次读取时如果还没有显式 Load()，就自动 Load() 一次，
        /// CachePath 为空则用 AppConfig.BaseDir() 兜底。
        /// </summary>
        private static void EnsureLoaded()
        {
            // Test and set happen under one lock, so at most one caller runs the fallback load;
            // _autoTried stays true even if that load throws, so the fallback is never retried and
            // only an explicit Load() can fill the library again.
            lock (_lk) { if (_loaded || _autoTried) return; _autoTried = true; }
            try
            {
                if (string.IsNullOrEmpty(CachePath))
                    CachePath = System.IO.Path.Combine(AppConfig.BaseDir(), "zt_history.csv");
                // Load sets _loaded itself; the note written next replaces the note Load just
                // wrote.
                Load();
                int n = Count;
                lock (_lk) _loadNote = "自动兜底加载: " + CachePath + " → " + n + " 条";
                // An empty result gets an extra warning in the log, because an empty library makes
                // stock picking return nothing.
                ErrLog.Note("ZtHistory 未显式 Load()，已按 AppConfig.BaseDir() 兜底加载: " + CachePath + " → " + n + " 条"
                    + (n == 0 ? "（★ 0 条！选股会选不出来，检查这个路径）" : ""));
            }
            catch (Exception ex)
            {
                lock (_lk) _loadNote = "自动兜底加载失败: " + ex.Message;
                ErrLog.Note("ZtHistory.EnsureLoaded", ex);
            }
        }

        /// <summary>诊断：选不出来时给用户一句人话，而不是只显示 * 0。</summary>
        public static string Diagnose()
        {
            // An empty string means records exist; otherwise the three checks run in order: unset
            // path, missing file, then a file that exists but yielded no records.
            EnsureLoaded();
            int n = Count;
            if (n > 0) return "";
            if (string.IsNullOrEmpty(CachePath)) return "涨停历史库未初始化（CachePath 为空）—— 选股需要它，请在软件里点一次【选股】页让它自动回补";
            if (!File.Exists(CachePath)) return "涨停历史库文件不存在：" + CachePath + "\n选股需要它，请在软件里点一次【选股】页让它自动回补";
            return "涨停历史库存在但一条都没读进来：" + CachePath + "\n（可能是版本号不符被重建，或文件被别的程序占用）";
        }

        /// <summary>
        /// _loaded turns true on the first Load call whatever its outcome; _autoTried marks that
        /// the lazy fallback has been tried.
        /// </summary>
        private static bool _loaded;
        private static bool _autoTried;

        /// <summary>锁内取个快照列表，给需要遍历的入口用（_recs 本身不能暴露成锁外可枚举）。</summary>
        private static List<ZtRecord> Snapshot()
        {
            EnsureLoaded();
            // The copy holds the same record objects, so callers iterate it outside the lock, but
            // field changes on those records (EnrichThemes, the RecentStocks methods) reach the
            // stored library.
            lock (_lk) return new List<ZtRecord>(_recs);
        }

        /// <summary>库里能覆盖最近 N 个交易日中的几天（用于判断"已回补"是否真的覆盖了选股用到的天数）。</summary>
        public static int CoveredDays(int n)
        {
            // A day counts if any record for any code falls on it, and the inner scan stops at the
            // first match. Example: n = 5 with records on three of the five days gives 3.
            var days = RecentTradingDays(n);
            var snap = Snapshot();
            int c = 0;
            for (int i = 0; i < days.Count; i++)
            {
                DateTime dd = days[i].Date;
                for (int j = 0; j < snap.Count; j++)
                    if (snap[j].Date.Date == dd) { c++; break; }
            }
            return c;
        }

        /// <summary>
        /// _recs keeps insertion order; _key holds one "yyyyMMdd|code" string per record and is
        /// what every insert path checks, so both must be updated together under _lk.
        /// </summary>
        private static List<ZtRecord> _recs = new List<ZtRecord>();
        private static HashSet<string> _key = new HashSet<string>();
        /// <summary>
        /// Guards _recs, _key, _loaded, _autoTried, _loadNote and _healing; the live-pool cache
        /// uses _liveLock instead.
        /// </summary>
        private static readonly object _lk = new object();
        /// <summary>缓存版本号。<b>v1 行末是"最高连板数"，v2 行末是"题材(行业板块)"，总字段数一样，
        /// 无法逐行判别格式</b>，所以首行版本号不符时删掉旧文件待重建。
        /// </summary>
        private const string CacheVersion = "v2";
        private static string _loadNote = "";

        public static int Count { get { lock (_lk) return _recs.Count; } }

        /// <summary>
        /// Only the calendar date and the exact code string form the key, so time of day is
        /// ignored, while one stock written with and without a market prefix yields two keys.
        /// </summary>
        private static string Key(DateTime d, string code) { return d.ToString("yyyyMMdd") + "|" + code; }

        /// <summary>
        /// 从本地缓存载入涨停历史。文件丢失/损坏时退回空库；版本号不符时删除旧文件，等回补重建。
        /// </summary>
        public static void Load()
        {
            // Clearing first drops any in-memory records not yet saved, such as those from
            // MergeToday; _loaded is set before the file check, so a missing file still counts as
            // loaded.
            lock (_lk) { _recs.Clear(); _key.Clear(); _loaded = true; }
            if (string.IsNullOrEmpty(CachePath) || !File.Exists(CachePath))
            {
                lock (_lk) _loadNote = "Load(): 路径为空或文件不存在 — " + CachePath;
                return;
            }
            try
            {
                // An IO or parse exception keeps the records inserted before it and stores the
                // message in the load note.
                string[] lines = File.ReadAllLines(CachePath, Encoding.UTF8);
                // The version test is a substring match on the first line only; the header Save
                // writes starts with '#', so the loop below skips it like any comment.
                if (lines.Length == 0 || lines[0].IndexOf(CacheVersion, StringComparison.Ordinal) < 0)
                {
                    lock (_lk) _loadNote = "Load(): 版本号不是 v2，缓存已删除待重建";
                    // A failed delete is ignored; the library stays empty either way until a
                    // backfill saves a new file.
                    try { File.Delete(CachePath); } catch { }
                    return;
                }
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // Save strips commas from names and turns commas in themes into spaces, so a
                    // plain comma split keeps the field positions.
                    string[] p = line.Split(',');
                    // v2 字段：日期,代码,名称,连板,题材
                    if (p.Length < 4) continue;
                    ZtRecord r = new ZtRecord();
                    DateTime d;
                    if (!DateTime.TryParseExact(p[0], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) continue;
                    r.Date = d; r.Code = p[1]; r.Name = p[2];
                    // Rows with an unparseable date were already dropped; a non-numeric board
                    // count becomes 0 because the TryParse result is ignored.
                    int b; int.TryParse(p[3], out b); r.Boards = b;
                    // 读取理由(行业板块)，让涨停基因评分里的题材热度有数据用
                    if (p.Length > 4) r.Reason = p[4];
                    string key = Key(d, r.Code);
                    lock (_lk)
                    {
                        // For a repeated date and code, the first row in the file wins.
                        if (_key.Contains(key)) continue;
                        _key.Add(key); _recs.Add(r);
                    }
                }
                // Example: a header plus 1,000 rows of which 10 are duplicates reports 990 records
                // and a file of 1,001 lines.
                lock (_lk) _loadNote = "Load(): " + CachePath + " → " + _recs.Count + " 条" + (lines.Length > 1 ? "（文件 " + lines.Length + " 行）" : "");
            }
            catch (Exception ex)
            {
                lock (_lk) _loadNote = "Load() 解析异常: " + ex.Message;
                ErrLog.Note("ZtHistory.Load", ex);
            }
        }

        /// <summary>
        /// 本地落盘（覆盖式 WriteAllText）。v2 行格式：日期,代码,名称,连板数,题材(行业板块)。
        /// </summary>
        public static void Save()
        {
            // Write errors are caught and ignored, so the in-memory library can be ahead of the
            // file.
            if (string.IsNullOrEmpty(CachePath)) return;
            try
            {
                var sb = new StringBuilder();
                // The header contains the CacheVersion text, which Load checks on the next start.
                sb.AppendLine("# 天枢量化 涨停历史库 v2  日期,代码,名称,连板数,题材(行业板块)");
                // 复制一份再迭代，避免枚举时被 Backfill 修改
                foreach (var r in Snapshot())
                {
                    sb.Append(r.Date.ToString("yyyy-MM-dd")).Append(',');
                    sb.Append(r.Code).Append(',');
                    sb.Append(r.Name.Replace(",", "")).Append(',');
                    sb.Append(r.Boards).Append(',');
                    // 题材理由（去逗号转空格，保证字段数稳定、Load 可解析）
                    sb.AppendLine(r.Reason.Replace(",", " "));
                }
                // The whole file is rewritten from a fresh snapshot each time, so it also contains
                // records merged by MergeToday.
                File.WriteAllText(CachePath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>近 N 个交易日（升序）。优先用指数日线的交易日历，不可用时退回"周一到周五"。</summary>
        public static List<DateTime> RecentTradingDays(int n)
        {
            var days = new List<DateTime>();
            try
            {
                // 上证指数（000001）的日线几乎不停牌，以它为交易日历
                var kl = MarketData.GetKline("sh000001", Period.Day, n + 10);
                // The Shanghai index bars serve as the calendar; n + 10 bars are requested and
                // walked from the newest back until n dates are collected, giving a newest-first
                // list.
                if (kl != null)
                    for (int i = kl.Count - 1; i >= 0 && days.Count < n; i--)
                        days.Add(kl[i].Time.Date);
            }
            catch { }

            // Used only when no index bars arrive: weekdays are counted back from today, so
            // holidays count as trading days. Example: n = 3 starting on a Monday gives that
            // Monday and the previous Friday and Thursday.
            if (days.Count == 0)
            {
                var d = DateTime.Now.Date;
                while (days.Count < n)
                {
                    if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday) days.Add(d);
                    d = d.AddDays(-1);
                }
            }
            // Both branches build newest-first, so this reversal gives the ascending order callers
            // rely on.
            days.Reverse();
            return days;
        }

        /// <summary>
        /// 回补最近 N 个交易日的涨停池（库里已有该日的跳过），含理由 Reason。
        /// </summary>
        public static int Backfill(int n, Action<string> progress)
        {
            var days = RecentTradingDays(n);
            int added = 0;
            foreach (DateTime d in days)
            {
                // A day is skipped once the library holds any record dated exactly that day, so a
                // day partly filled by another source is not fetched again.
                bool has = false;
                foreach (var rr in Snapshot())
                    if (rr.Date == d) { has = true; break; }
                if (has) continue;
                if (progress != null) progress("回补 " + d.ToString("MM-dd") + " 涨停池 ...");
                try
                {
                    // Each day is fetched on its own: an exception skips only that day, and items
                    // already present for that date and code are left unchanged.
                    var board = LimitUpPool.Fetch(d, false);
                    foreach (var x in board.Items)
                    {
                        string key = Key(d, x.Code);
                        lock (_lk)
                        {
                            if (_key.Contains(key)) continue;
                            ZtRecord r = new ZtRecord();
                            r.Date = d; r.Code = x.Code; r.Name = x.Name; r.Boards = x.Boards;
                            r.Reason = x.Reason;
                            _key.Add(key); _recs.Add(r);
                        }
                        // added counts only items actually inserted; Save runs once after all
                        // days, not after each day.
                        added++;
                    }
                }
                catch { }
            }
            if (added > 0) Save();
            return added;
        }

        /// <summary>
        /// 用涨停池里带理由的数据，给库中还没有题材的同代码记录补上理由。返回补上的条数。
        /// </summary>
        public static int EnrichThemes(LimitUpBoard board)
        {
            if (board == null || board.Items.Count == 0) return 0;
            // If a code appears more than once in the pool, its last non-empty reason wins.
            var reasonMap = new Dictionary<string, string>();
            foreach (var x in board.Items)
                if (!string.IsNullOrEmpty(x.Reason)) reasonMap[x.Code] = x.Reason;
            if (reasonMap.Count == 0) return 0;
            int n = 0;
            // Every record of a matching code with an empty theme gets the reason, whatever its
            // date; records are changed in place, and the file is saved only if at least one was
            // filled.
            foreach (var r in Snapshot())
            {
                string reason;
                if (string.IsNullOrEmpty(r.Reason) && reasonMap.TryGetValue(r.Code, out reason))
                {
                    r.Reason = reason;
                    n++;
                }
            }
            if (n > 0) Save();
            return n;
        }

        /// <summary>
        /// 把一份涨停池写入库（按 (date,code) 去重）。<br/>
        /// 接口给的日期比真实最近交易日还新时，判定为休市日的重复数据，整批跳过。
        /// </summary>
        public static int Append(LimitUpBoard board)
        {
            if (board == null || board.Items == null || board.Items.Count == 0) return 0;
            // A pool with no date cannot form keys, so it is ignored; EnsureLoaded runs before
            // inserting so that a later lazy Load cannot clear the new records.
            if (board.Date == DateTime.MinValue) return 0;
            EnsureLoaded();
            DateTime d = board.Date.Date;
            try
            {
                // A MinValue market day, or an exception in this check, lets the batch through;
                // only a pool dated strictly after the latest market day is rejected. Example:
                // latest market day Friday and pool dated Saturday gives 0 and sets LastNote.
                DateTime real = MarketData.MarketLatestDay();
                // 接口给的日期比真实最近交易日**还新** → 是"昨日池被标成今天"，整批跳过
                if (real != DateTime.MinValue && d > real.Date)
                {
                    LastNote = string.Format("★ 跳过写入：接口给的日期 {0:yyyy-MM-dd} 比真实交易日 {1:yyyy-MM-dd} 新，判定为休市日的重复数据（{2} 条）",
                        d, real, board.Items.Count);
                    ErrLog.Note("ZtHistory.Append " + LastNote);
                    return 0;
                }
            }
            catch (Exception ex) { ErrLog.Note("ZtHistory.Append 日期校验", ex); }
            int added = 0;
            foreach (var x in board.Items)
            {
                // Items without a code are skipped, and each record takes the pool's date rather
                // than a date of its own.
                if (string.IsNullOrEmpty(x.Code)) continue;
                string key = Key(d, x.Code);
                lock (_lk)
                {
                    if (_key.Contains(key)) continue;
                    ZtRecord r = new ZtRecord();
                    r.Date = d; r.Code = x.Code; r.Name = x.Name; r.Boards = x.Boards;
                    r.Reason = x.Reason;
                    _key.Add(key); _recs.Add(r);
                    added++;
                }
            }
            if (added > 0) Save();
            return added;
        }

        /// <summary>
        /// 用个股日线回补：涨停日 = 涨幅 ≥ 涨停限制 − 0.2%，连板数按之前连续涨停天数计。<br/>
        /// 8 个后台线程并发扫 codes（每只票 GetKline 是一次请求），每个线程最多等 5 分钟。
        /// 对 _recs/_key 的写入都在 _lk 锁内。
        /// </summary>
        public static int BackfillFromKline(List<string> codes, int withinDays,
            Action<string> progress)
        {
            if (codes == null || codes.Count == 0) return 0;
            // The window start keeps the current time of day, so a bar dated exactly withinDays
            // days ago is skipped if its timestamp is earlier in the day than now.
            var limit = DateTime.Now.AddDays(-withinDays);
            int added = 0, done = 0;
            // 名称优先从库里已知的同 code 记录继承
            var nameMap = new Dictionary<string, string>();
            foreach (var r in Snapshot())
            {
                if (string.IsNullOrEmpty(r.Code) || string.IsNullOrEmpty(r.Name)) continue;
                if (!nameMap.ContainsKey(r.Code)) nameMap[r.Code] = r.Name;
            }

            done = 0;
            // 多线程 worker 依次取 codes 扫日线并落库
            var lk = new object();
            // next and the counters are shared by all workers and touched only under the local lk,
            // so each index is handed out once; a worker exits at the first index past the end.
            int next = 0;   // 下一个待取的索引
            Action worker = delegate
            {
                while (true)
                {
                    int idx;
                    lock (lk) { idx = next; next++; }
                    if (idx >= codes.Count) return;
                    var code = codes[idx];
                    int added_this = ScanOneCode(code, limit, nameMap);
                    lock (lk)
                    {
                        done++; added += added_this;
                        // Progress fires every 20 finished codes and on the last one, from
                        // whichever worker finished it, so the callback runs on a background
                        // thread while lk is held.
                        if (progress != null && (done % 20 == 0 || done == codes.Count))
                            progress("日线回补 " + done + "/" + codes.Count + " ...");
                    }
                }
            };
            var threads = new List<System.Threading.Thread>();
            // The eight threads pull codes one at a time rather than taking fixed slices, so one
            // slow request delays only its own code.
            const int N = 8;
            for (int t = 0; t < N; t++)
            {
                var th = new System.Threading.Thread(worker.Invoke);
                // Background threads do not keep the process alive if it exits while a backfill is
                // still running.
                th.IsBackground = true;
                th.Name = "ZtBackfill" + t;
                threads.Add(th);
            }
            for (int i = 0; i < threads.Count; i++) threads[i].Start();
            for (int t = 0; t < threads.Count; t++)
            {
                // The joins run one after another, each waiting up to five minutes for its own
                // thread.
                try { threads[t].Join(5 * 60 * 1000); } catch { }   // 最多 5min
            }

            if (added > 0) Save();
            if (progress != null) progress("日线回补完成: 新增 " + added + " 条, 库中共 " + Count + " 条");
            return added;
        }

        /// <summary>单只票日线扫描 + 写入（辅助）。返回新增条数。</summary>
        private static int ScanOneCode(string code, DateTime limit, Dictionary<string, string> nameMap)
        {
            int added_this = 0;
            List<Bar> bars = null;
            try
            {
                bars = MarketData.GetKline(code, Period.Day, Periods.DefaultLimit(Period.Day));
            }
            catch { }
            // A failed request is treated like having no bars; fewer than three bars gives no
            // scan.
            if (bars == null || bars.Count < 3) return 0;
            // Starting at 1 gives every bar a previous close to measure against.
            for (int i = 1; i < bars.Count; i++)
            {
                var bar = bars[i];
                if (bar.Time < limit) continue;
                if (bar.Time.Date > DateTime.Now.Date) continue;
                double prev = bars[i - 1].Close;
                if (prev <= 0) continue;
                // Example: a code whose LimitPct is 10 has a threshold of 9.8; a previous close of
                // 10.00 and a close of 10.99 give 9.9%, which counts as a limit-up.
                double pct = (bar.Close - prev) / prev * 100.0;
                double limPct = ZtGene.LimitPct(code) - 0.2;
                if (pct < limPct) continue;   // 这一天没涨停

                int boards = 1;
                // Walks back while each earlier day also met the threshold. Example: two limit-ups
                // before today and a normal day before those gives boards = 3. The walk stops at
                // index 1 because it reads bars[j - 1].
                for (int j = i - 1; j >= 1; j--)
                {
                    double prev2 = bars[j - 1].Close;
                    if (prev2 <= 0) break;
                    double pct2 = (bars[j].Close - prev2) / prev2 * 100.0;
                    if (pct2 < limPct) break;
                    boards++;
                }

                DateTime d = bar.Time.Date;
                string key = Key(d, code);
                lock (_lk)
                {
                    // An existing record for the date and code wins, so a kline scan never
                    // overwrites pool data that may carry a theme; new records here have no theme
                    // and may have an empty name.
                    if (_key.Contains(key)) continue;

                    string nm;
                    var r = new ZtRecord();
                    r.Date = d; r.Code = code;
                    r.Name = nameMap.TryGetValue(code, out nm) ? nm : "";
                    r.Boards = boards;
                    _key.Add(key); _recs.Add(r);
                    added_this++;
                }
            }
            return added_this;
        }

        /// <summary>库里出现过的全部代码（去重）。</summary>
        public static List<string> AllCodes()
        {
            var list = new List<string>();
            // Order follows first appearance in the library, and codes are told apart as exact
            // strings.
            var seen = new HashSet<string>();
            foreach (var r in Snapshot())
            {
                if (string.IsNullOrEmpty(r.Code)) continue;
                if (seen.Contains(r.Code)) continue;
                seen.Add(r.Code);
                list.Add(r.Code);
            }
            return list;
        }

        /// <summary>
        /// 全市场深度回补：从通达信全市场快照拿到<b>全部正常个股代码</b>，
        /// 再用日线（BackfillFromKline）回补近 withinDays 天的涨停记录，不依赖任何涨停池接口。<br/>
        /// 指数、B 股、ETF/基金、可转债被排除。拿不到名单时返回 -1。
        /// </summary>
        public static int BackfillFromMarket(int withinDays, Action<string> progress)
        {
            List<string> codes = new List<string>();
            try
            {
                var snaps = MarketSnapshot.All();
                if (snaps == null || snaps.Count == 0) return -1;
                foreach (var kv in snaps)
                {
                    string c = kv.Key;
                    // Keys are taken as a two-character market prefix plus the code; shorter keys
                    // are skipped, and pure is the part after the prefix.
                    if (c.Length < 8) continue;
                    string pure = c.Substring(2);
                    if (ZtGene.IsIndex(c)) continue;
                    // Filters on the bare code: 900 and 200 for B shares, a leading 1 or 5 for
                    // funds and convertible bonds; the remaining codes keep their prefix.
                    if (pure.StartsWith("900") || pure.StartsWith("200") ||   // B 股
                        pure.StartsWith("1") || pure.StartsWith("5") ||        // ETF/基金
                        pure.StartsWith("11") || pure.StartsWith("12"))        // 可转债
                        continue;
                    codes.Add(c);
                }
            }
            catch (Exception ex) { ErrLog.Note("ZtHistory.BackfillFromMarket.名单", ex); return -1; }
            // -1 separates having no code list from a backfill that found nothing new, which
            // returns 0.
            if (codes.Count == 0) return -1;
            if (progress != null) progress("全市场 " + codes.Count + " 只，深度回补 " + withinDays + " 天涨停记录 ...");
            int added = BackfillFromKline(codes, withinDays, progress);
            if (progress != null) progress(string.Format("深度回补完成：新增 {0} 条，库中现有 {1} 条", added, Count));
            return added;
        }

        /// <summary>最新交易日（库中最大日期）。</summary>
        public static DateTime LastDate()
        {
            // Returns DateTime.MinValue for an empty library, which IsStale treats as stale.
            DateTime m = DateTime.MinValue;
            foreach (var r in Snapshot()) if (r.Date > m) m = r.Date;
            return m;
        }

        /// <summary>
        /// 实时算"<b>当天</b>"涨停：在全市场快照里挑涨幅 ≥ 涨停限制 − 0.2% 的个股。<br/>
        /// 历史库只到昨日时，当天涨停的票不在库里；这里用通达信全市场快照兜底自算，不碰任何涨停 API。<br/>
        /// 跳过指数、B 股、ETF 等非个股；涨停限制用 ZtGene.LimitPct 按代码区分主板与创业板/科创板/北交所。
        /// </summary>
        public static List<ZtRecord> TodayLimitUp(Action<string> progress)
        {
            var res = new List<ZtRecord>();
            Dictionary<string, Tdx7709.Snap> snaps = null;
            try { snaps = MarketSnapshot.All(); }
            catch (Exception ex) { ErrLog.Note("ZtHistory.TodayLimitUp", ex); }
            if (snaps == null || snaps.Count == 0) return res;
            DateTime d = DateTime.Now.Date;
            foreach (var kv in snaps)
            {
                var s = kv.Value;
                // Snapshots without a previous close or price are skipped; the snapshot's own
                // ChangePct is what gets compared.
                if (s == null || s.PreClose <= 0 || s.Price <= 0) continue;
                string pure = s.Pure;
                if (pure.Length != 6) continue;
                if (ZtGene.IsIndex(s.Code)) continue;
                // B 股(900/200)、ETF/基金(1/5 开头)
                if (pure.StartsWith("900") || pure.StartsWith("200") ||
                    pure.StartsWith("1") || pure.StartsWith("5"))
                    continue;
                // 涨停限制按板块分：主板 ±10% / 创业板科创板北交所 ±20%
                double limCap = 10.0;
                // If LimitPct throws or returns a non-positive value, 10 is used. Example: a code
                // with a 20 limit needs ChangePct ≥ 19.8; the fallback needs 9.8.
                try { limCap = ZtGene.LimitPct(pure); } catch { }
                if (limCap <= 0) limCap = 10.0;
                if (s.ChangePct < limCap - 0.2) continue;
                ZtRecord r = new ZtRecord();
                // Each hit is dated today with one board, since a snapshot carries no earlier
                // days; it reaches the library only through MergeToday.
                r.Date = d;
                r.Code = s.Code;     // 带 sz/sh 前缀
                r.Name = "";         // 快照不带名称
                r.Boards = 1;
                r.Reason = "实时快照";
                res.Add(r);
            }
            if (progress != null)
                progress(string.Format("实时算今日涨停: {0} 家（全市场快照 {1} 只）", res.Count, snaps.Count));
            return res;
        }

        /// <summary>
        /// 把今日快照算出的涨停合并进内存中的库（按 (date,code) 去重），不落盘。
        /// </summary>
        public static int MergeToday(List<ZtRecord> todayRecs)
        {
            // The given objects are inserted with the whole batch under one lock; nothing is saved
            // here, but any later Save writes them too.
            if (todayRecs == null || todayRecs.Count == 0) return 0;
            EnsureLoaded();
            int added = 0;
            lock (_lk)
            {
                for (int i = 0; i < todayRecs.Count; i++)
                {
                    var r = todayRecs[i];
                    if (r == null) continue;
                    string k = Key(r.Date, r.Code);
                    if (_key.Contains(k)) continue;
                    _key.Add(k); _recs.Add(r); added++;
                }
            }
            return added;
        }

        /// <summary>库里最大的日期。</summary>
        public static DateTime LastDayInLib() { return LastDate(); }

        /// <summary>
        /// 候选个股定向回补：把一批新发现的代码交给 BackfillFromKline 补进涨停历史。
        /// </summary>
        public static int BackfillThese(List<string> codes, int withinDays, Action<string> progress)
        {
            if (codes == null || codes.Count == 0) return 0;
            return BackfillFromKline(codes, withinDays, progress);
        }

        /// <summary>
        /// 实时扫描最近 N 个交易日的涨停池。返回 ZtRecord 列表（不落盘 —— 要不要落盘由调用方定）。
        /// </summary>
        public static List<ZtRecord> ScanLive(int days, Action<string> progress)
        {
            var list = new List<ZtRecord>();
            try
            {
                // Results are converted one to one and nulls are skipped; an exception keeps the
                // entries converted before it.
                var found = ZtLive.RecentDays(days, null, progress);
                for (int i = 0; i < found.Count; i++)
                {
                    var z = found[i];
                    if (z == null) continue;
                    var r = new ZtRecord();
                    r.Date = z.Date; r.Code = z.Code; r.Name = "";
                    // MaxBoards equals the day's own board count because each entry covers a
                    // single day.
                    r.Boards = z.Boards; r.MaxBoards = z.Boards;
                    r.Reason = "实时扫描";
                    list.Add(r);
                }
            }
            catch (Exception ex) { ErrLog.Note("ZtHistory.ScanLive", ex); }
            if (progress != null) progress("实时涨停池: " + list.Count + " 条（" + ZtLive.LastNote + "）");
            return list;
        }

        /// <summary>近 withinDays 天里某股最近一次涨停（找不到返回 null）。</summary>
        public static ZtRecord LastZt(string code, int withinDays)
        {
            // The window keeps the current time of day; the newest matching record wins, and on
            // equal dates the first one seen wins.
            var limit = DateTime.Now.AddDays(-withinDays);
            var snap = Snapshot();
            ZtRecord best = null;
            for (int i = 0; i < snap.Count; i++)
            {
                ZtRecord r = snap[i];
                if (r.Code != code || r.Date < limit) continue;
                if (best == null || r.Date > best.Date) best = r;
            }
            return best;
        }

        // ---------------------------------------------------------------
        // 自动兜底
        //   - 库的最大日期比最近交易日早 → IsStale()
        //   - 库为空或落后 → AutoHeal() 用通达信数据回补
        // 回补走的是通达信数据（MarketSnapshot + BackfillFromKline），不依赖涨停池接口。
        // ---------------------------------------------------------------

        /// <summary>是否已经在跑（防止并发重复回补）。锁与 _recs 共用。</summary>
        private static bool _healing;

        /// <summary>库是否"空或落后"。空 = true；有库但最新日比基准日早 = true；拿不到基准日则 false。</summary>
        public static bool IsStale(DateTime marketDay)
        {
            // Checked in order: empty library, no usable date, no market day to compare (reported
            // as fresh), then a date comparison. Example: last record Thursday and market day
            // Friday is stale.
            if (Count == 0) return true;
            var last = LastDate();
            if (last == DateTime.MinValue) return true;
            if (marketDay == DateTime.MinValue) return false;   // 连行情日都拿不到 → 保守判新，别去回补
            return last.Date < marketDay.Date;
        }

        /// <summary>是否正在回补（给 UI 一个指示）。</summary>
        public static bool Healing { get { lock (_lk) return _healing; } }

        /// <summary>
        /// 自动兜底：库为空（或已明显过期）时批量回补涨停历史。
        /// deep=true 用全市场快照回补近 250 天；否则用库里已有代码补最近 5 天（库里没有代码时也走全市场 250 天）。
        /// 返回新增条数，失败返回 -1，已在跑返回 0。
        /// </summary>
        public static int AutoHeal(bool deep, Action<string> progress)
        {
            // The test and set under _lk let only one heal run; a second caller gets 0 at once,
            // the same value as a run that added nothing.
            lock (_lk)
            {
                if (_healing) return 0;       // 已经在跑，别重复进
                _healing = true;
            }
            try
            {
                DateTime t0 = DateTime.Now;
                if (progress != null) progress(deep ? "涨停库为空，正在从全市场建库（约 1 分钟）..."
                                                    : "涨停库落后了，正在补最近几天...");
                int added = 0;
                if (deep)
                {
                    // deep rebuilds from the whole market over 250 days; the light path reuses the
                    // known codes and looks back only 5 days.
                    added = BackfillFromMarket(250, progress);
                }
                else
                {
                    var codes = AllCodes();
                    if (codes.Count == 0) added = BackfillFromMarket(250, progress);
                    else added = BackfillFromKline(codes, 5, progress);
                }
                // 落盘失败不影响"已新增"的结果
                if (added > 0) { try { Save(); } catch { } }
                // Elapsed seconds are truncated and cover the whole backfill, including the thread
                // joins.
                int secs = (int)(DateTime.Now - t0).TotalSeconds;
                if (progress != null) progress("涨停库自愈完成：新增 " + added + " 条，库中共 " + Count + " 条（" + secs + " 秒）");
                ErrLog.Note("ZtHistory.AutoHeal deep=" + deep + " 新增 " + added + " 条 / 库中共 " + Count + " 条 / " + secs + " 秒");
                return added;
            }
            catch (Exception ex)
            {
                ErrLog.Note("ZtHistory.AutoHeal", ex);
                if (progress != null) progress("涨停库自愈失败: " + ex.Message);
                return -1;
            }
            finally
            {
                // Runs on success, failure and return alike, so a heal never leaves the flag set.
                lock (_lk) _healing = false;
            }
        }

        /// <summary>近 withinDays 天的涨停个股列表（每只票保留最近一次，带窗口内最高连板数）。</summary>
        public static List<ZtRecord> RecentStocks(int withinDays)
        {
            return RecentStocks(withinDays, 1);
        }

        /// <summary>近 withinDays 天的涨停记录：优先用实时扫描的涨停池，扫描为空时退回本地库。</summary>
        public static List<ZtRecord> RecentByDay(int withinDays)
        {
            try
            {
                // A non-empty live scan, possibly from the cache, replaces the library for this
                // call; library records are used only when the scan is empty or throws.
                var live = LivePool(withinDays);
                if (live != null && live.Count > 0) return live;
            }
            catch (Exception ex) { ErrLog.Note("ZtHistory.RecentByDay.实时", ex); }
            // The fallback returns every stored record in the window, several per code if the code
            // hit several days, unlike the one-per-code RecentStocks methods.
            var limitFb = DateTime.Now.AddDays(-withinDays);
            var liveList = new List<ZtRecord>();
            foreach (var r in Snapshot())
            {
                if (r == null || r.Date < limitFb) continue;
                liveList.Add(r);
            }
            return liveList;
        }

        // 实时池进程内缓存 60s：60s 内同样天数的调用返回同一份，之后下一次调用再扫。
        // 需要立即更新时可调 InvalidateLive()。
        private static DateTime _liveAt = DateTime.MinValue;
        /// <summary>
        /// Guards _liveCache, _liveAt and _liveDays, separately from _lk.
        /// </summary>
        private static readonly object _liveLock = new object();

        /// <summary>实时池获取（带 60s 进程内缓存）。返回 null 表示接口无数据，上层应退回本地库。</summary>
        private static List<ZtRecord> LivePool(int withinDays)
        {
            lock (_liveLock)
            {
                // A hit needs the same withinDays and an age under 60 seconds; callers within that
                // time share one list instance.
                if (_liveCache != null && _liveDays == withinDays &&
                    (DateTime.Now - _liveAt).TotalSeconds < 60)
                    return _liveCache;
            }
            // 缓存过期/首次，重扫一次
            var live = ScanLive(withinDays, null);
            // Empty results are not cached, so every call after an empty scan scans again.
            if (live == null || live.Count == 0) return null;
            lock (_liveLock) { _liveCache = live; _liveAt = DateTime.Now; _liveDays = withinDays; }
            return live;
        }

        private static List<ZtRecord> _liveCache;
        private static int _liveDays;

        /// <summary>清掉实时池内存缓存，下一次 LivePool 会重新扫（盘中需要更新时用）。</summary>
        public static void InvalidateLive()
        {
            // Resetting _liveAt as well forces a rescan even though _liveDays is kept.
            lock (_liveLock) { _liveCache = null; _liveAt = DateTime.MinValue; }
        }

        /// <summary>近 withinDays 天的涨停个股（每只票保留最近一次），MaxBoards 设为窗口内最高连板数，不设连板下限。</summary>
        public static List<ZtRecord> RecentStocksKept(int withinDays)
        {
            // Two passes over one snapshot: the first keeps the newest record per code, the second
            // finds the highest board count per code, both within the window.
            var limit = DateTime.Now.AddDays(-withinDays);
            var snap = Snapshot();
            var map = new Dictionary<string, ZtRecord>();
            for (int i = 0; i < snap.Count; i++)
            {
                var r = snap[i];
                if (r == null || r.Date < limit) continue;
                ZtRecord best;
                if (!map.TryGetValue(r.Code, out best) || r.Date > best.Date) map[r.Code] = r;
            }
            var maxMap = new Dictionary<string, int>();
            for (int i = 0; i < snap.Count; i++)
            {
                var r = snap[i];
                if (r == null || r.Date < limit) continue;
                int old;
                maxMap.TryGetValue(r.Code, out old);
                if (r.Boards > old) maxMap[r.Code] = r.Boards;
            }
            var list = new List<ZtRecord>();
            foreach (var kv in map)
            {
                int mb;
                maxMap.TryGetValue(kv.Key, out mb);
                // MaxBoards is written onto the stored record itself, so it holds the value from
                // the latest query that touched that record.
                kv.Value.MaxBoards = mb;
                list.Add(kv.Value);
            }
            return list;
        }

        /// <summary>近 withinDays 天的涨停个股，只保留窗口内最高连板数 ≥ minMaxBoards 的。</summary>
        public static List<ZtRecord> RecentStocks(int withinDays, int minMaxBoards)
        {
            // A record counts when its date is not earlier than now minus withinDays, time of day
            // included.
            return RecentStocksCore(DateTime.Now.AddDays(-withinDays), minMaxBoards);
        }

        /// <summary>
        /// 用"交易日对齐"取代"日期减 N 天"：最近 tradingDays 个交易日内出现过的涨停股。
        /// </summary>
        public static List<ZtRecord> RecentStocksTradeDays(int tradingDays)
        {
            return RecentStocksTradeDays(tradingDays, 1);
        }

        /// <summary>交易日对齐 + maxBoards 下限。</summary>
        public static List<ZtRecord> RecentStocksTradeDays(int tradingDays, int minMaxBoards)
        {
            // The window start comes from dates in the library, not from the market calendar.
            DateTime limit = TradeDayLimit(tradingDays);
            return RecentStocksCore(limit, minMaxBoards);
        }

        /// <summary>
        /// 最近 tradingDays 个交易日的起始日期（含该天）：取库里不晚于今天的日期升序排列后的第 N 个（倒数）；
        /// 不足 N 天取最老一天；库为空或出错时退回"今天减 tradingDays 天"。
        /// </summary>
        public static DateTime TradeDayLimit(int tradingDays)
        {
            try
            {
                DateTime today = DateTime.Now.Date;
                // Collects distinct dates that are not after today; sorting follows.
                var tradeDays = new List<DateTime>();
                var dedup = new HashSet<DateTime>();
                foreach (var r in Snapshot())
                {
                    if (r == null) continue;
                    DateTime d = r.Date.Date;
                    if (d > today) continue;
                    if (dedup.Add(d)) tradeDays.Add(d);
                }
                if (tradeDays.Count == 0)
                    return DateTime.Now.AddDays(-tradingDays);
                tradeDays.Sort();
                if (tradeDays.Count <= tradingDays)
                    return tradeDays[0];
                // Example: 10 distinct dates and tradingDays 3 give index 7, the third-newest
                // date, so the window holds exactly three library dates; with 3 or fewer dates the
                // oldest is returned.
                return tradeDays[tradeDays.Count - tradingDays];
            }
            catch
            {
                return DateTime.Now.AddDays(-tradingDays);
            }
        }

        /// <summary>limit 之后的涨停个股（每只票保留最近一次），MaxBoards 为窗口内最高连板数，低于 minMaxBoards 的剔除。</summary>
        private static List<ZtRecord> RecentStocksCore(DateTime limit, int minMaxBoards)
        {
            var map = new Dictionary<string, ZtRecord>();
            var maxMap = new Dictionary<string, int>();
            var snap = Snapshot();
            for (int i = 0; i < snap.Count; i++)
            {
                var r = snap[i];
                if (r.Date < limit) continue;
                ZtRecord best;
                if (!map.TryGetValue(r.Code, out best) || r.Date > best.Date) map[r.Code] = r;
                int old;
                maxMap.TryGetValue(r.Code, out old);
                if (r.Boards > old) maxMap[r.Code] = r.Boards;
            }
            var result = new List<ZtRecord>();
            foreach (var kv in map)
            {
                int mb;
                maxMap.TryGetValue(kv.Key, out mb);
                // Example: records with 1 and 3 boards in the window give MaxBoards 3; with
                // minMaxBoards 2 the code stays, and the returned record is the newest one even if
                // that day had only 1 board.
                if (mb < minMaxBoards) continue;
                kv.Value.MaxBoards = mb;
                result.Add(kv.Value);
            }
            return result;
        }

        /// <summary>近 withinDays 天内某股最高连板数（无记录返回 0）。</summary>
        public static int MaxBoards(string code, int withinDays)
        {
            // Returns 0 both when there are no records and when all matching records have 0
            // boards.
            var limit = DateTime.Now.AddDays(-withinDays);
            int best = 0;
            var snap = Snapshot();
            for (int i = 0; i < snap.Count; i++)
            {
                var r = snap[i];
                if (r.Code != code || r.Date < limit) continue;
                if (r.Boards > best) best = r.Boards;
            }
            return best;
        }

        /// <summary>近 withinDays 天内该股的涨停日次数（不管连板数），即该股在窗口内有几条记录。</summary>
        public static int ZtTimes(string code, int withinDays)
        {
            // Since the library keys on date and code, this counts the code's distinct limit-up
            // dates in the window.
            var limit = DateTime.Now.AddDays(-withinDays);
            int n = 0;
            var snap = Snapshot();
            for (int i = 0; i < snap.Count; i++)
            {
                var r = snap[i];
                if (r.Code != code || r.Date < limit) continue;
                n++;
            }
            return n;
        }
    }
}
