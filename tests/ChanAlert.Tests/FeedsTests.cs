using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;
using static ChanAlert.Tests.WinUi;

namespace ChanAlert.Tests
{
    [Collection("standin")]
    public class FeedsTests
    {
        readonly StandInFixture _fx;
        public FeedsTests(StandInFixture fx) { _fx = fx; }

        [Fact]
        public void FundFormShowsStockAndSectorRankings()
        {
            using (var form = new FundForm())
            {
                form.Show();
                var lists = All(form).OfType<ListView>().ToList();
                // Pump's result is not asserted here, so a timeout shows up as the row-count
                // assertion below failing.
                Pump(() => lists.All(l => l.Items.Count > 0));
                Assert.Equal(4, lists.Count);
                // Each of the four ranking lists is filled to 25 rows.
                Assert.All(lists, l => Assert.Equal(25, l.Items.Count));
            }
        }

        [Fact]
        public void RankingsRunFromMostInflowAndFromMostOutflow()
        {
            var inS = FundFlow.TopStocks(true, 25).Select(r => r.MainNet).ToList();
            var outS = FundFlow.TopStocks(false, 25).Select(r => r.MainNet).ToList();
            // true ranks from the most inflow down; false ranks from the most outflow up, so each
            // list must already be in that order.
            Assert.Equal(inS.OrderByDescending(v => v), inS);
            Assert.Equal(outS.OrderBy(v => v), outS);
            // The top of the inflow list must exceed the top of the outflow list, e.g. a net of +3
            // 亿 against −2 亿.
            Assert.True(inS[0] > outS[0]);
        }

        [Fact]
        public void CheckupReportsTheMainForceFlow()
        {
            Checkup.Report rep = Checkup.Analyze("sh600519", "贵州茅台", null);
            // Joining Notes with ";" makes a failure message say why the flow part is missing.
            Assert.True(rep.HasFund, string.Join(";", rep.Notes));
            // The report text carries the super-large order net in the same FundFlow.Money format.
            Assert.Contains("超大单 " + FundFlow.Money(rep.SuperNet), Checkup.ToText(rep));
        }

        [Fact]
        public void WatchPoolReplacesOneCategoryAndRefreshFillsItsRows()
        {
            LiveWatch.ResetFrom(WatchFrom.弱转强, new List<string> { "sh600519", "sz000001" }, new List<string> { "贵州茅台", "平安银行" });
            LiveWatch.ResetFrom(WatchFrom.PT弱转强, new List<string> { "sh601398" }, null);
            // ResetFrom replaces only the entries of its own category. After this call 弱转强 holds
            // sh600519 alone, while PT弱转强 keeps sh601398, which gives a count of 2 and drops
            // sz000001.
            LiveWatch.ResetFrom(WatchFrom.弱转强, new List<string> { "sh600519" }, null);
            Assert.Equal(2, LiveWatch.Count);
            Assert.Null(LiveWatch.Get("sz000001"));
            LiveWatch.Refresh();
            // Get finds the row by the bare code 600519, although it was added as sh600519.
            LiveRow row = LiveWatch.Get("600519");
            Assert.True(row.TickOk, row.Err);
            Assert.True(row.Price > 0 && row.TickCount > 0);
            // The last reset for this category passed null names, yet after Refresh the row still
            // carries 贵州茅台.
            Assert.Equal("贵州茅台", row.Name);
        }

        [Fact]
        public void FlowsAreKeyedByTheCallersCodesAndTheDayCacheCoversAFailedFetch()
        {
            string note;
            var got = FundFlow.Fetch(new List<string> { "sh600519", "000001" }, out note);
            Assert.Equal("", note);
            // The result is keyed by the code as the caller passed it, so "000001" comes back
            // unprefixed.
            Assert.True(got.ContainsKey("000001"));
            var picks = new List<Pick> { new Pick { Code = "sh600519" }, new Pick { Code = "sh601398" } };
            // Only sh600519 is in the day cache, so one of the two picks is filled; sh601398 was
            // never fetched.
            Assert.Equal(1, FundFlow.ApplyFlowCacheTo(picks));
            Assert.Equal(got["sh600519"].MainNet, picks[0].MainNetIn);

            string baseUrl = Environment.GetEnvironmentVariable("CHANALERT_HTTP_BASE");
            // Port 1 on loopback makes every live fetch fail, so anything returned below has to
            // come from the cache.
            Environment.SetEnvironmentVariable("CHANALERT_HTTP_BASE", "http://127.0.0.1:1");
            try
            {
                var again = FundFlow.Fetch(new List<string> { "sh600519", "sh601398" }, out note);
                Assert.Equal(got["sh600519"].MainNet, again["sh600519"].MainNet);
                // sh601398 was never fetched successfully, so nothing can be served for it.
                Assert.False(again.ContainsKey("sh601398"));
                Assert.Contains("缓存", note);
            }
            finally { Environment.SetEnvironmentVariable("CHANALERT_HTTP_BASE", baseUrl); }
        }

