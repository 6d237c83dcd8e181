using System;
using ChanAlert.Data;

namespace ChanAlert.Core
{
    /// <summary>扫描结果对应的交易日。</summary>
    public static class ScanResultStore
    {
        /// <summary>最近一个交易日：大盘日线的最新一天；取不到就按日历（周末退回周五）。</summary>
        public static DateTime TradingDay()
        {
            try
            {
                DateTime d = MarketData.MarketLatestDay();
                if (d != DateTime.MinValue) return d.Date;
            }
            catch (Exception ex) { ErrLog.Note("ScanResultStore.TradingDay", ex); }
            DateTime t = DateTime.Now.Date;
            while (t.DayOfWeek == DayOfWeek.Saturday || t.DayOfWeek == DayOfWeek.Sunday) t = t.AddDays(-1);
            return t;
        }
    }
}
