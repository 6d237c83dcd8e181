/*
 * Reads candlestick bars that an external bridge script has written as CSV files into a local
 * cache directory, and serves them through IKlineSource. CacheDir picks the directory. Fetch
 * builds a per-symbol, per-period file name inside it and parses the rows. HasData and
 * ClearBridgeCache scan the same directory for bridge files, recognising them by a marker in their
 * first line. Nothing here writes bars, so a missing file just means the bridge has not produced
 * that series yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 富途桥接：从本地缓存目录读取桥接脚本写好的期货 K 线，
    /// 接进缠论机器人。这里只读文件——读不到就是“还没写过”。
    /// </summary>
    public class FutuLocalSource : IKlineSource
    {
        public string Name { get { return "富途桥接"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p)
        {
            return p == Period.M5 || p == Period.M15 || p == Period.M30 ||
                   p == Period.M60 || p == Period.Day || p == Period.Week;
        }

        /// <summary>
        /// The override is used only when the variable names an existing directory. The kline_cache
        /// subfolder itself is not checked here, so callers test for the file or directory. An
        /// empty return means even the base directory could not be read.
        /// </summary>
        internal static string CacheDir()
        {
            // 环境变量覆盖，否则用机器人安装目录
            string home = "";
            try { home = System.Environment.GetEnvironmentVariable("CHANALERT_HOME"); } catch { }
            if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                return Path.Combine(home, "kline_cache");
            // 退一步：exe 同级的 kline_cache
            try
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kline_cache");
            }
            catch { return ""; }
        }

        /// <summary>
        /// err is always assigned and can be non-empty even when bars come back, as with the
        /// staleness note below, so callers should look at the list and not only at err.
        /// </summary>
        public System.Collections.Generic.List<Bar> Fetch(string marketCode, Period p,
            int limit, out string err)
        {
            err = "";
            var list = new System.Collections.Generic.List<Bar>();

            string dir = CacheDir();
            if (string.IsNullOrEmpty(dir)) { err = "找不到缓存目录"; return list; }

            // The name joins the market code, the period's integer value and a fixed suffix, so
            // each period of a symbol has its own file.
            string file = Path.Combine(dir, marketCode + "_" + (int)p + ".futu.csv");
            if (!File.Exists(file))
            {
                // 这一档没有桥接数据，直接返回空
                err = "富途桥接还没写过这个品种（先运行 启动富途桥接.bat）";
                return list;
            }
            string[] lines;
            try { lines = File.ReadAllLines(file, Encoding.UTF8); }
            catch (Exception e) { err = "读缓存失败: " + e.Message; return list; }

            foreach (var ln in lines)
            {
                string s = ln.Trim();
                // A row needs time, open, high, low and close in that order, and a field that
                // fails to parse drops only that row, not the file.
                if (s.Length == 0 || s[0] == '#') continue;
                string[] f = s.Split(',');
                if (f.Length < 5) continue;
                DateTime dt;
                double o, h, l, c;
                if (!DateTime.TryParse(f[0], out dt)) continue;
                if (!double.TryParse(f[1], out o)) continue;
                if (!double.TryParse(f[2], out h)) continue;
                if (!double.TryParse(f[3], out l)) continue;
                if (!double.TryParse(f[4], out c)) continue;
                list.Add(new Bar { Time = dt, Open = o, High = h, Low = l, Close = c });
            }

            if (list.Count == 0) { err = "富途缓存文件是空的"; return list; }

            // 缓存过旧（>30 分钟）视作上游停了，但仍返回旧数据，让上层决定怎么用
            try
            {
                // Age comes from the file's last write time, not from the bar timestamps, and old
                // data is still returned with only a note in err.
                DateTime mtime = File.GetLastWriteTime(file);
                double age = (DateTime.Now - mtime).TotalMinutes;
                if (age > 30) err = "（富途数据是 " + (int)age + " 分钟前的，桥接脚本可能没在跑）";
            }
            catch { }

            // Keeps the last limit rows in file order: 500 rows with limit 200 drops the first
            // 300, and a zero or negative limit keeps everything.
            if (limit > 0 && list.Count > limit)
                list.RemoveRange(0, list.Count - limit);
            return list;
        }

        /// <summary>
        /// 给自动诊断用：返回 true 表示桥接脚本已经往缓存里写过数据。
        /// </summary>
        public static bool HasData()
        {
            try
            {
                string dir = CacheDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                // Any exception, whether on the directory or on a single file, counts as no data.
                // Files matching the pattern without the marker header are ignored.
                string[] files = Directory.GetFiles(dir, "*.futu.csv");
                foreach (var f in files)
                {
                    try
                    {
                        using (var sr = new StreamReader(f, Encoding.UTF8))
                        {
                            string head = sr.ReadLine();
                            // 桥接脚本写入的文件头固定带“富途”二字
                            if (head != null && (head.IndexOf("富途") >= 0)) return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 给配置向导的「清除桥接缓存」用：把所有桥接脚本自己写的缓存文件删掉，
        /// 让机器人回到“完全不依赖桥接”的初始状态。返回删掉了几个文件。
        /// </summary>
        public static int ClearBridgeCache()
        {
            int n = 0;
            try
            {
                string dir = CacheDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
                foreach (string f in Directory.GetFiles(dir, "*.futu.csv"))
                {
                    try
                    {
                        using (var sr = new StreamReader(f, Encoding.UTF8))
                        {
                            string head = sr.ReadLine();
                            if (head != null && head.IndexOf("富途") >= 0)
                            {
                                // The reader is closed first because its open handle would block
                                // the delete. Per-file errors are swallowed, so the count only
                                // includes files actually removed.
                                sr.Close();
                                File.Delete(f);
                                n++;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return n;
        }
    }
}