        [Fact]
        public void BlkLinesMapByTheirMarketDigitAndOthersStayUnresolved()
        {
            string p = Path.Combine(_fx.Home, "mine.blk");
            // The first digit picks the market: 1 → sh, 0 → sz, 2 → bj, while 7 resolves to
            // nothing. The blank line is skipped and the repeated 1600519 adds no second entry,
            // leaving three codes.
            File.WriteAllText(p, "1600519\r\n0000001\r\n2830799\r\n7990001\r\n\r\n1600519\r\n");
            ImportResult r = TdxImport.ImportBlkFile(p, "通达信 mine", null);
            Assert.Equal(new[] { "sh600519", "sz000001", "bj830799" }, r.Codes);
            Assert.Equal(new[] { "7990001" }, r.Unresolved);
        }

        [Fact]
        public void SignalBlockIsRegisteredOnceBesideTheExistingBlocks()
        {
            string dir = Path.Combine(_fx.Home, "tdxcopy");
            // The fixture's block folder is copied into a fresh tdxcopy folder so the writes below
            // leave the shared copy untouched.
            Directory.CreateDirectory(TdxBlockWriter.BlockNewDir(dir));
            foreach (string f in Directory.GetFiles(TdxBlockWriter.BlockNewDir(_fx.TdxDir)))
                File.Copy(f, Path.Combine(TdxBlockWriter.BlockNewDir(dir), Path.GetFileName(f)), true);
            string cfg = Path.Combine(TdxBlockWriter.BlockNewDir(dir), "blocknew.cfg");

            TdxBlockWriter.WriteBlockFile(dir, "CHANBUY", new List<string> { "sh600000", "sz000001" });
            Assert.Equal("CHANBUY", TdxBlockWriter.RegisterBlock(dir, "缠论买点", "CHANBUY"));
            // Registering the same block a second time must leave blocknew.cfg the same size,
            // meaning no second entry is appended.
            long size = new FileInfo(cfg).Length;
            Assert.Equal("CHANBUY", TdxBlockWriter.RegisterBlock(dir, "缠论买点", "CHANBUY"));
            Assert.Equal(size, new FileInfo(cfg).Length);

            var blocks = TdxImport.ListBlocks(dir);
            // Count 2 comes from the two codes written to CHANBUY.blk. The CLGC block from the
            // copied folder must still be listed beside it.
            Assert.Contains(blocks, b => b.File == "CHANBUY" && b.Name == "缠论买点" && b.Count == 2);
            Assert.Contains(blocks, b => b.File == "CLGC" && b.Name == "缠论观察");
        }

        [Fact]
        public void IndustryComesFromTheTdxFolder()
        {
            Assert.Equal("银行", IndustryMap.Text("sh600000"));
            Assert.Equal("电力设备", IndustryMap.Text("300750"));
            // An index code such as sh000001 has no industry and gives an empty string. A bare
            // code such as 300750 is looked up as well.
            Assert.Equal("", IndustryMap.Text("sh000001"));
            Assert.True(IndustryMap.Count > 200);
        }

        [Fact]
        public void ThsWatchFileReadsMarketPrefixedCodes()
        {
            string p = Path.Combine(_fx.Home, "StockBlock.ini");
            // The file is written in the GBK encoding TdxImport reads. Market numbers 17 → sh, 33
            // → sz and 151 → bj resolve; 48 does not, and its entry is kept whole in Unresolved.
            // The bare SH600036 is lower-cased.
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
            // Every seat named 机构专用 in the live data must be tagged 机构.
            Assert.All(seats.Where(s => s.DeptName == "机构专用"), s => Assert.Equal("机构", s.HotTag));
            var seat = new LhbFeed.Seat { MarketCode = "sh600000", DeptName = "机构专用", Net = 300 };
            var twice = new LhbFeed.Seat { MarketCode = "sh600000", DeptName = "机构专用", Net = 300 };
            var g = LhbFeed.Group(new List<LhbFeed.Seat> { seat, twice, new LhbFeed.Seat { MarketCode = "sh600000", DeptName = "某营业部", Net = -100 } }).Single();
            // seat and twice are identical (same stock, same dept, net 300) and count once: 300 +
            // (−100) = 200, not 500.
            Assert.Equal(200, g.NetTotal);
        }

