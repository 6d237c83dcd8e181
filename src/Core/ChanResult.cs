using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    /// <summary>ChanEngine.Compute 的结果：一个品种一个周期上的全部缠论结构。</summary>
    public class ChanResult
    {
        public List<Bar> Bars = new List<Bar>();
        public List<Bar> MBars = new List<Bar>();           // 包含处理之后的 K 线
        public List<FenXing> Fxs = new List<FenXing>();     // 笔的端点分型，顶底交替
        public List<Bi> Bis = new List<Bi>();
        public List<Bi> Duans = new List<Bi>();
        public List<ZhongShu> Zss = new List<ZhongShu>();       // 笔中枢（StartBi/EndBi 是 Bis 序号）
        public List<ZhongShu> DuanZss = new List<ZhongShu>();   // 段中枢（StartBi/EndBi 是 Duans 序号）
        public List<Signal> Signals = new List<Signal>();       // 按时间排
        public List<Signal> DuanSignals = new List<Signal>();
        public double[] Macd = new double[0], Dif = new double[0], Dea = new double[0];

        public Signal LastSignal() { return Signals.Count > 0 ? Signals[Signals.Count - 1] : null; }
        public Signal LastDuanSignal() { return DuanSignals.Count > 0 ? DuanSignals[DuanSignals.Count - 1] : null; }
        public ZhongShu LastZhongShu() { return Zss.Count > 0 ? Zss[Zss.Count - 1] : null; }
        public ZhongShu LastDuanZhongShu() { return DuanZss.Count > 0 ? DuanZss[DuanZss.Count - 1] : null; }
        public Bi LastDuan() { return Duans.Count > 0 ? Duans[Duans.Count - 1] : null; }

        /// <summary>时间 ≤ t 的最后一根 K 线的序号；t 早于第一根时返回 -1。</summary>
        public int IndexOfBar(DateTime t)
        {
            int lo = 0, hi = Bars.Count - 1, ans = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (Bars[mid].Time <= t) { ans = mid; lo = mid + 1; } else hi = mid - 1;
            }
            return ans;
        }

        /// <summary>信号距现在多少天；没有信号返回 9999。</summary>
        public double AgeDays(Signal s)
        {
            if (s == null) return 9999;
            return Math.Max(0, (DateTime.Now - s.Time).TotalDays);
        }

        /// <summary>信号落在最后 withinBars 根 K 线之内。</summary>
        public bool IsFresh(Signal s, int withinBars)
        {
            if (s == null) return false;
            int i = IndexOfBar(s.Time);
            return i >= 0 && Bars.Count - 1 - i <= withinBars;
        }

        /// <summary>两笔（两段）的 K 线根数差在 3 倍以内，力度（MACD 面积）才有可比性。</summary>
        public static bool PowerComparable(Bi a, Bi b)
        {
            if (a == null || b == null) return false;
            double na = Span(a), nb = Span(b);
            return Math.Max(na, nb) <= 3 * Math.Min(na, nb);
        }

        private static int Span(Bi b)
        {
            int end = b.HasLive && b.LiveSrcIndex >= 0 ? b.LiveSrcIndex : b.SrcEnd;
            return Math.Max(1, end - b.SrcStart + 1);
        }

        /// <summary>力度比（后/前，1 = 100%）不离谱：0 ~ 5 倍之间。</summary>
        public static bool PowerRatioSane(double ratio)
        {
            return !double.IsNaN(ratio) && ratio >= 0 && ratio <= 5;
        }

        /// <summary>现价离中枢区间不超过 30%，这个中枢还能当参照。</summary>
        public static bool ZsStillRelevant(ZhongShu z, double price)
        {
            if (z == null || price <= 0 || z.ZG <= 0 || z.ZD <= 0) return false;
            double far = price > z.ZG ? price / z.ZG - 1 : price < z.ZD ? 1 - price / z.ZD : 0;
            return far <= 0.3;
        }
    }
}
