/*
 * Builds a watchlist sync plan with no UI or file access. All three inputs are normalized into
 * case-insensitive sets. Codes in current but not watched go to Missing. Managed codes absent from
 * current go to Removed, but only when sameSource is true.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.App
{
    // TDX 自选同步的纯规则层（无 Invoke / 无 IO）
    internal sealed class TdxSyncPlan
    {
        public readonly List<string> Missing = new List<string>();
        public readonly List<string> Removed = new List<string>();
    }

    internal static class TdxWatchlistSyncRules
    {
        // 输出均为 Trim 后、忽略大小写去重的代码
        public static TdxSyncPlan Build(
            IEnumerable<string> currentCodes,
            IEnumerable<string> managedCodes,
            IEnumerable<string> watchedCodes,
            bool sameSource)
        {
            TdxSyncPlan plan = new TdxSyncPlan();
            HashSet<string> current = ToSet(currentCodes);
            HashSet<string> watched = ToSet(watchedCodes);

            foreach (string code in current)
            {
                if (!watched.Contains(code)) plan.Missing.Add(code);
            }
            // When sameSource is false, Removed stays empty whatever managedCodes contains.
            if (sameSource)
            {
                foreach (string code in ToSet(managedCodes))
                {
                    if (!current.Contains(code)) plan.Removed.Add(code);
                }
            }
            return plan;
        }

        private static HashSet<string> ToSet(IEnumerable<string> codes)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (codes == null) return result;
            foreach (string code in codes)
            {
                // Null and whitespace-only entries are dropped. For example, " sh600000 " and
                // "SH600000" collapse to one entry, and the first spelling seen is kept.
                string normalized = (code ?? "").Trim();
                if (normalized.Length > 0) result.Add(normalized);
            }
            return result;
        }
    }
}
