using System;
using System.Collections.Generic;

namespace ChanAlert.Data
{
    public class BigOrderStat
    {
        public string Code = "";
        public int TickCount;                  // 样本笔数
        public double MaxBuyAmount;            // 单笔最大主买金额（元）
        public double MaxSellAmount;           // 单笔最大主卖金额（元）
        /// <summary>
        /// Thresholds are cumulative: a single 2e7 buy tick also increments Big16, Big8, Big6_5,
        /// Big5, Big4_5 and Mid1.
        /// </summary>
        public int Big8Count, Big20Count, Big16Count, Big6_5Count, Big5Count, Big4_5Count, Mid1Count;
        public double BuySum, SellSum;         // 总主买 / 总主卖（元）
        public DateTime LastTime = DateTime.MinValue;               // 最后一笔时间
        public double LastPrice;               // 最后一笔价
        public string Err = "";                // 空 = 成功

        public double NetBuy { get { return BuySum - SellSum; } }
        /// <summary>
        /// Returns 0 when nothing was counted, so an empty or fully filtered sample never divides
        /// by zero.
        /// </summary>
        public double BuyRatio { get { double t = BuySum + SellSum; return t <= 0 ? 0 : BuySum / t; } }

        public override string ToString()
        {
            if (Err.Length > 0) return Code + " 失败: " + Err;
            return string.Format("{0}  {1} 笔  最大主买 {2:F0} 万  净主买 {3:F0} 万  主买占比 {4:P0}",
                Code, TickCount, MaxBuyAmount / 10000, NetBuy / 10000, BuyRatio);
        }
    }

    /// <summary>
    /// [V3.156 从 Player.ps1 的【筛大单】Stat() 迁来] 单标的最近 N 笔逐笔扫描 + 启动模式判定。
    ///
    /// [口径说明 · 必须先读]
    ///   - 仅『主买侧（BuySell=0）』算金额与计数。主卖（BuySell=1）只累计到 SellSum，不判 mode —— 原项目意图是『只记启动』。
    ///   - amount 按「元」计：amount = price × volume × 100（volume 单位是『手』）。
    ///   - priceFloor：>0 表示只算价格不低于该值的笔。
    ///
    /// [启动模式]
    ///   mode=1 单笔主买金额 ≥ 2000 万（2e7）
    ///   mode=3 单笔主买 ≥ 800 万 且 末笔价已到 涨停-0.001
    ///   mode=4 单笔主买 ≥ 1600 万
    ///   mode=5 单笔 ≥ 6.5M 主买 达 3 笔
    ///   mode=6 单笔 ≥ 5M 主买达 6 笔
    ///   mode=7 单笔 ≥ 4.5M 主买达 5 笔 + 每笔 ≥ 1M 的中单（中单 ≥ 1M）达 15 笔
    /// </summary>
    public static class TickBigOrder
    {
        // [整段翻成 C# const · 跟 Codex 历史的 $PT_MODE_* 字面值逐字对齐 + 加注释]
        public const double PT_MODE_SPAN_BIG      = 2e7;     // 2000 万
        public const double PT_MODE_LIMIT_UP_BIG  = 8e6;     // 800 万（涨停前一笔主买）
        public const double PT_MODE_SPAN2_BIG     = 1.6e7;   // 1600 万
        public const double PT_MODE_SPAN5_BIG     = 6.5e6;   // 650 万
        public const int    PT_MODE_SPAN5_COUNT   = 3;
        public const double PT_MODE_SPAN6_BIG     = 5e6;     // 500 万
        public const int    PT_MODE_SPAN6_COUNT   = 6;
        public const double PT_MODE_SPAN7_BIG     = 4.5e6;   // 450 万
        public const double PT_MODE_SPAN7_MID     = 1e6;     // 100 万
        public const int    PT_MODE_SPAN7_BIG_COUNT = 5;
        public const int    PT_MODE_SPAN7_MID_COUNT = 15;

