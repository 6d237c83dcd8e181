// 替身：各网站的 K 线接口（MarketData 源链里的 HTTP 源要的）——
//   web.ifzq.gtimg.cn/appstock/app/fqkline/get?param=sh600000,day,,,320,qfq     腾讯日 / 周线
//   ifzq.gtimg.cn/appstock/app/kline/mkline?param=sh600000,m5,,320              腾讯分钟线
//   money.finance.sina.com.cn/.../CN_MarketData.getKLineData?symbol=&scale=&datalen=   新浪 A 股 K 线
//   d.10jqka.com.cn/v6/line/hs_600000/01/last.js                               同花顺日线
//   stock2.finance.sina.com.cn/futures/api/jsonp.php/var%20_RB0=/InnerFuturesNewService.getDailyKLine|getFewMinLine   新浪期货 K 线
//   stock2.finance.sina.com.cn/futures/api/jsonp.php/var%20_GC=/GlobalFuturesService.getGlobalFuturesDailyKLine      新浪外盘期货日线
//   gu.sina.cn/ft/api/jsonp.php/var%20_GC_5=/GlobalService.getMink?symbol=GC&type=5                                   新浪外盘期货分钟线
//   vip.stock.finance.sina.com.cn/forex/api/jsonp.php/var%20_fx_susdcny=/NewForexService.getDayKLine|getMinKline     新浪外汇 K 线
//   stock.finance.sina.com.cn/usstock/api/jsonp_v2.php/var%20_AAPL=/US_MinKService.getDailyK|getMinK                  新浪美股 K 线
// 全部由 Market 按时钟算出（今天盘中最后一根是到此刻为止的半根）。具体期货合约按主连的走势给。
using System;
using System.Collections.Generic;
using System.Linq;

namespace StandIn
{
    public static class KlineFeeds
    {
        static Market M { get { return Market.Shared; } }

        public static void Register()
        {
            Http.Route("web.ifzq.gtimg.cn", "/appstock/app/fqkline/get", QqDay);
            Http.Route("ifzq.gtimg.cn", "/appstock/app/kline/mkline", QqMin);
            Http.Route("money.finance.sina.com.cn", "/quotes_service/api/json_v2.php/CN_MarketData.getKLineData", SinaA);
            Http.Route("d.10jqka.com.cn", "/v6/line/", Ths);
            Http.Route("stock2.finance.sina.com.cn", "/futures/api/jsonp.php/", SinaFutures);
            Http.Route("stock.finance.sina.com.cn", "/usstock/api/jsonp_v2.php/", SinaUs);
            Http.Route("gu.sina.cn", "/ft/api/jsonp.php/", SinaGlobalMin);
            Http.Route("vip.stock.finance.sina.com.cn", "/forex/api/jsonp.php/", SinaForex);
        }

        /// <summary>code 的 K 线：minutes = 0 日线，-1 周线，其余 N 分钟线；只留最后 n 根。</summary>
        static List<Bar> Bars(Security s, int minutes, int n)
        {
            List<Bar> l;
            if (minutes > 0)
            {
                int perDay = Market.GridCount(s.Kind) / minutes;
                l = Market.Aggregate(M.Minutes(s.Code, Math.Min(250, n / Math.Max(1, perDay) + 2)), s.Kind, minutes);
            }
            else l = minutes < 0 ? Weeks(M.Daily(s.Code)) : M.Daily(s.Code);
            return n > 0 && l.Count > n ? l.GetRange(l.Count - n, n) : l;
        }

        static List<Bar> Weeks(List<Bar> days)
        {
            var l = new List<Bar>();
            foreach (var g in days.GroupBy(b => b.Time.Date.AddDays(-(((int)b.Time.DayOfWeek + 6) % 7))))
            {
                var x = g.ToList();
                l.Add(new Bar { Time = x.Last().Time, Open = x[0].Open, High = x.Max(b => b.High), Low = x.Min(b => b.Low), Close = x.Last().Close,
                                Volume = x.Sum(b => b.Volume), Amount = x.Sum(b => b.Amount) });
            }
            return l;
        }

        static int Int(string s, int def) { int v; return int.TryParse(s, out v) ? v : def; }
        static string P(Security s, double v) { return Json.F(v, s.Decimals); }
        static string T(Bar b, bool minute, string dayFmt, string minFmt) { return b.Time.ToString(minute ? minFmt : dayFmt); }

        // ---------- 腾讯 ----------

