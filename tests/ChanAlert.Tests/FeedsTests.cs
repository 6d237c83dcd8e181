using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standin")]
    public partial class FeedsTests
    {
        readonly StandInFixture _fx;
        public FeedsTests(StandInFixture fx) { _fx = fx; }

        static IEnumerable<Control> All(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (var y in All(x)) yield return y; }
        }

        static void Pump(Func<bool> done)
        {
            for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until && !done();) { Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void FundFormShowsStockAndSectorRankings()
        {
            using (var form = new FundForm())
            {
                form.Show();
                var lists = All(form).OfType<ListView>().ToList();
                Pump(() => lists.All(l => l.Items.Count > 0));
                Assert.Equal(4, lists.Count);
                Assert.All(lists, l => Assert.Equal(25, l.Items.Count));
            }
        }

        [Fact]
        public void RankingsRunFromMostInflowAndFromMostOutflow()
        {
            var inS = FundFlow.TopStocks(true, 25).Select(r => r.MainNet).ToList();
            var outS = FundFlow.TopStocks(false, 25).Select(r => r.MainNet).ToList();
            Assert.Equal(inS.OrderByDescending(v => v), inS);
            Assert.Equal(outS.OrderBy(v => v), outS);
            Assert.True(inS[0] > outS[0]);
        }

        [Fact]
        public void CheckupReportsTheMainForceFlow()
        {
            Checkup.Report rep = Checkup.Analyze("sh600519", "贵州茅台", null);
            Assert.True(rep.HasFund, string.Join(";", rep.Notes));
            Assert.Contains("超大单 " + FundFlow.Money(rep.SuperNet), Checkup.ToText(rep));
        }

        [Fact]
        public void WatchPoolReplacesOneCategoryAndRefreshFillsItsRows()
        {
            LiveWatch.ResetFrom(WatchFrom.弱转强, new List<string> { "sh600519", "sz000001" }, new List<string> { "贵州茅台", "平安银行" });
            LiveWatch.ResetFrom(WatchFrom.PT弱转强, new List<string> { "sh601398" }, null);
            LiveWatch.ResetFrom(WatchFrom.弱转强, new List<string> { "sh600519" }, null);
            Assert.Equal(2, LiveWatch.Count);
            Assert.Null(LiveWatch.Get("sz000001"));
            LiveWatch.Refresh();
            LiveRow row = LiveWatch.Get("600519");
            Assert.True(row.TickOk, row.Err);
            Assert.True(row.Price > 0 && row.TickCount > 0);
            Assert.Equal("贵州茅台", row.Name);
        }

        [Fact]
        public void FlowsAreKeyedByTheCallersCodesAndTheDayCacheCoversAFailedFetch()
        {
            string note;
            var got = FundFlow.Fetch(new List<string> { "sh600519", "000001" }, out note);
            Assert.Equal("", note);
            Assert.True(got.ContainsKey("000001"));
            var picks = new List<Pick> { new Pick { Code = "sh600519" }, new Pick { Code = "sh601398" } };
            Assert.Equal(1, FundFlow.ApplyFlowCacheTo(picks));
            Assert.Equal(got["sh600519"].MainNet, picks[0].MainNetIn);

            string baseUrl = Environment.GetEnvironmentVariable("CHANALERT_HTTP_BASE");
            Environment.SetEnvironmentVariable("CHANALERT_HTTP_BASE", "http://127.0.0.1:1");
            try
            {
                var again = FundFlow.Fetch(new List<string> { "sh600519", "sh601398" }, out note);
                Assert.Equal(got["sh600519"].MainNet, again["sh600519"].MainNet);
                Assert.False(again.ContainsKey("sh601398"));
                Assert.Contains("缓存", note);
            }
            finally { Environment.SetEnvironmentVariable("CHANALERT_HTTP_BASE", baseUrl); }
        }

        [Fact]
        public void BlkLinesMapByTheirMarketDigitAndOthersStayUnresolved()
        {
            string p = Path.Combine(_fx.Home, "mine.blk");
            File.WriteAllText(p, "1600519\r\n0000001\r\n2830799\r\n7990001\r\n\r\n1600519\r\n");
            ImportResult r = TdxImport.ImportBlkFile(p, "通达信 mine", null);
            Assert.Equal(new[] { "sh600519", "sz000001", "bj830799" }, r.Codes);
            Assert.Equal(new[] { "7990001" }, r.Unresolved);
        }

        [Fact]
        public void SignalBlockIsRegisteredOnceBesideTheExistingBlocks()
        {
            string dir = Path.Combine(_fx.Home, "tdxcopy");
            Directory.CreateDirectory(TdxBlockWriter.BlockNewDir(dir));
            foreach (string f in Directory.GetFiles(TdxBlockWriter.BlockNewDir(_fx.TdxDir)))
                File.Copy(f, Path.Combine(TdxBlockWriter.BlockNewDir(dir), Path.GetFileName(f)), true);
            string cfg = Path.Combine(TdxBlockWriter.BlockNewDir(dir), "blocknew.cfg");

            TdxBlockWriter.WriteBlockFile(dir, "CHANBUY", new List<string> { "sh600000", "sz000001" });
            Assert.Equal("CHANBUY", TdxBlockWriter.RegisterBlock(dir, "缠论买点", "CHANBUY"));
            long size = new FileInfo(cfg).Length;
            Assert.Equal("CHANBUY", TdxBlockWriter.RegisterBlock(dir, "缠论买点", "CHANBUY"));
            Assert.Equal(size, new FileInfo(cfg).Length);

            var blocks = TdxImport.ListBlocks(dir);
            Assert.Contains(blocks, b => b.File == "CHANBUY" && b.Name == "缠论买点" && b.Count == 2);
            Assert.Contains(blocks, b => b.File == "CLGC" && b.Name == "缠论观察");
        }

        [Fact]
        public void IndustryComesFromTheTdxFolder()
        {
            Assert.Equal("银行", IndustryMap.Text("sh600000"));
            Assert.Equal("电力设备", IndustryMap.Text("300750"));
            Assert.Equal("", IndustryMap.Text("sh000001"));
            Assert.True(IndustryMap.Count > 200);
        }

        [Fact]
        public void ThsWatchFileReadsMarketPrefixedCodes()
        {
            string p = Path.Combine(_fx.Home, "StockBlock.ini");
            File.WriteAllText(p, "[SELFSTOCK]\r\n自选股=17:600519,33:000001,151:830799,48:123456,SH600036\r\n", TdxImport.Gbk);
            ImportResult r = TdxImport.ImportThsFile(p);
            Assert.Equal(new[] { "sh600519", "sz000001", "bj830799", "sh600036" }, r.Codes);
            Assert.Equal(new[] { "48:123456" }, r.Unresolved);
        }

        [Fact]
        public void DragonTigerSeatsAreCountedOncePerStockAndDept()
        {
            DateTime day = LhbFeed.LatestTradingDay();
            List<LhbFeed.Seat> seats = LhbFeed.Fetch(day);
            Assert.All(seats.Where(s => s.DeptName == "机构专用"), s => Assert.Equal("机构", s.HotTag));
            var seat = new LhbFeed.Seat { MarketCode = "sh600000", DeptName = "机构专用", Net = 300 };
            var twice = new LhbFeed.Seat { MarketCode = "sh600000", DeptName = "机构专用", Net = 300 };
            var g = LhbFeed.Group(new List<LhbFeed.Seat> { seat, twice, new LhbFeed.Seat { MarketCode = "sh600000", DeptName = "某营业部", Net = -100 } }).Single();
            Assert.Equal(200, g.NetTotal);
        }
    }
}
