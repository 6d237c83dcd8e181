/*
 * These are plain data holders for the mini-board watch panel. MarketWatchOverview is the
 * top-level snapshot: it holds breadth counts, turnover figures, a list of MarketWatchFactor score
 * items and a list of SectorStrength entries, and each sector can point to up to three
 * MarketLeader stocks. The only logic is MarketLeader's display text. String fields start as empty
 * or placeholder text and DateTime fields as MinValue, so an unfilled snapshot has no null
 * strings.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data {
    // 市场观察快照的数据类——只进迷你盘观察舱。

    public sealed class MarketWatchFactor {
        public string Name = "";
        public int Score;          // 该因子内部加/减分
        public string Summary = "";
    }

    public sealed class MarketLeader {
        public string Code = "";    // sh600519
        public string Name = "";    // 有名称就取名，否则 code
        public double ChangePct;    // 当日涨跌%
        public string Role = "";    // 龙一 / 补涨 / 容量 / 趋势
        public bool Tradable;       // 可交易

        public string Display {
            get {
                // Falls back to the shortened code when no name is set. Example: Code sh600519,
                // ChangePct 2.5 and Role 龙一 give "600519 +2.50% 龙一".
                string name = string.IsNullOrEmpty(Name) ? ShortCode(Code) : Name;
                // The three-section format puts an explicit plus on gains, a minus on losses and
                // no sign on zero, so -1.2 shows as -1.20 and 0 as 0.00.
                return name + " " + ChangePct.ToString("+0.00;-0.00;0.00") + "% " + Role;
            }
        }

        static string ShortCode(string code) {
            if (string.IsNullOrEmpty(code)) return "";
            // sh600519 -> 600519
            if (code.Length == 8 && (code.StartsWith("sh") || code.StartsWith("sz") || code.StartsWith("bj"))) {
                return code.Substring(2);
            }
            return code;
        }
    }

    public sealed class SectorStrength {
        public string Name = "";
        public int Rank;                    // 1,2,3...
        public double Score;                // 越高越热
        public double MedianPct;
        public double UpRatio;              // 0-1
        public double AboveVwapRatio;       // 0-1
        public double AvgVolRatio;
        public double PullbackPct;
        public string State = "";           // 确认 / 冲高 / 修复 / 转弱 / 退潮 / 重建
        public string Structure = "";       // 方向结构一句话
        /// <summary>
        /// The leader fields have no initializer and stay null until assigned, unlike the string
        /// fields.
        /// </summary>
        public MarketLeader Leader1;        // 龙一
        public MarketLeader Leader2;        // 龙二
        public MarketLeader Leader3;        // 容量
        public int Count;
        public int ConsecutiveStrong;
        public int LimitUpCount;
        public int Up3Count;
        public bool CanParticipate;         // 是否值得参与
        public bool IsLocalHot;
    }

    // 迷你盘观察舱的一个总览快照。
    public sealed class MarketWatchOverview {
        public DateTime DataTime = DateTime.MinValue;   // 行情快照时刻
        public DateTime CalculatedAt = DateTime.MinValue; // 本地算出这份数据的时刻

        public int Temperature;
        public string State = "等待行情";

        public string Phase = "";           // 相位
        public string Rhythm = "";          // 节奏
        public string TurnStrong = "";
        public string TurnWeak = "";
        public string Risk = "";

        public int UpCount;
        public int DownCount;
        public int FlatCount;

        public int Up3Count;
        public int Down3Count;
        public int LimitUpCount;
        public int LimitDownCount;
        public int FriedBoardCount;         // 炸板/砸板

        public double MedianPct;

        /// <summary>当前累计成交额，单位亿。</summary>
        public double TotalAmountYi;
        /// <summary>昨日全天成交额，单位亿。</summary>
        public double YesterdayAmountYi;
        /// <summary>按当前进度估算的今日完整成交额。</summary>
        public double ProjectedAmountYi;
        /// <summary>今日预计成交额相对昨日的百分比。</summary>
        public double ProjectedVsYesterdayPct;
        /// <summary>例如“今日预计 12,400 亿，约为昨日 90%”。</summary>
        public string AmountComparison = "成交额等待行情";

        /// <summary>
        /// Both lists start empty rather than null, so they can be appended to or iterated straight
        /// away.
        /// </summary>
        public List<MarketWatchFactor> Factors = new List<MarketWatchFactor>();
        public List<SectorStrength> Sectors = new List<SectorStrength>();  // 题材 Top
        public int SnapshotCount;           // 实际有行情的只数
        public int ElapsedMs;               // 本次计算耗时
    }
}
