using System;
using System.Collections.Generic;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 实时涨停池回扫：最近 N 个交易日，逐日拉东财涨停池（只东财，不碰同花顺），摊成 LiveZt。
    /// LastNote 记最近一次回扫的结果（几天取到、哪天出错）。
    /// </summary>
    public static class ZtLive
    {
        public static string LastNote = "";

        /// <summary>stop 返回 true 时提前收手（null = 跑完）。</summary>
        public static List<LiveZt> RecentDays(int days, Func<bool> stop, Action<string> progress)
        {
            var list = new List<LiveZt>();
            int ok = 0, empty = 0;
            string errs = "";
            List<DateTime> dates = ZtHistory.RecentTradingDays(days);
            foreach (DateTime d in dates)
            {
                if (stop != null && stop()) break;
                if (progress != null) progress("涨停池 " + d.ToString("MM-dd") + " ...");
                LimitUpBoard b = LimitUpPool.Fetch(d, false);
                if (b.Items.Count == 0)
                {
                    empty++;
                    if (!string.IsNullOrEmpty(b.Message)) errs += d.ToString("MM-dd") + " " + b.Message.Trim() + "；";
                    continue;
                }
                ok++;
                foreach (LimitUpItem x in b.Items)
                    list.Add(new LiveZt { Code = x.Code, Date = d, Close = x.Price, Pct = x.ChangePct, Boards = x.Boards });
            }
            LastNote = "东财涨停池 " + dates.Count + " 天，取到 " + ok + " 天" + (empty > 0 ? "，空 " + empty + " 天" : "") + (errs.Length > 0 ? "（" + errs.TrimEnd('；') + "）" : "");
            return list;
        }
    }
}
