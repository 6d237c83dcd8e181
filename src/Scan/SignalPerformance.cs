/*
 * Builds a hit-rate matrix of period by signal kind over a whole list of stock codes, using the
 * same forward window as SignalStats. Analyze normalizes and deduplicates the codes and lays out
 * an empty row for every (period, kind) pair. It then expands codes × periods into jobs, which up
 * to four worker threads claim through an atomically incremented index. Each job fetches bars and
 * runs ChanEngine, and Measure turns the signals into per-sample moves that are folded into the
 * shared rows under one lock. After every worker is joined, the rows are sorted by PeriodOrder and
 * then by KindOrder.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 信号准确率回溯 —— 把「过去 N 日信号出现后 K 根K线的涨跌准确率」
    /// 扩展成「已扫描的全部股票池, 分别在每个周期下」的全量统计。
    /// </summary>
    /// <remarks>
    /// 设计要点:
    ///  * 复用 <see cref="SignalStats"/> 的同一窗口口径 (<see cref="SignalStats.WindowOf"/>),
    ///    两处数字对得上。
    ///  * 它做的是矩阵, 不是第二套扫描器 —— 只读 <see cref="MarketData.GetKline"/>,
    ///    每个 (股票, 周期) 作业用 ChanEngine 算出信号, 多线程作业池按编号领作业。
    ///  * 去重以【信号本身】为键 —— 同一类信号在同一时间上是唯一的。
    ///  * 周期级别一律用 <see cref="Periods.DefaultLimit"/>, 不另建一套 K 线规模。
    ///  * 盈亏只取【收盘价】: ±(收盘 - 入信号价)/入信号价。
    ///    顺向最大空间/最大逆向幅度只作诊断。
    /// </remarks>
    public static class SignalPerformance
    {

        /// <summary>八类信号, 按这个顺序摆进矩阵。</summary>
        public static readonly SignalKind[] Kinds = new SignalKind[] {
            SignalKind.Buy1, SignalKind.Buy2, SignalKind.Buy3, SignalKind.BottomDiv,
            SignalKind.Sell1, SignalKind.Sell2, SignalKind.Sell3, SignalKind.TopDiv
        };

        /// <summary>扫描结果 —— 矩阵的行集 + 样本池基数。</summary>
        public class Result
        {
            /// <summary>去重后纳入矩阵的代码数 (传入列表里的重复/非法值会被滤掉)。</summary>
            public int Stocks;
            /// <summary>作业总数 = Stocks × 周期数。</summary>
            public int Jobs;
            /// <summary>成功拿到K线/取到信号的作业数。</summary>
            public int Succeeded;
            /// <summary>断线/代码缺失的作业数 —— 这些票的信号没有进矩阵。</summary>
            public int Failed;
            /// <summary>矩阵的行 —— 已排好序, 可直接喂表格。</summary>
            public List<Row> Rows = new List<Row>();
            /// <summary>
            /// Earliest first bar and latest last bar across all succeeded jobs; both stay
            /// DateTime.MinValue when no job succeeded.
            /// </summary>
            public DateTime FirstBar = DateTime.MinValue, LastBar = DateTime.MinValue;
        }

        /// <summary>
        /// 矩阵的一行: 某周期 × 某类信号, 汇总出现次数/准确率/平均涨跌。
        /// </summary>
        public class Row
        {
            public Period Period;
            public SignalKind Kind;
            /// <summary>出现次数(样本数)。</summary>
            public int Samples;
            /// <summary>应验次数。</summary>
            public int Hit;
            /// <summary>涨跌幅之和(%)。</summary>
            public double SumCloseMove;
            /// <summary>顺向最大空间之和(%) —— 只是诊断: 实际的离场刻度无法量化。</summary>
            public double SumFavorable;
            /// <summary>最大逆向幅度(%, 亏损取负, 够不到 0 就记 0)。</summary>
            public double WorstDrawdown;

            /// <summary>这类信号占买卖哪一边 —— 应验的方向随它定。</summary>
            public bool IsBuy { get { return Signal.IsBuy(Kind); } }
            /// <summary>应验率(%) —— 0~100, 不是 0~1。</summary>
            public double HitRate { get { return Samples == 0 ? 0 : Hit * 100.0 / Samples; } }
            /// <summary>平均收盘涨跌幅(%)。</summary>
            public double AvgCloseMove { get { return Samples == 0 ? 0 : SumCloseMove / Samples; } }
            /// <summary>平均顺向最大空间(%)。</summary>
            public double AvgFavorable { get { return Samples == 0 ? 0 : SumFavorable / Samples; } }

            /// <summary>最早/最晚信号的时间。</summary>
            public DateTime FirstSignal = DateTime.MinValue, LastSignal = DateTime.MinValue;
        }

        /// <summary>按 (周期, 信号) 汇总扫描。多线程作业池。</summary>
        public static Result Analyze(List<string> codes, Period[] periods, ChanConfig cfg, Action<int, int, string> progress)
        {
            Result result = new Result();
            // Null or empty inputs return an all-zero Result with no rows at all.
            if (codes == null || periods == null || codes.Count == 0 || periods.Length == 0) return result;

            // 去重 + 滤掉明显非法的值 —— 别无谓花线程去抓它们。
            List<string> list = new List<string>();
            foreach (string raw in codes)
            {
                // Normalization runs before the duplicate check, so two raw spellings that
                // normalize to the same code count once, and codes that normalize to null or empty
                // are dropped.
                string cd = MarketData.Normalize(raw);
                if (string.IsNullOrEmpty(cd) || list.Contains(cd)) continue;
                // 黄金 T+D 与未知品种不纳入矩阵。
                if (Instrument.KindOf(cd) == MarketKind.GoldTD) continue;
                if (Instrument.KindOf(cd) == MarketKind.Unknown) continue;
                list.Add(cd);
            }
            // Stocks counts only the codes that survived filtering, not the size of the raw input
            // list.
            result.Stocks = list.Count;

            // 矩阵: 周期 × 信号, 先把空骨架摆上 —— 扫描过程中表格一直有「行」可看。
            Dictionary<string, Row> map = new Dictionary<string, Row>();
            // Every (period, kind) row exists before any job runs, so a pair with no samples still
            // shows up with zero counts, and the worker lookup only misses for kinds outside
            // Kinds.
            foreach (Period pp in periods)
                foreach (SignalKind kk in Kinds)
                {
                    Row r = new Row(); r.Period = pp; r.Kind = kk;
                    // map and result.Rows hold the same Row objects, so updates made through map
                    // are visible in the returned list.
                    map[Key(pp, kk)] = r; result.Rows.Add(r);
                }

            // 全量作业 = 股票 × 周期。
            List<Job> jobs = new List<Job>();
            foreach (string cd in list)
                foreach (Period pp in periods)
                {
                    Job jb = new Job(); jb.Code = cd; jb.Period = pp; jobs.Add(jb);
                }
            // Example: 50 codes and 3 periods give 150 jobs.
            result.Jobs = jobs.Count;
            if (jobs.Count == 0) return result;

            object gate = new object();
            // next starts at -1 so the first Interlocked.Increment hands out index 0; done, ok and
            // failed are only changed inside the lock on gate.
            int next = -1, done = 0, ok = 0, failed = 0;
            // At most four threads and never more threads than jobs, e.g. 3 jobs start only 3
            // workers.
            int cores = Math.Min(4, jobs.Count);
            Thread[] workers = new Thread[cores];
            for (int t = 0; t < cores; t++)
            {
                workers[t] = new Thread(delegate()
                {
                    while (true)
                    {
                        // Each increment returns a distinct index, so each job is processed by
                        // exactly one worker, and a worker exits once its index passes the last
                        // job.
                        int idx = System.Threading.Interlocked.Increment(ref next);
                        if (idx >= jobs.Count) return;
                        Job jb = jobs[idx];

                        List<Sample> samples = null;
                        List<Bar> bars = null;
                        try
                        {
                            bars = MarketData.GetKline(jb.Code, jb.Period, Periods.DefaultLimit(jb.Period));
                            // A null bar list, fewer than 60 bars or an exception leaves samples
                            // null, which counts the job as failed; a null signal list still
                            // yields an empty sample list and counts as succeeded.
                            if (bars != null && bars.Count >= 60)
                            {
                                ChanEngine eng = new ChanEngine();
                                // A null cfg keeps whatever configuration a new ChanEngine starts
                                // with.
                                if (cfg != null) eng.Cfg = cfg;
                                ChanResult res = eng.Compute(bars, jb.Code, Periods.Name(jb.Period));
                                samples = Measure(bars, res == null ? null : res.Signals, jb.Period);
                            }
                        }
                        catch (Exception ex) { ErrLog.Note("SignalPerformance.Analyze " + jb.Code, ex); }

                        int cur;
                        string note;
                        // All accumulation into shared rows and Result fields is serialized here,
                        // while the slow fetch and compute above run outside the lock.
                        lock (gate)
                        {
                            if (samples == null) failed++;
                            else
                            {
                                ok++;
                                foreach (Sample sp in samples)
                                {
                                    Row r; if (!map.TryGetValue(Key(jb.Period, sp.Kind), out r)) continue;
                                    r.Samples++;
                                    // A hit needs a strictly positive direction-adjusted move, so
                                    // a move of exactly zero counts as a sample but not as a hit.
                                    if (sp.CloseMove > 0) r.Hit++;
                                    r.SumCloseMove += sp.CloseMove;
                                    r.SumFavorable += sp.Favorable;
                                    // WorstDrawdown starts at 0, so the first sample overwrites it
                                    // and later samples keep the most negative value.
                                    if (r.Samples == 1 || sp.Drawdown < r.WorstDrawdown) r.WorstDrawdown = sp.Drawdown;
                                    if (r.FirstSignal == DateTime.MinValue || sp.Time < r.FirstSignal) r.FirstSignal = sp.Time;
                                    if (r.LastSignal == DateTime.MinValue || sp.Time > r.LastSignal) r.LastSignal = sp.Time;
                                }
                                // The overall bar range widens only from jobs that succeeded.
                                if (bars != null && bars.Count > 0)
                                {
                                    DateTime lo = bars[0].Time, hi = bars[bars.Count - 1].Time;
                                    if (result.FirstBar == DateTime.MinValue || lo < result.FirstBar) result.FirstBar = lo;
                                    if (result.LastBar == DateTime.MinValue || hi > result.LastBar) result.LastBar = hi;
                                }
                            }
                            done++;
                            // The count and label are copied while still under the lock so that
                            // the progress call below can run without holding it.
                            cur = done;
                            note = jb.Code + " · " + Periods.Name(jb.Period);
                        }
                        // Progress fires on every second completed job and always on the last,
                        // e.g. with 7 jobs at 2, 4, 6 and 7; it runs on a worker thread, and
                        // anything it throws is ignored.
                        if (progress != null && (cur == jobs.Count || cur % 2 == 0))
                        {
                            try { progress(cur, jobs.Count, note); } catch { }
                        }
                    }
                });
                // Background threads do not keep the process alive, but the Join below still
                // blocks the caller until every job is done.
                workers[t].IsBackground = true;
                workers[t].Name = "SignalPerformance" + t;
                workers[t].Start();
            }
            for (int t = 0; t < cores; t++) { try { workers[t].Join(); } catch { } }
            // These counts are read only after all workers have been joined, so nothing is still
            // writing them.
            result.Succeeded = ok; result.Failed = failed;
            // Rows are ordered by period (minute periods short to long, then Day, then the rest)
            // and then by position in Kinds.
            result.Rows.Sort(delegate(Row a, Row b)
            {
                int c1 = PeriodOrder(a.Period).CompareTo(PeriodOrder(b.Period));
                return c1 != 0 ? c1 : KindOrder(a.Kind).CompareTo(KindOrder(b.Kind));
            });
            return result;
        }

        // ------------------------------------------------------------------
        //  单样本度量
        // ------------------------------------------------------------------
        private class Job { public string Code = ""; public Period Period; }

        /// <summary>
        /// 一个出现样本的度量结果 (涨跌幅取百分比)。
        /// 见顶的幅度只够当诊断 —— 实际的离场刻度无法量化。
        /// </summary>
        private class Sample
        {
            public SignalKind Kind;
            public DateTime Time;
            /// <summary>收盘走向: 买信号 = +(收盘 - 入信号价)/入信号价, 卖信号 = -(收盘 - 入信号价)/入信号价。</summary>
            public double CloseMove;
            /// <summary>顺向最大空间(%, 买看最高/卖看最低)。</summary>
            public double Favorable;
            /// <summary>最大逆向幅度(%, 亏损取负, 够不到 0 就记 0)。</summary>
            public double Drawdown;
        }

        // 只数 Kinds 里列出的信号。
        private static bool IsStandard(SignalKind k)
        {
            // Linear scan of the eight Kinds entries; any other SignalKind is never measured.
            for (int i = 0; i < Kinds.Length; i++) if (Kinds[i] == k) return true;
            return false;
        }

        // 把某周期的信号收编进样本池 (按「信号类 + 时间」去重)。
        private static List<Sample> Measure(List<Bar> bars, List<Signal> signals, Period period)
        {
            List<Sample> list = new List<Sample>();
            if (bars == null || signals == null || bars.Count == 0) return list;
            // 与 SignalStats.Calc 同一套窗口, 样本数就能和个股统计对得上。
            int window = SignalStats.WindowOf(period);
            HashSet<string> seen = new HashSet<string>();
            foreach (Signal s in signals)
            {
                if (s == null || !IsStandard(s.Kind)) continue;
                // The key is the kind's integer value plus the signal time to the second, so the
                // same kind repeated at one timestamp is measured once, while different kinds at
                // the same time each count.
                string key = ((int)s.Kind) + "|" + s.Time.ToString("yyyyMMddHHmmss");
                if (seen.Contains(key)) continue; seen.Add(key);
                // 把信号绑回触发它的那根K线 (首个时间 ≥ 信号时间)。
                int i = -1;
                // Linear search for the first bar at or after the signal time; a signal later than
                // every bar leaves i at -1.
                for (int q = 0; q < bars.Count; q++) if (bars[q].Time >= s.Time) { i = q; break; }
                int end = i + window;
                // Signals whose window would run past the last bar are dropped, e.g. with 300 bars
                // and window 10 only trigger indices up to 289 are measured.
                if (i < 0 || end >= bars.Count) continue;
                double entry = bars[i].Close;
                // A non-positive entry price would make the percentage undefined, so such signals
                // are skipped.
                if (entry <= 0) continue;
                bool wantUp = Signal.IsBuy(s.Kind);
                // hi and lo start at the entry close and scan bars i+1 through end, so the trigger
                // bar's own high and low are excluded, Favorable is never below 0 and Drawdown
                // never above 0.
                double hi = entry, lo = entry;
                for (int q = i + 1; q <= end; q++)
                {
                    if (bars[q].High > hi) hi = bars[q].High;
                    if (bars[q].Low  < lo) lo = bars[q].Low;
                }
                double move = (bars[end].Close - entry) / entry * 100;        // 收盘走向: 窗口最后一根的收盘
                Sample sp = new Sample();
                sp.Kind = s.Kind; sp.Time = s.Time;
                // Example: entry 10 and final close 10.5 give move +5, recorded as +5 for a buy
                // and -5 for a sell; with a window high of 11 and low of 9.5, a buy gets Favorable
                // 10 and Drawdown -5, while a sell gets Favorable 5 and Drawdown -10.
                sp.CloseMove = wantUp ? move : -move;
                sp.Favorable = wantUp ? Math.Max(0, (hi - entry) / entry * 100) : Math.Max(0, (entry - lo) / entry * 100); // 顺向空间
                sp.Drawdown = wantUp ? Math.Min(0, (lo - entry) / entry * 100) : Math.Min(0, (entry - hi) / entry * 100);   // 逆向幅度(亏损取负)
                list.Add(sp);
            }
            return list;
        }

        // ------------------------------------------------------------------
        //  键 / 排序
        // ------------------------------------------------------------------
        private static string Key(Period p, SignalKind k) { return (int)p + "|" + (int)k; }

        // 周期排序: 分钟级由短到长, 再日线, 其余排最后。
        private static int PeriodOrder(Period p)
        {
            // Week and any other unlisted period fall to 7 and sort after Day.
            switch (p)
            {
                case Period.M1: return 1;
                case Period.M5: return 2;
                case Period.M15: return 3;
                case Period.M30: return 4;
                case Period.M60: return 5;
                case Period.Day: return 6;
                default: return 7;
            }
        }

        // 与 Kinds 的顺序一致。
        private static int KindOrder(SignalKind k)
        {
            // A kind missing from Kinds gets 99 and sorts after all listed kinds.
            for (int i = 0; i < Kinds.Length; i++) if (Kinds[i] == k) return i;
            return 99;
        }
    }
}
