/*
 * Counts, for one stock, period and signal kind, how often that kind appeared and how often the
 * close WindowOf(p) bars later moved in the signal's direction; SignalPerformance reuses WindowOf,
 * so both measure the same window. Calc fixes the scope from the given bars and returns a same-day
 * cached Stat when one exists. Otherwise it runs ChanEngine, tallies the samples and writes the
 * result to a one-file-per-key cache under sigstats. Stat and Detail turn a valid result into
 * display text, and return an empty string when it is invalid or has no samples.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 信号「历史应验」统计 —— 单票视角下，一类信号在自己最近一整轮数据里
    /// 出现了多少次、出现之后多少根 K 线里应验了几次。
    ///
    /// 与 SignalPerformance 同一口径（出现之后 = 第一个时间 ≥ 信号时间的 K 线，
    /// 窗口内最后一根收盘相对它涨跌方向一致即为"应验"），但这里是
    /// 计数与比率 —— 用户看到的是"次数 + N/M 应验"。
    ///
    /// 统计结果带磁盘缓存，避免对同一只票反复重算。
    /// </summary>
    public static class SignalStats
    {
        /// <summary>判定窗口: 信号出现之后几根 K 线内看涨跌。</summary>
        public static int WindowOf(Period p)
        {
            // Window length in bars after the trigger bar, e.g. 10 for Day; unlisted periods use
            // 30.
            switch (p)
            {
                case Period.M1:  return 60;
                case Period.M5:  return 48;
                case Period.M15: return 32;
                case Period.M30: return 32;
                case Period.M60: return 24;
                case Period.Day: return 10;
                case Period.Week: return 6;
                default: return 30;
            }
        }

        /// <summary>人读文本: 「1 个交易日内 / 6 个交易日内 / 6 周内」</summary>
        public static string WindowTextOf(Period p)
        {
            // Unlisted periods get an empty string, and Text then leaves out the window phrase.
            switch (p)
            {
                case Period.M1: case Period.M5:  return "1 个交易日内";
                case Period.M15:                  return "2 个交易日内";
                case Period.M30:                  return "4 个交易日内";
                case Period.M60:                  return "6 个交易日内";
                case Period.Day:                  return "10 个交易日内";
                case Period.Week:                 return "6 周内";
                default:                           return "";
            }
        }

        public class Stat
        {
            public int Total;          // 该信号出现次数
            public int Hit;            // 其中应验次数
            public double AvgMove;     // 全部样本的平均涨跌幅 %（上涨为正）
            public int WindowBars;     // 判定用的窗口 K 线数
            public string WindowText = ""; // "6 个交易日内" / "1 个交易日内" / "6 周内"
            public string PeriodName = "";
            public bool WantUp;        // 买单为 true，卖单为 false
            public bool Valid;
            /// <summary>统计范围: 本标的在该周期下的 K 线总根数</summary>
            public int ScopeBars;
            /// <summary>统计范围: 样本的首次/末次 K 线日期, 便于看出口径是否够宽</summary>
            public string ScopeFrom = "", ScopeTo = "";
            /// <summary>例: 「历史 11 次 / 8 次上涨（近 12 天）」。</summary>
            public string Short()
            {
                // Invalid or empty stats give "", so callers can show nothing; e.g. a buy with
                // Total 11 and Hit 8 reads 历史 11 次 / 8 次上涨 followed by the span tag.
                if (!Valid || Total <= 0) return "";
                if (Total == 1) return "历史仅 1 次" + SpanTag();
                return "历史 " + Total + " 次 / " + Hit + " 次" + (WantUp ? "上涨" : "下跌") + SpanTag();
            }
            /// <summary>近 12 天 / 近 11 个月 / 近 3 年 —— 按 ScopeFrom~ScopeTo 的区间算。</summary>
            public string SpanTag()
            {
                try
                {
                    // Unparsable dates or a negative span give no tag at all.
                    if (ScopeFrom.Length == 0 || ScopeTo.Length == 0) return "";
                    DateTime a; if (!DateTime.TryParse(ScopeFrom, out a)) return "";
                    DateTime b; if (!DateTime.TryParse(ScopeTo, out b)) return "";
                    double d = (b - a).TotalDays;
                    if (d < 0) return "";
                    // Example: 12 days gives 近 12 天; 45 days is 1.48 months, which rounds to 近 1
                    // 个月; 600 days is 19.7 months, above 18, so 1.64 years is formatted F0 as 近 2
                    // 年.
                    if (d < 20) return "（近 " + Math.Max(1, (int)Math.Round(d)) + " 天）";
                    double m = d / 30.44;
                    if (m < 18) return "（近 " + Math.Max(1, (int)Math.Round(m)) + " 个月）";
                    double y = d / 365.25;
                    return "（近 " + y.ToString("F0") + " 年）";
                }
                catch { return ""; }
            }
            /// <summary>面板与烙印提示用：一行人读文本</summary>
            public string Text()
            {
                if (!Valid || Total <= 0) return "";
                if (Total == 1) return "这类信号在这只票上过去只出现过 1 次";
                // The window phrase is inserted only when WindowText is non-empty.
                return "这类信号过去出现 " + Total + " 次，其中 " + Hit + " 次之后" + (WindowText.Length > 0 ? WindowText : "") + (WantUp ? "上涨" : "下跌");
            }
        }

        /// <summary>
        /// 单票某信号的历史应验统计（btn 提示与 气泡 共用）。
        /// 样本不足、信号单一或数据无效时返回 Valid=false，调用方按需静默。
        /// </summary>
        public static Stat Calc(string code, Period p, List<Bar> bars, SignalKind kind)
        {
            // WindowBars and WindowText are set before any early return, so even an invalid Stat
            // carries them.
            Stat st = new Stat();
            st.WindowBars = WindowOf(p);
            st.WindowText = WindowTextOf(p);
            try
            {
                // Fewer than 60 bars, kind None or a caught exception all return st with Valid
                // still false.
                if (bars == null || bars.Count < 60) return st;          // 太短的没统计价值
                if (kind == SignalKind.None) return st;
                st.PeriodName = Periods.Name(p);
                // 统计范围与用户看到完全一致: 统计要的就是面板上的那一批。
                st.ScopeBars = bars.Count;
                st.ScopeFrom = bars[0].Time.ToString("yyyy-MM-dd");
                // ScopeTo is the last bar whose full window still fits, e.g. 200 daily bars with
                // window 10 give index 189, the latest trigger that can be counted; if the window
                // exceeds the bar count, the last bar is used instead.
                int endGiven = bars.Count - 1 - st.WindowBars;
                if (endGiven < 0) endGiven = bars.Count - 1;
                st.ScopeTo = bars[endGiven].Time.ToString("yyyy-MM-dd");
                string key = Key(code, p, kind);
                Stat cached = LoadCache(key);
                // A cache hit replaces the freshly computed scope with the one that was stored
                // earlier the same day.
                if (cached != null) return cached;

                ChanEngine eng = new ChanEngine();
                ChanResult res = eng.Compute(bars, code, Periods.Name(p));
                // With no signals at all the result is still Valid with Total 0 and is cached, so
                // Short and Text stay empty.
                if (res == null || res.Signals == null || res.Signals.Count == 0)
                {
                    // 无信号可统计 —— Valid 但 Total=0
                    st.Valid = true;
                    SaveCache(key, st);
                    return st;
                }

                bool wantUp = Signal.IsBuy(kind);
                double sum = 0;
                foreach (Signal s in res.Signals)
                {
                    // Only signals of exactly the requested kind count, and no time-based
                    // deduplication is done here.
                    if (s.Kind != kind) continue;
                    // 出现之后 = 第一根时间 ≥ 信号时间的 K 线, 与其后 WindowBars 根的收盘比涨跌;
                    // 与 SignalPerformance.Measure 同一套窗口口径。
                    int i = -1;
                    for (int q = 0; q < bars.Count; q++) if (bars[q].Time >= s.Time) { i = q; break; }
                    int end = i + st.WindowBars;
                    // Signals with no bar at or after their time, or whose window runs past the
                    // last bar, are skipped, so the most recent signals are never counted.
                    if (i < 0 || end >= bars.Count) continue;
                    double g0 = bars[i].Close;
                    double gN = bars[end].Close;
                    if (g0 <= 0) continue;
                    double retW = (gN - g0) / g0 * 100;
                    st.Total++;
                    sum += retW;
                    // A zero move is never a hit for either side; e.g. retW -2 is a hit for a sell
                    // and a miss for a buy, and it adds -2 to the sum either way.
                    bool hit = wantUp ? (retW > 0) : (retW < 0);
                    if (hit) st.Hit++;
                }

                // AvgMove is the raw price change (up is positive), not adjusted for direction,
                // and stays 0 when Total is 0.
                if (st.Total > 0) st.AvgMove = sum / st.Total;
                st.WantUp = wantUp;
                st.Valid = true;
                SaveCache(key, st);
            }
            catch (Exception ex) { ErrLog.Note("SignalStats.Calc", ex); }
            return st;
        }

        /// <summary>单信号探测面板 用途: 一段话说清 这笔信号的历史 应验细节, 不放口径 术语。</summary>
        public static string Detail(Stat s)
        {
            // Null, invalid or empty stats produce an empty string, so nothing is shown.
            if (s == null || !s.Valid || s.Total <= 0) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("这类信号在这只票上过去出现 ").Append(s.Total).Append(" 次");
            if (s.Total > 0) sb.Append("，其中 ").Append(s.Hit).Append(" 次之后").Append(s.WantUp ? "上涨" : "下跌").Append("（平均 ").Append(s.AvgMove >= 0 ? "+" : "").Append(s.AvgMove.ToString("F2")).Append("%）");
            sb.Append("。");
            if (s.ScopeBars > 0 && s.ScopeFrom.Length > 0)
            {
                sb.Append("\r\n\r\n▸ 统计范围: ").Append(s.PeriodName).Append("K线 ").Append(s.ScopeBars).Append(" 根, ").Append(s.ScopeFrom).Append(" ~ ").Append(s.ScopeTo).Append("。");
                sb.Append("\r\n▸ 判定口径: 出现之后 ").Append(s.WindowBars).Append(" 根K线（").Append(s.WindowText).Append("）内").Append(s.WantUp ? "涨了" : "跌了").Append("算「应验」。");
                sb.Append("\r\n▸ 最近 ").Append(s.WindowText).Append("内的信号还没走完窗口, 不计入 —— 所以次数只会少不会多。");
                sb.Append("\r\n▸ 只数【同一类】信号（背驰不跟一卖二卖混着算）。");
            }
            sb.Append("\r\n\r\n历史统计不代表未来。");
            return sb.ToString();
        }

        private static readonly object _lk = new object();
        // ---------------- 磁盘缓存 ----------------
        // 每条 key 一个文件, 建在 sigstats/ 下, 只在当日有效。
        private static string CacheDir()
        {
            string home = "";
            try { home = Environment.GetEnvironmentVariable("CHANALERT_HOME") ?? ""; } catch { }
            string dir = "";
            // The cache lives under CHANALERT_HOME when that variable names an existing directory,
            // otherwise under the application base directory; an empty result makes the callers
            // skip caching, and errors while creating the directory are ignored.
            if (!string.IsNullOrEmpty(home) && System.IO.Directory.Exists(home)) dir = System.IO.Path.Combine(home, "sigstats");
            else { try { dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sigstats"); } catch { } }
            if (string.IsNullOrEmpty(dir)) return "";
            try { if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        private static string Key(string code, Period p, SignalKind kind)
        {
            // The key doubles as the file name: code, then period and kind as integers, joined by
            // underscores.
            return code + "_" + (int)p + "_" + (int)kind;
        }

        private static Stat LoadCache(string key)
        {
            try
            {
                string dir = CacheDir(); if (string.IsNullOrEmpty(dir)) return null;
                string p = System.IO.Path.Combine(dir, key + ".txt");
                if (!System.IO.File.Exists(p)) return null;
                string[] lines = System.IO.File.ReadAllLines(p, System.Text.Encoding.UTF8);
                // File lines in order are date, Total, Hit, AvgMove, WindowBars, WindowText,
                // WantUp, PeriodName, ScopeBars, ScopeFrom and ScopeTo; at least seven are
                // required, and the last four are read only when present.
                if (lines.Length < 7) return null;
                // The first line is compared with today's local date, so a file from any earlier
                // day is ignored, recomputed and then overwritten by SaveCache.
                if (lines[0].Trim() != DateTime.Now.ToString("yyyy-MM-dd")) return null; // 跨日了就重算
                Stat s = new Stat();
                // Unparsable numbers are left at 0 by TryParse instead of rejecting the file.
                int.TryParse(lines[1], out s.Total); int.TryParse(lines[2], out s.Hit);
                double.TryParse(lines[3], out s.AvgMove); int.TryParse(lines[4], out s.WindowBars);
                if (lines.Length >= 6) s.WindowText = lines[5].Trim();
                bool w = false; bool.TryParse(lines[6].Trim(), out w); s.WantUp = w;
                if (lines.Length >= 8) s.PeriodName = lines[7].Trim();      // 向后兼容
                if (lines.Length >= 9) int.TryParse(lines[8], out s.ScopeBars);
                if (lines.Length >= 10) s.ScopeFrom = lines[9].Trim();
                if (lines.Length >= 11) s.ScopeTo = lines[10].Trim();
                // Loaded stats are marked Valid because SaveCache is only called on stats that are
                // already valid.
                s.Valid = true;
                return s;
            }
            catch { return null; }
        }

        private static void SaveCache(string key, Stat s)
        {
            try
            {
                string dir = CacheDir(); if (string.IsNullOrEmpty(dir)) return;
                string p = System.IO.Path.Combine(dir, key + ".txt");
                // 先写临时文件再改名
                string tmp = p + ".tmp";
                // Written as UTF-8 without a byte order mark, with AvgMove at four decimals and
                // WantUp as True or False so that bool.TryParse can read it back.
                System.IO.File.WriteAllText(tmp,
                    DateTime.Now.ToString("yyyy-MM-dd") + "\r\n" + s.Total + "\r\n" + s.Hit + "\r\n" + s.AvgMove.ToString("F4")
                  + "\r\n" + s.WindowBars + "\r\n" + s.WindowText + "\r\n" + (s.WantUp ? "True" : "False") + "\r\n" + s.PeriodName
                  + "\r\n" + s.ScopeBars + "\r\n" + s.ScopeFrom + "\r\n" + s.ScopeTo,
                    new System.Text.UTF8Encoding(false));
                // The finished temp file is renamed onto the target path, so that path never holds
                // a half-written file; any IO failure is swallowed and simply leaves the stat
                // uncached.
                if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
                System.IO.File.Move(tmp, p);
            }
            catch { }
        }
    }
}
