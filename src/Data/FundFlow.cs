using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Scan;

namespace ChanAlert.Data
{
    /// <summary>
    /// 东财主力资金流（当日）：主力 = 超大单 + 大单，散户 = 中单 + 小单；金额单位：元。
    ///   Fetch       一批代码的资金流（取到的同时记进当天缓存）
    ///   TopStocks / TopSectors  个股 / 行业板块 主力净额排行（流入 = 降序，流出 = 升序）
    ///   Money / Mood / Hint      显示口径
    /// </summary>
    public static class FundFlow
    {
        public class Flow
        {
            public double MainNet, MainPct;        // 主力净额（元） / 净占比 %（占当日成交额）
            public double SuperNet, BigNet, MidNet, SmallNet;
        }

        public class Rank
        {
            public string Code = "", Name = "", Sector = "";   // 板块排行：Code = 板块代码，Name = 板块名
            public double Price, ChangePct;
            public double MainNet, MainPct;
        }

        const string Referer = "https://data.eastmoney.com/zjlx/";
        // 沪深京 A 股（主板 / 创业板 / 科创板 / 北交所）
        const string FsStocks = "m:0+t:6,m:0+t:80,m:1+t:2,m:1+t:23,m:0+t:81+s:2048";
        const string FsSectors = "m:90+t:2";   // 行业板块

        static readonly object _lk = new object();
        static readonly Dictionary<string, Flow> _cache = new Dictionary<string, Flow>();   // 行情代码 → 当天最近一次取到的资金流
        static DateTime _cacheDay = DateTime.MinValue;

        /// <summary>
        /// 取一批代码的当日资金流，键 = 调用方传进来的代码写法。
        /// note：全部取到为空串；网络出错时是出错原因（取不到的用当天缓存兜底，并在 note 里说明）。
        /// </summary>
        public static Dictionary<string, Flow> Fetch(List<string> codes, out string note)
        {
            note = "";
            var result = new Dictionary<string, Flow>();
            if (codes == null || codes.Count == 0) return result;
            var bySecid = new Dictionary<string, List<string>>();
            var order = new List<string>();
            foreach (string c in codes)
            {
                string sid = EmCode.Secid(c);
                if (sid.Length == 0) continue;
                List<string> l;
                if (!bySecid.TryGetValue(sid, out l)) { l = new List<string>(); bySecid[sid] = l; order.Add(sid); }
                if (!l.Contains(c)) l.Add(c);
            }
            string err = "";
            for (int off = 0; off < order.Count; off += 80)
            {
                var part = order.GetRange(off, Math.Min(80, order.Count - off));
                try
                {
                    string url = "https://push2.eastmoney.com/api/qt/ulist.np/get?fltt=2&invt=2&secids=" + string.Join(",", part.ToArray())
                        + "&fields=f12,f13,f14,f62,f184,f66,f72,f78,f84";
                    Js diff = Js.Parse(MarketData.HttpGet(url, Referer))["data"]["diff"];
                    for (int i = 0; i < diff.Count; i++)
                    {
                        Js o = diff[i];
                        string sid = o["f13"].AsInt() + "." + o["f12"].AsString();
                        List<string> asked;
                        if (!bySecid.TryGetValue(sid, out asked)) continue;
                        var f = new Flow
                        {
                            MainNet = o["f62"].AsDouble(), MainPct = o["f184"].AsDouble(),
                            SuperNet = o["f66"].AsDouble(), BigNet = o["f72"].AsDouble(),
                            MidNet = o["f78"].AsDouble(), SmallNet = o["f84"].AsDouble()
                        };
                        Remember(EmCode.Normalize(sid), f);
                        foreach (string c in asked) result[c] = f;
                    }
                }
                catch (Exception ex) { err = ex.Message; ErrLog.Note("FundFlow.Fetch", ex); }
            }
            if (err.Length > 0)
            {
                int fromCache = 0;
                lock (_lk)
                {
                    if (_cacheDay == DateTime.Today)
                        foreach (string c in codes)
                        {
                            Flow f;
                            if (!result.ContainsKey(c) && _cache.TryGetValue(EmCode.Normalize(c), out f)) { result[c] = f; fromCache++; }
                        }
                }
                note = fromCache > 0 ? "东财出错，" + fromCache + " 只用了当天缓存：" + err : "东财出错：" + err;
            }
            return result;
        }

