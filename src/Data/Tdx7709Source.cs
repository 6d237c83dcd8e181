/*
 * Supplies A-share kline bars through the Tdx7709 helper as an IKlineSource. It is gated by a
 * static Enabled switch and by a server probe result that is cached for 60 seconds and shared by
 * all instances. Fetch checks the code, picks the market and index mode, and retries index codes
 * in stock mode when fewer than three bars come back. It stores the elapsed time of each
 * successful fetch in LastMs.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>通达信直连数据源 —— 7709 行情服务器。
    /// 服务器探测结果缓存 60 秒。</summary>
    public class Tdx7709Source : IKlineSource
    {
        public static bool Enabled = true;
        private static DateTime _probeAt = DateTime.MinValue;
        private static bool _probeOk = false;
        private static readonly object _probeLock = new object();
        public static int LastMs = 0;

        public string Name { get { return "通达信7709"; } }
        /// <summary>
        /// The lock covers only reading and storing the cache. The probe runs outside it, so
        /// callers that find a stale cache at the same time may each probe, and the last one to
        /// finish sets the cached value.
        /// </summary>
        public bool Available
        {
            get
            {
                if (!Enabled) return false;
                lock (_probeLock)
                {
                    TimeSpan age = DateTime.Now - _probeAt;
                    // _probeAt starts at MinValue, so the first call always probes; later calls
                    // within 60 seconds reuse _probeOk.
                    if (age.TotalSeconds < 60) return _probeOk;
                }
                bool ok = false;
                try
                {
                    // A host counts as reachable when its probe line contains " ms". One such line
                    // is enough to make the source available; an exception leaves ok false.
                    List<string> probe = Tdx7709.ProbeHosts();
                    for (int i = 0; i < probe.Count; i++)
                        if (probe[i].IndexOf(" ms") >= 0) { ok = true; break; }
                }
                catch (Exception ex) { ErrLog.Note("Tdx7709Source.Available", ex); }
                lock (_probeLock) { _probeAt = DateTime.Now; _probeOk = ok; }
                return ok;
            }
        }

        public bool Supports(Period p) { return true; }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = null;
            string pure = Pure(marketCode);
            if (pure == null) { err = "非 A 股代码，7709 不处理"; return null; }
            int market = Tdx7709.MarketOfFull(marketCode);
            bool idx = IsIndexCode(marketCode);
            DateTime t0 = DateTime.Now;
            // Index codes are requested with status 0, and every other code with -1.
            List<Bar> ar = Tdx7709.GetKline(pure, p, limit, out err, market, idx ? 0 : -1);
            // 指数 status=0 取不到时按个股方式兜底
            if ((ar == null || ar.Count < 3) && idx)
            {
                string err2;
                List<Bar> alt = Tdx7709.GetKline(pure, p, limit, out err2, market, -1);
                // The stock-mode retry replaces the first result only when it has strictly more
                // bars, and its error text goes with it.
                if (alt != null && alt.Count > (ar == null ? 0 : ar.Count)) { ar = alt; err = err2; }
            }
            if (ar == null || ar.Count == 0)
            {
                if (string.IsNullOrEmpty(err)) err = "7709 无数据";
                return null;
            }
            // LastMs changes only on success and includes the time of any retry.
            LastMs = (int)(DateTime.Now - t0).TotalMilliseconds;
            return ar;
        }

        // ---------- 工具 ----------
        public static bool IsIndexCode(string code)
        {
            // Needs at least 8 characters after trimming. For example, "SH000001" gives sh +
            // 000001, which is true, while "sz000001" is false because Shenzhen indices start with
            // 399.
            string c = (code ?? "").Trim().ToLowerInvariant();
            if (c.Length < 8) return false;
            string pre = c.Substring(0, 2), num = c.Substring(2);
            if (pre == "sh") return num.StartsWith("000");   // 上证指数 000xxx
            if (pre == "sz") return num.StartsWith("399");   // 深证指数 399xxx
            if (pre == "bj") return num.StartsWith("899");
            return false;
        }
        private static string Pure(string marketCode)
        {
            if (string.IsNullOrEmpty(marketCode)) return null;
            // An sh/sz/bj prefix is removed only from strings of 8 or more characters, and then
            // exactly six digits must remain. "sh600519" gives "600519", a bare "600519" passes as
            // is, and a 7-character "hk00700" gives null.
            string raw = marketCode.Trim().ToLower();
            if (raw.Length >= 8 && (raw.StartsWith("sh") || raw.StartsWith("sz") || raw.StartsWith("bj")))
                raw = raw.Substring(2);
            if (raw.Length != 6) return null;
            for (int i = 0; i < 6; i++) if (raw[i] < '0' || raw[i] > '9') return null;
            return raw;
        }
    }
}
