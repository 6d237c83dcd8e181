using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;
using static ChanAlert.Tests.WinUi;

namespace ChanAlert.Tests
{
    /// <summary>每个窗口做它的那件事：开窗、点它自己的按钮，数据来自替身。</summary>
    [Collection("standin")]
    public class FormsTests
    {
        readonly StandInFixture _fx;
        public FormsTests(StandInFixture fx) { _fx = fx; }

        static AppConfig Cfg()
        {
            var c = new AppConfig();
            c.Items.Add(new WatchItem { Code = "sh600519", Name = "贵州茅台" });
            c.Items.Add(new WatchItem { Code = "sz000001", Name = "平安银行" });
            return c;
        }

        static Form Host(Control c)
        {
            // Disposing the returned form also disposes the hosted control.
            var f = new Form { Width = 1200, Height = 600 };
            f.Controls.Add(c);
            f.Show();
            return f;
        }

        [Fact]
        public void ChartFormLoadsAStockAndHoldsItsChanResult()
        {
            using (var f = new ChartForm("600519", "贵州茅台", Cfg(), Period.Day))
            {
                f.Show();
                // The message is shown if loading never finishes or yields no result.
                Assert.True(Pump(() => !f.IsLoading && f.Result != null), "图没加载出来");
                var want = StandIn.Market.Shared.Daily("sh600519");
                Assert.Equal(want.Last().Close, f.Bars.Last().Close, 2);
                // The result must keep the very list the form holds, not a copy.
                Assert.Same(f.Bars, f.Result.Bars);
                Assert.NotEmpty(f.Result.Bis);
                Assert.NotEmpty(f.Result.Zss);
                All<ToolStrip>(f).SelectMany(t => t.Items.OfType<ToolStripComboBox>()).First().Text = "1";   // 正敲 100 时先是 1 根
                var panel = All(f).First(c => c.GetType().Name == "ChartPanel");
                // Painting the chart into a bitmap with the one-bar setting passes as long as
                // drawing does not throw; nothing is asserted on the pixels.
                using (var bmp = new System.Drawing.Bitmap(panel.Width, panel.Height)) panel.DrawToBitmap(bmp, panel.ClientRectangle);
            }
        }

        [Fact]
        public void CheckupFormScoresTheStock()
        {
            using (var f = new CheckupForm("sh600519", "贵州茅台", new List<WatchItem>(), Cfg()))
            {
                f.Show();
                var lv = All<ListView>(f).First();
                Assert.True(Pump(() => lv.Items.Count > 0), "体检没出来");
                var total = lv.Items.Cast<ListViewItem>().First(x => x.Text == "总分");
                // The total row's second column reads as a score out of 100, e.g. "72 / 100".
                Assert.EndsWith("/ 100", total.SubItems[1].Text);
                Assert.Contains(lv.Items.Cast<ListViewItem>(), x => x.Text == "日线");
            }
        }

        [Fact]
        public void HoldingsAddedAndRecodedThroughHoldEditFormLandInHoldings()
        {
            Holdings.SetPath(Path.Combine(_fx.Home, "holdings.csv"));
            // Saving an empty list first means Single() below sees only what the dialog added.
            Holdings.Save(new List<Holdings.Item>());
            var panel = new HoldPanel(Cfg(), null);
            using (Host(panel))
            {
                panel.OnEnter();
                WhenOpen<HoldEditForm>(d =>
                {
                    var tb = All<TextBox>(d).ToList();   // 代码 名称 成本 数量 止损 目标1 目标2 备注
                    // Only code, cost and quantity are typed. Stop and targets come from the
                    // button on the next line.
                    tb[0].Text = "600036"; tb[2].Text = "40.5"; tb[3].Text = "1000";
                    Click(d, "按成本填止损/目标");
                    Click(d, "保存");
                });
                Click(panel, "添加持仓");
                var it = Holdings.Load().Single();
                // The bare 600036 is saved with its sh prefix.
                Assert.Equal("sh600036", it.Code);
                Assert.Equal(40.5, it.Cost);
                Assert.Equal(1000, it.Qty);
                // The stop must equal what SuggestStop gives for cost 40.5 with 5.
                Assert.Equal(Holdings.SuggestStop(40.5, 5), it.StopPrice);

                // 改代码：原来那条摘掉，只剩新的
                var lv = All<ListView>(panel).First();
                // The row text starts with the code; holding rows carry a " *" suffix, as the next
                // test shows.
                lv.Items.Cast<ListViewItem>().First(x => x.Text.StartsWith("sh600036")).Selected = true;
                WhenOpen<HoldEditForm>(d => { All<TextBox>(d).First().Text = "sh600000"; Click(d, "保存"); });
                DoubleClick(lv);
                // Changing the code removes the old holding rather than adding a second one, and
                // the cost of 40.5 carries over.
                Assert.Equal(new[] { "sh600000" }, Holdings.Load().Select(x => x.Code).ToArray());
                Assert.Equal(40.5, Holdings.Load()[0].Cost);
            }
        }

