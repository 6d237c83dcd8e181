using System;
using System.Collections.Generic;
using ChanAlert.Core;
namespace ChanAlert.Data
{
    // 单源分钟K线的"量纲自检".
    // 单根 bar 价格与锚点偏离 > 5x 或 < 0.2x, 或 OHLC 关系不成立, 就剔除.
    // 剔除过多会上报 hopeless -> 上游换下一源.
    // 只动分钟周期, 日 K / 秒线 / 节点全不碰.
    public static class KlineQc
    {
        // 锚点偏离判据: 单根 bar 的任一价格(O/H/L/C) 比锚点大 > 5 倍或小 < 1/5 -> 剔除.
        private const double AnchorHi = 5.0;
        private const double AnchorLo = 0.2;
        // 样本 >= 20 根时, 留下的不足这个比例就判 hopeless.
        private const double HopelessKeep = 0.5;
        // OHLC 一致性容差.
        private const double OhlcTol = 0.01;

        // 样本少于这个根数的整段不判, 原样返回.
        private const int MinJudge = 15;
        public static bool IsMinute(Period p) { return p==Period.M1 || p==Period.M5 || p==Period.M15 || p==Period.M30 || p==Period.M60; }
        // Clean: 先用末根正数收盘当锚判一遍.
        // 坏根超过 1/3 且有 refPrice(调用方拿到的实时最新价)时, 若逐根收盘中位数比末根收盘
        // 显著更贴近实时价, 就改用中位数做锚再判一遍.
        public static List<Bar> Clean(List<Bar> bars, Period p, Func<double> refPrice, out int dropped, out bool hopeless, out string note)
        {
            dropped=0; hopeless=false; note="";
            if(bars==null) return null;
            // Skipped input comes back as the same list instance, not a copy.
            if(!IsMinute(p) || bars.Count<MinJudge) return bars;      // 日/秒/节点/小样本不碰

            // 1) 找锚点: 取末根正数收盘
            double anchor=0;
            for(int i=bars.Count-1;i>=0;i--){ Bar b=bars[i]; if(b!=null && b.Close>0){ anchor=b.Close; break; } }
            if(anchor<=0) return bars;     // 全是 0/null -> 不碰

            // 2) 用末根收盘做锚判一遍
            List<Bar> keep; int bad; double worst;
            Judge(bars, anchor, out keep, out bad, out worst);

            // 2.5) 自适应回退: 坏根超过 1/3 时, 拿实时价比较末根收盘与逐根中位收盘,
            //      中位数显著更贴近实时价就改用它做锚再判一遍.
            if(bad*3>bars.Count && refPrice!=null)
            {
                double rp=0;
                // A throwing price source counts as having no live price, so the first-pass result
                // stands.
                try{ rp=refPrice!=null?refPrice():0; }catch{ rp=0; }
                if(rp>0)
                {
                    List<double> closes=new List<double>(bars.Count);
                    for(int i=0;i<bars.Count;i++) if(bars[i]!=null && bars[i].Close>0) closes.Add(bars[i].Close);
                    if(closes.Count>0)
                    {
                        closes.Sort();
                        // With an even count this takes the upper middle value. Four closes give
                        // index 2.
                        double med=closes[closes.Count/2];
                        double d0=Math.Abs(anchor/rp-1.0);                  // 旧锚离准价的偏离
                        double d1=Math.Abs(med/rp-1.0);                     // 新锚(中位)要显著更贴当前实价
                        // The median anchor replaces the last close only if it sits less than half
                        // as far from the live price. For example, with live 10, last close 1000
                        // and median 10.5, the last close is off by 99 and the median by 0.05, so
                        // the bars are judged again against the median.
                        if(d1<d0*0.5){ anchor=med; Judge(bars, anchor, out keep, out bad, out worst);
                            note="（最新一根价格离实时价太远，已改用中位数做锚）"; }
                    }
                }
            }

            dropped=bad;
            // This also clears the median-anchor note, so a clean second pass reports nothing and
            // the caller gets the same list instance back.
            if(bad==0){ note=""; return bars; }      // 一根都没剔除, 整份原样走

            // 3) 样本 >= 20 根且留下不足一半就报 hopeless, 让上游换别的源
            if(bars.Count>=20 && keep.Count < bars.Count*HopelessKeep)
            {
                hopeless=true;
                note="价格与最新价差 "+FmtRatio(worst)+"，剔除 "+bad+"/"+bars.Count+" 根后只剩 "+keep.Count+" 根 —— 这源的数据量纲是错的";
                return keep;     // 返还剩余比 null 好
            }

            note="剔除 "+bad+" 根量纲异常的K线（价格与最新价差 "+FmtRatio(worst)+"）";
            // Only reachable with 15 to 19 bars, because from 20 bars on an empty keep list has
            // already returned as hopeless above.
            if(keep.Count==0) hopeless=true;  // 极端: 全部剔完
            return keep;
        }

