using System;

namespace ChanAlert.Core
{
    /// <summary>分型（包含处理之后的顶/底），只收做笔端点的那些。</summary>
    public class FenXing
    {
        public FxType Type;
        public double Price;      // 顶 = 最高价，底 = 最低价
        public int SrcIndex;      // 极值那根 K 线在原始 Bars 里的序号
        public int MIndex;        // 在合并 K 线 MBars 里的序号（成笔间隔按它数）
        public DateTime Time;
    }
}
