/*
 * Turns free-text keywords into US tickers. Search queries a suggestion service, keeps only
 * entries whose type field equals SuggestType and returns their codes uppercased and de-duplicated
 * in response order. Resolve tries progressively weaker strategies: a direct search, a search with
 * a trailing dash suffix removed, an exact match in the alias table, and finally the longest Latin
 * letter run, accepted only when MarketData returns a valid quote for its gb_ code. ToMarketCode
 * is a separate, stricter check for already clean tickers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 美股/海外股票搜索。
    /// 源: 新浪 suggest 接口 (type=41)
    ///   https://suggest3.sinajs.cn/suggest/type=41&amp;key=关键词&amp;name=suggestdata
    /// 返回: var suggestdata="名字,41,TQQQ,TQQQ,...;...";
    ///   逗号分隔字段（0-based）: 字段0 = 名字, 字段1 = 类型 (41=美股/海外), 字段2 = code（美股无前缀, 如 TQQQ / COPX）。
    /// 本类只管: 关键词-&gt;code(候选)。
    /// </summary>
    public class UsSearch
    {
        /// <summary>新浪 suggest 的美股类型 = 41。</summary>
        public const string SuggestType = "41";

        public class Hit
        {
            public string Name = "";   // 显示名(字段0)
            public string Code = "";   // 交易代码(字段2): TQQQ / COPX / BRK.A
            public override string ToString() { return Name + " (" + Code + ")"; }
        }

        /// <summary>
        /// 搜索。keyword 为用户输入（中文名/英文 ticker 都行）。只返回 type==41 的命中。
        /// 网络问题返回空表（不抛）。
        /// </summary>
        public static List<Hit> Search(string keyword)
        {
            var hits = new List<Hit>();
            try
            {
                // Null or whitespace-only input returns an empty list without a network call.
                string key = keyword == null ? "" : keyword.Trim();
                if (key.Length == 0) return hits;
                // The keyword is percent-escaped so Chinese names and characters such as '&'
                // survive in the query string.
                string url = "https://suggest3.sinajs.cn/suggest/type=41&key=" + Uri.EscapeDataString(key)
                             + "&name=suggestdata";
                string body = MarketData.HttpGet(url, "https://finance.sina.com.cn/");
                if (string.IsNullOrEmpty(body)) return hits;
                // An empty quoted section yields one empty part, which the field-count check below
                // discards.
                int a = body.IndexOf('"'), b = body.LastIndexOf('"');
                if (a < 0 || b <= a) return hits;   // 无结果
                string data = body.Substring(a + 1, b - a - 1);
                foreach (string part in data.Split(';'))
                {
                    string[] f = part.Split(',');
                    // Entries with fewer than four comma fields are skipped, which also drops the
                    // empty piece after a trailing ';'.
                    if (f.Length < 4) continue;
                    if (f[1].Trim() != SuggestType) continue;        // 只要美股/海外股票 (type=41)
                    string code = f[2].Trim();                        // 交易代码 (美股无前缀)
                    if (code.Length == 0) continue;
                    Hit h = new Hit();
                    h.Code = code.ToUpperInvariant();   // 统一大写
                    h.Name = f[0].Trim();
                    bool dup = false;
                    // The duplicate check compares uppercased codes, so the first occurrence and
                    // its name are kept.
                    for (int i = 0; i < hits.Count; i++)
                        if (hits[i].Code == h.Code) { dup = true; break; }
                    if (!dup) hits.Add(h);
                }
            }
            catch (Exception e) { ErrLog.Note("UsSearch.Search", e); }
            return hits;
        }

        // 不当作 ticker 的常见缩写
        static readonly string[] StopWords = {
            "ETF","ETFS","ADR","ADS","US","USA","HK","CN","ST","STAR",
            "PE","PB","ROE","IPO","CEO","CFO","GDP","CPI","PPI","PMI",
            "AI","ESG","MSCI","QDII","LOF","REIT","SPV",
            "USD","CNY","HKD","A","B","H","N","S","T","K","W","X","Y","Z"
        };

        // 中文别名 -> code
        static readonly string[,] Alias = {
            {"三倍做多纳指ETF", "TQQQ"},
            {"三倍做多纳指", "TQQQ"},
            {"纳指三倍做多", "TQQQ"},
            {"三倍做多纳斯达克ETF", "TQQQ"},
            {"纳指ETF", "QQQ"},
            {"纳斯达克100ETF", "QQQ"},
            {"三倍做多半导体ETF", "SOXL"},
            {"三倍做多半导体", "SOXL"},
            {"半导体三倍做多", "SOXL"},
            {"半导体ETF", "SOXX"},
            {"标普500ETF", "SPY"},
            {"标普500", "SPY"},
            {"三倍做多标普500", "UPRO"},
            {"三倍做空纳指ETF", "SQQQ"},
            {"三倍做空半导体ETF", "SOXS"},
            {"罗素2000ETF", "IWM"},
            {"黄金ETF", "GLD"},
            {"原油ETF", "USO"},
            {"中概互联ETF", "KWEB"},
            {"中国互联网ETF", "KWEB"},
        };

        /// <summary>
        /// 关键词解析为 code。
        /// 顺序: 搜索命中 → 去掉 -后缀再搜 → 别名表 → 最长拉丁字母段 (去 stopword) 经 gb_ 行情验证。
        /// 返回 code, 没找到返空串。
        /// </summary>
        public static string Resolve(string keyword)
        {
            string key = keyword == null ? "" : keyword.Trim();
            if (key.Length == 0) return "";

            // ① 搜索接口
            List<Hit> hits = Search(key);
            // The first hit wins, so the service's own ordering decides between candidates.
            if (hits.Count > 0) return hits[0].Code;

            // ② 带 -后缀的 ticker (如 xle-us) 去掉后缀再搜
            int dash = key.LastIndexOf('-');
            // The dash must be neither first nor last, e.g. 'xle-us' splits into 'xle' and 'us'.
            if (dash > 0 && dash < key.Length - 1)
            {
                string tail = key.Substring(dash + 1);
                // Only a purely alphanumeric suffix triggers the retry, so a keyword whose part
                // after the dash holds other characters is left intact.
                if (IsAsciiToken(tail))
                {
                    hits = Search(key.Substring(0, dash));
                    if (hits.Count > 0) return hits[0].Code;
                }
            }

            // ③ 别名表 (中文名→code)
            string al = AliasOf(key);
            // The alias table needs a case-insensitive match of the whole trimmed keyword; partial
            // phrases fall through to the next step.
            if (al.Length > 0) return al;

            // ④ 最长拉丁字母段 (去 stopword), 有有效行情才采用
            string tok = LatinTokenOf(key);
            // If earlier steps fail, '看看 XLE 走势' yields 'XLE', which passes the 2–6 length and
            // stop-word checks and is then confirmed by a live quote; 'ETF' alone is refused as a
            // stop word.
            if (tok.Length >= 2 && tok.Length <= 6 && !IsStopWord(tok))
            {
                string gb = "gb_" + tok.ToLowerInvariant();
                Quote q = MarketData.GetQuote(gb);               // market 源是 gb_xxx (小写)
                // The token keeps the case the user typed, so 'xle' comes back lowercase, unlike
                // the uppercased codes from Search.
                if (q != null && q.Valid) return tok;
            }
            return "";
        }

        static bool IsStopWord(string s)
        {
            for (int i = 0; i < StopWords.Length; i++)
                if (string.Equals(StopWords[i], s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>找最长的纯 ASCII 字母段</summary>
        static string LatinTokenOf(string s)
        {
            string best = "";
            StringBuilder cur = new StringBuilder();
            // The loop runs one step past the end with a space sentinel so a run at the end of the
            // string is still compared; ties keep the earlier run because the test is strictly
            // greater.
            for (int i = 0; i <= s.Length; i++)
            {
                char c = i < s.Length ? s[i] : ' ';
                bool letter = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
                if (letter) cur.Append(c);
                else
                {
                    if (cur.Length > best.Length) best = cur.ToString();
                    cur.Length = 0;
                }
            }
            return best;
        }

        static bool IsAsciiToken(string s)
        {
            // An empty string is not a token.
            if (s.Length == 0) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))) return false;
            }
            return true;
        }

        static string AliasOf(string key)
        {
            // Scans rows in table order, and the first matching row decides.
            for (int i = 0; i < Alias.GetLength(0); i++)
                if (string.Equals(Alias[i, 0], key, StringComparison.OrdinalIgnoreCase)) return Alias[i, 1];
            return "";
        }

        /// <summary>
        /// 新浪美股 code 规范化。
        /// 空/以点开头/长度超过 6/含 A-Z、0-9、点以外的字符 → 返空。
        /// 合法 → gb_ + 小写 ticker。
        /// 例: META → gb_meta。
        /// </summary>
        public static string ToMarketCode(string sinaCode)
        {
            if (string.IsNullOrEmpty(sinaCode)) return "";
            string t = sinaCode.Trim();
            if (t.StartsWith("."))
                return "";
            // Length is measured after trimming, so whitespace-only input fails the lower bound.
            if (t.Length < 1 || t.Length > 6)  // 纯 ticker 常 1-6 位
                return "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Lowercase letters and dashes are refused here, so 'META' gives gb_meta while
                // 'meta' returns empty, unlike the more lenient TickerOf.
                bool ok = (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.';
                if (!ok) return "";            // 空格/特殊 → 不是纯 ticker
            }
            return "gb_" + t.ToLowerInvariant();   // 返 gb_meta
        }
    }
}
