using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 新浪美股 K 线（gb_aapl）。日线能到 1984 年，5/15/30/60 分线各 1000 多根；周线由日线合成。
    ///   日：https://stock.finance.sina.com.cn/usstock/api/jsonp_v2.php/var%20_AAPL=/US_MinKService.getDailyK?symbol=AAPL
    ///   分：https://stock.finance.sina.com.cn/usstock/api/jsonp_v2.php/var%20_AAPL_5=/US_MinKService.getMinK?symbol=AAPL&amp;type=5
    ///   → var _AAPL=([{"d":"2024-07-17","o":"..","h":"..","l":"..","c":"..","v":"股数"},...]);
    /// </summary>
    public class UsSource : IKlineSource
    {
        public string Name { get { return "新浪美股"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p) { return p != Period.M1; }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            if (Instrument.KindOf(marketCode) != MarketKind.USStock) { err = "新浪美股只做美股"; return null; }
            string tk = UsQuote.TickerOf(marketCode);
            int m = MarketData.Minutes(p);
            string api = m > 0 ? "_" + m + "=/US_MinKService.getMinK?symbol=" + tk + "&type=" + m : "=/US_MinKService.getDailyK?symbol=" + tk;
            string body = MarketData.HttpGet("https://stock.finance.sina.com.cn/usstock/api/jsonp_v2.php/var%20_" + tk + api, "https://finance.sina.com.cn/");
            var bars = MarketData.ObjBars(Js.Parse(MarketData.JsonPart(body)), "d", "o", "h", "l", "c", "v");
            if (p == Period.Week) bars = Aggregate.ToWeekly(bars);
            if (bars.Count == 0) err = "新浪没给 " + tk + " 的" + Periods.Name(p);
            return Aggregate.Tail(bars, limit);
        }
    }
}
