/*
 * Turns a main-continuous futures code (prefix, product letters, suffix 0) into the concrete
 * monthly contract with the highest open interest, with volume breaking ties. Resolve checks a
 * shared cache and calls ResolveMany on a miss, falling back to the normalised input code.
 * ResolveMany builds candidate month codes per product, requests them over HTTP in batches, and
 * lets ParseBody keep the best row per product. Chosen contracts and expiry times live in two
 * static dictionaries guarded by one lock, while the network work runs outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChanAlert.Data
{
    /// <summary>
    /// nf_RB0 这类主力连续代码并不是所有新浪期货行情接口都能接受。
    /// 这里把主力代码解析成目前持仓量最高（持平时比成交量）的具体合约；任何解析失败都
    /// 回退到原始代码，避免一次临时网络波动把行情源弄断。
    /// </summary>
    public static class FuturesMainContract
    {
        /// <summary>
        /// Best candidate so far for one product while responses are parsed; Contract holds the
        /// code without the request prefix, upper-cased.
        /// </summary>
        private sealed class Pick
        {
            public double OpenInterest;
            public double Volume;
            public string Contract = "";
        }

        private static readonly object Sync = new object();
        /// <summary>
        /// Cache maps product letters to the chosen contract and is only added to or overwritten,
        /// never cleared. Expires decides when a product is looked up again, independent of whether
        /// Cache holds an entry.
        /// </summary>
        private static readonly Dictionary<string, string> Cache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, DateTime> Expires =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public static string Resolve(string nfCode)
        {
            string product;
            if (!SplitMain(nfCode, out product)) return NormalizeConcrete(nfCode);
            lock (Sync)
            {
                string cached;
                DateTime expiry;
                if (Cache.TryGetValue(product, out cached) &&
                    Expires.TryGetValue(product, out expiry) &&
                    expiry > DateTime.Now)
                    return "nf_" + cached;
            }
            // The lookup runs without the lock held, so two threads missing at once may both query
            // the same product.
            ResolveMany(new[] { nfCode });
            lock (Sync)
            {
                string cached;
                // Expiry is not checked here, so when a refresh found nothing, a contract resolved
                // earlier is still returned. Only a product never resolved falls through to the
                // input code.
                if (Cache.TryGetValue(product, out cached))
                    return "nf_" + cached;
            }
            return NormalizeConcrete(nfCode);
        }

        public static void ResolveMany(IEnumerable<string> nfCodes)
        {
            HashSet<string> wanted =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string code in nfCodes)
            {
                string product;
                if (!SplitMain(code, out product)) continue;
                lock (Sync)
                {
                    DateTime expiry;
                    // Products whose last attempt has not expired are skipped whether it succeeded
                    // or not, which also limits retries after failures.
                    if (Expires.TryGetValue(product, out expiry) && expiry > DateTime.Now)
                        continue;
                }
                wanted.Add(product);
            }
            if (wanted.Count == 0) return;

            Dictionary<string, string> queryToProduct =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> queries = new List<string>();

            // 从上个月起连续 17 个自然月，足以覆盖常见月份型商品期货；
            // 没有成交量和持仓量的合约会被跳过，不会误选它们。
            DateTime now = DateTime.Now;
            // Candidates start on the first of the previous month and run 16 months further, 17 in
            // all. With a current month of June that is May through September of the following
            // year. Each suffix is a two-digit year and a two-digit month appended to the product
            // letters.
            DateTime first = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            foreach (string product in wanted)
            {
                for (int i = 0; i <= 16; i++)
                {
                    DateTime month = first.AddMonths(i);
                    string suffix = (month.Year % 100).ToString("00") + month.Month.ToString("00");
                    string contract = product + suffix;
                    string q = "nf_" + contract;
                    queries.Add(q);
                    queryToProduct[q] = product;
                }
            }

            Dictionary<string, Pick> best =
                new Dictionary<string, Pick>(StringComparer.OrdinalIgnoreCase);
            // Requests carry at most 180 symbols. Ten products give 170 queries and one request,
            // while eleven give 187, split into 180 and 7. A product's months may span batches,
            // which works because best is shared, and a failed batch is simply skipped.
            for (int offset = 0; offset < queries.Count; offset += 180)
            {
                int n = Math.Min(180, queries.Count - offset);
                string[] batch = queries.GetRange(offset, n).ToArray();
                string body;
                try
                {
                    body = MarketData.HttpGet(
                        "https://hq.sinajs.cn/list=" + string.Join(",", batch),
                        "https://finance.sina.com.cn/",
                        Encoding.GetEncoding("GBK"));
                }
                catch { continue; }
                ParseBody(body, queryToProduct, best);
            }

            lock (Sync)
            {
                // A found contract is kept for 12 hours, and a product with no usable row is
                // retried after 10 minutes. The length check rejects a contract that is only the
                // product letters.
                DateTime goodExpiry = DateTime.Now.AddHours(12);
                DateTime emptyExpiry = DateTime.Now.AddMinutes(10);
                foreach (string product in wanted)
                {
                    Pick pick;
                    if (best.TryGetValue(product, out pick) && pick.Contract.Length > product.Length)
                    {
                        Cache[product] = pick.Contract;
                        Expires[product] = goodExpiry;
                    }
                    else
                    {
                        Expires[product] = emptyExpiry;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same selection as ResolveMany on a given body without network or cache,
        /// returning product to contract.
        /// </summary>
        internal static Dictionary<string, string> ParseForTest(
            string body, Dictionary<string, string> symbolOwners)
        {
            Dictionary<string, Pick> picks =
                new Dictionary<string, Pick>(StringComparer.OrdinalIgnoreCase);
            ParseBody(body, symbolOwners, picks);
            Dictionary<string, string> result =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in picks)
                result[kv.Key] = kv.Value.Contract;
            return result;
        }

        private static void ParseBody(
            string body, Dictionary<string, string> owner, Dictionary<string, Pick> best)
        {
            if (string.IsNullOrEmpty(body)) return;
            foreach (string row in body.Split(';'))
            {
                // The symbol lies between the hq_str_ marker and the =" opener, and the payload
                // runs from there to the last quote. Only symbols present in owner are used, which
                // also maps each back to its product.
                int a = row.IndexOf("hq_str_", StringComparison.OrdinalIgnoreCase);
                int eq = row.IndexOf("=\"", StringComparison.Ordinal);
                int end = row.LastIndexOf('"');
                if (a < 0 || eq <= a || end <= eq + 2) continue;
                string querySymbol = row.Substring(a + 7, eq - (a + 7)).Trim();
                string product;
                if (!owner.TryGetValue(querySymbol, out product)) continue;
                string payload = row.Substring(eq + 2, end - eq - 2);
                if (payload.Length == 0) continue;
                string[] f = payload.Split(',');
                // At least 15 fields are required because index 14 is read below.
                if (f.Length <= 14) continue;
                double volume, openInterest;
                bool cf = MarketData.Num(f[0]) > 0;   // 中金所的排法：4 成交量、6 持仓量；其余 13 持仓量、14 成交量
                if (!double.TryParse(f[cf ? 4 : 14], NumberStyles.Any, CultureInfo.InvariantCulture, out volume))
                    volume = 0;
                if (!double.TryParse(f[cf ? 6 : 13], NumberStyles.Any, CultureInfo.InvariantCulture, out openInterest))
                    openInterest = 0;
                // Unparsable numbers count as zero, and a row where both are zero is never chosen.
                if (openInterest <= 0 && volume <= 0) continue;
                Pick p;
                // The first usable row for a product is always taken. A later row replaces it on
                // higher open interest, or on open interest equal within 0.0001 with higher
                // volume.
                if (!best.TryGetValue(product, out p) ||
                    openInterest > p.OpenInterest ||
                    (Math.Abs(openInterest - p.OpenInterest) < 0.0001 && volume > p.Volume))
                {
                    best[product] = new Pick
                    {
                        Contract = querySymbol.Substring(3).ToUpperInvariant(),
                        OpenInterest = openInterest,
                        Volume = volume
                    };
                }
            }
        }

        /// <summary>
        /// Accepts only a body of letters followed by exactly 0: nf_RB0 gives RB, while nf_RB01,
        /// nf_0 and nf_RB return false.
        /// </summary>
        private static bool SplitMain(string code, out string product)
        {
            product = "";
            if (string.IsNullOrEmpty(code) ||
                !code.StartsWith("nf_", StringComparison.OrdinalIgnoreCase))
                return false;
            string body = code.Substring(3).Trim().ToUpperInvariant();
            int i = 0;
            while (i < body.Length && body[i] >= 'A' && body[i] <= 'Z') i++;
            if (i == 0 || i >= body.Length) return false;
            string suffix = body.Substring(i);
            if (suffix != "0") return false;
            product = body.Substring(0, i);
            return true;
        }

        /// <summary>
        /// Trims and upper-cases the part after the prefix, so "nf_rb01 " becomes "nf_RB01". Codes
        /// without the prefix come back unchanged, and null becomes empty.
        /// </summary>
        private static string NormalizeConcrete(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            if (!code.StartsWith("nf_", StringComparison.OrdinalIgnoreCase)) return code;
            return "nf_" + code.Substring(3).Trim().ToUpperInvariant();
        }
    }
}
