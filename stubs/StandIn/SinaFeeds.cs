// 替身：新浪财经的行情接口 ——
//   vip.stock.finance.sina.com.cn/.../Market_Center.getHQNodeData       全市场分页列表（JSON，中文写成 \uXXXX）
//   vip.stock.finance.sina.com.cn/.../Market_Center.getHQNodeStockCount 节点股票数（"5123"）
//   suggest3.sinajs.cn/suggest/type=41&key=..                           搜索联想（var suggestdata="…";，GBK）
//   hq.sinajs.cn/list=..                                                实时串（A 股、gb_ 美股、nf_ 期货合约、hf_ 外盘期货、fx_ 外汇，GBK）
//   stock.finance.sina.com.cn/usstock/api/jsonp.php/CB/US_CategoryService.getList   美股列表（jsonp）
// 全部由 Market 按时钟算出。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace StandIn
{
    public static class SinaFeeds
    {
        static Market M { get { return Market.Shared; } }
        const string Node = "/quotes_service/api/json_v2.php/Market_Center.";

        public static void Register()
        {
            Http.Route("vip.stock.finance.sina.com.cn", Node + "getHQNodeData", NodeData);
            Http.Route("vip.stock.finance.sina.com.cn", Node + "getHQNodeStockCount", r => r.Gbk("\"" + NodeMembers(r.Q("node", "hs_a")).Count + "\""));
            Http.Route("suggest3.sinajs.cn", "/suggest/", Suggest);
            Http.Route("hq.sinajs.cn", "/", Hq);
            Http.Route("stock.finance.sina.com.cn", "/usstock/api/jsonp.php/", UsList);
        }

        static string P(Security s, double v) { return Json.F(v, s.Decimals); }

        // ---------- 全市场列表 ----------

        static List<Security> NodeMembers(string node)
        {
            Func<Security, bool> pick;
            switch (node)
            {
                case "sh_a": pick = s => s.IsA && s.Exchange == "sh"; break;
                case "sz_a": pick = s => s.IsA && s.Exchange == "sz"; break;
                case "cyb": pick = s => s.IsA && s.Pure.StartsWith("30"); break;
                case "kcb": pick = s => s.IsA && s.Pure.StartsWith("68"); break;
                case "hs_bjs": pick = s => s.IsA && s.Exchange == "bj"; break;
                case "etf_hq_fund": pick = s => s.Kind == Kind.Etf; break;
                case "hs_a": pick = s => s.IsA && s.Exchange != "bj"; break;
                default: pick = s => false; break;
            }
            return M.All.Where(pick).ToList();
        }

        static void NodeData(Req r)
        {
            int page, num;
            if (!int.TryParse(r.Q("page", "1"), out page) || page < 1) page = 1;
            if (!int.TryParse(r.Q("num", "40"), out num) || num < 1) num = 40;
            var rows = new List<KeyValuePair<Quote, Dictionary<string, object>>>();
            foreach (var s in NodeMembers(r.Q("node", "hs_a")))
            {
                var q = M.Quote(s.Code);
                var book = QqFeeds.Book(q);
                double pe = 0, pb = 0;
                if (s.Kind == Kind.Stock) QqFeeds.Valuation(s, q.Price, out pe, out pb);
                var d = new Dictionary<string, object> {
                    { "symbol", s.Code }, { "code", s.Pure }, { "name", s.Name },
                    { "trade", q.Price }, { "pricechange", Math.Round(q.Change, s.Decimals) }, { "changepercent", Math.Round(q.ChangePct, 3) },
                    { "buy", book[0][0] }, { "sell", book[2][0] }, { "settlement", q.PreClose }, { "open", q.Open }, { "high", q.High }, { "low", q.Low },
                    { "volume", q.Volume * Market.Unit(s) }, { "amount", Math.Round(q.Amount) }, { "ticktime", q.Time.ToString("HH:mm:ss") },
                    { "per", Math.Round(pe, 3) }, { "pb", Math.Round(pb, 3) }, { "mktcap", Math.Round(q.TotalCap / 1e4, 4) }, { "nmc", Math.Round(q.FloatCap / 1e4, 4) },
                    { "turnoverratio", Math.Round(q.Turnover, 5) } };
                rows.Add(new KeyValuePair<Quote, Dictionary<string, object>>(q, d));
            }
            string key = r.Q("sort", "symbol");
            bool asc = r.Q("asc", "1") != "0";
            Comparison<KeyValuePair<Quote, Dictionary<string, object>>> cmp = (a, b) =>
            {
                object x, y;
                a.Value.TryGetValue(key, out x); b.Value.TryGetValue(key, out y);
                int c = x is double && y is double ? ((double)x).CompareTo((double)y) : string.CompareOrdinal(Convert.ToString(x), Convert.ToString(y));
                if (c == 0) c = string.CompareOrdinal(a.Key.Sec.Code, b.Key.Sec.Code);
                return asc ? c : -c;
            };
            rows.Sort(cmp);
            var items = rows.Skip((page - 1) * num).Take(num).Select(kv =>
            {
                var sb = new StringBuilder("{");
                foreach (var f in kv.Value)
                {
                    if (sb.Length > 1) sb.Append(',');
                    sb.Append(Json.S(f.Key)).Append(':').Append(f.Value is string ? Json.S((string)f.Value, true) : Json.N((double)f.Value, 5));
                }
                return sb.Append('}').ToString();
            });
            r.Gbk(Json.Arr(items), "application/json; charset=GBK");
        }

        // ---------- 搜索联想 ----------

        static void Suggest(Req r)
        {
            // 参数写在路径里：/suggest/type=41&key=..&name=suggestdata
            var q = Req.ParseQuery(r.Path.Substring("/suggest/".Length));
            foreach (var kv in r.Query) q[kv.Key] = kv.Value;
            string type, key, name;
            q.TryGetValue("type", out type); q.TryGetValue("key", out key); q.TryGetValue("name", out name);
            key = (key ?? "").Trim();
            var types = (type ?? "11,41").Split(',');
            var hits = new List<string>();
            if (key.Length > 0)
                foreach (var s in M.All)
                {
                    bool us = s.Kind == Kind.Us;
                    string t = us ? "41" : s.Kind == Kind.Stock ? "11" : s.Kind == Kind.Etf ? "203" : s.Kind == Kind.Index ? "12" : "";
                    if (Array.IndexOf(types, t) < 0) continue;
                    if (!s.Pure.StartsWith(key, StringComparison.OrdinalIgnoreCase) && s.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string c = us ? s.Pure.ToLowerInvariant() : s.Pure, full = us ? s.Pure.ToLowerInvariant() : s.Code;
                    hits.Add(string.Join(",", s.Name, t, c, full, s.Name, "", s.Name, "99", "1", "", "", ""));
                    if (hits.Count >= 10) break;
                }
            r.Gbk("var " + (string.IsNullOrEmpty(name) ? "suggestvalue" : name) + "=\"" + string.Join(";", hits) + "\";", "application/javascript; charset=GBK");
        }

        // ---------- hq.sinajs.cn 实时串 ----------

        static void Hq(Req r)
        {
            var sb = new StringBuilder();
            foreach (var c in r.Codes("list"))
                sb.Append("var hq_str_").Append(c).Append("=\"").Append(HqLine(c)).Append("\";\n");
            r.Gbk(sb.ToString(), "application/javascript; charset=GBK");
        }

        static string HqLine(string c)
        {
            string lo = c.ToLowerInvariant();
            if (lo.StartsWith("nf_")) return Futures(c.Substring(3).ToUpperInvariant());
            var s = M.Find(c);
            if (s == null) return "";
            if (lo.StartsWith("gb_") && s.Kind == Kind.Us) return Us(M.Quote(s.Code));
            if (lo.StartsWith("hf_") && s.Kind == Kind.Futures) return Global(M.Quote(s.Code));
            if (lo.StartsWith("fx_") && s.Kind == Kind.Futures) return Forex(M.Quote(s.Code));
            if (lo.Length != 8 || s.Kind == Kind.Us || s.Kind == Kind.Futures) return "";
            var q = M.Quote(s.Code);
            var b = QqFeeds.Book(q);
            double u = Market.Unit(s);
            var f = new List<string> { s.Name, P(s, q.Open), P(s, q.PreClose), P(s, q.Price), P(s, q.High), P(s, q.Low), P(s, b[0][0]), P(s, b[2][0]),
                Json.F(q.Volume * u, 0), Json.F(q.Amount, 3) };
            for (int k = 0; k < 5; k++) { f.Add(Json.F(b[1][k] * u, 0)); f.Add(P(s, b[0][k])); }
            for (int k = 0; k < 5; k++) { f.Add(Json.F(b[3][k] * u, 0)); f.Add(P(s, b[2][k])); }
            f.Add(q.Time.ToString("yyyy-MM-dd")); f.Add(q.Time.ToString("HH:mm:ss")); f.Add("00"); f.Add("");
            return string.Join(",", f);
        }

        /// <summary>gb_ 美股：名称,现价,涨跌%,北京时间,涨跌额,开,高,低,52周高,52周低,量,10日均量,总市值,EPS,PE,…,26 昨收。</summary>
        static string Us(Quote q)
        {
            var s = q.Sec;
            var d = M.Daily(s.Code);
            double hi, lo;
            YearRange(d, out hi, out lo);
            double avg = d.Skip(Math.Max(0, d.Count - 11)).Take(10).Average(x => x.Volume);
            var g = new Rng(s.Seed, 0, 9);
            // EPS is drawn from the security's seed rather than taken from company results, so the
            // EPS and the PE derived from it (price divided by that EPS) are invented figures; the
            // real gb_ string carries actual reported values.
            double eps = s.Base / (10 + 40 * g.U());
            var f = new List<string> { s.Name, P(s, q.Price), Json.F(q.ChangePct, 2), q.Time.ToString("yyyy-MM-dd HH:mm:ss"), P(s, q.Change),
                P(s, q.Open), P(s, q.High), P(s, q.Low), P(s, hi), P(s, lo), Json.F(q.Volume, 0), Json.F(avg, 0), Json.F(q.TotalCap, 0),
                Json.F(eps, 2), Json.F(q.Price / eps, 2), "", "0.00", "0.00", "0.00", Json.F(s.TotalShares, 0), "", P(s, q.Price), "0.00", "0.00",
                q.Time.AddHours(-12).ToString("MMM dd hh:mmtt", System.Globalization.CultureInfo.InvariantCulture) + " EDT",
                q.Time.AddHours(-12).ToString("MMM dd hh:mmtt", System.Globalization.CultureInfo.InvariantCulture) + " EDT", P(s, q.PreClose), "0" };
            return string.Join(",", f);
        }

        // 近一年（250 根日线）的最高、最低
        static void YearRange(List<Bar> d, out double hi, out double lo)
        {
            hi = d.Skip(Math.Max(0, d.Count - 250)).Max(x => x.High); lo = d.Skip(Math.Max(0, d.Count - 250)).Min(x => x.Low);
        }

        /// <summary>hf_ 外盘期货：现价,,买,卖,高,低,时间,昨收,开,持仓,买量,卖量,日期,名称,成交量。</summary>
        static string Global(Quote q)
        {
            var s = q.Sec;
            return string.Join(",", P(s, q.Price), "", P(s, q.Bid1), P(s, q.Ask1), P(s, q.High), P(s, q.Low), q.Time.ToString("HH:mm:ss"), P(s, q.PreClose),
                P(s, q.Open), Json.F(s.FloatShares, 0), Json.F(q.Bid1Vol, 0), Json.F(q.Ask1Vol, 0), q.Time.ToString("yyyy-MM-dd"), s.Name, Json.F(q.Volume, 0));
        }

        /// <summary>fx_ 外汇：时间,买,卖,昨收,点差,开,高,低,现价,名称,涨跌%,涨跌,振幅%,报价机构,年高,年低,,日期。</summary>
        static string Forex(Quote q)
        {
            var s = q.Sec;
            double hi, lo;
            YearRange(M.Daily(s.Code), out hi, out lo);
            return string.Join(",", q.Time.ToString("HH:mm:ss"), P(s, q.Bid1), P(s, q.Ask1), P(s, q.PreClose), Json.F((q.Ask1 - q.Bid1) / s.Tick, 0),
                P(s, q.Open), P(s, q.High), P(s, q.Low), P(s, q.Price), s.Name, Json.F(q.ChangePct, 2), P(s, q.Change),
                Json.F(q.PreClose > 0 ? (q.High - q.Low) / q.PreClose * 100 : 0, 4), "", P(s, hi), P(s, lo), "", q.Time.ToString("yyyy-MM-dd"));
        }

        /// <summary>nf_ 期货合约：名称,时间,开,高,低,昨收,买价,卖价,最新,均价,昨结算,买量,卖量,持仓量,成交量,交易所,品种,日期。
        /// 中金所（股指）另是一种排法：开,高,低,最新,成交量,成交额,持仓量,今收,今结算,涨停,跌停,昨虚实度,今虚实度,昨收,昨结算,昨持仓,
        /// 买一价,买一量…（五档）,卖一价,卖一量…（五档）,36 日期,时间,合约乘数,1,（八个空）,均价,名称。
        /// 主力月（离现在最近、至少隔一个月的活跃月；股指为当月）持仓和成交最大，价格由主连价格加期限升水；一年以外或过期的合约无数据。</summary>
        static string Futures(string contract)
        {
            int i = 0;
            while (i < contract.Length && char.IsLetter(contract[i])) i++;
            string prod = contract.Substring(0, i), tail = contract.Substring(i);
            var main = M.Find("nf_" + prod + "0");
            if (main == null) return "";
            var q = M.Quote(main.Code);
            string pname = main.Name.Replace("连续", "");
            double price = q.Price, pre = q.PreClose, open = q.Open, high = q.High, low = q.Low, oi = 0, vol = q.Volume;
            string name = main.Name;
            if (tail != "0")
            {
                int yymm;
                if (tail.Length != 4 || !int.TryParse(tail, out yymm)) return "";
                var now = Market.Clock();
                // A month part outside 1 to 12 is clamped instead of rejected, so a contract such
                // as RB2513 is answered as month 12 of year 25 if that falls in the window below,
                // whereas the real feed has no such contract and returns an empty string.
                var m = new DateTime(2000 + yymm / 100, Math.Max(1, Math.Min(12, yymm % 100)), 1);
                int ahead = (m.Year - now.Year) * 12 + m.Month - now.Month;
                if (ahead < 0 || ahead > 12) return "";
                bool cf = main.Exchange == "CFFEX";   // 股指：每月都有合约，当月的最活跃
                int[] active = prod == "AU" ? new[] { 6, 12 } : cf ? Enumerable.Range(1, 12).ToArray() : new[] { 1, 5, 10 };
                var mainMonth = new DateTime(now.Year, now.Month, 1).AddMonths(cf ? 0 : 2);
                while (Array.IndexOf(active, mainMonth.Month) < 0) mainMonth = mainMonth.AddMonths(1);
                int dist = Math.Abs((m.Year - mainMonth.Year) * 12 + m.Month - mainMonth.Month);
                double w = Array.IndexOf(active, m.Month) >= 0 ? 1.0 / (1 + dist) : 0.03 / (1 + dist);
                double k = 1 + 0.003 * ((m.Year - mainMonth.Year) * 12 + m.Month - mainMonth.Month);
                price *= k; pre *= k; open *= k; high *= k; low *= k; vol *= w;
                oi = Math.Round(main.FloatShares * w);
                name = pname + tail;
            }
            else oi = main.FloatShares;
            Func<double, string> p = v => Json.F(Math.Round(v, main.Decimals), 3);
            if (main.Exchange == "CFFEX")
            {
                int mult = prod == "IF" ? 300 : 200;
                // Bid one is always 0.2 below the last price with a fixed size of 12, and ask one
                // is the last price with a fixed size of 15; the real feed reports the market's
                // actual best quotes and sizes.
                var f = new List<string> { p(open), p(high), p(low), p(price), Json.F(Math.Round(vol), 0), Json.F(Math.Round(vol) * price * mult, 3), Json.F(oi, 3),
                    p(price), "0.000", p(pre * 1.1), p(pre * 0.9), "0.000", "0.000", p(pre), p(pre), Json.F(oi, 3), p(price - 0.2), "12" };
                for (int k = 0; k < 4; k++) { f.Add("0.000"); f.Add("0"); }
                f.Add(p(price)); f.Add("15");
                for (int k = 0; k < 4; k++) { f.Add("0.000"); f.Add("0"); }
                f.AddRange(new[] { q.Time.ToString("yyyy-MM-dd"), q.Time.ToString("HH:mm:ss"), mult.ToString(), "1", "", "", "", "", "", "", "", "", p((high + low + price) / 3), name });
                return string.Join(",", f);
            }
            string ex = main.Exchange == "DCE" ? "连" : main.Exchange == "CZCE" ? "郑" : "沪";
            // Bid is always exactly 1 below the last price and ask equals the last price, with bid
            // and ask volumes fixed at 12 and 15, where the real nf_ string carries live
            // order-book values.
            return string.Join(",", name, q.Time.ToString("HHmmss"), p(open), p(high), p(low), p(pre), p(price - 1), p(price), p(price), p((high + low + price) / 3), p(pre),
                "12", "15", Json.F(oi, 3), Json.F(Math.Round(vol), 0), ex, pname, q.Time.ToString("yyyy-MM-dd"), "0", "", "", "", "", "", "", "", "");
        }

        // ---------- 美股列表 ----------

        static void UsList(Req r)
        {
            // /usstock/api/jsonp.php/回调名/US_CategoryService.getList
            var seg = r.Path.Substring("/usstock/api/jsonp.php/".Length).Split('/');
            string cb = seg[0];
            int page, num;
            if (!int.TryParse(r.Q("page", "1"), out page) || page < 1) page = 1;
            if (!int.TryParse(r.Q("num", "20"), out num) || num < 1) num = 20;
            var us = M.All.Where(s => s.Kind == Kind.Us).Select(s => M.Quote(s.Code)).ToList();
            string key = r.Q("sort", "volume");
            Func<Quote, double> val = key == "chg" ? (Func<Quote, double>)(q => q.ChangePct) : key == "price" ? q => q.Price : key == "mktcap" ? q => q.TotalCap : q => q.Volume;
            us = (r.Q("asc", "0") == "1" ? us.OrderBy(val) : us.OrderByDescending(val)).ToList();
            var items = us.Skip((page - 1) * num).Take(num).Select(q =>
            {
                var s = q.Sec;
                // The English name is just the ticker plus a fixed " Inc." or " ETF Trust" suffix,
                // and pe is always empty, unlike the real list, which gives the company's
                // registered name and a PE figure.
                return Json.Obj("name", s.Pure + (s.Name.Contains("ETF") ? " ETF Trust" : " Inc."), "cname", s.Name, "category", s.Name.Contains("ETF") ? "ETF" : "股票",
                    "symbol", s.Pure, "price", q.Price, "diff", Math.Round(q.Change, 2), "chg", Math.Round(q.ChangePct, 2), "preclose", q.PreClose,
                    "open", q.Open, "high", q.High, "low", q.Low, "amplitude", Json.F(q.PreClose > 0 ? (q.High - q.Low) / q.PreClose * 100 : 0, 2) + "%",
                    "volume", q.Volume, "mktcap", Math.Round(q.TotalCap), "pe", "", "market", s.Exchange, "category_id", "");
            });
            r.Text("/*<script>location.href='//sina.com';</script>*/\n" + cb + "({\"count\":\"" + us.Count + "\",\"data\":" + Json.Arr(items) + "});",
                "application/javascript; charset=utf-8");
        }
    }
}
