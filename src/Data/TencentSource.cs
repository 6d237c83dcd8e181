using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 腾讯源（沪深京）。
    ///   日 / 周：https://web.ifzq.gtimg.cn/appstock/app/fqkline/get?param=sh600000,day,,,320,qfq
    ///       → {"data":{"sh600000":{"qfqday":[["2024-07-17","开","收","高","低","量(手)"],...]}}}（指数给 "day" 不给 "qfqday"）
    ///   分钟：https://ifzq.gtimg.cn/appstock/app/kline/mkline?param=sh600000,m5,,320
    ///       → {"data":{"sh600000":{"m5":[["202407171455","开","收","高","低","量(手)",...],...]}}}
    ///   行情：https://qt.gtimg.cn/q=sh600000,usAAPL（GBK），v_xxx="1~名称~代码~现价~昨收~今开~量~外盘~内盘~买一~买一量~...~30 时间~31 涨跌~32 涨跌%~33 高~34 低~...~37 额(万)~38 换手%"
    /// </summary>
    public class TencentSource : IKlineSource
    {
        public string Name { get { return "腾讯"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p) { return true; }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            string mc = MarketData.Normalize(marketCode);
            if (Instrument.KindOf(mc) != MarketKind.AShare) { err = "腾讯K线只做沪深京"; return null; }
            int m = MarketData.Minutes(p);
            string kind = m > 0 ? "m" + m : p == Period.Week ? "week" : "day";
            string url = m > 0
                ? "https://ifzq.gtimg.cn/appstock/app/kline/mkline?param=" + mc + "," + kind + ",," + limit
                : "https://web.ifzq.gtimg.cn/appstock/app/fqkline/get?param=" + mc + "," + kind + ",,," + limit + ",qfq";
            Js node = Js.Parse(MarketData.HttpGet(url, "https://gu.qq.com/"))["data"][mc];
            Js rows = node["qfq" + kind].IsArr ? node["qfq" + kind] : node[kind];
            var outL = new List<Bar>();
            for (int i = 0; i < rows.Count; i++)
            {
                Js r = rows[i];
                DateTime t;
                if (!MarketData.ParseTime(r[0].AsString(), out t)) continue;
                var b = new Bar(t, r[1].AsDouble(), r[3].AsDouble(), r[4].AsDouble(), r[2].AsDouble(), r[5].AsDouble() * 100, 0);   // 腾讯给的量是手
                if (b.Close > 0) outL.Add(b);
            }
            if (outL.Count == 0) err = "腾讯没给这只票的" + Periods.Name(p);
            return outL;
        }

        /// <summary>一批 A 股 / 美股（gb_xxx → usXXX）的实时行情，按规范代码放进 into。</summary>
        internal static void Quotes(List<string> mcs, Dictionary<string, Quote> into)
        {
            var q = new List<string>();
            foreach (string mc in mcs) q.Add(mc.StartsWith("gb_") ? "us" + UsQuote.TickerOf(mc) : mc);
            string body = MarketData.HttpGet("https://qt.gtimg.cn/q=" + string.Join(",", q.ToArray()), "https://gu.qq.com/", Encoding.GetEncoding("GBK"));
            foreach (string line in body.Split(';'))
            {
                int v = line.IndexOf("v_"), eq = line.IndexOf("=\""), end = line.LastIndexOf('"');
                if (v < 0 || eq < v || end <= eq + 1) continue;
                string sym = line.Substring(v + 2, eq - v - 2).Trim();
                string[] f = line.Substring(eq + 2, end - eq - 2).Split('~');
                if (f.Length < 39) continue;
                string mc = sym.StartsWith("us") ? UsQuote.ToMarketCode(sym.Substring(2)) : sym;
                DateTime t;
                MarketData.ParseTime(f[30], out t);
                var x = new Quote
                {
                    MarketCode = mc, Name = f[1],
                    Price = MarketData.Num(f[3]), PreClose = MarketData.Num(f[4]), Open = MarketData.Num(f[5]),
                    Volume = MarketData.Num(f[6]), OutVol = MarketData.Num(f[7]), InVol = MarketData.Num(f[8]),
                    Bid1Price = MarketData.Num(f[9]), Bid1Vol = MarketData.Num(f[10]), Time = t,
                    ChangePct = MarketData.Num(f[32]), High = MarketData.Num(f[33]), Low = MarketData.Num(f[34]),
                    Amount = MarketData.Num(f[37]) * (mc.StartsWith("gb_") ? 1 : 10000), TurnoverRate = MarketData.Num(f[38]),
                };
                x.Valid = x.Price > 0;
                into[mc] = x;
            }
        }
    }
}
