using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 扫描任务「跑通过没有」的记录（sweep_status.txt，每行一个任务名）：
    /// 扫空了的时候，用它分清「真没票」和「网断了、一只都没拿到」。
    /// </summary>
    public static class IterSweepStatus
    {
        private static readonly object _lk = new object();

        private static string PathOf() { return Path.Combine(ChanAlert.App.AppConfig.BaseDir(), "sweep_status.txt"); }

        /// <summary>这个任务出过结果没有。</summary>
        public static bool EverHadResult(string job)
        {
            lock (_lk)
            {
                try { return File.Exists(PathOf()) && new List<string>(File.ReadAllLines(PathOf(), Encoding.UTF8)).Contains(job); }
                catch (Exception ex) { ErrLog.Note("IterSweepStatus.EverHadResult", ex); return false; }
            }
        }

        /// <summary>这一轮一只都没扫出来、这个任务又从没跑通过 —— 当成断网，不当「干净没票」。</summary>
        public static bool IsTotallyOffline(bool hasResult, bool everHadResult)
        {
            return !hasResult && !everHadResult;
        }

        /// <summary>记下这个任务出过结果。</summary>
        internal static void Record(string job)
        {
            if (EverHadResult(job)) return;
            lock (_lk)
            {
                try { File.AppendAllText(PathOf(), job + "\r\n", new UTF8Encoding(false)); }
                catch (Exception ex) { ErrLog.Note("IterSweepStatus.Record", ex); }
            }
        }
    }
}
