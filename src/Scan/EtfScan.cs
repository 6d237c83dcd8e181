/*
 * Scores a list of ETFs for an alert screen. The batch entry point fetches a benchmark 20-bar
 * return once. For each code it then loads daily bars and runs the chan engine over several
 * periods to fill the per-level signal and pivot fields. Only after that does it compute moving
 * averages, volume, MACD and relative strength into a 0–100 score. The verdict combines that score
 * with the ChanLevel already stored on the row, so FillChan must run before AnalyzeBars, and the
 * results are ordered by verdict rank, then score.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    public static class EtfScan
    {
        /// <summary>
        /// One result row per ETF. The trend fields are filled by AnalyzeBars, and the chan fields
        /// by FillChan or by the optional daily chan pass in AnalyzeBars. When there are too few
        /// bars, only Err and Verdict "—" are set and every other field keeps its default.
        /// </summary>
        public class EtfRow
        {
            public string Code = "";
            public string Name = "";
            public double Price;
            public double ChangePct;
            public double Ma5;
            public double Ma10;
            public double Ma20;
            public double Ma60;
            public double Ma20Dist;     // 距20日线 %
            public int Ma20Slope;       // 1 上 / 0 平 / -1 下
            public string TrendText = "";
            public double ShrinkRatio = 1; // 当日量 / 前5日均量
            public string MacdText = "";
            public double RelStrength;  // 20日累计收益 - 沪深300同期 (%, 正=跑赢)
            public double Ret20;
            public string Verdict = "";
            public int Score;
            public List<string> Reasons = new List<string>();
            public string ReasonText = "";
            public DateTime LastBar;
            public string Err = "";

            // 缠论多级别
            public List<ChanLevel> Levels = new List<ChanLevel>();
            public string ChanText = "";        // 主级别摘要, 如 "30分段买 05-12"
            public string ChanAll = "";         // 全部级别, 如 "30分:无 日线:1买(03-20)"
            public string ChanKind = "";        // 买 / 卖
            public string ChanSide = "";        // 30分 / 日线 / 周线
            public string ZsText = "";          // 最近中枢 "日线 x.xx~y.yy 下方8.2%"
            public int ChanLevel;               // 2=买点(新) 1=买点(旧) 0=无 -1=卖 -2=卖(小级别)
            /// <summary>
            /// Stays 999 when no level produced a signal, matching the default of
            /// ChanLevel.AgeDays.
            /// </summary>
            public double ChanAgeDays = 999;
        }

        /// <summary>
        /// Per-period chan summary built by FillChan. Kind stays empty when no signal fell within
        /// 45 days, and later loops use that empty Kind to skip the level.
        /// </summary>
        public class ChanLevel
        {
            public string Period = "";      // 1分/5分/15分/30分/60分/日线/周线
            public string Kind = "";        // "" 或 一买/二买/三买/一卖/二卖/三卖/趋势买卖
            public double AgeDays = 999;    // 本级别最近一个信号距今天数
            /// <summary>
            /// Because AgeDays defaults to 999, a level without a signal is never fresh. Ages are
            /// calendar days, so a signal on Tuesday with the last bar on Friday (age 3) still
            /// counts as fresh.
            /// </summary>
            public bool Fresh { get { return AgeDays <= 3; } }
            public DateTime Time;
            public bool IsBuy;
            public string ZsText = "";
        }

        /// <summary>
        /// Only an eight-character code passes: a lowercase sh/sz prefix plus six characters whose
        /// first two digits must be in that exchange's list. For example, "sh510300" passes via
        /// "51", while "sz000001" fails because "00" is not listed for sz.
        /// </summary>
        public static bool IsEtf(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length < 8) return false;
            string p = code.Substring(0, 2), n = code.Substring(2);
            if (n.Length != 6) return false;
            if (p == "sh") return n.StartsWith("51") || n.StartsWith("56") || n.StartsWith("58") || n.StartsWith("50");
            if (p == "sz") return n.StartsWith("15") || n.StartsWith("16");
            return false;
        }

        // ETF 默认看 3 个级别: 30分 / 日线 / 周线.
        public static Period[] DefaultChanPeriods()
        {
            return new Period[] { Period.M30, Period.Day, Period.Week };
        }

        // 同时算多个级别, UI 用来画分级别的信号列表和中枢坐标.
        public static List<EtfRow> Analyze(List<KeyValuePair<string, string>> etfs, Action<string> progress)
        {
            return Analyze(etfs, progress, DefaultChanPeriods());
        }

        /// <summary>
        /// Scores each (code, name) pair in input order, reporting 1-based progress before each
        /// one. The list is then sorted by Level of the verdict descending, then Score descending.
        /// A null or empty input yields an empty list.
        /// </summary>
        public static List<EtfRow> Analyze(List<KeyValuePair<string, string>> etfs,
                                           Action<string> progress, Period[] chanPeriods)
        {
            var list = new List<EtfRow>();
            if (etfs == null || etfs.Count == 0) return list;
            // The benchmark 20-bar return in percent, shared by every row for RelStrength. It
            // stays 0 if the fetch throws or returns 21 bars or fewer, and then RelStrength equals
            // Ret20. Example: a close of 4.00 twenty bars back and 4.20 now gives 5.0.
            double bench20 = 0;
            try
            {
                var ib = MarketData.GetKline("sh510300", Period.Day, 60);
                if (ib != null && ib.Count > 21)
                    bench20 = (ib[ib.Count - 1].Close - ib[ib.Count - 21].Close) / ib[ib.Count - 21].Close * 100;
            }
            catch (Exception e) { ErrLog.Note("EtfScan", e); }

            int i = 0;
            foreach (var kv in etfs)
            {
                i++;
                if (progress != null) progress("分析 ETF " + i + "/" + etfs.Count + "  " + kv.Value);
                // One returns a row on every path, so rows with too few data are still added;
                // their "—" verdict falls into the lowest Level group.
                var row = One(kv.Key, kv.Value, bench20, chanPeriods);
                if (row != null) list.Add(row);
            }
            // List.Sort is not stable, so rows with equal verdict rank and equal score may come
            // out in any order.
            list.Sort(new Comparison<EtfRow>((a, b) =>
            {
                int la = Level(a.Verdict), lb = Level(b.Verdict);
                if (la != lb) return lb.CompareTo(la);
                return b.Score.CompareTo(a.Score);
            }));
            return list;
        }

        /// <summary>
        /// Ranks verdict strings for sorting. "弱势结构", the "—" placeholder and any other text all
        /// map to -1.
        /// </summary>
        public static int Level(string v)
        {
            switch (v)
            {
                case "强势结构": return 3;
                case "偏强结构": return 2;
                case "中性": return 1;
                case "偏弱结构": return 0;
                default: return -1;
            }
        }

        /// <summary>
        /// Loads 160 daily bars; a failed fetch or fewer than 65 bars returns a row carrying only
        /// Err and Verdict.
        /// </summary>
        static EtfRow One(string code, string name, double bench20, Period[] chanPeriods)
        {
            var r = new EtfRow { Code = code, Name = name };
            List<Bar> bars = null;
            try { bars = MarketData.GetKline(code, Period.Day, 160); }
            catch (Exception e) { ErrLog.Note("EtfScan", e); }
            if (bars == null || bars.Count < 65)
            {
                r.Err = "数据不足"; r.Verdict = "—"; return r;
            }
            // 先算缠论, 再算趋势指标.
            // 顺序不能反: 趋势评分 AnalyzeBars 会读 r.ChanLevel, 必须先有缠论结果.
            FillChan(r, code, bars, chanPeriods);
            // withChan is false here, so AnalyzeBars keeps the multi-level chan result that
            // FillChan already wrote instead of replacing it with its own daily-only pass.
            AnalyzeBars(r, bars, bars.Count - 1, bench20, false);
            return r;
        }

        // 多级别缠论: 每个级别各取 K 线跑一遍缠论, 记录最近信号和最近中枢.
        static void FillChan(EtfRow r, string code, List<Bar> dailyBars, Period[] periods)
        {
            // Clearing first makes the call repeatable on the same row. A single ChanEngine
            // instance is reused for every period.
            r.Levels.Clear();
            var eng = new ChanEngine();
            foreach (Period p in periods)
            {
                List<Bar> bars = null;
                try
                {
                    // 日线直接用已取到的日 K, 其它级别按默认根数抓取.
                    if (p == Period.Day) bars = dailyBars;
                    else bars = MarketData.GetKline(code, p, Periods.DefaultLimit(p));
                }
                catch (Exception e) { ErrLog.Note("EtfScan", e); }
                // A period that fails to load, has fewer than 30 bars, throws in the engine or
                // yields no bars gets no entry in Levels, so Levels can be shorter than periods.
                if (bars == null || bars.Count < 30) continue;
                ChanResult res;
                try { res = eng.Compute(bars, code, Periods.Name(p)); }
                catch { continue; }
                if (res == null || res.Bars.Count == 0) continue;

                int lastIdx = res.Bars.Count - 1;
                DateTime lastDay = res.Bars[lastIdx].Time.Date;
                var cl = new ChanLevel();
                cl.Period = Periods.Name(p);

                // 找本级别"最近一个"买点/卖点 (45 天内), age = 该点距最后一根 K 线的天数.
                Signal best = null; double bestAge = 999;
                // Walks the signals from the end and measures age in calendar days between the
                // signal's bar date and the last bar's date. Signals whose time is not found among
                // the bars, or that fall after the last bar, are ignored. The first age over 45
                // ends the walk. The smallest age wins, and on a tie the later-indexed signal is
                // kept because the test is strict.
                for (int k = res.Signals.Count - 1; k >= 0; k--)
                {
                    var s = res.Signals[k];
                    int bi = res.IndexOfBar(s.Time);
                    if (bi < 0) continue;
                    double age = (lastDay - res.Bars[bi].Time.Date).TotalDays;
                    if (age < 0) continue;
                    if (age > 45) break;
                    if (age < bestAge) { bestAge = age; best = s; }
                }
                if (best != null)
                {
                    cl.Kind = Signal.KindName(best.Kind);
                    cl.Time = best.Time;
                    cl.AgeDays = bestAge;
                    cl.IsBuy = Signal.IsBuy(best.Kind);
                }

                // 最近中枢
                var zs = res.LastZhongShu();
                // Position is measured against the nearer pivot edge: above ZG as a percent of ZG,
                // below ZD as a percent of ZD, otherwise inside. For example, ZD 1.80, ZG 2.00 and
                // a last close of 2.10 give "1.80~2.00 上方5.0%". A pivot with ZD of zero or less is
                // ignored.
                if (zs != null && zs.ZD > 0)
                {
                    double last = res.Bars[lastIdx].Close;
                    string pos = last > zs.ZG
                        ? string.Format("上方{0:F1}%", (last - zs.ZG) / zs.ZG * 100)
                        : last < zs.ZD ? string.Format("下方{0:F1}%", (zs.ZD - last) / zs.ZD * 100) : "内部";
                    cl.ZsText = string.Format("{0:F2}~{1:F2} {2}", zs.ZD, zs.ZG, pos);
                }
                r.Levels.Add(cl);
            }

            // 主级别摘要: 周线 > 日线 > 其它级别, 新信号(<=3天)再加分.
            ChanLevel best2 = null; int bestRank = -1;
            // Rank example: a weekly signal 10 days old scores 1+30=31, while a fresh daily one
            // scores 1+20+15=36 and wins, and a fresh 30-minute one scores 26. On equal ranks the
            // earlier level in Levels is kept.
            foreach (var lv in r.Levels)
            {
                if (lv.Kind.Length == 0) continue;
                int rank = 1; // 有级别信号基础分
                if (lv.Period == "周线") rank += 30;
                else if (lv.Period == "日线") rank += 20;
                else rank += 10;
                if (lv.Fresh) rank += 15;
                if (rank > bestRank) { bestRank = rank; best2 = lv; }
            }
            if (best2 != null)
            {
                r.ChanText = best2.Period + best2.Kind + " " + best2.Time.ToString("MM-dd");
                r.ChanAgeDays = best2.AgeDays;
                bool isRecent = best2.Period == "日线" || best2.Period == "周线";
                // A buy maps to 2 when fresh and 1 otherwise. A sell maps to -1 on daily or weekly
                // and -2 on any other period, whatever its age.
                r.ChanLevel = best2.IsBuy ? (best2.Fresh ? 2 : 1) : (isRecent ? -1 : -2);
                r.ChanKind = best2.IsBuy ? "买" : "卖";
                r.ChanSide = best2.Period;
            }

            // 多级别共振: 近期(<=3天)相同类型
            int freshBuy = 0, freshSell = 0;
            // Counts fresh signals by buy/sell side only, so a fresh 一买 on one level and a fresh
            // 三买 on another count as two buys.
            foreach (var lv in r.Levels)
            {
                if (lv.Kind.Length == 0 || !lv.Fresh) continue;
                if (lv.IsBuy) freshBuy++; else freshSell++;
            }
            // Two or more fresh buys force ChanLevel 2 even when the main-level pick above was a
            // sell. The buy test comes first, so it wins when both counts reach two. The prefix is
            // prepended to the main summary text.
            if (freshBuy >= 2) { r.ChanText = "★" + freshBuy + "级别共振买  " + r.ChanText; r.ChanLevel = 2; r.ChanKind = "买"; }
            else if (freshSell >= 2) { r.ChanText = "★" + freshSell + "级别共振卖  " + r.ChanText; r.ChanKind = "卖";
                // 日线/周线也在共振卖点内 → 大级别卖点
                bool hasRecentSell = false;
                foreach (var lv in r.Levels) {
                    if (lv.Fresh && !lv.IsBuy && (lv.Period == "日线" || lv.Period == "周线")) hasRecentSell = true;
                }
                // Gives -1 when a fresh sell sits on daily or weekly and -2 otherwise, regardless
                // of which level was picked as the main summary.
                r.ChanLevel = hasRecentSell ? -1 : -2;
            }

            // 各级别明细 + 中枢文本(优先日线)
            var parts = new List<string>();
            foreach (var lv in r.Levels)
            {
                parts.Add(lv.Kind.Length == 0
                    ? lv.Period + ":无"
                    : string.Format("{0}:{1}({2:F0}天前)", lv.Period, lv.Kind, lv.AgeDays));
            }
            // Example: "30分:无  日线:一买(2天前)  周线:无", with entries in the order the levels were added.
            r.ChanAll = string.Join("  ", parts.ToArray());
            foreach (var lv in r.Levels)
                if (lv.Period == "日线" && lv.ZsText.Length > 0) { r.ZsText = "日线 " + lv.ZsText; break; }
            // Falls back to the first level in Levels order that has pivot text, prefixed with its
            // period name.
            if (r.ZsText.Length == 0)
                foreach (var lv in r.Levels)
                    if (lv.ZsText.Length > 0) { r.ZsText = lv.Period + " " + lv.ZsText; break; }
        }

        // 可被长线扫描复用: 在给定序列 bars 的 endIdx 处计算均线/MACD/评分, 可选附加日线缠论.
        public static EtfRow AnalyzeBars(EtfRow r, List<Bar> bars, int endIdx, double bench20)
        {
            return AnalyzeBars(r, bars, endIdx, bench20, false);
        }

        /// <summary>
        /// Scores the bar at endIdx using only bars up to it, so one series can be evaluated at
        /// past indices; the optional chan pass also works on a slice ending there. At least 65
        /// bars up to endIdx are required.
        /// </summary>
        public static EtfRow AnalyzeBars(EtfRow r, List<Bar> bars, int endIdx, double bench20, bool withChan)
        {
            if (endIdx + 1 < 65) { r.Err = "数据不足"; r.Verdict = "—"; return r; }
            int n = endIdx + 1;
            r.LastBar = bars[n - 1].Time;
            r.Price = bars[n - 1].Close;
            if (bars[n - 2].Close > 0) r.ChangePct = (r.Price - bars[n - 2].Close) / bars[n - 2].Close * 100.0;

            r.Ma5 = Ma(bars, n, 5); r.Ma10 = Ma(bars, n, 10); r.Ma20 = Ma(bars, n, 20); r.Ma60 = Ma(bars, n, 60);
            // This is MA20 as it stood five bars earlier, and the slope is the percent change from
            // it with ±0.35% as the flat band. For example, 10.00 then 10.05 is +0.5% and gives 1,
            // while 10.03 (+0.3%) gives 0.
            double ma20p = Ma(bars, n - 5, 20);
            if (ma20p > 0) { double slope = (r.Ma20 - ma20p) / ma20p * 100.0; r.Ma20Slope = slope > 0.35 ? 1 : (slope < -0.35 ? -1 : 0); }
            r.Ma20Dist = r.Ma20 > 0 ? (r.Price - r.Ma20) / r.Ma20 * 100.0 : 0;

            // Bull and bear need all four averages strictly ordered. Anything else is described by
            // MA5 against MA20, and "纠缠" appears only when the two are exactly equal.
            bool bull = r.Ma5 > r.Ma10 && r.Ma10 > r.Ma20 && r.Ma20 > r.Ma60;
            bool bear = r.Ma5 < r.Ma10 && r.Ma10 < r.Ma20 && r.Ma20 < r.Ma60;
            r.TrendText = bull ? "多头排列" : bear ? "空头排列" : (r.Ma5 > r.Ma20 ? "短期均线在上" : (r.Ma5 < r.Ma20 ? "短期均线在下" : "纠缠"));

            // Averages the volume of the five bars before the last one (indices n-6 to n-2), so
            // the current bar is excluded. A zero average leaves the ratio at 1.
            double vol5 = 0; for (int i = n - 6; i < n - 1; i++) vol5 += bars[i].Volume; vol5 /= 5.0;
            r.ShrinkRatio = vol5 > 0 ? bars[n - 1].Volume / vol5 : 1;

            // Compares with the close 20 bars back, the same offset as the benchmark's
            // ib.Count-21, so both returns span the same number of bars.
            if (n > 21 && bars[n - 21].Close > 0)
            {
                r.Ret20 = (r.Price - bars[n - 21].Close) / bars[n - 21].Close * 100.0;
                r.RelStrength = r.Ret20 - bench20;
            }

            double[] cl = new double[n]; for (int i = 0; i < n; i++) cl[i] = bars[i].Close;
            double[] dif, dea, hist; Indicators.Macd(cl, 12, 26, 9, out dif, out dea, out hist);
            // A cross means DIF minus DEA changed side between the last two bars. Equality on the
            // previous bar counts as the prior side, so a touch followed by separation is still
            // reported as a fresh cross.
            double dif1 = dif[n - 1], dea1 = dea[n - 1], dif0 = n > 1 ? dif[n - 2] : dif1, dea0 = n > 1 ? dea[n - 2] : dea1;
            bool cross_up = dif0 <= dea0 && dif1 > dea1, cross_dn = dif0 >= dea0 && dif1 < dea1;
            r.MacdText = cross_up ? "刚金叉" : cross_dn ? "刚死叉" : (dif1 > dea1 ? (dif1 > 0 ? "多头" : "弱多头") : (dif1 < 0 ? "空头" : "弱空头"));

            // Starts at 50 and applies one branch per factor group. For example: bull +22, rising
            // MA20 +10, 2% above MA20 +10, volume ratio 0.6 near MA20 +12, fresh golden cross +10
            // and 6% ahead of the benchmark +12. That sums to 126, which is clamped to 100.
            double score = 50; var reasons = new List<string>();
            if (bull) { score += 22; reasons.Add("均线多头排列"); } else if (bear) { score -= 25; reasons.Add("均线空头排列"); }
            else if (r.Ma5 > r.Ma20) { score += 8; reasons.Add("短期均线在上"); } else { score -= 8; reasons.Add("短期均线在下"); }
            if (r.Ma20Slope > 0) { score += 10; reasons.Add("20日线向上"); } else if (r.Ma20Slope < 0) { score -= 12; reasons.Add("20日线向下"); } else reasons.Add("20日线走平");
            if (r.Ma20Dist > 8) { score -= 6; reasons.Add("偏离20日线+" + r.Ma20Dist.ToString("F1") + "%(偏高)"); }
            else if (r.Ma20Dist > 0) { score += 10; reasons.Add("站上20日线+" + r.Ma20Dist.ToString("F1") + "%"); }
            else if (r.Ma20Dist > -3) { score += 6; reasons.Add("贴近20日线" + r.Ma20Dist.ToString("F1") + "%(回踩)"); }
            else { score -= 15; reasons.Add("跌破20日线" + r.Ma20Dist.ToString("F1") + "%"); }
            // The volume branches are tested in order. A ratio of 0.6 with Ma20Dist outside the
            // -3..6 band falls through to the plain shrink bonus of +4. A ratio of 1.7 on a down
            // day takes only the -15 penalty.
            if (r.ShrinkRatio <= 0.65 && r.Ma20Dist > -3 && r.Ma20Dist < 6) { score += 12; reasons.Add("缩量回踩(量" + (r.ShrinkRatio * 100).ToString("F0") + "%)"); }
            else if (r.ShrinkRatio > 1.6 && r.ChangePct < 0) { score -= 15; reasons.Add("放量下跌"); }
            else if (r.ShrinkRatio > 1.5 && r.ChangePct > 1.0) { score += 8; reasons.Add("放量上攻"); }
            else if (r.ShrinkRatio <= 0.8) { score += 4; reasons.Add("缩量"); }
            if (cross_up) { score += 10; reasons.Add("MACD刚金叉"); } else if (cross_dn) { score -= 12; reasons.Add("MACD刚死叉"); }
            else if (dif1 > dea1 && dif1 > 0) { score += 6; reasons.Add("MACD多头"); } else if (dif1 < dea1 && dif1 < 0) { score -= 6; reasons.Add("MACD空头"); }
            if (r.RelStrength > 5) { score += 12; reasons.Add("跑赢沪深300 " + r.RelStrength.ToString("F1") + "%"); }
            else if (r.RelStrength > 0) { score += 5; reasons.Add("略强于大盘"); }
            else if (r.RelStrength > -5) { score -= 4; reasons.Add("略弱于大盘"); }
            else { score -= 12; reasons.Add("跑输沪深300 " + r.RelStrength.ToString("F1") + "%"); }
            // Clamping to 0..100 happens before the chan step, and the score is not changed
            // afterwards. The verdict thresholds below compare the unrounded clamped value.
            if (score < 0) score = 0; if (score > 100) score = 100;
            r.Score = (int)Math.Round(score); r.Reasons = reasons; r.ReasonText = string.Join(" · ", reasons.ToArray());

            // 缠论放最后: 结论 = 趋势为底, 缠论买点用来升档. 不再"缠论优先"一刀切——
            // 否则均线空头里的买点(买在下跌中继)会反过来抹掉买点信号.
            if (withChan)
            {
                // Uses a 60-day window instead of 45 and a single daily level. When no signal is
                // found, the chan fields keep their previous values, so a row can keep an earlier
                // ChanLevel. Exceptions are logged and the verdict logic still runs.
                try
                {
                    var eng = new ChanEngine();
                    ChanResult res = eng.Compute(Slice(bars, endIdx), r.Code, "日线");
                    if (res != null && res.Bars.Count > 0)
                    {
                        int lastIdx = res.Bars.Count - 1;
                        DateTime lastTime = res.Bars[lastIdx].Time.Date;
                        Signal best = null; double bestAge = 999;
                        for (int i = res.Signals.Count - 1; i >= 0; i--)
                        {
                            var s = res.Signals[i];
                            int barIdx = res.IndexOfBar(s.Time);
                            if (barIdx < 0) continue;
                            double age = (lastTime - res.Bars[barIdx].Time.Date).TotalDays;
                            if (age < 0) continue; if (age > 60) break;
                            if (age < bestAge) { bestAge = age; best = s; }
                        }
                        if (best != null)
                        {
                            r.ChanText = Signal.KindName(best.Kind) + " " + best.Time.ToString("MM-dd");
                            r.ChanAgeDays = bestAge;
                            bool isBuy = Signal.IsBuy(best.Kind);
                            r.ChanKind = isBuy ? "买" : "卖";
                            // Sells always map to -1 here; in this document -2 is only produced by
                            // FillChan.
                            r.ChanLevel = isBuy ? (bestAge <= 3 ? 2 : 1) : -1;
                        }
                        var zs = res.LastZhongShu();
                        if (zs != null && zs.ZD > 0)
                        {
                            double last = res.Bars[lastIdx].Close;
                            string pos = last > zs.ZG ? "中枢上方" + ((last - zs.ZG) / zs.ZG * 100).ToString("F1") + "%"
                                : (last < zs.ZD ? "中枢下方" + ((zs.ZD - last) / zs.ZD * 100).ToString("F1") + "%" : "中枢内");
                            r.ZsText = zs.ZD.ToString("F2") + "~" + zs.ZG.ToString("F2") + " " + pos;
                        }
                    }
                }
                catch (Exception e) { ErrLog.Note("EtfScan", e); }
            }

            // The trend score sets the base and chan buy points only lift it. A buy under a bear
            // alignment is held at neutral. Sells place the verdict in score bands. With no chan
            // level, the score alone picks one of five bands, so a score of 65 gives 偏强结构.
            bool isBear = r.TrendText == "空头排列";
            if (r.ChanLevel == 2)
            {
                if (isBear) { r.Verdict = "中性"; reasons.Add("缠论买点但均线空头(逆势, 不动)"); }
                else { r.Verdict = "强势结构"; reasons.Add("★缠论买点(" + r.ChanText + ")"); }
            }
            else if (r.ChanLevel == 1)
            {
                if (isBear) { r.Verdict = "中性"; reasons.Add("缠论买点但已过" + (int)r.ChanAgeDays + "天且空头"); }
                else { r.Verdict = score >= 58 ? "强势结构" : "偏强结构"; reasons.Add("缠论买点(" + r.ChanText + ", 已过" + (int)r.ChanAgeDays + "天)"); }
            }
            else if (r.ChanLevel == -1)
            { r.Verdict = score >= 58 ? "偏弱结构" : "弱势结构"; reasons.Add("★大级别缠论卖点(" + r.ChanText + ")"); }
            else if (r.ChanLevel == -2)
            {
                // A small-level sell still allows 偏强结构 when the trend score is 72 or more.
                if (score >= 72) { r.Verdict = "偏强结构"; reasons.Add("小级别卖点(" + r.ChanText + "), 大级别未转弱"); }
                else if (score >= 58) { r.Verdict = "偏弱结构"; reasons.Add("小级别卖点(" + r.ChanText + ")"); }
                else { r.Verdict = "弱势结构"; reasons.Add("小级别卖点+趋势已弱(" + r.ChanText + ")"); }
            }
            else
            {
                if (score >= 72) r.Verdict = "强势结构"; else if (score >= 58) r.Verdict = "偏强结构";
                else if (score >= 42) r.Verdict = "中性"; else if (score >= 30) r.Verdict = "偏弱结构"; else r.Verdict = "弱势结构";
                reasons.Add("无缠论信号, 按趋势判定");
            }
            // Rebuilt because the verdict reasons were appended to the same list after the first
            // join.
            r.ReasonText = string.Join(" · ", reasons.ToArray());
            return r;
        }

        /// <summary>
        /// Copies bars 0..end inclusive, clipped to the list length, so the engine sees no bar
        /// after endIdx.
        /// </summary>
        static List<Bar> Slice(List<Bar> bars, int end)
        {
            var o = new List<Bar>(end + 1);
            for (int i = 0; i <= end && i < bars.Count; i++) o.Add(bars[i]);
            return o;
        }

        /// <summary>
        /// Simple average of the closes over the n bars before endExclusive. It returns 0 when
        /// there are fewer than n, which the slope and distance code treat as unavailable.
        /// </summary>
        static double Ma(List<Bar> bars, int endExclusive, int n)
        {
            if (endExclusive < n) return 0;
            double s = 0; for (int i = endExclusive - n; i < endExclusive; i++) s += bars[i].Close;
            return s / n;
        }
    }
}
