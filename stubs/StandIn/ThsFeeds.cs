// 替身：同花顺和 stockapi 的接口 ——
//   data.10jqka.com.cn/dataapi/limit_up/limit_up_pool   同花顺涨停池（涨停原因、板型、几天几板、首封时间戳）
//   d.10jqka.com.cn/v6/time/CODE/last.js                同花顺当日分时（"HHMM,价,量(股),均价,额;…"，9:30 前给上一交易日）
//   www.stockapi.com.cn/v1/youzi/all?date=yyyy-MM-dd    游资龙虎榜（当天收盘后才有；上榜 = 涨跌幅 ≥7% 或涨停，席位按代码和日期定）
// 全部由 Market 按时钟算出。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace StandIn
{
    public static class ThsFeeds
    {
        static Market M { get { return Market.Shared; } }

        public static void Register()
        {
            Http.Route("data.10jqka.com.cn", "/dataapi/limit_up/limit_up_pool", LimitUpPool);
            Http.Route("d.10jqka.com.cn", "/v6/time/", Time);
            Http.Route("www.stockapi.com.cn", "/v1/youzi/all", Youzi);
        }

        /// <summary>北京时间 → 10 位秒时间戳。</summary>
        static long Unix(DateTime t) { return t == DateTime.MinValue ? 0 : (long)(t - new DateTime(1970, 1, 1, 8, 0, 0)).TotalSeconds; }

        // ---------- 涨停池 ----------

        static void LimitUpPool(Req r)
        {
            var day = EmFeeds.PoolDay(r.Q("date"));
            string pageHead(int total, int limit, int page) { return Json.Obj("limit", limit, "total", total, "count", Math.Max(1, (total + limit - 1) / limit), "page", page); }
            int page, limit;
            if (!int.TryParse(r.Q("page", "1"), out page) || page < 1) page = 1;
            if (!int.TryParse(r.Q("limit", "15"), out limit) || limit < 1) limit = 15;
            if (day == DateTime.MinValue) { r.Json(Json.Obj("status_code", 0, "status_msg", "success", "data", new Json.Raw(Json.Obj("page", new Json.Raw(pageHead(0, limit, page)), "info", new Json.Raw("[]"), "date", r.Q("date"))))); return; }
            bool noBj = r.Q("filter").Length > 0;   // HS,GEM2STAR = 沪深主板 + 创业板科创板，不含北交所
            var list = M.LimitList(day, false).Where(x => !(noBj && x.Sec.Exchange == "bj")).OrderBy(x => x.FirstSeal).ToList();
            if (r.Q("order_type", "0") == "1") list.Reverse();
            var broken = M.LimitList(day, true).Count;
            var items = list.Skip((page - 1) * limit).Take(limit).Select(x =>
            {
                var s = x.Sec;
                string high = x.Boards <= 1 ? "首板" : x.Boards + "天" + x.Boards + "板";
                string type = x.OneWord ? "一字板" : x.Opens > 0 && x.FirstSeal.Hour == 9 && x.FirstSeal.Minute <= 30 ? "T字板" : "换手板";
                return Json.Obj("open_num", x.Opens, "first_limit_up_time", Unix(x.FirstSeal).ToString(), "last_limit_up_time", Unix(x.LastSeal).ToString(),
                    "code", s.Pure, "limit_up_type", type, "order_volume", Math.Round(x.SealLots * 100), "is_new", 0,
                    "currency_value", Math.Round(x.Price * s.FloatShares), "market_id", s.Exchange == "sh" ? 17 : 33, "is_again_limit", x.Opens > 0 ? 1 : 0,
                    "change_rate", Math.Round(x.ChangePct, 3), "turnover_rate", Math.Round(x.Turnover, 3), "reason_type", string.Join("+", s.Concepts),
                    "order_amount", Math.Round(x.SealLots * 100 * x.LimitUp), "high_days", high, "name", s.Name, "high", high,
                    "change_tag", x.Opens > 0 ? "LIMIT_BACK" : "LIMIT_UP", "market_type", "HS", "latest", x.Price);
            });
            string count = Json.Obj("today", new Json.Raw(Json.Obj("num", list.Count, "history_num", list.Count + broken, "rate", list.Count + broken > 0 ? Math.Round((double)list.Count / (list.Count + broken), 4) : 0, "open_num", broken)));
            r.Json(Json.Obj("status_code", 0, "status_msg", "success", "data", new Json.Raw(Json.Obj(
                "page", new Json.Raw(pageHead(list.Count, limit, page)), "info", new Json.Raw(Json.Arr(items)),
                "limit_up_count", new Json.Raw(count), "date", day.ToString("yyyyMMdd")))));
        }

        // ---------- 分时 ----------

        /// <summary>同花顺代码 → 品种：hs_600000 / 600000 / sh600000 / zs_1A0001（上证指数）/ zs_399001。</summary>
        static Security FromThs(string ths)
        {
            string t = ths.Substring(ths.LastIndexOf('_') + 1);
            if (t.ToUpperInvariant() == "1A0001") return M.Find("sh000001");
            if (ths.StartsWith("zs_") && t.Length == 6) return M.Find((t.StartsWith("399") ? "sz" : "sh") + t);
            return M.Find(t) ?? M.Find("sz" + t) ?? M.Find("sh" + t) ?? M.Find("bj" + t);
        }

        static void Time(Req r)
        {
            // /v6/time/{code}/last.js
            var seg = r.Path.Substring("/v6/time/".Length).Split('/');
            string ths = seg[0];
            var s = FromThs(ths);
            if (s == null || s.Kind == Kind.Us || s.Kind == Kind.Futures) { r.Text("quotebridge_v6_time_" + ths + "_last({})", "application/x-javascript; charset=utf-8"); return; }
            var mins = M.Minutes(s.Code, 1);
            var day = mins.Count > 0 ? mins[0].Time.Date : M.LatestDay(s.Kind);
            var d = M.Daily(s.Code);
            double pre = d.Count > 1 ? d[d.Count - 2].Close : 0, open = mins.Count > 0 ? mins[0].Open : 0;
            var sb = new StringBuilder();
            sb.Append("0930,").Append(Json.F(open, s.Decimals)).Append(",0,").Append(Json.F(open, s.Decimals)).Append(",0");
            double v = 0, a = 0;
            foreach (var b in mins)
            {
                v += b.Volume; a += b.Amount;
                sb.Append(';').Append(b.Time.ToString("HHmm")).Append(',').Append(Json.F(b.Close, s.Decimals)).Append(',').Append(Json.F(b.Volume, 0))
                  .Append(',').Append(Json.F(v > 0 ? a / v : b.Close, 3)).Append(',').Append(Json.F(b.Amount, 2));
            }
            string body = Json.Obj(ths, new Json.Raw(Json.Obj("name", s.Name, "open", 1, "rt", "0930-1130,1300-1500", "num", mins.Count + 1,
                "pre", Json.F(pre, s.Decimals), "date", day.ToString("yyyyMMdd"), "data", sb.ToString(), "isTrading", mins.Count < Market.GridCount(s.Kind) ? 1 : 0)));
            r.Text("quotebridge_v6_time_" + ths + "_last(" + body + ")", "application/x-javascript; charset=utf-8");
        }

        // ---------- 游资龙虎榜 ----------

        static readonly string[,] Seats = {
            { "章盟主", "国泰君安证券股份有限公司上海江苏路证券营业部" }, { "炒股养家", "华鑫证券有限责任公司上海宛平南路证券营业部" },
            { "赵老哥", "中国银河证券股份有限公司绍兴证券营业部" }, { "作手新一", "国泰君安证券股份有限公司南京太平南路证券营业部" },
            { "方新侠", "兴业证券股份有限公司陕西分公司" }, { "上塘路", "财通证券股份有限公司杭州上塘路证券营业部" },
            { "佛山无影脚", "光大证券股份有限公司佛山绿景路证券营业部" }, { "陈小群", "中国银河证券股份有限公司大连黄河路证券营业部" },
            { "小鳄鱼", "南京证券股份有限公司南京大钟亭证券营业部" }, { "宁波桑田路", "国盛证券有限责任公司宁波桑田路证券营业部" },
            { "量化打板", "华鑫证券有限责任公司上海分公司" },
        };

        static void Youzi(Req r)
        {
            var day = EmFeeds.PoolDay(r.Q("date").Replace("-", ""));
            var rows = new List<string>();
            bool closed = day != DateTime.MinValue && (day < M.LatestDay(Kind.Stock) || Market.Clock() >= day.AddHours(15));
            if (closed)
                foreach (var s in M.Stocks())
                {
                    var x = M.Limit(s.Code, day);
                    if (x == null || !(x.Sealed || Math.Abs(x.ChangePct) >= 7)) continue;
                    var g = new Rng(s.Seed, day.Ticks / TimeSpan.TicksPerDay, 11);
                    int n = 1 + g.Int(0, 3);
                    var used = new HashSet<int>();
                    for (int k = 0; k < n; k++)
                    {
                        int j = g.Int(0, Seats.GetLength(0));
                        if (!used.Add(j)) continue;
                        double buy = x.Amount * (0.004 + 0.03 * g.U()) / 1e4, sell = buy * g.U() * 0.7;
                        if (x.ChangePct < 0) { double t = buy; buy = sell; sell = t; }
                        rows.Add(Json.Obj("yzmc", Seats[j, 0], "yyb", Seats[j, 1], "gpdm", s.Pure, "gpmc", s.Name, "gl", string.Join(",", s.Concepts),
                            "mrje", Math.Round(buy, 2), "mcje", Math.Round(sell, 2), "jlrje", Math.Round(buy - sell, 2), "sbrq", day.ToString("yyyy-MM-dd")));
                    }
                }
            r.Json(Json.Obj("code", 20000, "msg", "success", "data", new Json.Raw(Json.Arr(rows))));
        }
    }
}
