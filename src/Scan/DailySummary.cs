using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Scan
{
    /// <summary>收盘总结：今天的信号（signals.csv）+ 今天的涨停（zt_history.csv），拼一段纯文本。</summary>
    public static class DailySummary
    {
        /// <summary>今天没有信号返回空串（不推送）。top = 最多列几条信号。</summary>
        public static string Build(string signalsCsv, string ztCsv, int top)
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            var sigs = new List<string[]>();
            try
            {
                if (File.Exists(signalsCsv))
                {
                    string[] lines = File.ReadAllLines(signalsCsv, Encoding.UTF8);
                    for (int i = 1; i < lines.Length; i++)   // 表头: 时间,代码,名称,周期,方向,类型,信号时间,信号价
                    {
                        string[] f = SignalTracker.SplitCsv(lines[i]);
                        if (f.Length < 8 || f[1] == "PUSH" || !f[0].StartsWith(today)) continue;
                        sigs.Add(f);
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("DailySummary.Build", ex); }
            if (sigs.Count == 0) return "";

            int buy = 0, sell = 0;
            foreach (var f in sigs) if (f[4] == "买入") buy++; else sell++;
            var sb = new StringBuilder();
            sb.Append(today).Append(" 收盘总结").AppendLine();
            sb.Append("今日信号 ").Append(sigs.Count).Append(" 条（买 ").Append(buy).Append(" / 卖 ").Append(sell).Append("）").AppendLine();
            for (int i = sigs.Count - 1, n = 0; i >= 0 && n < top; i--, n++)
            {
                var f = sigs[i];
                sb.Append("  ").Append(f[2]).Append("(").Append(f[1]).Append(") ").Append(f[3]).Append(" ").Append(f[5])
                  .Append(" @").Append(f[7]).AppendLine();
            }

            int zt = 0, maxB = 0; string maxName = "";
            try
            {
                if (File.Exists(ztCsv))
                    foreach (string line in File.ReadAllLines(ztCsv, Encoding.UTF8))
                    {
                        string[] p = line.Split(',');   // 日期,代码,名称,连板,题材
                        if (p.Length < 4 || p[0] != today) continue;
                        zt++;
                        int b; int.TryParse(p[3], out b);
                        if (b > maxB) { maxB = b; maxName = p[2]; }
                    }
            }
            catch (Exception ex) { ErrLog.Note("DailySummary.Build.zt", ex); }
            if (zt > 0) sb.Append("今日涨停 ").Append(zt).Append(" 家，最高 ").Append(maxB).Append(" 连板（").Append(maxName).Append("）").AppendLine();
            sb.Append("只描述结构，不构成买卖建议。");
            return sb.ToString();
        }
    }
}
