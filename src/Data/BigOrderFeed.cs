/*
 * Polls a paged trade-by-trade detail endpoint for one A-share code and returns only large,
 * directional trades that earlier polls have not returned. State for each code lives in static
 * dictionaries guarded by _sync: the last page read, the highest Seq seen, and the running buy and
 * sell totals for the day. FetchNew and FetchNewNoTotals both run FetchCore. FetchCore reads the
 * cursors under the lock, does all HTTP outside it, then merges results and cursors back under the
 * lock. A code's first poll locates the final page with FindLastPage; later polls resume from the
 * stored page. ResetDay clears a code's state, and DayTotals reads its totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using ChanAlert.Core;
namespace ChanAlert.Data {
    /// <summary>一笔成交（一行）。</summary>
    public class Tick {
        /// <summary>
        /// Record sequence number from the feed; new or old is decided only by comparing Seq
        /// against the stored maximum.
        /// </summary>
        public long Seq;
        public DateTime Time;
        public double Price;
        public int Lots;          // 手数
        public long Amount;       // 成交额（元）
        public bool IsBuy;        // 主买
        public bool IsNeutral;    // 中性盘（M 或未知）——既不是主买也不是主卖
    }

    /// <summary>
    /// 逐笔大单流。
    ///
    /// 数据源：腾讯财经分笔接口，免费，无需登录。
    ///   URL : https://stock.gtimg.cn/data/index.php?appn=detail&amp;action=data&amp;c=sh600519&amp;p=N
    ///   返回 : 引号里是「记录|记录|...」，每条记录用 / 分隔
    ///   字段 : 成交编号 / 时间 / 价格元 / 价差 / 手数 / 成交额(元) / B主买|S主卖|M中性
    ///
    /// p 从 0 起按时间往后排。
    /// 交易时段内新成交写到「末页」，所以拿末尾那页 + 若干翻页就能拿到最新增量。
    ///
    /// 请求带 Referer: https://gu.qq.com/。
    /// </summary>
    public static class BigOrderFeed {
        // _lastPage / _lastSeq / 当日累计字典的并发保护锁：后台线程和 UI 定时器都可能调 FetchNew，
        // Dictionary 非线程安全，同时改可能抛异常或脏读。
        private static readonly object _sync = new object();
        // 每只票「上次读到的末页号」——下一轮只查这一页 + 看有没有新页出现，别每轮从 0 翻到 N。
        private static Dictionary<string, int> _lastPage = new Dictionary<string, int>();
        // 每只票「上次读到的最大 Seq」——用 Seq 单调递增判「这条到底是不是上轮已经出现过的」。
        // 比按时间（HH:mm:ss）判更稳：同一秒可以有不止一单，按时间会把整秒漏掉。
        private static Dictionary<string, long> _lastSeq = new Dictionary<string, long>();

        // ===== 当日累计主买/主卖成交额（用来算「主力净买占比」）=====
        // 按方向累计 FetchNew 返回的非中性大单的成交额；检测到日期换了就清零重新累计。
        // 同样用 _sync 锁。
        private static Dictionary<string, long> _dayBuy = new Dictionary<string, long>();
        private static Dictionary<string, long> _daySell = new Dictionary<string, long>();
        /// <summary>
        /// Date the code's cursors and totals belong to; FetchCore compares it with today to clear
        /// stale state.
        /// </summary>
        private static Dictionary<string, DateTime> _dayStamp = new Dictionary<string, DateTime>();

        /// <summary>
        /// 判这只票能不能取分笔大单：A股（含 ETF）有，指数/期货/外汇没有。
        /// </summary>
        public static bool Supports(string code) {
            // Only MarketKind.AShare is supported; every other kind gets an empty result from
            // FetchCore.
            MarketKind k = Instrument.KindOf(code);
            return k == MarketKind.AShare;
        }

        /// <summary>清掉这只票的页/Seq 游标和当日累计，下一轮重新开始。</summary>
        public static void ResetDay(string code) {
            lock (_sync) {
                _lastPage.Remove(code);
                _lastSeq.Remove(code);
                _dayBuy.Remove(code);
                _daySell.Remove(code);
                _dayStamp.Remove(code);
            }
        }

        /// <summary>取指定票当日累计主买/主卖成交额（元）——FetchNew 累计的非中性大单成交额。
        /// 给 LeadLagScorer 算「主力净买占比」用；缺数据时两个都是 0。</summary>
        public static void DayTotals(string code, out long buy, out long sell) {
            lock (_sync) {
                // A code with no totals yet reads as 0 for both values.
                buy = _dayBuy.ContainsKey(code) ? _dayBuy[code] : 0L;
                sell = _daySell.ContainsKey(code) ? _daySell[code] : 0L;
            }
        }

        /// <summary>
        /// 只取「这一轮新出现」的非中性大单（按 Seq 判新旧，比按时间判更稳）：
        ///   - 每只票第一次：从末页起读，末页里的大单都返回，之后的页只用来定 Seq 上界
        ///   - 之后每轮：只读「上次那页 + 之后新出现的页」，再用 Seq>上次已见的 最大Seq 过滤
        /// 同时更新当日累计主买/主卖。
        /// </summary>
        public static List<Tick> FetchNew(string code, long minAmount, out string err) {
            return FetchCore(code, minAmount, true, out err);
        }

        /// <summary>
        /// 同 FetchNew，但不更新当日累计主买/主卖。
        /// </summary>
        public static List<Tick> FetchNewNoTotals(string code, long minAmount, out string err) {
            return FetchCore(code, minAmount, false, out err);
        }

        // updateTotals：是否把这一轮返回的非中性大单按方向累进「当日累计主买/主卖」字典
        private static List<Tick> FetchCore(string code, long minAmount, bool updateTotals, out string err) {
            err = "";
            var all = new List<Tick>();
            // Returns an empty list, never null, so callers can iterate without checking.
            if (!Supports(code)) { err = "~该品种没有逐笔成交数据（只有A股/ETF有）"; return all; }

            bool firstTime; long prevSeq; int lastP;
            lock (_sync) {
                // 新的一天（日期换了）就把上一天的页/Seq 游标清掉，下一轮重新找末页
                DateTime now_d = DateTime.Now; DateTime today = now_d.Date;
                DateTime stampedDate;
                // A first call for a code has no stamp and clears nothing; a stamp from an earlier
                // date clears cursors and totals.
                if (_dayStamp.TryGetValue(code, out stampedDate) && stampedDate != today) {
                    _lastSeq.Remove(code); _lastPage.Remove(code); _dayStamp.Remove(code);
                    _dayBuy.Remove(code); _daySell.Remove(code);
                }
                _dayStamp[code] = today;
                // firstTime means no Seq cursor exists yet, in which case prevSeq is -1 and lastP
                // is usually -1 as well.
                firstTime = !_lastSeq.ContainsKey(code);
                prevSeq = firstTime ? -1L : _lastSeq[code];
                lastP = _lastPage.ContainsKey(code) ? _lastPage[code] : -1;
            }
            if (lastP < 0) {
                // 第一次：找最后一页。FindLastPage 要做多次 HTTP 探测，不能在锁里做
                lastP = FindLastPage(code);
                if (lastP < 0) { err = "分笔数据为空"; return all; }
            }

            long gotSeq = prevSeq;   // 本轮实际看到的最大 Seq
            int curP   = lastP;      // 实际到达的那一页（也作新的游标）
            // Reads at most 7 pages (lastP to lastP+6) and stops at the first empty or unparsable
            // page. Example: lastP=40 with pages 40–42 present gives curP=42.
            for (int p = lastP; p <= lastP + 6; p++) {
                string body = GetPage(code, p);
                if (string.IsNullOrEmpty(body)) break;
                List<Tick> pageList = Parse(body);
                if (pageList.Count == 0) break;
                curP = p;
                // On a first poll, only page lastP contributes ticks.
                if (firstTime && p != lastP) {
                    // 第一次多读的那些页只用来定 Seq 上界
                    foreach (Tick t in pageList) if (t.Seq > gotSeq) gotSeq = t.Seq;
                    continue;
                }
                foreach (Tick t in pageList) {
                    // Later polls re-read page lastP. Example: prevSeq=1200 and a page holding Seq
                    // 1150–1230 gives only 1201–1230 as candidates.
                    if (t.Seq > gotSeq) gotSeq = t.Seq;          // 无论在不在阈值内都要记进 Seq 上界
                    // 只要新出现的、非中性且达到阈值的大单：中性盘不是方向信号
                    if (firstTime || t.Seq > prevSeq)
                        if (!t.IsNeutral && t.Amount >= minAmount) all.Add(t);
                }
            }

            // 把本轮的页/Seq 游标存回去（给下一轮读），和当日累计一起放锁里
            lock (_sync) {
                // A concurrent call may have stored a higher Seq since the cursors were read.
                // Ticks at or below it are dropped, and the stored maximum is kept if it is
                // larger.
                long seenSeq; int seenPage;
                if (_lastSeq.TryGetValue(code, out seenSeq)) {
                    all.RemoveAll(x => x.Seq <= seenSeq);
                    if (seenSeq > gotSeq) gotSeq = seenSeq;
                }
                // The page cursor only moves forward.
                if (!_lastPage.TryGetValue(code, out seenPage) || curP > seenPage) _lastPage[code] = curP;
                _lastSeq[code] = gotSeq;
                // Cursors are saved before this early return, so the no-totals variant still
                // advances them.
                if (!updateTotals) return all;
                // 累计当日主买/主卖成交额（按方向）给 LeadLagScorer 算「主力净买占比」。
                // 换日自动归零：_dayStamp 不是今天就清掉那只票之前的累计从新开始。
                DateTime today2 = DateTime.Now.Date;
                // The stamp was set earlier in this call, but a ResetDay or a date change in
                // between leaves it missing or stale, which restarts both totals at 0.
                if (!_dayStamp.ContainsKey(code) || _dayStamp[code] != today2) {
                    _dayStamp[code] = today2;
                    _dayBuy[code] = 0L;
                    _daySell[code] = 0L;
                }
                // 这里累计的是本轮返回的非中性大单（已按 minAmount 过滤）的成交额。
                foreach (Tick t in all) {
                    // all holds only non-neutral ticks, so anything not bought here counts as a
                    // sell.
                    if (t.IsBuy) _dayBuy[code] = (_dayBuy.ContainsKey(code) ? _dayBuy[code] : 0L) + t.Amount;
                    else          _daySell[code] = (_daySell.ContainsKey(code) ? _daySell[code] : 0L) + t.Amount;
                }
            }
            return all;
        }

        // ===== 拿一页 =====
        private static string PageUrl(string code, int p) {
            // The code is inserted into the query string as given.
            return "https://stock.gtimg.cn/data/index.php?appn=detail&action=data&c=" + code + "&p=" + p;
        }

        private static string GetPage(string code, int p) {
            try {
                // GET：复用 MarketData.HttpGet，带 Referer
                string html = MarketData.HttpGet(PageUrl(code, p), "https://gu.qq.com/");
                // A failed request, or a reply shorter than 40 characters, counts as an empty
                // page. That empty string is the end-of-data signal for FetchCore and
                // FindLastPage.
                return string.IsNullOrEmpty(html) || html.Length < 40 ? "" : html;
            } catch { return ""; }
        }

        // 找最后一页：先倍增定位、再二分（一百多页也就几次请求）
        private static int FindLastPage(string code) {
            // Page 0 being empty means there is no data at all. Doubling then probes pages 1, 2,
            // 4… until one is empty or the probe reaches 512. Example with pages 0–99: 64 is
            // present and 128 is empty, so the binary search over (64,128) ends at 99.
            if (GetPage(code, 0).Length == 0) return -1;
            int lo = 0, hi = 1;
            while (hi < 512 && GetPage(code, hi).Length > 0) { lo = hi; hi *= 2; }
            // The search is capped at page 511, which is returned as is if it has data.
            if (hi >= 512) hi = 511;
            if (GetPage(code, hi).Length == 0) { int l = lo, r = hi;
                // The loop keeps page l non-empty and page r empty until they are adjacent.
                while (l + 1 < r) { int m = (l + r) / 2; if (GetPage(code, m).Length > 0) l = m; else r = m; } return l; }
            return hi;
        }

        // ===== 解析 =====
        private static List<Tick> Parse(string body) {
            // Takes the text between the first and last double quote, splits records on '|' and
            // fields on '/', and skips records with fewer than 7 fields.
            var list = new List<Tick>();
            int s = body.IndexOf('"'), e = body.LastIndexOf('"');
            if (s < 0 || e <= s) return list;
            string inner = body.Substring(s + 1, e - s - 1);
            if (inner.Length == 0) return list;
            string[] parts = inner.Split('|');
            foreach (var part in parts) {
                string[] f = part.Split('/');
                if (f.Length < 7) continue;
                var t = new Tick();
                long seq; if (!long.TryParse(f[0], out seq)) continue; t.Seq = seq;
                // The time field is combined with today's date. A record whose Seq or time fails
                // to parse is skipped, while failed price, lots or amount values stay 0.
                DateTime dt; if (!DateTime.TryParse(DateTime.Now.ToString("yyyy-MM-dd") + " " + f[1], out dt)) continue;
                t.Time = dt;
                double pr; double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out pr); t.Price = pr;
                int lots; int.TryParse(f[4], out lots); t.Lots = lots;
                long amt; long.TryParse(f[5], out amt); t.Amount = amt;
                t.IsBuy = f[6] == "B";
                // 'M' = 中性；其它（含空/未知）也一并当中性 —— 只有明确标了 'B'/'S' 的才算主买/主卖方向
                t.IsNeutral = f[6] != "B" && f[6] != "S";
                list.Add(t);
            }
            return list;
        }

        /// <summary>把成交额格式化成「122万」「1.23亿」，用于日志/显示。</summary>
        public static string Money(long v) {
            // Examples: 12,200,000 gives "1220万", 123,000,000 gives "1.23亿" and 9999 gives "9999".
            // Rounding can give "10000万" just below 1e8, and negatives keep a leading "-".
            double a = Math.Abs((double)v);
            string sign = v < 0 ? "-" : "";
            if (a >= 1e8) return sign + (a/1e8).ToString("F2") + "亿";
            if (a >= 1e4) return sign + (a/1e4).ToString("F0") + "万";
            return sign + a.ToString("F0");
        }
    }
}
