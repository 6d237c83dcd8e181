// 替身：东方财富的接口 ——
//   push2his.eastmoney.com/api/qt/stock/kline/get   K 线（klt=1/5/15/30/60 分钟，101 日，102 周，103 月；fields2 选列；lmt/beg/end）
//   push2ex.eastmoney.com/getTopicZTPool            涨停池（此刻封在涨停的股票，含连板数、首末封时间、封单额、炸板次数）
//   push2ex.eastmoney.com/getTopicZBPool            炸板池（摸过涨停、此刻没封住）
// 全部由 Market 按时钟算出；date 参数给过去的交易日时按那天收盘算。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StandIn
{
    public static class EmFeeds
    {
        static Market M { get { return Market.Shared; } }

        public static void Register()
        {
            Http.Route("push2his.eastmoney.com", "/api/qt/stock/kline/get", Kline);
            Http.Route("push2ex.eastmoney.com", "/getTopicZTPool", r => Pool(r, false));
            Http.Route("push2ex.eastmoney.com", "/getTopicZBPool", r => Pool(r, true));
        }

        static string Head(string data) { return "{\"rc\":0,\"rt\":17,\"svr\":181669,\"lt\":1,\"full\":0,\"dlmk\":false,\"data\":" + data + "}"; }

        // ---------- K 线 ----------

        static void Kline(Req r)
        {
            var s = M.Find(r.Q("secid"));
            if (s == null) { r.Json(Head("null")); return; }
            int klt, lmt;
            if (!int.TryParse(r.Q("klt", "101"), out klt)) klt = 101;
            if (!int.TryParse(r.Q("lmt", "1000000"), out lmt) || lmt <= 0) lmt = 1000000;
            DateTime beg = Ymd(r.Q("beg", "0"), DateTime.MinValue), end = Ymd(r.Q("end", "20500101"), DateTime.MaxValue);
            List<Bar> bars;
            bool minute = klt < 100;
            if (minute)
            {
                int k = klt == 5 || klt == 15 || klt == 30 || klt == 60 ? klt : 1;
                int days = Math.Min(60, Math.Max(1, (int)Math.Ceiling(Math.Min(lmt, 100000) * (double)k / Market.GridCount(s.Kind)) + 1));
                bars = Market.Aggregate(M.Minutes(s.Code, days), s.Kind, k);
            }
            else bars = Period(M.Daily(s.Code, 10), klt);
            double unit = Market.Unit(s);
            var rows = new List<string>();
            double prev = 0;
            var fields = r.Q("fields2", "f51,f52,f53,f54,f55,f56,f57").Split(',');
            var keep = new List<Bar>();
            foreach (var b in bars) if (b.Time.Date >= beg.Date && b.Time.Date <= end.Date) keep.Add(b);
            int from = Math.Max(0, keep.Count - lmt);
            double preK = from > 0 ? keep[from - 1].Close : keep.Count > 0 ? keep[0].Open : 0;
            prev = preK;
            for (int i = from; i < keep.Count; i++)
            {
                var b = keep[i];
                var f = new List<string>();
                foreach (var name in fields)
                    switch (name.Trim())
                    {
                        case "f51": f.Add(b.Time.ToString(minute ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd")); break;
                        case "f52": f.Add(Json.F(b.Open, s.Decimals)); break;
                        case "f53": f.Add(Json.F(b.Close, s.Decimals)); break;
                        case "f54": f.Add(Json.F(b.High, s.Decimals)); break;
                        case "f55": f.Add(Json.F(b.Low, s.Decimals)); break;
                        case "f56": f.Add(Json.F(b.Volume / unit, 0)); break;
                        case "f57": f.Add(Json.F(b.Amount, 2)); break;
                        case "f58": f.Add(Json.F(prev > 0 ? (b.High - b.Low) / prev * 100 : 0, 2)); break;
                        case "f59": f.Add(Json.F(prev > 0 ? (b.Close - prev) / prev * 100 : 0, 2)); break;
                        case "f60": f.Add(Json.F(b.Close - prev, s.Decimals)); break;
                        case "f61": f.Add(Json.F(s.FloatShares > 0 && s.Kind != Kind.Index ? b.Volume / s.FloatShares * 100 : 0, 2)); break;
                        default: f.Add("-"); break;
                    }
                rows.Add(Json.S(string.Join(",", f)));
                prev = b.Close;
            }
            int market = s.Exchange == "sh" ? 1 : s.Kind == Kind.Us ? 105 : s.Kind == Kind.Futures ? 113 : 0;
            r.Json(Head(Json.Obj("code", s.Pure, "market", market, "name", s.Name, "decimal", s.Decimals, "dktotal", bars.Count,
                "preKPrice", Math.Round(preK, s.Decimals), "klines", new Json.Raw(Json.Arr(rows)))));
        }

        static DateTime Ymd(string s, DateTime def)
        {
            DateTime d;
            return s.Length == 8 && DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : def;
        }

        /// <summary>日线合成周线（102）/ 月线（103），时间取该周期最后一个交易日。</summary>
        static List<Bar> Period(List<Bar> day, int klt)
        {
            if (klt != 102 && klt != 103) return day;
            var l = new List<Bar>();
            Func<DateTime, int> key = t => klt == 103 ? t.Year * 100 + t.Month : (int)(t.AddDays(-(((int)t.DayOfWeek + 6) % 7)) - Market.Epoch).TotalDays;
            foreach (var b in day)
            {
                var last = l.Count > 0 ? l[l.Count - 1] : null;
                if (last == null || key(last.Time) != key(b.Time)) { l.Add(b.Copy()); continue; }
                last.High = Math.Max(last.High, b.High); last.Low = Math.Min(last.Low, b.Low); last.Close = b.Close;
                last.Volume += b.Volume; last.Amount += b.Amount; last.Time = b.Time;
            }
            return l;
        }

        // ---------- 涨停池 / 炸板池 ----------

        /// <summary>某天该查哪天：date 空 = 最近交易日；周末、还没到的日子返回 MinValue。</summary>
        public static DateTime PoolDay(string ds)
        {
            var latest = M.LatestDay(Kind.Stock);
            if (string.IsNullOrEmpty(ds)) return latest;
            DateTime d;
            if (!DateTime.TryParseExact(ds.Replace("-", ""), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return DateTime.MinValue;
            if (d > latest || d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday || d < Market.Epoch.AddDays(7)) return DateTime.MinValue;
            return d;
        }

        static int Hms(DateTime t) { return t == DateTime.MinValue ? 0 : t.Hour * 10000 + t.Minute * 100 + t.Second; }

        static void Pool(Req r, bool broken)
        {
            var day = PoolDay(r.Q("date"));
            if (day == DateTime.MinValue) { r.Json(Head("null")); return; }
            var list = M.LimitList(day, broken);
            string sort = r.Q("sort", "fbt:asc");
            bool desc = sort.EndsWith(":desc");
            string key = sort.Split(':')[0];
            Func<LimitInfo, double> val = key == "lbc" ? (Func<LimitInfo, double>)(x => x.Boards) : key == "zdp" ? x => x.ChangePct
                : key == "amount" ? x => x.Amount : key == "fund" ? x => x.SealLots * x.LimitUp * 100 : x => Hms(x.FirstSeal);
            list = (desc ? list.OrderByDescending(val) : list.OrderBy(val)).ToList();
            int pi, ps;
            int.TryParse(r.Q("Pageindex", "0"), out pi);
            if (!int.TryParse(r.Q("pagesize", "20"), out ps) || ps <= 0) ps = 20;
            var items = list.Skip(pi * ps).Take(ps).Select(x =>
            {
                var s = x.Sec;
                var kv = new List<object> {
                    "c", s.Pure, "m", s.Exchange == "sh" ? 1 : 0, "n", s.Name, "p", (long)Math.Round(x.Price * 1000), "zdp", Math.Round(x.ChangePct, 4),
                    "amount", Math.Round(x.Amount), "ltsz", Math.Round(x.Price * s.FloatShares), "tshare", Math.Round(x.Price * s.TotalShares),
                    "hs", Math.Round(x.Turnover, 4), "fbt", Hms(x.FirstSeal), "zbc", x.Opens, "hybk", s.Industry };
                if (broken) kv.AddRange(new object[] { "ztp", (long)Math.Round(x.LimitUp * 1000), "zs", 0.0, "zttj", new Json.Raw(Json.Obj("days", x.Boards + 1, "ct", x.Boards)) });
                else kv.AddRange(new object[] { "lbt", Hms(x.LastSeal), "fund", Math.Round(x.SealLots * x.LimitUp * 100), "lbc", x.Boards,
                    "zttj", new Json.Raw(Json.Obj("days", x.Boards, "ct", x.Boards)) });
                return Json.Obj(kv.ToArray());
            });
            r.Json(Head(Json.Obj("tc", list.Count, "qdate", int.Parse(day.ToString("yyyyMMdd")), "pool", new Json.Raw(Json.Arr(items)))));
        }
    }
}
