/*
 * Runs ChanEngine on hand-built bar series whose fractals are known in advance. Zig lays straight
 * legs between turning prices, so no bars contain one another and each fractal lands exactly on a
 * turn. Run applies a default or given ChanConfig under a fixed code and period name. Find picks
 * the first signal of a kind. The tests cover containment merging and strokes, a pivot's ZG and
 * ZD, a first buy decided by MACD area, and a third buy on a pullback.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using Xunit;

namespace ChanAlert.Tests
{
    public class ChanEngineTests
    {
        // 折线行情：从 p0 出发，每段（根数, 终点价）走直线。上行的 K 线高低点逐根抬高、下行逐根降低，
        // 没有包含关系；拐点那根的最高（最低）正好是拐点价，所以分型就落在拐点上。
        private static List<Bar> Zig(double p0, params double[] legs)
        {
            // Every bar is w tall: rising bars span close − w up to close, falling bars span close
            // up to close + w.
            const double w = 0.1;
            var t = new DateTime(2024, 1, 1);
            // The first bar points the opposite way to the first leg, so the leg's first step is
            // already a higher (or lower) bar than it. legs must come in (count, price) pairs, and
            // at least one pair is needed because legs[1] is read here.
            var bars = new List<Bar> { legs[1] < p0 ? new Bar(t, p0 + w, p0 + w, p0, p0, 100, 0) : new Bar(t, p0 - w, p0, p0 - w, p0, 100, 0) };
            double p = p0;
            for (int g = 0; g < legs.Length; g += 2)
            {
                int n = (int)legs[g];
                // Each leg moves in equal steps: 20 → 10 over 5 bars gives step −2 and closes 18,
                // 16, 14, 12, 10.
                double step = (legs[g + 1] - p) / n;
                for (int j = 1; j <= n; j++)
                {
                    double c = p + step * j;
                    t = t.AddDays(1);
                    bars.Add(step > 0 ? new Bar(t, c - w, c, c - w, c, 100, 0) : new Bar(t, c + w, c + w, c, c, 100, 0));
                }
                // The next leg starts from the exact turning price, not the accumulated p + step ×
                // n, so rounding in one leg does not shift the next.
                p = legs[g + 1];
            }
            return bars;
        }

        private static ChanResult Run(List<Bar> bars, ChanConfig cfg = null)
        {
            // Bar(t, open, high, low, close, volume, …) is the argument order the helpers rely on.
            return new ChanEngine { Cfg = cfg ?? new ChanConfig() }.Compute(bars, "sh600000", "日线");
        }

        private static Signal Find(ChanResult r, SignalKind k)
        {
            // List.Find gives null when no signal of that kind exists, which the negative cases
            // assert.
            return r.Signals.Find(s => s.Kind == k);
        }

        [Fact]
        public void StrokesJoinFractalsFoundAfterContainmentMerging()
        {
            // 第 6 根 (13.5, 9.8) 包含第 5 根 (12, 10.5)，向上合并取 (13.5, 10.5)：它那个 9.8 的低点不算底，
            // 底仍是第 4 根的 10；顶是第 9 根的 16，底是第 14 根的 10.5，最后一根往上走成一笔没走完的笔。
            double[] hl = { 15, 14, 14, 13, 13, 12, 12, 11, 11, 10, 12, 10.5, 13.5, 9.8, 14, 12.5,
                            15, 13.5, 16, 14.5, 15, 14, 14, 13, 13, 12, 12, 11, 11.5, 10.5, 12.5, 11.5 };
            var bars = new List<Bar>();
            for (int i = 0; i < hl.Length; i += 2)
                bars.Add(new Bar(new DateTime(2024, 1, 1).AddDays(i), hl[i], hl[i], hl[i + 1], hl[i + 1], 100, 0));

            ChanResult r = Run(bars);
            // 16 source bars become 15 because the 6th is merged into the 5th.
            Assert.Equal(15, r.MBars.Count);
            // SrcIndex counts source bars from zero: index 4 is the low of 10, 9 the high of 16,
            // and 14 the low of 10.5.
            Assert.Equal(new[] { 4, 9, 14 }, r.Fxs.ConvertAll(f => f.SrcIndex));
            Assert.Equal(new[] { 10, 16, 10.5 }, r.Fxs.ConvertAll(f => f.Price));
            Assert.Equal(FxType.Bottom, r.Fxs[0].Type);
            Assert.Equal(3, r.Bis.Count);
            Assert.True(r.Bis[0].Dir == 1 && r.Bis[0].Finished && r.Bis[1].Dir == -1 && r.Bis[1].Finished);
            Bi live = r.Bis[2];
            Assert.True(live.Dir == 1 && !live.Finished && live.HasLive);
            Assert.Equal(12.5, live.ShowEndPrice);
            // The live end is the last source bar (index 15), and its shown end is that bar's high
            // of 12.5.
            Assert.Equal(15, live.LiveSrcIndex);

            // 顶底之间只隔 4 根合并 K 线，要求 6 根就成不了笔：只剩从底 10 起、走到 16 还没确认的一笔
            r = Run(bars, new ChanConfig { MinFxGap = 6 });
            // With MinFxGap 6 no top is accepted, so the single stroke stays open from the bottom
            // of 10, showing 16 as its furthest point.
            Assert.Single(r.Bis);
            Assert.False(r.Bis[0].Finished);
            Assert.Equal(16, r.Bis[0].ShowEndPrice);
        }

        [Fact]
        public void PivotTakesZgZdFromItsFirstThreeStrokes()
        {
            // 20 → 10 进入，10→13、13→11、11→13.5 三笔重叠：ZG = min(13, 13, 13.5)，ZD = max(10, 11, 11)；
            // 13.5→7 还和中枢重叠，算延伸。
            ChanResult r = Run(Zig(18, 4, 20, 5, 10, 5, 13, 5, 11, 5, 13.5, 6, 7, 5, 8));
            ZhongShu z = Assert.Single(r.Zss);
            Assert.Equal(13, z.ZG);
            Assert.Equal(11, z.ZD);
            // StartBi is the first overlapping stroke, not the entry stroke 0. EndBi 4 includes
            // the 13.5→7 extension.
            Assert.Equal(1, z.StartBi);
            Assert.Equal(4, z.EndBi);
            // DD is the lowest point reached, including the extension stroke's 7.
            Assert.Equal(7, z.DD);
        }

        [Fact]
        public void FirstBuyIsALowerLowWithLessMacdAreaThanTheStrokeIntoThePivot()
        {
            // 进入笔 20→10 用 5 根；离开笔 13.5→7 缓缓 6 根：新低、面积小 → 一买
            List<Bar> soft = Zig(18, 4, 20, 5, 10, 5, 13, 5, 11, 5, 13.5, 6, 7, 5, 8);
            ChanResult r = Run(soft);
            Signal b1 = Find(r, SignalKind.Buy1);
            Assert.NotNull(b1);
            // The signal sits at the end of the leaving stroke, Bis[4]: its price 7 and its end
            // time.
            Assert.Equal(7, b1.Price);
            Assert.Equal(r.Bis[4].EndTime, b1.Time);
            // PowerRatio must stay below 0.95, the same bound the steep case checks as leaving
            // area against entry area.
            Assert.InRange(b1.PowerRatio, 0, 0.95);

            // 只有一个中枢，不算趋势：要求趋势时不给一买
            Assert.Null(Find(Run(soft, new ChanConfig { Buy1RequireTrend = true }), SignalKind.Buy1));

            // 离开笔 13.5→4 又陡又长：也创了新低，但面积不比进入笔小（过不了 DivRatio）→ 没有一买
            r = Run(Zig(18, 4, 20, 5, 10, 5, 13, 5, 11, 5, 13.5, 10, 4, 5, 5));
            Assert.Equal(4, r.Bis[4].EndPrice);
            // Bis[0] is the entry stroke. Here the 10-bar fall 13.5→4 builds at least 95% of its
            // area, so no divergence is found.
            Assert.True(r.Bis[4].MacdArea >= 0.95 * r.Bis[0].MacdArea);
            Assert.Null(Find(r, SignalKind.Buy1));
        }

        [Fact]
        public void ThirdBuyIsAPullbackThatStaysAboveZg()
        {
            // 中枢 14~12.5（14→12、12→14.5、14.5→12.5），12.5→17 离开，回踩到 15 没回到 ZG 14 → 三买
            ChanResult r = Run(Zig(12, 5, 10, 5, 14, 5, 12, 5, 14.5, 5, 12.5, 5, 17, 5, 15, 5, 16));
            ZhongShu z = r.Zss[0];
            Assert.Equal(14, z.ZG);
            // The pivot counts as finished once the 12.5→17 stroke has left it.
            Assert.True(z.Finished);
            Signal b3 = Find(r, SignalKind.Buy3);
            Assert.NotNull(b3);
            Assert.Equal(15, b3.Price);
            // ZsIndex ties the third buy to the pivot it pulled back onto.
            Assert.Equal(z.Index, b3.ZsIndex);
        }
    }
}
