using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 同花顺日线（前复权）。
    ///   端点：https://d.10jqka.com.cn/v6/line/hs_600000/01/last.js（Referer=https://stockpage.10jqka.com.cn/）
    ///   返回：quotebridge_v6_line_hs_600000_01_last({"num":140,"name":"...","data":"20240102,开,高,低,收,量(股),额,换手;20240103,..."})
    /// 当天的日 K 同花顺要收盘后很久才补上 —— 自带新鲜度闸门：最新一根没到应有的交易日就不用，交给下一个源。
    /// </summary>
    public class ThsSource : IKlineSource
    {
        public string Name { get { return "同花顺"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p) { return p == Period.Day; }

        /// <summary>
        /// 规范代码 → 同花顺代码：个股 hs_600000；上证指数 zs_1A0001，其余上证 000xxx 指数 zs_1B0xxx；深证 399xxx 指数 zs_399xxx。
        /// 不是沪深京的返回 ""。
        /// </summary>
        public static string ToThsCode(string marketCode)
        {
            string mc = MarketData.Normalize(marketCode);
            if (Instrument.KindOf(mc) != MarketKind.AShare) return "";
            string num = mc.Substring(2);
            if (Tdx7709Source.IsIndexCode(mc) && mc.StartsWith("sh")) return num == "000001" ? "zs_1A0001" : "zs_1B" + num.Substring(2);
            if (Tdx7709Source.IsIndexCode(mc) && mc.StartsWith("sz")) return "zs_" + num;
            return "hs_" + num;
        }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            string ths = ToThsCode(marketCode);
            if (ths.Length == 0) { err = "同花顺只认沪深京代码"; return null; }
            string body = MarketData.HttpGet("https://d.10jqka.com.cn/v6/line/" + ths + "/01/last.js", "https://stockpage.10jqka.com.cn/");
            string data = Js.Parse(MarketData.JsonPart(body))["data"].AsString();
            var outL = new List<Bar>();
            foreach (string row in data.Split(';'))
            {
                string[] f = row.Split(',');
                DateTime t;
                if (f.Length < 7 || !MarketData.ParseTime(f[0], out t)) continue;
                var b = new Bar(t, MarketData.Num(f[1]), MarketData.Num(f[2]), MarketData.Num(f[3]), MarketData.Num(f[4]),
                                MarketData.Num(f[5]), MarketData.Num(f[6]));
                if (b.Close > 0) outL.Add(b);
            }
            if (outL.Count == 0) { err = "同花顺没给这只票的日线"; return null; }
            DateTime want = DueDay(DateTime.Now), last = outL[outL.Count - 1].Time.Date;
            if (last < want) { err = "同花顺日线只到 " + last.ToString("MM-dd") + "（还没更新到 " + want.ToString("MM-dd") + "）"; return null; }
            return Aggregate.Tail(outL, limit);
        }

        // 现在应当已有日 K 的最近交易日：工作日 9:30 以后是今天，否则往前找工作日（不处理节假日）
        static DateTime DueDay(DateTime now)
        {
            DateTime d = now.Date;
            if (now.TimeOfDay < new TimeSpan(9, 30, 0)) d = d.AddDays(-1);
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
            return d;
        }
    }
}
