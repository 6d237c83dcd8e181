/*
 * Collects, for one trading day, rows saying which named trader seat bought or sold which stock
 * and for how much, as Rec objects. Fetch tries a per-day TSV file on disk first, then the
 * third-party JSON endpoint, then seats from LhbFeed. It returns the first non-empty list. Only a
 * successful third-party result is written back to disk through SaveCache, and LoadCache reads the
 * same nine tab-separated columns back. When both network sources come up empty, Fetch returns
 * null and puts both sources' reasons in err.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    // 游资席位 —— 答案不在盘口,在龙虎榜
    //
    // 用两个源:
    //   1. www.stockapi.com.cn /v1/youzi/all  →  字段最齐:游资外号+营业部+买卖净额
    //   2. 东财龙虎榜(LhbFeed)               →  兜底,只取匹配到游资外号的席位
    public static class YouziFeed
    {
        /// <summary>
        /// One row per seat, stock and day. Src is overwritten by Fetch to show which source
        /// produced the list.
        /// </summary>
        public class Rec
        {
            public string Youzi = "";        // 游资外号
            public string Yyb = "";          // 营业部
            public string Code = "";         // sh603229 / sz002998 / bj430425 —— 行情代码
            public string Pure = "";         // 603229 纯数字
            public string Name = "";         // 股名
            public string Concept = "";      // 概念/题材
            public double Buy;               // 买入 万元
            public double Sell;              // 卖出 万元
            public double Net;               // 净买 万元(可负,负=砸盘)
            public string Src = "";          // cache=本地缓存 / api=stockapi.com.cn / em=东财龙虎榜兜底
        }

        // 取某天的游资数据
        // force=true:跳过本地缓存,强制上网拉一次
        public static List<Rec> Fetch(DateTime date, out string err, out string note, bool force)
        {
            err = "";
            note = "";
            // A cache file that exists but yields no usable rows counts as a miss, so the network
            // is tried instead of returning an empty list.
            if (!force)
            {
                List<Rec> cached = LoadCache(date);
                if (cached != null && cached.Count > 0)
                {
                    for (int i = 0; i < cached.Count; i++) cached[i].Src = "cache";
                    note = "本地缓存";
                    return cached;
                }
            }

            string apiErr;
            // With force set, a successful call here also replaces any existing cache file for
            // that day.
            List<Rec> list = FromStockApi(date, out apiErr);
            if (list != null && list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++) list[i].Src = "api";
                SaveCache(date, list);
                note = "第三方游资接口";
                return list;
            }

            string emErr;
            // Fallback results are returned but never cached, so the next non-forced call for the
            // same day asks the third-party endpoint again.
            List<Rec> fb = FromEastMoney(date, out emErr);
            if (fb != null && fb.Count > 0)
            {
                for (int i = 0; i < fb.Count; i++) fb[i].Src = "em";
                note = "东财龙虎榜兜底";
                return fb;
            }

            // 把原因说具体
            if (apiErr.IndexOf("88886") >= 0)
                err = "第三方游资接口今天的 1000 次免费额度被抢完了（不是本程序的问题）";
            else if (apiErr.Length > 0)
                err = apiErr;
            else
                err = "第三方接口这天没有数据";

            // Before null is returned, err holds both the third-party reason and the fallback
            // reason.
            if (emErr.Length > 0) err += "；东财龙虎榜也没有：" + emErr;
            else err += "；东财龙虎榜这天也没有匹配到已知游资席位";
            return null;
        }

        // stockapi.com.cn /v1/youzi/all —— 一次全返回,不分页
        // 错误信息据实透传,便于一眼看出是配额还是别的问题
        private static List<Rec> FromStockApi(DateTime date, out string err)
        {
            err = "";
            string ds = date.ToString("yyyy-MM-dd");
            string url = "https://www.stockapi.com.cn/v1/youzi/all?date=" + ds;
            string body;
            // Any exception from the request becomes an error string rather than propagating, so
            // Fetch can still try the fallback.
            try { body = MarketData.HttpGet(url, "https://www.stockapi.com.cn/"); }
            catch (Exception e) { err = "连接失败：" + e.Message; return null; }
            if (string.IsNullOrEmpty(body)) { err = "返回为空"; return null; }

            Js root = Js.Parse(body);
            string msg = root["msg"].AsString();
            int code = root["code"].AsInt();
            Js data = root["data"];
            // A missing or non-array data field is an error, while an empty array is reported
            // separately as a day with no listings.
            if (data == null || !data.IsArr)
            {
                err = "接口返回异常";
                // 88886 = 当日免费额度用完;代码要留在错误文案里
                if (code == 88886) err = "接口返回异常(88886：今日免费额度已用完)";
                if (msg.Length > 0) err += "（" + msg + "）";
                return null;
            }
            if (data.Count == 0) { err = "这天没有游资上榜"; return null; }

            List<Rec> list = new List<Rec>(data.Count);
            for (int i = 0; i < data.Count; i++)
            {
                Js o = data[i];
                Rec r = new Rec();
                r.Youzi = o["yzmc"].AsString();
                r.Yyb   = o["yyb"].AsString();
                r.Pure  = o["gpdm"].AsString();
                r.Name  = o["gpmc"].AsString();
                r.Concept = o["gl"].AsString();
                r.Buy  = o["mrje"].AsDouble();
                r.Sell = o["mcje"].AsDouble();
                r.Net  = o["jlrje"].AsDouble();
                // Code is derived before the empty check. A Pure that is non-empty but not six
                // characters is kept with an empty Code, and LoadCache later skips such rows.
                r.Code = ToMarketCode(r.Pure);
                if (r.Pure.Length == 0) continue;
                // Rows without a trader name are kept under a placeholder label instead of being
                // dropped.
                if (r.Youzi.Length == 0) r.Youzi = "未标注";
                list.Add(r);
            }
            // If every row lacked a stock code, the result is reported like an empty day.
            if (list.Count == 0) { err = "这天没有游资上榜"; return null; }
            return list;
        }

        // 东财龙虎榜兜底:用 LhbFeed.Fetch 的席位,统一成 Rec。优先用 api,空/失败才走这里
        private static List<Rec> FromEastMoney(DateTime date, out string err)
        {
            err = "";
            int seatCount = 0;
            try
            {
                // Any exception from LhbFeed or the steps below lands in the outer catch, is
                // logged and becomes err.
                List<LhbFeed.Seat> seats = LhbFeed.Fetch(date);
                if (seats == null || seats.Count == 0)
                {
                    err = "东财龙虎榜这天没有数据（非交易日，或还没到 18:00 公布）";
                    return null;
                }
                seatCount = seats.Count;

                // 只要有游资外号、又不是"机构"的席位
                List<Rec> list = new List<Rec>();
                HashSet<string> dedup = new HashSet<string>();
                for (int i = 0; i < seats.Count; i++)
                {
                    LhbFeed.Seat s = seats[i];
                    if (s == null) continue;
                    string who = s.HotTag;
                    // Seats with no trader tag, or tagged as institutional, are skipped, so only
                    // named seats reach the result.
                    if (string.IsNullOrEmpty(who) || who == "机构") continue;

                    // 同一股票 + 同一营业部多行只取第一次出现
                    string key = s.MarketCode + "|" + s.DeptName;
                    if (dedup.Contains(key)) continue;
                    dedup.Add(key);

                    Rec r = new Rec();
                    r.Youzi = who;
                    r.Yyb = s.DeptName;
                    r.Code = s.MarketCode;
                    r.Pure = s.Code;
                    r.Name = "";               // 席位无名称字段,FillNames 补
                    r.Concept = s.Reason;
                    r.Buy = s.Buy;
                    r.Sell = s.Sell;
                    r.Net = s.Net;
                    r.Src = "em";
                    if (r.Code.Length == 0) continue;
                    list.Add(r);
                }
                // seatCount is kept only so the message can say how many seats were seen when none
                // matched.
                if (list.Count == 0)
                {
                    err = "东财龙虎榜这天有 " + seatCount + " 个席位，但没有一个匹配到已知游资外号";
                    return null;
                }

                // 补股名:席位只给股票代码不给名字,再批量查一次行情拿名
                FillNames(list);
                return list;
            }
            catch (Exception e)
            {
                ErrLog.Note("YouziFeed.FromEastMoney", e);
                err = "东财龙虎榜抓取失败：" + e.Message;
                return null;
            }
        }

        // 批量补股名(东财兜底专用):按 Code 去重后,40/批 走 MarketData.GetQuotes
        // 失败不影响主流程 —— 每批 try/catch,顶层再包一层
        private static void FillNames(List<Rec> list)
        {
            try
            {
                // Codes are collected in first-seen order without duplicates, so each stock is
                // quoted once.
                List<string> need = new List<string>();
                for (int i = 0; i < list.Count; i++)
                {
                    string c = list[i].Code;
                    if (c.Length > 0 && !need.Contains(c)) need.Add(c);
                }

                Dictionary<string, string> nameOf = new Dictionary<string, string>();
                // Example: 95 distinct codes give batches at offsets 0, 40 and 80, with sizes 40,
                // 40 and 15.
                for (int off = 0; off < need.Count; off += 40)
                {
                    int n = Math.Min(40, need.Count - off);
                    List<string> one = need.GetRange(off, n);
                    try
                    {
                        Dictionary<string, Quote> dic = MarketData.GetQuotes(one);
                        // A null or throwing batch only leaves its stocks unnamed; the remaining
                        // batches still run.
                        if (dic == null) continue;
                        foreach (KeyValuePair<string, Quote> kv in dic)
                        {
                            Quote q = kv.Value;
                            if (q == null) continue;
                            // Names are stored under the quote dictionary's key, which must equal
                            // Rec.Code for the lookup below to match.
                            if (!string.IsNullOrEmpty(q.Name)) nameOf[kv.Key] = q.Name;
                        }
                    }
                    catch (Exception e) { ErrLog.Note("YouziFeed.FillNames", e); }
                }

                for (int i = 0; i < list.Count; i++)
                {
                    string nm;
                    if (nameOf.TryGetValue(list[i].Code, out nm)) list[i].Name = nm;
                    if (list[i].Name.Length == 0) list[i].Name = list[i].Pure; // 留纯代码做底,告诉用户就是这只
                }
            }
            catch (Exception e) { ErrLog.Note("YouziFeed.FillNames.outer", e); }
        }

        // 603229 → sh603229 ; 000978 → sz000978 ; 430xxx → bj430xxx
        private static string ToMarketCode(string code)
        {
            try
            {
                if (string.IsNullOrEmpty(code)) return "";
                // 超过 6 位的原样转小写
                if (code.Length > 6) return code.ToLowerInvariant();
                // Codes of one to five characters give an empty result; for example, 60322 returns
                // an empty string.
                if (code.Length != 6) return "";
                char c0 = code[0];
                if (c0 == '6' || c0 == '5' || c0 == '9') return "sh" + code;
                if (c0 == '0' || c0 == '1' || c0 == '2' || c0 == '3') return "sz" + code;
                if (c0 == '4' || c0 == '8') return "bj" + code;
                // Any other leading character falls back to the sh prefix, so 700001 becomes
                // sh700001.
                return "sh" + code;
            }
            catch { return ""; }
        }

        // 缓存目录:优先 CHANALERT_HOME,否则程序目录
        private static string CachePath(DateTime d)
        {
            try
            {
                string home = "";
                // The variable is used only when it names an existing directory. Otherwise files
                // go under the program's base directory.
                try { home = Environment.GetEnvironmentVariable("CHANALERT_HOME"); } catch { }
                string dir;
                if (!string.IsNullOrEmpty(home) && Directory.Exists(home)) dir = Path.Combine(home, "youzi");
                else dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "youzi");
                // The youzi subfolder is created on demand, so the first save works without any
                // setup.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // One file per requested date, named by its year, month and day digits with a .tsv
                // extension.
                return Path.Combine(dir, d.ToString("yyyyMMdd") + ".tsv");
            }
            catch (Exception e) { ErrLog.Note("YouziFeed.CachePath", e); }
            // An empty return makes SaveCache and LoadCache skip disk access.
            return "";
        }

        // 供 UI 显示"本地缓存"目录用 —— 失败返回空串,调用方降级显示
        public static string CacheDir()
        {
            try
            {
                string home = "";
                try { home = Environment.GetEnvironmentVariable("CHANALERT_HOME"); } catch { }
                // Picks the directory the same way as CachePath, so the UI shows where files
                // really go. Unlike CachePath, it does not create the folder.
                if (!string.IsNullOrEmpty(home) && Directory.Exists(home)) return Path.Combine(home, "youzi");
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "youzi");
            }
            catch { return ""; }
        }

        private static void SaveCache(DateTime d, List<Rec> list)
        {
            try
            {
                string path = CachePath(d);
                if (string.IsNullOrEmpty(path) || list == null || list.Count == 0) return;
                StringBuilder sb = new StringBuilder();
                // The header line begins with '#', which LoadCache skips, and records the data
                // date plus the save time.
                sb.Append("# 天枢量化 游资缓存  ").Append(d.ToString("yyyy-MM-dd"))
                  .Append("  ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
                for (int i = 0; i < list.Count; i++)
                {
                    Rec r = list[i];
                    // Column order must match the indices LoadCache reads: name, branch, market
                    // code, pure code, stock name, concept, buy, sell, net.
                    sb.Append(Tsv(r.Youzi)).Append('\t')
                      .Append(Tsv(r.Yyb)).Append('\t')
                      .Append(Tsv(r.Code)).Append('\t')
                      .Append(Tsv(r.Pure)).Append('\t')
                      .Append(Tsv(r.Name)).Append('\t')
                      .Append(Tsv(r.Concept)).Append('\t')
                      .Append(r.Buy.ToString("F0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(r.Sell.ToString("F0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(r.Net.ToString("F0", CultureInfo.InvariantCulture)).Append("\r\n");
                }
                // The full text is written to a temporary file first, so a failure while writing
                // leaves the previous cache file in place.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                // File.Move throws if the target exists, hence the delete just before it.
                File.Move(tmp, path);
            }
            catch (Exception e) { ErrLog.Note("YouziFeed.SaveCache", e); }
        }

        private static List<Rec> LoadCache(DateTime d)
        {
            List<Rec> list = new List<Rec>();
            try
            {
                string path = CachePath(d);
                // Returns an empty list rather than null for a missing file or any error, which
                // Fetch treats as a cache miss.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return list;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Surrounding whitespace is trimmed before splitting, and blank or '#' lines
                    // are skipped.
                    string ln = lines[i].Trim();
                    if (ln.Length == 0 || ln[0] == '#') continue;
                    string[] f = ln.Split('\t');
                    if (f.Length < 9) continue; // 字段不够就跳过,不整体作废
                    Rec r = new Rec();
                    r.Youzi = f[0]; r.Yyb = f[1]; r.Code = f[2]; r.Pure = f[3];
                    r.Name = f[4]; r.Concept = f[5];
                    // A value that fails to parse leaves the amount at 0 instead of rejecting the
                    // row.
                    double.TryParse(f[6], NumberStyles.Any, CultureInfo.InvariantCulture, out r.Buy);
                    double.TryParse(f[7], NumberStyles.Any, CultureInfo.InvariantCulture, out r.Sell);
                    double.TryParse(f[8], NumberStyles.Any, CultureInfo.InvariantCulture, out r.Net);
                    r.Src = "cache";
                    // Rows with an empty market code are dropped, the same rule the fallback path
                    // applies.
                    if (r.Code.Length == 0) continue;
                    list.Add(r);
                }
            }
            catch (Exception e) { ErrLog.Note("YouziFeed.LoadCache", e); }
            return list;
        }

        // 缓存字段里不能有制表符/换行,会把整行切坏
        private static string Tsv(string s)
        {
            // Null and empty both become empty. Tabs and line breaks become spaces because
            // LoadCache splits rows on line breaks and columns on tabs.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
