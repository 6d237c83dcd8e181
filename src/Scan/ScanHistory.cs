using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 选股历史：每个交易日一份 scan_history/yyyy-MM-dd.tsv，每行「类型 TAB 各列」。
    /// 类型 = 1进2 / 2进3 / 龙头 / PT / WS / DIP …，一天里同一类型整块存、整块读。
    /// 另有逐条追加的流水 scan_history/类型_rows.tsv（AppendRow），不进按日的块。
    /// </summary>
    public static class ScanHistory
    {
        private static readonly object _lk = new object();

        public static string Dir()
        {
            string d = Path.Combine(ChanAlert.App.AppConfig.BaseDir(), "scan_history");
            Directory.CreateDirectory(d);
            return d;
        }

        private static string DayPath(string date) { return Path.Combine(Dir(), date + ".tsv"); }

        /// <summary>有记录的日期（yyyy-MM-dd，旧→新）。</summary>
        public static List<string> Dates()
        {
            var list = new List<string>();
            try
            {
                foreach (string f in Directory.GetFiles(Dir(), "????-??-??.tsv"))
                {
                    string d = Path.GetFileNameWithoutExtension(f);
                    DateTime t;
                    if (DateTime.TryParseExact(d, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out t)) list.Add(d);
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanHistory.Dates", ex); }
            list.Sort(string.CompareOrdinal);
            return list;
        }

        /// <summary>这一天有没有任何记录。</summary>
        public static bool Has(string date) { return ReadDay(date).Count > 0; }

        public static bool HasRows(string date, string kind) { return LoadRows(date, kind).Count > 0; }

        /// <summary>这一天这一类型的行（没有 = 空表）。</summary>
        public static List<string[]> LoadRows(string date, string kind)
        {
            var rows = new List<string[]>();
            foreach (string[] f in ReadDay(date))
                if (f[0] == kind)
                {
                    var r = new string[f.Length - 1];
                    Array.Copy(f, 1, r, 0, r.Length);
                    rows.Add(r);
                }
            return rows;
        }

        /// <summary>整块换掉这一天这一类型的行（别的类型原样保留）。</summary>
        public static void SaveRows(string date, string kind, List<string[]> rows)
        {
            lock (_lk)
            {
                try
                {
                    var sb = new StringBuilder();
                    foreach (string[] f in ReadDay(date)) if (f[0] != kind) sb.AppendLine(string.Join("\t", f));
                    if (rows != null)
                        foreach (string[] r in rows)
                            if (r != null) sb.Append(kind).Append('\t').AppendLine(string.Join("\t", Clean(r)));
                    File.WriteAllText(DayPath(date), sb.ToString(), new UTF8Encoding(false));
                }
                catch (Exception ex) { ErrLog.Note("ScanHistory.SaveRows", ex); }
            }
        }

        /// <summary>往「类型」的流水里追加一行：时间 / head 的各段 / cells / note。date 为空 = 今天。</summary>
        public static void AppendRow(string kind, string head, string date, string note, string[] cells)
        {
            lock (_lk)
            {
                try
                {
                    var f = new List<string>();
                    f.Add(string.IsNullOrEmpty(date) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : date);
                    if (!string.IsNullOrEmpty(head)) f.AddRange(head.Split('\t'));
                    if (cells != null) f.AddRange(Clean(cells));
                    if (!string.IsNullOrEmpty(note)) f.Add(note);
                    File.AppendAllText(Path.Combine(Dir(), kind + "_rows.tsv"), string.Join("\t", f.ToArray()) + "\r\n", new UTF8Encoding(false));
                }
                catch (Exception ex) { ErrLog.Note("ScanHistory.AppendRow", ex); }
            }
        }

        /// <summary>删掉周末（非交易日）的记录，返回删掉的行数。</summary>
        public static int DropNonTradingDays()
        {
            int n = 0;
            foreach (string d in Dates())
            {
                DateTime t = DateTime.ParseExact(d, "yyyy-MM-dd", null);
                if (t.DayOfWeek != DayOfWeek.Saturday && t.DayOfWeek != DayOfWeek.Sunday) continue;
                lock (_lk)
                {
                    n += ReadDay(d).Count;
                    try { File.Delete(DayPath(d)); } catch (Exception ex) { ErrLog.Note("ScanHistory.DropNonTradingDays", ex); }
                }
            }
            return n;
        }

        private static List<string[]> ReadDay(string date)
        {
            var list = new List<string[]>();
            try
            {
                string p = DayPath(date);
                if (!File.Exists(p)) return list;
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                    if (line.Length > 0) list.Add(line.Split('\t'));
            }
            catch (Exception ex) { ErrLog.Note("ScanHistory.ReadDay", ex); }
            return list;
        }

        private static string[] Clean(string[] r)
        {
            var c = new string[r.Length];
            for (int i = 0; i < r.Length; i++) c[i] = (r[i] ?? "").Replace('\t', ' ').Replace("\r", " ").Replace("\n", " ");
            return c;
        }
    }
}
