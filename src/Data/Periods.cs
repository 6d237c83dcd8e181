namespace ChanAlert.Data
{
    /// <summary>周期的中文名和默认取多少根 K 线。</summary>
    public static class Periods
    {
        public static string Name(Period p)
        {
            switch (p)
            {
                case Period.M1: return "1分";
                case Period.M5: return "5分";
                case Period.M15: return "15分";
                case Period.M30: return "30分";
                case Period.M60: return "60分";
                case Period.Day: return "日线";
                case Period.Week: return "周线";
                default: return p.ToString();
            }
        }

        /// <summary>缠论要看到足够多的笔和中枢：分钟周期取 600 根左右，1 分钟 480 根，周线 300 根。</summary>
        public static int DefaultLimit(Period p)
        {
            switch (p)
            {
                case Period.M1: return 480;
                case Period.Week: return 300;
                default: return 600;
            }
        }
    }

    /// <summary>股票类品种（与 MarketKind 对比用）。</summary>
    public static class StockKind
    {
        public const MarketKind A = MarketKind.AShare;
    }
}