        [Fact]
        public void HoldPanelKeepsTheOrderRowsAreDraggedInto()
        {
            Holdings.SetPath(Path.Combine(_fx.Home, "holdings.csv"));
            Holdings.Save(new List<Holdings.Item> { new Holdings.Item { Code = "sh600036", Name = "招商银行", Cost = 40, Qty = 100 } });
            var cfg = Cfg();
            var panel = new HoldPanel(cfg, null);
            using (Host(panel))
            {
                panel.OnEnter();
                var lv = All<ListView>(panel).First();
                // Watch items come first; the holding not in the watch list is appended and marked
                // with " *".
                Assert.Equal(new[] { "sh600519", "sz000001", "sh600036 *" }, lv.Items.Cast<ListViewItem>().Select(x => x.Text).ToArray());
                // 把最后一行拖到第一行的上半截
                var top = lv.PointToScreen(new System.Drawing.Point(10, lv.Items[0].Bounds.Top + 2));
                // OnDragDrop is protected and is invoked through reflection. The drop point is 2
                // pixels below the top of row 0, in screen coordinates, and carries row 2 as the
                // dragged item.
                typeof(Control).GetMethod("OnDragDrop", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(lv, new object[] { new DragEventArgs(new DataObject(lv.Items[2]), 0, top.X, top.Y, DragDropEffects.Move, DragDropEffects.Move) });
                // The new order is saved by bare code, without the " *" mark, as a comma-separated
                // list.
                Assert.Equal("sh600036,sh600519,sz000001", cfg.HoldOrder);
                panel.Rebuild();
                // Rebuild must honour the saved order.
                Assert.Equal("sh600036 *", lv.Items[0].Text);
            }
        }

        [Fact]
        public void FilterBarSavesEachTickAndTellsWhichKindChanged()
        {
            var cfg = Cfg();
            int periods = 0, signals = 0;
            // The two callbacks count period changes and signal changes separately.
            var bar = new FilterBar(cfg, () => periods++, () => signals++);
            using (Host(bar))
            {
                var boxes = All<CheckBox>(bar).ToList();
                boxes.First(b => b.Text == "60分").Checked = true;
                // Each tick saves at once, in the fixed order 5,15,30,60,D,W rather than click
                // order, and fires the period callback once.
                Assert.Equal("5,15,30,60,D,W", cfg.ShowPeriods);
                Assert.Equal(1, periods);
                boxes.First(b => b.Text == "一买").Checked = false;
                Assert.False(cfg.IsSignalShown(ChanAlert.Core.SignalKind.Buy1));
                Assert.Equal(1, signals);
                Click(bar, "全不选");
                Assert.Equal("", cfg.ShowPeriods);
                Assert.Equal("", cfg.ShowSignals);
                // 全不选 clears both lists; the period callback rises to 2, and the signal count is
                // not checked after it.
                Assert.Equal(2, periods);
            }
        }

        [Fact]
        public void FilterFormAppliesTheTicksOnOk()
        {
            var cfg = Cfg();
            using (var f = new FilterForm(cfg))
            {
                f.Show();
                Click(f, "全不选");
                All<CheckBox>(f).First(b => b.Text == "日线").Checked = true;
                Click(f, "确定");
                // With every box cleared and only 日线 ticked, OK saves "D" for periods and nothing
                // for signals.
                Assert.Equal("D", cfg.ShowPeriods);
                Assert.Equal("", cfg.ShowSignals);
            }
        }

        [Fact]
        public void PushFormSavesTheChannelSettings()
        {
            var cfg = Cfg();
            using (var f = new PushForm(cfg))
            {
                f.Show();
                All<NumericUpDown>(f).First().Value = 120;
                All<CheckBox>(f).First().Checked = true;
                Click(f, "保存");
                // From this config the channel is saved as "off". The first number box becomes
                // PushMergeSec and the first check box becomes PushOnlyBuy.
                Assert.Equal("off", cfg.PushChannel);
                Assert.Equal(120, cfg.PushMergeSec);
                Assert.True(cfg.PushOnlyBuy);
            }
        }

        [Fact]
        public void BoardFormRanksSectorsAndItsButtonShowsTheirWinRates()
        {
            using (var f = new BoardForm(Cfg()))
            {
                f.Show();
                var lv = All<ListView>(f).First();
                Assert.True(Pump(() => lv.Items.Count > 0), "板块没取到");
                Assert.Equal(StandIn.Universe.Industries.Length, lv.Items.Count);
                ListView bt = null;
                WhenOpen<BtForm>(d =>
                {
                    // bt is captured inside the handler because the dialog is closed before Click
                    // returns.
                    bt = All<ListView>(d).First();
                    Pump(() => bt.Items.Count > 0);
                    d.Close();
                });
                Click(f, "历史胜率");
                // 替身里有日线的行业 ETF 都回测出了入选次数和胜率，取不到的留空
                var rows = bt.Items.Cast<ListViewItem>().ToList();
                // Rows with a selection count in column 2 are the ones the backtest finished.
                var done = rows.Where(r => r.SubItems[2].Text.Length > 0).ToList();
                Assert.Contains(done, r => r.SubItems[1].Text.StartsWith("sh512880"));
                Assert.All(done, r => Assert.EndsWith("%", r.SubItems[3].Text));
                // Every row not marked 取不到 in column 8 must be a finished row, so the two counts
                // match.
                Assert.Equal(done.Count, rows.Count(r => !r.SubItems[8].Text.StartsWith("取不到")));

                // 接口回了一张错误页（不是 JSON）：提示抓取失败，程序不倒，还能再点刷新
                StandIn.Http.Route("errpage", "/", r => r.Text("<html>502 Bad Gateway</html>", "text/html"));
                string baseUrl = Environment.GetEnvironmentVariable("CHANALERT_HTTP_BASE");
                Environment.SetEnvironmentVariable("CHANALERT_HTTP_BASE", StandIn.Host.HttpBase + "/errpage");
                try
                {
                    // Reload is private and is invoked through reflection. It sets the label to
                    // 正在抓取 first, which is how it is found on the next line.
                    typeof(BoardForm).GetMethod("Reload", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, null);
                    var info = All<Label>(f).First(l => l.Text.StartsWith("正在抓取"));
                    // The label text is passed as the message so a timeout shows what the form
                    // reported instead.
                    Assert.True(Pump(() => info.Text.StartsWith("抓取失败：返回结构异常"), 30), info.Text);
                }
                finally { Environment.SetEnvironmentVariable("CHANALERT_HTTP_BASE", baseUrl); }
            }
        }

        [Fact]
        public void GuruPanelListsCombosAndOpensOnesHoldings()
        {
            var panel = new EmGuruPanel();
            using (Host(panel))
            {
                var lv = All<ListView>(panel).First();
                Assert.True(Pump(() => lv.Items.Count > 0), "收益榜没取到");
                Assert.Equal(50, lv.Items.Count);
                // Column 3 holds the return rate as a plain number, and the 50 combos must be
                // ranked from highest down.
                var rates = lv.Items.Cast<ListViewItem>().Select(x => double.Parse(x.SubItems[3].Text)).ToList();
                Assert.Equal(rates.OrderByDescending(x => x).ToList(), rates);
                lv.Items[0].Selected = true;
                DoubleClick(lv);
                Assert.True(Pump(() => Application.OpenForms.OfType<GuruHoldForm>().Any()), "持仓窗口没开");
                using (var g = Application.OpenForms.OfType<GuruHoldForm>().First())
                {
                    // The holdings window's title carries the combo name from column 1 of the
                    // double-clicked row.
                    Assert.Contains(lv.Items[0].SubItems[1].Text, g.Text);
                    Assert.True(All<ListView>(g).All(x => x.Items.Count > 0));
                }
            }
        }

        [Fact]
        public void ReviewFormCountsEachDaysLimitUps()
        {
            using (var f = new ReviewForm())
            {
                f.Show();
                Click(f, "开始复盘");
                // The list is picked by its first column heading 日期, since the form has more than
                // one list.
                var lv = All<ListView>(f).First(x => x.Columns[0].Text == "日期");
                Assert.True(Pump(() => lv.Items.Count == 10), "复盘没出来");
                var day = StandIn.Market.Shared.LatestDay(StandIn.Kind.Stock);
                var last = lv.Items[9];
                // The last of the 10 rows is the latest stock trading day in MM-dd form.
                Assert.Equal(day.ToString("MM-dd"), last.Text);
                Assert.Equal(StandIn.Market.Shared.LimitList(day, false).Count.ToString(), last.SubItems[1].Text);
            }
        }

        [Fact]
        public void CatalogFormCollectsTickedAndTypedCodes()
        {
            using (var f = new CatalogForm(Cfg()))
            {
                f.Show();
                var list = All<CheckedListBox>(f).First();
                // The futures item nf_AU0 is found by type and code, not by its position in the
                // list.
                int au = list.Items.Cast<object>().ToList().FindIndex(x => x is Instrument.Item && ((Instrument.Item)x).Code == "nf_AU0");
                list.SetItemChecked(au, true);
                All<TextBox>(f).First().Text = "600000, XYZ";
                Click(f, "添加");
                Assert.Equal(new[] { "nf_AU0", "sh600000" }, f.Selected.Select(w => w.Code).ToArray());
                Assert.Equal("浦发银行", f.Selected[1].Name);
                // XYZ resolves to nothing and is named in the report instead of being added.
                Assert.Contains("XYZ", f.Report);
            }
        }

        [Fact]
        public void SignalPerformanceFormTalliesTheWatchList()
        {
            using (var f = new SignalPerformanceForm(Cfg()))
            {
                f.Show();
                Click(f, "重新统计");
                var lv = All<ListView>(f).First();
                Assert.True(Pump(() => lv.Items.Count > 0), "没统计出来");
                // At least one row must have a non-zero count in column 3.
                Assert.Contains(lv.Items.Cast<ListViewItem>(), r => r.SubItems[3].Text != "0");
            }
        }

        [Fact]
        public void UsScanPanelFindsSignalsInTheUsList()
        {
            var panel = new UsScanPanel(Cfg());
            using (Host(panel))
            {
                All<NumericUpDown>(panel).First().Value = 50;
                All<CheckBox>(panel).First().Checked = false;
                Click(panel, "开始扫描");
                var lv = All<ListView>(panel).First();
                // The scan counts as working once any row appears.
                Assert.True(Pump(() => lv.Items.Count > 0), "没扫出来");
            }
        }

        [Fact]
        public void UsageFormCountsTheSignalLog()
        {
            string log = Path.Combine(_fx.Home, "signals-usage.csv");
            // The header is followed by two records: one from two days ago and one from now.
            File.WriteAllLines(log, new[] {
                "记录时间,代码,名称,周期,信号,价格,说明,K线时间,共振",
                DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm") + ",sh600519,贵州茅台,日线,一买,1600,x,x,是",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ",sz000001,平安银行,5分,二卖,12,x,x,否" });
            using (var f = new UsageForm(log, 2))
            {
                f.Show();
                var texts = All<Label>(f).Select(l => l.Text).ToList();
                // The two records lie two days apart, which the form reports as 3 天, and a count
                // label starts with 2 次 for the two rows.
                Assert.Contains("3 天", texts);
                Assert.Contains(texts, t => t.StartsWith("2 次"));
            }
        }
    }
}
