// 替身：东方财富“组合”（大神实盘组合）的公开接口 ——
//   emdcspzhapi.dfcfs.cn/rtV1?type=rt_get_rank&recIdx=&recCnt=   总收益榜
//                          type=rt_zuhe_detail&zh=                组合概况 + 持仓
//                          type=rt_hold_detail72&zh=              按股数的持仓
//                          type=rt_hold_change72&zh=&recCnt=      调仓明细（新→旧）
//                          type=rt_zuhe_yield&zh=                 成立以来的累计收益曲线
// 50 个按种子造出的组合账户在替身市场里按日线收盘价买卖（当天按时钟那一刻的价），
// 净值、收益、回撤、胜率、仓位全由这些成交算出。返回 {"result":"0","message":"","data":...}，百分数是百分值，日期 yyyyMMdd。
using System;
using System.Collections.Generic;
using System.Linq;

namespace StandIn
{
    public static class EmComboEndpoints
    {
        static Market M { get { return Market.Shared; } }

        public static void Register()
        {
            Http.Route("emdcspzhapi.dfcfs.cn", "/rtV1", Serve);
        }

        class Lot { public Security Sec; public double Shares, Cost; }
        class Deal { public DateTime Day; public Security Sec; public bool Buy; public double Price, Before, After; }
        class Combo
        {
            public string Zjzh, Name, Nick;
            public double Init, Cash;
            public List<DateTime> Days = new List<DateTime>();
            public List<double> Value = new List<double>();
            public Dictionary<Security, Lot> Hold = new Dictionary<Security, Lot>();
            public Dictionary<Security, Dictionary<DateTime, double>> Closes = new Dictionary<Security, Dictionary<DateTime, double>>();
            public List<Deal> Deals = new List<Deal>();
            public int Sells, Wins;
            public double Pct(int back) { int n = Value.Count; return n > back ? (Value[n - 1] / Value[n - 1 - back] - 1) * 100 : 0; }
            public double Syl(int i) { return (Value[i] / Init - 1) * 100; }
        }

        static readonly string[] Heads = { "稳健", "价值", "趋势", "龙头", "短线", "波段", "成长", "低吸", "复利", "均衡" };
        static readonly string[] Tails = { "成长组合", "精选", "猎手", "战法", "一号", "实盘", "轮动", "长跑", "先锋", "优选" };
        static readonly string[] Nicks = { "老股民", "价投小白", "量化阿牛", "趋势为王", "静待花开", "短线侠", "北风", "小散逆袭", "慢即是快", "复利人生" };

        static readonly object _lk = new object();
        static DateTime _builtAt = DateTime.MinValue;
        static List<Combo> _all;

        /// <summary>全部组合（按时钟那一分钟算一次）。</summary>
        static List<Combo> All()
        {
            DateTime now = Market.Clock();
            DateTime minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            lock (_lk)
            {
                if (_all == null || _builtAt != minute)
                {
                    var stocks = M.Stocks().Where(s => s.Exchange != "bj").ToList();
                    _all = new List<Combo>();
                    for (int k = 0; k < 50; k++) _all.Add(Build(k, stocks));
                    _builtAt = minute;
                }
                return _all;
            }
        }

        static Combo Build(int k, List<Security> stocks)
        {
            var rnd = new Random(M.Seed * 31 + k);
            var c = new Combo
            {
                Zjzh = (810000000000L + (long)(rnd.NextDouble() * 9e9)).ToString(),
                Name = Heads[rnd.Next(Heads.Length)] + Tails[rnd.Next(Tails.Length)],
                Nick = Nicks[rnd.Next(Nicks.Length)] + (100 + k)
            };
            var pool = new List<Security>();
            while (pool.Count < 12) { var s = stocks[rnd.Next(stocks.Count)]; if (!pool.Contains(s)) pool.Add(s); }
            List<Bar> days = null;
            foreach (var s in pool)
            {
                var bars = M.Daily(s.Code);
                if (days == null) days = bars;
                c.Closes[s] = bars.ToDictionary(b => b.Time.Date, b => b.Close);
            }
            int n = days.Count, start = Math.Max(21, n - 60 - rnd.Next(400));
            c.Init = c.Cash = 100000 * (1 + rnd.Next(50));
            int maxHold = 3 + rnd.Next(4);
            for (int i = start; i < n; i++)
            {
                DateTime d = days[i].Time.Date;
                int trades = i == start ? 2 + rnd.Next(2) : (rnd.NextDouble() < 0.12 ? 1 : 0);
                for (int t = 0; t < trades; t++)
                {
                    bool buy = c.Hold.Count == 0 || (c.Hold.Count < maxHold && c.Cash > Total(c, d) * 0.15 && rnd.NextDouble() < 0.6);
                    if (buy) Buy(c, d, pool, rnd); else Sell(c, d, rnd);
                }
                c.Days.Add(d);
                c.Value.Add(Total(c, d));
            }
            return c;
        }

