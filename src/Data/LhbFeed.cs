using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 东财龙虎榜（数据中心）：某天上榜个股的买卖席位明细。
    /// 买方前五、卖方前五各一张表，同一营业部可能两边都出现（YouziFeed 按 股票+营业部 去重）。
    /// 金额单位：万元。
    /// </summary>
    public static class LhbFeed
    {
        public class Seat
        {
            public string Code = "";        // 603229
            public string MarketCode = "";  // sh603229
            public DateTime Date;
            public string DeptName = "";    // 营业部
            public string HotTag = "";      // 游资外号 / "机构"；不认识的营业部为空
            public string Reason = "";      // 上榜原因
            public double ChangePct;        // 当日涨跌幅 %
            public double Buy, Sell, Net;   // 万元
        }

        /// <summary>一只股票当天的龙虎榜汇总。</summary>
        public class StockLhb
        {
            public string MarketCode = "";
            public double ChangePct;
            public double NetTotal;          // 上榜席位合计净买，万元
            public string HotSummary = "";   // 上榜的游资 / 机构，如 "赵老哥+1200万、机构-800万"
            public List<Seat> Seats = new List<Seat>();
        }

        // 常见游资营业部 → 外号（按营业部名里的关键字认）
        static readonly string[,] HotDepts =
        {
            { "机构专用", "机构" },
            { "绍兴证券营业部", "赵老哥" },
            { "上海溧阳路", "孙哥" },
            { "上海江苏路", "章盟主" },
            { "华鑫证券有限责任公司上海分公司", "炒股养家" },
            { "拉萨团结路", "拉萨天团" },
            { "拉萨东环路", "拉萨天团" },
            { "宁波桑田路", "桑田路" },
            { "深圳益田路荣超商务中心", "欢乐海岸" },
            { "杭州庆春路", "杭州帮" },
            { "成都北一环路", "成都帮" },
            { "佛山绿景路", "佛山无影脚" },
            { "北京中关村大街", "北京帮" },
        };

        const string Referer = "https://data.eastmoney.com/stock/lhb.html";

        /// <summary>某天的全部席位（买方表 + 卖方表）。这天没有数据时给空表。</summary>
        public static List<Seat> Fetch(DateTime day)
        {
            var list = new List<Seat>();
            foreach (string report in new[] { "RPT_BILLBOARD_DAILYDETAILSBUY", "RPT_BILLBOARD_DAILYDETAILSSELL" })
            {
                for (int page = 1; page <= 20; page++)
                {
                    Js res = Query(report, "&filter=(TRADE_DATE%3D%27" + day.ToString("yyyy-MM-dd") + "%27)&pageNumber=" + page + "&pageSize=500&sortColumns=SECURITY_CODE&sortTypes=1");
                    Js data = res["data"];
                    for (int i = 0; i < data.Count; i++)
                    {
                        Js o = data[i];
                        var s = new Seat();
                        s.Code = o["SECURITY_CODE"].AsString();
                        s.MarketCode = EmCode.Normalize(s.Code);
                        s.Date = day.Date;
                        s.DeptName = o["OPERATEDEPT_NAME"].AsString();
                        s.HotTag = HotTag(s.DeptName);
                        s.Reason = o["EXPLANATION"].AsString();
                        s.ChangePct = o["CHANGE_RATE"].AsDouble();
                        s.Buy = o["BUY"].AsDouble() / 1e4;
                        s.Sell = o["SELL"].AsDouble() / 1e4;
                        s.Net = o["NET"].AsDouble() / 1e4;
                        if (s.Code.Length == 6) list.Add(s);
                    }
                    if (page >= res["pages"].AsInt()) break;
                }
            }
            return list;
        }

        /// <summary>最近一个已公布龙虎榜的交易日（东财数据中心里最新的上榜日）；取不到时退回最近的工作日（18 点前算前一天）。</summary>
        public static DateTime LatestTradingDay()
        {
            try
            {
                Js res = Query("RPT_DAILYBILLBOARD_DETAILSNEW", "&columns=TRADE_DATE&pageNumber=1&pageSize=1&sortColumns=TRADE_DATE&sortTypes=-1");
                DateTime d;
                if (DateTime.TryParse(res["data"][0]["TRADE_DATE"].AsString(), out d)) return d.Date;
            }
            catch (Exception ex) { ErrLog.Note("LhbFeed.LatestTradingDay", ex); }
            DateTime t = DateTime.Now.Hour < 18 ? DateTime.Today.AddDays(-1) : DateTime.Today;
            while (t.DayOfWeek == DayOfWeek.Saturday || t.DayOfWeek == DayOfWeek.Sunday) t = t.AddDays(-1);
            return t;
        }

        /// <summary>按股票汇总：同一营业部在买卖两表各出现一次，只算一次。按净额从大到小。</summary>
        public static List<StockLhb> Group(List<Seat> seats)
        {
            var map = new Dictionary<string, StockLhb>();
            var order = new List<StockLhb>();
            var seen = new HashSet<string>();
            foreach (Seat s in seats)
            {
                if (s == null || !seen.Add(s.MarketCode + "|" + s.DeptName)) continue;
                StockLhb g;
                if (!map.TryGetValue(s.MarketCode, out g))
                {
                    g = new StockLhb { MarketCode = s.MarketCode, ChangePct = s.ChangePct };
                    map[s.MarketCode] = g; order.Add(g);
                }
                g.Seats.Add(s);
                g.NetTotal += s.Net;
                if (s.HotTag.Length > 0)
                    g.HotSummary += (g.HotSummary.Length > 0 ? "、" : "") + s.HotTag + Money(s.Net);
            }
            order.Sort((a, b) => b.NetTotal.CompareTo(a.NetTotal));
            return order;
        }

        /// <summary>金额（万元）→ "+1.23亿" / "-800万"。</summary>
        public static string Money(double wan)
        {
            string s = wan >= 0 ? "+" : "-";
            double a = Math.Abs(wan);
            return a >= 1e4 ? s + (a / 1e4).ToString("F2") + "亿" : s + a.ToString("F0") + "万";
        }

        static string HotTag(string dept)
        {
            for (int i = 0; i < HotDepts.GetLength(0); i++)
                if (dept.IndexOf(HotDepts[i, 0], StringComparison.Ordinal) >= 0) return HotDepts[i, 1];
            return "";
        }

        // 东财数据中心：{"result":{"pages":N,"data":[…]},"success":true}；没有数据时 result 为 null
        static Js Query(string report, string args)
        {
            string url = "https://datacenter-web.eastmoney.com/api/data/v1/get?reportName=" + report + (args.Contains("&columns=") ? "" : "&columns=ALL") + args;
            return Js.Parse(MarketData.HttpGet(url, Referer))["result"];
        }
    }
}
