/*
 * Holds one candidate stock row shared by every strategy, with quote, fund-flow, auction,
 * buy-advice, price-level and N-shape fields that the scanners fill in directly. Read-only
 * properties turn those raw fields into display text for list columns and provide sort keys.
 * Reason lists are joined with " · " on every read, so adding to them updates the text at once.
 * ByRank orders rows by score from high to low.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Scan {
/// <summary>策略候选股（1进2 / 2进3 / N字股低吸 / N字二波）共用的一行模型。</summary>
public class Pick {
    public PickKind Kind;
    public string Code = "";
    public string Name = "";
    public string Theme = "";
    public double Price;
    public double ChangePct;
    public int Boards;
    public double Score;            // 到手分（UI 列表/排序用）
    public double ScoreRaw;         // 原始评分（≤0 = 未评分/无此字段）
    public double FloatCap;
    public double TurnoverRate;
    public int OpenTimes;
    public string SealText = "";
    public string SealTimeText = "";
    public double MainNetIn;        // 最新主力净流入，元
    public double MainNetPct;
    public bool HasFund;
    public bool HasAuction;
    public double OpenPrice;
    public double AuctionPct;
    public double BaseScore;
    public double AuctionDelta;

    // ── 买入建议 ──
    public bool HasTail;
    public int BuyScore;
    public string BuyVerdict = "";       // "高分" / "中等" / 其他
    public string VetoReason = "";       // 一票否决原因
    public string BuyReasonText { get { return string.Join(" · ", BuyReasons.ToArray()); } }
    public List<string> BuyReasons = new List<string>();
    /// <summary>
    /// Without a tail result (HasTail false) this returns -1 whatever BuyVerdict holds. Any verdict
    /// other than the two exact strings gives 0.
    /// </summary>
    public int VerdictLevel {
        // 排序优先级：高分 2 ＞ 中等 1 ＞ 其他 0 ＞ 无 -1
        get {
            if (!HasTail) return -1;
            if (BuyVerdict == "高分") return 2;
            if (BuyVerdict == "中等") return 1;
            return 0;
        }
    }

    // ── 核心价位 ──
    public string StopText = "";         // 列表「止损价」列显示文案
    public string TargetText = "";       // 列表「参考买 / 参考卖」列显示文案
    public string PlanText = "";         // 横幅「核心价位」区的整段摘要
    // 止损 / 参考价位（单位：元）
    public double StopPrice;
    public double Target1;
    public double Target2;
    public double Wave1Pct;              // 主升段幅度（%）
    public double PullPct;               // 阶段高点回撤幅度（%）
    public int PullDays;                 // 阶段高点至今的天数
    public double ShrinkRatio;           // 回撤期量能 / 主升段量能
    public double TodayPct;              // 当日涨跌幅（%）
    public double Ma5;                   // 5 日均线
    public bool HasMa5;                  // 是否拿到 5 日均线数据
    public bool Above5;
    public bool Ma5Up;                   // Ma5 是否上行

    // ── N字弱转强 ──
    public bool IsWeakStrong;
    public bool IsWeakStrongBig;
    public string WeakStrongText = "";       // 列表「N字弱转强」列显示文案
    public string WeakStrongTip = "";        // 列表「N字弱转强」列 hover 提示
    public bool IsOpenUp;            // 开盘高开判定
    public double OpenGap;           // 高开幅度（%）
    /// <summary>
    /// Comparison for List.Sort that compares b against a so higher scores come first. A ScoreRaw
    /// of 0 or less falls back to Score. For example, a with ScoreRaw 0 and Score 70 against b with
    /// ScoreRaw 85 compares 85 with 70, so b sorts ahead.
    /// </summary>
    public static int ByRank(Pick a, Pick b) {   // 评分降序
        // 优先取 ScoreRaw；无 ScoreRaw → fallback 到 Score
        double ra = a.ScoreRaw > 0 ? a.ScoreRaw : a.Score;
        double rb = b.ScoreRaw > 0 ? b.ScoreRaw : b.Score;
        return rb.CompareTo(ra);
    }
    public List<string> Reasons = new List<string>();
    public string ReasonText { get { return string.Join(" · ", Reasons.ToArray()); } }
    /// <summary>
    /// Negative values already carry a minus sign from ToString, so only "+" is prepended. For
    /// example, 1.234 becomes "+1.23%".
    /// </summary>
    public string AuctionText { get { return HasAuction ? ((AuctionPct >= 0 ? "+" : "") + AuctionPct.ToString("F2") + "%") : "-"; } }
    /// <summary>
    /// FloatCap is divided by 1e8 to show whole 亿. For example, 3.6e9 becomes "36亿". Zero or a
    /// negative value shows "-".
    /// </summary>
    public string CapText { get { return FloatCap > 0 ? ((FloatCap / 1e8).ToString("F0") + "亿") : "-"; } }
    public string BoardsText { get { return Boards > 0 ? (Boards + "板") : "-"; } }
    public string KindName {
        get {
            switch (Kind) {
                case PickKind.Lian1to2: return "1进2";
                case PickKind.Lian2to3: return "2进3";
                case PickKind.NShape:   return "N字二波";
                // Every kind not listed above, not just the low-buy kind, gets this label.
                default:                return "N字股尾盘低吸";
            }
        }
    }
}
}