        // 用到 AppConfig 的那几件：导入窗口、通达信联动写板块、早报的龙虎榜、云端历史、跳票、涨停池回扫。
        [Fact]
        public void ImportFormFindsTheTdxFolderAndImportsItsWatchList()
        {
            // TdxDir starts unset; the form finds the fixture's TDX folder itself and writes it
            // back to cfg.TdxDir as a full path.
            var cfg = new AppConfig();
            using (var f = new ImportForm(cfg))
            {
                f.Show();
                // _list and DoImport are private, so both are reached through reflection.
                var list = (CheckedListBox)typeof(ImportForm).GetField("_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Pump(() => list.Items.Count > 0);
                Assert.Contains("★自选股", list.Items[0].ToString());
                list.SetItemChecked(0, true);
                typeof(ImportForm).GetMethod("DoImport", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                Pump(() => f.DialogResult == DialogResult.OK);
                // The expected count is the number of non-blank lines in the fixture's 自选股 file.
                int lines = File.ReadAllLines(TdxBlockWriter.ZxgPath(_fx.TdxDir)).Count(l => l.Trim().Length > 0);
                Assert.Equal(lines, f.Selected.Count);
                Assert.All(f.Selected, w => Assert.NotEqual("", w.Name));
                Assert.Equal(Path.GetFullPath(_fx.TdxDir), cfg.TdxDir);
            }

            // 【手动指定目录...】选的是同花顺安装目录：它的自选股文件进列表并能导入
            string ths = Path.Combine(_fx.Home, "ths");
            Directory.CreateDirectory(Path.Combine(ths, "mo_1"));
            // An empty hexin.exe is enough to mark the folder as a 同花顺 install; the watch list is
            // read from mo_1/StockBlock.ini.
            File.WriteAllText(Path.Combine(ths, "hexin.exe"), "");
            File.WriteAllText(Path.Combine(ths, "mo_1", "StockBlock.ini"), "[BLOCK_STOCK_CONTEXT]\r\nSELFSTOCK=17:600519,33:000001,\r\n");
            using (var f = new ImportForm(new AppConfig()))
            {
                f.Show();
                var list = (CheckedListBox)typeof(ImportForm).GetField("_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Pump(() => list.Items.Count > 0);
                // A WinForms timer ticks on the UI thread, so it keeps running while Click below
                // waits on the folder dialog, and it answers that dialog from inside.
                var pick = new System.Windows.Forms.Timer { Interval = 100 };
                pick.Tick += delegate
                {
                    foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x.Visible && x != f).ToList())
                    {
                        // A visible form whose private owner field holds a FolderBrowserDialog
                        // gets the 同花顺 folder and OK. Any other visible form is closed.
                        var dlg = d.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(d) as FolderBrowserDialog;
                        if (dlg != null) { dlg.SelectedPath = ths; d.DialogResult = DialogResult.OK; }
                        else d.Close();   // 没读到时弹的「没有可导入的内容」
                    }
                };
                pick.Start();
                Click(f, "手动指定目录...");
                pick.Stop();
                // The manually chosen source is listed under the [同花顺·手动] prefix and must come in
                // already ticked.
                int i = list.Items.Cast<object>().ToList().FindIndex(x => x.ToString().StartsWith("[同花顺·手动]"));
                Assert.True(i >= 0 && list.GetItemChecked(i));
                typeof(ImportForm).GetMethod("DoImport", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                Pump(() => f.DialogResult == DialogResult.OK);
                // The codes keep the file's order; the trailing comma adds no entry.
                Assert.Equal(new[] { "sh600519", "sz000001" }, f.Selected.Select(w => w.Code).ToArray());
            }
        }

        [Fact]
        public void TdxLinkWritesTheSignalBlocksAndRegistersThem()
        {
            string dir = Path.Combine(_fx.Home, "tdxlink");
            Directory.CreateDirectory(TdxBlockWriter.BlockNewDir(dir));
            // Only blocknew.cfg is copied, so CHANSELL.blk can exist afterwards only because
            // WriteNow created it.
            File.Copy(Path.Combine(TdxBlockWriter.BlockNewDir(_fx.TdxDir), "blocknew.cfg"), Path.Combine(TdxBlockWriter.BlockNewDir(dir), "blocknew.cfg"), true);
            var cfg = new AppConfig { TdxDir = dir };
            Assert.StartsWith("已写回通达信", TdxLinkForm.WriteNow(cfg, new ChanMonitor(cfg)));
            // An empty second argument gives a map from block file name to display name.
            var names = TdxImport.ParseBlockCfg(Path.Combine(TdxBlockWriter.BlockNewDir(dir), "blocknew.cfg"), new string[0]);
            Assert.Equal("缠论买点", names["CHANBUY"]);
            Assert.Equal("缠论卖点", names["CHANSELL"]);
            Assert.True(File.Exists(Path.Combine(TdxBlockWriter.BlockNewDir(dir), "CHANSELL.blk")));
        }

        [Fact]
        public void MorningBriefingNamesAWatchedStockOnTheDragonTigerList()
        {
            LhbFeed.StockLhb g = LhbFeed.Group(LhbFeed.Fetch(LhbFeed.LatestTradingDay()))[0];
            var cfg = new AppConfig();
            cfg.Items.Add(new WatchItem { Code = g.MarketCode });
            // The flag is true and the two arguments between are null; the text is built from
            // cfg's watch list.
            string text = Briefing.Morning(cfg, null, null, true);
            Assert.Contains("龙虎榜】你自选里有 1 只上榜", text);
            // The listed line starts with the code followed by two spaces.
            Assert.Contains(g.MarketCode + "  ", text);
        }

        [Fact]
        public void CloudHistoryServesUploadedDaysAndFallsBackToTheLocalCopy()
        {
            using (var wc = new System.Net.WebClient { Encoding = Encoding.UTF8 })
                wc.UploadString(Environment.GetEnvironmentVariable("CHANALERT_SERVER") + "/hist/day?date=2026-01-05", "{\"judgedAt\":\"2026-01-05 15:05:00\",\"weakStrong\":[{\"sym\":\"sh600519\"}]}");
            Assert.Contains("2026-01-05", HistClient.FetchDates());
            bool fromCloud;
            Assert.Equal("sh600519", MiniJson.Items(HistClient.GetDay("2026-01-05", out fromCloud), "weakStrong")[0]["sym"]);
            Assert.True(fromCloud);

            // The local copy left under cloudhist by the cloud read is copied to a date the server
            // never received. Reading that date must then come from disk, with fromCloud false,
            // and show up in CacheDates.
            File.Copy(Path.Combine(AppConfig.BaseDir(), "cloudhist", "2026-01-05.json"), Path.Combine(AppConfig.BaseDir(), "cloudhist", "2020-01-02.json"), true);
            Assert.NotNull(HistClient.GetDay("2020-01-02", out fromCloud));
            Assert.False(fromCloud);
            Assert.Contains("2020-01-02", HistClient.CacheDates());
        }

        [Fact]
        public void JumpWithoutATdxClientSaysWhy()
        {
            var log = new StringBuilder();
            // With a fresh config there is no TDX client to jump to; the steps taken are written
            // into log.
            Assert.Contains("没有可联动的通达信客户端", TdxActivator.Jump(new AppConfig(), "600519", log));
            // The bare code 600519 is reported as the prefixed target sh600519.
            Assert.Contains("目标 sh600519", TdxActivator.LastDiag);
            // LastDiag holds exactly what was written to log during this jump.
            Assert.Equal(log.ToString(), TdxActivator.LastDiag);
        }

        [Fact]
        public void LiveScanTurnsRecentLimitUpPoolsIntoRecords()
        {
            List<ZtRecord> recs = ZtHistory.ScanLive(3, null);
            Assert.NotEmpty(recs);
            Assert.Contains("取到 3 天", ZtLive.LastNote);
            // Every code is prefixed, such as sh600519, which is 8 characters.
            Assert.All(recs, r => Assert.Equal(8, r.Code.Length));
        }
    }
}
