/*
 * Builds the daily-chart buy-point screening tab of ScanPanel and runs its scans. BuildChanPickTab
 * creates the toolbar, the result ListView and the status label, stores each in a field, and adds
 * the page to _tabs. RunChanPickScan reads those controls on the UI thread, checks the input, sets
 * _cpBusy and resets the shared stop flag, and then either hands a full-market daily run to
 * ChanPickJob or calls ChanPickScan.Scan on its own background thread. That thread reports
 * progress only through the _cpDone and _cpTotal fields and posts the result back with
 * BeginInvoke, where the table, tab title and summary are rebuilt. ApplyCpAutoState and CpAutoTick
 * repeat scans from a WinForms Timer, gated on _cpBusy and on whether the page is visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App {
    // 缠论「选股」——日线级别主动扫买点
    //
    // 跟【缠论监控】的区别:
    //   缠论监控: 只盯自选股, 看 5/15/30/60/日 多周期, 实时提醒
    //   本页:     拿一大片票(近期涨停过的/自选/全市场)算一遍, 按【日线】出, 做波段不做日内
    //
    // 为什么单做日线: 买点是日线级别的东西。日线买点的持有期几天到十几天, 正好是
    //   日内注意不到、又值得去查的时间尺度。想日内就看【缠论监控】。
    public partial class ScanPanel : UserControl {

        /// <summary>
        /// Creates every control once and keeps it in a field that the scan methods read later. The
        /// whole body is inside one try, so an exception part way through is only logged and leaves
        /// the later fields null; this is why the other methods in this file null-check each
        /// control before use.
        /// </summary>
        private void BuildChanPickTab() {
            try {
                Panel bar = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Color.FromArgb(248, 248, 250) };

                _btnCpScan = new Button { Text = "扫描买点", Left = 8, Top = 7, Width = 88, Height = 26, FlatStyle = FlatStyle.System };
                // The parameterless overload passes auto=false, so a manual click on a full-market
                // scope still shows the confirmation dialog.
                _btnCpScan.Click += delegate { RunChanPickScan(); };
                bar.Controls.Add(_btnCpScan);

                // Starts disabled; RunChanPickScan enables it only while a scan is running, and
                // the result callbacks disable it again.
                _btnCpStop = new Button { Text = "停止", Left = 100, Top = 7, Width = 58, Height = 26, FlatStyle = FlatStyle.System, Enabled = false };
                _btnCpStop.Click += delegate { StopChanPickScan(); };
                bar.Controls.Add(_btnCpStop);
                // The stop flag is created lazily here and again in RunChanPickScan if it is still
                // null; the same instance is handed to the worker as stopRef, so a click on Stop
                // reaches a scan that is already running.
                if (_cpStop == null) _cpStop = new ChanAlert.Scan.ChanPickScan.StopFlag();

                Label lb = new Label { Text = "日线", Left = 168, Top = 12, AutoSize = true, ForeColor = Color.FromArgb(90, 90, 95) };
                bar.Controls.Add(lb);
                // Only the three strict buy types start checked, so the default scan leaves out
                // 类二买 and 底背驰 until the user ticks them.
                _chkCpBuy1 = new CheckBox { Text = "一买", Left = 208, Top = 11, AutoSize = true, Checked = true };
                _chkCpBuy2 = new CheckBox { Text = "二买", Left = 266, Top = 11, AutoSize = true, Checked = true };
                _chkCpBuy3 = new CheckBox { Text = "三买", Left = 324, Top = 11, AutoSize = true, Checked = true };
                _chkCpLei2 = new CheckBox { Text = "类二买", Left = 382, Top = 11, AutoSize = true, Checked = false, ForeColor = Color.FromArgb(190, 90, 20) };
                _chkCpDiv = new CheckBox { Text = "底背驰", Left = 452, Top = 11, AutoSize = true, Checked = false, ForeColor = Color.FromArgb(150, 40, 150) };
                bar.Controls.Add(_chkCpBuy1); bar.Controls.Add(_chkCpBuy2); bar.Controls.Add(_chkCpBuy3);
                bar.Controls.Add(_chkCpLei2); bar.Controls.Add(_chkCpDiv);

                ToolTip ttType = new ToolTip();
                ttType.SetToolTip(_chkCpLei2,
                    "【类二买】= 一买之后，中枢震荡里【每一次】不破一买低点的回调。\r\n\r\n" +
                    "· 严格二买: 只取一买后的【第一个】回调（一个中枢只出一次）\r\n" +
                    "· 类二买:   之后每一次不破前低的回调都算，直到跌破一买低点为止\r\n\r\n" +
                    "★ 为什么值得单列: 实测 16 组 371 个样本 ——\r\n" +
                    "  严格二买 45 笔  胜率 73.3%  平均 +7.25%\r\n" +
                    "  类二买  326 笔  胜率 73.3%  平均 +6.75%\r\n" +
                    "  胜率一样、单笔只低半个点，但机会多 7 倍。\r\n\r\n" +
                    "⚠ 风险: 类二买密集 = 这只票正在中枢里反复震荡；\r\n" +
                    "  中枢一旦向下破，会连吃几次套（实测最大浮亏能到 -40%）。");
                ttType.SetToolTip(_chkCpDiv,
                    "【底背驰】= 价格创新低，但下跌力度明显衰减（这一波比上一波没劲了）。\r\n\r\n" +
                    "· 引擎一直在算这个信号，只是以前选股只认 1/2/3 买，选不出来。\r\n" +
                    "· 「力度」那列会显示衰减到百分之多少 —— 只剩两三成才是像样的背驰。\r\n\r\n" +
                    "★ 跟一买的关系: 趋势底背驰通常【同时】是一买的成因，\r\n" +
                    "  所以勾了底背驰会多出一批「只有背驰、还没走到一买结构」的票。");

                Label lbRange = new Label { Text = "范围", Left = 522, Top = 12, AutoSize = true, ForeColor = Color.FromArgb(90, 90, 95) };
                bar.Controls.Add(lbRange);
                // Item order is meaningful. RunChanPickScan uses SelectedIndex directly as the
                // scope: 1 means the watch list and is refused when the list is empty, and 3 means
                // the full market, which triggers the confirmation dialog and is forced by the
                // daily run. Reordering these items changes what each choice scans.
                _cbCpScope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 562, Top = 9, Width = 168 };
                _cbCpScope.Items.Add("近期涨停过的（约600只）");
                _cbCpScope.Items.Add("我的自选");
                _cbCpScope.Items.Add("涨停过的 + 自选");
                _cbCpScope.Items.Add("全市场A股（5500只·慢）");
                _cbCpScope.SelectedIndex = 0;
                bar.Controls.Add(_cbCpScope);
                ToolTip ttScope = new ToolTip();
                ttScope.SetToolTip(_cbCpScope,
                    "缠论买点要扫哪些票。\r\n\r\n" +
                    "· 近期涨停过的 —— 近 15 天涨停过的票（按连板高度排, 最多 600 只）。\r\n" +
                    "  ★ 默认就是这一档。缠论买点主要出在活跃票上, 这一批命中率最高、也最快。\r\n\r\n" +
                    "· 我的自选 —— 只扫缠论监控里那几只。\r\n\r\n" +
                    "· 涨停过的 + 自选 —— 上面两批合起来, 自选排最前面。\r\n\r\n" +
                    "· 全市场A股 —— 真的把 5500 多只票扫一遍。\r\n" +
                    "  要先把全市场名单拉下来（约 1 分钟）, 再逐只拉日线跑缠论,\r\n" +
                    "  整遍大概 5~10 分钟。中途想停就点旁边的【停止】。\r\n" +
                    "  好处是冷门票、没涨停过的票也能扫到。");

                Label lbW = new Label { Text = "信号在最近", Left = 742, Top = 12, AutoSize = true };
                bar.Controls.Add(lbW);
                // Bar window 1 to 60, default 10; passed to the scan as within, and read as 10 if
                // this control is missing.
                _nCpWithin = new NumericUpDown { Left = 842, Top = 9, Width = 54, Minimum = 1, Maximum = 60, Value = 10 };
                bar.Controls.Add(_nCpWithin);
                Label lbW2 = new Label { Text = "根日线内", Left = 902, Top = 12, AutoSize = true };
                bar.Controls.Add(lbW2);

                Label note = new Label {
                    Left = 8, Top = 44, AutoSize = true,
                    Font = new Font("微软雅黑", 8.25f),
                    ForeColor = Color.FromArgb(110, 110, 115),
                    Text = "★ 跟【缠论监控】同一个引擎、同一套判定口径；勾你要的买点，点【扫描买点】。选出的票双击看缠论图。只描述结构，不判断该不该买。"
                };
                bar.Controls.Add(note);

                _btnCpAddAll = new Button { Text = "一键添加缠论监控", Left = 980, Top = 7, Width = 150, Height = 26, ForeColor = Color.FromArgb(190, 60, 30) };
                // The delegate reads the _lvCp field when clicked, not when created, so it sees
                // the ListView that is assigned further down in this method.
                _btnCpAddAll.Click += delegate { AddAllToWatch(_lvCp); };
                bar.Controls.Add(_btnCpAddAll);

                _btnCpAddTdx = new Button { Text = "一键添加通达信自选", Left = 980, Top = 36, Width = 150, Height = 24, ForeColor = Color.FromArgb(20, 90, 170) };
                _btnCpAddTdx.Click += delegate { AddAllToTdxZxg(_lvCp); };
                bar.Controls.Add(_btnCpAddTdx);

                // —— 持续选股 ——
                _chkCpAuto = new CheckBox { Text = "持续选股", Left = 1140, Top = 11, AutoSize = true, ForeColor = Color.FromArgb(30, 110, 60) };
                // Both this checkbox and the seconds spinner call ApplyCpAutoState, so changing
                // the interval while auto mode is on restarts the timer and may start a scan
                // straight away.
                _chkCpAuto.CheckedChanged += delegate { ApplyCpAutoState(); };
                bar.Controls.Add(_chkCpAuto);
                // Minimum 20 keeps the timer interval at 20000 ms or more; Increment 10 moves the
                // spinner in ten-second steps.
                _nCpAutoSec = new NumericUpDown { Left = 1218, Top = 9, Width = 52, Minimum = 20, Maximum = 1800, Increment = 10, Value = 60 };
                _nCpAutoSec.ValueChanged += delegate { ApplyCpAutoState(); };
                bar.Controls.Add(_nCpAutoSec);
                Label lbA = new Label { Text = "秒一轮", Left = 1276, Top = 12, AutoSize = true, ForeColor = Color.FromArgb(90, 90, 95) };
                bar.Controls.Add(lbA);

                // 实时盯盘: 候选池一出来, 后续只盯这批票, 发现新买点直接插到表格最上面。
                // 默认勾上 —— 这页是拿来盯的, 用户大概率就想要实时。
                _chkCpLive = new CheckBox { Text = "实时盯盘", Left = 1330, Top = 11, AutoSize = true, Checked = true, ForeColor = Color.FromArgb(190, 20, 20) };
                _chkCpLive.CheckedChanged += delegate { ApplyCpLiveState(); };
                bar.Controls.Add(_chkCpLive);
                ToolTip ttLive = new ToolTip();
                ttLive.SetToolTip(_chkCpLive,
                    "开启后：先跑一次首轮扫描出票，然后只盯【这些命中的票】，\r\n" +
                    "每 3~5 秒重算一次缠论；出现新买点就【直接插到表格最上面】并标「新」。\r\n\r\n" +
                    "★ 为什么不重扫全市场：实测全市场一轮 = 198 秒（8线程），\r\n" +
                    "  物理上做不到实时。只盯几十只命中的票，一轮不到 1 秒。\r\n\r\n" +
                    "★ 只在你看这一页时才真跑 —— 切走就停，不会在后台偷偷刷行情。");

                ToolTip ttAuto = new ToolTip();
                ttAuto.SetToolTip(_chkCpAuto,
                    "打开后【按下面的秒数自动重跑选股】—— 新出的买点会自己出现在下面这张表里,\n" +
                    "不用再手点【扫描买点】。\n\r\n" +
                    "· 只在你【看着这一页】的时候跑; 切到别的标签页会自动停,\n" +
                    "  切回来接着跑（免得在后台偷偷刷行情源）。\n\r\n" +
                    "· 一轮没跑完不会开第二轮 —— 不会堆在一起。\n\r\n" +
                    "★ 秒数别设太小: 一遍要逐只拉日线, 600 只就是 600 次请求。\n" +
                    "  日线一天才变一次, 跑太勤没意义, 只会把行情源刷到限流, 反而变慢。\n" +
                    "  近期涨停那一档 60 秒够用; 全市场那一档建议 300 秒以上。");
                ttAuto.SetToolTip(_nCpAutoSec, "自动重跑的间隔（秒）。20~1800。");

                // —— 每天自动全市场选股 ——
                // 到点就扫一遍【全市场A股】出买点，固定只扫日线。
                // 只有这一个不受【持续选股】影响 —— 后者只重扫同一批几十只票，扫不到新出的。
                _chkCpDaily = new CheckBox { Text = "每天自动全市场", Left = 1140, Top = 40, AutoSize = true,
                    Checked = _cfg == null || _cfg.ChanPickDailyAuto, ForeColor = Color.FromArgb(20, 90, 170) };
                _chkCpDaily.CheckedChanged += delegate {
                    // Without a config there is nowhere to persist the choice, so the toggle only
                    // changes the checkbox.
                    if (_cfg == null) return;
                    _cfg.ChanPickDailyAuto = _chkCpDaily.Checked;
                    _cfg.Save();
                    CheckSchedule();          // 立即重算下次触发时间
                };
                bar.Controls.Add(_chkCpDaily);
                _dtCpDaily = new DateTimePicker {
                    Left = 1260, Top = 36, Width = 72, Height = 24,
                    Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true
                };
                // ★ 必须在挂 ValueChanged 之前初始化 Value —— 否则这一下会静默改掉配置里的时间。
                int cpDailySec = ChanPickTimeSeconds(_cfg == null ? "09:35" : _cfg.ChanPickDailyTime);
                _dtCpDaily.Value = DateTime.Today.AddSeconds(cpDailySec);
                _dtCpDaily.ValueChanged += delegate {
                    if (_cfg == null) return;
                    // Saved back as an "HH:mm" string, so only hours and minutes survive and the
                    // date part of the picker is dropped.
                    _cfg.ChanPickDailyTime = _dtCpDaily.Value.ToString("HH:mm");
                    _cfg.Save();
                };
                bar.Controls.Add(_dtCpDaily);
                // 信号表现统计 —— 靠近加股票的地方（问"这些买点灵不灵"和"加不加这只"是一回事）
                _btnCpStats = new Button {
                    Text = "信号表现", Left = 1340, Top = 35, Width = 88, Height = 26, FlatStyle = FlatStyle.System
                };
                _btnCpStats.Click += delegate {
                    // A new form is made on each click and shown with this panel as owner; any
                    // exception while building it is logged rather than raised to the UI.
                    try { new SignalPerformanceForm(_cfg).Show(this); }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.SignalPerformance", ex); }
                };
                bar.Controls.Add(_btnCpStats);
                ToolTip ttDaily = new ToolTip();
                ttDaily.SetToolTip(_chkCpDaily,
                    "每天到点后自动扫描【全市场A股】，固定包含一买、二买、三买和底背驰。\r\n" +
                    "不要求停留在本页；当天晚些时候才打开软件也会补跑。\r\n" +
                    "完整跑完后保存结果并推送一条汇总，同一天重启不会重复扫描。");
                ttDaily.SetToolTip(_dtCpDaily, "每日全市场缠论选股的开始时间。");
                ttDaily.SetToolTip(_btnCpStats,
                    "按当前缠论监控股票和已勾选周期，汇总每类信号的历史应验率、\r\n" +
                    "平均顺向空间和最大逆向幅度。买点看买后最大下跌，卖点看卖后最大反弹。\r\n" +
                    "计算在后台运行，不会卡住主界面。");

                ToolTip ttBtn = new ToolTip();
                ttBtn.SetToolTip(_btnCpAddAll,
                    "把【这一页扫出来的票】一次性全部加进【缠论监控】的监控名单。\r\n\r\n" +
                    "· 点击才加 —— 不点不会自动加任何东西。\r\n" +
                    "· 本来就是自选的会自动跳过，只加新面孔。\r\n" +
                    "· 加完立刻重建监控名单, 切到【缠论监控】标签就能看到。\r\n\r\n" +
                    "★ 为什么超过 50 只会先问一句:\r\n" +
                    "  缠论监控是每隔几秒给【每一只】票拉一次行情的 ——\r\n" +
                    "  一次塞两三百只进去会把行情源刷到限流，监控本身反而变慢。\r\n" +
                    "  想少加几只，可以先用上面的【范围】选【我的自选】，\r\n" +
                    "  或者扫小一点的范围再点。");
                ToolTip ttTdx = new ToolTip();
                ttTdx.SetToolTip(_btnCpAddTdx,
                    "把【这一页扫出来的票】一次性写进【通达信自己的自选股】。\r\n" +
                    "写的是 <通达信>\\T0002\\blocknew\\zxg.blk。\r\n\r\n" +
                    "· 只【追加】不覆盖 —— 你原有的自选股一只都不会动，\r\n" +
                    "  已经有的自动跳过，只补新面孔。\r\n" +
                    "· 写之前会把原文件备份成 zxg.blk.FenlaTix.bak（只备份一次）。\r\n" +
                    "· 写完切到通达信，自选股里就能看到这批票。\r\n\r\n" +
                    "★ 一个必须知道的坑：\r\n" +
                    "  如果【通达信正开着】，它退出时会用自己的内存数据把 zxg.blk 覆盖回去，\r\n" +
                    "  我们的改动就没了。所以顺序最好是：\r\n" +
                    "      先关通达信 → 点这个按钮 → 再开通达信。\r\n" +
                    "  或者点完之后，在通达信里【先切到自选股页面看一眼】再正常退出。\r\n\r\n" +
                    "★ 跟上面【一键添加缠论监控】是两件独立的事：\r\n" +
                    "    那个 = 加进本工具的监控名单（本工具盯着提醒）\r\n" +
                    "    这个 = 加进通达信自选股（你在通达信里直接看）\r\n" +
                    "  两个都能点，互不影响。\r\n\r\n" +
                    "· 找不到通达信目录会提示你先去【设置 → 通达信联动】选一次。");

                // 进度不放状态栏 —— 结果面板在标签页上，标题栏看不见。
                // 做成控件随页面走: 进度实时更新，一扫完就是最终结果。
                _lblCpStatus = null;
                _lblCpStat = new Label {
                    Dock = DockStyle.Bottom, Height = 20, TextAlign = ContentAlignment.MiddleLeft,
                    Padding = new Padding(8, 0, 0, 0), ForeColor = Color.FromArgb(90, 90, 95),
                    Text = "勾上要的买点、选好范围，点【扫描买点】开始。"
                };

                // Single selection only; the double-click and menu actions hooked later work on
                // the selected row.
                _lvCp = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
                _lvCp.MultiSelect = false;
                // Thirteen columns; any code that fills rows by subitem index depends on this
                // order.
                _lvCp.Columns.Add("买点", 88);
                _lvCp.Columns.Add("代码", 78);
                _lvCp.Columns.Add("名称", 96);
                _lvCp.Columns.Add("行业", 88);
                _lvCp.Columns.Add("现价", 68, HorizontalAlignment.Right);
                _lvCp.Columns.Add("今日%", 68, HorizontalAlignment.Right);
                _lvCp.Columns.Add("信号日", 92);
                _lvCp.Columns.Add("距今", 62);
                // 信号力度 —— 同一种买点, 背驰深浅差很远; 缠论的分型/中枢/笔段
                //   全是靠走势里【力度变化】后验定义的, 不只是引擎内部参数。
                _lvCp.Columns.Add("信号价", 68, HorizontalAlignment.Right);
                _lvCp.Columns.Add("信号后%", 74, HorizontalAlignment.Right);   // 信号日收盘 → 现价, 看离出信号过了多久兑现了多少
                _lvCp.Columns.Add("力度", 180);
                _lvCp.Columns.Add("MACD柱", 76, HorizontalAlignment.Right);
                _lvCp.Columns.Add("范围", 110);
                Ui.DoubleBuffer(_lvCp);
                HookChartClick(_lvCp);
                // The start hint is kept in _cpLastSummary and used as the tooltip for both the
                // list and the label; after a scan only the label's tooltip is updated.
                _cpLastSummary = "勾上要的买点、选好范围，点【扫描买点】开始。";
                _ttCp = new ToolTip();
                _ttCp.SetToolTip(_lvCp, _cpLastSummary);
                _ttCp.SetToolTip(_lblCpStat, _cpLastSummary);

                _pageCp = new TabPage("  缠论选股  ");
                // 顺序: 先状态栏 Bottom, 再列表 Fill, 最后控制面板 Top。
                _pageCp.Controls.Add(_lblCpStat);
                _pageCp.Controls.Add(_lvCp);
                _pageCp.Controls.Add(bar);
                // The tab only becomes visible once it is added here, after all of its controls
                // exist.
                _tabs.TabPages.Add(_pageCp);

                ToolTip tipCp = new ToolTip();
                tipCp.SetToolTip(_lvCp,
                    "【缠论选股】—— 日线级别扫买点。\r\n" +
                    "\r\n" +
                    "跟【缠论监控】的区别:\r\n" +
                    "   缠论监控: 只盯自选股, 多周期, 实时提醒\r\n" +
                    "   缠论选股: 扫一大片票, 只做日线, 回答「今天哪些票出了买点」\r\n\r\n" +
                    "★ 用的是同一个缠论引擎, 所以选股的结果跟监控里看到的是一致的。\r\n\r\n" +
                    "三个买点的含义（缠论标准定义）:\r\n" +
                    "   一买  下跌趋势里出现背驰, 大概率是这波下跌的转折点\r\n" +
                    "   二买  一买之后的第一次回调不破前低\r\n" +
                    "   三买  离开中枢之后回抽不回中枢上沿\r\n\r\n" +
                    "★ 候选池 — 用上面的【范围】下拉选:\r\n" +
                    "   近期涨停过的（默认, 最多 600 只, 几秒出结果）\r\n" +
                    "   我的自选 / 涨停过的+自选 / 全市场A股（5500 只, 5~10 分钟）\r\n\r\n" +
                    "★ 这一页只描述结构, 不判断该不该买。");
            } catch (Exception ex) { ErrLog.Note("ScanPanel.BuildChanPickTab", ex); }
        }

        // -------- 扫描 --------
        private void RunChanPickScan() { RunChanPickScan(false); }

        // 应用持续选股的开关 + 秒数。秒数一变就按新周期重排。
        private void ApplyCpAutoState() {
            try {
                // A missing checkbox counts as off, so the timer is torn down rather than created.
                bool on = _chkCpAuto != null && _chkCpAuto.Checked;
                if (on) {
                    // The timer and its Tick handler are created once and reused, so repeated
                    // calls while on never attach a second handler; only the Interval changes.
                    if (_cpAutoTimer == null) { _cpAutoTimer = new Timer(); _cpAutoTimer.Tick += delegate { CpAutoTick(); }; }
                    int sec = _nCpAutoSec == null ? 60 : (int)_nCpAutoSec.Value;
                    // Seconds become milliseconds, for example 60 gives 60000.
                    _cpAutoTimer.Interval = sec * 1000;
                    _cpAutoTimer.Start();
                    // Resetting the last-run time here makes the first tick wait a full period
                    // after the immediate run below.
                    _cpLastAutoRun = DateTime.Now;
                    if (_lblCpStat != null) _lblCpStat.Text = "持续选股已开 —— 每 " + sec + " 秒自动重跑一次（只在你看着这一页时跑）";
                    // An immediate round with auto=true, so the full-market scope runs without the
                    // dialog; it is skipped when a scan is already in progress.
                    if (!_cpBusy) RunChanPickScan(true);
                } else {
                    // Turning auto off disposes the timer and sets the field to null, which the
                    // scan callback reads as auto not running.
                    if (_cpAutoTimer != null) { _cpAutoTimer.Stop(); _cpAutoTimer.Dispose(); _cpAutoTimer = null; }
                    if (_lblCpStat != null) _lblCpStat.Text = "持续选股已关 —— 想再扫就点【扫描买点】。";
                }
            } catch { }
        }

        // 自动轮：只在「正在看这一页 + 上一轮跑完了 + 距上一轮够久」时才真跑一轮。
        private void CpAutoTick() {
            try {
                // A tick can still fire between the checkbox being cleared and the timer being
                // stopped, so the checkbox is checked again.
                if (_chkCpAuto == null || !_chkCpAuto.Checked) return;
                // A control inside a TabPage reports Visible false when another tab is selected,
                // so ticks do nothing while the user is looking elsewhere.
                if (_lvCp == null || !_lvCp.Visible) return;          // 切走了就不跑
                // A busy tick only sets _cpAutoPending and returns, so rounds never overlap.
                if (_cpBusy) { _cpAutoPending = true; return; }       // 上一轮还没跑完，顺延
                int sec = _nCpAutoSec == null ? 60 : (int)_nCpAutoSec.Value;
                // One second of slack absorbs timer jitter: with 60 s and the last run at
                // 10:00:00, a tick at 10:00:59.5 has 59.5 elapsed, which is at least 59, so it
                // runs.
                if ((DateTime.Now - _cpLastAutoRun).TotalSeconds < sec - 1) return;
                _cpLastAutoRun = DateTime.Now;
                RunChanPickScan(true);
            } catch { }
        }

        /// auto=true 表示这一轮是持续选股自动发起的 —— 那时不弹全市场扫描的确认框。
        private void RunChanPickScan(bool auto) { RunChanPickScan(auto, false); }

        /// <summary>
        /// Main entry point. The _cpBusy guard makes a second call a no-op while any scan, manual,
        /// auto or daily, is still marked as running.
        /// </summary>
        private void RunChanPickScan(bool auto, bool dailyFullMarket) {
            if (_cpBusy) return;
            // A missing checkbox counts as checked for the three strict buys, matching their
            // defaults. A daily full-market run forces all three on regardless of the UI.
            bool b1 = dailyFullMarket || _chkCpBuy1 == null || _chkCpBuy1.Checked;
            bool b2 = dailyFullMarket || _chkCpBuy2 == null || _chkCpBuy2.Checked;
            bool b3 = dailyFullMarket || _chkCpBuy3 == null || _chkCpBuy3.Checked;
            // 类二买 and 底背驰 count as off when their checkbox is missing. The daily run always
            // excludes 类二买 and always includes 底背驰.
            bool bLei = !dailyFullMarket && _chkCpLei2 != null && _chkCpLei2.Checked;
            bool bDiv = dailyFullMarket || (_chkCpDiv != null && _chkCpDiv.Checked);
            // Only reachable from a manual or auto run, because the daily run always has at least
            // one type on.
            if (!b1 && !b2 && !b3 && !bLei && !bDiv) {
                MessageBox.Show(this, "至少勾一个买点。", "缠论选股", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int within = _nCpWithin == null ? 10 : (int)_nCpWithin.Value;
            // The daily run forces scope 3. A missing combo or an empty selection falls back to 0.
            int scope = dailyFullMarket ? 3 : (_cbCpScope == null || _cbCpScope.SelectedIndex < 0) ? 0 : _cbCpScope.SelectedIndex;
            string scopeText = dailyFullMarket ? "全市场A股（每日自动）" :
                              (_cbCpScope == null || _cbCpScope.SelectedIndex < 0) ? "" : _cbCpScope.Text;
            List<string> watch = new List<string>();
            // Any failure while reading the config leaves a partial or empty list instead of
            // aborting the scan.
            try { if (_cfg != null) foreach (WatchItem wi in _cfg.Items) if (wi != null && !string.IsNullOrEmpty(wi.Code)) watch.Add(wi.Code); } catch { }
            if (scope == 1 && watch.Count == 0) {
                MessageBox.Show(this, "自选股是空的。先在【缠论监控】里加几只票，或者把范围换成别的。",
                    "缠论选股", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog appears only when the scope is 3 and auto is false; cancelling returns
            // before any state is changed.
            if (scope == 3 && !auto &&
                MessageBox.Show(this,
                    "【全市场A股】会把 5500 多只票全部拉一遍日线。\r\n\r\n" +
                    "· 先拉全市场名单：约 1 分钟\r\n" +
                    "· 再逐只跑日线缠论：约 5~10 分钟\r\n\r\n" +
                    "整遍下来 6~11 分钟。\r\n" +
                    "★ 中途不想扫了就点【停止】—— 扫出来多少算多少，不是白扫。\r\n\r\n" +
                    "要继续吗？",
                    "缠论选股 · 全市场扫描", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return;

            // Busy state is set on the UI thread before the worker starts, so a click or tick that
            // arrives meanwhile returns at the guard above.
            _cpBusy = true;
            _cpDailyBusy = dailyFullMarket;
            _cpDone = 0; _cpTotal = 0;                 // 进度: 0 = 还没开始
            // Reset always runs, including on a newly created flag, so a Stop pressed during an
            // earlier scan cannot end this one early.
            if (_cpStop == null) _cpStop = new ChanAlert.Scan.ChanPickScan.StopFlag(); _cpStop.Reset();
            if (_btnCpScan != null) _btnCpScan.Enabled = false;
            if (_btnCpStop != null) _btnCpStop.Enabled = true;   // 只有这会儿「停止」才有意义
            // Chooses the status text: the daily run, an auto round stamped with the current time,
            // or a manual run that reminds the user about Stop.
            if (_lblCpStat != null) _lblCpStat.Text = dailyFullMarket ?
                "每日全市场 · " + DateTime.Now.ToString("HH:mm:ss") + " 开始扫描一买/二买/三买/底背驰 ..." :
                auto ? "持续选股 · 第 " + DateTime.Now.ToString("HH:mm:ss") + " 轮正在跑 ..." :
                "正在扫 ... 想停就点【停止】";
            SetTabTitle(_lvCp, "缠论选股 (扫)");

            // Settings are copied into locals on the UI thread so the worker never touches
            // controls. watchl still refers to the same list object as watch.
            bool b1l = b1, b2l = b2, b3l = b3, bLeil = bLei, bDivl = bDiv;
            int withinl = within, scopel = scope;
            string scopeTextl = scopeText;
            List<string> watchl = watch;
            ChanAlert.Scan.ChanPickScan.StopFlag stopRef = _cpStop;
            // The daily path returns here without starting the thread below; _cpBusy stays set,
            // and this method does not clear it on that path.
            if (dailyFullMarket) {   // 每日全市场：交给 ChanPickJob（记当日标记、推送、铺表、定实时池）
                var job = new ChanPickJob { b1 = b1, b2 = b2, b3 = b3, bLei = bLei, bDiv = bDiv, within = within, scope = scope,
                    scopeText = scopeText, watch = watch, stopRef = stopRef, owner = this, dailyFullMarket = true };
                // Background thread, so it does not keep the process alive when the app exits.
                new System.Threading.Thread(job.Run) { IsBackground = true }.Start();
                return;
            }

            // Worker for manual and auto runs. It runs the scan, then posts every UI change back
            // through BeginInvoke.
            System.Threading.Thread th = new System.Threading.Thread(delegate() {
                try {
                    // Uses the XiaHongShuChan engine and the shared stop flag. Filtering by the
                    // five type switches and the bar window happens inside Scan.
                    var res = ChanAlert.Scan.ChanPickScan.Scan(
                        scopel, scopeTextl, watchl,
                        within: withinl, wantB1: b1l, wantB2: b2l, wantB3: b3l,
                        wantLei2: bLeil, wantDiv: bDivl,
                        eng: ChanEngine.XiaHongShuChan,
                        stop: stopRef,
                        onProgress: delegate(int d, int t, string m) {
                            _cpDone = d; _cpTotal = t;             // 只存数, 不碰 UI 线程的控件
                        });

                    // BeginInvoke throws if the panel's handle is gone, for example after the
                    // window has closed; that is logged instead of crashing the worker.
                    try { BeginInvoke((MethodInvoker)delegate() {
                        // Busy is cleared first, so even if the table rebuild below throws, the
                        // next manual or auto scan can still start.
                        _cpBusy = false;
                        if (_btnCpScan != null) _btnCpScan.Enabled = true;
                        if (_btnCpStop != null) _btnCpStop.Enabled = false;
                        try {
                            // True when the auto timer is absent or stopped; only then are results
                            // offered to TryProcessReactive, while a timer-driven round sends
                            // every row straight to the table.
                            bool liveCp = _cpAutoTimer == null || !_cpAutoTimer.Enabled;
                            // Every finished scan replaces what came before: the reactive items
                            // and all table rows are cleared.
                            ClearReactiveItems();
                            if (_lvCp != null) _lvCp.Items.Clear();
                            // A null result or point list is shown as a failure; the tab title
                            // goes back to the plain name.
                            if (res == null || res.Points == null) {
                                if (_lblCpStat != null) _lblCpStat.Text = "扫描失败";
                                _cpLastSummary = "扫描失败。";
                                RefreshChartPageButtons();
                                SetTabTitle(_lvCp, "缠论选股");
                            } else {
                                // Sorted in place before any row is pushed, so the table order
                                // follows this sort.
                                ChanAlert.Scan.ChanPickScan.SortByEase(res.Points);
                                List<string> dailyWatchNow = new List<string>();
                                // The watch list is read again now, not taken from watchl, so
                                // codes added while the scan ran are counted. Codes are trimmed
                                // and matched ignoring case.
                                try { if (_cfg != null) { foreach (WatchItem wi in _cfg.Items) if (wi != null && !string.IsNullOrEmpty(wi.Code)) dailyWatchNow.Add(wi.Code.Trim()); } } catch { }
                                HashSet<string> dailyWatchSet = new HashSet<string>(dailyWatchNow, StringComparer.OrdinalIgnoreCase);
                                for (int ii = 0; ii < res.Points.Count; ii++) {
                                    var p = res.Points[ii];
                                    if (p == null || string.IsNullOrEmpty(p.Code)) continue;
                                    // Key example: Kind B2 and Code 000001 give "CP_B2_000001_"
                                    // followed by SignalTime. When TryProcessReactive returns true
                                    // the point is not added to the table; otherwise PushChanPick
                                    // adds it.
                                    if (liveCp && TryProcessReactive(p, "CP_" + p.Kind + "_" + p.Code + "_" + p.SignalTime, "选股 " + p.KindText, dailyWatchSet.Contains(p.Code.Trim()))) continue;
                                    PushChanPick(p);
                                }
                                // These run after all rows are in, on every completed scan.
                                UpdateReactiveHeight();
                                EnsureMenu(_lvCp, new EventHandler(delegate(object s, EventArgs e) { AddSelectedToWatch(_lvCp); }), new EventHandler(delegate(object s, EventArgs e) { OpenChart(_lvCp); }));
                                EnsureContextMenu(_lvCp);
                                Sizable(_lvCp);
                                UnifyRowHeight(_lvCp);
                                // The label and the cached summary get the same text, with any
                                // warning shown in 【】 in front.
                                if (_lblCpStat != null) _lblCpStat.Text =
                                    (res.Warning == null ? "" : "【" + res.Warning + "】") + res.Summary(scopeTextl);
                                _cpLastSummary = (res.Warning == null ? "" : "【" + res.Warning + "】") + res.Summary(scopeTextl);
                                if (_ttCp != null) _ttCp.SetToolTip(_lblCpStat, _cpLastSummary);
                                RefreshChartPageButtons();
                                // Each count adds a two-space prefix. For B1=0, B2=3, B3=1 the
                                // string is "  二买3  三买1"; Substring(2) removes the leading pair.
                                // When all counts are 0 the string is empty and the tab shows "-".
                                string buys = "";
                                if (res.B1 != 0) buys += "  一买" + res.B1;
                                if (res.B2 != 0) buys += "  二买" + res.B2;
                                if (res.B3 != 0) buys += "  三买" + res.B3;
                                // 实时情况: 选出几只、盯着哪只 —— 得用户一眼看见候选池已经定下来了。
                                string liveMark = liveCp
                                    ? "  · 实时盯盘中" + (reactiveItems == null ? "" : "（" + reactiveItems.Count + " 只）")
                                    : "";
                                // The page text carries the total count, the per-type counts and
                                // the live mark. SetTabTitle below gets a shorter title built from
                                // the count and the live mark.
                                if (_pageCp != null) _pageCp.Text = "  缠论选股 (" + res.Points.Count + ")  " + (buys.Length > 1 ? buys.Substring(2) : "-") + liveMark + "  ";
                                SetTabTitle(_lvCp, "缠论选股 (" + res.Points.Count + liveMark + ")");
                            }
                            // 持续选股就是拿来【定期攒信号】的 —— 每轮扫完顺手统计一次,
                            // 体检那两个「还少N条」就能自己涨。窗口开着就会刷。
                            try { RunSignalStatsInBackground(true); } catch { }
                        } catch (Exception ex) { ErrLog.Note("ScanPanel.ChanPick", ex); }
                    }); } catch (Exception ex) { ErrLog.Note("ScanPanel.Invoke", ex); }
                }
                catch (Exception ex) {
                    // Reached when Scan itself throws. It resets busy state, buttons and summary
                    // so that another scan can start.
                    try { BeginInvoke((MethodInvoker)delegate() {
                        _cpBusy = false;
                        if (_btnCpScan != null) _btnCpScan.Enabled = true;
                        if (_btnCpStop != null) _btnCpStop.Enabled = false;
                        if (_lblCpStat != null) _lblCpStat.Text = "扫描失败";
                        _cpLastSummary = "扫描失败。";
                        RefreshChartPageButtons();
                    }); } catch (Exception ex2) { ErrLog.Note("ScanPanel.Fail", ex2); }
                }
            });
            // A background thread, so a scan in progress does not keep the process running after
            // the window closes.
            th.IsBackground = true;
            th.Start();
        }
    }
}
