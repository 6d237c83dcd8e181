/*
 * Builds a snapshot of the day's limit-up stocks from two HTTP sources and derives concept
 * statistics from it. Fetch first fills the board from the primary pool, then, when allowed and
 * not throttled or blocked, merges the supplementary pool into the same items by normalized code.
 * The merge adds concepts and board type, and raises counters only when its numbers are larger.
 * Afterwards the total becomes the merged item count, items are sorted by height then first-seal
 * time, and BuildPlates groups them by reason. Request errors land in Message instead of
 * propagating; FetchBroken separately fills the broken-board count.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    // 单只涨停股：含连板高度、封板金额/量、首封时间、炸板次数。
    public class LimitUpItem
    {
        public string Code = "";
        public string Name = "";
        public double Price;        // 最新价（元）
        public double ChangePct;    // 涨幅 %
        /// <summary>
        /// The primary source clamps it to at least 1; the supplementary source can raise it
        /// through ParseBoards but never lowers it.
        /// </summary>
        public int Boards;          // 连续涨停天数（>=1）
        public string DaysText = ""; // 同花顺原始: "5天3板"
        public double SealAmount;   // 封单金额（元），东财 fund
        public double SealVolume;   // 封单量（股/手）
        /// <summary>
        /// MinValue means unknown; SealMinutes and FirstSealText test for it.
        /// </summary>
        public DateTime FirstSeal = DateTime.MinValue; // 首次封板
        public DateTime LastSeal = DateTime.MinValue;  // 最终封板
        public int OpenTimes;       // 炸板次数
        public string BoardType = ""; // 一字板/换手板/T字板/缩量板
        public double TurnoverRate; // 换手率 %
        public double FloatCap;     // 流通市值（元）
        public double Amount;       // 成交额
        public string Sector = "";  // 行业板块（东财 hybk）
        public string Concept = ""; // 涨停原因/概念
        /// <summary>
        /// Starts as the primary source's sector and is replaced by the supplementary reason when
        /// that is non-empty; BuildPlates splits this field.
        /// </summary>
        public string Reason = "";  // 用于板块统计的原因/概念
        public string Source = "";  // 数据来源：东财/同花顺

        // 封单比 = 封单额/流通市值。
        public double SealRatio { get { return FloatCap > 0 ? SealAmount / FloatCap : 0; } }
        // 一字板过滤：盘中一字铁板普通散户排不上去，选股要剔除。
        public bool IsOneWord { get { return BoardType.IndexOf("一字", StringComparison.Ordinal) >= 0; } }
        // 分钟级封板时间（距 09:30 的分钟数，越小越强，09:30 封死=0）。无首封时间时给极大值。
        public double SealMinutes
        {
            get
            {
                // 9999 puts items with no seal time after all timed ones in Fetch's sort.
                if (FirstSeal == DateTime.MinValue) return 9999;
                // Example: a first seal at 10:24:30 gives 624 − 570 = 54; seconds are ignored, and
                // times before 09:30 clamp to 0.
                double m = (FirstSeal.Hour * 60 + FirstSeal.Minute) - (9 * 60 + 30);
                return m < 0 ? 0 : m;
            }
        }
        public string FirstSealText { get { return FirstSeal == DateTime.MinValue ? "-" : FirstSeal.ToString("HH:mm:ss"); } }
        // 流通市值（元）转可读显示，例 234000000 → "2.3亿"。
        public string CapText
        {
            get
            {
                // From 1e8 it shows 亿 with one decimal, from 1e4 万 with none, otherwise the raw
                // number, all in current-culture format.
                if (FloatCap >= 1e8) return (FloatCap / 1e8).ToString("F1") + "亿";
                if (FloatCap >= 1e4) return (FloatCap / 1e4).ToString("F0") + "万";
                return FloatCap.ToString("F0");
            }
        }
        // 封单金额可读化。
        public string SealText
        {
            get
            {
                // Same scale as CapText but with two decimals for 亿, e.g. 123456789 → "1.23亿".
                if (SealAmount >= 1e8) return (SealAmount / 1e8).ToString("F2") + "亿";
                if (SealAmount >= 1e4) return (SealAmount / 1e4).ToString("F0") + "万";
                return SealAmount.ToString("F0");
            }
        }
    }

    // 板块统计：某概念/行业今日涨停家数 + 连板家数（板块接力的核心度量）。
    public class PlateStat
    {
        public string Name = "";
        public int LimitUpNum;      // 涨停家数
        public int ContinuousNum;   // 连板家数（>=2 板）
        public int HighBoards;      // 板块最高连板高度
        /// <summary>
        /// Stock names, not codes, each listed once per plate.
        /// </summary>
        public List<string> Stocks = new List<string>();
        public string HighText { get { return HighBoards > 0 ? HighBoards + "板" : ""; } }
    }

    // 涨停池快照 + 板块统计 + 市场情绪。
    // 数据来自东方财富 getTopicZTPool（主源）+ 同花顺 limit_up/limit_up_pool（补充）。
    // 两个源合并：优先东财字段（封单额/高度/时间），同花顺补概念原因。
    public class LimitUpBoard
    {
        public DateTime Date = DateTime.MinValue;
        public List<LimitUpItem> Items = new List<LimitUpItem>();
        public List<PlateStat> Plates = new List<PlateStat>();
        /// <summary>
        /// Fetch sets it to Items.Count after merging, replacing the count read from the primary
        /// source.
        /// </summary>
        public int TotalLimitUp;    // 涨停总家数
        /// <summary>
        /// Set only by FetchBroken; while it stays 0, BrokenRate is 0.
        /// </summary>
        public int TotalBroken;     // 炸板总家数
        public string Message = ""; // 拉取消息

        public int MaxBoards
        {
            get { int m = 0; foreach (var it in Items) if (it.Boards > m) m = it.Boards; return m; }
        }
        public double BrokenRate
        {
            // Example: 60 limit-ups and 20 broken give 20 / 80 = 0.25.
            get { int t = TotalLimitUp + TotalBroken; return t > 0 ? (double)TotalBroken / t : 0; }
        }
    }

    public static class LimitUpPool
    {
        // 拉涨停池。date=DateTime.MinValue 表示最近交易日。
        // includeThs=false 时只用东财（不碰同花顺），用于盘中/轮询，避免被风控。
        public static LimitUpBoard Fetch(DateTime date)
        {
            // This overload always includes the supplementary source.
            return Fetch(date, true);
        }

        public static LimitUpBoard Fetch(DateTime date, bool includeThs)
        {
            var b = new LimitUpBoard();
            // An empty ds leaves the date parameter off both requests, so each source returns its
            // latest day.
            string ds = date == DateTime.MinValue ? "" : date.ToString("yyyyMMdd");

            // 主源：东方财富 — 名称/价格/连板/封单额/首末封/炸板/换手/市值/行业，字段最全。
            try { FetchEastMoney(b, ds, date); }
            catch (Exception ex) { b.Message += "东财:" + ex.Message + " "; }

            // 同花顺：补"涨停原因/概念"，盘中不调避免被封。
            // 同花顺限流：≥1.8s 一次 + 禁封后本次进程不再拉。
            if (includeThs && !ThsBlocked)
            {
                // The timestamp is taken before the request, so a failed call still starts a new
                // 1.8 s wait.
                var gap = System.DateTime.Now - _lastThsCall;
                if (gap < ThsMinInterval)
                    b.Message += "同花顺:限流跳过 ";
                else
                {
                    _lastThsCall = System.DateTime.Now;
                    try { FetchThs(b, ds); }
                    catch (Exception ex)
                    {
                        b.Message += "同花顺:" + ex.Message + " ";
                        // Any message containing forbidden (any case) or 403 sets the static flag;
                        // nothing in this class resets it.
                        if (ex.Message.IndexOf("forbidden", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            ex.Message.IndexOf("403", StringComparison.Ordinal) >= 0)
                            ThsBlocked = true;   // 禁封：这个进程剩余时间不再碰同花顺（东财主源照常）
                    }
                }
            }

            // Counts the merged list, so rows added only by the supplementary source are included.
            b.TotalLimitUp = b.Items.Count;

            // 排序：连板高度降序 → 封板时间升序（同高度先封的在前）。
            b.Items.Sort(delegate(LimitUpItem x, LimitUpItem y)
            {
                // Higher boards first; ties go by SealMinutes ascending, with unknown times (9999)
                // last.
                if (x.Boards != y.Boards) return y.Boards.CompareTo(x.Boards);
                return x.SealMinutes.CompareTo(y.SealMinutes);
            });

            BuildPlates(b);
            return b;
        }

        // 板块统计：同一概念/行业里今日涨停家数 + 连板家数。
        private static void BuildPlates(LimitUpBoard b)
        {
            b.Plates.Clear();
            var dict = new Dictionary<string, PlateStat>();
            foreach (var it in b.Items)
            {
                // Items without a reason are left out of the plate statistics.
                if (string.IsNullOrEmpty(it.Reason)) continue;
                // 涨停原因可能是 "A+B" 拼接，逐个概念入统计
                var parts = it.Reason.Split(new[] { '+', '，', ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var raw in parts)
                {
                    var name = raw.Trim();
                    // Fragments shorter than 2 or longer than 12 characters are not counted as
                    // plates.
                    if (name.Length < 2 || name.Length > 12) continue;
                    PlateStat st;
                    if (!dict.TryGetValue(name, out st)) { st = new PlateStat(); st.Name = name; dict[name] = st; }
                    st.LimitUpNum++;
                    if (it.Boards >= 2) st.ContinuousNum++;
                    if (it.Boards > st.HighBoards) st.HighBoards = it.Boards;
                    if (!st.Stocks.Contains(it.Name)) st.Stocks.Add(it.Name);
                }
            }
            foreach (var kv in dict)
                if (kv.Value.LimitUpNum >= 2) b.Plates.Add(kv.Value);
            b.Plates.Sort(delegate(PlateStat x, PlateStat y)
            {
                // More limit-ups first; equal counts are ordered by more consecutive-board stocks.
                return x.LimitUpNum == y.LimitUpNum ? y.ContinuousNum.CompareTo(x.ContinuousNum) : y.LimitUpNum.CompareTo(x.LimitUpNum);
            });
        }

        // 东方财富 涨停池（主源）。返回拉到的记录数。
        private static int FetchEastMoney(LimitUpBoard b, string ds, DateTime reqDate)
        {
            string url = "https://push2ex.eastmoney.com/getTopicZTPool?" +
                "ut=YOUR_EASTMONEY_UT&dpt=wz.ztzt&Pageindex=0&pagesize=500&sort=fbt%3Aasc";
            if (ds.Length > 0) url += "&date=" + ds;

            string json = MarketData.HttpGet(url, "https://quote.eastmoney.com/");
            var root = Js.Parse(json);
            var data = root["data"];
            // With no data object it returns 0 and leaves the board untouched; errors from the
            // request or parse propagate to Fetch, which records them.
            if (!data.Exists) return 0;

            int qdate = data["qdate"].AsInt();
            // A requested date wins; otherwise qdate is split as yyyymmdd, and an invalid
            // combination throws inside the try, leaving Date at MinValue.
            if (reqDate != DateTime.MinValue) b.Date = reqDate.Date;   // 请求指定日 → 该日池子
            else if (qdate > 0)
            {
                try { b.Date = new DateTime(qdate / 10000, (qdate / 100) % 100, qdate % 100); } catch { }
            }
            b.TotalLimitUp = data["tc"].AsInt();

            var pool = data["pool"];
            if (!pool.IsArr) return 0;
            for (int i = 0; i < pool.Count; i++)
            {
                var s = pool[i];
                var it = new LimitUpItem();
                string code = s["c"].AsString();
                int market = s["m"].AsInt(); // 0=SZ 1=SH
                // Market 1 gets the sh prefix; other codes starting with 8, 4 or 9 get bj, and the
                // rest get sz.
                it.Code = (market == 1 ? "sh" : (code.StartsWith("8") || code.StartsWith("4") || code.StartsWith("9") ? "bj" : "sz")) + code;
                it.Name = s["n"].AsString();
                // Example: a raw 12340 becomes 12.34.
                it.Price = s["p"].AsDouble() / 1000.0;      // 价格以厘为单位
                it.ChangePct = s["zdp"].AsDouble();
                it.Boards = s["lbc"].AsInt();
                it.SealAmount = s["fund"].AsDouble();       // 封单金额（元）
                it.TurnoverRate = s["hs"].AsDouble();
                it.FloatCap = s["ltsz"].AsDouble();         // 流通市值
                it.Amount = s["amount"].AsDouble();
                // A missing or zero height becomes 1, so every pool item counts as at least one
                // board.
                if (it.Boards < 1) it.Boards = 1;
                // 首末封时间 fbt/lbt = HHMMSS（无时间戳时为 0）
                int fbt = s["fbt"].AsInt();
                int lbt = s["lbt"].AsInt();
                it.FirstSeal = FbtToTime(fbt);
                it.LastSeal = FbtToTime(lbt);
                it.OpenTimes = s["zbc"].AsInt();
                it.Sector = s["hybk"].AsString();
                if (string.IsNullOrEmpty(it.Reason)) it.Reason = it.Sector;
                it.Source = "东财";
                b.Items.Add(it);
            }
            return b.Items.Count;
        }

        // fbt/lbt 形如 102430（即10:24:30）。0 = 未知。
        private static DateTime FbtToTime(int v)
        {
            if (v <= 0) return DateTime.MinValue;
            // Example: 102430 splits into 10, 24 and 30; any part out of range returns MinValue.
            int hh = v / 10000, mm = (v / 100) % 100, ss = v % 100;
            if (hh > 23 || mm > 59 || ss > 59) return DateTime.MinValue;
            // 用拉取当天
            var now = DateTime.Now;
            // The time is attached to the machine's current date, not to the requested pool date.
            return new DateTime(now.Year, now.Month, now.Day, hh, mm, ss);
        }

        // 节流：同花顺接口约 ≥1.8s 一次。用静态字段记录上次调用时间。
        private static DateTime _lastThsCall = DateTime.MinValue;
        private static readonly TimeSpan ThsMinInterval = TimeSpan.FromMilliseconds(1800);
        // 同花顺禁封标志：返回中包含 403/forbidden 时置 true，本次进程不再尝试。
        public static bool ThsBlocked = false;

        // 同花顺 涨停池（补充源）：补"涨停原因/概念"等字段。
        private static void FetchThs(LimitUpBoard b, string ds)
        {
            string url = "https://data.10jqka.com.cn/dataapi/limit_up/limit_up_pool?" +
                "page=1&limit=200&field=199112,10,9001,330323,330324,330325,9002,330329,133971,133970,1968584,3475914,9003,9004" +
                "&filter=HS,GEM2STAR&order_field=330324&order_type=0";
            if (ds.Length > 0) url += "&date=" + ds;

            string json = MarketData.HttpGet(url, "https://data.10jqka.com.cn/");
            var root = Js.Parse(json);
            var info = root["data"]["info"];
            // A missing info array ends the merge quietly, leaving the primary rows as they were.
            if (!info.IsArr) return;

            for (int i = 0; i < info.Count; i++)
            {
                var s = info[i];
                string code6 = s["code"].AsString();
                // Skips codes shorter than six characters and codes that Normalize does not turn
                // into a prefixed code of eight or more characters.
                if (code6.Length < 6) continue;
                string code = MarketData.Normalize(code6);
                if (code.Length < 8) continue;
                // A linear search by normalized code; a match merges into the primary row,
                // otherwise a new row is added with only its basic fields set here.
                var existing = Find(b.Items, code);
                bool isNew = existing == null;
                var it = existing ?? new LimitUpItem();
                if (isNew) { it.Code = code; it.Name = s["name"].AsString(); it.Price = s["latest"].AsDouble(); it.ChangePct = s["change_rate"].AsDouble(); it.Source = "同花顺"; b.Items.Add(it); }
                // Board type and a non-empty reason always overwrite; open count, seal volume and
                // seal amount are raised only when larger, and cap and turnover only fill gaps.
                it.BoardType = s["limit_up_type"].AsString();
                string rt = s["reason_type"].AsString();
                if (!string.IsNullOrEmpty(rt)) { it.Concept = rt; it.Reason = rt; }
                int oe = s["open_num"].AsInt(); if (oe > it.OpenTimes) it.OpenTimes = oe;
                double ov = s["order_volume"].AsDouble(); if (ov > it.SealVolume) it.SealVolume = ov;
                double oa = s["order_amount"].AsDouble(); if (oa > it.SealAmount) it.SealAmount = oa;
                double cv = s["currency_value"].AsDouble(); if (cv > 0 && it.FloatCap <= 0) it.FloatCap = cv;
                double tr = s["turnover_rate"].AsDouble(); if (tr > 0 && it.TurnoverRate <= 0) it.TurnoverRate = tr;
                string hd = s["high_days"].AsString();
                if (!string.IsNullOrEmpty(hd))
                {
                    it.DaysText = hd;
                    // Keeps the larger of the two heights, so "5天3板" can raise a primary height of
                    // 2 to 3.
                    int hdb = ParseBoards(hd);
                    if (hdb > it.Boards) it.Boards = hdb;
                }
                // A first-seal time from the primary source is kept; the timestamp here only fills
                // a gap.
                if (it.FirstSeal == DateTime.MinValue)
                {
                    string ft = s["first_limit_up_time"].AsString();
                    it.FirstSeal = UnixToTime(ft);
                }
            }
        }

        // "5天3板" → 3。
        private static int ParseBoards(string s)
        {
            // Accumulates digits and records a number only when the character right after it is 板,
            // keeping the largest; in "5天3板" the 5 is followed by 天, so the result is 3.
            if (string.IsNullOrEmpty(s)) return 0;
            int max = 0, cur = 0;
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c >= '0' && c <= '9') cur = cur * 10 + (c - '0');
                else { if (c == '板' && cur > max) max = cur; cur = 0; }
            }
            return max;
        }

        // 10 位秒时间戳 → 本地时间。
        private static DateTime UnixToTime(string s)
        {
            long v; if (!long.TryParse(s, out v) || v <= 0) return DateTime.MinValue;
            // Adds the seconds to 08:00 on the Unix epoch date, a fixed UTC+8 offset independent
            // of the machine's time zone; non-numeric or non-positive input gives MinValue.
            try { return new DateTime(1970, 1, 1, 8, 0, 0).AddSeconds(v); } catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Returns the first item with an exactly equal code, or null.
        /// </summary>
        private static LimitUpItem Find(List<LimitUpItem> list, string code)
        {
            foreach (var x in list) if (x.Code == code) return x;
            return null;
        }

        // 炸板池统计（东财 ZBPool）：返回炸板家数。date 同上。
        public static int FetchBroken(LimitUpBoard b, DateTime date)
        {
            // Uses the same date convention as Fetch; TotalBroken is set to the pool length, and
            // on any failure or a non-array pool it returns 0 with TotalBroken unchanged.
            string ds = date == DateTime.MinValue ? "" : date.ToString("yyyyMMdd");
            try
            {
                string url = "https://push2ex.eastmoney.com/getTopicZBPool?" +
                    "ut=YOUR_EASTMONEY_UT&dpt=wz.ztzt&Pageindex=0&pagesize=500&sort=fbt%3Aasc";
                if (ds.Length > 0) url += "&date=" + ds;
                string json = MarketData.HttpGet(url, "https://quote.eastmoney.com/");
                var pool = Js.Parse(json)["data"]["pool"];
                if (!pool.IsArr) return 0;
                b.TotalBroken = pool.Count;
                return pool.Count;
            }
            catch { return 0; }
        }
    }
}
