namespace ChanAlert.Data
{
    /// <summary>品种/市场分类 —— 支持 中国A股 / 国内期货 / 外盘期货 / 外汇</summary>
    public enum MarketKind
    {
        AShare,        // 中国A股
        CnFutures,     // 国内期货（沪深大商所等）
        GlobalFutures, // 外盘期货（国际标的）
        Forex,         // 外汇
        GoldTD,        // 上海黄金交易所价
        USStock,       // 美股（纳斯达克/纽交所，如 AAPL/NVDA）
        Option,        // 期权（不做K线，只拉链&推送行情）
        /// <summary>
        /// Unknown is fixed at 9, leaving a gap after Option (6).
        /// </summary>
        Unknown = 9
    }
}
