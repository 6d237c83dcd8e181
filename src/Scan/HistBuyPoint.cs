/*
 * Backtests chan buy points for a watch list. For each stock and each named period it loads bars
 * and runs the chan engine. It takes the earliest buy signal dated between lookbackDays before
 * today and the last closed weekday. It then measures that signal's return to the latest daily
 * close on or before that day. Every stock–period pair adds a row, with Err naming the step that
 * stopped it, and rows are sorted by return, highest first.
 */
using System;
using System.Collections.Generic;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    // 监控名单里每只股 × 每个级别: 取回看窗口内最早的买点, 以最近已收盘日的日线收盘价回算收益.
    //   截止点 = 日线中 date<=最近收盘日 的最后一根, 取其 close.
    //   收益   = (截止 close - 买点价) / 买点价 × 100
    public static class HistBuyPoint
    {
        /// <summary>
        /// IsBuy is set to true for every row in Analyze. Ret and HoldDays stay 0 on error rows, so
        /// those rows sort among zero returns.
        /// </summary>
        public class Row
        {
            public string Code = "", Name = "", Period = "";
            public bool IsBuy;
            public DateTime FirstTime;
            public double FirstPrice;
            public int SigCount;
            public DateTime Cutoff;   // 拿出来做截止的那根日 K 的 Date
            public double CutoffPrice;
            public double Ret;
            public int HoldDays;      // 买点日到截止日之间的日 K 根数
            public string FirstKind = "", Err = "";
            public int BarCount;
        }

        public static List<Row> Analyze(List<WatchItem> watch, List<string> periods, int lookbackDays,
                                        Action<string> log)
        {
            var list = new List<Row>();
            if (watch == null || watch.Count == 0) return list;
            if (periods == null || periods.Count == 0) return list;
            // A lookback below 1 falls back to 20 days. The window starts that many calendar days
            // before today, so 20 days back from a Wednesday lands on a Thursday.
            if (lookbackDays < 1) lookbackDays = 20;

            DateTime windowFrom = DateTime.Now.Date.AddDays(-lookbackDays);
            int done = 0;
            foreach (var w in watch)
            {
                foreach (var pn in periods)
                {
                    done++;
                    // Progress is reported on every fifth pair out of a total of watch count ×
                    // period count.
                    if (log != null && done % 5 == 0) log("回算中 " + done + "/" + (watch.Count * periods.Count) + " ...");

                    var row = new Row { Code = w.Code, Name = w.Name, Period = pn, IsBuy = true };
                    var pd = PeriodOf(pn);
                    int lim = Periods.DefaultLimit(pd);
                    List<Bar> bars = null;
                    try { bars = MarketData.GetKline(w.Code, pd, lim); }
                    catch (Exception e) { row.Err = "取数失败:" + e.GetType().Name; }
                    if (bars == null || bars.Count < 20)
                    {
                        row.Err = "K线不足(" + (bars == null ? 0 : bars.Count) + "根)";
                        list.Add(row); continue;
                    }
                    row.BarCount = bars.Count;

                    ChanResult res;
                    try { var eng = new ChanEngine(); res = eng.Compute(bars, w.Code, pn); }
                    catch (Exception e) { row.Err = "引擎出错:" + e.Message; list.Add(row); continue; }
                    if (res == null || res.Signals == null || res.Signals.Count == 0)
                    { row.Err = "这段K线上没算出信号"; list.Add(row); continue; }

                    DateTime asOf = LastClosedDay(w.Code);

                    // 窗口内此级别时间最早的买点, 作为回算收益的起算点.
                    Signal first = null; int nBuy = 0;
                    foreach (var s in res.Signals)
                    {
                        if (!Signal.IsBuy(s.Kind)) continue;
                        // Signals outside the window are skipped, which includes signals dated on
                        // the current weekday before 15:00. Every in-window buy is counted in
                        // SigCount even though only the earliest one is used.
                        if (s.Time.Date < windowFrom || s.Time.Date > asOf) continue;
                        nBuy++;
                        if (first == null || s.Time < first.Time) first = s;
                    }
                    row.SigCount = nBuy;
                    if (first == null) { row.Err = "窗口内没有买点"; list.Add(row); continue; }
                    row.FirstTime = first.Time;
                    row.FirstPrice = first.Price;
                    row.FirstKind = Signal.KindName(first.Kind);

                    // 截止价: 从日线末尾反向扫, 第一根 date<=最近收盘日 的 close.
                    List<Bar> daily = null;
                    // The cutoff always comes from the last 60 daily bars, whatever the signal's
                    // period. A failed fetch is swallowed and ends up reported as no cutoff price.
                    try { daily = MarketData.GetKline(w.Code, Period.Day, 60); }
                    catch { }
                    double cutoffPrice = 0;
                    if (daily != null && daily.Count > 0)
                    {
                        for (int i = daily.Count - 1; i >= 0; i--)
                            if (daily[i].Time.Date <= asOf) { cutoffPrice = daily[i].Close; row.Cutoff = daily[i].Time.Date; break; }
                    }
                    if (cutoffPrice <= 0) { row.Err = "取不到截止价"; list.Add(row); continue; }
                    row.CutoffPrice = cutoffPrice;
                    // Example: a buy at 10.00 and a cutoff close of 10.80 give a Ret of 8.0.
                    row.Ret = (cutoffPrice - first.Price) / first.Price * 100;

                    if (daily != null)
                    {
                        // HoldDays is the index distance between the first daily bar on or after
                        // the buy date and the cutoff bar. For example, a buy on the bar at index
                        // 50 with the cutoff at 59 gives 9.
                        int i0 = -1, i1 = -1;
                        for (int i = 0; i < daily.Count; i++)
                        {
                            if (i0 < 0 && daily[i].Time.Date >= first.Time.Date) i0 = i;
                            if (daily[i].Time.Date <= row.Cutoff) i1 = i;
                        }
                        if (i0 >= 0 && i1 >= i0) row.HoldDays = i1 - i0;
                    }

                    list.Add(row);
                }
            }
            if (log != null) log("回算完成。");
            list.Sort(new Comparison<Row>((a, b) => b.Ret.CompareTo(a.Ret)));
            return list;
        }

        // 已收盘的最近一天: 15:00 后算当日, 跳过周末.
        public static DateTime LastClosedDay(string code)
        {
            // Before 15:00 the previous day is used, and then weekends are stepped back over, so
            // Monday at 10:00 resolves to the preceding Friday. Only Saturdays and Sundays are
            // skipped.
            DateTime d = DateTime.Now.Date;
            int hm = DateTime.Now.Hour * 100 + DateTime.Now.Minute;
            if (hm < 1500) d = d.AddDays(-1);
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
            return d;
        }

        // 级别名 → Period 枚举, 未知名按 5分.
        public static Period PeriodOf(string name)
        {
            switch (name)
            {
                case "1分":  return Period.M1;
                case "5分":  return Period.M5;
                case "15分": return Period.M15;
                case "30分": return Period.M30;
                case "60分": return Period.M60;
                case "日线": return Period.Day;
                case "周线": return Period.Week;
                default:      return Period.M5;
            }
        }
    }
}
