using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 找本机的通达信 / 同花顺，读它们的自选股和板块：
    ///   通达信：&lt;根&gt;\T0002\blocknew\*.blk（每行 7 位：市场位 1=沪 0=深 2=京 + 6 位代码），
    ///           板块显示名登记在同目录的 blocknew.cfg（定长记录：显示名 50 字节 + 文件名键，GBK）。
    ///   同花顺：安装目录（有 hexin.exe）下各账号目录里的自选股文件，代码写成 17:600519（17=沪 33=深 151=京）。
    /// 搜索：环境变量 CHANALERT_TDX 指的目录、常见安装位置，再逐盘往下找四层（限时）；
    /// 非 Windows 上"盘"是 Wine 的 C 盘（~/.wine/drive_c）。
    /// </summary>
    public static class TdxImport
    {
        public static readonly Encoding Gbk = Encoding.GetEncoding(936);

        static readonly string[] KnownTdx = { @"C:\new_tdx", @"D:\new_tdx", @"E:\new_tdx", @"C:\tdx", @"D:\tdx", @"C:\通达信", @"D:\通达信",
                                              @"C:\Program Files\new_tdx", @"C:\Program Files (x86)\new_tdx", @"C:\zd_zsone", @"D:\zd_pazq_hy" };
        static readonly string[] KnownThs = { @"C:\同花顺软件\同花顺", @"D:\同花顺软件\同花顺", @"C:\Program Files\同花顺", @"C:\Program Files (x86)\同花顺", @"D:\同花顺" };
        static readonly string[] ThsWatchFiles = { "StockBlock.ini", "SelfStockInfo.xml" };
        static readonly string[] SkipDirs = { "windows", "$recycle.bin", "system volume information", "programdata", "appdata", "perflogs", ".git", "node_modules" };

        /// <summary>里面有 T0002 的那一层才是通达信目录。</summary>
        public static bool IsTdxDir(string dir)
        {
            try { return !string.IsNullOrEmpty(dir) && Directory.Exists(Path.Combine(dir, "T0002")); }
            catch { return false; }
        }

        /// <summary>同花顺安装目录：有 hexin.exe。</summary>
        public static bool IsThsDir(string dir)
        {
            try { return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "hexin.exe")); }
            catch { return false; }
        }

        /// <summary>本机的通达信目录（最多找 maxSeconds 秒）。</summary>
        public static List<string> FindTdxDirs(int maxSeconds)
        {
            string env = null;
            try { env = Environment.GetEnvironmentVariable("CHANALERT_TDX"); } catch { }
            return Search(IsTdxDir, env, KnownTdx, maxSeconds);
        }

        /// <summary>本机同花顺的自选股文件（最多找 maxSeconds 秒）；给了 thsDir 就只看这个安装目录。</summary>
        public static List<string> FindThsFiles(int maxSeconds, string thsDir = null)
        {
            var files = new List<string>();
            foreach (string dir in thsDir != null ? new List<string> { thsDir } : Search(IsThsDir, null, KnownThs, maxSeconds))
            {
                var dirs = new List<string> { dir };
                try { dirs.AddRange(Directory.GetDirectories(dir)); } catch { }
                foreach (string d in dirs)
                    foreach (string n in ThsWatchFiles)
                    {
                        string f = Path.Combine(d, n);
                        if (File.Exists(f) && !files.Contains(f)) files.Add(f);
                    }
            }
            return files;
        }

        /// <summary>正在运行的通达信（进程名带 tdx）所在目录。</summary>
        public static List<string> FindRunningTdxDirs()
        {
            var found = new List<string>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.ProcessName.IndexOf("tdx", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string d = Path.GetDirectoryName(p.MainModule.FileName);
                    for (int up = 0; up < 3 && !string.IsNullOrEmpty(d); up++, d = Path.GetDirectoryName(d))
                        if (IsTdxDir(d)) { AddDir(found, d); break; }
                }
                catch { }
                finally { p.Dispose(); }
            }
            return found;
        }

        static List<string> Search(Func<string, bool> isIt, string first, string[] known, int maxSeconds)
        {
            var found = new List<string>();
            if (isIt(first)) AddDir(found, first);
            bool win = Path.DirectorySeparatorChar == '\\';
            if (win) foreach (string k in known) if (isIt(k)) AddDir(found, k);
            DateTime deadline = DateTime.Now.AddSeconds(maxSeconds);
            // 逐层往下（先浅后深），每个盘最多四层
            var queue = new Queue<KeyValuePair<string, int>>();
            foreach (string r in Roots(win)) queue.Enqueue(new KeyValuePair<string, int>(r, 0));
            while (queue.Count > 0 && DateTime.Now < deadline)
            {
                var cur = queue.Dequeue();
                string[] subs;
                try { subs = Directory.GetDirectories(cur.Key); } catch { continue; }
                foreach (string s in subs)
                {
                    if (Array.IndexOf(SkipDirs, Path.GetFileName(s).ToLowerInvariant()) >= 0) continue;
                    if (isIt(s)) AddDir(found, s);
                    else if (cur.Value + 1 < 4) queue.Enqueue(new KeyValuePair<string, int>(s, cur.Value + 1));
                }
            }
            return found;
        }

        static List<string> Roots(bool win)
        {
            var roots = new List<string>();
            if (win)
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                    try { if (d.DriveType == DriveType.Fixed && d.IsReady) roots.Add(d.RootDirectory.FullName); } catch { }
                return roots;
            }
            string wine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wine", "drive_c");
            if (Directory.Exists(wine)) roots.Add(wine);
            return roots;
        }

        static void AddDir(List<string> list, string dir)
        {
            string full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
            foreach (string x in list) if (string.Equals(x, full, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(full);
        }

        /// <summary>通达信目录下的全部板块文件（自选股 zxg 排最前），名称取 blocknew.cfg 的登记名。</summary>
        public static List<BlockInfo> ListBlocks(string tdxDir)
        {
            var list = new List<BlockInfo>();
            string dir = TdxBlockWriter.BlockNewDir(tdxDir);
            if (!Directory.Exists(dir)) return list;
            string[] files = Directory.GetFiles(dir, "*.blk");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> names = ParseBlockCfg(Path.Combine(dir, "blocknew.cfg"), files);
            foreach (string f in files)
            {
                var b = new BlockInfo { File = Path.GetFileNameWithoutExtension(f), FullPath = f };
                bool zxg = b.File.Equals("zxg", StringComparison.OrdinalIgnoreCase);
                string nm;
                b.Name = zxg ? "自选股" : names.TryGetValue(b.File, out nm) ? nm : "";
                try { b.Count = ImportBlkFile(f, b.File, null).Codes.Count; } catch (Exception ex) { ErrLog.Note("TdxImport.ListBlocks", ex); }
                if (zxg) list.Insert(0, b); else list.Add(b);
            }
            return list;
        }

        /// <summary>读一个 .blk 板块文件。names：已知的 代码→名称（可为 null，名称留空由调用方补）。</summary>
        public static ImportResult ImportBlkFile(string path, string source, Dictionary<string, string> names)
        {
            var r = new ImportResult { Source = source };
            foreach (string line in File.ReadAllLines(path, Gbk))
            {
                string t = line.Trim();
                if (t.Length == 0) continue;
                r.RawCount++;
                string code = null;
                if (t.Length == 7 && IsDigits(t))
                    code = t[0] == '1' ? "sh" : t[0] == '0' ? "sz" : t[0] == '2' ? "bj" : null;
                if (code == null) { r.Unresolved.Add(t); continue; }
                Add(r, code + t.Substring(1), names);
            }
            r.Message = "读到 " + r.RawCount + " 行，识别 " + r.Codes.Count + " 只" + (r.Unresolved.Count > 0 ? "，" + r.Unresolved.Count + " 行不是沪深京股票" : "");
            return r;
        }

        /// <summary>读同花顺自选股文件：认 17:600519 / SH600519 / 600519 这几种写法。</summary>
        public static ImportResult ImportThsFile(string path)
        {
            var r = new ImportResult { Source = "同花顺 " + Path.GetFileName(path) };
            byte[] raw = File.ReadAllBytes(path);
            string text;
            try { text = new UTF8Encoding(false, true).GetString(raw); }
            catch (ArgumentException) { text = Gbk.GetString(raw); }
            foreach (Match m in Regex.Matches(text, @"(?<![0-9A-Za-z])(?:(\d{1,3})[:：]|(sh|sz|bj|SH|SZ|BJ))?(\d{6})(?![0-9])"))
            {
                r.RawCount++;
                string num = m.Groups[3].Value, mk = m.Groups[1].Value, pre = m.Groups[2].Value.ToLowerInvariant();
                if (mk == "17" || mk == "16") pre = "sh";
                else if (mk == "33" || mk == "32") pre = "sz";
                else if (mk == "151") pre = "bj";
                else if (mk.Length > 0) { r.Unresolved.Add(m.Value); continue; }
                Add(r, pre.Length > 0 ? pre + num : MarketData.Normalize(num), null);
            }
            r.Message = "读到 " + r.RawCount + " 个代码，识别 " + r.Codes.Count + " 只" + (r.Unresolved.Count > 0 ? "，" + r.Unresolved.Count + " 个不是沪深京股票" : "");
            return r;
        }

        static void Add(ImportResult r, string code, Dictionary<string, string> names)
        {
            if (r.Codes.Contains(code)) return;
            string nm;
            r.Codes.Add(code);
            r.Names.Add(names != null && names.TryGetValue(code, out nm) ? nm : "");
        }

        static bool IsDigits(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// 读 blocknew.cfg：板块文件名键 → 显示名。记录长度和键的位置按已有 .blk 文件名探测（TdxBlockWriter.DetectLayout），
        /// 显示名在键前 50 字节。文件不存在时给空表。
        /// </summary>
        public static Dictionary<string, string> ParseBlockCfg(string cfgPath, string[] blkFiles)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(cfgPath)) return dict;
            byte[] all = File.ReadAllBytes(cfgPath);
            int size, keyOff;
            TdxBlockWriter.DetectLayout(cfgPath, blkFiles ?? new string[0], out size, out keyOff);
            for (int rec = keyOff - 50; rec + 50 < all.Length; rec += size)
            {
                string key = CStr(all, rec + 50, size - 50);
                if (key.Length > 0 && !dict.ContainsKey(key)) dict[key] = CStr(all, rec, 50);
            }
            return dict;
        }

        /// <summary>want 里的键在 cfg 字节里作为一整段（前后是 0 字节或文件头尾）出现的位置，升序。</summary>
        public static List<int> FindKeyOffsets(byte[] all, HashSet<string> want)
        {
            var offs = new List<int>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == 0 || (i > 0 && all[i - 1] != 0)) continue;
                int j = i;
                while (j < all.Length && all[j] != 0) j++;
                if (want.Contains(Gbk.GetString(all, i, j - i))) offs.Add(i);
                i = j;
            }
            return offs;
        }

        static string CStr(byte[] b, int off, int max)
        {
            int n = 0;
            while (n < max && off + n < b.Length && b[off + n] != 0) n++;
            return Gbk.GetString(b, off, n).Trim();
        }
    }
}
