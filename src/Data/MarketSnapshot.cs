/*
 * Keeps one process-wide copy of the Tdx7709 all-market snapshot and reuses it for TtlSeconds
 * before fetching again. All(force) does the work under a single lock: it either returns the
 * cached dictionary or calls Tdx7709.GetAllA, records timing and counters, and stores a non-empty
 * result. Get looks up one code through All, Invalidate ages the cache so the next All refetches,
 * and SelfTest forces a fetch. A failed or empty fetch keeps the previous dictionary, so callers
 * may get data older than the TTL.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data {
    // 全局 7709 实时行情缓存。
    // 这里缓存 10s 内的快照：没过期直接复用，免得反复拉满同一批数据。
    // 注意：只缓存 7709；拿不到（离线）时不缓存，由调用方退回其他行情源。
    public static class MarketSnapshot {

        // 缓存有效期（秒）。
        public static int TtlSeconds = 10;

        // 设 false 即关闭缓存，All 直接返回 null。
        public static bool Enabled = true;

        private static readonly object _lock = new object();
        private static Dictionary<string, Tdx7709.Snap> _map = null;
        private static DateTime _storedAt = DateTime.MinValue;

        // ---- 诊断：最近一次刷新的耗时（ms）和拉到的只数 ----
        public static int LastMs = 0;
        public static int LastCount = 0;
        public static int RefreshCount = 0;   // 实际走网络拉取的次数（命中缓存不算）

        // 全 A 快照；未过期且非 force 时复用缓存，否则重拉。
        // 返回 null = 7709 拿不到（连不上 / 未启用）。
        public static Dictionary<string, Tdx7709.Snap> All() {
            return All(false);
        }

        public static Dictionary<string, Tdx7709.Snap> All(bool force) {
            if (!Enabled) return null;

            // Holding the lock across the network fetch makes concurrent callers wait for one
            // fetch rather than each starting its own.
            lock (_lock) {
                if (!force && _map != null) {
                    var age = DateTime.Now - _storedAt;
                    // Example: with TtlSeconds 10, a map stored 7s ago is returned as is. At 10s
                    // or later, or with TtlSeconds 0 or below, the code falls through to a
                    // refetch.
                    if (age.TotalSeconds < TtlSeconds) return _map;
                }

                // 拉新数据。
                var t0 = DateTime.Now;
                Dictionary<string, Tdx7709.Snap> fresh = null;
                try { fresh = Tdx7709.GetAllA(); }
                catch (Exception ex) { ErrLog.Note("MarketSnapshot.All", ex); }
                LastMs = (int)(DateTime.Now - t0).TotalMilliseconds;
                RefreshCount++;

                if (fresh == null || fresh.Count == 0) {
                    // 拉取失败：若之前有旧缓存就继续用旧的（比没有强），否则 null。
                    return _map; // 可能是旧 _map，也可能是 null（从未成功拉过）
                }

                _map = fresh;
                _storedAt = DateTime.Now;
                LastCount = fresh.Count;
                return _map;
            }
        }

        // 单只：复用全局缓存，未登记返回 null。
        public static Tdx7709.Snap Get(string fullCode) {
            var all = All();
            if (all == null || string.IsNullOrEmpty(fullCode)) return null;
            Tdx7709.Snap s;
            return all.TryGetValue(fullCode, out s) ? s : null;
        }

        // 强制下一次调用时重拉。
        public static void Invalidate() {
            // Only the timestamp is reset and _map is kept, so if the next fetch fails All still
            // hands back the old data.
            lock (_lock) { _storedAt = DateTime.MinValue; }
        }

        // 只读：当前缓存的存入时刻。没缓存就是 MinValue。
        public static DateTime StoredAt {
            get { lock (_lock) { return _storedAt; } }
        }

        // 自测：强制重拉一次全市场快照，报告只数和耗时。
        public static string SelfTest() {
            var t0 = DateTime.Now;
            var all = All(true);   // force：重新拉一次，看耗时
            int ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            if (all == null) return "7709 全市场快照不可用: " + Tdx7709.LastError;
            return string.Format("全市场 {0} 只，{1} ms", all.Count, ms);
        }
    }
}
