/*
 * Debounces empty TDX snapshots. A non-empty read passes at once and resets state. An empty read
 * passes only when the same path and stamp come back empty on a second consecutive call.
 */
using System;

namespace ChanAlert.App
{
    // 清空守卫——连续 2 轮同一 TDX 文件级快照为空才允许触发清空（防瞬抖误撤）
    internal sealed class TdxEmptySnapshotGuard
    {
        private string _path = "";
        private long _stamp = -1;
        private int _seen;

        // rawCount>0 立即清零并返回 true；否则文件变化（path/stamp）→ seen=1；否则 seen++；返回 seen>=2
        public bool Accept(string path, long stamp, int rawCount)
        {
            if (rawCount > 0)
            {
                _path = "";
                _stamp = -1L;
                _seen = 0;
                return true;
            }
            // Example: empty reads of (p, 5) then (p, 5) return false, then true. Empty reads of
            // (p, 5) then (p, 6) return false twice, because the stamp change restarts the count
            // at 1.
            if (string.Equals(path, _path, StringComparison.OrdinalIgnoreCase) && stamp == _stamp) _seen++;
            else { _path = path ?? ""; _stamp = stamp; _seen = 1; }
            return _seen >= 2;
        }
    }
}
