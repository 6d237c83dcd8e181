using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>
    /// The standin collection shares one StandInFixture and runs its tests one after another, which
    /// matters because Holdings.SetPath and the environment variables used elsewhere are
    /// process-wide.
    /// </summary>
    [Collection("standin")]
    public class BandTests
    {
        private readonly StandInFixture _f;
        public BandTests(StandInFixture f) { _f = f; }

        // 一只持仓（成本 10、1000 股），盯 30 分和日线，最低级别「中」
        private BandAlert Alert(List<string> pushed)
        {
            string path = Path.Combine(_f.Home, "holdings.csv");
            File.WriteAllText(path, "sh600000,,10,1000,9,0,0,,,,,1\n");
            Holdings.SetPath(path);
            AppConfig cfg = new AppConfig { BandPeriods = "D,30", BandPushEnabled = true, BandPushLevel = "中" };
            // Title and body are joined with a newline so assertions can search either part of a
            // push in one string.
            return new BandAlert(cfg) { PushSink = (t, b) => pushed.Add(t + "\n" + b) };
        }

        [Fact]
        public void RowHasACellPerPeriodAndTheLargestPeriodsAdvice()
        {
            BandAlert.Row r = Alert(new List<string>()).Scan()[0];
            List<Bar> day = MarketData.GetKline("sh600000", Period.Day, Periods.DefaultLimit(Period.Day));
            HoldAdvice want = HoldAdvice.Build(new ChanEngine().Compute(day, "sh600000", "日线"), day, "日线");
            Assert.True(r.HasQuote && r.Price > 0);
            // The cells come out as 30分 then 日线 even though BandPeriods lists "D,30", so the order
            // does not follow the config string.
            Assert.Equal(new[] { "30分", "日线" }, r.Cells.ConvertAll(c => c.PeriodName));
            Assert.Equal("日线", r.AdvicePeriod);
            Assert.Equal(want.Level, r.AdviceLevel);
            Assert.Equal(want.Support, r.AdviceSupport);
            // Profit is (price − cost) × quantity, compared to 6 decimal places: at a price of
            // 12.3 it is (12.3 − 10) × 1000 = 2300.
            Assert.Equal((r.Price - 10) * 1000, r.ProfitAmt, 6);
        }

        [Fact]
        public void PushFiresOncePerLevelChange()
        {
            List<string> pushed = new List<string>();
            BandAlert a = Alert(pushed);
            BandAlert.Row r = a.Scan()[0];
            a.Scan();                                   // 第一次只记下；状态没变不推
            Assert.Empty(pushed);
            // Adding one modulo 4 keeps the level in 0..3 while forcing a change from the recorded
            // one (3 becomes 0).
            r.AdviceLevel = (r.AdviceLevel + 1) % 4;
            a.Notify(r);
            // The second Notify with the same level must not push again, so exactly one message is
            // expected.
            a.Notify(r);
            Assert.Single(pushed);
            Assert.Contains("持仓建议（日线）", pushed[0]);
            a.Scan();                                   // 又变回去：再推一条
            Assert.Equal(2, pushed.Count);
        }

        [Fact]
        public void PanelKeepsTheStatusOfARoundFinishedBeforeItIsShown()
        {
            Alert(new List<string>());
            var p = new BandPanel(new AppConfig { BandPeriods = "D,30" });
            // The status label is private, so it is read through reflection.
            Label status = (Label)typeof(BandPanel).GetField("_status", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p);
            p.Start();                                  // 主窗口 OnLoad 就开算，这一页的句柄还没建
            // Pump returns whether the condition came true in time; here it waits until the
            // private _busy flag clears, meaning the round has finished before the panel is ever
            // shown.
            Assert.True(WinUi.Pump(() => !(bool)typeof(BandPanel).GetField("_busy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p)));
            using (var f = new Form())
            {
                f.Controls.Add(p);
                f.Show();
                // The text was set while the panel had no handle and must still be there once the
                // form shows it; 1 只持仓 matches the single CSV row.
                Assert.StartsWith("1 只持仓", status.Text);
            }
        }
    }
}
