/*
 * UI tests that open the app's forms, press a button by its caption and read what appears, using
 * the WinUi helpers Click, Pump and All. RowsOf is the common path: show the form, click, pump the
 * message loop until a RowsForm with the expected title has rows, then copy every cell's text and
 * close that form. The tests cover the AI question form set up through SettingsForm, the ETF
 * multi-level scan, buy-point replay, tracking of logged signals, hot-money seats and US stock
 * search by Chinese name.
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
using Xunit;
using static ChanAlert.Tests.WinUi;

namespace ChanAlert.Tests
{
    /// <summary>接进窗口的几件事（AI 问答、ETF 缠论、买点回算、信号日志跟踪、游资席位、美股中文名搜索），都从窗口上的按钮跑。</summary>
    [Collection("standin")]
    public class JoinTests
    {
        /// <summary>
        /// The fixture argument is accepted and discarded; nothing in this class uses it.
        /// </summary>
        public JoinTests(StandInFixture fx) { }

        /// <summary>显示 form、按下它上面的按钮，等弹出的结果表，返回各行各列的文字。</summary>
        static List<string[]> RowsOf(Form f, string button, string title)
        {
            f.Show();
            Click(f, button);
            RowsForm r = null;
            // The assignment inside the lambda leaves r holding the matched form. Requiring at
            // least one item keeps the copy below from running on a list that is still empty.
            Pump(() => (r = Application.OpenForms.OfType<RowsForm>().FirstOrDefault(x => x.Text == title)) != null && r.List.Items.Count > 0);
            Assert.NotNull(r);
            // SubItems includes the first column, so index 0 of each array is the first column's
            // text.
            var rows = r.List.Items.Cast<ListViewItem>().Select(it => it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToList();
            r.Close();
            return rows;
        }

        static AppConfig Watch(params string[] codes)
        {
            // ShowPeriods "30,D" limits the work to 30-minute and daily, which is why the replay
            // test expects exactly those two periods per code. Each code also serves as its own
            // name.
            var cfg = new AppConfig { ShowPeriods = "30,D" };
            foreach (var c in codes) cfg.Items.Add(new WatchItem { Code = c, Name = c });
            return cfg;
        }

        [Fact]
        public void AiFormSendsItsNarrativeToTheModelPickedInSettingsAndShowsTheAnswer()
        {
            var cfg = new AppConfig();
            using (var s = new SettingsForm(cfg))
            {
                s.Show();
                // The ComboBox and the empty TextBox are found by the form's control order, so
                // reordering SettingsForm controls breaks these lookups.
                All(s).OfType<ComboBox>().First().SelectedIndex = 3;   // DeepSeek 预设：填地址和模型名
                // Single needs exactly one empty text box at this point, and the key is typed into
                // it.
                All(s).OfType<TextBox>().Single(t => t.Text == "").Text = "sk-test";
                Click(s, "确定");
            }
            // Choosing the preset must already have filled in the model name by the time 确定 writes
            // it into cfg.
            Assert.Equal("deepseek-chat", cfg.AiModel);
            using (var f = new AiForm("sh600519", "贵州茅台", cfg, Period.Day))
            {
                f.Show();
                var body = All(f).OfType<TextBox>().Single();
                // The narrative appears after Show, so the test waits for text before asking.
                Pump(() => body.Text.Length > 0);
                Click(f, "问 AI");
                Pump(() => body.Text.Contains("【简要分析】"));
                // The expected answer starts by naming exactly one code, sh600519, which is the
                // form's own stock.
                Assert.Contains("【简要分析】涉及 1 个代码（sh600519）", body.Text);
            }
        }

        [Fact]
        public void BoardFormScansItsEtfsOnSeveralLevels()
        {
            using (var f = new BoardForm(new AppConfig()))
            {
                f.Show();
                // The board list must load before ETF缠论 is pressed.
                Pump(() => All(f).OfType<ListView>().First().Items.Count > 0);
                var rows = RowsOf(f, "ETF缠论", "ETF 多级别缠论 / 趋势");
                var consumer = rows.Single(r => r[0] == "sz159928");
                // Column 2 must hold a value, not the dash placeholder. Column 9 holds
                // space-separated label:value pairs, and the labels must be 30分, 日线, 周线 in that
                // order.
                Assert.NotEqual("—", consumer[2]);
                Assert.Equal(new[] { "30分", "日线", "周线" }, consumer[9].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(':')[0]));
            }
        }

        [Fact]
        public void SignalPerformanceFormReplaysEachWatchedStocksEarliestBuyOnEachPeriod()
        {
            using (var f = new SignalPerformanceForm(Watch("sh600519", "sz000001")))
            {
                var rows = RowsOf(f, "买点回算", "监控股近 20 天买点回算");
                // Two codes times two periods gives four rows. Sorting the joined code and period
                // text makes the check ignore row order.
                Assert.Equal(new[] { "sh600519 30分", "sh600519 日线", "sz000001 30分", "sz000001 日线" }, rows.Select(r => r[0] + " " + r[2]).OrderBy(x => x));
            }
        }

        [Fact]
        public void SignalPerformanceFormTracksTheLoggedSignalsAgainstTheLatestClose()
        {
            // The log is written to signals.csv under BaseDir, the file the form reads, and it is
            // deleted in finally.
            string csv = Path.Combine(AppConfig.BaseDir(), "signals.csv");
            var log = new AlertManager { LogPath = csv };
            double close = MarketData.GetKline("sh600519", Period.Day, 60).Last().Close;
            // Both entries are priced at close/1.1, so the latest close is 10% above them: (close
            // − close/1.1)/(close/1.1) = 0.1. The last assert therefore expects +10% for the buy
            // and −10% for the sell.
            log.Log("sh600519", "贵州茅台", SignalKind.Buy1, "日线", DateTime.Now.AddDays(-10), close / 1.1, "", false);
            log.Log("sh600519", "贵州茅台", SignalKind.Sell1, "日线", DateTime.Now.AddDays(-8), close / 1.1, "", false);
            try
            {
                using (var f = new SignalPerformanceForm(Watch("sh600519")))
                {
                    var rows = RowsOf(f, "信号日志跟踪", "信号日志跟踪（signals.csv）");
                    // Columns 3 to 5 are joined: side, then two counts, where the last count is 1
                    // for the buy and 0 for the sell. Ordinal order puts 买 before 卖.
                    Assert.Equal(new[] { "买|1|1", "卖|1|0" }, rows.Select(r => string.Join("|", r[3], r[4], r[5])).OrderBy(x => x, StringComparer.Ordinal));
                    Assert.All(rows, r => Assert.Equal(r[3] == "买" ? 10 : -10, double.Parse(r[6].TrimEnd('%')), 0));
                }
            }
            finally { File.Delete(csv); }
        }

        [Fact]
        public void ReviewFormListsTheHotMoneySeatsOfTheLatestBoardDay()
        {
            using (var f = new ReviewForm())
            {
                var rows = RowsOf(f, "游资席位", "游资席位");
                // Column 2 of every seat row must be a normalized code: sh, sz or bj followed by
                // six digits.
                Assert.All(rows, r => Assert.Matches("^(sh|sz|bj)[0-9]{6}$", r[2]));
            }
        }

        [Fact]
        public void FutuFormFindsAUsStockByItsChineseName()
        {
            using (var f = new FutuForm(new AppConfig()))
            {
                f.Show();
                All(f).OfType<TextBox>().Single().Text = "英伟达";
                using (var t = new System.Windows.Forms.Timer { Interval = 2000 })   // 认不出代码时的提示框别把测试卡住
                {
                    // On each tick, any form titled 代码不对 is closed, so Click returns even if a
                    // modal prompt opens.
                    t.Tick += delegate { foreach (var m in Application.OpenForms.OfType<Form>().Where(x => x.Text == "代码不对").ToList()) m.Close(); };
                    t.Start();
                    Click(f, "查看");
                }
                var lv = All(f).OfType<ListView>().Single();
                Pump(() => lv.Items.Count > 0);
                // The header label must start with the Chinese name followed by the resolved
                // ticker NVDA.
                Assert.Contains(All(f).OfType<Label>(), l => l.Text.StartsWith("英伟达  NVDA"));
            }
        }
    }
}
