using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>均线用的日线：最近 count 根（走 MarketData 的数据源链）。</summary>
    public static class MabKline
    {
        public static List<Bar> GetKline(string code, int count)
        {
            return MarketData.GetKline(code, Period.Day, count);
        }
    }

    /// <summary>均线序列。</summary>
    public static class MabData
    {
        /// <summary>
        /// 按 pick 取值，算 lines 条简单均线：第 k 条的周期是 period×(k+1)。
        /// 每条只从凑够周期的那一根起算，所以长度 = 根数 − 周期 + 1（不够就是空的）。
        /// </summary>
        public static List<List<double>> BuildSeries(List<Bar> bars, System.Func<Bar, double> pick, int period, int lines)
        {
            var all = new List<List<double>>();
            for (int k = 0; k < lines; k++)
            {
                int n = period * (k + 1);
                var ma = new List<double>();
                double sum = 0;
                for (int i = 0; bars != null && i < bars.Count; i++)
                {
                    sum += pick(bars[i]);
                    if (i >= n) sum -= pick(bars[i - n]);
                    if (i >= n - 1) ma.Add(sum / n);
                }
                all.Add(ma);
            }
            return all;
        }
    }
}
