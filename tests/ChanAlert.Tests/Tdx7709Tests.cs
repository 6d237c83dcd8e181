using System;
using System.Linq;
using ChanAlert.Data;
using StandIn;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standin")]
    public class Tdx7709Tests : IDisposable
    {
        // 盘中行情随时钟走：每个测试里把替身的时钟停在一刻，两边比的是同一时刻
        readonly Func<DateTime> _clock = Market.Clock;
        /// <summary>
        /// xUnit makes a new instance per test, so each test freezes the clock at its own
        /// construction time.
        /// </summary>
        public Tdx7709Tests() { var now = DateTime.Now; Market.Clock = () => now; }
        public void Dispose() { Market.Clock = _clock; }

        [Fact]
        public void DailyBarsDecodeThroughTdx7709Source()
        {
            string err;
            // Fetch returns null on failure and explains why in err, which becomes the assertion
            // message.
            var bars = new Tdx7709Source().Fetch("sh600519", Period.Day, 900, out err);
            var want = Market.Shared.Daily("sh600519");
            Assert.True(bars != null, err);
            Assert.Equal(want.Count, bars.Count);
            for (int i = 0; i < want.Count; i++)
            {
                Assert.Equal(want[i].Time, bars[i].Time);
                // Prices pass through the wire encoding, so they are compared to 3 decimals.
                // Volumes must match exactly.
                Assert.Equal(want[i].Open, bars[i].Open, 3);
                Assert.Equal(want[i].High, bars[i].High, 3);
                Assert.Equal(want[i].Low, bars[i].Low, 3);
                Assert.Equal(want[i].Close, bars[i].Close, 3);
                Assert.Equal(want[i].Volume, bars[i].Volume);
            }
        }

        [Fact]
        public void MinuteBarsPageBackInTimeOrder()
        {
            string err;
            // 1000 five-minute bars must come back as exactly 1000, each strictly later than the
            // one before, with no duplicates or reversals where pages join.
            var bars = new Tdx7709Source().Fetch("sz000001", Period.M5, 1000, out err);
            Assert.True(bars != null, err);
            Assert.Equal(1000, bars.Count);
            for (int i = 1; i < bars.Count; i++) Assert.True(bars[i].Time > bars[i - 1].Time, bars[i].Time.ToString());
            var day = Market.Shared.Daily("sz000001").Last();
            // The newest five-minute bar closes at 15:00 on the last daily bar's date and carries
            // that day's close.
            Assert.Equal(day.Time.AddHours(15), bars.Last().Time);
            Assert.Equal(day.Close, bars.Last().Close, 3);
        }

        [Fact]
        public void WholeMarketSnapshotComesThroughMarketSnapshot()
        {
            var all = MarketSnapshot.All(true);
            Assert.True(all != null, Tdx7709.LastError);
            // Only stocks, indices and ETFs count, so other kinds must be left out of the
            // snapshot.
            int n = Market.Shared.All.Count(s => s.Kind == Kind.Stock || s.Kind == Kind.Index || s.Kind == Kind.Etf);
            Assert.Equal(n, all.Count);
            var q = Market.Shared.Quote("sh600519");
            var z = all["sh600519"];
            Assert.Equal("600519", z.Pure);
            Assert.Equal(q.Price, z.Price, 2);
            Assert.Equal(q.PreClose, z.PreClose, 2);
            Assert.Equal(q.High, z.High, 2);
            Assert.Equal(q.Low, z.Low, 2);
            Assert.Equal(q.Volume, z.TotalHand);
            // Volume is TotalHand times 100, so a quote of 35 gives TotalHand 35 and Volume 3500.
            Assert.Equal(q.Volume * 100, z.Volume);
            Assert.Equal(q.ChangePct, z.ChangePct, 2);
            Assert.Equal(q.Bid1, z.Bid1, 2);
        }

        [Fact]
        public void RefusedHostFallsThroughToTheNext()
        {
            // FreePort gives a port with nothing listening, so connecting to it is refused.
            string keep = Environment.GetEnvironmentVariable("CHANALERT_TDX_HOSTS"), refused = "127.0.0.1:" + Host.FreePort();
            try
            {
                string err;
                // With the refused host first, GetKline must move on to the working host.
                Environment.SetEnvironmentVariable("CHANALERT_TDX_HOSTS", refused + "," + keep);
                Assert.NotNull(Tdx7709.GetKline("600519", Period.Day, 10, out err));

                Environment.SetEnvironmentVariable("CHANALERT_TDX_HOSTS", refused);
                // With only the refused host, Fetch returns null and the error names that host.
                Assert.Null(new Tdx7709Source().Fetch("sh600519", Period.Day, 10, out err));
                Assert.Contains(refused, err);
                // Probe lines for an unreachable host carry no " ms" timing.
                Assert.DoesNotContain(Tdx7709.ProbeHosts(), l => l.Contains(" ms"));

                Environment.SetEnvironmentVariable("CHANALERT_TDX_HOSTS", null);
                // With the variable unset, the error tells the user which variable to set.
                Assert.Null(Tdx7709.GetKline("600519", Period.Day, 10, out err));
                Assert.Contains("CHANALERT_TDX_HOSTS", err);
            }
            finally { Environment.SetEnvironmentVariable("CHANALERT_TDX_HOSTS", keep); }
        }
    }
}
