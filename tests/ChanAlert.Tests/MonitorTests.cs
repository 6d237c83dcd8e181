/*
 * Tests of the monitoring side. They cover ChanMonitor turning watched codes into per-period
 * results and reporting each signal key once, even across a new monitor, the MainForm.ShouldPush
 * rules, Push.Send through serverchan, TdxWatchSync against a zxg block file, HoldMonitor stop
 * alerts, the market overview counts and the main form's tabs. Files are written under the
 * fixture's Home directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standin")]
    public class MonitorTests
    {
        readonly StandInFixture _fx;
        public MonitorTests(StandInFixture fx) { _fx = fx; }

        [Fact]
        public void Monitor_turns_standin_series_into_states_and_reports_each_signal_once()
        {
            // The file is removed first so the first Refresh reports every signal; the last assert
            // shows the record outlives the monitor.
            File.Delete(Path.Combine(_fx.Home, "alerted_keys.txt"));
            // A very large AlertWithinBars lets signals of any age count, so every signal in the
            // results should appear as a hit.
            var cfg = new AppConfig { ShowPeriods = "30,D", AlertWithinBars = 100000 };
            cfg.Items.Add(new WatchItem { Code = "sh600519" });
            cfg.Items.Add(new WatchItem { Code = "sz000001" });
            var mon = new ChanMonitor(cfg);

            var hits = mon.Refresh();
            var states = mon.Snapshot();
            Assert.Equal(new[] { "贵州茅台", "平安银行" }, states.Select(s => s.Item.Name));   // 名称从行情补上
            Assert.All(states, s => Assert.Equal(new[] { Period.M30, Period.Day }, s.Results.Keys.OrderBy(p => p).ToArray()));
            var keys = states.SelectMany(s => s.Results.Values.SelectMany(r => r.Signals)).Select(s => s.Key).Distinct();
            Assert.NotEmpty(hits);
            // The hits must cover the distinct signal keys across both codes and both periods,
            // each key exactly once.
            Assert.Equal(keys.OrderBy(k => k), hits.Select(h => h.Signal.Key).OrderBy(k => k));
            Assert.Empty(mon.Refresh());
            Assert.Empty(new ChanMonitor(cfg).Refresh());   // 重启后也不重报
        }

        [Fact]
        public void Push_rules_follow_the_watch_item_period_signal_and_only_buy()
        {
            var cfg = new AppConfig { ShowPeriods = "5,D", ShowSignals = "B1,S1" };
            // push builds a minimal Hit that carries only the phone flag, the period and the
            // signal kind.
            Func<bool, Period, SignalKind, bool> push = (phone, p, k) => MainForm.ShouldPush(cfg, new ChanMonitor.Hit
            { State = new StockState { Item = new WatchItem { PushPhone = phone } }, Period = p, Signal = new Signal { Kind = k } });
            Assert.True(push(true, Period.M5, SignalKind.Buy1));
            Assert.True(push(true, Period.Day, SignalKind.Sell1));
            Assert.False(push(false, Period.M5, SignalKind.Buy1));
            // M30 is not in ShowPeriods "5,D", and Buy2 is not in ShowSignals, so both are refused
            // even with the phone flag on.
            Assert.False(push(true, Period.M30, SignalKind.Buy1));
            Assert.False(push(true, Period.M5, SignalKind.Buy2));
            // PushOnlyBuy then blocks the sell that passed before, while buys still go out.
            cfg.PushOnlyBuy = true;
            Assert.False(push(true, Period.Day, SignalKind.Sell1));
            Assert.True(push(true, Period.Day, SignalKind.Buy1));
        }

        [Fact]
        public void Push_reaches_the_standin_and_takes_serverchan_success()
        {
            // A random suffix makes the title unique, so finding it in the pushes log proves this
            // send arrived. err is the failure text shown if Send returns false.
            string title = "天枢测试 " + Guid.NewGuid().ToString("N").Substring(0, 6), err;
            Assert.True(Push.Send(new AppConfig { PushChannel = "serverchan", PushToken = "SCT1" }, title, "正文", out err), err);
            Assert.Contains(title, File.ReadAllText(StandIn.Pushes.LogPath()));
        }

        [Fact]
        public void Tdx_sync_follows_zxg_but_keeps_codes_it_did_not_add()
        {
            string dir = Path.Combine(_fx.Home, "tdx-sync");
            Directory.CreateDirectory(Path.Combine(dir, "T0002", "blocknew"));
            string zxg = TdxBlockWriter.ZxgPath(dir);
            var cfg = new AppConfig { TdxDir = dir };
            cfg.Items.Add(new WatchItem { Code = "sz300750" });
            Func<IEnumerable<string>> codes = () => cfg.Items.Select(i => i.Code);
            var sync = new TdxWatchSync();

            // Each zxg line is a market digit followed by six digits: 1 maps to sh and 0 to sz, as
            // the codes after the run show.
            File.WriteAllText(zxg, "1600519\r\n0000001\r\n0300750\r\n");
            Assert.True(sync.Run(cfg));
            // sz300750 was already watched and stays first; the two new codes are appended in file
            // order.
            Assert.Equal(new[] { "sz300750", "sh600519", "sz000001" }, codes());
            File.WriteAllText(zxg, "1600519\r\n");
            Assert.True(sync.Run(cfg));
            // Removing 0000001 from zxg drops sz000001, which the sync had added.
            Assert.Equal(new[] { "sz300750", "sh600519" }, codes());
            File.WriteAllText(zxg, "");
            Assert.False(sync.Run(cfg));                    // 读到空的一轮不算数
            // A second empty read is accepted. The codes the sync added are then removed, while
            // sz300750, added by hand, stays.
            Assert.True(sync.Run(cfg));
            Assert.Equal(new[] { "sz300750" }, codes());
        }

        [Fact]
        public void Hold_monitor_fires_a_stop_once_a_day()
        {
            Holdings.SetPath(Path.Combine(_fx.Home, "holdings-test.csv"));
            // A stop price of 99999 is above the price, so the stop must trigger.
            Holdings.Save(new List<Holdings.Item> { new Holdings.Item { Code = "sh600519", Name = "贵州茅台", StopPrice = 99999 } });
            var pushes = new List<string>();
            var done = new AutoResetEvent(false);
            // StatusSink sets the event, so the loop waits for each CheckNow to report instead of
            // sleeping a fixed time.
            var hm = new HoldMonitor(new AppConfig()) { PushSink = (t, b) => pushes.Add(t), StatusSink = s => done.Set() };
            // Two checks in a row must still produce one alert on an open day, which is the
            // once-a-day rule.
            for (int i = 0; i < 2; i++)
            {
                hm.CheckNow();
                Assert.True(done.WaitOne(30000));
                Thread.Sleep(300);
            }
            // 没开市的日子不发止损提醒
            Assert.Equal(MarketData.MarketOpenToday() ? new[] { "⚠ 跌破止损价" } : new string[0], pushes);
        }

        [Fact]
        public void Market_overview_counts_limits_by_board()
        {
            // Every snap has PreClose 10 and amount 1e8, so a price of 11 is +10%, 12 is +20% and
            // 7 is −30%.
            Func<string, double, Tdx7709.Snap> snap = (code, px) => new Tdx7709.Snap { Code = code, PreClose = 10, Price = px, Amount = 1e8 };
            var o = MainForm.Overview(new Dictionary<string, Tdx7709.Snap> {
                { "a", snap("sh600000", 11) },      // 主板 +10%：涨停
                { "b", snap("sz300750", 11) },      // 创业板 +10%：还没到 20% 的板
                { "c", snap("sh688981", 12) },      // 科创板 +20%：涨停
                { "d", snap("bj837092", 7) },       // 北交所 -30%：跌停
                { "e", snap("sz000001", 10) } });
            // Up: a, b, c; down: d; flat: e. Limit-up: a and c; limit-down: d. The total amount is
            // 5×1e8, which is 5 in units of 亿.
            Assert.Equal(new[] { 3, 1, 1, 2, 1, 5 }, new[] { o.UpCount, o.DownCount, o.FlatCount, o.LimitUpCount, o.LimitDownCount, (int)Math.Round(o.TotalAmountYi) });
        }

        [Fact]
        public void Main_form_builds_its_tabs_with_the_scan_panel_locked()
        {
            using (var f = new MainForm())
            {
                // The tab captions are checked in order, so adding or reordering tabs means
                // updating this list.
                var tabs = f.Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "缠论监控", "选股", "持仓", "持仓盯盘", "美股", "大神组合" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                Assert.False(((ScanPanel)tabs.TabPages[1].Controls[0]).Unlocked);   // 替身的授权总是拒绝
                Assert.Equal(4, f.MainMenuStrip.Items.Count);
            }
        }
    }
}
