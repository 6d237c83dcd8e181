using System;

namespace ChanAlert.Core
{
    public class ZhongShu
    {
        public int Index;          // zsList 序号（从0起）
        public int StartBi;        // 中枢首笔号
        public int EndBi;          // 中枢末笔号
        public DateTime StartTime; // 中枢时间窗起
        public DateTime EndTime;   // 中枢时间窗止
        public double ZG;          // 重叠高
        public double ZD;          // 重叠低
        public double GG;          // 最高
        public double DD;          // 最低
        public bool Finished;      // 是否已经被后续笔破坏（即已终结）

        /// <summary>
        /// Inclusive stroke count: StartBi 3 and EndBi 7 give 5.
        /// </summary>
        public int BiCount { get { return EndBi - StartBi + 1; } }
    }
}
