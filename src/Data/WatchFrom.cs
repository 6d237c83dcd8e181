/*
 * Labels how an entry joined the watch pool.
 */
namespace ChanAlert.Data
{
    /// <summary>进关注池的来源（对应第2关四种特征）</summary>
    public enum WatchFrom
    {
        弱转强 = 0,
        PT弱转强 = 1,
        进一进二 = 2,
        /// <summary>
        /// Catch-all, numbered 9 apart from the others.
        /// </summary>
        其它 = 9
    }
}
