using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 新浪期货 / 外汇：国内期货 nf_、外盘期货 hf_、外汇 fx_。周线由日线合成。
    ///   nf_ 日：https://stock2.finance.sina.com.cn/futures/api/jsonp.php/var%20_RB0=/InnerFuturesNewService.getDailyKLine?symbol=RB0
    ///   nf_ 分：https://stock2.finance.sina.com.cn/futures/api/jsonp.php/var%20_RB2610_5=/InnerFuturesNewService.getFewMinLine?symbol=RB2610&amp;type=5
    ///       → [{"d":"2024-07-17 14:55:00","o":..,"h":..,"l":..,"c":..,"v":..,"p":持仓},...]（分钟线接口认具体合约，主力 X0 先经 FuturesMainContract 解析）
    ///   hf_ 日：https://stock2.finance.sina.com.cn/futures/api/jsonp.php/var%20_GC=/GlobalFuturesService.getGlobalFuturesDailyKLine?symbol=GC&amp;source=web
    ///       → [{"date":"2024-07-17","open":..,"high":..,"low":..,"close":..,"volume":..},...]
    ///   hf_ 分：https://gu.sina.cn/ft/api/jsonp.php/var%20_GC_5=/GlobalService.getMink?symbol=GC&amp;type=5 → [{"d","o","h","l","c","v"},...]
    ///   fx_ 日：https://vip.stock.finance.sina.com.cn/forex/api/jsonp.php/var%20_fx_susdcny=/NewForexService.getDayKLine?symbol=fx_susdcny
    ///       → var _fx_susdcny=("2024-07-17,开,低,高,收,|2024-07-18,...");
    ///   fx_ 分：https://vip.stock.finance.sina.com.cn/forex/api/jsonp.php/var%20_fx_susdcny_5=/NewForexService.getMinKline?symbol=fx_susdcny&amp;scale=5&amp;datalen=320
    ///       → [{"d","o","h","l","c"},...]
    /// </summary>
    public class SinaFuturesSource : IKlineSource
    {
        public string Name { get { return "新浪期货"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p) { return true; }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            string mc = MarketData.Normalize(marketCode);
            int m = MarketData.Minutes(p);
            string body;
            List<Bar> bars;
            if (mc.StartsWith("nf_"))
            {
                string sym = (m > 0 ? FuturesMainContract.Resolve(mc) : mc).Substring(3);
                string api = m > 0 ? "_" + m + "=/InnerFuturesNewService.getFewMinLine?symbol=" + sym + "&type=" + m
                                   : "=/InnerFuturesNewService.getDailyKLine?symbol=" + sym;
                body = MarketData.HttpGet("https://stock2.finance.sina.com.cn/futures/api/jsonp.php/var%20_" + sym + api, "https://finance.sina.com.cn/");
                bars = MarketData.ObjBars(Js.Parse(MarketData.JsonPart(body)), "d", "o", "h", "l", "c", "v");
            }
            else if (mc.StartsWith("hf_"))
            {
                string sym = mc.Substring(3);
                if (m > 0)
                {
                    body = MarketData.HttpGet("https://gu.sina.cn/ft/api/jsonp.php/var%20_" + sym + "_" + m + "=/GlobalService.getMink?symbol=" + sym + "&type=" + m, "https://finance.sina.com.cn/");
                    bars = MarketData.ObjBars(Js.Parse(MarketData.JsonPart(body)), "d", "o", "h", "l", "c", "v");
                }
                else
                {
                    body = MarketData.HttpGet("https://stock2.finance.sina.com.cn/futures/api/jsonp.php/var%20_" + sym + "=/GlobalFuturesService.getGlobalFuturesDailyKLine?symbol=" + sym + "&source=web", "https://finance.sina.com.cn/");
                    bars = MarketData.ObjBars(Js.Parse(MarketData.JsonPart(body)), "date", "open", "high", "low", "close", "volume");
                }
            }
            else if (mc.StartsWith("fx_"))
            {
                string api = "https://vip.stock.finance.sina.com.cn/forex/api/jsonp.php/var%20_" + mc;
                if (m > 0)
                {
                    body = MarketData.HttpGet(api + "_" + m + "=/NewForexService.getMinKline?symbol=" + mc + "&scale=" + m + "&datalen=" + limit, "https://finance.sina.com.cn/");
                    bars = MarketData.ObjBars(Js.Parse(MarketData.JsonPart(body)), "d", "o", "h", "l", "c", "v");
                }
                else
                {
                    body = MarketData.HttpGet(api + "=/NewForexService.getDayKLine?symbol=" + mc, "https://finance.sina.com.cn/");
                    bars = ForexDays(body);
                }
            }
            else { err = "新浪期货只做 nf_ / hf_ / fx_"; return null; }
            if (p == Period.Week) bars = Aggregate.ToWeekly(bars);
            if (bars.Count == 0) err = "新浪没给这个品种的" + Periods.Name(p);
            return Aggregate.Tail(bars, limit);
        }

        // "日期,开,低,高,收,|日期,..." → 日 K
        static List<Bar> ForexDays(string body)
        {
            var outL = new List<Bar>();
            int a = body.IndexOf('"'), b = body.LastIndexOf('"');
            if (a < 0 || b <= a) return outL;
            foreach (string row in body.Substring(a + 1, b - a - 1).Split('|'))
            {
                string[] f = row.Split(',');
                DateTime t;
                if (f.Length < 5 || !MarketData.ParseTime(f[0], out t)) continue;
                var bar = new Bar(t, MarketData.Num(f[1]), MarketData.Num(f[3]), MarketData.Num(f[2]), MarketData.Num(f[4]), 0, 0);
                if (bar.Close > 0) outL.Add(bar);
            }
            return outL;
        }
    }
}
