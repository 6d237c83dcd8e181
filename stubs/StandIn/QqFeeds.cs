// 替身：腾讯财经的行情接口 ——
//   qt.gtimg.cn/q=CODES            实时报价（A 股/指数/ETF 的 ~ 分隔长串，s_ 简版，美股 usAAPL），GBK
//   stock.gtimg.cn/data/index.php   分笔成交（appn=detail&action=data&c=CODE&p=页），每页 70 笔
//   proxy.finance.qq.com/cgi/cgi-bin/rank/pt/getRank   行业/概念板块排名（JSON）
// 全部由 Market 按时钟算出。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace StandIn
{
    public static class QqFeeds
    {
        static Market M { get { return Market.Shared; } }

        public static void Register()
        {
            Http.Route("qt.gtimg.cn", "/", Quotes);
            Http.Route("stock.gtimg.cn", "/data/index.php", Detail);
            Http.Route("proxy.finance.qq.com", "/cgi/cgi-bin/rank/pt/getRank", Rank);
        }

        // ---------- 报价 ----------

        static void Quotes(Req r)
        {
            var sb = new StringBuilder();
            foreach (var c in r.Codes("q"))
            {
                bool brief = c.StartsWith("s_");
                string look = brief ? c.Substring(2) : c;
                Security s = look.StartsWith("us", StringComparison.OrdinalIgnoreCase) ? M.Find(look.Substring(2)) : M.Find(look);
                if (s != null && s.Kind == Kind.Us && !look.StartsWith("us", StringComparison.OrdinalIgnoreCase)) s = null;
                if (s == null || s.Kind == Kind.Futures || (s.Kind != Kind.Us && look.Length != 8)) { sb.Append("v_pv_none_match=\"1\";\n"); continue; }
                var q = M.Quote(s.Code);
                sb.Append("v_").Append(c).Append("=\"").Append(brief ? Brief(q) : s.Kind == Kind.Us ? Us(q) : Full(q)).Append("\";\n");
            }
            r.Gbk(sb.ToString(), "text/html; charset=GBK");
        }

        static string P(Security s, double v) { return Json.F(v, s.Decimals); }
        static string Mkt(Security s) { return s.Exchange == "sh" ? "1" : s.Exchange == "bj" ? "62" : "51"; }

        /// <summary>市盈率、市净率：每只票一个固定的"每股收益/净资产"，随价变。</summary>
        public static void Valuation(Security s, double price, out double pe, out double pb)
        {
            var g = new Rng(s.Seed, 0, 9);
            pe = price / (s.Base / (6 + 50 * g.U()));
            pb = price / (s.Base / (0.6 + 6 * g.U()));
        }

        /// <summary>量比：今天每分钟的量 / 前 5 日每分钟的平均量。</summary>
        static double VolRatio(Quote q)
        {
            var d = M.Daily(q.Sec.Code);
            int n = d.Count; if (n < 6) return 1;
            double avg = 0; for (int i = n - 6; i < n - 1; i++) avg += d[i].Volume; avg /= 5;
            int vis = M.VisibleMinutes(q.Sec, q.Day);
            return avg > 0 && vis > 0 ? (q.Volume * Market.Unit(q.Sec) / vis) / (avg / Market.GridCount(q.Sec.Kind)) : 0;
        }

        /// <summary>五档盘口：{买价, 买量(手), 卖价, 卖量(手)}，各 5 档；封涨停时卖盘为 0，指数全为 0。</summary>
        public static double[][] Book(Quote q)
        {
            var s = q.Sec;
            var b = new double[4][];
            var g = new Rng(s.Seed, q.Time.Ticks / TimeSpan.TicksPerMinute, 10);
            for (int side = 0; side < 2; side++)
            {
                b[side * 2] = new double[5]; b[side * 2 + 1] = new double[5];
                for (int k = 0; k < 5; k++)
                {
                    double p1 = side == 0 ? q.Bid1 : q.Ask1, v1 = side == 0 ? q.Bid1Vol : q.Ask1Vol;
                    double p = p1 <= 0 || s.Kind == Kind.Index ? 0 : Math.Round(p1 + (side == 0 ? -k : k) * s.Tick, s.Decimals);
                    if (q.LimitUp > 0 && (p > q.LimitUp || p < q.LimitDown)) p = 0;
                    b[side * 2][k] = p;
                    b[side * 2 + 1][k] = p <= 0 ? 0 : k == 0 ? v1 : Math.Round(v1 * (0.3 + 1.2 * g.U()) + 1);
                }
            }
            return b;
        }

        static string Full(Quote q)
        {
            var s = q.Sec;
            var f = new List<string> { Mkt(s), s.Name, s.Pure, P(s, q.Price), P(s, q.PreClose), P(s, q.Open), Json.F(q.Volume, 0), Json.F(q.OutVol, 0), Json.F(q.InVol, 0) };
            var book = Book(q);
            for (int side = 0; side < 2; side++)          // 买一~买五，卖一~卖五
                for (int k = 0; k < 5; k++) { f.Add(P(s, book[side * 2][k])); f.Add(Json.F(book[side * 2 + 1][k], 0)); }
            double pe, pb; Valuation(s, q.Price, out pe, out pb);
            double amp = q.PreClose > 0 ? (q.High - q.Low) / q.PreClose * 100 : 0;
            double wei = (q.Bid1Vol - q.Ask1Vol);
            f.Add("");                                                     // 29 最近逐笔
            f.Add(q.Time.ToString("yyyyMMddHHmmss"));                     // 30
            f.Add(P(s, q.Change)); f.Add(Json.F(q.ChangePct, 2));         // 31 32
            f.Add(P(s, q.High)); f.Add(P(s, q.Low));                      // 33 34
            f.Add(P(s, q.Price) + "/" + Json.F(q.Volume, 0) + "/" + Json.F(q.Amount, 0));   // 35
            f.Add(Json.F(q.Volume, 0)); f.Add(Json.F(q.Amount / 1e4, 0)); // 36 成交量(手) 37 成交额(万)
            f.Add(s.Kind == Kind.Index ? "" : Json.F(q.Turnover, 2));    // 38 换手
            f.Add(s.Kind == Kind.Stock ? Json.F(pe, 2) : "");             // 39 市盈率
            f.Add("");                                                     // 40
            f.Add(P(s, q.High)); f.Add(P(s, q.Low)); f.Add(Json.F(amp, 2));   // 41 42 43 振幅
            f.Add(s.Kind == Kind.Index ? "" : Json.F(q.FloatCap / 1e8, 2));   // 44 流通市值(亿)
            f.Add(s.Kind == Kind.Index ? "" : Json.F(q.TotalCap / 1e8, 2));   // 45 总市值(亿)
            f.Add(s.Kind == Kind.Stock ? Json.F(pb, 2) : "");             // 46 市净率
            f.Add(q.LimitUp > 0 ? P(s, q.LimitUp) : ""); f.Add(q.LimitDown > 0 ? P(s, q.LimitDown) : "");   // 47 48 涨停价 跌停价
            f.Add(Json.F(VolRatio(q), 2));                                 // 49 量比
            f.Add(Json.F(wei, 0));                                         // 50 委差
            f.Add(P(s, q.Volume > 0 ? q.Amount / (q.Volume * Market.Unit(s)) : q.Price));   // 51 均价
            f.Add(s.Kind == Kind.Stock ? Json.F(pe * 0.95, 2) : ""); f.Add(s.Kind == Kind.Stock ? Json.F(pe * 1.1, 2) : "");   // 52 53 动/静市盈率
            for (int k = 0; k < 8; k++) f.Add("");
            return string.Join("~", f);
        }

        static string Brief(Quote q)
        {
            var s = q.Sec;
            return string.Join("~", Mkt(s), s.Name, s.Pure, P(s, q.Price), P(s, q.Change), Json.F(q.ChangePct, 2),
                Json.F(q.Volume, 0), Json.F(q.Amount / 1e4, 0), "", s.Kind == Kind.Index ? "" : Json.F(q.TotalCap / 1e8, 2), "");
        }

        /// <summary>美股：v_usAAPL="200~苹果~AAPL.OQ~价~昨收~开~量~…~30 美东时间~31 涨跌~32 涨跌%~33 高~34 低~35 USD~36 量~37 成交额…"。</summary>
        static string Us(Quote q)
        {
            var s = q.Sec;
            var f = new List<string> { "200", s.Name, s.Pure + (s.Exchange == "NYSE" ? ".N" : ".OQ"), P(s, q.Price), P(s, q.PreClose), P(s, q.Open),
                Json.F(q.Volume, 0), Json.F(q.OutVol, 0), Json.F(q.InVol, 0), P(s, q.Bid1), Json.F(q.Bid1Vol, 0) };
            for (int k = 0; k < 8; k++) f.Add("0");
            f.Add(P(s, q.Ask1)); f.Add(Json.F(q.Ask1Vol, 0));
            for (int k = 0; k < 8; k++) f.Add("0");
            double pe, pb; Valuation(s, q.Price, out pe, out pb);
            f.Add("");                                                             // 29
            f.Add(q.Time.AddHours(-12).ToString("yyyy-MM-dd HH:mm:ss"));          // 30 美东时间（替身按夏令时折算）
            f.Add(P(s, q.Change)); f.Add(Json.F(q.ChangePct, 2));
            f.Add(P(s, q.High)); f.Add(P(s, q.Low));
            f.Add("USD"); f.Add(Json.F(q.Volume, 0)); f.Add(Json.F(q.Amount, 0));   // 35 币种 36 量 37 成交额
            f.Add(Json.F(q.Turnover, 2)); f.Add(Json.F(pe, 2)); f.Add("");
            f.Add(P(s, q.High)); f.Add(P(s, q.Low)); f.Add(Json.F(q.PreClose > 0 ? (q.High - q.Low) / q.PreClose * 100 : 0, 2));
            f.Add(Json.F(q.FloatCap / 1e8, 2)); f.Add(Json.F(q.TotalCap / 1e8, 2)); f.Add(Json.F(pb, 2));
            for (int k = 0; k < 6; k++) f.Add("");
            return string.Join("~", f);
        }

        // ---------- 分笔 ----------

        const int PageSize = 70;

        static void Detail(Req r)
        {
            string c = r.Q("c");
            int p; int.TryParse(r.Q("p", "0"), out p);
            var s = M.Find(c);
            string inner = "";
            if (s != null && (s.Kind == Kind.Stock || s.Kind == Kind.Etf))
            {
                var t = M.Trades(s.Code);
                var parts = new List<string>();
                for (int i = p * PageSize; i < Math.Min(t.Count, (p + 1) * PageSize); i++)
                {
                    var x = t[i];
                    parts.Add(x.Seq + "/" + x.Time.ToString("HH:mm:ss") + "/" + P(s, x.Price) + "/" + P(s, x.Change) + "/" + x.Lots + "/" + Json.F(x.Amount, 0) + "/" + x.Side);
                }
                inner = string.Join("|", parts);
            }
            r.Gbk("v_detail_data_" + c + "=[" + p + ",\"" + inner + "\"]");
        }

        // ---------- 板块排名 ----------

        /// <summary>一个板块：成分股等权算出的当日/5/20/60 日涨幅、5 日主力净流入（万元）、平均换手、领涨股。</summary>
        public class Board
        {
            public string Code = "", Name = "";
            public int Count;
            public double Zdf, Zdf5, Zdf20, Zdf60, Zjl5, Huanshou;
            public Quote Lead;
        }

        public static List<Board> Boards(bool concept)
        {
            var groups = new Dictionary<string, List<Security>>();
            foreach (var s in M.Stocks())
                foreach (var g in concept ? s.Concepts : new[] { s.Industry })
                {
                    List<Security> l;
                    if (!groups.TryGetValue(g, out l)) groups[g] = l = new List<Security>();
                    l.Add(s);
                }
            var res = new List<Board>();
            int no = 0;
            foreach (var kv in groups)
            {
                var b = new Board { Name = kv.Key, Count = kv.Value.Count };
                b.Code = concept ? "pt02" + (300001 + no).ToString() : "pt01" + (801010 + 10 * Array.IndexOf(Universe.Industries, kv.Key));
                no++;
                foreach (var s in kv.Value)
                {
                    var q = M.Quote(s.Code);
                    var d = M.Daily(s.Code);
                    int n = d.Count;
                    Func<int, double> back = k => n > k ? (d[n - 1].Close / d[n - 1 - k].Close - 1) * 100 : 0;
                    b.Zdf += q.ChangePct; b.Zdf5 += back(5); b.Zdf20 += back(20); b.Zdf60 += back(60); b.Huanshou += q.Turnover;
                    for (int i = Math.Max(0, n - 5); i < n; i++)
                        if (d[i].High > d[i].Low) b.Zjl5 += d[i].Amount * (d[i].Close - d[i].Open) / (d[i].High - d[i].Low) * 0.3 / 1e4;
                    if (b.Lead == null || q.ChangePct > b.Lead.ChangePct) b.Lead = q;
                }
                int c = kv.Value.Count;
                b.Zdf /= c; b.Zdf5 /= c; b.Zdf20 /= c; b.Zdf60 /= c; b.Huanshou /= c;
                res.Add(b);
            }
            return res;
        }

        static void Rank(Req r)
        {
            bool gn = r.Q("board_type", "hy") == "gn";
            var list = Boards(gn);
            string key = r.Q("sort_type", "price");
            Func<Board, double> val = key == "zdf5" ? (Func<Board, double>)(b => b.Zdf5) : key == "zdf20" ? b => b.Zdf20 : key == "zdf60" ? b => b.Zdf60
                : key == "zjl5" ? b => b.Zjl5 : key == "huanshou" ? b => b.Huanshou : b => b.Zdf;
            list = (r.Q("direct", "down") == "up" ? list.OrderBy(val) : list.OrderByDescending(val)).ToList();
            int off, cnt;
            int.TryParse(r.Q("offset", "0"), out off); if (!int.TryParse(r.Q("count", "20"), out cnt)) cnt = 20;
            var items = list.Skip(off).Take(cnt).Select(b => Json.Obj(
                "code", b.Code, "name", b.Name, "zxj", Math.Round(1000 * (1 + b.Zdf60 / 100), 2), "zdf", Math.Round(b.Zdf, 2),
                "zdf5", Math.Round(b.Zdf5, 2), "zdf20", Math.Round(b.Zdf20, 2), "zdf60", Math.Round(b.Zdf60, 2),
                "zjl5", Math.Round(b.Zjl5, 2), "huanshou", Math.Round(b.Huanshou * 10000),   // 换手率以万分之一个百分点计（BoardForm 除以 10000）
                "count", b.Count,
                "lzg", new Json.Raw(Json.Obj("code", b.Lead.Sec.Code, "name", b.Lead.Sec.Name, "zxj", Math.Round(b.Lead.Price, 2), "zdf", Math.Round(b.Lead.ChangePct, 2)))));
            r.Json(Json.Obj("code", 0, "msg", "", "data", new Json.Raw(Json.Obj("rank_list", new Json.Raw(Json.Arr(items)), "offset", off, "total", list.Count))));
        }
    }
}
