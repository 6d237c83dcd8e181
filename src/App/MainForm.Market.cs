using System;
using System.Collections.Generic;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    // 状态栏右边：全市场概况（MarketWatchOverview 的涨跌家数、涨跌停、中位涨幅、成交额），30 秒一算，数据取 7709 全市场快照
    public partial class MainForm
    {
        volatile bool _marketBusy;
        DateTime _marketAt = DateTime.MinValue;

        void RefreshMarket()
        {
            if (_marketBusy || (DateTime.Now - _marketAt).TotalSeconds < 30) return;
            _marketBusy = true;
            _marketAt = DateTime.Now;
            new Thread(() =>
            {
                try
                {
                    MarketWatchOverview o = Overview(MarketSnapshot.All());
                    if (o == null) return;
                    string text = string.Format("全市场 涨 {0} / 跌 {1} · 涨停 {2} 跌停 {3} · 中位 {4:+0.00;-0.00;0.00}% · 成交 {5:N0} 亿",
                        o.UpCount, o.DownCount, o.LimitUpCount, o.LimitDownCount, o.MedianPct, o.TotalAmountYi);
                    BeginInvoke(new Action(() => _market.Text = text));
                }
                catch (Exception ex) { ErrLog.Note("MainForm.RefreshMarket", ex); }
                finally { _marketBusy = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>全 A 快照 → 概况数字；没有快照返回 null。</summary>
        public static MarketWatchOverview Overview(Dictionary<string, Tdx7709.Snap> all)
        {
            if (all == null || all.Count == 0) return null;
            var o = new MarketWatchOverview { DataTime = DateTime.Now };
            var pcts = new List<double>();
            foreach (var s in all.Values)
            {
                if (s.Price <= 0 || s.PreClose <= 0) continue;
                double pct = (s.Price - s.PreClose) / s.PreClose * 100.0;
                pcts.Add(pct);
                if (pct > 0) o.UpCount++; else if (pct < 0) o.DownCount++; else o.FlatCount++;
                if (pct >= 3) o.Up3Count++;
                if (pct <= -3) o.Down3Count++;
                double lim = ZtGene.LimitPct(s.Code) / 100.0;
                if (s.Price >= Math.Round(s.PreClose * (1 + lim), 2) - 0.005) o.LimitUpCount++;
                if (s.Price <= Math.Round(s.PreClose * (1 - lim), 2) + 0.005) o.LimitDownCount++;
                o.TotalAmountYi += s.Amount / 1e8;
            }
            pcts.Sort();
            o.SnapshotCount = pcts.Count;
            if (pcts.Count > 0) o.MedianPct = pcts[pcts.Count / 2];
            o.State = "已更新";
            o.CalculatedAt = DateTime.Now;
            return o;
        }
    }
}
