// 替身：东财的资金流与龙虎榜接口，和程序自家服务器的云端历史 ——
//   push2.eastmoney.com/api/qt/ulist.np/get      一批 secid 的当日资金流（f62 主力净额、f184 净占比、f66/f72/f78/f84 超大/大/中/小单净额）
//   push2.eastmoney.com/api/qt/clist/get         个股（fs 沪深京 A 股）或行业板块（fs=m:90+t:2）按 fid 排行
//   datacenter-web.eastmoney.com/api/data/v1/get 龙虎榜：RPT_BILLBOARD_DAILYDETAILSBUY / SELL 席位明细，RPT_DAILYBILLBOARD_DETAILSNEW 上榜股
//   own/hist/dates、own/hist/day?date=           云端历史：GET 取日期表 / 某天的结果；POST /hist/day 存一天（上传来的原样保存）
// 资金流由 Market 的分笔成交按单笔金额分档（超大 ≥100 万、大 ≥20 万、中 ≥4 万、其余小单）、主买减主卖算出；
// 龙虎榜按当天涨跌 ≥7%、振幅 ≥15%、换手 ≥20% 上榜，席位和金额由种子定，18:00 后才有当天的榜。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace StandIn
{
    public static class FeedEndpoints
    {
        static Market M { get { return Market.Shared; } }

        public static void Register()
        {
            Http.Route("push2.eastmoney.com", "/api/qt/ulist.np/get", UList);
            Http.Route("push2.eastmoney.com", "/api/qt/clist/get", CList);
            Http.Route("datacenter-web.eastmoney.com", "/api/data/v1/get", DataCenter);
            Http.Route("own", "/hist/", Hist);
        }

        // ---------- 资金流 ----------

        /// <summary>一只票（或一个行业）到时钟为止的资金流：Net[0..3] = 超大/大/中/小单净额（元）。</summary>
        class Flow { public Security Sec; public string Industry; public double Price, Pct, Amount; public double[] Net = new double[4]; public double Main { get { return Net[0] + Net[1]; } } }

        static readonly object _lk = new object();
        static readonly Dictionary<string, Flow> _flows = new Dictionary<string, Flow>();
        static string _flowsAt = "";

        static Flow FlowOf(Security s)
        {
            string at = Market.Clock().ToString("yyyyMMddHHmm");
            lock (_lk)
            {
                if (_flowsAt != at) { _flows.Clear(); _flowsAt = at; }
                Flow f;
                if (_flows.TryGetValue(s.Code, out f)) return f;
            }
            var q = M.Quote(s.Code);
            var x = new Flow { Sec = s, Industry = s.Industry, Price = q.Price, Pct = q.ChangePct, Amount = q.Amount };
            foreach (var t in M.Trades(s.Code))
            {
                if (t.Side == 'M') continue;
                int k = t.Amount >= 1e6 ? 0 : t.Amount >= 2e5 ? 1 : t.Amount >= 4e4 ? 2 : 3;
                x.Net[k] += t.Side == 'B' ? t.Amount : -t.Amount;
            }
            lock (_lk) _flows[s.Code] = x;
            return x;
        }

        static string Field(Flow f, string k)
        {
            Func<double, string> pct = v => Json.N(f.Amount > 0 ? v / f.Amount * 100 : 0, 2);
            switch (k)
            {
                case "f2": return f.Sec == null ? "\"-\"" : Json.F(f.Price, f.Sec.Decimals);
                case "f3": return Json.N(f.Pct, 2);
                case "f6": return Json.N(f.Amount, 0);
                case "f12": return Json.S(f.Sec == null ? "BK" + (400 + Array.IndexOf(Universe.Industries, f.Industry) + 1).ToString("D4") : f.Sec.Pure);
                case "f13": return f.Sec == null ? "90" : f.Sec.Exchange == "sh" ? "1" : "0";
                case "f14": return Json.S(f.Sec == null ? f.Industry : f.Sec.Name);
                case "f62": return Json.N(f.Main, 0);
                case "f184": return pct(f.Main);
                case "f66": return Json.N(f.Net[0], 0);
                case "f69": return pct(f.Net[0]);
                case "f72": return Json.N(f.Net[1], 0);
                case "f75": return pct(f.Net[1]);
                case "f78": return Json.N(f.Net[2], 0);
                case "f81": return pct(f.Net[2]);
                case "f84": return Json.N(f.Net[3], 0);
                case "f87": return pct(f.Net[3]);
                case "f100": return Json.S(f.Industry ?? "");
                default: return "\"-\"";
            }
        }

        static void SendDiff(Req r, List<Flow> rows, int total)
        {
            var fields = r.Q("fields", "f12,f14,f62").Split(',');
            var items = rows.Select(f => "{" + string.Join(",", fields.Select(k => Json.S(k) + ":" + Field(f, k))) + "}");
            r.Json("{\"rc\":0,\"rt\":6,\"lt\":1,\"full\":1,\"data\":" + (total == 0 ? "null" : "{\"total\":" + total + ",\"diff\":" + Json.Arr(items) + "}") + "}");
        }

        static void UList(Req r)
        {
            var rows = new List<Flow>();
            foreach (var sid in r.Q("secids").Split(','))
            {
                var s = M.Find(sid.Trim());
                if (s != null && s.Kind == Kind.Stock) rows.Add(FlowOf(s));
            }
            SendDiff(r, rows, rows.Count);
        }

        static void CList(Req r)
        {
            List<Flow> all = M.Stocks().Select(FlowOf).ToList();
            // Any fs without m:90 ranks every stock Market holds, whereas Eastmoney's clist limits
            // the list to the boards that fs names.
            if (r.Q("fs").Contains("m:90"))
                all = all.GroupBy(f => f.Industry).Select(g =>
                {
                    var x = new Flow { Industry = g.Key, Amount = g.Sum(f => f.Amount) };
                    for (int k = 0; k < 4; k++) x.Net[k] = g.Sum(f => f.Net[k]);
                    x.Pct = x.Amount > 0 ? g.Sum(f => f.Pct * f.Amount) / x.Amount : 0;
                    return x;
                }).ToList();
            string fid = r.Q("fid", "f3");
            Func<Flow, double> key = f => { double v; return double.TryParse(Field(f, fid).Trim('"'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; };
            all = (r.Q("po", "1") == "1" ? all.OrderByDescending(key) : all.OrderBy(key)).ToList();
            int pz = Math.Max(1, int.Parse(r.Q("pz", "20"))), pn = Math.Max(1, int.Parse(r.Q("pn", "1")));
            SendDiff(r, all.Skip((pn - 1) * pz).Take(pz).ToList(), all.Count);
        }

        // ---------- 龙虎榜 ----------

        static readonly string[] Depts = {
            "机构专用", "机构专用", "深股通专用", "沪股通专用",
            "中国银河证券股份有限公司绍兴证券营业部", "中信证券股份有限公司上海溧阳路证券营业部",
            "国泰君安证券股份有限公司上海江苏路证券营业部", "华鑫证券有限责任公司上海分公司",
            "东方财富证券股份有限公司拉萨团结路第二证券营业部", "东方财富证券股份有限公司拉萨东环路第二证券营业部",
            "国盛证券有限责任公司宁波桑田路证券营业部", "华泰证券股份有限公司深圳益田路荣超商务中心证券营业部",
            "光大证券股份有限公司佛山绿景路证券营业部", "财通证券股份有限公司杭州庆春路证券营业部",
            "招商证券股份有限公司深圳深南东路证券营业部", "中信建投证券股份有限公司北京朝阳门北大街证券营业部",
            "海通证券股份有限公司上海建国西路证券营业部", "广发证券股份有限公司广州天河北路证券营业部",
            "兴业证券股份有限公司福州湖东路证券营业部", "申万宏源证券有限公司上海闵行区东川路证券营业部",
        };

        class Listed { public Security Sec; public DateTime Day; public double Close, Pct, Amount; public string Why; }

        /// <summary>最近一个已公布龙虎榜的交易日（当天 18:00 后才算）。</summary>
        static DateTime LatestLhbDay()
        {
            var d = M.LatestDay(Kind.Stock);
            if (d == Market.Clock().Date && Market.Clock().Hour < 18) d = d.AddDays(-1);
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
            return d;
        }

        static List<Listed> ListedOn(DateTime day)
        {
            var l = new List<Listed>();
            if (day > LatestLhbDay() || day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday) return l;
            foreach (var s in M.Stocks())
            {
                var bars = M.Daily(s.Code);
                int i = bars.FindIndex(b => b.Time.Date == day.Date);
                if (i <= 0) continue;
                Bar b0 = bars[i - 1], b1 = bars[i];
                double pct = (b1.Close - b0.Close) / b0.Close * 100, amp = (b1.High - b1.Low) / b0.Close * 100, turn = b1.Volume / s.FloatShares * 100;
                string why = pct >= 7 ? "日涨幅偏离值达7%的证券" : pct <= -7 ? "日跌幅偏离值达7%的证券" : amp >= 15 ? "日振幅值达15%的证券" : turn >= 20 ? "日换手率达20%的证券" : null;
                if (why != null) l.Add(new Listed { Sec = s, Day = day.Date, Close = b1.Close, Pct = pct, Amount = b1.Amount, Why = why });
            }
            return l;
        }

        static string Row(Listed x, string dept, double buy, double sell)
        {
            return Json.Obj("SECURITY_CODE", x.Sec.Pure, "SECUCODE", x.Sec.Pure + "." + x.Sec.Exchange.ToUpperInvariant(), "SECURITY_NAME_ABBR", x.Sec.Name,
                "TRADE_DATE", x.Day.ToString("yyyy-MM-dd 00:00:00"), "OPERATEDEPT_NAME", dept, "BUY", Math.Round(buy), "SELL", Math.Round(sell),
                "NET", Math.Round(buy - sell), "CHANGE_RATE", Math.Round(x.Pct, 4), "CLOSE_PRICE", x.Close, "EXPLANATION", x.Why);
        }

        /// <summary>一只上榜股的买方（buySide）或卖方前五席位：主方向的金额占当日成交 1%~5%，另一边零头。</summary>
        static List<string> Seats(Listed x, bool buySide)
        {
            var r = new Rng(Rng.Hash(M.Seed, "lhb:" + x.Sec.Code), (x.Day - Market.Epoch).Days, buySide ? 1 : 2);
            var rows = new List<string>();
            var used = new HashSet<int>();
            double tilt = x.Pct > 0 == buySide ? 1.4 : 0.8;
            while (rows.Count < 5)
            {
                int k = r.Int(0, Depts.Length);
                if (!used.Add(k)) continue;
                double main = x.Amount * (0.01 + 0.04 * r.U()) * tilt, side = main * 0.3 * r.U();
                rows.Add(buySide ? Row(x, Depts[k], main, side) : Row(x, Depts[k], side, main));
            }
            return rows;
        }

        static void DataCenter(Req r)
        {
            string report = r.Q("reportName");
            // Only the first yyyy-MM-dd in filter is used, and other conditions such as a security
            // code are ignored, whereas the Eastmoney datacenter applies the whole filter
            // expression.
            var m = Regex.Match(r.Q("filter"), @"\d{4}-\d{2}-\d{2}");
            DateTime day = m.Success ? DateTime.Parse(m.Value) : LatestLhbDay();
            var rows = new List<string>();
            if (report == "RPT_BILLBOARD_DAILYDETAILSBUY" || report == "RPT_BILLBOARD_DAILYDETAILSSELL")
                foreach (var x in ListedOn(day)) rows.AddRange(Seats(x, report.EndsWith("BUY")));
            else if (report == "RPT_DAILYBILLBOARD_DETAILSNEW")
                foreach (var x in ListedOn(day)) rows.Add(Json.Obj("SECURITY_CODE", x.Sec.Pure, "SECURITY_NAME_ABBR", x.Sec.Name,
                    "TRADE_DATE", x.Day.ToString("yyyy-MM-dd 00:00:00"), "CHANGE_RATE", Math.Round(x.Pct, 4), "CLOSE_PRICE", x.Close, "EXPLANATION", x.Why));
            if (rows.Count == 0) { r.Json("{\"version\":null,\"result\":null,\"success\":false,\"message\":\"返回数据为空\",\"code\":9201}"); return; }
            int size = Math.Max(1, int.Parse(r.Q("pageSize", "50"))), page = Math.Max(1, int.Parse(r.Q("pageNumber", "1")));
            int pages = (rows.Count + size - 1) / size;
            r.Json("{\"result\":{\"pages\":" + pages + ",\"data\":" + Json.Arr(rows.Skip((page - 1) * size).Take(size)) + ",\"count\":" + rows.Count
                + "},\"success\":true,\"message\":\"ok\",\"code\":0}");
        }

        // ---------- 云端历史 ----------

        static readonly SortedDictionary<string, string> _days = new SortedDictionary<string, string>(StringComparer.Ordinal);

        static void Hist(Req r)
        {
            if (r.Path == "/hist/dates") { lock (_days) r.Json(Json.Obj("dates", new Json.Raw(Json.Arr(_days.Keys.Select(k => Json.S(k)))))); return; }
            if (r.Path != "/hist/day") { r.Text("no such path", "text/plain; charset=utf-8", 404); return; }
            string date = r.Q("date");
            if (r.Method == "POST")
            {
                if (date.Length == 0) date = Json.Str(Json.Parse(r.Body), "date");
                if (!Regex.IsMatch(date, @"^\d{4}-\d{2}-\d{2}$")) { r.Json("{\"ok\":false,\"msg\":\"date 要写成 yyyy-MM-dd\"}", 400); return; }
                Json.Parse(r.Body);   // 坏 JSON 直接 500，不存
                lock (_days) _days[date] = r.Body;
                r.Json("{\"ok\":true}");
                return;
            }
            string body;
            lock (_days) _days.TryGetValue(date, out body);
            if (body == null) r.Text("no record for " + date, "text/plain; charset=utf-8", 404);
            else r.Json(body);
        }
    }
}