        // param=sh600000,day,,,320,qfq → {"code":0,"data":{"sh600000":{"qfqday":[[日期,开,收,高,低,量(手)],...]}}}（指数给 "day"）
        static void QqDay(Req r)
        {
            var p = r.Q("param").Split(',');
            var s = M.Find(p[0]);
            if (s == null || p[0].Length != 8) { r.Json("{\"code\":-1,\"msg\":\"param error\",\"data\":[]}"); return; }
            // Any period other than "week" is served as daily bars under a day key, so a "month"
            // request gets daily data here, unlike Tencent's own fqkline service, which also
            // returns monthly bars.
            string kind = p.Length > 1 && p[1] == "week" ? "week" : "day";
            var rows = Bars(s, kind == "week" ? -1 : 0, Int(p.Length > 4 ? p[4] : "", 320))
                .Select(b => Json.Arr(new[] { Json.S(b.Time.ToString("yyyy-MM-dd")), Json.S(P(s, b.Open)), Json.S(P(s, b.Close)), Json.S(P(s, b.High)),
                                               Json.S(P(s, b.Low)), Json.S(Json.F(b.Volume / Market.Unit(s), 0)) }));
            string key = (s.Kind == Kind.Index ? "" : "qfq") + kind;
            r.Json("{\"code\":0,\"msg\":\"\",\"data\":{" + Json.S(p[0]) + ":{" + Json.S(key) + ":" + Json.Arr(rows) + ",\"qt\":{}}}}");
        }

        // param=sh600000,m5,,320 → {"code":0,"data":{"sh600000":{"m5":[["202407171455",开,收,高,低,量(手),{},""],...]}}}
        static void QqMin(Req r)
        {
            var p = r.Q("param").Split(',');
            var s = M.Find(p[0]);
            int m = p.Length > 1 && p[1].StartsWith("m") ? Int(p[1].Substring(1), 0) : 0;
            if (s == null || p[0].Length != 8 || m <= 0) { r.Json("{\"code\":-1,\"msg\":\"param error\",\"data\":[]}"); return; }
            var rows = Bars(s, m, Int(p.Length > 3 ? p[3] : "", 320))
                .Select(b => Json.Arr(new[] { Json.S(b.Time.ToString("yyyyMMddHHmm")), Json.S(P(s, b.Open)), Json.S(P(s, b.Close)), Json.S(P(s, b.High)),
                                               Json.S(P(s, b.Low)), Json.S(Json.F(b.Volume / Market.Unit(s), 2)), "{}", "\"\"" }));
            r.Json("{\"code\":0,\"msg\":\"\",\"data\":{" + Json.S(p[0]) + ":{" + Json.S(p[1]) + ":" + Json.Arr(rows) + ",\"qt\":{}}}}");
        }

        // ---------- 新浪 A 股 ----------

        // symbol=sh600000&scale=5|240&datalen=N → [{"day":"2024-07-17 14:55:00","open":"7.100",...,"volume":"股数"}]；不认识的代码回 null
        static void SinaA(Req r)
        {
            var s = M.Find(r.Q("symbol"));
            int scale = Int(r.Q("scale", "240"), 240);
            if (s == null || r.Q("symbol").Length != 8 || (scale != 240 && scale != 5 && scale != 15 && scale != 30 && scale != 60)) { r.Gbk("null"); return; }
            var rows = Bars(s, scale == 240 ? 0 : scale, Math.Min(1023, Int(r.Q("datalen", "240"), 240))).Select(b => Json.Obj(
                "day", T(b, scale != 240, "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"), "open", P(s, b.Open), "high", P(s, b.High),
                "low", P(s, b.Low), "close", P(s, b.Close), "volume", Json.F(b.Volume, 0)));
            r.Gbk(Json.Arr(rows), "application/json; charset=GBK");
        }

        // ---------- 同花顺 ----------

        // /v6/line/hs_600000/01/last.js → quotebridge_v6_line_hs_600000_01_last({"num":140,"name":..,"data":"20240717,开,高,低,收,量(股),额,换手;..."})
        static void Ths(Req r)
        {
            var seg = r.Path.Split('/');   // "", v6, line, hs_600000, 01, last.js
            if (seg.Length < 6) { r.Text("", "application/javascript", 404); return; }
            string code = seg[3], num = code.Length > 3 ? code.Substring(3) : "";
            Security s = null;
            if (code.StartsWith("zs_1A")) s = M.Find("sh000001");
            else if (code.StartsWith("zs_1B")) s = M.Find("sh00" + num.Substring(2));
            else if (code.StartsWith("zs_")) s = M.Find("sz" + num);
            else if (code.StartsWith("hs_")) s = M.Find(num);
            if (s == null) { r.Text("", "application/javascript", 404); return; }
            // The period segment in the path only goes into the callback name, so every request
            // gets the last 140 daily bars, whereas the real 10jqka line feed returns weekly or
            // monthly data for other period codes.
            var rows = Bars(s, 0, 140).Select(b => string.Join(",", b.Time.ToString("yyyyMMdd"), P(s, b.Open), P(s, b.High), P(s, b.Low), P(s, b.Close),
                Json.F(b.Volume, 0), Json.F(b.Amount, 2), Json.F(s.FloatShares > 0 ? b.Volume / s.FloatShares * 100 : 0, 2)));
            string cb = "quotebridge_v6_line_" + code + "_" + seg[4] + "_last";
            r.Text(cb + "({\"rt\":\"0930-1130,1300-1500\",\"num\":" + rows.Count() + ",\"name\":" + Json.S(s.Name, true) + ",\"data\":\"" + string.Join(";", rows) + "\"})",
                   "application/javascript; charset=utf-8");
        }

