/*
 * Builds the "筹码集中选股" tab of ScanPanel and runs its scan in the background. The toolbar holds the
 * scan and stop buttons, the filter, top-N and sort controls, and the live-monitor settings, with
 * a status label and a results ListView below it. The scan button calls RunStartupScan, which sets
 * _suBusy, resets the shared _suStop flag and starts a worker thread. That thread calls
 * StartupScan.Run, saves the result and posts back through BeginInvoke to restore the buttons,
 * store _suHits and call FillStartup. Every filter and sort control calls RefillStartup, which
 * redraws from the stored _suHits without scanning again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        // ============================================================
        // 「启动监控」页 —— 筹码集中选股
        // 找当天【放量 + 大振幅】异动的活跃票: 量比>2 且 振幅>8%。
        // 回测: 两个同时满足时, 次日涨停率 16.80% ≈ 基准 6.83% 的 2.46 倍 (z=17.4)。
        // 反过来, 「缩量<0.8」z=-11.1、「获利盘<40%」z=-6.2 —— 实测是【负的】, 所以没放进来。
        // 筹码集中度这一条本身很弱（实测 <12 只有 19.59%/1.06 倍, v1.7.9 重测）。
        // ============================================================

        /// <summary>创建「启动监控」页。</summary>
        private void BuildStartupTab()
        {
            // Every control is built inside one try, and the tab is only added at the end. If
            // anything throws, the error is logged and the tab never appears, instead of showing a
            // half-built toolbar.
            try
            {
                // The toolbar is 64 pixels high, which fits two rows. The controls sit at Top 7 to
                // 12 and the hint label sits at Top 44.
                Panel bar = new Panel();
                bar.Dock = DockStyle.Top;
                bar.Height = 64;
                bar.BackColor = Color.FromArgb(248, 248, 250);

                _btnSuScan = new Button();
                _btnSuScan.Text = "扫描启动";
                _btnSuScan.Left = 8; _btnSuScan.Top = 7; _btnSuScan.Width = 88; _btnSuScan.Height = 26;
                _btnSuScan.FlatStyle = FlatStyle.System;
                // The scan button only starts a run. RunStartupScan itself rejects a second click
                // while _suBusy is set.
                _btnSuScan.Click += delegate { RunStartupScan(); };
                bar.Controls.Add(_btnSuScan);

                _btnSuStop = new Button();
                _btnSuStop.Text = "停止";
                _btnSuStop.Left = 100; _btnSuStop.Top = 7; _btnSuStop.Width = 58; _btnSuStop.Height = 26;
                _btnSuStop.FlatStyle = FlatStyle.System;
                _btnSuStop.Enabled = false;
                // The stop click does nothing unless a scan is running. It only signals the shared
                // flag, and the worker thread ends the scan. The button disables itself so the
                // flag is not signalled twice, and the completion callback in RunStartupScan
                // re-enables the scan button.
                _btnSuStop.Click += delegate { if (!_suBusy) return; if (_suStop != null) _suStop.Stop(); _btnSuStop.Enabled = false; if (_lblSuStatus != null) _lblSuStatus.Text = "正在停止 ..."; };
                bar.Controls.Add(_btnSuStop);
                // The flag is created here so the stop handler always has an object to signal.
                // RunStartupScan creates it as well if it is still null.
                if (_suStop == null) _suStop = new ChanPickScan.StopFlag();
                _chkSuNoLimit = new CheckBox();
                _chkSuNoLimit.Text = "排除今日已涨停";
                _chkSuNoLimit.Left = 174; _chkSuNoLimit.Top = 11; _chkSuNoLimit.AutoSize = true;
                // The initial value is set before the CheckedChanged handler is attached, so
                // building the tab does not trigger a RefillStartup before any hits exist. The
                // same order is used for the other filter and sort controls below.
                _chkSuNoLimit.Checked = true;
                // Toggling this filter only re-runs FillStartup on the hits already stored; it
                // does not start a new scan.
                _chkSuNoLimit.CheckedChanged += delegate { RefillStartup(); };
                bar.Controls.Add(_chkSuNoLimit);

                _chkSuAboveCost = new CheckBox();
                _chkSuAboveCost.Text = "只看站上平均成本";
                _chkSuAboveCost.Left = 292; _chkSuAboveCost.Top = 11; _chkSuAboveCost.AutoSize = true;
                _chkSuAboveCost.Checked = false;
                _chkSuAboveCost.CheckedChanged += delegate { RefillStartup(); };
                bar.Controls.Add(_chkSuAboveCost);

                Label lcT = new Label(); lcT.Text = "只看前"; lcT.Left = 428; lcT.Top = 12; lcT.AutoSize = true; lcT.ForeColor = Color.FromArgb(90, 90, 95); bar.Controls.Add(lcT);
                // The range is 0 to 500 with a default of 20. The label next to it says 0 means
                // show everything.
                _nSuTopN = new NumericUpDown();
                // 只看前N只: 先全部, 再从头截N只。
                _nSuTopN.Left = 478; _nSuTopN.Top = 9; _nSuTopN.Width = 52;
                _nSuTopN.Minimum = 0; _nSuTopN.Maximum = 500; _nSuTopN.Value = 20;
                _nSuTopN.ValueChanged += delegate { RefillStartup(); };
                bar.Controls.Add(_nSuTopN);
                Label lcT2 = new Label(); lcT2.Text = "只（0=全部）"; lcT2.Left = 536; lcT2.Top = 12; lcT2.AutoSize = true; lcT2.ForeColor = Color.FromArgb(90, 90, 95); bar.Controls.Add(lcT2);
                // 筹码集中度 筛选项
                Label lcC = new Label(); lcC.Text = "集中度"; lcC.Left = 620; lcC.Top = 12; lcC.AutoSize = true; lcC.ForeColor = Color.FromArgb(90, 90, 95); bar.Controls.Add(lcC);
                // DropDownList stops the user from typing free text, so SelectedIndex always stays
                // on one of the four modes. Index 0 means no concentration filter.
                _cbSuConc = new ComboBox();
                _cbSuConc.DropDownStyle = ComboBoxStyle.DropDownList;
                _cbSuConc.Left = 674; _cbSuConc.Top = 9; _cbSuConc.Width = 96;
                _cbSuConc.Items.Add("不筛");
                _cbSuConc.Items.Add("近4天有过 <");
                _cbSuConc.Items.Add("今天 <");
                _cbSuConc.Items.Add("集中度 >");
                _cbSuConc.SelectedIndex = 0;
                _cbSuConc.SelectedIndexChanged += delegate { RefillStartup(); };
                bar.Controls.Add(_cbSuConc);
                // This is the concentration threshold used by the mode chosen in _cbSuConc. It is
                // limited to whole numbers from 1 to 99, and any change refills the list straight
                // away.
                _nSuConc = new NumericUpDown();
                _nSuConc.Left = 774; _nSuConc.Top = 9; _nSuConc.Width = 52;
                _nSuConc.Minimum = 1; _nSuConc.Maximum = 99; _nSuConc.DecimalPlaces = 0;
                _nSuConc.Value = 12;  // v1.7.9: 算法修成归一化口径后, 默认这条线从 15 → 12。
                _nSuConc.ValueChanged += delegate { RefillStartup(); };
                bar.Controls.Add(_nSuConc);
                Label lcS = new Label(); lcS.Text = "排序"; lcS.Left = 832; lcS.Top = 12; lcS.AutoSize = true; lcS.ForeColor = Color.FromArgb(90, 90, 95); bar.Controls.Add(lcS);
                // The sort mode also decides which rows survive the top-N cut. The sort tooltip
                // states that the first N rows are taken in whichever order is selected.
                _cbSuSort = new ComboBox();
                _cbSuSort.DropDownStyle = ComboBoxStyle.DropDownList;
                _cbSuSort.Left = 872; _cbSuSort.Top = 9; _cbSuSort.Width = 116;
                _cbSuSort.Items.Add("触发日 ↓ 新→旧");
                _cbSuSort.Items.Add("复合强度 ↓");
                _cbSuSort.Items.Add("次日涨停率 ↓");
                _cbSuSort.Items.Add("评分 ↓");
                _cbSuSort.Items.Add("触发日 ↑ 旧→新");
                _cbSuSort.SelectedIndex = 0;
                _cbSuSort.SelectedIndexChanged += delegate { RefillStartup(); };
                bar.Controls.Add(_cbSuSort);
                // The ToolTip only describes the sort modes. Its composite-strength formula is
                // text shown to the user, and the sorting itself is done by the fill code.
                ToolTip tpSort = new ToolTip();
                tpSort.SetToolTip(_cbSuSort,
                    "这一页按什么排序。\r\n\r\n" +
                    "★ 触发日 = 【近4天里集中度最低的那一天】, 也就是这条信号是哪天冒出来的。\r\n" +
                    "   默认【新→旧】: 最近刚触发的排最上面, 一眼看出哪个是今天的。\r\n" +
                    "   注: 触发日为空的行（筹码算不出的）一律沉到最底下。\r\n\r\n" +
                    "★ 复合强度 = 次日涨停率 + 评分×0.12。\r\n" +
                    "   为什么不直接按「次日涨停率」排: 那一列只由（量能档 × 振幅档）决定,\r\n" +
                    "   同一格的票数值完全一样（89 只全挤在 15.6% 和 17.4% 两档）—— 排了等于没排。\r\n" +
                    "   评分才有区分度, 拿它加权才分得开。\r\n\r\n" +
                    "★ 四种排法的差别:\r\n" +
                    "   触发日↓   —— 看「今天新冒出来的有哪些」（默认）\r\n" +
                    "   复合强度↓ —— 看「综合最强的有哪些」\r\n" +
                    "   次日涨停率↓ —— 只看量能+振幅那一格的历史概率\r\n" +
                    "   评分↓     —— 只看形态分\r\n\r\n" +
                    "★ 不管怎么排, 【只看前 N 只】都是在这个顺序上截前 N 个。");

                // Checking or unchecking this box hands control to SuLiveToggle, which watches the
                // rows currently in the list.
                _chkSuLive = new CheckBox();
                _chkSuLive.Text = "盘中监控";
                _chkSuLive.Left = 996; _chkSuLive.Top = 10; _chkSuLive.Width = 90;
                _chkSuLive.Checked = false;
                _chkSuLive.CheckedChanged += delegate { SuLiveToggle(); };
                bar.Controls.Add(_chkSuLive);

                Label lbSec = new Label(); lbSec.Text = "每"; lbSec.Left = 1088; lbSec.Top = 12; lbSec.AutoSize = true; lbSec.ForeColor = Color.FromArgb(90, 90, 95); bar.Controls.Add(lbSec);
                // The refresh interval is limited to 5 to 600 seconds. Its starting value comes
                // from WarmMinute.
                _nSuLiveSec = new NumericUpDown();
                _nSuLiveSec.Left = 1108; _nSuLiveSec.Top = 9; _nSuLiveSec.Width = 50;
                _nSuLiveSec.Minimum = 5; _nSuLiveSec.Maximum = 600; _nSuLiveSec.DecimalPlaces = 0;
                _nSuLiveSec.Value = WarmMinute;
                // The new value applies to a timer that already exists, converted from seconds to
                // milliseconds, so 30 becomes 30000. If _tmSuLive has not been created yet,
                // nothing is updated here.
                _nSuLiveSec.ValueChanged += delegate { if (_tmSuLive != null) _tmSuLive.Interval = (int)_nSuLiveSec.Value * 1000; };
                bar.Controls.Add(_nSuLiveSec);
                Label lbSec2 = new Label(); lbSec2.Text = "秒刷新"; lbSec2.Left = 1162; lbSec2.Top = 12; lbSec2.AutoSize = true; lbSec2.ForeColor = Color.FromArgb(90, 90, 95); bar.Controls.Add(lbSec2);
                ToolTip tpLive = new ToolTip();
                tpLive.SetToolTip(_chkSuLive,
                    "【盘中实时监控】—— 盯【当前表里这几只】，不是全市场。\r\n\r\n" +
                    "★ 为什么要这个:\r\n" +
                    "   这一页扫出来的是【昨天收盘时】的形态（量能倍、振幅都是收盘值）。\r\n" +
                    "   第二天开盘后, 这些数全变了 —— 你得知道哪只【现在】够门槛了。\r\n" +
                    "   勾上这个, 程序就每 N 秒去看一眼, 够了就在【量能倍】【振幅%】两列\r\n" +
                    "   换成实时值并标红, 备注列写上触发时间, 同时响一声。\r\n\r\n" +
                    "★ 实时的两个数怎么算（跟页面门槛同一口径）:\r\n" +
                    "   量能倍 = 当前累计量 ÷ (近60日均量 × 已开盘分钟 ÷ 240)\r\n" +
                    "     ★ 除以时间就是【时间折算】—— 上午 10 点只成交了半天的一半,\r\n" +
                    "       不折算的话量能倍永远小于 1, 门槛 2 倍到收盘都过不了。那是算错。\r\n" +
                    "   振幅%  = (今日最高 − 今日最低) ÷ 昨收 × 100\r\n\r\n" +
                    "★ 触发条件 = 量能倍 ≥ 2 且 振幅 ≥ 8%（就是这一页的扫描门槛）。\r\n" +
                    "   只提醒【达到形态门槛】, 不代表可以买 —— 这一页从来不判断该不该买。\r\n\r\n" +
                    "★ 同一只票一天只提醒一次, 不会响个不停。\r\n" +
                    "★ 非交易时间勾了也不会动（会提示「非交易时段」）。");
                ToolTip tpSec = new ToolTip();
                tpSec.SetToolTip(_nSuLiveSec,
                    "刷新间隔（秒）。\r\n\r\n" +
                    "★ 填多少合适:\r\n" +
                    "   15 秒 —— 默认。盯几十只票, 一次刷新 1~2 个批量请求, 很轻。\r\n" +
                    "   5 秒  —— 想更跟手。但行情接口本身有几秒延迟, 再快也是那个数。\r\n" +
                    "   60 秒 —— 只想隔一会儿扫一眼, 不想被响铃打扰。\r\n\r\n" +
                    "★ 注意: 盘中监控只看【当前表里这几只】。\r\n" +
                    "   如果你改了筛选、表格变了, 下一轮盯的就是新的那几只。");
                ToolTip tpConc = new ToolTip();
                tpConc.SetToolTip(_cbSuConc,
                    "按【筹码集中度】筛。集中度 = (90%成本上限 − 90%成本下限) ÷ (两数相加) × 100\r\n" +
                    "跟同花顺 App 里那个【集中度】是同一个口径、同一个数\r\n" +
                    "（两只票对过账: 集泰 14.85 vs 同花顺 14.94, 新赛 13.35 vs 13.60,\r\n" +
                    "  连 90% 成本区间的上下界都对到小数点后两位）。\r\n\r\n" +
                    "★ 数越小 = 筹码挤在越窄的一段价位上。\r\n\r\n" +
                    "★★★ 为什么默认是 12 而不是原来的 15 —— v1.7.9 修了一个算法 BUG:\r\n" +
                    "   每根K线的量要按三角分布撒在当天最低~最高价之间, 原来的代码【忘了归一化】,\r\n" +
                    "   撒出去的筹码总量变成「成交量 × 当天振幅」—— 当天振幅越大灌进去的筹码越多。\r\n" +
                    "   启动股当天振幅必然大（12% 对 2%, 差 5~6 倍）, 分布被今天的价格区间吃掉,\r\n" +
                    "   所以整页集中度【成片偏小】。修完数值普遍上移:\r\n" +
                    "     万科A 14.8→23.8   安凯客车 11.7→19.5   博纳影业 7.5→9.8   古越龙山 15.8→18.3\r\n" +
                    "   → 15 这条线是拿【偏小的数】定的, 在修好的数上会放过 63% 的票（等于没筛）。\r\n\r\n" +
                    "★ 实测分布（24989 个非涨停日）: <8 占 18% · <10 占 34% · <12 占 48% · <14 占 59%\r\n\r\n" +
                    "★ 力度对比（首板次日的连板率, 基准 18.47%）:\r\n" +
                    "     近5天最低 < 8     469条    22.81%   1.24倍  ★ 唯一像样的\r\n" +
                    "     近5天最低 < 10   1014条    20.41%   1.11倍\r\n" +
                    "     近5天最低 < 12   1521条    19.59%   1.06倍\r\n" +
                    "     近5天最低 < 14   2010条    18.81%   1.02倍  ← 基本没区分度\r\n" +
                    "     近5天最低 < 20   3131条    17.98%   0.97倍  ← 反向\r\n" +
                    "   ★ 注意: 「前5天集中度低」这件事，在【没有涨停的票】里反而更常见（58.8%,\r\n" +
                    "     比单板的 43.5% 还高）。票越安静、换手越小, 90%区间自然越窄 ——\r\n" +
                    "     集中度低是「没人交易」的表征, 不是「要启动」的表征。\r\n\r\n" +
                    "★ 右边的数字框就是门槛, 直接改, 改完立刻重筛（不用重扫）。\r\n" +
                    "★ 表里的【集中度】列按档标色: <8 红字加粗 · <12 橙字 · >33 蓝字加粗。");
                ToolTip tpN = new ToolTip();
                tpN.SetToolTip(_nSuConc,
                    "集中度门槛 —— 直接填数字, 改完立刻重筛（不用重扫）。\r\n\r\n" +
                    "★ 怎么定: 这个数按【分布】来定才准。\r\n" +
                    "   全市场非涨停日的实测分布:\r\n" +
                    "       填 8  → 只剩 18% 的票（很严, 实测效果最好 22.81% / 1.24倍）\r\n" +
                    "       填 10 → 剩 34%    19-20% 左右\r\n" +
                    "       填 12 → 剩 48%    19.59% / 1.06倍   ← 默认\n" +
                    "       填 14 → 剩 59%    18.81% / 1.02倍（基本等于没筛）\r\n" +
                    "       填 15 → 剩 63%\r\n" +
                    "       填 20 → 剩 80%, 而且是【反向】的（比基准还差）\r\n\r\n" +
                    "★ 一句话: 填得越小越严。想要「少而精」就填 8~10; 只想看看就填 12~15。\r\n" +
                    "★ 但记住实测结论: 集中度这条线本身区分度很弱, 真正有区分度的是\r\n" +
                    "  【放量 > 2 倍 + 振幅 > 8% + 站上平均成本】那三条。");

                // 门槛说明: 量能 2 倍、振幅 8%。
                Label lcRule = new Label();
                lcRule.Left = 174; lcRule.Top = 12; lcRule.AutoSize = true;
                lcRule.ForeColor = Color.FromArgb(90, 90, 95);
                // F0 formats the fixed thresholds without decimals, so 2d becomes "2" and 8d
                // becomes "8".
                lcRule.Text = "门槛: 量能 > " + 2d.ToString("F0") + " 倍平时  且  振幅 > " + 8d.ToString("F0") + "%";
                bar.Controls.Add(lcRule);

                Label lcTip = new Label();
                lcTip.Left = 8; lcTip.Top = 44; lcTip.AutoSize = true;
                lcTip.Font = new Font("微软雅黑", 8.25f);
                lcTip.ForeColor = Color.FromArgb(110, 110, 115);
                lcTip.Text = "★ 扫的是【涨停库覆盖过的活跃票】。这一页只描述【当天已经发生的量价形态】，不预测后面会不会涨。";
                bar.Controls.Add(lcTip);

                // The status label is created before the list because both the stop handler and
                // RunStartupScan write to it.
                _lblSuStatus = new Label();
                _lblSuStatus.Dock = DockStyle.Bottom;
                _lblSuStatus.Height = 20;
                _lblSuStatus.TextAlign = ContentAlignment.MiddleLeft;
                _lblSuStatus.Padding = new Padding(8, 0, 0, 0);
                _lblSuStatus.ForeColor = Color.FromArgb(90, 90, 95);
                _lblSuStatus.Text = "点【扫描启动】开始。";

                // There is one column per value shown for a hit. The single-select, full-row mode
                // gives each row one clear selection.
                _lvSu = new ListView();
                _lvSu.Dock = DockStyle.Fill;
                _lvSu.View = View.Details;
                _lvSu.FullRowSelect = true;
                _lvSu.GridLines = true;
                _lvSu.HideSelection = false;
                _lvSu.MultiSelect = false;
                _lvSu.Columns.Add("序号", 44, HorizontalAlignment.Center);
                _lvSu.Columns.Add("次日涨停率", 90, HorizontalAlignment.Right);
                _lvSu.Columns.Add("代码", 78);
                _lvSu.Columns.Add("名称", 96);
                _lvSu.Columns.Add("现价", 68, HorizontalAlignment.Right);
                _lvSu.Columns.Add("今日%", 68, HorizontalAlignment.Right);
                _lvSu.Columns.Add("量能倍", 68, HorizontalAlignment.Right);
                _lvSu.Columns.Add("振幅%", 68, HorizontalAlignment.Right);
                _lvSu.Columns.Add("收盘位", 68, HorizontalAlignment.Right);
                _lvSu.Columns.Add("离5线", 68, HorizontalAlignment.Right);
                _lvSu.Columns.Add("离20线", 74, HorizontalAlignment.Right);
                _lvSu.Columns.Add("获利盘", 68, HorizontalAlignment.Right);
                _lvSu.Columns.Add("离均本", 72, HorizontalAlignment.Right);
                _lvSu.Columns.Add("今天集中度", 86, HorizontalAlignment.Right);
                _lvSu.Columns.Add("触发日", 70, HorizontalAlignment.Center);
                _lvSu.Columns.Add("近4天最低", 86, HorizontalAlignment.Right);
                _lvSu.Columns.Add("筹码形态", 130);
                _lvSu.Columns.Add("评分", 52);
                _lvSu.Columns.Add("备注", 90);
                _lvSu.Columns.Add("真承接", 86);
                _lvSu.Columns.Add("资金", 150);
                _lvSu.Columns.Add("换手", 62, HorizontalAlignment.Right);
                _lvSu.Columns.Add("信号", 190);
                // Both helpers are applied to the list once, when the tab is built.
                Ui.DoubleBuffer(_lvSu);
                HookChartClick(_lvSu);

                ToolTip tpClassic = new ToolTip();
                tpClassic.SetToolTip(_lvSu,
                    "【筹码集中选股】—— 找当天【放量 + 大振幅】异动的活跃票。\r\n\r\n" +
                    "门槛: 当天成交量 > 近60日均量的 2 倍, 且 当天振幅 > 8%。\r\n\r\n" +
                    "★ 为什么是这两个条件 —— 近一年 40597 个样本回测出来的:\r\n" +
                    "   全市场基准（次日涨停）       6.83%\r\n" +
                    "   放量>2倍                    13.50%（1.98倍, z=17.1）\r\n" +
                    "   振幅>8%                     13.52%（1.98倍, z=21.1）\r\n" +
                    "   两个一起                    16.80%（2.46倍, z=17.4）\r\n" +
                    "   再 + 站上平均成本            18.73%（2.74倍）★ 最高\r\n" +
                    "   分月: 07月 3.45倍 / 08月 2.45倍 / 09月 1.80倍 —— 三个月都稳\r\n\r\n" +
                    "★ 反过来说, 这几条【实测是负的】, 所以没放进来:\r\n" +
                    "   缩量到 0.8 倍以下    4.76%（0.70倍, z=-11.1）\r\n" +
                    "   获利盘 < 40%        5.93%（0.87倍, z=-6.2）\r\n\r\n" +
                    "★★ 筹码集中度这一条 —— v1.7.9 刚修了集中度算法的 BUG, 旧门槛全部作废, 重测:\r\n" +
                    "   （口径: 首板事件 4586 个, 次日连板率基准 18.47%）\r\n" +
                    "     前5天最低集中度 < 8     22.81%（1.24倍）  ★ 只有这一档像样\r\n" +
                    "     前5天最低集中度 < 12    19.59%（1.06倍）\r\n" +
                    "     前5天最低集中度 < 14    18.81%（1.02倍）  ← 基本没区分度\r\n" +
                    "     前5天最低集中度 < 15    18.63%（1.01倍）\r\n" +
                    "     前5天最低集中度 < 20    17.98%（0.97倍）  ← 是负的\r\n" +
                    "   ★ 还要看清一件事:「前5天集中度低」在【不涨停的票】里反而更常见（58.8%,\r\n" +
                    "     比单板的 43.5% 还高）。它表征的是「换手小、没人交易」, 不是「要启动」。\r\n\r\n" +
                    "★ 一个实用点: 这批票【次日开盘平均 -1.46%（低开）】——\r\n" +
                    "  不是一字板, 开盘买得到。连板最怕「信号出来次日一字板买不进」, 这里没这问题。\r\n\r\n" +
                    "★ 评分 = 量能 + 振幅 + 收盘位置 + 均线 + 站上平均成本 + 收红;\r\n" +
                    "  当天已经涨停的会扣分（那不是「启动前」，是启动当天）。\r\n\r\n" +
                    "双击任意一行看K线图。这一页不判断该不该买。");

                // The status label, the list and the bar are added to the TabPage in that order.
                // The tab is then attached to _tabs and the tab order is rearranged.
                var tp = new TabPage("  筹码集中选股  ");
                tp.Controls.Add(_lblSuStatus);
                tp.Controls.Add(_lvSu);
                tp.Controls.Add(bar);
                _tabs.TabPages.Add(tp);
                ReorderTabs();
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.BuildStartupTab", ex); }
        }

        /// <summary>跑一轮启动监控扫描。后台跑, 不卡界面。</summary>
        private void RunStartupScan()
        {
            // This guard stops a second scan from starting while one is still running. _suBusy is
            // cleared only when the completion callback runs, or when posting that callback fails.
            if (_suBusy) return;
            _suBusy = true;
            if (_btnSuScan != null) _btnSuScan.Enabled = false;
            if (_btnSuStop != null) _btnSuStop.Enabled = true;
            if (_suStop == null) _suStop = new ChanPickScan.StopFlag();
            // The stop flag is reused between runs, so it is reset here. Otherwise a stop
            // requested during the previous scan would stop this one immediately.
            _suStop.Reset();
            if (_lblSuStatus != null) _lblSuStatus.Text = "正在扫 ... 想停就点【停止】";
            // The tab title shows a scanning marker until the callback replaces it with a count or
            // a failure notice.
            SetTabTitle(_lvSu, "筹码集中选股 (扫)");
            // The flag is copied into a local variable so the worker thread and the completion
            // callback read the same instance that was reset above.
            var stop = _suStop;
            var th = new Thread(delegate()
            {
                List<StartupScan.Hit> hits;
                // An exception from the scan is logged and turned into a null result, so the code
                // below still runs and the UI is always released.
                try { hits = StartupScan.Run(null, null, null, stop); }
                catch (Exception ex) { ErrLog.Note("StartupScan", ex); hits = null; }

                // The result is saved on the worker thread before any UI update. This happens
                // whether the scan returned hits, an empty list or null.
                StartupScan.SaveResult(hits);
                // v2.5.1: 只有「本来就扫空了」才当真 —— 一个都没扫出来又从没跑通过, 磁盘缓存直接当结果展示过, 拿错没的话空表到不了这里。
                bool netFail = IterSweepStatus.IsTotallyOffline(hits != null && hits.Count > 0, IterSweepStatus.EverHadResult("启动监控"));
                try
                {
                    // Controls can only be touched on the UI thread, so every button, label and
                    // list update is posted through BeginInvoke.
                    BeginInvoke(new Action(delegate()
                    {
                        _suBusy = false;
                        if (_btnSuScan != null) _btnSuScan.Enabled = true;
                        if (_btnSuStop != null) _btnSuStop.Enabled = false;
                        // On a failed run the method returns before _suHits is replaced. The
                        // previous results stay in place, and later filter changes keep refilling
                        // from them.
                        if (netFail)
                        {
                            // When StartupScan.LastErrorTail is an empty string, "未知" is shown in
                            // its place.
                            _lblSuStatus.Text = "【扫描失败】网络断了、或者这批任务没返回任何票 —— 磁盘缓存没有新内容。错误: " + (StartupScan.LastErrorTail == "" ? "未知" : StartupScan.LastErrorTail);
                            SetTabTitle(_lvSu, "启动监控 (扫描失败)");
                            MessageBox.Show(this, "启动监控扫描失败 —— 网络断了、或者这批任务没返回任何票。\r\n已保留的交接信登记不会被当成「干净没票」。");
                            return;
                        }
                        // The hits are stored so that RefillStartup can redraw them when a filter
                        // or sort control changes.
                        _suHits = hits;
                        SetTabTitle(_lvSu, "启动监控 (" + hits.Count + ")");
                        // A run counts as stopped only if the stop flag was raised. The status
                        // text then marks the count as incomplete.
                        bool stopped = (stop != null && stop.Stopped);
                        // Both status variants report the hit count and the StartupScan.AmpMin and
                        // VolMin thresholds. SortIsContact picks which sort description is shown.
                        _lblSuStatus.Text = stopped
                            ? ("【停止】" + hits.Count + " 只（未扫完）" + (SortIsContact() ? "  按【次日形态总分】从高到低" : "  按【筹码满足度】从高到低") + "   振幅>" + StartupScan.AmpMin + "% 且 量>" + StartupScan.VolMin + "倍")
                            : (hits.Count + " 只  " + (SortIsContact() ? "按【次日形态总分】从高到低" : "按【筹码满足度】从高到低") + "   振幅>" + StartupScan.AmpMin + "% 且 量>" + StartupScan.VolMin + "倍");
                        // This call passes the actual stopped state. RefillStartup always passes
                        // false when it redraws.
                        FillStartup(hits, stopped);   // 同一个判胜负的口径: 数据没到就坚持等, 不放行非交易次全0范围形态
                    }));
                }
                catch { _suBusy = false; }
            });
            // A background thread does not keep the process alive if the window closes while a
            // scan is running.
            th.IsBackground = true;
            th.Start();
        }

        private void RefillStartup()
        {
            // This redraws from whatever _suHits holds, which may be the previous run's hits or
            // none at all. Any exception is logged so that a change event from a filter control
            // does not crash the panel.
            try { FillStartup(_suHits, false); } catch (Exception ex) { ErrLog.Note("ScanPanel.RefillStartup", ex); }
        }
    }
}
