using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 东财源（沪深京，各周期，前复权）。
    ///   端点：https://push2his.eastmoney.com/api/qt/stock/kline/get?secid=1.600000&amp;fields1=f1,f2,f3,f4,f5,f6&amp;fields2=f51,f52,f53,f54,f55,f56,f57&amp;klt=101&amp;fqt=1&amp;end=20500101&amp;lmt=200
    ///   secid：沪 1.xxxxxx，深 / 京 0.xxxxxx；klt：1/5/15/30/60 分钟，101 日，102 周。
    ///   返回：{"data":{"code":"600000","klines":["2024-07-17,开,收,高,低,量(手),额",...]}}（分钟线时间是 "2024-07-17 14:55"）
    /// </summary>
    public class EastMoneySource : IKlineSource
    {
        public string Name { get { return "东财"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p) { return true; }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            string mc = MarketData.Normalize(marketCode);
            if (Instrument.KindOf(mc) != MarketKind.AShare) { err = "东财K线只做沪深京"; return null; }
            int m = MarketData.Minutes(p);
            int klt = m > 0 ? m : p == Period.Week ? 102 : 101;
            string url = "https://push2his.eastmoney.com/api/qt/stock/kline/get?secid=" + EmCode.Secid(mc)
                       + "&fields1=f1,f2,f3,f4,f5,f6&fields2=f51,f52,f53,f54,f55,f56,f57&klt=" + klt + "&fqt=1&end=20500101&lmt=" + limit;
            Js ks = Js.Parse(MarketData.HttpGet(url, "https://quote.eastmoney.com/"))["data"]["klines"];
            var outL = new List<Bar>();
            for (int i = 0; i < ks.Count; i++)
            {
                string[] f = ks[i].AsString().Split(',');
                DateTime t;
                if (f.Length < 7 || !MarketData.ParseTime(f[0], out t)) continue;
                var b = new Bar(t, MarketData.Num(f[1]), MarketData.Num(f[3]), MarketData.Num(f[4]), MarketData.Num(f[2]), MarketData.Num(f[5]) * 100, MarketData.Num(f[6]));   // 东财给的量是手
                if (b.Close > 0) outL.Add(b);
            }
            if (outL.Count == 0) err = "东财没给这只票的" + Periods.Name(p);
            return outL;
        }
    }
}
