using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 新浪源（沪深京）。没有 1 分钟；周线由日线合成。
    ///   K 线：https://money.finance.sina.com.cn/quotes_service/api/json_v2.php/CN_MarketData.getKLineData?symbol=sh600000&amp;scale=5&amp;ma=no&amp;datalen=320
    ///       scale = 5/15/30/60 分钟，240 = 日；→ [{"day":"2024-07-17 14:55:00","open":"7.1","high":..,"low":..,"close":..,"volume":"股数"},...]（最多 1023 根）
    ///   行情：https://hq.sinajs.cn/list=sh600000,nf_RB0,hf_GC,fx_susdcny（GBK，Referer 必须是新浪），var hq_str_xxx="...";
    /// </summary>
    public class SinaSource : IKlineSource
    {
        public string Name { get { return "新浪"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p) { return p != Period.M1; }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            string mc = MarketData.Normalize(marketCode);
            if (Instrument.KindOf(mc) != MarketKind.AShare) { err = "新浪K线只做沪深京"; return null; }
            int m = MarketData.Minutes(p);
            int n = p == Period.Week ? 1023 : Math.Min(limit, 1023);
            string url = "https://money.finance.sina.com.cn/quotes_service/api/json_v2.php/CN_MarketData.getKLineData?symbol=" + mc
                       + "&scale=" + (m > 0 ? m : 240) + "&ma=no&datalen=" + n;
            string body = MarketData.HttpGet(url, "https://finance.sina.com.cn/");
            var bars = MarketData.ObjBars(Js.Parse(MarketData.JsonPart(body)), "day", "open", "high", "low", "close", "volume");
            if (p == Period.Week) bars = Aggregate.ToWeekly(bars);
            if (bars.Count == 0) err = "新浪没给这只票的" + Periods.Name(p);
            return Aggregate.Tail(bars, limit);
        }

        /// <summary>
        /// 一批行情（A 股、国内期货 nf_、外盘期货 hf_、外汇 fx_），按规范代码放进 into。字段位置：
        ///   A 股：名称,今开,昨收,现价,高,低,买,卖,量(股),额,买一量(股),买一价,...,30 日期,31 时间
        ///   nf_ ：名称,时间,开,高,低,昨收,买,卖,现价,结算,昨结算,买量,卖量,持仓,量,交易所,品种,日期（中金所合约是 开,高,低,现价,量,额,…,13 昨收,…,最后 名称）
        ///   hf_ ：现价,,买,卖,高,低,时间,昨收,开,持仓,买量,卖量,日期,名称
        ///   fx_ ：时间,买,卖,昨收,点差,开,高,低,现价,名称,...,17 日期
        /// </summary>
        internal static void Quotes(List<string> mcs, Dictionary<string, Quote> into)
        {
            var ask = new HashSet<string>(mcs);
            string body = MarketData.HttpGet("https://hq.sinajs.cn/list=" + string.Join(",", mcs.ToArray()), "https://finance.sina.com.cn/", Encoding.GetEncoding("GBK"));
            foreach (string line in body.Split(';'))
            {
                int a = line.IndexOf("hq_str_"), eq = line.IndexOf("=\""), end = line.LastIndexOf('"');
                if (a < 0 || eq < a || end <= eq + 1) continue;
                string mc = MarketData.Normalize(line.Substring(a + 7, eq - a - 7).Trim());
                string[] f = line.Substring(eq + 2, end - eq - 2).Split(',');
                var q = new Quote { MarketCode = mc };
                DateTime t;
                if (mc.StartsWith("nf_") && f.Length > 17 && MarketData.Num(f[0]) == 0)
                {
                    q.Name = f[0]; q.Open = N(f, 2); q.High = N(f, 3); q.Low = N(f, 4); q.PreClose = N(f, 5);
                    q.Bid1Price = N(f, 6); q.Price = N(f, 8); q.Bid1Vol = N(f, 11); q.Volume = N(f, 14);
                    if (f[1].Length == 6) MarketData.ParseTime(f[17] + " " + f[1].Insert(4, ":").Insert(2, ":"), out t); else t = DateTime.MinValue; q.Time = t;
                }
                else if (mc.StartsWith("nf_") && f.Length > 5)
                {
                    q.Open = N(f, 0); q.High = N(f, 1); q.Low = N(f, 2); q.Price = N(f, 3); q.Volume = N(f, 4); q.Amount = N(f, 5);
                    q.PreClose = N(f, 13); q.Name = f[f.Length - 1];
                }
                else if (mc.StartsWith("hf_") && f.Length > 13)
                {
                    q.Price = N(f, 0); q.Bid1Price = N(f, 2); q.High = N(f, 4); q.Low = N(f, 5); q.PreClose = N(f, 7); q.Open = N(f, 8);
                    q.Bid1Vol = N(f, 10); q.Name = f[13];
                    MarketData.ParseTime(f[12] + " " + f[6], out t); q.Time = t;
                }
                else if (mc.StartsWith("fx_") && f.Length > 17)
                {
                    q.Bid1Price = N(f, 1); q.PreClose = N(f, 3); q.Open = N(f, 5); q.High = N(f, 6); q.Low = N(f, 7); q.Price = N(f, 8); q.Name = f[9];
                    MarketData.ParseTime(f[17] + " " + f[0], out t); q.Time = t;
                }
                else if (Instrument.KindOf(mc) == MarketKind.AShare && f.Length > 31)
                {
                    q.Name = f[0]; q.Open = N(f, 1); q.PreClose = N(f, 2); q.Price = N(f, 3); q.High = N(f, 4); q.Low = N(f, 5);
                    q.Volume = N(f, 8) / 100; q.Amount = N(f, 9); q.Bid1Vol = N(f, 10) / 100; q.Bid1Price = N(f, 11);
                    MarketData.ParseTime(f[30] + " " + f[31], out t); q.Time = t;
                }
                else continue;
                if (q.PreClose > 0 && q.Price > 0) q.ChangePct = (q.Price - q.PreClose) / q.PreClose * 100;
                q.Valid = q.Price > 0;
                if (ask.Contains(mc)) into[mc] = q;
            }
        }

        static double N(string[] f, int i) { return i < f.Length ? MarketData.Num(f[i]) : 0; }
    }
}