        /// <summary>d 那天（不是交易日就往前找）的收盘价；今天是时钟那一刻的价。</summary>
        static double Close(Combo c, Security s, DateTime d)
        {
            var m = c.Closes[s];
            double v;
            for (int k = 0; k < 15; k++) if (m.TryGetValue(d.AddDays(-k), out v)) return v;
            return m.Values.First();
        }

        static double Total(Combo c, DateTime d)
        {
            double v = c.Cash;
            foreach (var h in c.Hold.Values) v += h.Shares * Close(c, h.Sec, d);
            return v;
        }

        static double PosPct(Combo c, Security s, DateTime d)
        {
            Lot h;
            return c.Hold.TryGetValue(s, out h) ? h.Shares * Close(c, s, d) / Total(c, d) * 100 : 0;
        }

        /// <summary>三只候选里挑近 5 日最强的，用总资产的 15%~35% 买（整手）；已持有就是加仓。</summary>
        static void Buy(Combo c, DateTime d, List<Security> pool, Random rnd)
        {
            Security best = null; double bestMom = double.MinValue;
            for (int j = 0; j < 3; j++)
            {
                var s = pool[rnd.Next(pool.Count)];
                double mom = Close(c, s, d) / Close(c, s, d.AddDays(-7)) - 1;
                if (mom > bestMom) { bestMom = mom; best = s; }
            }
            double px = Close(c, best, d);
            double shares = Math.Floor(Math.Min(c.Cash, Total(c, d) * (0.15 + 0.2 * rnd.NextDouble())) / px / 100) * 100;
            if (shares <= 0) return;
            var deal = new Deal { Day = d, Sec = best, Buy = true, Price = px, Before = PosPct(c, best, d) };
            Lot h;
            if (!c.Hold.TryGetValue(best, out h)) c.Hold[best] = h = new Lot { Sec = best };
            h.Cost = (h.Cost * h.Shares + px * shares) / (h.Shares + shares);
            h.Shares += shares;
            c.Cash -= px * shares;
            deal.After = PosPct(c, best, d);
            c.Deals.Add(deal);
        }

        /// <summary>卖掉一只持仓：六成清仓、四成卖一半；卖价高于成本记一次赢。</summary>
        static void Sell(Combo c, DateTime d, Random rnd)
        {
            var h = c.Hold.Values.ElementAt(rnd.Next(c.Hold.Count));
            double px = Close(c, h.Sec, d);
            double shares = rnd.NextDouble() < 0.6 || h.Shares < 200 ? h.Shares : Math.Floor(h.Shares / 200) * 100;
            var deal = new Deal { Day = d, Sec = h.Sec, Buy = false, Price = px, Before = PosPct(c, h.Sec, d) };
            c.Sells++;
            if (px > h.Cost) c.Wins++;
            h.Shares -= shares;
            c.Cash += px * shares;
            if (h.Shares <= 0) c.Hold.Remove(h.Sec);
            deal.After = PosPct(c, h.Sec, d);
            c.Deals.Add(deal);
        }

        static double MaxDD(Combo c)
        {
            double peak = 0, dd = 0;
            foreach (var v in c.Value) { peak = Math.Max(peak, v); dd = Math.Max(dd, (peak - v) / peak * 100); }
            return dd;
        }

