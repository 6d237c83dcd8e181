/*
 * Measures how signals logged to the CSV file actually played out. Load parses the rows, filters
 * them, removes duplicates and records the overall signal date range in DataFirst/DataLast.
 * Analyze fetches daily bars once per code and prices each signal against the latest close. It
 * then folds the results into one Stat per code + period + direction, sorted by period and then by
 * sample count. CountByCode reuses the same Load filtering to count surviving signals per code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 「信号到底准不准」回测 —— 不再只看 +1/-1 这种方法算出来的数,
    /// 而是把 signals.csv 每一条信号, 和之后真实发生的行情对一下。
    ///
    /// 做法极简单:
    ///   信号那一刻的价格 = 买入价
    ///   拿最近一根日线的收盘价 = 卖出价
    ///   涨跌 = (卖 - 买) / 买
    ///   买入信号 -> 看上涨多少; 卖出信号 -> 看下跌多少 (看空方向的信号按下跌算对)
    /// </summary>
    public static class SignalTracker
    {
        /// <summary>
        /// Per-group aggregate for one code + period + direction; returns are percent points
        /// already signed so that a positive value means the signal's direction was right.
        /// </summary>
        public class Stat
        {
            public string Code = "";
            public string Name = "";
            public string Period = "";
            public bool IsBuy;           // false = 卖出/看空信号
            public int Samples;          // 有几条信号能算出结果
            public int Skipped;          // 几条因为太新还算不出结果
            public int Win;              // 方向做对了几次
            /// <summary>
            /// Divide by Samples for the mean signed return; SumDays / Samples gives the mean
            /// holding length in trading days.
            /// </summary>
            public double SumRet;        // 涨跌之和
            public double Best;
            public double Worst;
            public int SumDays;          // 信号到出场过了几个交易日
            /// <summary>
            /// LastSignal/FirstSignal cover every signal in the group, including Skipped ones;
            /// FirstRetSig/FirstRet cover only signals that produced a result.
            /// </summary>
            public DateTime LastSignal = DateTime.MinValue;
            public DateTime FirstSignal = DateTime.MinValue;
            public DateTime Cutoff = DateTime.MinValue;   // 结果来自哪天的收盘
            public DateTime FirstRetSig = DateTime.MinValue; // 最早一条信号的时间
            public double FirstRet;                       // 最早一条信号的涨跌
            /// <summary>
            /// Guards FirstRet, because FirstRetSig starts at MinValue and a plain comparison would
            /// never replace it.
            /// </summary>
            public bool HasFirst;
        }

        /// <summary>跑一遍。客户端用。进度和日志都通过回调传出来。</summary>
        public static List<Stat> Analyze(string csvPath, int maxDays, List<string> onlyCodes,
                                         List<string> periods, Action<string> log)
        {
            // A missing file, an unreadable file or zero matching rows all return an empty list
            // rather than throwing.
            List<Stat> outList = new List<Stat>();
            if (string.IsNullOrEmpty(csvPath) || !File.Exists(csvPath)) return outList;
            if (log != null) log("正在读取信号日志 ...");
            List<Item> items = Load(csvPath, maxDays, onlyCodes, periods);
            if (items.Count == 0) return outList;
            if (log != null) log(string.Format("符合条件 {0} 条, 开始逐条跟踪 ...", items.Count));

            // 同一只票多条信号, K 线只取一次
            Dictionary<string, List<Bar>> cache = new Dictionary<string, List<Bar>>();
            // Groups keyed as code|period|B or code|period|S, so buy and sell signals on the same
            // code and period are tallied separately.
            Dictionary<string, Stat> map = new Dictionary<string, Stat>();
            int done = 0, tracked = 0;
            DateTime maxCut = DateTime.MinValue;
            foreach (Item it in items)
            {
                done++;
                if (log != null && (done % 20 == 0 || done == items.Count))
                    log(string.Format("跟踪进度 {0}/{1} ...", done, items.Count));

                // Load already drops non-positive prices; this repeats the guard so the division
                // below can never be by zero.
                if (it.Price <= 0) continue;
                List<Bar> bars;
                if (!cache.TryGetValue(it.Code, out bars))
                {
                    // A fetch failure is cached as null, so the same code is not retried for its
                    // later signals and all of them are silently dropped.
                    try { bars = MarketData.GetKline(it.Code, Period.Day, 400); }
                    catch { bars = null; }
                    cache[it.Code] = bars;
                }
                // At least two bars are needed so that some bar lies strictly before the latest
                // one.
                if (bars == null || bars.Count < 2) continue;

                int last = bars.Count - 1;            // 最近一根 K 线
                DateTime lastDay = bars[last].Time.Date;

                // 找信号当天(或之后最近)的那根日线, 用来算过了几个交易日
                int idx = -1;
                // Linear scan for the first bar dated on or after the signal day; a signal on a
                // non-trading day maps to the next session.
                for (int i = 0; i < bars.Count; i++)
                    if (bars[i].Time.Date >= it.SigTime.Date) { idx = i; break; }
                // A signal newer than every bar gets idx = Count, which is > last, so it falls
                // into the Skipped branch below.
                if (idx < 0) idx = bars.Count;   // 信号在最近一根 K 线之后

                string key = it.Code + "|" + it.Period + "|" + (it.IsBuy ? "B" : "S");
                Stat st;
                if (!map.TryGetValue(key, out st))
                {
                    st = new Stat();
                    st.Code = it.Code; st.Name = it.Name; st.Period = it.Period; st.IsBuy = it.IsBuy;
                    st.Cutoff = lastDay;
                    map[key] = st;
                }
                // Every signal in the group overwrites Cutoff with the same cached series' last
                // day, so Cutoff is the close date the results were priced at.
                st.Cutoff = lastDay;
                if (st.FirstSignal == DateTime.MinValue || it.SigTime < st.FirstSignal) st.FirstSignal = it.SigTime;
                if (it.SigTime > st.LastSignal) st.LastSignal = it.SigTime;

                // 算不出结果的信号单独记数, 不进统计
                if (idx >= last) { st.Skipped++; continue; }

                // Exit is always the latest close, whatever the signal date. Example: price 10.00,
                // last close 11.00 gives ret = +10; for a sell signal sgn = -10, which is not a
                // win. A signal whose bar is the latest bar is skipped, so intraday signals from
                // today wait for a later close.
                double ret = (bars[last].Close - it.Price) / it.Price * 100.0;
                double sgn = it.IsBuy ? ret : -ret;
                st.Samples++;
                if (sgn > 0) st.Win++;
                st.SumRet += sgn;
                // Trading days held: with 5 bars (last = 4) and a signal matched to bar 2, this
                // adds 2.
                st.SumDays += last - idx;
                // Samples == 1 seeds Best/Worst from the first result, so their zero defaults
                // never leak in.
                if (st.Samples == 1 || sgn > st.Best) st.Best = sgn;
                if (st.Samples == 1 || sgn < st.Worst) st.Worst = sgn;
                if (!st.HasFirst || it.SigTime < st.FirstRetSig) { st.FirstRetSig = it.SigTime; st.FirstRet = sgn; st.HasFirst = true; }
                if (lastDay > maxCut) maxCut = lastDay;
                tracked++;
            }
            if (log != null)
            {
                log(string.Format("完成: {0} 条信号算出结果(截止 {1})", tracked, maxCut == DateTime.MinValue ? "-" : maxCut.ToString("MM-dd")));
                log("说明: 按信号价买入, 拿到最近一个已收盘交易日的收盘价, 算涨跌几个点。");
                log("今天的信号要等收盘后才能算进来。");
            }
            // Final order: period rank ascending (1-minute first, unknown names last); within the
            // same period, more samples come first.
            List<Stat> outL = new List<Stat>(map.Values);
            outL.Sort(delegate(Stat a, Stat b)
            {
                int ca = PeriodOrder(a.Period), cb = PeriodOrder(b.Period);
                if (ca != cb) return ca.CompareTo(cb);
                return b.Samples.CompareTo(a.Samples);
            });
            return outL;
        }

        /// <summary>
        /// Earliest and latest parsed signal times seen by Load, taken before the day cutoff is
        /// applied; nothing shown resets them, so they only widen across calls.
        /// </summary>
        public static DateTime DataFirst = DateTime.MinValue;
        public static DateTime DataLast = DateTime.MinValue;

        /// <summary>「只看这些票」各出几条信号 —— 就是客户端「选股」页盘点的数。
        /// (Analyze会按【股票+周期+方向】分开统计, 不能拿来当【只数】用)</summary>
        public static Dictionary<string, int> CountByCode(string csvPath, int maxDays,
                                                          List<string> onlyCodes, List<string> periods)
        {
            Dictionary<string, int> m = new Dictionary<string, int>();
            // Counts follow the same filters and per-minute dedup as Analyze, but every code gets
            // one number regardless of period or direction.
            List<Item> items = Load(csvPath, maxDays, onlyCodes, periods);
            foreach (Item it in items)
            {
                if (m.ContainsKey(it.Code)) m[it.Code]++; else m[it.Code] = 1;
            }
            return m;
        }

        // 周期显示名 -> 数值越小级别越小
        private static int PeriodOrder(string name)
        {
            // Rank used only for sorting; any name not listed gets 9 and sorts after weekly.
            switch (name)
            {
                case "1分": return 1; case "5分": return 2; case "15分": return 3;
                case "30分": return 4; case "60分": return 5; case "日线": return 6; case "周线": return 7;
                default: return 9;
            }
        }

        // ------------------------------------------------------------------
        //  读 signals.csv
        // ------------------------------------------------------------------
        private class Item
        {
            public string Code = "";
            public string Name = "";
            public string Period = "";
            public bool IsBuy;
            public string Kind = "";
            public DateTime SigTime;
            public double Price;
        }

        // 周期显示名 -> 周期枚举
        public static Period PeriodOf(string name)
        {
            // Unrecognised display names fall back to Period.M5.
            switch (name)
            {
                case "1分":  return Period.M1;
                case "5分":  return Period.M5;
                case "15分": return Period.M15;
                case "30分": return Period.M30;
                case "60分": return Period.M60;
                case "日线": return Period.Day;
                case "周线": return Period.Week;
                default:     return Period.M5;
            }
        }

        /// <summary>
        /// Empty or null onlyCodes/periods mean no filter on that column. Rows are dropped for
        /// missing fields, unparsable time or price, a non-positive price, an age beyond maxDays,
        /// or a duplicate.
        /// </summary>
        private static List<Item> Load(string path, int maxDays, List<string> onlyCodes, List<string> periods)
        {
            List<Item> outL = new List<Item>();
            HashSet<string> hash = new HashSet<string>();
            HashSet<string> onlySet = null;
            HashSet<string> periodSet = null;
            if (onlyCodes != null && onlyCodes.Count > 0)
            {
                onlySet = new HashSet<string>();
                foreach (string c in onlyCodes) onlySet.Add(c);
            }
            if (periods != null && periods.Count > 0)
            {
                periodSet = new HashSet<string>();
                foreach (string p in periods) periodSet.Add(p);
            }
            // maxDays <= 0 disables the age filter; the cutoff is measured from the current clock,
            // not from the data.
            DateTime cut = maxDays > 0 ? DateTime.Now.AddDays(-maxDays) : DateTime.MinValue;
            string[] lines;
            try { lines = File.ReadAllLines(path, Encoding.UTF8); }
            catch { return outL; }
            // Starts at index 1 to skip the header; columns are read by position, so reordering
            // the file's columns breaks every field below.
            for (int i = 1; i < lines.Length; i++)   // 第一行是表头: 时间,代码,名称,周期,方向,类型,信号时间,信号价
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                string[] f = SplitCsv(line);
                if (f.Length < 8) continue;
                // Rows with an empty first column or the code PUSH are excluded before any other
                // check.
                if (f[0] == "" || f[1] == "PUSH") continue;   // 去掉终端推送
                if (onlySet != null && !onlySet.Contains(f[1])) continue;
                if (periodSet != null && !periodSet.Contains(f[3])) continue;

                Item it = new Item();
                it.Code = f[1];
                it.Name = f[2];
                it.Period = f[3];
                // Only the exact direction text for buy counts as a buy; any other value is
                // treated as sell/bearish.
                it.IsBuy = f[4] == "买入";
                it.Kind = f[5];
                DateTime st;
                // DateTime.TryParse and double.TryParse use the current culture, so a locale with
                // a different date order or decimal separator changes what parses.
                if (!DateTime.TryParse(f[6], out st)) continue;
                it.SigTime = st;
                double p;
                if (!double.TryParse(f[7], out p)) continue;
                it.Price = p;
                if (it.Price <= 0) continue;
                // 数据覆盖范围: 与天数筛选无关 (看看日志到底从哪天开始)
                if (DataFirst == DateTime.MinValue || st < DataFirst) DataFirst = st;
                // Rows outside the code/period filters are not counted here, but rows older than
                // the cutoff are.
                if (st > DataLast) DataLast = st;
                // Key includes Kind, so two different signal types in the same minute both
                // survive; the first row in file order wins among true duplicates.
                if (st < cut) continue;
                // 去重: 同一票同周期同类型同一分钟的信号只留一条
                string key = it.Code + "|" + it.Period + "|" + it.Kind + "|" + st.ToString("yyyyMMddHHmm");
                if (hash.Contains(key)) continue;
                hash.Add(key);
                outL.Add(it);
            }
            return outL;
        }

        // 拆一行 CSV (支持引号与转义的双引号)
        internal static string[] SplitCsv(string line)
        {
            // Minimal RFC 4180-style split. Example: a,"b,""c""",d gives a / b,"c" / d. A trailing
            // comma yields a final empty field. A quote in mid-field switches quoting on without
            // being kept.
            List<string> outL = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool inQ = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (inQ)
                {
                    if (ch == '"')
                    {
                        // A doubled quote inside a quoted section emits one literal quote and
                        // skips the second character.
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else inQ = false;
                    }
                    else sb.Append(ch);
                }
                else
                {
                    if (ch == '"') inQ = true;
                    else if (ch == ',') { outL.Add(sb.ToString()); sb.Length = 0; }
                    else sb.Append(ch);
                }
            }
            // The last field has no trailing comma, so it is flushed here; an empty line still
            // returns one empty field.
            outL.Add(sb.ToString());
            return outL.ToArray();
        }
    }
}