        // ---------- 新浪期货 / 美股（jsonp：路径里带 var%20_X=/服务名.方法） ----------

        // 变量名取路径里 var%20_X= 那段
        static string VarName(Req r)
        {
            int eq = r.Path.LastIndexOf("=/"), sl = eq < 0 ? -1 : r.Path.LastIndexOf('/', eq);
            return eq < 0 ? "var _" : Req.Unescape(r.Path.Substring(sl + 1, eq - sl - 1));
        }

        // 回 var _X=([{"d":..,"o":..,"h":..,"l":..,"c":..,"v":..},...]);  不认识的品种回 null。
        // keys 换字段名（外盘日线 date,open,high,low,close,volume；外汇分钟线没有量，只给前五个）
        static void Jsonp(Req r, Security s, int minutes, int n, string keys = "d,o,h,l,c,v")
        {
            var k = keys.Split(',');
            string body = s == null ? "null" : Json.Arr(Bars(s, minutes, n).Select(b =>
            {
                var kv = new List<object> { k[0], T(b, minutes > 0, "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"), k[1], P(s, b.Open), k[2], P(s, b.High),
                    k[3], P(s, b.Low), k[4], P(s, b.Close) };
                if (k.Length > 5) { kv.Add(k[5]); kv.Add(Json.F(b.Volume, 0)); }
                return Json.Obj(kv.ToArray());
            }));
            r.Text(VarName(r) + "=(" + body + ");", "application/javascript; charset=utf-8");
        }

        static void SinaFutures(Req r)
        {
            string sym = r.Q("symbol").ToUpperInvariant();
            int i = 0;
            while (i < sym.Length && char.IsLetter(sym[i])) i++;
            var s = i > 0 ? M.Find("nf_" + sym.Substring(0, i) + "0") : null;
            if (r.Path.EndsWith("GlobalFuturesService.getGlobalFuturesDailyKLine")) Jsonp(r, M.Find("hf_" + sym), 0, 0, "date,open,high,low,close,volume");
            else if (r.Path.EndsWith("InnerFuturesNewService.getDailyKLine")) Jsonp(r, s, 0, 0);
            else if (r.Path.EndsWith("InnerFuturesNewService.getFewMinLine")) Jsonp(r, s, Int(r.Q("type", "5"), 5), 1023);
            else Jsonp(r, null, 0, 0);
        }

        // symbol=GC&type=5 → 外盘期货 N 分钟线
        static void SinaGlobalMin(Req r)
        {
            Jsonp(r, r.Path.EndsWith("GlobalService.getMink") ? M.Find("hf_" + r.Q("symbol")) : null, Int(r.Q("type", "5"), 5), 1023);
        }

        // getDayKLine?symbol=fx_susdcny → var _fx_susdcny=("日期,开,低,高,收,|...");  getMinKline?symbol=&scale=5&datalen=N → [{d,o,h,l,c}]
        static void SinaForex(Req r)
        {
            var s = r.Q("symbol").StartsWith("fx_") ? M.Find(r.Q("symbol")) : null;
            if (r.Path.EndsWith("NewForexService.getMinKline")) { Jsonp(r, s, Int(r.Q("scale", "5"), 5), Math.Min(1023, Int(r.Q("datalen", "320"), 320)), "d,o,h,l,c"); return; }
            if (s == null || !r.Path.EndsWith("NewForexService.getDayKLine")) { r.Text(VarName(r) + "=(null);", "application/javascript; charset=utf-8"); return; }
            var rows = Bars(s, 0, 0).Select(b => string.Join(",", b.Time.ToString("yyyy-MM-dd"), P(s, b.Open), P(s, b.Low), P(s, b.High), P(s, b.Close), ""));
            r.Text(VarName(r) + "=(\"" + string.Join("|", rows) + "\");", "application/javascript; charset=utf-8");
        }

        static void SinaUs(Req r)
        {
            var s = M.Find("us" + r.Q("symbol"));
            if (r.Path.EndsWith("US_MinKService.getDailyK")) Jsonp(r, s, 0, 0);
            else if (r.Path.EndsWith("US_MinKService.getMinK")) Jsonp(r, s, Int(r.Q("type", "5"), 5), 1023);
            else Jsonp(r, null, 0, 0);
        }
    }
}
