using System;
using System.Collections.Generic;
using System.Globalization;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 东方财富“组合”（大神实盘组合）的公开接口：收益榜、组合概况与持仓、按股数的持仓明细、调仓明细、收益曲线。
    /// 全部走 https://emdcspzhapi.dfcfs.cn/rtV1?type=...（MarketData.HttpGet），返回 {"result":"0","data":...}。
    /// 百分数字段都是“12.34”这样的百分值；日期是 yyyyMMdd。
    /// </summary>
    public static class EmComboFeed
    {
        const string Api = "https://emdcspzhapi.dfcfs.cn/rtV1?type=";
        const string Referer = "https://group.eastmoney.com/";

        /// <summary>组合概况。收益榜的每一行也用它（那时 Positions 为空）。</summary>
        public class Detail
        {
            public string Zjzh = "", Name = "", Nick;
            public double Rate, RateDay, Rate20Day, Rate60Day, MaxDD, WinRate;
            public int Days;
            public string StartDate = "";
            public List<Position> Positions = new List<Position>();
        }

        public class Position
        {
            public string Code = "", Name = "";
            public double Weight, Cost, Price, Pnl;   // 仓位%、成本、现价、盈亏%
        }

        /// <summary>按股数的持仓；总资产是从持仓反推的估算值（持仓市值 ÷ 仓位占比）。</summary>
        public class AssetInfo
        {
            public string Zjzh = "";
            public double TotalAssets, HoldingsValue, PositionRate;
            public List<Holding> Holdings = new List<Holding>();
        }

        public class Holding
        {
            public string Code = "", Name = "";
            public double Shares, MarketValue, Weight, Cost, Price;
        }

        /// <summary>一条调仓：调前 / 调后仓位%（接口给的不是数时为 NaN，原文在 *Txt）、成交价、动了多少仓位、估算金额。</summary>
        public class Change
        {
            public string TradeDate = "", Action = "", Code = "", StockName = "";
            public double Before = double.NaN, After = double.NaN, Price, Ratio = double.NaN, Amount = double.NaN;
            public string BeforeTxt = "", AfterTxt = "";
        }

        public class CurvePoint
        {
            public DateTime Date;
            public double TotalRate;   // 成立以来累计收益%
        }

        /// <summary>总收益榜前 n 名。</summary>
        public static List<Detail> Rank(int n)
        {
            var list = new List<Detail>();
            Js data = Get("rt_get_rank&rankType=10005&recIdx=1&recCnt=" + n + "&rankid=0");
            for (int i = 0; i < data.Count; i++)
            {
                Js o = data[i];
                var d = new Detail();
                d.Zjzh = o["zjzh"].AsString();
                d.Name = o["zuheName"].AsString();
                d.Nick = Nick(o);
                d.Rate = o["rate"].AsDouble();
                d.RateDay = o["rateDay"].AsDouble();
                d.Rate20Day = o["rate20Day"].AsDouble();
                d.Rate60Day = o["rate60Day"].AsDouble();
                d.MaxDD = o["maxRetracement"].AsDouble();
                d.WinRate = o["winRate"].AsDouble();
                d.StartDate = Date(o["clrq"].AsString());
                d.Days = RunDays(d.StartDate);
                if (d.Zjzh.Length > 0) list.Add(d);
            }
            return list;
        }

        /// <summary>组合概况 + 持仓。20日 / 60日收益按收益曲线自算（curve 为空时留 0）。</summary>
        public static Detail GetDetail(string zjzh, List<CurvePoint> curve)
        {
            Js o = Get("rt_zuhe_detail&zh=" + zjzh);
            var d = new Detail();
            d.Zjzh = zjzh;
            d.Name = o["zuheName"].AsString();
            d.Nick = Nick(o);
            d.Rate = o["rate"].AsDouble();
            d.RateDay = o["rateDay"].AsDouble();
            d.MaxDD = o["maxRetracement"].AsDouble();
            d.WinRate = o["winRate"].AsDouble();
            d.StartDate = Date(o["clrq"].AsString());
            d.Days = RunDays(d.StartDate);
            d.Rate20Day = Since(curve, 20);
            d.Rate60Day = Since(curve, 60);
            Js ps = o["stkList"];
            for (int i = 0; i < ps.Count; i++)
            {
                Js p = ps[i];
                d.Positions.Add(new Position
                {
                    Code = p["stkMktCode"].AsString(), Name = p["stkName"].AsString(),
                    Weight = p["holdPos"].AsDouble(), Cost = p["cbj"].AsDouble(),
                    Price = p["zxjg"].AsDouble(), Pnl = p["ykbl"].AsDouble()
                });
            }
            return d;
        }

        /// <summary>按股数的持仓明细，并反推总资产。</summary>
        public static AssetInfo GetAssets(string zjzh)
        {
            Js data = Get("rt_hold_detail72&zh=" + zjzh);
            var a = new AssetInfo { Zjzh = zjzh };
            for (int i = 0; i < data.Count; i++)
            {
                Js p = data[i];
                var h = new Holding
                {
                    Code = p["stkMktCode"].AsString(), Name = p["stkName"].AsString(),
                    Shares = p["holdNum"].AsDouble(), Cost = p["cbj"].AsDouble(), Price = p["zxjg"].AsDouble(),
                    Weight = p["holdPos"].AsDouble()
                };
                h.MarketValue = h.Shares * h.Price;
                a.Holdings.Add(h);
                a.HoldingsValue += h.MarketValue;
                a.PositionRate += h.Weight;
            }
            a.TotalAssets = a.PositionRate > 0 ? a.HoldingsValue / (a.PositionRate / 100.0) : 0;
            return a;
        }

        /// <summary>调仓明细（新→旧）。金额 = 动了的仓位 × totalAssets（估算）。</summary>
        public static List<Change> GetChanges(string zjzh, int n, double totalAssets)
        {
            Js data = Get("rt_hold_change72&zh=" + zjzh + "&recIdx=1&recCnt=" + n);
            var list = new List<Change>();
            for (int i = 0; i < data.Count; i++)
            {
                Js o = data[i];
                var c = new Change();
                c.TradeDate = Date(o["tzrq"].AsString());
                c.Code = o["stkMktCode"].AsString();
                c.StockName = o["stkName"].AsString();
                c.Price = o["cjjg"].AsDouble();
                c.BeforeTxt = o["holdPosBefore"].AsString();
                c.AfterTxt = o["holdPosAfter"].AsString();
                c.Before = Pct(c.BeforeTxt);
                c.After = Pct(c.AfterTxt);
                bool buy = o["mmbz"].AsString() == "1";
                if (double.IsNaN(c.Before) || double.IsNaN(c.After)) c.Action = buy ? "买入" : "卖出";
                else
                {
                    c.Action = buy ? (c.Before <= 0 ? "买入" : "加仓") : (c.After <= 0 ? "清仓" : "减仓");
                    c.Ratio = Math.Abs(c.After - c.Before) / 100.0;
                    if (totalAssets > 0) c.Amount = c.Ratio * totalAssets;
                }
                list.Add(c);
            }
            return list;
        }

        /// <summary>每只持仓最近一次买进（买入 / 加仓）的日期；调仓明细里没有它的买单就不在表里。</summary>
        public static Dictionary<string, string> BuyDates(List<Change> chg)
        {
            var m = new Dictionary<string, string>();
            foreach (Change c in chg)
                if ((c.Action == "买入" || c.Action == "加仓") && !m.ContainsKey(c.Code)) m[c.Code] = c.TradeDate;
            return m;
        }

        /// <summary>成立以来的累计收益曲线（旧→新）。</summary>
        public static List<CurvePoint> GetCurve(string zjzh)
        {
            Js data = Get("rt_zuhe_yield&zh=" + zjzh + "&data=all");
            var list = new List<CurvePoint>();
            for (int i = 0; i < data.Count; i++)
            {
                DateTime d;
                if (!DateTime.TryParseExact(data[i]["rq"].AsString(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
                list.Add(new CurvePoint { Date = d, TotalRate = data[i]["syl"].AsDouble() });
            }
            return list;
        }

        static Js Get(string q)
        {
            Js root = Js.Parse(MarketData.HttpGet(Api + q, Referer));
            if (root["result"].AsString() != "0")
                throw new Exception("东财组合接口返回错误：" + root["message"].AsString());
            return root["data"];
        }

        /// <summary>曲线最后一点相对 n 个点之前的收益%（按净值算，不是两个累计收益相减）。</summary>
        static double Since(List<CurvePoint> c, int n)
        {
            if (c == null || c.Count <= n) return 0;
            double a = 1 + c[c.Count - 1 - n].TotalRate / 100, b = 1 + c[c.Count - 1].TotalRate / 100;
            return a > 0 ? (b / a - 1) * 100 : 0;
        }

        static string Nick(Js o)
        {
            string s = o["uidNick"].AsString();
            return s.Length > 0 ? s : null;
        }

        static double Pct(string s)
        {
            double d;
            return double.TryParse((s ?? "").Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.NaN;
        }

        static string Date(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToString("yyyy-MM-dd") : "";
        }

        static int RunDays(string start)
        {
            DateTime d;
            return DateTime.TryParse(start, out d) ? (int)(DateTime.Today - d).TotalDays + 1 : 0;
        }
    }
}
