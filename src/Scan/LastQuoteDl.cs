using System;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 给一只弱转强命中拉最新行情：只有今天已经开盘成交（有今天的开盘价和现价）才给，
    /// 盘前 / 停牌 / 取不到都给 null —— 存历史时据此跳过没有当日数据的票。
    /// </summary>
    public static class LastQuoteDl
    {
        public static Quote IfPresent(WeakStrongScan.Hit h)
        {
            if (h == null || string.IsNullOrEmpty(h.Code)) return null;
            try
            {
                Quote q = MarketData.GetQuote(h.Code);
                if (q == null || !q.Valid || q.Price <= 0 || q.Open <= 0) return null;
                if (q.Time != DateTime.MinValue && q.Time.Date != DateTime.Today) return null;
                return q;
            }
            catch (Exception ex) { ErrLog.Note("LastQuoteDl.IfPresent", ex); return null; }
        }
    }
}
