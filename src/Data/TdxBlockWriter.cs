/*
 * Writes stock lists into the Tdx blocknew directory. WriteBlockFile overwrites a whole <key>.blk,
 * AppendToZxg merges new codes into zxg.blk without duplicates, and RegisterBlock adds a display
 * name and key record to the binary blocknew.cfg. ToBlkCode turns each market code into a
 * one-digit market prefix plus the number, and text files are written in GBK. Before writing,
 * RegisterBlock calls DetectLayout, which infers the cfg's fixed record size and key position from
 * where existing .blk file names appear in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ChanAlert.Data
{
    /// <summary>通达信"覆盖"写板块 —— 把一份股票清单写成内置板块文件
    /// &lt;通达信根&gt;\T0002\blocknew\&lt;file&gt;.blk。</summary>
    public static class TdxBlockWriter
    {
        /// <summary>name → 通达信板块名。只保留字母和数字，去掉其他符号。</summary>
        public static string SafeKeyPublic(string name, string fallback)
        {
            // Only ASCII letters and digits survive, so "My Block-1" becomes "MyBlock1", and a
            // name made only of Chinese characters returns fallback.
            if (string.IsNullOrEmpty(name)) return fallback;
            StringBuilder sb = new StringBuilder();
            foreach (char c in name)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9'))
                    sb.Append(c);
            }
            string s = sb.ToString().Trim();
            if (s.Length == 0) return fallback;
            return s;
        }

        /// <summary>"SH600519" → "1600519"；"SZ000001" → "0000001"；"BJ4xxxxx" → "24xxxxx"。</summary>
        public static string ToBlkCode(string marketCode)
        {
            // Throws on null. The characters after the two-letter prefix are copied as they are,
            // so "SH600519" gives "1600519".
            string c = marketCode.ToLowerInvariant();
            if (c.Length < 8) return null;
            string pre = c.Substring(0, 2);
            string num = c.Substring(2);
            if (pre == "sh") return "1" + num;
            if (pre == "sz") return "0" + num;
            if (pre == "bj") return "2" + num;
            return null;
        }

        /// <summary>&lt;tdxDir&gt;\T0002\blocknew</summary>
        public static string BlockNewDir(string tdxDir)
        {
            return Path.Combine(tdxDir, "T0002", "blocknew");
        }

        /// <summary>
        /// 覆盖写板块文件 &lt;fileKey&gt;.blk（GBK，纯代码清单）。
        /// 用于整份清单覆盖导出的板块。
        /// </summary>
        public static int WriteBlockFile(string tdxDir, string fileKey, List<string> marketCodes)
        {
            string dir = BlockNewDir(tdxDir);
            if (!Directory.Exists(dir))
                throw new Exception("找不到通达信板块目录: " + dir);
            string path = Path.Combine(dir, fileKey + ".blk");
            StringBuilder sb = new StringBuilder();
            // Unrecognised codes are left out of the file, but the return value is still
            // marketCodes.Count, not the number of lines written.
            foreach (string c in marketCodes)
            {
                string blk = ToBlkCode(c);
                if (blk != null) sb.AppendLine(blk);
            }
            // Replaces any existing content of the file completely.
            File.WriteAllText(path, sb.ToString(), Encoding.GetEncoding("GBK"));
            return marketCodes.Count;
        }

        /// <summary>
        /// 追加到 zxg.blk（通达信自选股，内置板块）。
        /// • 不会重复写同一代码；不会删除/覆盖原有内容；仅在末尾追加新增代码。
        /// ◦ 返回 added —— 真正写入的行数；dup 为已存在而跳过的个数，total 为写入后文件代码行总数。
        /// ◦ 首次写入前对原文件备份 .FenlaTix.bak。
        /// </summary>
        public static int AppendToZxg(string tdxDir, List<string> marketCodes,
                                      out int added, out int dup,
                                      out int total, out string path)
        {
            // The outputs are set first, so they hold zeros and null if the directory check
            // throws.
            added = 0; dup = 0; total = 0; path = null;
            string dir = BlockNewDir(tdxDir);
            if (!Directory.Exists(dir))
                throw new Exception("找不到通达信板块目录: " + dir);
            path = Path.Combine(dir, "zxg.blk");
            Encoding gbk = Encoding.GetEncoding("GBK");

            // existing keeps every original line word for word, blank ones included, so the
            // rewrite preserves the file. seen holds only trimmed non-empty lines, for
            // case-insensitive duplicate checks.
            List<string> existing = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                string[] lines;
                try { lines = File.ReadAllLines(path, gbk); }
                catch (Exception e) { throw new Exception("读 zxg.blk 失败: " + e.Message); }
                for (int i = 0; i < lines.Length; i++)
                {
                    existing.Add(lines[i]);
                    string t = lines[i].Trim();
                    if (t.Length > 0) seen.Add(t);
                }
                // 备份原文件（首次写入前）
                try
                {
                    // The backup is taken only once, so later calls keep the first snapshot; a
                    // failed copy is ignored.
                    string bak = path + ".FenlaTix.bak";
                    if (!File.Exists(bak)) File.Copy(path, bak, true);
                }
                catch { /* 备份失败不阻断合并 */ }
            }

            for (int i = 0; i < marketCodes.Count; i++)
            {
                // Duplicates are checked against the file and against earlier entries of the same
                // input. For example, [SH600519, sh600519] on an empty file adds one line and
                // counts one dup.
                string blk = ToBlkCode(marketCodes[i]);
                if (blk == null) continue;          // 跳过不可识别的代码
                if (seen.Contains(blk)) { dup++; continue; } // 已存在：按"不重复"原则跳过
                seen.Add(blk);
                existing.Add(blk);
                added++;
            }

            // total counts every non-empty line after the merge, whatever the original lines
            // contain.
            for (int i = 0; i < existing.Count; i++)
                if (existing[i].Trim().Length > 0) total++;

            // When nothing was added the file is not touched, and a missing zxg.blk is not
            // created.
            if (added > 0)
            {
                try
                {
                    // Rewrites the whole file with CRLF line ends and a final CRLF, emitting the
                    // original lines unchanged.
                    File.WriteAllText(path, string.Join("\r\n", existing.ToArray()) + "\r\n", gbk);
                }
                catch (Exception e) { throw new Exception("写 zxg.blk 失败: " + e.Message); }
            }
            return added;
        }

        /// <summary>zxg.blk（自选股）的完整路径，用于在消息里提示用户。</summary>
        public static string ZxgPath(string tdxDir)
        {
            return System.IO.Path.Combine(BlockNewDir(tdxDir), "zxg.blk");
        }

        /// <summary>
        /// 在 blocknew.cfg 登记一个本软件**独立的板块**：板块文件指向 cfg 名（标识键），
        /// 显示名 = displayName。已登记则复用（返回其标识键）；否则追加登记并返回新标识键。
        /// </summary>
        public static string RegisterBlock(string tdxDir, string displayName, string preferredKey)
        {
            string blkDir = BlockNewDir(tdxDir);
            string cfgPath = System.IO.Path.Combine(blkDir, "blocknew.cfg");
            string[] blkFiles = System.IO.Directory.Exists(blkDir)
                ? System.IO.Directory.GetFiles(blkDir, "*.blk") : new string[0];

            // ① 先按显示名找已登记的独立项（同名复用，幂等）
            Dictionary<string, string> dict = TdxImport.ParseBlockCfg(cfgPath, blkFiles);
            // Matching uses the exact display name with case sensitivity. A match returns without
            // writing, so repeating a call with the same name changes nothing.
            foreach (var kv in dict)
                if (kv.Value == displayName) return kv.Key;

            // ② 选一个不与现有板块 key 重名的标识键
            string key = preferredKey;
            int n = 2;
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in blkFiles)
            {
                string k0 = System.IO.Path.GetFileNameWithoutExtension(file);
                if (!string.Equals(k0, preferredKey, StringComparison.OrdinalIgnoreCase) && k0.Length > 0)
                    used.Add(k0);
            }
            while (used.Contains(key)) { key = preferredKey + n; n++; }

            // ③ 探测文件式布局，定位新记录的 key 偏移
            int recordSize, keyOffset;
            DetectLayout(cfgPath, blkFiles, out recordSize, out keyOffset);
            // The display name occupies the 50 bytes before the key. With the default layout (120,
            // 50), the name fills bytes 0–48 and the key bytes 50–98 of the record, and the last
            // byte of each field stays zero.
            int displayNameOff = keyOffset - 50;
            if (displayNameOff < 0) displayNameOff = 0;
            int maxDN = Math.Min(50, keyOffset - displayNameOff);
            int maxKN = Math.Min(50, recordSize - keyOffset);

            // The original cfg bytes are copied to .FenlaTix.bak before the first change; an
            // existing backup is kept.
            byte[] prior = System.IO.File.Exists(cfgPath) ? System.IO.File.ReadAllBytes(cfgPath) : new byte[0];
            if (prior.Length > 0)
            {
                string bak = cfgPath + ".FenlaTix.bak";
                if (!System.IO.File.Exists(bak)) System.IO.File.WriteAllBytes(bak, prior);
            }
            byte[] record = new byte[recordSize];
            byte[] dnb = TdxImport.Gbk.GetBytes(displayName);
            byte[] knb = TdxImport.Gbk.GetBytes(key);
            Array.Copy(dnb, 0, record, displayNameOff, Math.Min(dnb.Length, maxDN - 1));
            Array.Copy(knb, 0, record, keyOffset, Math.Min(knb.Length, maxKN - 1));

            // The record goes at the last whole-record boundary, counted from start, that does not
            // pass the end of the data, so a trailing partial record is overwritten. For example,
            // a 250-byte file with start 0 and size 120 gets the record at 240–359.
            int start = Math.Max(0, displayNameOff);
            long existingBody = prior.Length - start;
            if (existingBody < 0) existingBody = 0;
            long alignedStart = start + (existingBody / recordSize) * recordSize;
            using (System.IO.FileStream fs = new System.IO.FileStream(cfgPath,
                System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write))
            {
                // Padding happens only when the file is shorter than start, such as an empty cfg
                // with keyOffset 70, which gets 20 zero bytes before the record.
                if (prior.Length < alignedStart)
                {
                    fs.Position = prior.Length;
                    long pad = alignedStart - prior.Length;
                    fs.Write(new byte[pad], 0, (int)pad);
                }
                fs.Position = alignedStart;
                fs.Write(record, 0, record.Length);
            }
            return key;
        }

        /// <summary>探测文件式 blocknew.cfg 的记录结构：返回记录长度 recordSize、
        /// key 偏移 keyOffset（显示名偏移 = keyOffset-50）。
        /// 依据已有 .blk 文件名逐个定位其 key，再由 key 间差分的众数推出记录长度（60–1024），
        /// 由首条 key 偏移对记录长度的余数推出 key 偏移（须 ≥50）。
        /// 无法探测时返回默认 (120,50)。</summary>
        public static void DetectLayout(string cfgPath, string[] blkFiles,
                                        out int recordSize, out int keyOffset)
        {
            recordSize = 120;
            keyOffset = 50;
            // Without a cfg file the defaults (120, 50) are returned.
            if (!System.IO.File.Exists(cfgPath)) return;
            HashSet<string> want = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in blkFiles)
            {
                string k = System.IO.Path.GetFileNameWithoutExtension(f);
                if (k.Length > 0) want.Add(k);
            }
            byte[] all;
            try { all = System.IO.File.ReadAllBytes(cfgPath); } catch { return; }
            // Only the differences between neighbouring key offsets are used. Differences that are
            // zero, negative or above 4096 are ignored.
            List<int> offs = TdxImport.FindKeyOffsets(all, want);
            if (offs.Count >= 2)
            {
                // ① 众数差分 —— 推记录长度
                Dictionary<int, int> freq = new Dictionary<int, int>();
                for (int i = 1; i < offs.Count; i++)
                {
                    int d = offs[i] - offs[i - 1];
                    if (d <= 0 || d > 4096) continue;
                    int c; freq.TryGetValue(d, out c); freq[d] = c + 1;
                }
                // Ties keep the first difference met while enumerating freq. For example, offsets
                // 50, 170, 290 and 530 give differences 120, 120 and 240, so recordSize is 120. A
                // mode outside 60–1024 leaves the size at 120.
                int best = 0, bestFreq = -1;
                foreach (KeyValuePair<int, int> kv in freq)
                    if (kv.Value > bestFreq) { bestFreq = kv.Value; best = kv.Key; }
                if (best >= 60 && best <= 1024) recordSize = best;
            }
            // ② 求解 keyOffset：取首条 key 偏移对记录长度的余数
            int ko = 50;
            if (offs.Count >= 1)
            {
                // For example, a first key at 290 with size 120 leaves remainder 50, which is
                // accepted. A remainder below 50 or on a record's last byte falls back to 50.
                int r = offs[0] % recordSize;
                if (r >= 50 && r <= recordSize - 2) ko = r;
            }
            keyOffset = ko;
        }
        /// <summary>
        /// Returns exactly what DetectLayout returns, under other parameter names.
        /// </summary>
        public static void DetectFormat(string cfgPath, string[] blkFiles, out int size, out int offset)
        {
            DetectLayout(cfgPath, blkFiles, out size, out offset);
        }
    }
}
