/*
 * Tests of MarketData against the reference series of Market.Shared: kline fallback along the
 * source chain, the local cache, quotes keyed by the caller's own codes, foreign futures and
 * forex, code normalization and the MarketRank change ranking. Off resets the disabled sources and
 * caches before each step, so each step starts from the same state, and finally calls it with no
 * names to turn every source back on.
 */
using System;
using System.Linq;
using ChanAlert.Data;
using ChanAlert.Scan;
using StandIn;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standin")]
    public class MarketDataTests
    {
        static void Off(params string[] names)
        {
            // The disabled set and the cache are cleared before any toggling, so each named source
            // ends up off and no bars are served from memory.
            MarketData.ClearDisabled();
            MarketData.ClearCache();
            Tdx7709Source.Enabled = true;
            // The 7709 source has its own Enabled switch rather than a MarketData toggle, so it is
            // handled separately.
            foreach (var n in names) if (n == "通达信7709") Tdx7709Source.Enabled = false; else MarketData.ToggleSource(n);
        }

        [Fact]
        public void KlineComesFromTheFirstSourceOnAndFallsThroughPastOnesTurnedOff()
        {
            var want = Market.Shared.Daily("sh600000");
            // The 5-minute reference is built with Market.Aggregate from Market.Shared minute
            // data.
            var want5 = Market.Aggregate(Market.Shared.Minutes("sh600000", 3), Kind.Stock, 5);
            var chain = new[] { "通达信7709", "腾讯", "新浪" };
            try
            {
                for (int k = 0; k < chain.Length; k++)
                {
                    // Pass k turns off the first k sources of the chain, so the k-th one must
                    // answer, as LastSource shows.
                    Off(chain.Take(k).ToArray());
                    // The bare code 600000 must resolve to the same series as sh600000.
                    var day = MarketData.GetKline("600000", Period.Day, 200);
                    Assert.Equal(chain[k], MarketData.LastSource);
                    Assert.Equal(200, day.Count);
                    Assert.Equal(want.Last().Time, day.Last().Time);
                    // With 200 bars requested, the first bar returned must match the 200th bar
                    // from the end of the reference, to two decimals.
                    Assert.Equal(want[want.Count - 200].Close, day[0].Close, 2);
                    var m5 = MarketData.GetKline("sh600000", Period.M5, 100);
                    Assert.Equal(chain[k], MarketData.LastSource);
                    Assert.Equal(want5.Last().Time, m5.Last().Time);
                    Assert.Equal(want5.Last().Close, m5.Last().Close, 2);
                }
                MarketData.ClearCache();   // 内存清了，本机缓存还在：开图先出的就是它
                Assert.Equal(want.Last().Close, MarketData.GetCachedKline("sh600000", Period.Day, 200).Last().Close, 2);

                // Only the local source is left on, so it must answer. Its last bar is matched by
                // time instead of being assumed to be the reference's last bar.
                Off(MarketData.SourceNames().Where(n => n != "通达信本地").ToArray());
                var tdx = MarketData.GetKline("sh600000", Period.Day, 200);
                Assert.Equal("通达信本地", MarketData.LastSource);
                Assert.Equal(want.First(b => b.Time == tdx.Last().Time).Close, tdx.Last().Close, 2);
                // Weekly bars must also come back from the local source at the requested count.
                Assert.Equal(30, MarketData.GetKline("sh600000", Period.Week, 30).Count);
                var want30 = Market.Aggregate(Market.Shared.Minutes("sh600000", 5), Kind.Stock, 30);   // 5 分钟线记的是收尾时刻
                // Each 30-minute bar's high must equal the aggregated reference bar with the same
                // time stamp, so a difference in how bars are stamped fails here.
                Assert.All(MarketData.GetKline("sh600000", Period.M30, 16), b => Assert.Equal(want30.Single(w => w.Time == b.Time).High, b.High, 2));
                Assert.NotNull(MarketData.GetKline("nf_EG0", Period.Day, 100));   // 乙二醇在大商所 ds

                // With every source off, GetKline returns null rather than an empty list, and
                // LastError is set.
                Off(MarketData.SourceNames().ToArray());
                Assert.Null(MarketData.GetKline("sh600000", Period.Day, 200));
                Assert.NotEqual("", MarketData.LastError);
            }
            finally { Off(); }
        }

        [Fact]
        public void QuotesAreKeyedByTheCallersCodes()
        {
            var codes = new[] { "600000", "sh600000", "nf_RB0", "AAPL", "sz399999" };
            var q = MarketData.GetQuotes(codes);
            // sz399999 gets no entry, and the other four keys are exactly the strings passed in,
            // not their normalized forms.
            Assert.Equal(codes.Take(4), q.Keys.OrderBy(k => Array.IndexOf(codes, k)));
            Assert.Equal(Market.Shared.Quote("sh600000").Price, q["600000"].Price, 2);
            // Futures prices are compared with zero decimals and stock prices with two.
            Assert.Equal(Market.Shared.Quote("nf_RB0").Price, q["nf_RB0"].Price, 0);
            // MarketCode carries the normalized form, while the dictionary key stays as passed.
            Assert.Equal("gb_aapl", q["AAPL"].MarketCode);
        }

        [Fact]
        public void ForeignFuturesAndForexGetQuotesAndDailyBars()
        {
            foreach (var code in new[] { "hf_GC", "fx_susdcny" })
            {
                var want = Market.Shared.Daily(code);
                var q = MarketData.GetQuote(code);
                Assert.True(q.Valid);
                Assert.Equal(Market.Shared.Find(code).Name, q.Name);
                // PreClose must equal the reference's second-to-last daily close, the day before
                // the latest bar.
                Assert.Equal(want[want.Count - 2].Close, q.PreClose, 4);
                var day = MarketData.GetKline(code, Period.Day, 200);
                Assert.Equal(200, day.Count);
                Assert.Equal(want[want.Count - 2].Close, day[day.Count - 2].Close, 4);
            }
        }

        /// <summary>
        /// The cases expect bare six-digit codes to get an exchange from their leading digits (6
        /// and 51 to sh, 83 and 92 to bj), prefix and .SZ forms to be rewritten, futures to gain
        /// nf_ and upper case, hf_ and fx_ to follow their own case rules, and US tickers to become
        /// lower-case gb_.
        /// </summary>
        [Theory]
        [InlineData("600000", "sh600000")]
        [InlineData("SZ000001", "sz000001")]
        [InlineData("300750.SZ", "sz300750")]
        [InlineData("830799", "bj830799")]
        [InlineData("920118", "bj920118")]
        [InlineData("510300", "sh510300")]
        [InlineData("nf_rb0", "nf_RB0")]
        [InlineData("AU2612", "nf_AU2612")]
        [InlineData("hf_gc", "hf_GC")]
        [InlineData("fx_sUSDCNY", "fx_susdcny")]
        [InlineData("AAPL", "gb_aapl")]
        [InlineData("us_TSLA", "gb_tsla")]
        public void NormalizeReadsTheCodeFormsCallersPass(string code, string want)
        {
            Assert.Equal(want, MarketData.Normalize(code));
        }

        [Fact]
        public void MarketRankReadsTheSinaListSortedByChange()
        {
            var rows = MarketRank.FetchTopByChange(100);
            Assert.Equal(100, rows.Count);
            // The list must come back in non-increasing ChangePct order.
            for (int i = 1; i < rows.Count; i++) Assert.True(rows[i - 1].ChangePct >= rows[i].ChangePct);
            // The expected leader is the biggest riser among reference stocks outside bj, so the
            // ranking must leave the bj exchange out.
            var top = Market.Shared.Stocks().Where(s => s.Exchange != "bj").Select(s => Market.Shared.Quote(s.Code)).OrderByDescending(x => x.ChangePct).First();
            Assert.Equal(top.Sec.Code, rows[0].Code);
            Assert.Equal(top.Price, rows[0].Price, 2);
        }
    }
}
