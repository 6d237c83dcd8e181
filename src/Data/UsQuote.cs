/*
 * Fetches a single US stock snapshot from a tilde-delimited quote feed and copies fixed field
 * positions into public fields. Get normalises the input through TickerOf, downloads the text,
 * cuts out the quoted payload and fills the fields using the tolerant Field and Num readers. A
 * request failure, a short payload or a non-positive price all yield null. ToMarketCode reuses
 * TickerOf to build the gb_ form.
 */
using System;
using System.Globalization;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 美股实时行情（腾讯源）。
    ///   GET https://qt.gtimg.cn/q=us{TICKER}
    ///   返回 v_usXXX="...~...~..."，按 ~ 分隔:
    ///       字段 1 = 名称, 2 = 代码, 3 = 价格, 4 = 昨收, 5 = 开盘, 6 = 成交量, 30 = 时间,
    ///       31/32 = 涨跌/涨跌%, 33/34 = 最高/最低, 35 = 币种, 37 = 成交额。
    ///   失败返回 null。
    /// </summary>
    public class UsQuote
    {
        public string Name = "";      // 字段1
        public string Symbol = "";    // 字段2
        public double Price;      // 字段3
        public double PrevClose;  // 字段4
        public double Open;       // 字段5
        public double High;       // 字段33
        public double Low;        // 字段34
        public double Change;     // 字段31
        public double ChangePct;  // 字段32 (%)
        public double Volume;     // 字段6
        public string Currency = "";  // 字段35
        public double Turnover;   // 字段37
        public string TimeText = "";  // 字段30
        /// <summary>
        /// Set only on the success path, so every instance Get returns has it true, while a
        /// directly constructed one keeps false.
        /// </summary>
        public bool Valid;        // 源给了可用价格(Price>0)

        /// <summary>
        /// 从 code (gb_aapl / AAPL 等) 解出 ticker, 走腾讯源。
        /// 返回 null = 源不可用。
        /// </summary>
        public static UsQuote Get(string code)
        {
            try
            {
                string tk = TickerOf(code);
                // Input with no letters, digits, dots or dashes reduces to empty and returns null
                // without a request.
                if (tk.Length == 0) return null;
                string url = "https://qt.gtimg.cn/q=us" + tk;
                string body = MarketData.HttpGet(url, "https://gu.qq.com/");
                if (string.IsNullOrEmpty(body)) return null;
                // 取引号内的内容
                int a = body.IndexOf('"'), b = body.LastIndexOf('"');
                // A response without a pair of double quotes is treated as unrecognised.
                if (a < 0 || b <= a) return null;
                string inner = body.Substring(a + 1, b - a - 1);
                string[] f = inner.Split('~');
                // Fields 0–32 are guaranteed past this check; later positions such as 33–37 may
                // still be missing and then read as 0 or an empty string.
                if (f.Length < 33) return null;
                UsQuote q = new UsQuote();
                q.Name = Field(f, 1);
                q.Symbol = Field(f, 2);
                q.Price = Num(f, 3);
                q.PrevClose = Num(f, 4);
                q.Open = Num(f, 5);
                q.Volume = Num(f, 6);
                q.TimeText = Field(f, 30);
                q.Change = Num(f, 31);
                q.ChangePct = Num(f, 32);
                q.High = Num(f, 33);
                q.Low = Num(f, 34);
                q.Currency = Field(f, 35);
                q.Turnover = Num(f, 37);
                // A zero or negative price, including one that failed to parse, counts as no
                // usable quote.
                if (q.Price <= 0) return null;
                q.Valid = true;
                return q;
            }
            catch (Exception e) { ErrLog.Note("UsQuote.Get", e); return null; }
        }

        private static string Field(string[] f, int i)
        {
            // An out-of-range index gives an empty string instead of throwing.
            if (i < 0 || i >= f.Length) return "";
            return f[i];
        }
        private static double Num(string[] f, int i)
        {
            // Parses with the invariant culture so a dot decimal separator works on any machine
            // locale; a missing or unparsable field becomes 0.
            double v; return (i >= 0 && i < f.Length && double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) ? v : 0;
        }

        /// <summary>
        /// code  (gb_aapl / US.AAPL / AAPL.US / AAPL / US_AAPL) → ticker (大写)。
        /// </summary>
        public static string TickerOf(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string t = code.Trim().ToUpperInvariant();
            // Prefixes and suffix are stripped in a fixed order after uppercasing, e.g. ' gb_aapl
            // ' becomes 'AAPL', and 'US.AAPL' or 'AAPL.US' also become 'AAPL'.
            if (t.StartsWith("GB_") || t.StartsWith("US_")) t = t.Substring(3);
            if (t.EndsWith(".US")) t = t.Substring(0, t.Length - 3);
            if (t.StartsWith("US.")) t = t.Substring(3);
            // 只留 A-Z 0-9 . -
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < t.Length; i++)
                if ((t[i] >= 'A' && t[i] <= 'Z') || (t[i] >= '0' && t[i] <= '9') || t[i] == '.' || t[i] == '-') sb.Append(t[i]);
            return sb.ToString();
        }

        /// <summary>code → 市场源的 code。返回 gb_{lower}。</summary>
        public static string ToMarketCode(string code)
        {
            string tk = TickerOf(code);
            // An empty ticker gives an empty code rather than a bare 'gb_'.
            if (tk.Length == 0) return "";
            return "gb_" + tk.ToLowerInvariant();
        }
    }
}
