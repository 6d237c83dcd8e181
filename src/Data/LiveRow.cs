using System;
using ChanAlert.Core;
namespace ChanAlert.Data
{
    // 一只票的实时行情快照. 多票看盘的最新数据, 不是 K 线.
    public class LiveRow
    {
        /// <summary>
        /// Only the bare six-digit code goes here. The exchange prefix is stripped for charts and
        /// records.
        /// </summary>
        public string Code="";            // 不含 sh/sz/bj 前缀的 6 位码(图/记录用这个)
        public string Name="";
        public WatchFrom From=WatchFrom.其它;  // 自选分类
        public double Price;              // 最新价
        public double PreClose;           // 昨收
        public double ChangePct;          // 涨跌%
        public double Open, High, Low;    // 当日开/高/低
        public double Turnover;           // 换手%
        public double VolRatio;           // 量比(缺省 0)
        public double RiseSpeed;          // 涨速(缺省 0)
        public double Bid1;               // 买一价
        public long TotalHand;            // 总手
        public double Amount;             // 成交额(元)
        public double MaxBuy;             // 最大买单(缺省 0)
        public double MaxSell;            // 最大卖单(缺省 0)
        public double NetBuy;             // 大单净买额(元; 缺省 0)
        public int BigCount;              // 成交笔数(缺省 0)
        public double BigSum;             // 成交额(缺省 0)
        /// <summary>
        /// MinValue means no tick sample has been taken yet.
        /// </summary>
        public DateTime TickAt=DateTime.MinValue;  // 逐笔采样时刻(缺省 MinValue)
        public int TickCount;             // 取样笔数
        public bool TickOk;               // 逐笔是否取到
        public int PtMode;                // 保护线判定模式
        public int SignalLevel;           // 综合信号强度
        public string Signal="";          // 信号标记
        public string Err="";             // 取失败原因
        // 当日开盘涨幅 = 现价相对开盘价的涨跌%(区别于 ChangePct 是相对昨收).
        // 开盘价还没出 → 0.0.
        public double FromOpenPct { get { return Open>0 ? (Price-Open)/Open*100 : 0; } }
        // 当日距高点的回落%(现价相对当天最高价, 负数). 最高价还没出 → 0.
        public double FromHighPct { get { return High>0 ? (Price-High)/High*100 : 0; } }
        /// <summary>
        /// Stays MinValue until a fetch fills this row, so it can be told apart from a real fetch
        /// time.
        /// </summary>
        public DateTime At=DateTime.MinValue;      // 取到的时刻

        public override string ToString()
        {
            // Prices and percentages are printed to two decimals. A change of 3.456 shows as
            // 3.46%.
            return string.Format("{0} {1} 现{2:F2} 涨{3:F2}% 换手{4:F2}% {5}",
                Code, Name, Price, ChangePct, Turnover, Signal);
        }
    }

}
