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

namespace ChanAlert.Tests
{
    // 用到 AppConfig 的那几件：导入窗口、通达信联动写板块、早报的龙虎榜、云端历史、跳票、涨停池回扫。
    public partial class FeedsTests
    {
        [Fact]
        public void ImportFormFindsTheTdxFolderAndImportsItsWatchList()
        {
            var cfg = new AppConfig();
            using (var f = new ImportForm(cfg))
            {
                f.Show();
                var list = (CheckedListBox)typeof(ImportForm).GetField("_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                Pump(() => list.Items.Count > 0);
                Assert.Contains("★自选股", list.Items[0].ToString());
                list.SetItemChecked(0, true);
                typeof(ImportForm).GetMethod("DoImport", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                Pump(() => f.DialogResult == DialogResult.OK);
                int lines = File.ReadAllLines(TdxBlockWriter.ZxgPath(_fx.TdxDir)).Count(l => l.Trim().Length > 0);
                Assert.Equal(lines, f.Selected.Count);
                Assert.All(f.Selected, w => Assert.NotEqual("", w.Name));
                Assert.Equal(Path.GetFullPath(_fx.TdxDir), cfg.TdxDir);
            }
        }

        [Fact]
        public void TdxLinkWritesTheSignalBlocksAndRegistersThem()
        {
            string dir = Path.Combine(_fx.Home, "tdxlink");
            Directory.CreateDirectory(TdxBlockWriter.BlockNewDir(dir));
            File.Copy(Path.Combine(TdxBlockWriter.BlockNewDir(_fx.TdxDir), "blocknew.cfg"), Path.Combine(TdxBlockWriter.BlockNewDir(dir), "blocknew.cfg"), true);
            var cfg = new AppConfig { TdxDir = dir };
            Assert.StartsWith("已写回通达信", TdxLinkForm.WriteNow(cfg, new ChanMonitor(cfg)));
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
            string text = Briefing.Morning(cfg, null, null, true);
            Assert.Contains("龙虎榜】你自选里有 1 只上榜", text);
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

            File.Copy(Path.Combine(AppConfig.BaseDir(), "cloudhist", "2026-01-05.json"), Path.Combine(AppConfig.BaseDir(), "cloudhist", "2020-01-02.json"), true);
            Assert.NotNull(HistClient.GetDay("2020-01-02", out fromCloud));
            Assert.False(fromCloud);
            Assert.Contains("2020-01-02", HistClient.CacheDates());
        }

        [Fact]
        public void JumpWithoutATdxClientSaysWhy()
        {
            var log = new StringBuilder();
            Assert.Contains("没有可联动的通达信客户端", TdxActivator.Jump(new AppConfig(), "600519", log));
            Assert.Contains("目标 sh600519", TdxActivator.LastDiag);
            Assert.Equal(log.ToString(), TdxActivator.LastDiag);
        }

        [Fact]
        public void LiveScanTurnsRecentLimitUpPoolsIntoRecords()
        {
            List<ZtRecord> recs = ZtHistory.ScanLive(3, null);
            Assert.NotEmpty(recs);
            Assert.Contains("取到 3 天", ZtLive.LastNote);
            Assert.All(recs, r => Assert.Equal(8, r.Code.Length));
        }
    }
}
