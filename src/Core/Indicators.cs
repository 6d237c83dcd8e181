namespace ChanAlert.Core
{
    /// <summary>常用技术指标。</summary>
    public static class Indicators
    {
        /// <summary>
        /// MACD：DIF = EMA(快) - EMA(慢)，DEA = EMA(DIF, 信号)，柱 = 2 × (DIF - DEA)（国内行情软件的口径）。
        /// 三个数组与 close 等长；EMA 从第一根收盘价起算。
        /// </summary>
        public static void Macd(double[] close, int fast, int slow, int signal,
                                out double[] dif, out double[] dea, out double[] hist)
        {
            int n = close == null ? 0 : close.Length;
            dif = new double[n]; dea = new double[n]; hist = new double[n];
            if (n == 0) return;
            double kf = 2.0 / (fast + 1), ks = 2.0 / (slow + 1), kd = 2.0 / (signal + 1);
            double ef = close[0], es = close[0];
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                {
                    ef += kf * (close[i] - ef);
                    es += ks * (close[i] - es);
                }
                dif[i] = ef - es;
                dea[i] = i == 0 ? dif[0] : dea[i - 1] + kd * (dif[i] - dea[i - 1]);
                hist[i] = 2 * (dif[i] - dea[i]);
            }
        }
    }
}
