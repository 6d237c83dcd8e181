using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Scan;

namespace ChanAlert.Data
{
    /// <summary>
    /// 盯盘关注池：弱转强 / PT弱转强 / 进一进二 各自登记一批票（ResetFrom），
    /// Refresh 一轮取行情 + 逐笔大单（通达信 7709），结果放在 LiveRow 里给扫描面板的 资金 / 换手 / 信号 列。
    /// 信号强度：3 = 大单启动（命中 PT 模式）；2 = 净主买且站上开盘价；1 = 净主买；0 = 其余。
    /// </summary>
    public static class LiveWatch
    {
        public static bool Enabled = true;

        static readonly object _lk = new object();
        static readonly Dictionary<string, LiveRow> _rows = new Dictionary<string, LiveRow>();   // 6 位码 → 行

        public static int Count { get { lock (_lk) return _rows.Count; } }

        public static LiveRow Get(string code)
        {
            LiveRow r;
            lock (_lk) return _rows.TryGetValue(EmCode.Num(code), out r) ? r : null;
        }

        /// <summary>用这一批票替换 from 这一类的登记（已在池里的票保留上一轮的数据）。</summary>
        public static void ResetFrom(WatchFrom from, List<string> codes, List<string> names)
        {
            lock (_lk)
            {
                var keep = new HashSet<string>();
                for (int i = 0; codes != null && i < codes.Count; i++)
                {
                    string k = EmCode.Num(codes[i]);
                    if (k.Length != 6) continue;
                    keep.Add(k);
                    LiveRow r;
                    if (!_rows.TryGetValue(k, out r)) { r = new LiveRow { Code = k }; _rows[k] = r; }
                    r.From = from;
                    if (names != null && i < names.Count && !string.IsNullOrEmpty(names[i])) r.Name = names[i];
                }
                foreach (string k in new List<string>(_rows.Keys))
                    if (_rows[k].From == from && !keep.Contains(k)) _rows.Remove(k);
            }
        }

        /// <summary>取一轮（阻塞网络，放后台线程调）。</summary>
        public static void Refresh()
        {
            List<LiveRow> rows;
            lock (_lk) rows = new List<LiveRow>(_rows.Values);
            if (rows.Count == 0) return;
            var codes = new List<string>();
            foreach (LiveRow r in rows) codes.Add(EmCode.Normalize(r.Code));
            Dictionary<string, Quote> qs = null;
            string qerr = "";
            try { qs = MarketData.GetQuotes(codes); }
            catch (Exception ex) { qerr = ex.Message; ErrLog.Note("LiveWatch.Refresh", ex); }
            for (int i = 0; i < rows.Count; i++)
            {
                LiveRow r = rows[i];
                r.Err = "";
                Quote q;
                if (qs != null && qs.TryGetValue(codes[i], out q) && q != null && q.Valid)
                {
                    if (!string.IsNullOrEmpty(q.Name)) r.Name = q.Name;
                    r.Price = q.Price; r.PreClose = q.PreClose; r.ChangePct = q.ChangePct;
                    r.Open = q.Open; r.High = q.High; r.Low = q.Low;
                    r.Turnover = q.TurnoverRate; r.Bid1 = q.Bid1Price;
                    r.TotalHand = (long)q.Volume; r.Amount = q.Amount;
                }
                else r.Err = "行情取不到" + (qerr.Length > 0 ? "：" + qerr : "");
                try
                {
                    BigOrderStat st = TickBigOrder.Stat(r.Code, 0, 0);
                    r.TickAt = DateTime.Now;
                    r.TickOk = st.Err.Length == 0 && st.TickCount > 0;
                    r.TickCount = st.TickCount; r.BigCount = st.TickCount;
                    r.MaxBuy = st.MaxBuyAmount; r.MaxSell = st.MaxSellAmount;
                    r.NetBuy = st.NetBuy; r.BigSum = st.BuySum + st.SellSum;
                    r.PtMode = TickBigOrder.MatchPtMode(st, UpPrice(r));
                    if (!r.TickOk && r.Err.Length == 0) r.Err = st.Err.Length > 0 ? st.Err : "无逐笔";
                }
                catch (Exception ex) { r.TickOk = false; r.Err = ex.Message; }
                Judge(r);
                r.At = DateTime.Now;
            }
        }

        static double UpPrice(LiveRow r)
        {
            if (r.PreClose <= 0) return 0;
            double pct = r.Name.IndexOf("ST", StringComparison.OrdinalIgnoreCase) >= 0 ? 5 : ZtGene.LimitPct(r.Code);
            return Math.Round(r.PreClose * (1 + pct / 100), 2);
        }

        static void Judge(LiveRow r)
        {
            r.SignalLevel = 0; r.Signal = "";
            if (!r.TickOk) return;
            if (r.PtMode > 0) { r.SignalLevel = 3; r.Signal = "大单启动·模式" + r.PtMode; }
            else if (r.NetBuy > 0 && r.Open > 0 && r.Price > r.Open) { r.SignalLevel = 2; r.Signal = "净主买·站上开盘"; }
            else if (r.NetBuy > 0) { r.SignalLevel = 1; r.Signal = "净主买"; }
            else if (r.Open > 0 && r.Price < r.Open) r.Signal = "净主卖·跌破开盘";
        }
    }
}
