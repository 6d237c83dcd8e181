using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 近 N 个交易日的涨停复盘：逐日取涨停池，拼成一张（代码, 日期, 收盘, 涨幅, 连板）的表。
    /// 已经收盘的日子不会再变，取过就记在内存里（当天的池子每次都重取）——
    /// 盘前预热一遍，9:25 点扫描时就不用再逐日去拉。
    /// </summary>
    public static class FastZtScan
    {
        private static readonly object _lk = new object();
        private static readonly Dictionary<DateTime, List<LiveZt>> _days = new Dictionary<DateTime, List<LiveZt>>();

        public static List<LiveZt> Scan(int days, bool useCache, Action<string> log)
        {
            var all = new List<LiveZt>();
            List<DateTime> trade = ZtHistory.RecentTradingDays(days);
            int fetched = 0, cached = 0;
            foreach (DateTime d in trade)
            {
                List<LiveZt> one = null;
                bool past = d.Date < DateTime.Now.Date;
                if (useCache && past) lock (_lk) _days.TryGetValue(d.Date, out one);
                if (one != null) cached++;
                else
                {
                    one = new List<LiveZt>();
                    try
                    {
                        LimitUpBoard b = LimitUpPool.Fetch(d.Date, false);
                        if (b != null && b.Date.Date == d.Date)
                            foreach (LimitUpItem it in b.Items)
                                one.Add(new LiveZt { Code = it.Code, Date = d.Date, Close = it.Price, Pct = it.ChangePct, Boards = it.Boards < 1 ? 1 : it.Boards });
                    }
                    catch (Exception ex) { ErrLog.Note("FastZtScan.Scan " + d.ToString("yyyy-MM-dd"), ex); }
                    fetched++;
                    if (past && one.Count > 0) lock (_lk) _days[d.Date] = one;
                    if (log != null) log(d.ToString("MM-dd") + " 涨停 " + one.Count + " 家");
                }
                all.AddRange(one);
            }
            if (log != null) log("近 " + trade.Count + " 个交易日涨停 " + all.Count + " 条（现取 " + fetched + " 天 · 缓存 " + cached + " 天）");
            return all;
        }

        /// <summary>缓存里有几天、几条。</summary>
        public static string CacheState()
        {
            lock (_lk)
            {
                int n = 0;
                foreach (var kv in _days) n += kv.Value.Count;
                return "缓存 " + _days.Count + " 天 / " + n + " 条涨停";
            }
        }
    }
}
