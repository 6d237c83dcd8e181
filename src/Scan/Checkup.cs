/*
 * Builds a stock health-check report out of live quote data, chan-engine signals on five K-line
 * periods, main-fund flow and the position within the last 60 daily bars, then scores it out of
 * 100. Analyze fills one Report in a fixed order: quote, per-period signals, cross-period
 * resonance, fund flow, daily position, and finally risks, score and notes. The later steps only
 * read fields the earlier ones set, so that order must be kept. Each fetch sits in its own try
 * block, so a failure leaves defaults such as HasQuote false or Pos60 at -1 plus an error or note.
 * ToText renders a finished Report as plain text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 个股体检：把本地已有的行情/缠论/资金数据整理成一份报告，并给出一个
    /// 0~100 的总分。
    /// </summary>
    public static class Checkup
    {
        /// <summary>
        /// Result for one period. A non-empty Err marks a period that failed for one of three
        /// reasons: no bars, fewer than 30 bars, or an engine exception. Otherwise Signals holds at
        /// most the last five entries of the engine's signal list.
        /// </summary>
        public class PeriodInfo
        {
            public string PeriodName = "";
            public int BarCount = 0;
            public string BarRange = "";
            public List<Signal> Signals = new List<Signal>();
            public string Err = "";
        }

        /// <summary>
        /// One scoring row. Max 0 marks a deduction row, and ToText prints such a row with a
        /// negative Got and no full-mark column.
        /// </summary>
        public class ScoreItem
        {
            public string Group = "";     // 技术面 / 资金面 / 位置面 / ...
            public string Name = "";      // 信号名
            public int Got = 0;           // 得分
            public int Max = 0;           // 满分
            public string Reason = "";    // 为什么扣/加
        }

        /// <summary>
        /// Aggregate filled by Analyze. Several defaults mean "unknown": HasQuote and HasFund
        /// false, Pos60 and the Ma fields -1, which scoring and rendering test before they use the
        /// values.
        /// </summary>
        public class Report
        {
            public string Code = "";
            public string Name = "";
            public double Price = 0;
            public double PreClose = 0;
            public double ChangePct = 0;
            public double High = 0, Low = 0, Open = 0;
            public double Amount = 0;
            public bool HasQuote = false;

            // 资金
            public bool HasFund = false;
            public double MainNet = 0, MainPct = 0;
            public double SuperNet = 0, BigNet = 0, MidNet = 0, SmallNet = 0;

            // 各周期
            public List<PeriodInfo> Periods = new List<PeriodInfo>();

            // 共振
            public List<string> Resonance = new List<string>();

            // 位置
            public double Pos60 = -1;        // 近60日价格分位 0~1（0=最低, 1=最高）
            /// <summary>
            /// Highest high and lowest low over the last 60 daily bars, or over all of them when
            /// fewer were returned.
            /// </summary>
            public double High60 = 0, Low60 = 0;
            public double DistHigh60 = 0;    // 距近60日高点 %
            /// <summary>
            /// These stay at -1 when fewer than 21 daily bars arrive or the position step throws,
            /// so callers check Ma20 &gt; 0.
            /// </summary>
            public double Ma5 = -1, Ma10 = -1, Ma20 = -1;
            /// <summary>
            /// Percent change of the last daily close against the close 5 and 20 bars earlier.
            /// </summary>
            public double Chg5 = 0, Chg20 = 0;

            // 风险
            public List<string> Risks = new List<string>();
            /// <summary>
            /// Collects fetch-failure messages during Analyze, then the summary lines appended by
            /// BuildNotes.
            /// </summary>
            public List<string> Notes = new List<string>();

            // 总分
            public int TotalScore = 0;
            /// <summary>
            /// Fixed at 100; BuildScore clamps against the literal 100, not this field.
            /// </summary>
            public int MaxScore = 100;
            public string Level = "";
            public List<ScoreItem> Scores = new List<ScoreItem>();

            /// <summary>
            /// Set only for an empty code, in which case no other field is filled.
            /// </summary>
            public string Err = "";
        }

        /// <summary>查的周期</summary>
        public static readonly Period[] CheckPeriods =
            { Period.Day, Period.M60, Period.M30, Period.M15, Period.M5 };

        /// <summary>生成一份完整体检报告。</summary>
        public static Report Analyze(string code, string name, Action<string> log)
        {
            // Name starts as the caller's value and is replaced by the quote's name only when it
            // is empty.
            Report rep = new Report();
            rep.Code = code;
            rep.Name = name;
            // Null or empty code returns right away with only Code, Name and Err set.
            if (string.IsNullOrEmpty(code)) { rep.Err = "代码为空"; return rep; }

            // ---------- 实时行情 ----------
            try
            {
                if (log != null) log("取实时行情 ...");
                // A single code is requested and looked up under the same key, so a missing entry
                // or Valid false just leaves HasQuote false.
                var m = MarketData.GetQuotes(new List<string> { code });
                Quote q;
                if (m != null && m.TryGetValue(code, out q) && q.Valid)
                {
                    rep.HasQuote = true;
                    rep.Price = q.Price;
                    rep.PreClose = q.PreClose;
                    rep.ChangePct = q.ChangePct;
                    rep.Open = q.Open; rep.High = q.High; rep.Low = q.Low;
                    rep.Amount = q.Amount;
                    if (string.IsNullOrEmpty(rep.Name)) rep.Name = q.Name;
                }
            }
            catch (Exception ex) { rep.Notes.Add("实时行情取不到(" + ex.GetType().Name + ")"); }

            // ---------- 各周期 ----------
            foreach (Period p in CheckPeriods)
            {
                // A PeriodInfo is created for each period, including those that fail, so the
                // report shows the reason.
                PeriodInfo pi = new PeriodInfo();
                pi.PeriodName = Periods.Name(p);
                try
                {
                    if (log != null) log("分析 " + pi.PeriodName + " ...");
                    int n = Periods.DefaultLimit(p);
                    List<Core.Bar> bars = MarketData.GetKline(code, p, n);
                    // Under 30 bars counts as unusable. The entry is added here and the loop
                    // continues, which skips the Add at the end, so the period is not added twice.
                    if (bars == null || bars.Count < 30)
                    {
                        pi.Err = bars == null ? "取不到K线" : "K线太少(" + bars.Count + "根)";
                        rep.Periods.Add(pi);
                        continue;
                    }
                    pi.BarCount = bars.Count;
                    pi.BarRange = bars[0].Time.ToString("MM-dd") + " ~ " + bars[bars.Count - 1].Time.ToString("MM-dd HH:mm");

                    // A new engine is made for each period, so no engine state carries from one
                    // period to the next.
                    ChanEngine eng = new ChanEngine();
                    ChanResult r = eng.Compute(bars, code, pi.PeriodName);
                    if (r != null && r.Signals != null)
                    {
                        // 只留最近5个信号
                        int start = Math.Max(0, r.Signals.Count - 5);
                        for (int i = start; i < r.Signals.Count; i++)
                        {
                            pi.Signals.Add(r.Signals[i]);
                        }
                    }
                }
                catch (Exception ex) { pi.Err = "引擎出错: " + ex.Message; }
                // Every period in CheckPeriods ends with exactly one entry, so Periods keeps the
                // CheckPeriods order: Day, M60, M30, M15, M5.
                rep.Periods.Add(pi);
            }

            // ---------- 共振 ----------
            rep.Resonance = FindResonance(rep.Periods);

            // ---------- 资金 ----------
            try
            {
                if (log != null) log("取主力资金 ...");
                string err;
                // A note is added only when the code is missing from the result and err is
                // non-empty. Otherwise a miss leaves HasFund false silently.
                var fm = FundFlow.Fetch(new List<string> { code }, out err);
                FundFlow.Flow f;
                if (fm != null && fm.TryGetValue(code, out f))
                {
                    rep.HasFund = true;
                    rep.MainNet = f.MainNet;
                    rep.MainPct = f.MainPct;
                    rep.SuperNet = f.SuperNet;
                    rep.BigNet = f.BigNet;
                    rep.MidNet = f.MidNet;
                    rep.SmallNet = f.SmallNet;
                }
                else if (!string.IsNullOrEmpty(err)) rep.Notes.Add("资金流取不到: " + err);
            }
            catch (Exception ex) { rep.Notes.Add("资金流取不到(" + ex.GetType().Name + ")"); }

            // ---------- 位置 ----------
            try
            {
                if (log != null) log("算位置 ...");
                // 日线取70根，区间按最近60根算
                List<Core.Bar> dayBars = MarketData.GetKline(code, Period.Day, 70);
                // At least 21 bars are needed so that indexes n-20 and n-21 below are valid.
                // Seventy are requested, but only the last 60 set the range.
                if (dayBars != null && dayBars.Count >= 21)
                {
                    int n = dayBars.Count;
                    double hh = double.MinValue, ll = double.MaxValue;
                    // Example: low 10, high 14 and last close 13 give Pos60 = 3/4 = 0.75 and
                    // DistHigh60 = -1/14*100 ≈ -7.1%.
                    for (int i = Math.Max(0, n - 60); i < n; i++)
                    {
                        if (dayBars[i].High > hh) hh = dayBars[i].High;
                        if (dayBars[i].Low < ll) ll = dayBars[i].Low;
                    }
                    rep.High60 = hh; rep.Low60 = ll;
                    double lastClose = dayBars[n - 1].Close;
                    // A flat range (high equals low) leaves Pos60 at -1, which later shows as
                    // "cannot compute".
                    if (hh > ll) rep.Pos60 = (lastClose - ll) / (hh - ll);
                    if (hh > 0) rep.DistHigh60 = (lastClose - hh) / hh * 100;

                    double s5 = 0, s10 = 0, s20 = 0;
                    // Simple averages of the last 5, 10 and 20 daily closes.
                    for (int i = n - 5; i < n; i++) s5 += dayBars[i].Close;
                    for (int i = n - 10; i < n; i++) s10 += dayBars[i].Close;
                    for (int i = n - 20; i < n; i++) s20 += dayBars[i].Close;
                    rep.Ma5 = s5 / 5; rep.Ma10 = s10 / 10; rep.Ma20 = s20 / 20;
                    // Index n-6 is five bars before the last one. A close of 10 there and 11 now
                    // gives Chg5 = +10%.
                    if (n >= 6 && dayBars[n - 6].Close > 0) rep.Chg5 = (lastClose / dayBars[n - 6].Close - 1) * 100;
                    if (n >= 21 && dayBars[n - 21].Close > 0) rep.Chg20 = (lastClose / dayBars[n - 21].Close - 1) * 100;
                }
            }
            catch { }

            // ---------- 风险 ----------
            rep.Risks = FindRisks(rep);

            // ---------- 总分 ----------
            BuildScore(rep);

            // Risks and score are built only after every field is filled. BuildNotes adds its
            // lines after any failure notes from the fetch steps.
            BuildNotes(rep);
            return rep;
        }

        /// <summary>
        /// 技术面 35 + 资金面 25 + 位置面 20 + 涨幅面 20 计分，再按风险扣分，
        /// 结果限制在 0~100。
        /// </summary>
        private static void BuildScore(Report r)
        {
            // Positive slot maxima sum to 100 (15+10+10+10+10+5+20+20). Deductions then subtract,
            // and the clamp below keeps the result in 0..100.
            int got = 0;

            // (15) 多周期共振
            if (r.Resonance.Count > 0)
            {
                // Direction is taken from the prefix of the strings FindResonance builds, so those
                // prefixes must stay the same in both places.
                bool hasBuy = false, hasSell = false;
                foreach (string res in r.Resonance)
                {
                    if (res.StartsWith("买入")) hasBuy = true;
                    if (res.StartsWith("卖出")) hasSell = true;
                }
                // Buy-only resonance gets 15, sell-only gets 0, and mixed directions get 5.
                if (hasBuy && !hasSell) { got += 15; r.Scores.Add(Mk("技术面", "多周期共振", 15, 15, "多个周期同一时段同时出现买点")); }
                else if (hasSell && !hasBuy) { r.Scores.Add(Mk("技术面", "多周期共振", 0, 15, "多个周期同时出现卖点")); }
                else { got += 5; r.Scores.Add(Mk("技术面", "多周期共振", 5, 15, "买卖信号同时出现，方向不一致")); }
            }
            else r.Scores.Add(Mk("技术面", "多周期共振", 0, 15, "近3天内没有两个周期共振"));

            // (10) 最新信号：是买点才给分
            Signal latest = null;
            string latestPeriod = "";
            // Picks the newest signal across all periods. The strict > comparison means a tie
            // keeps the period visited first, the longer one in CheckPeriods order.
            foreach (PeriodInfo p in r.Periods)
            {
                foreach (Signal s in p.Signals)
                {
                    if (latest == null || s.Time > latest.Time) { latest = s; latestPeriod = p.PeriodName; }
                }
            }
            if (latest == null) r.Scores.Add(Mk("技术面", "最新信号", 0, 10, "各周期近期都没有信号"));
            else
            {
                bool isBuy = Signal.IsBuy(latest.Kind);
                if (isBuy) got += 10;
                r.Scores.Add(Mk("技术面", "最新信号", isBuy ? 10 : 0, 10,
                    latestPeriod + " 在 " + latest.Time.ToString("MM-dd HH:mm") + " 出了 " + Signal.KindName(latest.Kind)));
            }

            // (10) 背驰：底背驰才给分
            string divText = "";
            bool bottomDiv = false;
            // Each divergence match overwrites the last, so the result is the last match in the
            // last period that has one, the shortest period. It is not necessarily the newest by
            // time.
            foreach (PeriodInfo p in r.Periods)
            {
                foreach (Signal s in p.Signals)
                {
                    string kindName = Signal.KindName(s.Kind);
                    if (kindName.IndexOf("背驰") >= 0)
                    {
                        divText = p.PeriodName + " " + s.Time.ToString("MM-dd") + " " + kindName;
                        bottomDiv = kindName.IndexOf("底背驰") >= 0;
                    }
                }
            }
            if (divText.Length == 0) r.Scores.Add(Mk("技术面", "背驰", 0, 10, "近期没有背驰信号"));
            else
            {
                if (bottomDiv) got += 10;
                r.Scores.Add(Mk("技术面", "背驰", bottomDiv ? 10 : 0, 10, divText));
            }

            // (10) 资金：主力净流入且明显时
            double pct = r.MainPct;
            // MainPct bands: >= 8 gives 10, 3..8 gives 8, 0..3 gives 5, -3..0 gives 3, and -3 or
            // lower gives 0. For example 4.2% falls in the 8-point band.
            if (r.HasFund)
            {
                if (pct >= 8) { got += 10; r.Scores.Add(Mk("资金面", "主力净占比", 10, 10, "净占比 " + pct.ToString("F1") + "%，主力大举进场")); }
                else if (pct >= 3) { got += 8; r.Scores.Add(Mk("资金面", "主力净占比", 8, 10, "净占比 " + pct.ToString("F1") + "%，主力在进")); }
                else if (pct >= 0) { got += 5; r.Scores.Add(Mk("资金面", "主力净占比", 5, 10, "净占比 " + pct.ToString("F1") + "%，小幅流入")); }
                else if (pct > -3) { got += 3; r.Scores.Add(Mk("资金面", "主力净占比", 3, 10, "净占比 " + pct.ToString("F1") + "%，小幅流出")); }
                else { r.Scores.Add(Mk("资金面", "主力净占比", 0, 10, "净占比 " + pct.ToString("F1") + "%，主力在出")); }
            }
            else r.Scores.Add(Mk("资金面", "主力资金", 0, 10, "取不到数据"));

            // (10) 超大单 + (5) 大单
            if (r.HasFund)
            {
                // A positive super-large net gives 10. Zero, or an outflow smaller than
                // 10,000,000, gives 5, and anything at or below that gives 0.
                int sg = r.SuperNet > 0 ? 10 : (r.SuperNet > -10000000 ? 5 : 0);
                got += sg;
                r.Scores.Add(Mk("资金面", "超大单", sg, 10,
                    (r.SuperNet >= 0 ? "净流入 " : "净流出 ") + FundFlow.Money(Math.Abs(r.SuperNet)).TrimStart('+')));

                // Large orders score only on a strictly positive net. Zero scores nothing.
                int bg = (r.BigNet > 0) ? 5 : 0;
                got += bg;
                r.Scores.Add(Mk("资金面", "大单", bg, 5,
                    (r.BigNet >= 0 ? "净流入 " : "净流出 ") + FundFlow.Money(Math.Abs(r.BigNet)).TrimStart('+')));
            }

            // (20) 位置：60日区间低位
            double pos = r.Pos60;
            {
                int got2 = 0;
                // A negative pos means the range was not computed. Bands: under 0.3 gives 20,
                // under 0.5 gives 14, under 0.7 gives 8, under 0.85 gives 4, and the rest gives 1,
                // so 0.42 scores 14.
                if (pos < 0) r.Scores.Add(Mk("位置面", "60日区间", 0, 20, "算不出"));
                else
                {
                    // 低位最好
                    if (pos < 0.3) got2 = 20;
                    else if (pos < 0.5) got2 = 14;
                    else if (pos < 0.7) got2 = 8;
                    else if (pos < 0.85) got2 = 4;
                    else got2 = 1;
                    r.Scores.Add(Mk("位置面", "60日区间", got2, 20, string.Format("{0:F0}% 位置（0%=区间最低）", pos * 100)));
                }
                got += got2;

                // (20) 不追高：涨幅不能太大
                int got3 = 0;
                if (!r.HasQuote) r.Scores.Add(Mk("涨幅面", "今日涨跌", 0, 20, "没有实时行情"));
                else
                {
                    // 按今日涨跌分档，平盘(-1~1%)这一档最高
                    double chg = r.ChangePct;
                    string msg;
                    // Today's change bands: -1..1 gives 20, -5..-1 gives 16, 1..3 gives 12, 3..5
                    // gives 6, above 5 gives 2, and below -5 gives 0. For example +2.3% scores 12.
                    if (chg >= -1 && chg <= 1) { got3 = 20; msg = "平盘（回测里最稳的一档）"; }
                    else if (chg >= -5 && chg < -1) { got3 = 16; msg = "小幅回踩"; }
                    else if (chg > 1 && chg <= 3) { got3 = 12; msg = "小幅上涨"; }
                    else if (chg > 3 && chg <= 5) { got3 = 6; msg = "涨幅偏大（回测里明显变差）"; }
                    else if (chg > 5) { got3 = 2; msg = "涨幅过大（追高风险）"; }
                    else { got3 = 0; msg = "跌超 5%（回测里最差的一档）"; }
                    r.Scores.Add(Mk("涨幅面", "今日涨跌", got3, 20, (chg >= 0 ? "+" : "") + chg.ToString("F2") + "%  " + msg));
                }
                got += got3;

                // 扣分：跌破20日线
                if (r.Ma20 > 0 && r.Price > 0 && r.Price < r.Ma20 * 0.95)
                {
                    // Triggers when the price is more than 5% below MA20. With MA20 at 10 and
                    // price 9.4 this records -6.0% and subtracts 10.
                    got -= 10;
                    r.Scores.Add(Mk("扣分", "跌破20日线", -10, 0, ((r.Price - r.Ma20) / r.Ma20 * 100).ToString("F1") + "%（趋势破坏）"));
                }
                // 扣分：主力大幅净流出
                if (r.HasFund && r.MainPct <= -8)
                {
                    // The same -8% threshold is used in FindRisks, so this deduction always comes
                    // with a matching risk line.
                    got -= 10;
                    r.Scores.Add(Mk("扣分", "主力大幅流出", -10, 0, "净占比 " + r.MainPct.ToString("F1") + "%"));
                }
                // 扣分：振幅异常
                if (r.HasQuote && r.PreClose > 0 && r.High > r.Low)
                {
                    // Amplitude is measured against the previous close. High 10.5, low 9.5 and
                    // pre-close 10 give 10%, which is over 9 and costs 5.
                    double amp = (r.High - r.Low) / r.PreClose * 100;
                    if (amp > 9) { got -= 5; r.Scores.Add(Mk("扣分", "振幅过大", -5, 0, amp.ToString("F1") + "%（分歧剧烈）")); }
                }
                // 扣分：近5日涨太多
                if (r.Chg5 > 20)
                {
                    // Uses the same >20% threshold as the strongest five-day risk line in
                    // FindRisks.
                    got -= 8;
                    r.Scores.Add(Mk("扣分", "近5日涨太多", -8, 0, "+" + r.Chg5.ToString("F1") + "%"));
                }
            }

            // Deductions can push the sum below zero, so it is clamped before the level is chosen.
            if (got < 0) got = 0;
            if (got > 100) got = 100;
            r.TotalScore = got;

            // Level bands over the clamped total: 80, 65, 50 and 35 are the lower bounds.
            if (r.TotalScore >= 80) r.Level = "数据面很强";
            else if (r.TotalScore >= 65) r.Level = "数据面偏强";
            else if (r.TotalScore >= 50) r.Level = "数据面一般";
            else if (r.TotalScore >= 35) r.Level = "数据面偏弱";
            else r.Level = "数据面弱";
        }

        /// <summary>
        /// Small factory that keeps the many Scores.Add calls on one line each.
        /// </summary>
        private static ScoreItem Mk(string group, string name, int got, int max, string reason)
        {
            return new ScoreItem { Group = group, Name = name, Got = got, Max = max, Reason = reason };
        }

        private static int TECH_MAX_SLOT(int x) { return x; }

        /// <summary>
        /// Finds times where at least two periods gave a same-direction signal within the last
        /// three days. It returns one line per matching hour bucket, with buys and sells kept in
        /// separate maps.
        /// </summary>
        private static List<string> FindResonance(List<PeriodInfo> ps)
        {
            List<string> outList = new List<string>();
            // 按时间分桶
            Dictionary<string, List<string>> buyMap = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> sellMap = new Dictionary<string, List<string>>();
            foreach (PeriodInfo p in ps)
            {
                foreach (Signal s in p.Signals)
                {
                    // The age is measured from DateTime.Now, so the same report data can resonate
                    // or not depending on when it runs.
                    if ((DateTime.Now - s.Time).TotalDays > 3) continue;
                    bool buy = Signal.IsBuy(s.Kind);
                    // The bucket key is cut to the hour, so a 60-minute signal and a 15-minute
                    // signal in the same clock hour of the same day share a bucket.
                    string key = s.Time.ToString("yyyyMMddHH");
                    Dictionary<string, List<string>> map = buy ? buyMap : sellMap;
                    List<string> lst;
                    if (!map.TryGetValue(key, out lst)) { lst = new List<string>(); map[key] = lst; }
                    // A period is listed once per bucket even if it has several signals in that
                    // hour, so the count below is a count of distinct periods.
                    if (!lst.Contains(p.PeriodName)) lst.Add(p.PeriodName);
                }
            }
            foreach (var kv in buyMap)
            {
                if (kv.Value.Count >= 2) outList.Add("买入共振：" + string.Join(" + ", kv.Value.ToArray()));
            }
            foreach (var kv in sellMap)
            {
                if (kv.Value.Count >= 2) outList.Add("卖出共振：" + string.Join(" + ", kv.Value.ToArray()));
            }
            return outList;
        }

        /// <summary>
        /// Builds warning lines from thresholds. It returns an empty list when there is neither a
        /// quote nor a computed position.
        /// </summary>
        private static List<string> FindRisks(Report r)
        {
            List<string> w = new List<string>();
            if (!r.HasQuote && r.Pos60 < 0) return w;

            // Pos60 at -1 never reaches these thresholds, so a missing range adds no warning.
            if (r.Pos60 >= 0.95) w.Add("已在近60日最高区（" + (r.Pos60 * 100).ToString("F0") + "% 位置）");
            else if (r.Pos60 >= 0.85) w.Add("接近近60日高位（" + (r.Pos60 * 100).ToString("F0") + "% 位置）");
            // Chg5 defaults to 0, so without daily data neither five-day warning fires.
            if (r.Chg5 > 20) w.Add("近5日已涨 " + r.Chg5.ToString("F1") + "%（短期涨幅大）");
            else if (r.Chg5 > 12) w.Add("近5日已涨 " + r.Chg5.ToString("F1") + "%（涨幅偏大）");
            if (r.HasQuote && r.ChangePct > 5) w.Add("今日已涨 " + r.ChangePct.ToString("F1") + "%");
            if (r.Ma20 > 0 && r.Price > 0 && r.Price < r.Ma20 * 0.95) w.Add("跌破20日线 " + ((r.Price - r.Ma20) / r.Ma20 * 100).ToString("F1") + "%（趋势破坏）");
            if (r.HasFund && r.MainPct <= -8) w.Add("主力大幅净流出（占比 " + r.MainPct.ToString("F1") + "%）");
            else if (r.HasFund && r.MainPct <= -3) w.Add("主力净流出（占比 " + r.MainPct.ToString("F1") + "%）");
            if (r.HasQuote && r.PreClose > 0 && r.High > r.Low)
            {
                double amp = (r.High - r.Low) / r.PreClose * 100;
                if (amp > 9) w.Add("今日振幅 " + amp.ToString("F1") + "%（分歧剧烈）");
            }
            return w;
        }

        private static void BuildNotes(Report r)
        {
            if (r.Pos60 >= 0) r.Notes.Add("近60日区间位置：" + (r.Pos60 * 100).ToString("F0") + "%（0=最低, 100=最高）");
            // Skipped when the value is within 0.01 of zero, which covers both a close right at
            // the 60-day high and the default when position was not computed.
            if (Math.Abs(r.DistHigh60) > 0.01) r.Notes.Add("距近60日高点：" + r.DistHigh60.ToString("F1") + "%");
            if (r.Ma20 > 0 && r.Price > 0)
            {
                double dev = (r.Price - r.Ma20) / r.Ma20 * 100;
                r.Notes.Add("相对20日线：" + (dev >= 0 ? "+" : "") + dev.ToString("F1") + "%");
            }
            // 各周期摘要
            bool anyBuy = false;
            foreach (PeriodInfo p in r.Periods)
            {
                // Set when any period has any signal, of either direction. The note is added only
                // when every period is empty.
                if (p.Signals.Count > 0) { anyBuy = true; break; }
            }
            if (!anyBuy) r.Notes.Add("各周期近期都没有新信号");
        }

        /// <summary>
        /// Renders the report as text sections in this order: header and quote, score rows,
        /// per-period signals, fund flow, position, risks, then a closing disclaimer.
        /// </summary>
        public static string ToText(Report r)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(r.Name + "  " + r.Code);
            if (r.HasQuote)
            {
                sb.AppendLine(string.Format("现价 {0:F2}   {1}{2:F2}%   成交额 {3}", r.Price, r.ChangePct >= 0 ? "+" : "", r.ChangePct, FundFlow.Money(r.Amount)));
            }
            sb.AppendLine();

            // ---------- 总分 ----------
            sb.AppendLine("【数据面评分 " + r.TotalScore + "/100  " + r.Level + "】");
            foreach (ScoreItem si in r.Scores)
            {
                // Deduction rows (Max 0) print only the signed points. Normal rows print got/max.
                if (si.Max == 0)
                    sb.AppendLine(string.Format("  {0,-12} {1,4} 分   {2}", si.Name, si.Got, si.Reason));
                else
                    sb.AppendLine(string.Format("  {0,-12} {1,4}/{2,-3} 分  {3}", si.Name, si.Got, si.Max, si.Reason));
            }
            sb.AppendLine();

            sb.AppendLine("【技术面】");
            foreach (PeriodInfo p in r.Periods)
            {
                // Err is checked before Signals, so a period whose engine threw shows its error,
                // not its signals.
                if (p.Err.Length > 0) { sb.AppendLine("  " + p.PeriodName + "：" + p.Err); }
                else if (p.Signals.Count == 0) { sb.AppendLine("  " + p.PeriodName + "：无信号"); }
                else
                {
                    sb.Append("  " + p.PeriodName + "：");
                    for (int i = 0; i < p.Signals.Count; i++)
                    {
                        Signal s = p.Signals[i];
                        if (i > 0) sb.Append(" / ");
                        sb.Append(s.Time.ToString("MM-dd HH:mm") + " " + Signal.KindName(s.Kind));
                    }
                    sb.AppendLine();
                }
            }
            sb.AppendLine();

            sb.AppendLine("【资金面】");
            if (r.HasFund)
            {
                sb.AppendLine("  主力 " + FundFlow.Money(r.MainNet) + "（占比 " + r.MainPct.ToString("F2") + "%）");
                sb.AppendLine("  超大单 " + FundFlow.Money(r.SuperNet) + " / 大单 " + FundFlow.Money(r.BigNet));
                sb.AppendLine("  中单 " + FundFlow.Money(r.MidNet) + " / 小单 " + FundFlow.Money(r.SmallNet));
            }
            else sb.AppendLine("  取不到");
            sb.AppendLine();

            sb.AppendLine("【位置面】");
            // Pos60 >= 0 implies at least 21 daily bars, so the MA and change fields printed here
            // are filled too.
            if (r.Pos60 >= 0)
            {
                sb.AppendLine(string.Format("  近60日区间 {0:F0}%   高点 {1:F2}  低点 {2:F2}", r.Pos60 * 100, r.High60, r.Low60));
                sb.AppendLine(string.Format("  距高点 {0:F1}%   MA5 {1:F2}  MA10 {2:F2}  MA20 {3:F2}", r.DistHigh60, r.Ma5, r.Ma10, r.Ma20));
                sb.AppendLine(string.Format("  近5日 {0}{1:F1}%   近20日 {2}{3:F1}%", r.Chg5 >= 0 ? "+" : "", r.Chg5, r.Chg20 >= 0 ? "+" : "", r.Chg20));
            }
            else sb.AppendLine("  算不出");
            sb.AppendLine();

            sb.AppendLine("【风险】");
            if (r.Risks.Count == 0) sb.AppendLine("  没命中风险条件");
            else foreach (string w in r.Risks) sb.AppendLine("  ⚠ " + w);
            sb.AppendLine();

            sb.AppendLine("（本体检把行情数据按固定规则打分汇总，不构成任何买卖建议）");
            return sb.ToString();
        }
    }
}
