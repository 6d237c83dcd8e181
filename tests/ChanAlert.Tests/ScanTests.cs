/*
 * Tests for the scan panel and the scans behind it. Call and Field reach ScanPanel's non-public
 * methods and fields by reflection, so renaming them or changing a method's parameter count breaks
 * these tests at run time, not at compile time. Some scans run through the panel, with WinUi.Pump
 * waiting for its busy flags to clear; others call the scan classes directly. Several tests read
 * back ScanHistory rows, which are saved per day and per kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    // 选股面板各页的扫描：跑在替身的合成行情上。
    [Collection("standin")]
    public class ScanTests
    {
        /// <summary>
        /// Finds the one non-public instance method with this name and argument count. Single
        /// throws if two overloads share that count, and Invoke wraps any exception from the method
        /// in TargetInvocationException.
        /// </summary>
        static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);
        }
        /// <summary>
        /// A wrong field name makes GetField return null, and GetValue then throws.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        [Fact]
        public void ScanHistoryKeepsEachKindOfADay()
        {
            // A fixed past day keeps these rows apart from today's.
            string day = "2021-03-01";
            ScanHistory.SaveRows(day, "1进2", new List<string[]> { new[] { "90", "sh600000", "浦发银行" } });
            ScanHistory.SaveRows(day, "WS", new List<string[]> { new[] { "弱转强", "sz000001" }, new[] { "大阴", "sz000002" } });
            // Saving 1进2 again for the same day replaces the earlier rows instead of adding to
            // them, so only sh600036 is left, and the WS rows are untouched.
            ScanHistory.SaveRows(day, "1进2", new List<string[]> { new[] { "80", "sh600036", "招商银行" } });
            Assert.Equal("sh600036", ScanHistory.LoadRows(day, "1进2").Single()[1]);
            Assert.Equal(2, ScanHistory.LoadRows(day, "WS").Count);
            // A kind never saved for this day has no rows.
            Assert.False(ScanHistory.HasRows(day, "PT"));
            Assert.Contains(day, ScanHistory.Dates());
        }

        [Fact]
        public void PanelHasItsTabsAndStaysLockedWithoutLicence()
        {
            using (var p = new ScanPanel(new AppConfig(), null))
            {
                // Captions are trimmed and matched by prefix, so a caption may carry more text
                // after the name.
                var titles = Field<TabControl>(p, "_tabs").TabPages.Cast<TabPage>().Select(t => t.Text.Trim()).ToList();
                foreach (var t in new[] { "连板梯队", "1进2候选", "2进3候选", "今日精选", "涨停监控", "弱转强", "5+108精选", "PT缠论盘中低吸", "缠论选股", "PT量化弱转强", "N字股监控", "云端历史" })
                    Assert.Contains(titles, x => x.StartsWith(t));
                Assert.False(p.Unlocked);
                p.RunScan(false, false);   // 未授权不扫描
                // _busy stays false, which shows RunScan returned without starting.
                Assert.False(Field<bool>(p, "_busy"));
            }
        }

        [Fact]
        public void LianbanCandidatesComeFromTheLimitUpPool()
        {
            foreach (var f in new[] { "_loaded", "_autoTried" })   // 刚开的程序还没读过涨停历史库
                typeof(ZtHistory).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // A board 400 days old is added to the history and must appear in the cache file as a
            // date,code line; Append returns 1 for its single item.
            var old = new LimitUpBoard { Date = DateTime.Today.AddDays(-400) };
            old.Items.Add(new LimitUpItem { Code = "sh600000", Name = "浦发银行", Boards = 1 });
            Assert.Equal(1, ZtHistory.Append(old));
            Assert.Contains(old.Date.ToString("yyyy-MM-dd") + ",sh600000", System.IO.File.ReadAllText(ZtHistory.CachePath));
            LimitUpBoard board = LimitUpPool.Fetch(DateTime.MinValue, false);
            // On the 1-board run every pick must have kind Lian1to2, and on the 2-board run every
            // pick must have Boards 2.
            var p12 = Selector.PickLianban(board, 1, 40);
            var p23 = Selector.PickLianban(board, 2, 40);
            Assert.NotEmpty(p12);
            Assert.All(p12, x => Assert.Equal(PickKind.Lian1to2, x.Kind));
            Assert.All(p23, x => Assert.Equal(2, x.Boards));
            using (var panel = new ScanPanel(new AppConfig(), null))
            {
                // The ladder view gets every board item. The pick view gets at most 10 of p12 plus
                // at most 5 of p23, so 12 and 3 picks would show 13 rows.
                Call(panel, "ShowAll", board, p12, p23, new List<Pick>(), null, false, 0, 0, 0, 0);
                Assert.Equal(board.Items.Count, Field<ListView>(panel, "_lvLadder").Items.Count);
                Assert.Equal(Math.Min(10, p12.Count) + Math.Min(5, p23.Count), Field<ListView>(panel, "_lvPick").Items.Count);
                // ShowAll also saves today's 1进2 rows to ScanHistory.
                Assert.NotEmpty(ScanHistory.LoadRows(DateTime.Now.ToString("yyyy-MM-dd"), "1进2"));
                var quotes = MarketData.GetQuotes(p12.Select(x => x.Code).ToList());
                // FillZt must add one row for each quote returned.
                Call(panel, "FillZt", quotes);
                Assert.Equal(quotes.Count, Field<ListView>(panel, "_lvZt").Items.Count);
            }
        }

        [Fact]
        public void WeakStrongJudgeDropsYesterdaysLimitDown()
        {
            var res = WeakStrongScan.JudgeScan(2.0, true);
            Assert.True(res.PreAuction);
            Assert.NotEmpty(res.All);
            // A hit's previous close change must be above −(LimitPct − 0.3); if LimitPct is 10,
            // the bound is −9.7%, so a limit-down close is dropped.
            Assert.All(res.All, h => Assert.True(h.YClosePct > -(ZtGene.LimitPct(h.Code) - 0.3)));
            // Candidates must be at least the kept hits plus LastYzDt.
            Assert.True(res.Candidates >= res.All.Count + WeakStrongScan.LastYzDt);
        }

        [Fact]
        public void WeakStrongReplayPutsPerformanceUnderItsHeaders()
        {
            // The test starts a week back and steps back over weekends so the saved day is a
            // weekday.
            var d = DateTime.Today.AddDays(-7);
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
            string day = d.ToString("yyyy-MM-dd");
            // The saved WS row has 14 columns. The view has more, and columns 19 to 21 are filled
            // later from WeakPerf.
            ScanHistory.SaveRows(day, "WS", new List<string[]> { new[] { "弱转强", "sh600000", "浦发银行", "10.00", "+1.00", "-", "10.10", "+1.00", "-3.00", "-1.00", "昨天跌", "-", "1板", "" } });
            using (var panel = new ScanPanel(new AppConfig(), null))
            {
                Call(panel, "ShowWsHistory", day);   // 【历史回看】选中的那一天
                var lv = Field<ListView>(panel, "_lvWs");
                var it = lv.Items.Cast<ListViewItem>().Single();
                // The performance columns fill in later, so the test waits for column 21, with a
                // limit of 60.
                Assert.True(WinUi.Pump(() => it.SubItems[21].Text.Length > 0, 60));
                var hi = WeakPerf.HiSince("sh600000", d);
                Assert.True(hi.Ok);
                Assert.Equal("当日高%", lv.Columns[19].Text);
                // HiSince gives fractions, which are multiplied by 100 before FmtPct, so 0.035 is
                // shown as FmtPct(3.5).
                Assert.Equal(WeakPerf.FmtPct(hi.D1 * 100.0), it.SubItems[19].Text);
                Assert.Equal(WeakPerf.FmtPct(hi.DClose * 100.0), it.SubItems[20].Text);
                Assert.Equal(WeakPerf.FmtPct(hi.ToNow * 100.0), it.SubItems[21].Text);
                Assert.Equal("", it.SubItems[17].Text);   // 换手 / 信号 不被占
                Assert.Equal("", it.SubItems[18].Text);
            }
        }

        [Fact]
        public void DailyFullMarketChanPickPushesAndMarksItsDay()
        {
            var cfg = new AppConfig();
            var pushes = new List<string>();
            using (var panel = new ScanPanel(cfg, null))
            {
                panel.PushSink = (title, body) => { lock (pushes) pushes.Add(title + "\n" + body); };
                // CreateControl creates the panel's handle without showing it.
                panel.CreateControl();
                Call(panel, "RunChanPickScan", true, true);   // 每日定时到点时 CheckSchedule 的那一调
                // The test waits until a push has arrived and _cpBusy is clear before reading the
                // list. The lock matches the one in the sink.
                Assert.True(WinUi.Pump(() => { lock (pushes) return pushes.Count > 0 && !Field<bool>(panel, "_cpBusy"); }, 180));
                Assert.StartsWith("北辰投研 每日全市场缠论选股", pushes.Single());
                Assert.True(Field<ListView>(panel, "_lvCp").Items.Count > 0);
            }
            // The run writes today's date, as yyyyMMdd, into the saved config.
            Assert.Equal(DateTime.Now.ToString("yyyyMMdd"), AppConfig.Load().ChanPickDailyLastDay);   // 当天再开不会再跑
        }

        [Fact]
        public void Ma108HitsCrossedRecentlyAndStayAbove()
        {
            // Each hit must have crossed within the last 30 days and must still close above its
            // Ma108.
            var hits = Ma108Scan.Run(30, null, null, null, 12, true);
            Assert.NotEmpty(hits);
            Assert.All(hits, h => { Assert.InRange(h.DaysSince, 0, 30); Assert.True(h.Close > h.Ma108); });
        }

        [Fact]
        public void ChanDipScanGivesSupportStopAndTargetKeepsTheDayAndTracksWhatCanBeBought()
        {
            using (var panel = new ScanPanel(new AppConfig(), null))
            {
                panel.GetType().GetField("_dipRescanOk", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(panel, true);
                panel.CreateControl();
                Call(panel, "RunChanDipScan");   // 「扫描低吸」按钮
                // The test waits for both conditions, so _dipAll is read only after it is assigned
                // and the scan has finished.
                Assert.True(WinUi.Pump(() => !Field<bool>(panel, "_dipBusy") && Field<List<ChanDipScan.Hit>>(panel, "_dipAll") != null, 120));
                var hits = Field<List<ChanDipScan.Hit>>(panel, "_dipAll");
                Assert.NotEmpty(hits);
                // For hits marked Ok, the stop must lie below support and the target above the
                // current price.
                Assert.All(hits.Where(h => h.Ok), h => Assert.True(h.StopPrice < h.Support && h.TargetPrice > h.Price));
                Assert.True(ScanHistory.HasRows(DateTime.Now.ToString("yyyy-MM-dd"), "DIP"));   // 当天的扫描结果记进历史
                var tracked = ChanDipScan.LoadWatch().Select(w => w.Code).ToList();
                // Every hit marked Ok must also be in the watch list that LoadWatch reads back.
                Assert.All(hits.Where(h => h.Ok), h => Assert.Contains(h.Code, tracked));
            }
        }

        [Fact]
        public void ChanPickScanCountsTheBuyPointsItFinds()
        {
            var watch = new List<string> { "sh600519", "sz000001", "sh600036", "sz300750", "sh601318", "sz000858" };
            // The 60 passed here is the bound the test later checks BarsAgo against.
            var res = ChanPickScan.Scan(ChanPickScan.ScopeWatch, "自选", watch, 60, true, true, true, false, true,
                ChanEngine.XiaHongShuChan, new ChanPickScan.StopFlag(), null);
            Assert.NotEmpty(res.Points);
            Assert.Equal(res.Points.Count(h => h.Kind == SignalKind.Buy1), res.B1);
            Assert.All(res.Points, h => Assert.InRange(h.BarsAgo, 0, 60));
            ChanPickScan.SortByEase(res.Points);
            // After SortByEase, BarsAgo must never decrease from one point to the next, so the
            // most recent points come first.
            for (int i = 1; i < res.Points.Count; i++) Assert.True(res.Points[i - 1].BarsAgo <= res.Points[i].BarsAgo);
        }

        [Fact]
        public void StartupScanHitsPassItsThresholdsAndAreRecorded()
        {
            // The codes of the limit-up pool are the input for the startup scan.
            var codes = LimitUpPool.Fetch(DateTime.MinValue, false).Items.Select(i => i.Code).ToList();
            var hits = StartupScan.Run(codes, null, null, new ChanPickScan.StopFlag());
            Assert.NotEmpty(hits);
            Assert.All(hits, h => Assert.True(h.VolRatio >= StartupScan.VolMin && h.Amp >= StartupScan.AmpMin));
            StartupScan.SaveResult(hits);
            // 面板的「扫描失败」口径：这一轮没票、又从没出过票
            Assert.Equal(hits.Count == 0, IterSweepStatus.IsTotallyOffline(hits.Count > 0, IterSweepStatus.EverHadResult("启动监控")));
        }

        [Fact]
        public void PtPickScanKeepsItsPatternRules()
        {
            var hits = PtPickScan.Run(null, null, new PtPickScan.StopFlag());
            Assert.All(hits, h => { Assert.True(h.Zt100 >= 2); Assert.InRange(h.ZtBarsAgo, 0, 6); });
            string day = "2021-03-02";
            // The saved PT row has 16 columns with the note last. In the view the note is at index
            // 17 and index 15 shows "-", so the view's column order differs from the stored order.
            ScanHistory.SaveRows(day, "PT", new List<string[]> { new[] { "sh600000", "浦发银行", "10.00", "+1.00", "120", "3", "80%", "+5.0", "02-24", "4", "3", "-", "-", "-", "10:05", "【PT量化弱转强】" } });
            using (var panel = new ScanPanel(new AppConfig(), null))
            {
                Call(panel, "ShowPtHistory", day);   // 【历史回看】
                var it = Field<ListView>(panel, "_lvPt").Items.Cast<ListViewItem>().Single();
                Assert.Equal("【PT量化弱转强】", it.SubItems[17].Text);   // 说明
                Assert.Equal("-", it.SubItems[15].Text);                 // 换手
            }
        }
    }
}