        // 单锚判定: null 根、OHLC 不一致的根, 以及 O/H/L/C 任一与锚点之比
        // 不在 [AnchorLo, AnchorHi] 内的根都算坏. worst 记偏离最大的比值.
        private static void Judge(List<Bar> bars, double anchor, out List<Bar> keep, out int bad, out double worst)
        {
            keep=new List<Bar>(bars.Count);
            // The starting value is 1.0 so any out-of-range ratio beats it. If every bad bar
            // failed only the null or OHLC checks, worst stays 1.0 and prints as about 1.0x.
            bad=0; worst=1.0;
            for(int i=0;i<bars.Count;i++)
            {
                Bar b=bars[i];
                if(b==null){ bad++; continue; }
                // 先管 OHLC 一致性.
                if(!OhlcOk(b)){ bad++; continue; }
                // 价格锚: 偏离 > 5x / < 0.2x -> 剔除.
                bool isBad=false;
                double c=b.Close/anchor;
                // The raw ratio is stored, not Dev, so FmtRatio can tell a too-high price from a
                // too-low one.
                if(c>AnchorHi || c<AnchorLo){ isBad=true; if(Dev(c)>Dev(worst)) worst=c; }
                // 其他 OHLC 格子同样按锚点偏离判.
                double[] cols={b.Open, b.High, b.Low};
                for(int k=0;k<3;k++)
                {
                    double v=cols[k]/anchor;
                    if(v>AnchorHi || v<AnchorLo){ isBad=true; if(Dev(v)>Dev(worst)) worst=v; }
                }
                if(isBad){ bad++; continue; }
                keep.Add(b);
            }
        }

        // 比值偏离 1 的倍数(高低两侧同尺度).
        private static double Dev(double r)
        {
            if(r>=1) return r;
            // Bars that reach Judge have positive prices and a positive anchor, so r is never zero
            // or negative here.
            return r>0 ? 1.0/r : double.MaxValue;
        }

        // 无 refPrice 的重载: 只用末根收盘做锚.
        public static List<Bar> Clean(List<Bar> bars, Period p, out int dropped, out bool hopeless, out string note)
        {
            return Clean(bars, p, null, out dropped, out hopeless, out note);
        }

        // 两源 bar 集合是否共用分栏对齐. 只在 30m/60m 判, 其余周期永远 true.
        // 判据: 比较两边最近 60 根的分钟数集合是否有交集 —— 有交集 = 对齐; 无交集(双方都非空) = 分栏错位.
        // 任一边空或不足 3 根就当对齐(拿不到证据, 不能当错位).
        public static bool SameAxis(List<Bar> a, List<Bar> b, Period p)
        {
            if(p!=Period.M30 && p!=Period.M60) return true;     // 只判 30m/60m
            if(a==null || b==null || a.Count<3 || b.Count<3) return true;     // 某边空或太少 -> 就当对齐
            HashSet<int> ma=MinuteMarks(a);
            HashSet<int> mb=MinuteMarks(b);
            if(ma.Count==0 || mb.Count==0) return true;    // 拿不到证据不能否决
            // One shared minute mark is enough to count as aligned.
            foreach(int m in ma) if(mb.Contains(m)) return true;
            return false;
        }
        private static HashSet<int> MinuteMarks(List<Bar> bars)
        {
            HashSet<int> set=new HashSet<int>();
            // Only non-null bars count toward the 60, so nulls do not shrink the sample.
            for(int n=bars.Count-1, used=0; n>=0 && used<60; n--)
            {
                Bar b=bars[n];
                if(b==null) continue;
                set.Add(b.Time.Minute);
                used++;
            }
            return set;
        }

        // bar 级 OHLC 一致性: 四价都为正, 高>=低, 高 >= max(O,C), 低 <= min(O,C) (容差 1%).
        private static bool OhlcOk(Bar b)
        {
            if(b.Open<=0 || b.High<=0 || b.Low<=0 || b.Close<=0) return false;
            if(b.High<b.Low) return false;                // 高低倒挂
            double hi=Math.Max(b.Open, b.Close);
            double lo=Math.Min(b.Open, b.Close);
            // For example, with O=10 and C=10.5 the high must be at least 10.395.
            if(b.High < hi*(1.0-OhlcTol)) return false;   // H 太低
            if(b.Low > lo*(1.0+OhlcTol)) return false;    // L 太高 (越 O/C)
            return true;
        }

        // 把"差了数万倍"这种数翻成人话. r = 价格/anchor.
        private static string FmtRatio(double r)
        {
            // Large ratios are truncated, not rounded. 12345.6 prints as about 12345x.
            if(r>=100) return "约 "+((long)r)+" 倍";
            if(r>= 1)  return "约 "+r.ToString("F1")+" 倍";
            if(r<=0)   return "?";
            double inv=1.0/r;
            // For example, r=0.004 gives an inverse of 250.
            if(inv>=100) return "约 1/"+((long)inv)+"（低了两个数量级）";
            return "约 1/"+inv.ToString("F1");
        }
    }
}
