/*
 * Reads bar data straight from the local install's vipdoc folder, parsing fixed 32-byte records,
 * and serves it through IKlineSource. FindRoot locates the install root (parent of vipdoc) and
 * caches it for 10 minutes; every read goes through VipDoc, which calls it. MapCode turns a ledger
 * code into a market folder and file name, using exchange tables for futures and a cached
 * file-name index (ExtIndex) for foreign or bare letter symbols. Fetch then reads .day files for
 * day and week, building weeks with ToWeek, or .lc1/.lc5 files for minutes, merging 5-minute bars
 * into 15/30/60, and trims the result to the last limit bars. The root and index caches are
 * static, so all instances share them, and each cache has its own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChanAlert.Core;

// 通达信本地数据源 —— 直接读本机的盘后文件，不走网络。
//  · 文件格式，二进制直接解析：
//      day  = vipdoc\{mkt}\lday\{code}.day    :32 字节/条，little-endian
//      1 分钟 = vipdoc\{mkt}\fzline\{code}.lc1  :32 字节/条
//      5 分钟 = vipdoc\{mkt}\fzline\{code}.lc5  :32 字节/条

namespace ChanAlert.Data
{
    public class TdxLocalSource : IKlineSource
    {
        // 自动定位通达信目录：
        //  1) 如果设过 ManualDir（设置里手动指定），无条件优先
        //  2) 环境变量 CHANALERT_TDX
        //  3) 枚举已知目录和各盘符下的目录，按 vipdoc 里日线文件的个数打分选最像的
        // 返回的是通达信根目录（vipdoc 的上一级），找不到返回 null。
        static string _root; static DateTime _scanAt = DateTime.MinValue; static bool _scanned = false; static readonly object _scanLock = new object();
        /// <summary>
        /// Read only when a scan actually runs, so a change here can take up to 10 minutes to take
        /// effect while a cached root is still fresh.
        /// </summary>
        public static string ManualDir = "";   // 手动指定的目录，优先
        /// <summary>
        /// The whole scan runs under _scanLock, so concurrent callers wait and then reuse the
        /// result of the first caller's scan.
        /// </summary>
        public static string FindRoot()
        {
            lock (_scanLock)
            {
                // _scanned is set before any lookup succeeds, so a null result is cached too, and
                // a missing install is not rescanned for 10 minutes.
                if (_scanned && (DateTime.Now - _scanAt).TotalMinutes < 10) return _root;   // 10 分钟内不重复扫
                _scanAt = DateTime.Now; _scanned = true;
                // ① 手动指定（设置里填的路径）—— 最可靠，用户说是哪个就是哪个
                if (!string.IsNullOrEmpty(ManualDir))
                {
                    // Accepts either the root or the vipdoc folder itself; an unusable manual path
                    // falls through to the environment variable and the disk scan instead of
                    // failing.
                    var r0 = Normalize2Root(ManualDir);
                    if (r0 != null) { _root = r0; return _root; }
                }
                // ② 环境变量
                try
                {
                    string env = Environment.GetEnvironmentVariable("CHANALERT_TDX");
                    if (!string.IsNullOrEmpty(env))
                    {
                        var r1 = Normalize2Root(env);
                        if (r1 != null) { _root = r1; return _root; }
                    }
                } catch { }

                // ③ 枚举盘符，识别"是不是通达信目录"的标志：有 vipdoc 文件夹，或目录名带 tdx/通达信/zd_
                var cand = new List<string>();
                // Fixed paths are added before drive-scan hits, and a later candidate must score
                // strictly higher to win, so on a tie the earlier entry in this list is chosen.
                string[] known = { @"C:\new_tdx", @"C:\tdx", @"C:\zd_zsone", @"C:\zd_pazq_hy", @"D:\new_tdx", @"D:\tdx", @"E:\new_tdx", @"E:\tdx",
                                   @"C:\Program Files\new_tdx", @"C:\Program Files (x86)\new_tdx", @"C:\通达信", @"D:\通达信", @"E:\通达信", @"D:\zd_pazq_hy", @"E:\金融\缠论TDXW" };
                foreach (var k in known) AddCand(cand, k);
                foreach (var drv in new[] { "C:\\", "D:\\", "E:\\", "F:\\" })
                {
                    try
                    {
                        if (!Directory.Exists(drv)) continue;
                        // 扫盘根下的一级目录 + 其下的二级子目录（跳过系统目录）
                        string[] dirs = Directory.GetDirectories(drv);
                        foreach (var d in dirs)
                        {
                            var nm0 = Path.GetFileName(d).ToLowerInvariant();
                            // The name test runs before the skip list, so the skip list only stops
                            // descending into system folders, two levels deep at most.
                            if (nm0.IndexOf("tdx") >= 0 || nm0.IndexOf("通达信") >= 0 || nm0.StartsWith("zd_")) AddCand(cand, d);
                            if (nm0 == "windows" || nm0 == "$recycle.bin" || nm0 == "program files" || nm0 == "program files (x86)"
                                || nm0 == "users" || nm0 == "programdata" || nm0 == "system volume information") continue;
                            // Each folder has its own try, so one folder that can't be listed
                            // doesn't abort the rest of the drive.
                            try
                            {
                                foreach (var sub in Directory.GetDirectories(d))
                                {
                                    var nm = Path.GetFileName(sub).ToLowerInvariant();
                                    if (nm.IndexOf("tdx") >= 0 || nm.IndexOf("通达信") >= 0 || nm.StartsWith("zd_")) AddCand(cand, sub);
                                }
                            }
                            catch { }
                        }
                    } catch { }
                }
                // 在候选里挑 K 线文件最多的
                string best = null; int bestScore = -1;
                // The first candidate always beats the initial -1. For example, if candidate A
                // scores 0 and candidate B scores 1200, B is kept.
                foreach (var c in cand)
                {
                    int sc = Score(c);
                    if (sc > bestScore) { bestScore = sc; best = c; }
                }
                // A root whose vipdoc holds no .day files scores 0 and is rejected here, although
                // manual and environment paths only need a vipdoc folder to exist.
                _root = bestScore > 0 ? best : null;
                return _root;
            }
        }
        /// <summary>
        /// Deduplicates by normalized root using case-sensitive equality, so a folder and its
        /// vipdoc child collapse into one candidate.
        /// </summary>
        static void AddCand(List<string> list, string p)
        {
            var r = Normalize2Root(p);
            if (r != null && !list.Contains(r)) list.Add(r);
        }
        // 给候选目录打分：各市场 lday 下日线文件总数（超过 5000 就不再数）
        static int Score(string root)
        {
            // The count stops only after a market pushes the total past 5000, so installs above
            // that cap score about the same and the earlier candidate wins. The bj folder is not
            // counted.
            try
            {
                int total = 0;
                foreach (string r in new[] { "sh", "sz", "ds", "cz", "sq", "zf" })
                {
                    string p = Path.Combine(root, "vipdoc", r, "lday");
                    if (Directory.Exists(p)) { try { total += Directory.GetFiles(p, "*.day").Length; } catch { } if (total > 5000) break; }
                }
                return total;
            }
            catch { return 0; }
        }
        /// <summary>
        /// Returns the parent when p itself is named vipdoc (case-insensitive), returns p when it
        /// contains a vipdoc folder, and returns null otherwise, including when the path doesn't
        /// exist or throws.
        /// </summary>
        static string Normalize2Root(string p)
        {
            try
            {
                if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) return null;
                if (Path.GetFileName(p).ToLowerInvariant() == "vipdoc") { string parent = Path.GetDirectoryName(p); return string.IsNullOrEmpty(parent) ? null : parent; }
                if (Directory.Exists(Path.Combine(p, "vipdoc"))) return p;
                return null;
            }
            catch { return null; }
        }
        /// <summary>
        /// Cheap while the root cache is fresh; otherwise this call may trigger a full disk scan.
        /// </summary>
        static string VipDoc() { string r = FindRoot(); return r == null ? null : Path.Combine(r, "vipdoc"); }

        public string Name { get { return "通达信本地"; } }
        /// <summary>
        /// Checking availability can itself start the disk scan.
        /// </summary>
        public bool Available { get { return FindRoot() != null; } }
        /// <summary>
        /// Any period other than Day, Week or M1 reads the .lc5 file, and Merge returns 5-minute
        /// bars unchanged for periods it doesn't know.
        /// </summary>
        public bool Supports(Period p) { return true; }   // 分钟 / 日 / 周（周由日线合成）都有

        /// <summary>
        /// Always returns a list, which is empty on failure, and sets err to a message on failure
        /// or "" on success.
        /// </summary>
        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = ""; var outL = new List<Bar>();
            string vipRoot = VipDoc();
            if (vipRoot == null) { err = "没找到通达信安装目录（可以在设置里手动指定）"; return outL; }

            string market, file;
            if (!MapCode(marketCode, out market, out file)) { err = "通达信本地不认识这个代码"; return outL; }

            string baseDir = Path.Combine(vipRoot, market);
            string path; List<Bar> all;

            if (p == Period.Day || p == Period.Week)
            {
                path = Path.Combine(baseDir, "lday", file + ".day");
                if (!File.Exists(path)) { err = "通达信本地没有这个品种的日线（要在通达信里下载盘后数据）"; return outL; }
                // For weeks the whole file is read (limit 0), because limit counts weeks, not
                // days; 100 weeks need about 500 daily records.
                all = ReadDay(path, p == Period.Week ? 0 : limit);
                if (p == Period.Week) all = Aggregate.Tail(ToWeek(all), limit);
                if (all.Count == 0) err = "通达信日线文件读不出内容";
                return all;
            }

            // Every period except M1 uses the .lc5 file, including M5 and the 15/30/60 periods
            // that are merged from it.
            string suffix = p == Period.M1 ? ".lc1" : ".lc5";
            path = Path.Combine(baseDir, "fzline", file + suffix);
            if (!File.Exists(path)) { err = "通达信本地没有这个品种的分钟线（要在通达信里下载盘后数据）"; return outL; }
            // Read in full and trimmed only at the end, so limit counts bars after merging.
            var m5 = ReadMin(path, 0);
            if (m5.Count == 0) { err = "通达信分钟文件读不出内容"; return outL; }

            if (p == Period.M1 || p == Period.M5) all = m5;     // 1 分钟 / 5 分钟：直接用
            else all = Merge(m5, p);                             // 15 / 30 / 60 分钟：5 分钟合成

            // Keeps the newest limit bars; for example 1000 bars with limit 300 drops the first
            // 700. A limit of 0 or less keeps everything.
            if (limit > 0 && all.Count > limit) all.RemoveRange(0, all.Count - limit);
            return all;
        }

        // 按代码前缀判断市场
        static bool MapCode(string mc, out string market, out string file)
        {
            // Outputs are cleared first, so every false return leaves them empty. For sh/sz/bj the
            // file name is the whole lowercased code, e.g. SH600519 gives market sh and file
            // sh600519.
            market = ""; file = "";
            if (string.IsNullOrEmpty(mc)) return false;
            string lo = mc.ToLowerInvariant();

            if (lo.StartsWith("sh")) { market = "sh"; file = lo; return true; }
            if (lo.StartsWith("sz")) { market = "sz"; file = lo; return true; }
            if (lo.StartsWith("bj")) { market = "bj"; file = lo; return true; }

            // Example: nf_au0 gives b = AU0 and letters = AU, which is found in Shfe, so market is
            // sq and the file name is AU0.
            if (lo.StartsWith("nf_"))
            {
                // 期货：取开头的字母部分判断交易所（AU0 → AU）
                string b = mc.Substring(3).ToUpperInvariant();
                string letters = "";
                // The prefix stops at the first character outside A–Z, so digits and month codes
                // are excluded.
                for (int i = 0; i < b.Length && b[i] >= 'A' && b[i] <= 'Z'; i++) letters += b[i];
                if (letters.Length == 0) return false;
                file = b;
                if (IsIn(letters, Dce)) market = "ds";
                else if (IsIn(letters, Czce)) market = "cz";
                else if (IsIn(letters, Shfe)) market = "sq";
                else if (IsIn(letters, Cffex)) market = "zf";
                else market = "ds";    // 其余默认归 ds 目录
                return true;
            }

            // ── 美股：账本里记的是 gb_aapl / us_aapl / us.aapl 这类代码，到通达信的扩展市场目录里找文件
            if (lo.StartsWith("gb_") || lo.StartsWith("us_") || lo.StartsWith("us.")) {
                // Takes the remainder from the original code, so case is kept here; FindExtFile
                // upper-cases it. For example us.aapl gives aapl and the key AAPL.
                string sym = mc.Substring(3).Trim();
                if (sym.Length == 0) return false;
                return FindExtFile(sym, out market, out file);
            }
            // 账本存的就是 AAPL 这种纯字母裸代码
            if (lo.Length >= 1 && lo.Length <= 6 && IsAllLetters(lo) && FindExtFile(lo.ToUpperInvariant(), out market, out file)) return true;

            // Reached by unprefixed digit codes, by letter codes longer than six characters, and
            // by letter codes absent from the index.
            return false;
        }
        /// <summary>
        /// Only ASCII letters count. An empty string returns true, but the caller requires a length
        /// of at least 1.
        /// </summary>
        static bool IsAllLetters(string s) { for (int i = 0; i < s.Length; i++) if (!((s[i] >= 'a' && s[i] <= 'z') || (s[i] >= 'A' && s[i] <= 'Z'))) return false; return true; }

        /// <summary>
        /// Maps an upper-case key to {market folder name, file name without extension in original
        /// case}. A null _extIdx means it was never built; otherwise the index is rebuilt after 10
        /// minutes.
        /// </summary>
        static Dictionary<string, string[]> _extIdx; static DateTime _extAt = DateTime.MinValue; static readonly object _extLock = new object();
        /// <summary>
        /// Walks every market folder under vipdoc, sh and sz included, and indexes lday, fzline and
        /// minline. _extAt is set before the build, so an empty index (no root found) is also kept
        /// for 10 minutes.
        /// </summary>
        static Dictionary<string, string[]> ExtIndex() {
            lock (_extLock) {
                if (_extIdx != null && (DateTime.Now - _extAt).TotalMinutes < 10) return _extIdx;
                _extAt = DateTime.Now;
                Dictionary<string, string[]> idx = new Dictionary<string, string[]>();
                try {
                    string vip = VipDoc();
                    if (vip == null) { _extIdx = idx; return idx; }
                    foreach (var market in Directory.GetDirectories(vip)) {
                        string mkt = Path.GetFileName(market);
                        foreach (var sub in new[] { "lday", "fzline", "minline" }) {
                            string d = Path.Combine(market, sub); if (!Directory.Exists(d)) continue;
                            string[] list; try { list = Directory.GetFiles(d); } catch { continue; }
                            foreach (var f in list) {
                                // Names shorter than two characters are not indexed.
                                string name = Path.GetFileNameWithoutExtension(f); if (name.Length < 2) continue;
                                string up = name.ToUpperInvariant();
                                // 这里只剥市场前缀，不碰连续合约的 0/00 后缀
                                string bareKey = StripMarketPrefix(up);
                                if (bareKey.Length == 0) continue;
                                // When the same key appears in several folders, the one listed
                                // first by the directory enumeration wins.
                                if (!idx.ContainsKey(bareKey)) idx[bareKey] = new[] { mkt, name };     // 先找到的优先
                            }
                        }
                    }
                } catch (Exception ex) { ErrLog.Note("TdxLocalSource.ExtIndex", ex); }
                _extIdx = idx; return idx;
            }
        }
        // 去掉通达信扩展市场文件名的两位字母前缀（如 MGAAPL → AAPL），只处理长于 6 位的名字
        static string StripMarketPrefix(string key) {
            if (key.Length <= 6) return key;
            foreach (var pre in new[] { "MG", "US", "HK", "CH", "FW", "HG", "SB", "HB", "KG", "KT", "BH", "SG", "CZ", "TA", "TB", "FU", "FB", "LC", "LB", "ML" })
                if (key.StartsWith(pre) && key.Length > pre.Length + 1) return key.Substring(pre.Length);
            // 开头是数字前缀（如 1AAPL、164PLTR）也剥掉
            int d = 0; while (d < key.Length && key[d] >= '0' && key[d] <= '9') d++;
            // Example: 164PLTR (7 characters) has three leading digits and becomes PLTR. A key
            // made only of digits is kept whole.
            if (d > 0 && d < key.Length && key.Length - d >= 1) return key.Substring(d);
            return key;
        }
        /// <summary>
        /// Tries an exact key first, then takes the first key in dictionary enumeration order that
        /// is longer than the symbol and ends with it; a one-letter symbol therefore matches the
        /// first key ending in that letter.
        /// </summary>
        static bool FindExtFile(string sym, out string market, out string file) {
            market = ""; file = "";
            string key = sym.ToUpperInvariant();
            var idx = ExtIndex();
            string[] hit;
            if (idx.TryGetValue(key, out hit)) { market = hit[0]; file = hit[1]; return true; }
            // 模糊匹配：索引键比代码长、且以代码结尾就算
            foreach (var kv in idx) { if (kv.Key.Length > key.Length && kv.Key.EndsWith(key)) { market = kv.Value[0]; file = kv.Value[1]; return true; } }
            return false;
        }
        /// <summary>
        /// Ordinal, case-sensitive comparison; callers pass upper-case letters.
        /// </summary>
        static bool IsIn(string s, string[] arr) { foreach (var a in arr) if (a == s) return true; return false; }

        // ── 品种 → 交易所 归属表（通达信的文件名用的是这些） ──
        static readonly string[] Czce = { "TA", "V", "PF", "EG", "PP", "BZ", "EB", "UR", "SA", "SH", "RM", "OI", "PK", "CF", "SR", "FG", "MA", "ZC", "AP", "CJ", "SF", "SM", "WH", "PM", "RI", "LR", "JR", "RS", "CY" };
        /// <summary>
        /// Dce is checked before Czce, so symbols listed in both (V, PP, EG, EB, BZ) map to the ds
        /// folder.
        /// </summary>
        static readonly string[] Dce = { "A", "B", "M", "Y", "P", "C", "CS", "I", "J", "JM", "JD", "L", "V", "PP", "EG", "EB", "RR", "LH", "BB", "FB", "PG", "BZ" };
        static readonly string[] Shfe = { "CU", "AL", "ZN", "PB", "NI", "SN", "AU", "AG", "RB", "HC", "SS", "WR", "FU", "BU", "RU", "SP", "AO", "BR", "EC" };
        static readonly string[] Cffex = { "IF", "IC", "IH", "IM", "T", "TF", "TS", "TL" };

        // ── 读日线 ──
        // TDXdayRecord（32 字节）：date(INT32 YYYYMMDD) open(×100) high(×100) low(×100) close(×100)
        //                          amount(float) vol(uint32) reserved(uint32)
        static List<Bar> ReadDay(string file, int limit)
        {
            // Only date and the four int32 prices are read; price fields are divided by 100, e.g.
            // 123456 becomes 1234.56. Amount and volume stay at the Bar defaults.
            var outL = new List<Bar>();
            byte[] b;
            try { b = File.ReadAllBytes(file); } catch (Exception ex) { ErrLog.Note("TdxLocalSource.ReadDay", ex); return outL; }
            // Integer division ignores a trailing partial record.
            int n = b.Length / 32;
            int start = 0;
            // The limit is applied to raw records before validation, so rejected records can leave
            // fewer than limit bars. For example n = 5000 and limit = 300 gives start = 4700.
            if (limit > 0 && n > limit) start = n - limit;
            for (int i = start; i < n; i++)
            {
                int o = i * 32;
                int date = BitConverter.ToInt32(b, o);
                // Example: 20240315 gives y = 2024, m = 3, d = 15.
                int y = date / 10000, m = date / 100 % 100, d = date % 100;
                if (y < 1990 || m < 1 || m > 12 || d < 1 || d > 31) continue;
                DateTime t;
                // The range check passes impossible dates such as February 30; the DateTime
                // constructor throws on them and the record is skipped.
                try { t = new DateTime(y, m, d); } catch { continue; }
                var bar = new Bar();
                bar.Time = t;                                // 日线到日；分钟读取走 ReadMin（那边会带上小时分钟）
                bar.Open = BitConverter.ToInt32(b, o + 4) / 100.0;
                bar.High = BitConverter.ToInt32(b, o + 8) / 100.0;
                bar.Low = BitConverter.ToInt32(b, o + 12) / 100.0;
                bar.Close = BitConverter.ToInt32(b, o + 16) / 100.0;
                // Records with a non-positive close are dropped.
                if (bar.Close <= 0) continue;
                outL.Add(bar);
            }
            return outL;
        }

        // ── 读 1 分钟 / 5 分钟 ──
        // TDXminuteRecord（32 字节）：datetime(uint16) i(uint16) OHLC(float) amount(float) vol(uint32) reserved
        // datetime 打包：年 = datetime / 2048 + 2004，余数 = 月 × 100 + 日
        // i = hh*60 + mm
        static List<Bar> ReadMin(string file, int limit)
        {
            // Same record loop as ReadDay, but prices are stored as raw floats with no scaling,
            // and the date and time are packed into two uint16 fields.
            var outL = new List<Bar>();
            byte[] b;
            try { b = File.ReadAllBytes(file); } catch (Exception ex) { ErrLog.Note("TdxLocalSource.ReadMin", ex); return outL; }
            int n = b.Length / 32;
            int start = 0;
            if (limit > 0 && n > limit) start = n - limit;
            for (int i = start; i < n; i++)
            {
                int o = i * 32;
                int datetime = BitConverter.ToUInt16(b, o);
                int slot = BitConverter.ToUInt16(b, o + 2);
                // 拆 TDX 打包的日期
                int year = datetime / 2048 + 2004;
                int rest = datetime % 2048;
                int month = rest / 100;
                int day = rest % 100;
                int hh = slot / 60, mi = slot % 60;
                if (year < 2000 || month < 1 || month > 12 || day < 1 || day > 31 || hh > 23 || mi > 59) continue;
                var bar = new Bar();
                try { bar.Time = new DateTime(year, month, day, hh, mi, 0); } catch { continue; }
                bar.Open = BitConverter.ToSingle(b, o + 4);
                bar.High = BitConverter.ToSingle(b, o + 8);
                bar.Low = BitConverter.ToSingle(b, o + 12);
                bar.Close = BitConverter.ToSingle(b, o + 16);
                if (bar.Close <= 0) continue;
                outL.Add(bar);
            }
            return outL;
        }

        // ── 把 5 分钟合成 15 / 30 / 60 ──
        static List<Bar> Merge(List<Bar> m5, Period p)
        {
            // Returns the input list itself, not a copy, for periods other than 15/30/60.
            int span = 0;
            if (p == Period.M15) span = 15;
            else if (p == Period.M30) span = 30;
            else if (p == Period.M60) span = 60;
            else return m5;

            var outL = new List<Bar>();
            Bar cur = null;
            foreach (var b in m5)
            {
                int m = SlotOf(b, span);
                // A bucket continues only while consecutive bars share a date and slot, so the
                // input must be in time order.
                bool newSlot = cur == null
                    || b.Time.Date != cur.Time.Date
                    || m != SlotOf(cur, span);
                if (newSlot)
                {
                    if (cur != null) outL.Add(cur);
                    cur = new Bar();
                    // Open comes from the first bar of the bucket, while Time and Close are
                    // overwritten by each later bar.
                    cur.Time = b.Time;
                    cur.Open = b.Open; cur.High = b.High; cur.Low = b.Low; cur.Close = b.Close;
                }
                else
                {
                    if (b.High > cur.High) cur.High = b.High;
                    if (b.Low < cur.Low) cur.Low = b.Low;
                    cur.Close = b.Close;
                    // 时间一直取这一槽最后一根
                    cur.Time = b.Time;
                }
            }
            if (cur != null) outL.Add(cur);
            return outL;
        }
        /// <summary>
        /// Subtracting one minute groups a bar stamped at the end of its interval with the interval
        /// it closes. With span 15, 09:35, 09:40 and 09:45 all give slot 38 and merge into a bar
        /// stamped 09:45, while 09:50 gives 39.
        /// </summary>
        static int SlotOf(Bar b, int span) { return (b.Time.Hour * 60 + b.Time.Minute - 1) / span; }

        // ── 日线 → 周线（按周一为一周） ──
        static List<Bar> ToWeek(List<Bar> day)
        {
            var outL = new List<Bar>();
            if (day.Count == 0) return outL;
            Bar cur = null; int week = -1;
            foreach (var b in day)
            {
                // Sunday (DayOfWeek 0) gives dow 6, so it joins the preceding Monday's week.
                int dow = ((int)b.Time.DayOfWeek + 6) % 7;         // 周一 = 0
                var monday = b.Time.Date.AddDays(-dow);
                // The key is unique for each Monday. Example: Wednesday 2024-01-03 has dow 2 and
                // Monday 2024-01-01, so the key is 2024001.
                int key = monday.Year * 1000 + monday.DayOfYear;
                if (cur == null || key != week)
                {
                    if (cur != null) outL.Add(cur);
                    cur = new Bar();
                    // The weekly bar ends up stamped with the last trading day seen in that week.
                    cur.Time = b.Time;
                    cur.Open = b.Open; cur.High = b.High; cur.Low = b.Low; cur.Close = b.Close;
                    week = key;
                }
                else
                {
                    if (b.High > cur.High) cur.High = b.High;
                    if (b.Low < cur.Low) cur.Low = b.Low;
                    cur.Close = b.Close;
                    cur.Time = b.Time;
                }
            }
            if (cur != null) outL.Add(cur);
            return outL;
        }

        // ── 顺带：判断本地数据陈旧不陈旧（以最近一根日 K 的时间为准）──
        public static int DataAgeDays()
        {
            // Returns the days between today and the last record of a reference daily file (sh
            // first, sz as fallback), or -1 when none is found. A malformed date throws in the
            // DateTime constructor and is also turned into -1.
            try
            {
                string vip = VipDoc();
                if (vip == null) return -1;
                string sh = Path.Combine(vip, "sh", "lday", "sh600519.day");
                if (!File.Exists(sh)) sh = Path.Combine(vip, "sz", "lday", "sz000001.day");
                if (!File.Exists(sh)) return -1;
                var b = File.ReadAllBytes(sh);
                int n = b.Length / 32;
                if (n == 0) return -1;
                // Only the final 32-byte record is read.
                int date = BitConverter.ToInt32(b, (n - 1) * 32);
                var t = new DateTime(date / 10000, date / 100 % 100, date % 100);
                return (int)(DateTime.Now.Date - t.Date).TotalDays;
            }
            catch { return -1; }
        }
    }
}
