using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    /// <summary>
    /// 筹码分布（成本分布）。逐日推：当天换手的那部分旧筹码换成新筹码，
    /// 新筹码按三角形摊在当天的最低价 ~ 最高价之间，峰在当天均价。
    /// 换手 = 成交量（股）/ 流通股（股）；流通股不知道时按平均每天换手 2% 估。
    /// </summary>
    public static class ChipDist
    {
        private const int Bins = 160;     // 价位档数
        private const int Window = 300;   // 只推最近这么多根：更早的筹码早就换手换光了

        public class Result
        {
            public bool Valid;
            public double[] Chips;        // 每个价位档的筹码占比，合计 1
            public double ChipLo, ChipStep;   // 第 i 档的价位 = ChipLo + (i + 0.5) × ChipStep
            public double AvgCost;        // 平均成本
            public double ProfitRatio;    // 获利盘（成本 ≤ AsOfPrice 的占比，0~1）
            public double Lo90, Hi90;     // 90% 筹码的成本区间
            public double AsOfPrice;
            public DateTime AsOfTime = DateTime.MinValue;
            public string Shape = "";     // 单峰密集 / 单峰发散 / 双峰 / 多峰
        }

        /// <summary>截至最后一根 K 线的筹码分布。</summary>
        public static Result Calc(List<Bar> bars, double price, double floatShares)
        {
            return CalcAt(bars, price, floatShares, bars == null ? -1 : bars.Count - 1);
        }

        /// <summary>截至第 idx 根 K 线的筹码分布，price 是拿来算获利盘的价。</summary>
        public static Result CalcAt(List<Bar> bars, double price, double floatShares, int idx)
        {
            Result r = new Result { AsOfPrice = price };
            if (bars == null || idx < 0 || idx >= bars.Count) return r;
            r.AsOfTime = bars[idx].Time;
            int from = Math.Max(0, idx - Window + 1);
            double lo = double.MaxValue, hi = double.MinValue, avgVol = 0;
            for (int i = from; i <= idx; i++)
            {
                lo = Math.Min(lo, bars[i].Low); hi = Math.Max(hi, bars[i].High);
                avgVol += bars[i].Volume;
            }
            avgVol /= idx - from + 1;
            if (!(hi > lo) || lo <= 0 || avgVol <= 0) return r;
            double step = (hi - lo) / Bins;
            double[] chips = new double[Bins];
            double[] day = new double[Bins];
            for (int i = from; i <= idx; i++)
            {
                Bar b = bars[i];
                double turn = floatShares > 0 ? b.Volume / floatShares : 0.02 * b.Volume / avgVol;
                if (turn <= 0) continue;
                if (turn > 1) turn = 1;
                double avg = b.Volume > 0 && b.Amount > 0 ? b.Amount / b.Volume : 0;
                if (avg < b.Low || avg > b.High) avg = (b.High + b.Low + b.Close) / 3;
                double sum = 0;
                for (int k = 0; k < Bins; k++)
                {
                    double p = lo + (k + 0.5) * step, w = 0;
                    if (p >= b.Low && p <= b.High)
                        w = p <= avg ? (avg > b.Low ? (p - b.Low) / (avg - b.Low) : 1) : (b.High > avg ? (b.High - p) / (b.High - avg) : 1);
                    day[k] = w; sum += w;
                }
                if (sum <= 0) { Array.Clear(day, 0, Bins); day[Math.Min(Bins - 1, (int)((avg - lo) / step))] = 1; sum = 1; }
                for (int k = 0; k < Bins; k++) chips[k] = chips[k] * (1 - turn) + turn * day[k] / sum;
            }
            double total = 0, cost = 0;
            for (int k = 0; k < Bins; k++) { total += chips[k]; cost += chips[k] * (lo + (k + 0.5) * step); }
            if (total <= 0) return r;
            for (int k = 0; k < Bins; k++) chips[k] /= total;
            r.Chips = chips; r.ChipLo = lo; r.ChipStep = step;
            r.AvgCost = cost / total;
            r.ProfitRatio = Below(r, price);
            r.Lo90 = Quantile(r, 0.05); r.Hi90 = Quantile(r, 0.95);
            r.Shape = ShapeOf(r);
            r.Valid = true;
            return r;
        }

        private static double Below(Result r, double price)
        {
            double s = 0;
            for (int k = 0; k < r.Chips.Length; k++)
                if (r.ChipLo + (k + 0.5) * r.ChipStep <= price) s += r.Chips[k];
            return s;
        }

        private static double Quantile(Result r, double q)
        {
            double s = 0;
            for (int k = 0; k < r.Chips.Length; k++)
            {
                s += r.Chips[k];
                if (s >= q) return r.ChipLo + (k + 0.5) * r.ChipStep;
            }
            return r.ChipLo + r.Chips.Length * r.ChipStep;
        }

        /// <summary>集中度：90% 区间宽 / 区间两端之和 × 100（越小越集中）。</summary>
        private static double Conc(Result r)
        {
            return r.Hi90 + r.Lo90 > 0 ? (r.Hi90 - r.Lo90) / (r.Hi90 + r.Lo90) * 100.0 : 0;
        }

        // 峰 = 连续高于最高档 30% 的一段价位
        private static string ShapeOf(Result r)
        {
            double peak = 0;
            foreach (double v in r.Chips) peak = Math.Max(peak, v);
            int humps = 0; bool inHump = false;
            foreach (double v in r.Chips)
            {
                bool on = v >= peak * 0.3;
                if (on && !inHump) humps++;
                inHump = on;
            }
            if (humps >= 3) return "多峰";
            if (humps == 2) return "双峰";
            return Conc(r) < 12 ? "单峰密集" : "单峰发散";
        }

        /// <summary>给图上筹码框的几行说明；"位置 "、"状态 " 开头的两行加粗。</summary>
        public static string[] Diagnose(Result r, double refPrice)
        {
            if (r == null || !r.Valid) return new string[0];
            List<string> lines = new List<string>();
            double dev = r.AvgCost > 0 ? (refPrice / r.AvgCost - 1) * 100 : 0;
            lines.Add(Math.Abs(dev) < 1 ? "位置 现价贴着平均成本 " + Fx(r.AvgCost)
                : string.Format("位置 现价在平均成本{0} {1:F1}%", dev > 0 ? "上方" : "下方", Math.Abs(dev)));
            double conc = Conc(r);
            lines.Add(string.Format("状态 {0}（90% 筹码宽 {1:F1}%）",
                conc < 12 ? "筹码密集" : conc < 20 ? "筹码较集中" : "筹码分散", conc));
            double win = Below(r, refPrice);
            lines.Add(string.Format("获利盘 {0:F0}% · 套牢盘 {1:F0}%", win * 100, (1 - win) * 100));
            lines.Add("形态 " + r.Shape);
            return lines.ToArray();
        }

        /// <summary>价格的显示格式：低价多留一位小数。</summary>
        public static string Fx(double v)
        {
            return v < 10 ? v.ToString("F3") : v.ToString("F2");
        }
    }
}
