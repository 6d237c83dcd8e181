/*
 * Reads a security's daily bar file under Root and decodes each fixed 32-byte record into a Bar.
 * ReadDay builds the path from the code's two-letter market prefix, parses every whole record, and
 * drops rows with an early or invalid date or with High below Low. LastDate calls ReadDay and
 * takes the last kept bar's time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 通达信 vipdoc 盘后日线读取器 —— 从本机通达信数据目录读取日线。
    ///
    /// 通达信 .day 格式：每根 K 线固定 32 字节，小端。
    ///   [0:4]  date  int32     YYYYMMDD
    ///   [4:8]  open  int32     ÷100 得元
    ///   [8:12] high  int32     ÷100
    ///   [12:16] low  int32     ÷100
    ///   [16:20] close int32    ÷100
    ///   [20:24] amount float   成交额
    ///   [24:28] volume int32   成交量
    ///   [28:32] reserved
    ///
    /// 路径：&lt;通达信根目录&gt;/vipdoc/sh|sz|bj/lday/sh600000.day。
    /// 沪市股票用 shXXXXXX，深市 szXXXXXX，北交 bjXXXXXX。
    /// </summary>
    public static class TdxLocal
    {
        /// <summary>通达信根目录（含 vipdoc 子目录）。</summary>
        public static string Root = "";

        /// <summary>读完整日线；文件不存在、过短或损坏返回 null。</summary>
        public static List<Bar> ReadDay(string marketCode)
        {
            if (string.IsNullOrEmpty(Root)) return null;
            string mc = marketCode.ToLowerInvariant();
            // Codes shorter than eight characters are rejected; the first two letters, e.g. "sh"
            // from "SH600000", pick the market folder.
            if (mc.Length < 8) return null;
            string dir = mc.Substring(0, 2);   // 'sh' / 'sz' / 'bj'
            string path = Path.Combine(Root, "vipdoc", dir, "lday", mc + ".day");
            if (!File.Exists(path)) return null;
            try
            {
                byte[] b = File.ReadAllBytes(path);
                // Leftover bytes that don't fill a record are ignored; fewer than ten whole
                // records gives null.
                int n = b.Length / 32;
                if (n < 10) return null;
                var list = new List<Bar>(n);
                for (int i = 0; i < n; i++)
                {
                    int o = i * 32;
                    int ymd = BitConverter.ToInt32(b, o);
                    if (ymd < 19900101) continue;   // 垃圾 / 预留字段
                    var bar = new Bar();
                    int y = ymd / 10000, m = (ymd / 100) % 100, d = ymd % 100;
                    // Example: 20240315 gives y=2024, m=3, d=15. Day 31 in a shorter month passes
                    // here, but then DateTime throws and the catch makes the whole read return
                    // null.
                    if (m < 1 || m > 12 || d < 1 || d > 31) continue;
                    bar.Time = new DateTime(y, m, d);
                    // Prices are stored in hundredths, so 1234 becomes 12.34.
                    bar.Open   = BitConverter.ToInt32(b, o + 4) / 100.0;
                    bar.High   = BitConverter.ToInt32(b, o + 8) / 100.0;
                    bar.Low    = BitConverter.ToInt32(b, o + 12) / 100.0;
                    bar.Close  = BitConverter.ToInt32(b, o + 16) / 100.0;
                    bar.Amount = BitConverter.ToSingle(b, o + 20);
                    bar.Volume = BitConverter.ToInt32(b, o + 24);
                    if (bar.High < bar.Low) continue;   // 坏数据跳过
                    list.Add(bar);
                }
                return list;
            }
            catch { return null; }
        }

        public static DateTime LastDate(string marketCode)
        {
            var bs = ReadDay(marketCode);
            // Each call rereads the whole file; DateTime.MinValue means no file or no kept bars.
            return (bs == null || bs.Count == 0) ? DateTime.MinValue : bs[bs.Count - 1].Time;
        }
    }
}
