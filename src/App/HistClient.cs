using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 云端历史：服务器（环境变量 CHANALERT_SERVER）每个交易日存一份选股结果（JSON：weakStrong / lian12 / lian23 / featured / tail …），
    ///   GET  {server}/hist/dates           → {"dates":["2026-01-05", …]}
    ///   GET  {server}/hist/day?date=日期   → 这天的 JSON（没有 = 404）
    /// 拉到的每一天都存一份到本地 BaseDir\cloudhist\日期.json；服务器连不上时读本地。
    /// </summary>
    public static class HistClient
    {
        static DateTime _lastTry = DateTime.MinValue;
        static volatile bool _busy;

        static string CacheDir() { return Path.Combine(AppConfig.BaseDir(), "cloudhist"); }
        static string CachePath(string day) { return Path.Combine(CacheDir(), day + ".json"); }

        /// <summary>某天（yyyy-MM-dd）的结果 JSON：先问服务器，不行读本地；都没有给 null。</summary>
        public static string GetDay(string day, out bool fromCloud)
        {
            fromCloud = false;
            if (NetAuth.Server() != null)
            {
                try
                {
                    string json = NetAuth.Call("hist/day?date=" + Uri.EscapeDataString(day), null, 8000);
                    if (!string.IsNullOrEmpty(json))
                    {
                        fromCloud = true;
                        Directory.CreateDirectory(CacheDir());
                        string p = CachePath(day), tmp = p + ".tmp";
                        File.WriteAllText(tmp, json, new UTF8Encoding(false));
                        if (File.Exists(p)) File.Delete(p);
                        File.Move(tmp, p);
                        return json;
                    }
                }
                catch (Exception ex) { ErrLog.Note("HistClient.GetDay", ex); }
            }
            string cp = CachePath(day);
            return File.Exists(cp) ? File.ReadAllText(cp, Encoding.UTF8) : null;
        }

        /// <summary>服务器上有记录的日期；服务器没配置或连不上给 null。</summary>
        public static List<string> FetchDates()
        {
            if (NetAuth.Server() == null) return null;
            try
            {
                Js arr = Js.Parse(NetAuth.Call("hist/dates", null, 8000))["dates"];
                var list = new List<string>();
                for (int i = 0; i < arr.Count; i++) list.Add(arr[i].AsString());
                return list;
            }
            catch (Exception ex) { ErrLog.Note("HistClient.FetchDates", ex); return null; }
        }

        /// <summary>本地缓存过的日期。</summary>
        public static List<string> CacheDates()
        {
            var list = new List<string>();
            try
            {
                if (Directory.Exists(CacheDir()))
                    foreach (string f in Directory.GetFiles(CacheDir(), "*.json")) list.Add(Path.GetFileNameWithoutExtension(f));
            }
            catch (Exception ex) { ErrLog.Note("HistClient.CacheDates", ex); }
            list.Sort();
            return list;
        }

        /// <summary>
        /// 定时调用：交易日 9:25 后每 10 分钟在后台拉一次今天的结果存到本地，
        /// 本地那份已是收盘定型（判定时刻 ≥ 15:00）就不再拉。
        /// </summary>
        public static void EnsureTodayAsync()
        {
            DateTime now = DateTime.Now;
            if (_busy || NetAuth.Server() == null) return;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return;
            if (now.TimeOfDay < new TimeSpan(9, 25, 0) || (now - _lastTry).TotalMinutes < 10) return;
            string day = now.ToString("yyyy-MM-dd"), p = CachePath(day);
            if (File.Exists(p))
            {
                string judged = MiniJson.Str(File.ReadAllText(p, Encoding.UTF8), "judgedAt");
                if (judged.Length >= 16 && string.CompareOrdinal(judged.Substring(11, 5), "15:00") >= 0) return;
            }
            _busy = true; _lastTry = now;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { bool fc; GetDay(day, out fc); }
                catch (Exception ex) { ErrLog.Note("HistClient.EnsureTodayAsync", ex); }   // 线程池里漏出去的异常会结束整个程序
                finally { _busy = false; }
            });
        }
    }
}