        static void Remember(string code, Flow f)
        {
            lock (_lk)
            {
                if (_cacheDay != DateTime.Today) { _cache.Clear(); _cacheDay = DateTime.Today; }
                _cache[code] = f;
            }
        }

        /// <summary>用当天已取到的资金流给还没有资金数据的候选补上；返回补上的只数。</summary>
        public static int ApplyFlowCacheTo(List<Pick> picks)
        {
            int n = 0;
            if (picks == null) return 0;
            lock (_lk)
            {
                if (_cacheDay != DateTime.Today) return 0;
                foreach (Pick p in picks)
                {
                    Flow f;
                    if (p == null || p.HasFund || !_cache.TryGetValue(EmCode.Normalize(p.Code), out f)) continue;
                    p.MainNetIn = f.MainNet; p.MainNetPct = f.MainPct; p.HasFund = true;
                    n++;
                }
            }
            return n;
        }

        /// <summary>个股主力净额排行：inflow=true 净流入最多的前 n 只，false 净流出最多的前 n 只。</summary>
        public static List<Rank> TopStocks(bool inflow, int n)
        {
            return Top(FsStocks, inflow, n, "f12,f14,f2,f3,f62,f184,f100");
        }

        /// <summary>行业板块主力净额排行。</summary>
        public static List<Rank> TopSectors(bool inflow, int n)
        {
            return Top(FsSectors, inflow, n, "f12,f14,f3,f62,f184");
        }

        static List<Rank> Top(string fs, bool inflow, int n, string fields)
        {
            string url = "https://push2.eastmoney.com/api/qt/clist/get?pn=1&pz=" + n + "&po=" + (inflow ? 1 : 0)
                + "&np=1&fltt=2&invt=2&fid=f62&fs=" + fs + "&fields=" + fields;
            Js diff = Js.Parse(MarketData.HttpGet(url, Referer))["data"]["diff"];
            var list = new List<Rank>();
            for (int i = 0; i < diff.Count; i++)
            {
                Js o = diff[i];
                list.Add(new Rank
                {
                    Code = o["f12"].AsString(), Name = o["f14"].AsString(), Sector = o["f100"].AsString(),
                    Price = o["f2"].AsDouble(), ChangePct = o["f3"].AsDouble(),
                    MainNet = o["f62"].AsDouble(), MainPct = o["f184"].AsDouble()
                });
            }
            return list;
        }

        /// <summary>金额（元）→ "+1.23亿" / "-4567万" / "+800"。正数带 "+"。</summary>
        public static string Money(double v)
        {
            string s = v >= 0 ? "+" : "-";
            double a = Math.Abs(v);
            if (a >= 1e8) return s + (a / 1e8).ToString("F2") + "亿";
            if (a >= 1e4) return s + (a / 1e4).ToString("F0") + "万";
            return s + a.ToString("F0");
        }

        /// <summary>资金面：按净占比分档，只说钱在进还是在出。</summary>
        public static string Mood(double mainPct)
        {
            if (mainPct >= 10) return "主力大幅流入";
            if (mainPct >= 3) return "主力流入";
            if (mainPct >= 1) return "小幅流入";
            if (mainPct > -1) return "进出平衡";
            if (mainPct > -3) return "小幅流出";
            if (mainPct > -10) return "主力流出";
            return "主力大幅流出";
        }

        public static bool MoodIsInflow(double mainPct) { return mainPct >= 3; }
        public static bool MoodIsOutflow(double mainPct) { return mainPct <= -3; }

        /// <summary>提示：主力资金方向 + 当前涨跌的组合（只描述事实）。</summary>
        public static string Hint(Rank r)
        {
            bool inF = r.MainNet > 0, up = r.ChangePct > 0, down = r.ChangePct < 0;
            if (inF && up) return "资金流入 · 价格上涨";
            if (inF && down) return "资金流入 · 价格下跌";
            if (inF) return "资金流入 · 价格走平";
            if (up) return "价格上涨 · 资金流出";
            if (down) return "资金流出 · 价格下跌";
            return "资金流出 · 价格走平";
        }

        /// <summary>提示的方向：钱和价同向向上 = 1，同向向下 = -1，其余 0。</summary>
        public static int HintLevel(Rank r)
        {
            if (r.MainNet > 0 && r.ChangePct > 0) return 1;
            if (r.MainNet < 0 && r.ChangePct < 0) return -1;
            return 0;
        }
    }
}