        static string Ymd(DateTime d) { return d.ToString("yyyyMMdd"); }

        static object[] Summary(Combo c)
        {
            int n = c.Value.Count;
            return new object[] {
                "zjzh", c.Zjzh, "zuheName", c.Name, "uidNick", c.Nick,
                "rate", Json.F(c.Syl(n - 1), 2), "rateDay", Json.F(c.Pct(1), 2),
                // 榜单口径：累计收益率直接相减
                "rate20Day", Json.F(n > 20 ? c.Syl(n - 1) - c.Syl(n - 21) : c.Syl(n - 1), 2),
                "rate60Day", Json.F(n > 60 ? c.Syl(n - 1) - c.Syl(n - 61) : c.Syl(n - 1), 2),
                "maxRetracement", Json.F(MaxDD(c), 2),
                "winRate", Json.F(c.Sells == 0 ? 0 : c.Wins * 100.0 / c.Sells, 2),
                "clrq", Ymd(c.Days[0]) };
        }

        static string Stock(Combo c, Lot h, DateTime d, params object[] more)
        {
            double px = Close(c, h.Sec, d);
            var kv = new List<object> { "stkMktCode", h.Sec.Pure, "stkName", h.Sec.Name,
                "holdPos", Json.F(h.Shares * px / Total(c, d) * 100, 2), "cbj", Json.F(h.Cost, 3), "zxjg", Json.F(px, 2) };
            kv.AddRange(more);
            return Json.Obj(kv.ToArray());
        }

        static void Serve(Req r)
        {
            var all = All();
            string type = r.Q("type");
            if (type == "rt_get_rank")
            {
                int from = Math.Max(1, int.Parse(r.Q("recIdx", "1"))), cnt = int.Parse(r.Q("recCnt", "20"));
                var rows = all.OrderByDescending(c => c.Syl(c.Value.Count - 1)).Skip(from - 1).Take(cnt);
                Ok(r, Json.Arr(rows.Select(c => Json.Obj(Summary(c)))));
                return;
            }
            var z = all.FirstOrDefault(c => c.Zjzh == r.Q("zh"));
            if (z == null) { r.Json(Json.Obj("result", "-1", "message", "组合不存在", "data", null)); return; }
            DateTime today = z.Days[z.Days.Count - 1];
            switch (type)
            {
                case "rt_zuhe_detail":
                    var kv = new List<object>(Summary(z));
                    kv.Add("stkList");
                    kv.Add(new Json.Raw(Json.Arr(z.Hold.Values.Select(h => Stock(z, h, today,
                        "ykbl", Json.F((Close(z, h.Sec, today) / h.Cost - 1) * 100, 2))))));
                    Ok(r, Json.Obj(kv.ToArray()));
                    break;
                case "rt_hold_detail72":
                    Ok(r, Json.Arr(z.Hold.Values.Select(h => Stock(z, h, today, "holdNum", Json.F(h.Shares, 0)))));
                    break;
                case "rt_hold_change72":
                    int cnt = int.Parse(r.Q("recCnt", "50"));
                    Ok(r, Json.Arr(Enumerable.Reverse(z.Deals).Take(cnt).Select(d => Json.Obj(
                        "tzrq", Ymd(d.Day), "mmbz", d.Buy ? "1" : "2", "stkMktCode", d.Sec.Pure, "stkName", d.Sec.Name,
                        "holdPosBefore", Json.F(d.Before, 2), "holdPosAfter", Json.F(d.After, 2), "cjjg", Json.F(d.Price, 2)))));
                    break;
                case "rt_zuhe_yield":
                    Ok(r, Json.Arr(z.Days.Select((d, i) => Json.Obj("rq", Ymd(d), "syl", Json.F(z.Syl(i), 2)))));
                    break;
                default:
                    r.Json(Json.Obj("result", "-1", "message", "未知的 type: " + type, "data", null));
                    break;
            }
        }

        static void Ok(Req r, string data)
        {
            r.Json(Json.Obj("result", "0", "message", "", "data", new Json.Raw(data)));
        }
    }
}
