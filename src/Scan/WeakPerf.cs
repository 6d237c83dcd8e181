using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 弱转强回看的表现列：那一天按开盘价买入（弱转强的买点就是当天开盘），
    /// 当天最高、当天收盘、到最新收盘各赚了多少（比例，0.05 = +5%）。
    /// </summary>
    public static class WeakPerf
    {
        public class Perf
        {
            public bool Ok;
            public double D1, DClose, ToNow;
        }

        public static Perf HiSince(string code, DateTime day)
        {
            var p = new Perf();
            try
            {
                List<Bar> bars = MarketData.GetKline(code, Period.Day, 160);
                if (bars == null) return p;
                for (int i = 0; i < bars.Count; i++)
                {
                    if (bars[i].Time.Date != day.Date) continue;
                    double open = bars[i].Open;
                    if (open <= 0) return p;
                    p.D1 = (bars[i].High - open) / open;
                    p.DClose = (bars[i].Close - open) / open;
                    p.ToNow = (bars[bars.Count - 1].Close - open) / open;
                    p.Ok = true;
                    break;
                }
            }
            catch (Exception ex) { ErrLog.Note("WeakPerf.HiSince " + code, ex); }
            return p;
        }

        /// <summary>百分数 → "+1.23%" / "-0.50%"。</summary>
        public static string FmtPct(double pct) { return (pct >= 0 ? "+" : "") + pct.ToString("F2") + "%"; }
    }
}
