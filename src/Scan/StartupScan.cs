/*
 * Screens a list of codes for days with both heavy volume and a wide range, then scores each hit.
 * Run opens a realtime data scope and RunCore spreads the codes over eight threads. Those threads
 * share an index counter, a result bag and a done counter under one lock, and each one calls One
 * per code. One filters on the latest daily bar and looks up a historical rate by volume and
 * amplitude bucket. It then computes chip distribution over the last four days, scores the hit and
 * builds a text tip. SaveResult writes non-empty results to a tab-separated file in the app's base
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 「筹码集中选股」诊断。
    ///
    /// 扫描条件: 当天量能 >= 2 倍前 60 日均量 且 振幅 >= 8%。
    /// 命中的票按【量能档 x 振幅档】查历史统计表, 给出次日涨停的概率;
    /// 再算当天和近 4 日的筹码集中度、平均成本与获利盘, 综合打分。
    /// Tip 里摆出【集中度最低的那一天】+【此刻的成本与获利盘】+ 那个概率。
    /// </summary>
    public static class StartupScan
    {
        /// <summary>
        /// One screening result per code, filled entirely by One; percentages are in percent
        /// points.
        /// </summary>
        public class Hit
        {
            public string Code = "";
            public string Name = "";
            public DateTime Day = DateTime.MinValue;    // 当天 K 线所在交易日
            public double Close, Open, High, Low, PrevClose;
            public double Chg, Amp, VolRatio;           // 涨跌 / 振幅 / 量能倍数
            public double ClosePos;                     // 收盘在当天高低点之间的位置（%）
            public double Ma5Dev, Ma20Dev;              // 离 5 日 / 20 日均线
            public double Avg60Vol;                     // 60 日均量（前 60 个交易日, 不含今天）
            public double LimitPct;
            public bool AtLimit;                        // 今天已经涨停
            public double HistRate;                     // 历史统计: 这种形态次日涨停的概率（%）
            public double Conc, ConcMin4;               // 当天 / 近 4 日最低 筹码集中度
            public DateTime ConcMinAt = DateTime.MinValue;  // 集中度最低的那一天
            /// <summary>
            /// Number of the last four days whose chip calculation came back valid; this is the
            /// "last N days" shown in the tip.
            /// </summary>
            public int ConcDays;
            public double Strength;
            public bool ChipOK;
            public double AvgCost, CostDev, Profit;     // 平均成本 / 今天离成本 / 获利盘
            /// <summary>
            /// Clamped to 0–100; RunCore sorts hits by it, highest first.
            /// </summary>
            public int Score;
            public string Shape = "";
            public string Tip = "";

            /// <summary>
            /// True only when a valid four-day minimum exists and is below 12.
            /// </summary>
            public bool ConcHit15 { get { return ConcMin4 > 0 && ConcMin4 < 12.0; } }
        }

        /// <summary>
        /// One rejects a bar unless volRatio &gt;= VolMin and amp &gt;= AmpMin.
        /// </summary>
        public const double VolMin = 2.0;
        public const double AmpMin = 8.0;
        /// <summary>这一轮最近一次取 K 线失败的原因（扫描失败时界面上给看）。</summary>
        public static string LastErrorTail = "";

        // 全市场次日涨停的基准概率; 站上平均成本那一档的回测概率
        public const double BaseRate = 6.83, AboveCostRate = 18.73;
        // 历史统计表: 量能档 x 振幅档 -> 次日涨停概率(%)
        private static readonly double[] _volEdges = new double[] { 0, 0.8, 1.2, 2.0, 3.0, 1e9 };
        /// <summary>
        /// Bucket edges are half-open [edge, next edge); the 1e9 upper edges make the last bucket
        /// effectively open-ended.
        /// </summary>
        private static readonly double[] _ampEdges = new double[] { 0, 4, 8, 12, 1e9 };
        /// <summary>
        /// Rows follow the five volume buckets and columns the four amplitude buckets.
        /// </summary>
        private static readonly double[,] _hitGrid = new double[,] {
            { 3.9,  5.3,  9.8, 15.8 },
            { 4.0,  6.6, 12.3, 12.1 },
            { 6.3,  7.9, 12.4, 15.0 },
            { 10.3, 10.7, 17.3, 17.4 },
            { 4.0, 11.8, 15.6, 17.5 },
        };

        /// <summary>
        /// Example: volRatio 2.5 and amp 9 land in volume bucket 3 (2.0–3.0) and amplitude bucket 2
        /// (8–12), giving 17.3. Negative inputs, NaN or values at or beyond 1e9 match no bucket and
        /// return BaseRate.
        /// </summary>
        public static double LookupRate(double volRatio, double amp)
        {
            int vi = -1, ai = -1;
            for (int i = 0; i < 5; i++) if (volRatio >= _volEdges[i] && volRatio < _volEdges[i + 1]) { vi = i; break; }
            for (int i = 0; i < 4; i++) if (amp >= _ampEdges[i] && amp < _ampEdges[i + 1]) { ai = i; break; }
            if (vi < 0 || ai < 0) return BaseRate;
            return _hitGrid[vi, ai];
        }

        public static List<Hit> Run(List<string> codes, Action<string> log, Action<int, int> progress, ChanPickScan.StopFlag stop)
        {
            // The realtime scope stays open for the whole scan and is disposed even when RunCore
            // throws.
            using (MarketData.RealtimeScope()) { return RunCore(codes, log, progress, stop); }
        }

        /// <summary>
        /// A null or empty code list falls back to ZtHistory.AllCodes; any error there is swallowed
        /// and leads to the empty-pool message.
        /// </summary>
        private static List<Hit> RunCore(List<string> codes, Action<string> log, Action<int, int> progress, ChanPickScan.StopFlag stop)
        {
            List<Hit> list = new List<Hit>();
            LastErrorTail = "";
            if (codes == null || codes.Count == 0)
            {
                try { codes = ZtHistory.AllCodes(); } catch { }
            }
            if (codes == null) codes = new List<string>();
            if (codes.Count == 0)
            {
                if (log != null) log("候选池是空的 —— 先跑一次【开始选股】把涨停库铺起来。");
                return list;
            }
            if (log != null) log("候选池 " + codes.Count + " 只（涨停库覆盖过的活跃票），门槛: 量能>" + VolMin.ToString("F0") + "倍 且 振幅>" + AmpMin.ToString("F0") + "% ...");

            // idx is the next code to claim, done counts finished codes, and bag collects hits;
            // all three are touched only under lk.
            int idx = 0, done = 0;
            object lk = new object();
            List<Hit> bag = new List<Hit>();
            ThreadStart alg = delegate
            {
                for (; ; )
                {
                    // The stop flag is checked only between codes, so a code already being
                    // diagnosed finishes first.
                    if (stop != null && stop.Stopped) return;
                    int i;
                    // Claiming the index under the lock hands each code to exactly one thread.
                    lock (lk) { i = idx; idx++; }
                    if (i >= codes.Count) return;
                    try
                    {
                        // An exception from One skips that code but still counts it as done.
                        Hit h = One(codes[i]);
                        if (h != null) lock (lk) bag.Add(h);
                    }
                    catch { }
                    lock (lk) done++;
                    // Progress is reported outside the lock, so calls from different threads may
                    // arrive out of order.
                    if (progress != null) progress(done, codes.Count);
                }
            };
            int threads = 8;
            List<Thread> ths = new List<Thread>();
            for (int t = 0; t < threads; t++)
            {
                Thread th = new Thread(alg); th.IsBackground = true; ths.Add(th);
            }
            foreach (Thread th in ths) th.Start();
            // Each join waits at most 30 minutes; a thread still running after that keeps going in
            // the background while results are gathered.
            foreach (Thread th in ths) { try { th.Join(30 * 60 * 1000); } catch { } }
            if (stop != null && stop.Stopped && log != null) log("已停止 · 扫到 " + done + "/" + codes.Count + " 只, 命中 " + bag.Count + " 只。");

            // Copied under the lock because a timed-out worker could still be adding to bag.
            lock (lk) list = new List<Hit>(bag);
            list.Sort(delegate (Hit a, Hit b) { return b.Score.CompareTo(a.Score); });
            if (log != null) log("完成 · 命中 " + list.Count + " 只。");
            return list;
        }

        // 单只诊断
        public static Hit One(string code)
        {
            List<Bar> bars = null;
            // A fetch error is swallowed; the reason is read from MarketData.LastError instead.
            try { bars = MarketData.GetKline(code, Period.Day, Periods.DefaultLimit(Period.Day)); } catch { }
            // Only failures leave a message here; the last failing thread in a run wins.
            if (bars == null && MarketData.LastError.Length > 0) LastErrorTail = MarketData.LastError;
            // Needs 70 bars so that the 60-bar volume baseline and the chip loop's t >= 60 rule
            // have enough history.
            if (bars == null || bars.Count < 70) return null;

            int i = bars.Count - 1;            // 当天
            Bar b = bars[i];
            Bar pv = bars[i - 1];
            if (b.Close <= 0 || pv.Close <= 0) return null;

            // Change and amplitude are both measured against the previous close. Example: prev 10,
            // high 10.9, low 10.0 gives amp = 9.
            double chg = (b.Close - pv.Close) / pv.Close * 100.0;
            double amp = (b.High - b.Low) / pv.Close * 100.0;
            // Amplitude is checked first, so most codes are rejected before the volume loop.
            if (amp < AmpMin) return null;

            // 60 日基准量: 前 60 个交易日(不含今天)
            double s = 0; int n = 0;
            // Walks back over at most the 60 bars before today; today's own volume is excluded
            // from its baseline.
            for (int k = i - 1; k >= 0 && k > i - 61; k--)
            { s += bars[k].Volume; n++; }
            double avg60 = n > 0 ? s / n : 0;
            if (avg60 <= 0) return null;
            // Example: today 300,000 against an average of 120,000 gives 2.5, which passes VolMin.
            double volRatio = b.Volume / avg60;
            if (volRatio < VolMin) return null;

            Hit h = new Hit();
            h.Code = code; h.Day = b.Time; h.Close = b.Close; h.Open = b.Open; h.High = b.High; h.Low = b.Low;
            h.PrevClose = pv.Close; h.Avg60Vol = avg60;
            h.Chg = chg; h.Amp = amp; h.VolRatio = volRatio;
            // Close position as a percent of the day's range; a flat bar (high == low) is treated
            // as the midpoint, 50.
            h.ClosePos = b.High > b.Low ? (b.Close - b.Low) / (b.High - b.Low) * 100.0 : 50.0;
            // Provisional limit based on the code alone; it is recomputed once the quote supplies
            // a name.
            h.LimitPct = MktRow.LimitPct(code, "");

            // 流通盘 —— 由成交量和换手率反推, 算筹码分布要用
            double fvHand = 0;
            try
            {
                // Quote failures are swallowed. The name then falls back to the code, and fvHand
                // stays 0 for the chip calculation.
                Quote q0 = MarketData.GetQuote(code);
                if (q0 != null && q0.Valid)
                {
                    if (!string.IsNullOrEmpty(q0.Name)) h.Name = q0.Name;
                    h.LimitPct = MktRow.LimitPct(code, h.Name);
                    // fvHand is derived from the quote's volume and turnover rate; it is left at 0
                    // when either is not positive.
                    if (q0.TurnoverRate > 0 && q0.Volume > 0)
                        fvHand = q0.Volume * 10000.0 / q0.TurnoverRate;
                }
            }
            catch { }
            if (string.IsNullOrEmpty(h.Name)) h.Name = code;
            // A 0.3-point tolerance: with a 10% limit, a change of 9.75% already counts as at the
            // limit.
            h.AtLimit = chg >= h.LimitPct - 0.3;
            h.HistRate = LookupRate(volRatio, amp);

            // 均线偏离: 当天收盘离 5 日均线 / 20 日均线
            double ma5 = 0, ma20 = 0;
            // Both averages include today's close; with at least 70 bars, both guards always pass
            // here.
            if (i >= 4) { double ss = 0; for (int k = i - 4; k <= i; k++) ss += bars[k].Close; ma5 = ss / 5.0; }
            if (i >= 19) { double ss = 0; for (int k = i - 19; k <= i; k++) ss += bars[k].Close; ma20 = ss / 20.0; }
            h.Ma5Dev = ma5 > 0 ? (b.Close - ma5) / ma5 * 100.0 : 0;
            h.Ma20Dev = ma20 > 0 ? (b.Close - ma20) / ma20 * 100.0 : 0;

            // 筹码集中度 —— 当天 + 近 4 日最低。每一天都算一遍同一个口径，挑出最低的
            // 那一天: 那一天才是「筹码最集中」那天, Tip 里就摆它, 不再只摆当天。
            try
            {
                int scan = Math.Min(4, 4);
                // Checks today and the three days before it (k = 0..3); each day computes chips
                // only from bars up to and including that day.
                for (int k = 0; k < scan; k++)
                {
                    int t = i - k;                 // 从当天往前第 k 天
                    if (t < 60) continue;
                    ChipDist.Result cr1 = ChipDist.Calc(bars.GetRange(0, t + 1), bars[t].Close, fvHand);
                    if (cr1 == null || !cr1.Valid) continue;
                    // Concentration is the 90% band's width relative to its midpoint. Example:
                    // Hi90 11, Lo90 9 gives 2/20*100 = 10, which counts as a ConcHit15 value.
                    double c1 = cr1.Hi90 + cr1.Lo90 > 0 ? (cr1.Hi90 - cr1.Lo90) / (cr1.Hi90 + cr1.Lo90) * 100.0 : 0.0;
                    // Cost, profit, shape and today's concentration come only from today's
                    // calculation; if that one is invalid, ChipOK stays false.
                    if (k == 0)
                    {
                        h.ChipOK = true;
                        h.AvgCost = cr1.AvgCost;
                        h.CostDev = cr1.AvgCost > 0 ? (bars[t].Close - cr1.AvgCost) / cr1.AvgCost * 100.0 : 0;
                        h.Profit = cr1.ProfitRatio * 100.0;
                        h.Conc = c1;
                        h.Shape = cr1.Shape;
                    }
                    // Keeps the lowest concentration found and the bar date it came from.
                    if (k == 0 || c1 < h.ConcMin4) { h.ConcMin4 = c1; h.ConcMinAt = bars[t].Time; }
                    h.ConcDays++;
                }
            }
            catch { }

            // ---- 综合分数 ----
            int score = 0;
            // Volume adds 18 at 2x, then 3 points per extra 0.5x, capped at 40. Example: 3.0x
            // gives round(6) + 18 = 24.
            score += Math.Min(22, (int)Math.Round((volRatio - 2.0) / 0.5 * 3)) + 18;   // 量能 18-40
            // Amplitude adds 14 at 8%, then 3 points per extra 2%, capped at 36. Example: amp 12
            // gives 6 + 14 = 20.
            score += Math.Min(22, (int)Math.Round((amp - 8.0) / 2.0 * 3)) + 14;        // 振幅 14-36
            if (h.ClosePos >= 70) score += 10;
            else if (h.ClosePos >= 50) score += 6;
            else if (h.ClosePos >= 30) score += 2;
            if (h.Ma5Dev >= 0) score += 6;       // 站上 5 日线
            if (h.Ma20Dev >= 0) score += 6;       // 短线没破
            // Valid chips add 14 if today closed at or above average cost, otherwise 3.
            if (h.ChipOK && h.CostDev >= 0) score += 14;     // 今天的收盘站上了平均成本 —— 回测里这一档是 18.73%
            else if (h.ChipOK) score += 3;
            if (chg > 0) score += 5;
            if (h.ConcHit15) score += 8;          // 4 天内出现过集中度 < 12
            else if (h.ConcMin4 > 0 && h.ConcMin4 < 18) score += 3;
            // The limit-up penalty can push the total negative; the clamp below then floors it at
            // 0.
            if (h.AtLimit) score -= 25;           // 今天已经涨停, 明天再进就是追板

            if (score > 100) score = 100;
            if (score < 0) score = 0;
            h.Score = score;

            // ---- Tip ----
            StringBuilder sb = new StringBuilder();
            // The tip is built with CRLF line breaks and lists only the sections whose data was
            // computed.
            sb.Append("【筹码集中选股】").Append(b.Time.ToString("MM-dd")).Append("\r\n");
            sb.Append("  ★ 这种形态, 历史上【次日涨停】的概率约 ").Append(h.HistRate.ToString("F1")).Append("%\r\n");
            // The multiple is HistRate / BaseRate; for example, 17.3 / 6.83 shows as 2.5.
            sb.Append("     （全市场基准 ").Append(BaseRate.ToString("F2")).Append("% —— 也就是说 ").Append((h.HistRate / BaseRate).ToString("F1")).Append(" 倍）\r\n");
            if (h.ChipOK && h.CostDev >= 0) sb.Append("     它还站上了平均成本 —— 回测里这一档是 ").Append(AboveCostRate.ToString("F1")).Append("%\r\n");
            sb.Append("\r\n  今天: 量能 ").Append(volRatio.ToString("F2")).Append(" 倍平时  振幅 ").Append(amp.ToString("F2")).Append("%  涨跌 ").Append(chg >= 0 ? "+" : "").Append(chg.ToString("F2")).Append("%\r\n");
            sb.Append("  收盘位置 ").Append(h.ClosePos.ToString("F0")).Append("%  离5日线 ").Append(h.Ma5Dev.ToString("F2")).Append("%  离20日线 ").Append(h.Ma20Dev.ToString("F2")).Append("%\r\n");
            if (h.ChipOK) sb.Append("  获利盘 ").Append(h.Profit.ToString("F1")).Append("%  离平均成本 ").Append(h.CostDev.ToString("F2")).Append("%  形态 ").Append(h.Shape).Append("\r\n");
            // ConcDays == 0 means no chip day was valid, so the whole concentration block is
            // omitted.
            if (h.ConcDays > 0)
            {
                sb.Append("\r\n  ── 筹码集中度（同花顺口径）──\r\n");
                sb.Append("     今天 ").Append(h.Conc.ToString("F1"));
                // The minimum line is printed only when the four-day minimum is positive.
                if (h.ConcMin4 > 0)
                {
                    sb.Append("    近").Append(h.ConcDays).Append("天最低 ").Append(h.ConcMin4.ToString("F1"));
                    if (h.ConcMinAt != DateTime.MinValue) sb.Append("（").Append(h.ConcMinAt.ToString("MM-dd")).Append("）");
                    sb.Append("\r\n");
                    sb.Append(h.ConcHit15 ? "     ★ 近 4 天里出现过 < 12 —— 这一页的触发条件就是它\r\n" : "     近 4 天里没出现 < 12\r\n");
                }
                else sb.Append("\r\n");
            }
            if (h.AtLimit) sb.Append("  ★ 今天已经涨停了 —— 明天再进就是追板, 风险大一层\r\n");

            sb.Append("\r\n★ 这个概率是【近一年同类形态的历史统计】, 不是对这只票的预测;\r\n");
            sb.Append("  形态一样的两只票, 明天走成什么样也可能完全不同。");
            h.Tip = sb.ToString();
            return h;
        }

        /// <summary>扫出了票就落盘（startup_result.tsv：代码 / 名称 / 交易日 / 评分 / 次日涨停率），并记下「启动监控」跑通过；空结果不覆盖上一份。</summary>
        public static void SaveResult(List<Hit> hits)
        {
            // An empty or null list returns early, leaving the previous file and status untouched.
            if (hits == null || hits.Count == 0) return;
            try
            {
                var sb = new StringBuilder();
                foreach (Hit h in hits)
                    sb.Append(h.Code).Append('\t').Append(h.Name).Append('\t').Append(h.Day.ToString("yyyy-MM-dd"))
                      .Append('\t').Append(h.Score).Append('\t').Append(h.HistRate.ToString("F1")).Append("\r\n");
                // Written with a UTF-8 BOM; one CRLF-terminated line per hit in the list's order,
                // with columns code, name, day, score and rate.
                System.IO.File.WriteAllText(System.IO.Path.Combine(ChanAlert.App.AppConfig.BaseDir(), "startup_result.tsv"), sb.ToString(), new UTF8Encoding(true));
                // Status is recorded only after the file write succeeds; any failure in either
                // step goes to ErrLog instead of propagating.
                IterSweepStatus.Record("启动监控");
            }
            catch (Exception ex) { ErrLog.Note("StartupScan.SaveResult", ex); }
        }
    }
}
