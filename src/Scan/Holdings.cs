/*
 * Keeps the user's position list in one CSV file whose path is set through SetPath; every path
 * access, read and write takes the same lock object. Load parses the file into Item objects,
 * skipping comments, the header and short rows, and fills absent trailing columns with defaults.
 * Save writes the whole list back under a fixed comment header. MergeFired reloads the file and
 * copies only the per-day alert markers from an in-memory list, so cost, quantity or targets
 * edited on disk survive. Two helpers derive a stop price and a lot-rounded share count from cost
 * and risk settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ChanAlert.Scan
{
    // 持仓表：用户在 holdings.csv 里维护自己的持仓与操作计划。
    // 格式: code,name,cost,qty,stop,target1,target2,buydate,note,firedDay,firedFlags,push
    //   止损/目标可以填 0 表示不设。
    public static class Holdings
    {
        /// <summary>
        /// One lock for path access, Load, Save and MergeFired; MergeFired calls Load and Save
        /// while already holding it, which works because a C# lock is re-entrant on the same
        /// thread.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Empty until SetPath is called; while empty, Load returns an empty list and Save returns
        /// false.
        /// </summary>
        private static string _path = "";
        public static void SetPath(string p) { lock (_sync) _path = p; }
        public static string GetPath() { lock (_sync) return _path; }
        public static string DefaultPath(string baseDir) { return Path.Combine(baseDir, "holdings.csv"); }

        public static List<Item> Load()
        {
            var list = new List<Item>();
            lock (_sync)
            {
                // A missing file is not an error: the caller simply sees no holdings.
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return list;
                // Any exception is swallowed, so a failure returns only the rows added before it.
                try
                {
                    var lines = File.ReadAllLines(_path, Encoding.UTF8);
                    foreach (var raw0 in lines)
                    {
                        var raw = raw0.Trim();
                        // Lines starting with # are comments (Save writes its header this way),
                        // and a line starting with code, is taken as a column header.
                        if (raw.Length == 0 || raw.StartsWith("#") || raw.StartsWith("code,")) continue;
                        var parts = SplitCsv(raw);
                        // Code, name, cost and qty must be present; later columns are optional and
                        // default as below.
                        if (parts.Length < 4) continue;
                        var it = new Item();
                        it.Code = parts[0].Trim();
                        it.Name = parts.Length > 1 ? parts[1].Trim() : "";
                        it.Cost = D(parts.Length > 2 ? parts[2] : "");
                        // Quantity is parsed as a double and truncated, so 150.9 becomes 150.
                        it.Qty = (int)D(parts.Length > 3 ? parts[3] : "");
                        it.StopPrice = D(parts.Length > 4 ? parts[4] : "");
                        it.Target1 = D(parts.Length > 5 ? parts[5] : "");
                        it.Target2 = D(parts.Length > 6 ? parts[6] : "");
                        if (parts.Length > 7)
                        {
                            DateTime d;
                            // An unparsable date leaves BuyDate at DateTime.MinValue, which Save
                            // writes back as an empty field.
                            if (DateTime.TryParse(parts[7], out d)) it.BuyDate = d;
                        }
                        it.Note = parts.Length > 8 ? parts[8].Trim() : "";
                        it.FiredDay = parts.Length > 9 ? parts[9].Trim() : "";
                        it.FiredFlags = parts.Length > 10 ? parts[10].Trim() : "";
                        // Push defaults to on when the column is absent, and any value other than
                        // exactly 0 also means on.
                        it.PushPhone = parts.Length > 11 ? parts[11].Trim() != "0" : true;
                        // Rows with an empty code are dropped.
                        if (it.Code.Length > 0) list.Add(it);
                    }
                }
                catch { }
            }
            return list;
        }

        // 保存（先写临时文件再替换）。返回是否成功。
        public static bool Save(List<Item> list)
        {
            lock (_sync)
            {
                if (string.IsNullOrEmpty(_path)) return false;
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("# 天枢量化 持仓表");
                    sb.AppendLine("# code,name,cost,qty,stop,target1,target2,buydate,note,firedDay,firedFlags,push");
                    sb.AppendLine("# 止损/目标填 0 表示不设。成本价填了才能算浮盈。");
                    sb.AppendLine("# 最后一列 push: 1=波段提示推手机, 0=不推(本地照旧响铃/进流水)。不写=推。");
                    foreach (var it in list)
                    {
                        // Prices are written with three decimals in invariant culture so that D's
                        // invariant parse reads them back on any locale. Runtime quote fields
                        // (Price, PreClose, ChangePct, HasQuote) are not written.
                        sb.Append(Csv(it.Code)).Append(',').Append(Csv(it.Name)).Append(',')
                          .Append(it.Cost.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                          .Append(it.Qty.ToString()).Append(',')
                          .Append(it.StopPrice.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                          .Append(it.Target1.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                          .Append(it.Target2.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                          .Append(it.BuyDate == DateTime.MinValue ? "" : it.BuyDate.ToString("yyyy-MM-dd")).Append(',')
                          .Append(Csv(it.Note)).Append(',')
                          .Append(Csv(it.FiredDay)).Append(',')
                          .Append(Csv(it.FiredFlags)).Append(',')
                          .Append(it.PushPhone ? "1" : "0").AppendLine();
                    }

                    // The full content goes to a sibling .tmp file first; the original is deleted
                    // only after that write succeeds, and then the temp file is renamed into
                    // place.
                    string tmp = _path + ".tmp";
                    // UTF8Encoding(true) writes a byte order mark; ReadAllLines in Load strips it,
                    // so the first # line is still seen as a comment.
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(true));
                    if (File.Exists(_path)) File.Delete(_path);
                    File.Move(tmp, _path);
                    return true;
                }
                catch { return false; }
            }
        }

        // 只把波段已提示的 day/flags 合并回磁盘。
        // 按代码逐条补回 fired 标记，不整表覆盖。
        public static bool MergeFired(List<Item> stale)
        {
            // False means either nothing to merge, nothing changed, or a failed save; callers
            // cannot tell these apart.
            if (stale == null || stale.Count == 0) return false;
            lock (_sync)
            {
                // Reads the current disk state instead of trusting the caller's copy, so only the
                // two fired fields come from stale.
                var list = Load();
                // An empty or missing file is never recreated from the stale list.
                if (list.Count == 0) return false;
                bool dirty = false;
                foreach (var it in list)
                {
                    // Matches by exact Code; the break means the first stale entry with that code
                    // is the only one used.
                    foreach (var s in stale)
                    {
                        if (s.Code != it.Code) continue;
                        // Example: disk has FiredDay D and flags A, stale has D and A|B; they
                        // differ, so the disk row takes A|B. A stale older day also overwrites,
                        // since only inequality is tested.
                        string nd = s.FiredDay ?? "", nf = s.FiredFlags ?? "";
                        string od = it.FiredDay ?? "", of = it.FiredFlags ?? "";
                        if (nd == od && nf == of) break;
                        // 只补 fired 标记，不动成本/数量/目标等用户编辑字段
                        it.FiredDay = nd;
                        it.FiredFlags = nf;
                        dirty = true;
                        break;
                    }
                }
                // Writes only when at least one row changed.
                return dirty ? Save(list) : false;
            }
        }

        // 建议止损 = 成本价 × (1 - pct)。pct 单位 %，常用 3~5。
        public static double SuggestStop(double cost, double pct = 5)
        {
            // Non-positive cost gives 0, which the CSV also uses for no stop.
            if (cost <= 0) return 0;
            // Example: cost 10 with the default 5 gives 10 × 0.95 = 9.5.
            double s = cost * (1 - pct / 100.0);
            return Math.Round(s, 3);
        }

        // 建议股数（简化版）：账户总资金 × 每笔风险% ÷ 每股风险。
        // 结果向下取整到 100 的整数倍。
        public static int SuggestQty(double totalCapital, double maxLossPct, double cost, double stop)
        {
            // A stop of 0 or one not below cost gives 0, because risk per share would be undefined
            // or negative.
            if (totalCapital <= 0 || cost <= 0 || stop <= 0 || stop >= cost) return 0;
            double maxLoss = totalCapital * maxLossPct / 100.0;
            double perShare = cost - stop;
            if (perShare <= 0) return 0;
            double shares = maxLoss / perShare; // 最多能亏 maxLoss 时的股数
            // Example: capital 100000 at 2% gives maxLoss 2000; cost 10 and stop 9.3 give 0.7 per
            // share, 2857.1 shares, truncated to 28 lots = 2800.
            int lots = (int)(shares / 100.0) * 100;
            return lots < 0 ? 0 : lots;
        }

        /// <summary>
        /// Parses with invariant culture; empty or invalid text becomes 0, which the fields treat
        /// as not set.
        /// </summary>
        private static double D(string s)
        {
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return 0;
        }
        /// <summary>
        /// Quotes a field only when it contains a comma or double quote, doubling inner quotes;
        /// null or empty becomes an empty field.
        /// </summary>
        private static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOf(',') < 0 && s.IndexOf('"') < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Reverses Csv for one line: a quote toggles quoted mode, a doubled quote inside quotes
        /// yields one literal quote, and commas split only outside quotes. Example: a,"b,""c""",d
        /// gives a | b,"c" | d. The last field is always added, so an empty line yields one empty
        /// field.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else q = false;
                    }
                    else sb.Append(c);
                }
                else
                {
                    if (c == '"') q = true;
                    else if (c == ',') { list.Add(sb.ToString()); sb.Length = 0; }
                    else sb.Append(c);
                }
            }
            list.Add(sb.ToString());
            return list.ToArray();
        }

        /// <summary>
        /// One holding row; Code through Target2, Note, BuyDate, the fired fields and PushPhone
        /// round-trip through the CSV, while the quote fields are filled at runtime.
        /// </summary>
        public class Item
        {
            public string Code = "";
            public string Name = "";
            public double Cost;
            public int Qty;
            public double StopPrice;
            public double Target1;
            public double Target2;
            public double Price;       // 扩展快照：运行态只读，保存时不写回 CSV
            public double PreClose;
            public double ChangePct;
            public bool HasQuote;
            public string Note = "";
            /// <summary>
            /// MinValue means no buy date and is saved as an empty column.
            /// </summary>
            public DateTime BuyDate = DateTime.MinValue;
            // 当日已提示标记：每只持仓 × 每天每种提示最多一次。
            public string FiredDay = "";      // yyyy-MM-dd
            /// <summary>
            /// Only meaningful together with FiredDay; MarkFired clears it whenever the day
            /// changes.
            /// </summary>
            public string FiredFlags = "";    // "剧烈波动|粗波段提示|回踩5日线"（|分隔）
            // false=这只本地照旧波段提示+响铃+进流水，但不推手机。
            public bool PushPhone = true;

            // 浮盈百分比 = (现价 - 成本)/成本 × 100
            public double ProfitPct { get { return Cost > 0 && HasQuote ? (Price - Cost) / Cost * 100.0 : 0; } }
            // 浮盈金额 = (现价 - 成本) × 持仓
            public double ProfitAmt { get { return Cost > 0 && HasQuote ? (Price - Cost) * Qty : 0; } }
            // 市值
            public double MarketValue { get { return HasQuote ? Price * Qty : 0; } }

            /// <summary>
            /// True only when FiredDay is today's yyyy-MM-dd and flag occurs in FiredFlags, found
            /// by a substring search over the |-joined text.
            /// </summary>
            public bool Fired(string flag, DateTime today)
            {
                string d = today.ToString("yyyy-MM-dd");
                if (FiredDay != d) return false;
                return FiredFlags.IndexOf(flag) >= 0;
            }
            /// <summary>
            /// The first mark on a new day discards the previous day's flags, so only one day is
            /// ever kept. Example: FiredDay yesterday with A, marking B today gives today and B;
            /// marking A next gives B|A; marking B again changes nothing.
            /// </summary>
            public void MarkFired(string flag, DateTime today)
            {
                string d = today.ToString("yyyy-MM-dd");
                if (FiredDay != d) { FiredDay = d; FiredFlags = ""; }
                if (FiredFlags.IndexOf(flag) < 0) FiredFlags = FiredFlags.Length == 0 ? flag : FiredFlags + "|" + flag;
            }
        }
    }
}