        /// <summary>
        /// [V3.156 Stat 端口 · 直译自 Player.ps1 `筛大单()` V3.100]。
        /// </summary>
        /// <param name="pure6">6 位代码（沪 / 深 / 京）</param>
        /// <param name="priceFloor">价格过滤线（&lt;= 0 = 不过滤；&gt; 0 时低于此价的笔不计）</param>
        /// <param name="count">扫多少最近逐笔（&lt;= 0 时默认 1000）</param>
        public static BigOrderStat Stat(string pure6, double priceFloor, int count)
        {
            BigOrderStat st = new BigOrderStat { Code = pure6 };
            if (count <= 0) count = 1000;

            string err;
            List<Tdx7709.Tick> ticks = Tdx7709.GetTicks(pure6, count, out err);
            // Only a null err is replaced. The stat comes back with TickCount 0, which MatchPtMode
            // treats as no mode.
            if (ticks == null || ticks.Count == 0) { st.Err = err == null ? "无逐笔" : err; return st; }

            for (int i = 0; i < ticks.Count; i++)
            {
                Tdx7709.Tick t = ticks[i];
                if (priceFloor > 0 && t.Price < priceFloor) continue;
                // Example: price 10.00 × 20000 hands × 100 = 2e7 yuan, exactly the mode 1 line.
                double amount = t.Price * t.Volume * 100.0;    // 『元』—— volume 单位『手』 × 100 股/手
                // Zero-price and zero-volume ticks are skipped before counting, so they never move
                // TickCount, LastTime or LastPrice.
                if (amount <= 0) continue;
                st.TickCount++;
                // These are set for buy and sell ticks alike, so LastPrice is the price of the
                // last counted tick in list order. Mode 3 compares it with the limit-up price.
                st.LastTime = t.Time;
                st.LastPrice = t.Price;
                // Any BuySell value other than 0 is booked to the sell side.
                if (t.BuySell == 0)
                {
                    st.BuySum += amount;
                    if (amount > st.MaxBuyAmount) st.MaxBuyAmount = amount;
                    if (amount >= PT_MODE_SPAN_BIG)  st.Big20Count++;
                    if (amount >= PT_MODE_SPAN2_BIG) st.Big16Count++;
                    if (amount >= PT_MODE_LIMIT_UP_BIG) st.Big8Count++;
                    if (amount >= PT_MODE_SPAN5_BIG) st.Big6_5Count++;
                    if (amount >= PT_MODE_SPAN6_BIG) st.Big5Count++;
                    if (amount >= PT_MODE_SPAN7_BIG) st.Big4_5Count++;
                    if (amount >= PT_MODE_SPAN7_MID) st.Mid1Count++;
                }
                else
                {
                    st.SellSum += amount;
                    if (amount > st.MaxSellAmount) st.MaxSellAmount = amount;
                }
            }
            return st;
        }

        /// <summary>
        /// 把模式判定解耦出来供 UI / 日志 / 触发提示复用。
        /// </summary>
        /// <returns>0 = 无模式；1~7 = 命中的模式编号</returns>
        public static int MatchPtMode(BigOrderStat st, double upPrice)
        {
            // A failed Stat also stops here, because it returns with TickCount 0.
            if (st == null || st.TickCount == 0) return 0;
            // 命中优先级：mode=1 / mode=3 涨停前 / mode=4 / 5~7
            if (st.MaxBuyAmount >= PT_MODE_SPAN_BIG) return 1;
            // upPrice <= 0 turns mode 3 off, and 0.001 absorbs floating-point error in prices. A
            // tick ≥ 2e7 has already returned 1, so 3 only covers the 8e6–2e7 range.
            if (upPrice > 0 && st.MaxBuyAmount >= PT_MODE_LIMIT_UP_BIG && st.LastPrice >= upPrice - 0.001) return 3;
            if (st.MaxBuyAmount >= PT_MODE_SPAN2_BIG) return 4;
            if (st.Big6_5Count >= 3)  return 5;
            if (st.Big5Count >= 6)    return 6;
            if (st.Big4_5Count >= 5 && st.Mid1Count >= PT_MODE_SPAN7_MID_COUNT) return 7;
            return 0;
        }

        /// <summary>
        /// 一行摘要（给触发窗口 / 自选 list sublabel 用）。
        /// </summary>
        public static string Brief(BigOrderStat st)
        {
            if (st == null) return "";
            if (st.Err.Length > 0) return "-";
            if (st.TickCount == 0) return "无逐笔";
            // The sign is built separately and Abs is formatted, so zero prints as +0 and a
            // negative never gets two minus signs.
            string netSign = st.NetBuy >= 0 ? "+" : "-";
            return string.Format("主买{0:F0}万 净{1}万", st.MaxBuyAmount / 10000.0,
                netSign + Math.Abs(st.NetBuy / 10000.0).ToString("F0"));
        }
    }
}
