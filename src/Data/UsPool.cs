/*
 * Builds a daily list of US stocks ranked by trading volume and caches it on disk. Get first asks
 * LoadCache, which returns rows only when the file's first line equals today's local date.
 * Otherwise FetchLive pages through a remote volume-sorted list, screens each row with Keep,
 * de-duplicates by the derived gb_ code and stops once want items are collected, and Get then
 * persists that result with SaveCache. PoolPath is shared by the read and write paths, so both
 * always target the same file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>美股池：按成交量从高到低拉新浪美股列表，过滤后取合格个股，按天缓存</summary>
    public static class UsPool
    {
        private const int PageSize = 100;   // 每页条数
        /// <summary>
        /// Together with PageSize this caps a live fetch at 55 × 100 = 5,500 rows scanned, however
        /// many of them pass the filter.
        /// </summary>
        private const int MaxPages = 55;
        private const double MinPrice = 2.0; // 只留股价 >= 2 美金的股票

        // 缓存文件路径: 优先 CHANALERT_HOME 目录, 否则程序所在目录
        private static string PoolPath()
        {
            string env = "";
            // Any failure reading the variable leaves env empty, so the program directory is used
            // instead.
            try { env = Environment.GetEnvironmentVariable("CHANALERT_HOME"); } catch { }
            string dir = "";
            // The variable is used only when it names an existing directory; a set but missing
            // path falls back to the program directory.
            if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) dir = env;
            else { try { dir = AppDomain.CurrentDomain.BaseDirectory; } catch { } }
            // An empty return means no usable location; SaveCache and LoadCache both treat it as
            // skipping the cache.
            if (string.IsNullOrEmpty(dir)) return "";
            try { return Path.Combine(dir, "us_pool.tsv"); } catch { return ""; }
        }

        /// <summary>
        /// One pool entry; FetchLive builds Code as gb_ plus the lowercased symbol, e.g. META gives
        /// gb_meta, and uses it as the de-duplication key.
        /// </summary>
        public class Item
        {
            public string Code = "";      // gb_meta
            public string Symbol = "";    // META（新浪 symbol）
            public string Name = "";      // 新浪 cname, 为空时用 name
            public double Price;
            public double Volume;         // 成交量(排序键)
        }

        /// <summary>
        /// 美股池入口: 优先用今天的缓存; 缓存没有/日期不对/不足 want 时再现拉。
        /// </summary>
        public static List<Item> Get(int want, Action<string> log)
        {
            List<Item> cached = LoadCache();
            // A cache with fewer than want rows is treated like a miss, and the whole list is
            // fetched again rather than topped up.
            if (cached.Count >= want)
            {
                if (log != null) log("美股池: 用当天缓存 " + cached.Count + " 只（不用重拉）");
                // With 300 cached and want 200, the first 200 rows are returned, which are the
                // highest-volume ones because the cache keeps fetch order.
                if (cached.Count > want) cached = cached.GetRange(0, want);
                return cached;
            }
            List<Item> live = FetchLive(want, log);
            // An empty fetch is not saved, so a failed network attempt leaves any older cache file
            // in place; a short result is saved but will not satisfy the next call with the same
            // want.
            if (live.Count > 0) SaveCache(live);
            return live;
        }

        public static List<Item> FetchLive(int want, Action<string> log)
        {
            var result = new List<Item>();
            // Keeps the same code from being added twice, for example when a symbol appears on
            // more than one page.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paging ends at whichever comes first: enough qualifying items or MaxPages pages.
            for (int page = 1; page <= MaxPages && result.Count < want; page++)
            {
                string url = "https://stock.finance.sina.com.cn/usstock/api/jsonp.php/x/US_CategoryService.getList"
                    + "?page=" + page + "&num=" + PageSize + "&sort=volume&asc=0&market=&id=";
                string body = null;
                try { body = MarketData.HttpGet(url, "https://finance.sina.com.cn"); }
                catch (Exception e) { ErrLog.Note("UsPool.page" + page, e); }
                // An empty or failed response ends the whole fetch rather than skipping the page,
                // and everything gathered so far is returned.
                if (string.IsNullOrEmpty(body)) break;

                // The response wraps its JSON in a callback call, so the payload is cut from
                // between the first '(' and the last ')'.
                int open = body.IndexOf('(');
                int close = body.LastIndexOf(')');
                if (open < 0 || close <= open) break;
                string json = body.Substring(open + 1, close - open - 1);

                Js root = null;
                try { root = Js.Parse(json); } catch (Exception e) { ErrLog.Note("UsPool.Parse", e); }
                // A parse failure or a missing or non-array data field is handled like the end of
                // the list.
                if (root == null || !root["data"].IsArr) break;
                Js data = root["data"];
                if (data.Count == 0) break;   // 已到末页

                for (int i = 0; i < data.Count; i++)
                {
                    Js it = data[i];
                    string sym = it["symbol"].AsString().Trim();
                    string cname = it["cname"].AsString().Trim();
                    // Falls back to the other name field when cname is blank, so Name holds the
                    // best non-empty label.
                    if (cname.Length == 0) cname = it["name"].AsString().Trim();
                    double price = it["price"].AsDouble();
                    double vol = it["volume"].AsDouble();

                    // Screening runs before the seen check, so a rejected symbol never takes a
                    // slot in the set.
                    if (!Keep(sym, cname, price)) continue;
                    string code = "gb_" + sym.ToLowerInvariant();
                    if (seen.Contains(code)) continue;
                    seen.Add(code);
                    result.Add(new Item { Code = code, Symbol = sym, Name = cname, Price = price, Volume = vol });
                    // Leaves the page as soon as want is reached; the outer loop condition then
                    // ends paging.
                    if (result.Count >= want) break;
                }
                if (log != null) log("美股池: 第 " + page + " 页 → 累计合格 " + result.Count + " 只");
            }
            if (log != null) log("美股池: 拉取完成, 合格 " + result.Count + " 只");
            return result;
        }

        /// <summary>
        /// 留个股：股价 >= 2 美金, 排除 ETF/杠杆产品/SPAC/认股权证/权利等。
        /// </summary>
        private static bool Keep(string sym, string name, double price)
        {
            // Empty or over-six-character symbols are rejected first, which also guarantees a last
            // character exists for the suffix test below.
            if (sym.Length == 0 || sym.Length > 6) return false;
            // MinPrice is 2.0, so 1.99 fails and 2.00 passes.
            if (price < MinPrice) return false;                  // 股价<2 美金(含为空=0)过滤
            if (sym.IndexOf('.') >= 0) return false;             // 带点代码(BRK.B 等)排除
            // 末位 W/U/R: 权证/单位/权利
            char last = sym[sym.Length - 1];
            // A symbol whose final letter is W, U or R is dropped, e.g. ABCDW.
            if (last == 'W' || last == 'U' || last == 'R') return false;
            // Uppercasing makes the substring test case-insensitive; ' 2X' and '2X ' need a space
            // on one side, so 'FOO 2X LONG' matches while '12XYZ' does not.
            string up = name.ToUpperInvariant();
            string[] bad = {"ETF", "ETN", " 2X", " 3X", "2X ", "3X ", "BULL", "BEAR", "PROSHARES", "DIREXION",
                            "TRUST", "FUND", "DAILY TARGET", "LEVERAGE", "INVERSE", "WARRANT", "ACQUISITION", "SPAC"};
            for (int i = 0; i < bad.Length; i++)
                if (up.IndexOf(bad[i]) >= 0) return false;
            return true;
        }

        /// <summary>
        /// 缓存落盘: us_pool.tsv（先写 .tmp 再 move）
        /// 行1 = 保存日期 yyyy-MM-dd；其余行 = code \t Symbol \t 名称 \t price \t volume
        /// </summary>
        public static void SaveCache(List<Item> list)
        {
            try
            {
                string path = PoolPath();
                if (string.IsNullOrEmpty(path) || list == null) return;
                var sb = new List<string>();
                // The header holds today's local date, which LoadCache compares with its own
                // DateTime.Now, so the cache counts as current only until local midnight.
                sb.Add(DateTime.Now.ToString("yyyy-MM-dd"));
                for (int i = 0; i < list.Count; i++)
                {
                    var it = list[i];
                    // Price keeps four decimals and Volume is rounded to a whole number, both in
                    // the current culture's format, matching the culture-default TryParse in
                    // LoadCache.
                    sb.Add(it.Code + "\t" + it.Symbol + "\t" + it.Name + "\t"
                           + it.Price.ToString("F4") + "\t" + it.Volume.ToString("F0"));
                }
                // Writing to a temporary file first means a failed write leaves a stray .tmp
                // rather than a truncated cache; the existing file is deleted beforehand because
                // File.Move throws when the target exists.
                string tmp = path + ".tmp";
                // UTF-8 without a byte-order mark keeps the first line exactly the date string for
                // LoadCache's comparison.
                File.WriteAllLines(tmp, sb.ToArray(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e) { ErrLog.Note("UsPool.SaveCache", e); }
        }

        /// <summary>读缓存。日期不是今天/文件不存在/行数不足 2 时返回空</summary>
        public static List<Item> LoadCache()
        {
            var result = new List<Item>();
            try
            {
                string path = PoolPath();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return result;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                // An empty file or one holding only the date line yields no items.
                if (lines.Length < 2) return result;
                // Trim tolerates trailing whitespace on the date line; any other date, including
                // yesterday's, makes the whole file ignored.
                if (lines[0].Trim() != DateTime.Now.ToString("yyyy-MM-dd")) return result;  // 换日 → 重拉
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    string[] f = lines[i].Split('\t');
                    // A row needs code, symbol and name; price and volume are optional and stay 0
                    // when absent or unparsable.
                    if (f.Length < 3) continue;
                    Item it = new Item();
                    it.Code = f[0];
                    it.Symbol = f[1];
                    it.Name = f[2];
                    if (f.Length > 3) double.TryParse(f[3], out it.Price);
                    if (f.Length > 4) double.TryParse(f[4], out it.Volume);
                    result.Add(it);
                }
            }
            catch (Exception e) { ErrLog.Note("UsPool.LoadCache", e); }
            // If reading fails partway through, the rows parsed before the failure are still
            // returned after the error is logged.
            return result;
        }
    }
}
