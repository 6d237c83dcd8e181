/*
 * Builds two scanner tabs inside the ScanPanel user control and adds static helpers that label and
 * describe hits from the 5+108 scan. Each builder creates a top panel of scan controls and a
 * details ListView, adds both to a new TabPage in _tabs, then calls ReorderTabs. Scanning and row
 * filling happen in RunWeakStrongScan, RunMa108PickScan, RefillWeakStrong and RefillMa108. This
 * file only wires buttons and checkboxes to those methods. The Ma108 checkboxes share the
 * _ma108Switch flag, so one user click causes exactly one refill.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        /// <summary>
        /// Creates the weak-to-strong tab and assigns the _btnWsScan, _nWsGap, _chkWsOnly,
        /// _chkWsActive, _chkWsPushPhone, _lblWsStatus and _lvWs fields. Other members of the
        /// partial class read these fields. Any exception is caught and sent to ErrLog.Note under
        /// this method's name, so a failure leaves the tab partly built or missing instead of
        /// breaking the panel.
        /// </summary>
        void BuildWeakStrongTab()
        {
            try
            {
                // The panel is 88 pixels tall to fit three rows: the controls row at top 7–11, the
                // status label at 42 and the note at 66.
                var ctl = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.FromArgb(248, 248, 250) };
                _btnWsScan = new Button { Text = "扫描弱转强", Left = 8, Top = 7, Width = 96, Height = 26, FlatStyle = FlatStyle.System };
                _btnWsScan.Click += (x, y) => RunWeakStrongScan();
                ctl.Controls.Add(_btnWsScan);

                var btnHist = new Button { Text = "历史回看", Left = 300, Top = 39, Width = 84, Height = 24, FlatStyle = FlatStyle.System, ForeColor = Color.FromArgb(150, 70, 20) };
                btnHist.Click += (x, y) => WeakStrongHistoryDialog();
                ctl.Controls.Add(btnHist);
                // The history button opens WeakStrongHistoryDialog. Its tooltip says only
                // non-empty results are archived, once per day.
                new ToolTip().SetToolTip(btnHist,
                    "看之前几天弱转强扫出来的票。\r\n\r\n" +
                    "★ 自动存档：每次扫描【出了结果】就存一份。\r\n" +
                    "  空结果不存、同一天不重复存 ——\r\n" +
                    "  所以只会看到真的选出过票的日子。");

                var lblG = new Label { Text = "高开≥", Left = 116, Top = 12, AutoSize = true };
                ctl.Controls.Add(lblG);
                // The gap threshold runs from 0 to 20 in steps of 0.5 with one decimal place and
                // starts at 2.0. The tooltip on _lvWs calls this the "today opened high" cutoff.
                _nWsGap = new NumericUpDown { Left = 158, Top = 9, Width = 54, DecimalPlaces = 1, Increment = 0.5M, Minimum = 0, Maximum = 20, Value = 2.0M };
                ctl.Controls.Add(_nWsGap);
                var lblG2 = new Label { Text = "%", Left = 214, Top = 12, AutoSize = true };
                ctl.Controls.Add(lblG2);

                // The Checked value is set in the initializer, before CheckedChanged is hooked up.
                // Building the tab therefore does not trigger RefillWeakStrong. The same pattern
                // is used for _chkWsActive and the Ma108 checkboxes.
                _chkWsOnly = new CheckBox { Text = "只看弱转强（昨天弱+今天高开）", Left = 240, Top = 11, AutoSize = true, Checked = true };
                _chkWsOnly.CheckedChanged += (x, y) => RefillWeakStrong();
                ctl.Controls.Add(_chkWsOnly);

                _chkWsActive = new CheckBox { Text = "只看前期活跃（近10日≥2板）", Left = 470, Top = 11, AutoSize = true, Checked = false, ForeColor = Color.FromArgb(30, 110, 60) };
                _chkWsActive.CheckedChanged += (x, y) => RefillWeakStrong();
                ctl.Controls.Add(_chkWsActive);

                // 服务端推送。9:25 判定完由服务端把名单发到手机，
                // 电脑关机/没开软件也照样收到。
                _chkWsPushPhone = new CheckBox { Text = "推送到手机上", Left = 690, Top = 11, AutoSize = true, ForeColor = Color.FromArgb(190, 60, 20), Checked = _cfg.WsPushPhone };
                _chkWsPushPhone.CheckedChanged += (x, y) => OnWsPushPhoneChanged();
                ctl.Controls.Add(_chkWsPushPhone);
                new ToolTip().SetToolTip(_chkWsPushPhone,
                    "勾上：服务端 9:25 判定完，把弱转强名单直接发到你手机。\n\r\n" +
                    "★ 跟【本机扫描】的区别：\r\n" +
                    "   · 服务端算 —— 你的电脑 9:25 开不开都会推\r\n" +
                    "   · 本机扫描 —— 只是你在这儿看，不发手机\r\n\r\n" +
                    "★ 前置条件：\r\n" +
                    "   ① 已登录（推送是按卡号发的）\r\n" +
                    "   ② 已在【设置 → 推送设置】里配好通道和令牌\r\n" +
                    "      （推荐 WxPusher：微信收，永久免费，每天 2000 条）\r\n\r\n" +
                    "★ 取消勾选 = 告诉服务端别再给我发了。");

                new ToolTip().SetToolTip(_chkWsActive,
                    "只留【扫描日之前 10 个交易日里涨停过 2 次以上】的票。\n\r\n" +
                    "★ 依据（你的两个真实案例）:\r\n" +
                    "   09-24 选出 3 只 → 涨停的 华英农业  前10日涨停 2 次\r\n" +
                    "   09-28 选出 9 只 → 涨停的 中新赛克  前10日涨停 4 次\r\n" +
                    "                     其余 6 只全是【1 次】, 全部收绿\r\n" +
                    "   两天合计 12 只: 次数>=2 的 4 只里涨停 2 只 (50%)\r\n" +
                    "                  次数==1 的 7 只里涨停 0 只\r\n\r\n" +
                    "★ 代价（想清楚再勾）:\r\n" +
                    "   · 票会少很多 —— 09-28 那天 9 只 → 2 只\r\n" +
                    "   · 会漏掉【冷门票突然启动】那一类:\r\n" +
                    "     09-28 的 深物业A 前10日涨停 0 次, 照样涨停了。\r\n\r\n" +
                    "★ 样本只有 12 个, 所以默认不勾。先挂着观察几天再决定。");

                var lblNote = new Label
                {
                    Left = 8,
                    Top = 66,
                    AutoSize = true,
                    ForeColor = Color.FromArgb(110, 110, 115),
                    Text = "★ 这是【早盘】信号：9:25 竞价出来就定了，回测买点是当天开盘价（跟尾盘低吸不是一回事）",
                };
                ctl.Controls.Add(lblNote);

                // The status text is chosen once, at build time, from BeforeAuction925(). If that
                // returns true, the label shows the pre-auction hint. Otherwise it shows the plain
                // start prompt. Nothing here updates it later.
                _lblWsStatus = new Label { Left = 8, Top = 42, AutoSize = false, Width = 1160, Height = 18, AutoEllipsis = true, ForeColor = Color.FromArgb(90, 90, 95), Text = BeforeAuction925() ? "★ 盘前：点【扫描弱转强】可先看【昨天弱】的候选（炸板/长上影/大阴），高开幅度等 9:25 竞价 —— 到点自动正式判定。" : "点【扫描弱转强】开始。" };
                ctl.Controls.Add(_lblWsStatus);

                // Columns are added in display order. In Details view, ListView maps subitems to
                // columns by index, so the code that fills rows must produce subitems in this same
                // order, 22 columns from 类型 to 至今%.
                _lvWs = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
                _lvWs.Columns.Add("类型", 130); _lvWs.Columns.Add("代码", 78); _lvWs.Columns.Add("名称", 96); _lvWs.Columns.Add("行业", 92);
                _lvWs.Columns.Add("今开", 66, HorizontalAlignment.Right);
                _lvWs.Columns.Add("高开%", 66, HorizontalAlignment.Right);
                _lvWs.Columns.Add("涨停率", 74, HorizontalAlignment.Right);
                _lvWs.Columns.Add("现价", 66, HorizontalAlignment.Right);
                _lvWs.Columns.Add("今日%", 66, HorizontalAlignment.Right);
                _lvWs.Columns.Add("昨天收%", 74, HorizontalAlignment.Right);
                _lvWs.Columns.Add("昨天高%", 74, HorizontalAlignment.Right);
                _lvWs.Columns.Add("弱在哪", 90);
                _lvWs.Columns.Add("连板", 58, HorizontalAlignment.Right);
                _lvWs.Columns.Add("活跃", 66, HorizontalAlignment.Right);
                _lvWs.Columns.Add("说明", 420);
                _lvWs.Columns.Add("真承接", 86);
                _lvWs.Columns.Add("资金", 150);
                _lvWs.Columns.Add("换手", 62, HorizontalAlignment.Right);
                _lvWs.Columns.Add("信号", 190);
                _lvWs.Columns.Add("当日高%", 70, HorizontalAlignment.Right);
                _lvWs.Columns.Add("当日收%", 70, HorizontalAlignment.Right);
                _lvWs.Columns.Add("至今%", 70, HorizontalAlignment.Right);
                Ui.DoubleBuffer(_lvWs);
                HookChartClick(_lvWs);

                var tp = new TabPage("  弱转强  ");
                // The Fill-docked list is added before the Top-docked panel. WinForms docks
                // later-added controls first, so the panel takes its top strip and the list fills
                // what is left. Reversing the order would let the list slide under the panel.
                tp.Controls.Add(_lvWs); tp.Controls.Add(ctl);
                _tabs.TabPages.Add(tp);
                ReorderTabs();

                new ToolTip().SetToolTip(_lvWs,
                    "【弱转强】—— 昨天走弱、今天高开的票。\r\n\r\n" +
                    "「昨天弱」三条（满足任一条）:\r\n" +
                    "   炸板   昨天最高摸到涨停价, 收盘没封住\r\n" +
                    "   长上影 昨天最高涨幅 >= +5%, 收盘涨幅 <= +1%\r\n" +
                    "   大阴线 昨天跌幅 <= -4%\r\n" +
                    "「今天高开」= 开盘价相对昨收 >= 你设的门槛（默认 +2%）\r\n\r\n" +
                    "★ 回测依据（1 年）:\r\n" +
                    "   只要昨天弱         D+3 -0.24%\r\n" +
                    "   只要今天高开        D+3 +0.76%\r\n" +
                    "   ★ 弱转强（两者同现） D+3 +1.40%\r\n" +
                    "   ★ 弱转强+昨天大阴线 D+3 +1.45%   ← 最强\r\n\r\n" +
                    "★ 买卖点: 这是【早盘】信号 —— 9:25 竞价出来就定了,\r\n" +
                    "  回测里的买入价就是【当天的开盘价】, 拿 1~3 天。\r\n" +
                    "  跟「尾盘低吸」（14:50 定、收盘买）不是一回事。\r\n\r\n" +
                    "★ 候选池: 近期涨停过的票 + 你的自选。\r\n" +
                    "  所以「炸板」「长上影」覆盖得比较全;\r\n" +
                    "  而「昨天大阴线」那种不在涨停池里的票, 只有在你自选里才会被扫到。\r\n\r\n" +
                    "★ 这一页只列形态, 不判断该不该买。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.BuildWeakStrongTab", ex); }
        }

        /// <summary>
        /// Creates the 5+108 tab and assigns _btnMa108Scan, _nMa108Days, the three filter
        /// checkboxes, _lblMa108St and _lvMa108. It uses the same catch-and-log pattern as the
        /// weak-to-strong builder.
        /// </summary>
        void BuildMa108PickTab()
        {
            try
            {
                var ctl = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(248, 248, 250) };
                _btnMa108Scan = new Button { Text = "扫描5+108", Left = 8, Top = 8, Width = 100, Height = 26, FlatStyle = FlatStyle.System };
                _btnMa108Scan.Click += (x, y) => RunMa108PickScan();
                ctl.Controls.Add(_btnMa108Scan);

                var lblD = new Label { Text = "金叉距今≤", Left = 120, Top = 13, AutoSize = true };
                ctl.Controls.Add(lblD);
                // The "golden cross within N trading days" limit can be set from 1 to 120 and
                // defaults to 30.
                _nMa108Days = new NumericUpDown { Left = 186, Top = 10, Width = 54, Minimum = 1, Maximum = 120, Value = 30 };
                ctl.Controls.Add(_nMa108Days);
                var lblD2 = new Label { Text = "个交易日", Left = 244, Top = 13, AutoSize = true };
                ctl.Controls.Add(lblD2);

                _chkMa108Rush = new CheckBox { Text = "只看【直接上攻】", Left = 522, Top = 12, AutoSize = true, Checked = true, ForeColor = Color.FromArgb(190, 30, 30) };
                // This makes "rush" and "pullback" mutually exclusive. Checking Rush raises
                // _ma108Switch, then unchecks Pull. Pull's own handler sees the flag and returns
                // at once, so RefillMa108 runs only once per click. The finally block clears the
                // flag even if the refill throws. Unchecking Rush leaves Pull as it is and simply
                // refills, which is how the "both off means show all" state is reached.
                _chkMa108Rush.CheckedChanged += (x, y) => { if (_ma108Switch) return; _ma108Switch = true; try { if (_chkMa108Rush.Checked && _chkMa108Pull != null) _chkMa108Pull.Checked = false; RefillMa108(); } finally { _ma108Switch = false; } };
                ctl.Controls.Add(_chkMa108Rush);
                _chkMa108Pull = new CheckBox { Text = "只看【回踩不破】", Left = 694, Top = 12, AutoSize = true, ForeColor = Color.FromArgb(30, 100, 60), Checked = false };
                // This mirrors the Rush handler with the two roles swapped. The null check skips
                // clearing the partner box if that box was never created.
                _chkMa108Pull.CheckedChanged += (x, y) => { if (_ma108Switch) return; _ma108Switch = true; try { if (_chkMa108Pull.Checked && _chkMa108Rush != null) _chkMa108Rush.Checked = false; RefillMa108(); } finally { _ma108Switch = false; } };
                ctl.Controls.Add(_chkMa108Pull);

                // 推荐档：按回测结果锁四个具体组合（见 Ma108RecGroup）。
                _chkMa108Rec = new CheckBox { Text = "★ 只看推荐（回测强档）", Left = 306, Top = 12, AutoSize = true, ForeColor = Color.FromArgb(150, 20, 110), Checked = false };
                // This box has no partner to clear. The flag still makes it return without
                // refilling if it changes while a Rush or Pull switch is in progress.
                _chkMa108Rec.CheckedChanged += (x, y) => { if (_ma108Switch) return; _ma108Switch = true; try { RefillMa108(); } finally { _ma108Switch = false; } };
                ctl.Controls.Add(_chkMa108Rec);
                new ToolTip().SetToolTip(_chkMa108Rec,
                    "从 34037 条入池样本回测里挑出来的【四档】，勾上只留这些：\r\n\r\n" +
                    "  ★ C 启动初期  直接上攻 + 已连涨 ≤3 天 + 距108线≥20%\r\n" +
                    "        3日均值 +1.31%，涨≥5% 26.7%，胜率 49.3%\r\n" +
                    "        （连涨 6~8 天再追是 -1.77%、胜率 33% —— 那一档【不】算推荐）\r\n" +
                    "  ★ B 一口不回头  金叉后一次都没靠近过108线20%以内（回踩≥20 且 距线≥20）\r\n" +
                    "        次日红盘率 54.4%（全池基准 45.4%），次日均值 +1.15%\r\n" +
                    "  ★ A 洗盘型(严)  回踩不破 + 量能≥3 + 振幅≥40 + 距今≥12\r\n" +
                    "        次日红盘率 52.1%，次日 +0.59%，3日 +0.88%\r\n" +
                    "  ★ A2 洗盘型(宽) 回踩不破 + 回踩≥5 + 振幅≥40 + 距今≥12\r\n" +
                    "        次日红盘率 50.6%，3日 +0.96%（票多时从这里挑）\r\n\r\n" +
                    "★ 一只票同时符合几档时，只标【最强的那一档】（C > B > A > A2）。\r\n\r\n" +
                    "★ 它不是稳赚：次日红盘率也就 50~54%，同一批票 3 天跌≥5% 的还有 28%，\r\n" +
                    "  靠少数几只大涨撑起来 —— 只能分散买，不能满仓单押。\r\n" +
                    "  只描述结构，不构成买卖建议。");

                _lblMa108St = new Label { Left = 8, Top = 42, AutoSize = false, Width = 1160, Height = 18, AutoEllipsis = true, ForeColor = Color.FromArgb(90, 90, 95), Text = "点【扫描5+108】开始 —— 全市场逐只判 M5×M108 金叉（约 1 分钟）。" };
                ctl.Controls.Add(_lblMa108St);

                _lvMa108 = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false };
                _lvMa108.Columns.Add("代码", 76); _lvMa108.Columns.Add("名称", 92); _lvMa108.Columns.Add("行业", 92);
                _lvMa108.Columns.Add("现价", 64, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("距108%", 74, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("最深回踩%", 86, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("量能", 58, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("前期振幅%", 78, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("金叉至今%", 78, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("距今", 54, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("走法", 76);
                _lvMa108.Columns.Add("推荐", 92);
                _lvMa108.Columns.Add("金叉日", 84);
                _lvMa108.Columns.Add("M5", 58, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("M108", 58, HorizontalAlignment.Right);
                _lvMa108.Columns.Add("结构说明", 320);
                Ui.DoubleBuffer(_lvMa108);
                HookChartClick(_lvMa108);
                // Only the 5+108 list gets ListSort attached. The weak-to-strong list above does
                // not.
                ListSort.Attach(_lvMa108);

                var tp = new TabPage("  5+108精选  ");
                // The list is added before the panel for the same docking-order reason as in the
                // weak-to-strong tab.
                tp.Controls.Add(_lvMa108); tp.Controls.Add(ctl);
                _tabs.TabPages.Add(tp);
                ReorderTabs();

                new ToolTip().SetToolTip(_lvMa108,
                    "【5+108精选】—— M5 上穿 M108（金叉）+ 收盘一直在 108 线上方。\r\n\r\n" +
                    "★ 两个勾选（互斥，勾哪个出哪个）：\r\n" +
                    "   直接上攻 = 金叉后没有一天收盘比前一天低 —— 冰山冷热那类，直接往上冲；\r\n" +
                    "   回踩不破 = 金叉后横过/回调过，但收盘一直不破 108 线 —— 九阳、新华那类。\r\n" +
                    "   两个都不勾 = 全部。\r\n\r\n" +
                    "★ 各列怎么看：\r\n" +
                    "   距108%     现价高出 108 线多少（越大 = 已经走得越远）\r\n" +
                    "   最深回踩%  金叉后收盘离 108 线最近到过多少（越大 = 一路没回头）\r\n" +
                    "   量能       金叉日+后2天均量 / 前20天均量（冰山冷热 13.9 倍）\r\n" +
                    "   前期振幅%  金叉前 20 天振幅（越小 = 横盘磨得越充分）\r\n\r\n" +
                    "★ 回测口径（60 个交易日 / 34037 条入池样本，次日开盘买→第3天收盘）：\r\n" +
                    "   全池平均 -0.48%，3 天涨≥5% 的比例 12.3%；\r\n" +
                    "   其中「金叉后一路没回头（最深回踩≥20%）」的那批 33.6%；\r\n" +
                    "   「贴着 108 线磨」的那批只有 8.7%。\r\n" +
                    "   ★ 只是结构统计，不是收益承诺 —— 同一批票跌≥5% 的比例也有 29%，\r\n" +
                    "     中位数只有 +0.54%，靠少数几只大涨撑起来的。\r\n\r\n" +
                    "★ 这一页只复用判据，外面那个【5+108选股】面板一行没改。\r\n" +
                    "双击看 K 线。");

                new ToolTip().SetToolTip(_chkMa108Rush,
                    "只留【金叉后没有一天收盘比前一天低】的票 —— 冰山冷热那种：\r\n" +
                    "低位横盘磨很久 → 金叉 → 直接一串阳线往上冲。\r\n" +
                    "\r★ 回测（60 个交易日 / 34037 条入池样本）：\r\n" +
                    "   这一类平均每天 19 只（最少 4 只，最多 49 只）。\r\n" +
                    "   同样离 108 线 >20% 的情况下，3 天涨≥5% 的比例 25.1%，\r\n" +
                    "   比「回踩不破」同档位的 17.8% 高一档。\r\n" +
                    "\r★★ 必须知道的一件事：【这个标签会变，不是漏票】\r\n" +
                    "   只要中间出【一天收阴】，它就立刻从「直接上攻」变成「回踩不破」——\r\n" +
                    "   票还在池子里，只是换了标签。回测里 58% 的直接上攻只出现【1 天】，\r\n" +
                    "   只有 20% 能在榜 3 天以上。\r\n" +
                    "   所以「昨天看到它、今天找不到了」不是 BUG —— 去看【回踩不破】那一栏，\r\n" +
                    "   或者把两个勾都取消，它还在。\r\n" +
                    "\r★ 什么时候这一类最好使（同样按回测）：\r\n" +
                    "   已经连涨 1~3 天 且 离 108 线 ≥20% → 3 日均值 +1.31%，涨≥5% 占 26.7%；\r\n" +
                    "   连涨到 6~8 天再追 → -1.77%、胜率掉到 33%（追高那一段是最差的）。\r\n" +
                    "   ★ 只是结构统计，不是收益承诺 —— 同一批票 3 天跌≥5% 的也有 28%。");

                new ToolTip().SetToolTip(_chkMa108Pull,
                    "只留【金叉后横过/回调过，但收盘一直不破 108 线】的票 —— 九阳股份、新华传媒那种原型：低位贴着 108 线磨，磨完再上。\r\n" +
                    "\r★ 说实话：回测里这一类是【统计上最弱】的一档（贴线最近的那批，\r\n" +
                    "  3 天涨≥5% 只有 8.7%）—— 但它的好处是位置低、波动小，\r\n" +
                    "  适合不追高的打法。你原来那个面板默认排的就是这一类。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.BuildMa108PickTab", ex); }
        }

        /// <summary>
        /// Assigns a hit to a recommendation tier by testing the tiers from strongest to weakest
        /// and returning the first match, so a hit that meets several tiers gets only the strongest
        /// label. For example, a hit with KindText 直接上攻, DaysSince 2, AbovePct 25 and MinAbovePct
        /// 22 also meets tier B but returns "★C 启动初期". Tier B is the only tier that does not check
        /// KindText.
        /// </summary>
        static string Ma108RecGroup(Ma108Scan.Hit h)
        {
            // A null hit gets the empty string, which Ma108RecRank turns into rank 9, meaning not
            // recommended.
            if (h == null) return "";
            // ★C 启动初期：直接上攻 + DaysSince 1~3 + AbovePct>=20
            // （连涨 6~8 天 -1.77% 那一档没进来）
            if (h.KindText == "直接上攻" && h.DaysSince >= 1 && h.DaysSince <= 3 && h.AbovePct >= 20) return "★C 启动初期";
            // ★B 一口不回头：MinAbovePct >= 20 且 AbovePct >= 20
            if (h.MinAbovePct >= 20 && h.AbovePct >= 20) return "★B 一口不回头";
            // ★A 洗盘型(严)：量能+振幅都够硬
            if (h.KindText == "回踩不破" && h.VolRatio >= 3 && h.BaseAmp >= 40 && h.DaysSince >= 12) return "★A 洗盘型";
            // ★A2 洗盘型(宽)：量能放宽，改看回踩
            if (h.KindText == "回踩不破" && h.MinAbovePct >= 5 && h.BaseAmp >= 40 && h.DaysSince >= 12) return "★A2 洗盘型";
            // Reaching this line means no tier matched. Example: a 回踩不破 hit with VolRatio 2,
            // MinAbovePct 8, BaseAmp 45 and DaysSince 15 fails tier A on volume but would already
            // have returned "★A2 洗盘型" on the line above. The same hit with MinAbovePct 3 instead
            // ends up here.
            return "";
        }

        /// <summary>0=★C 1=★B 2=★A 3=★A2 9=不在推荐档。排序键。</summary>
        static int Ma108RecRank(string g)
        {
            // The ranks depend on the exact label prefixes returned by Ma108RecGroup. If those
            // labels change, these tests must change with them.
            if (g.StartsWith("★C")) return 0;
            if (g.StartsWith("★B")) return 1;
            // The trailing space in "★A " is required. "★A2 洗盘型" also starts with "★A", so without
            // the space it would get rank 2 instead of 3. With the space it fails this test,
            // because its third character is '2', and it falls through to the next line.
            if (g.StartsWith("★A ")) return 2;
            if (g.StartsWith("★A2")) return 3;
            // The empty string and any unrecognised label sort after every real tier.
            return 9;
        }

        /// <summary>
        /// Builds the explanation text for a hit from four parts joined by full-width bars: a
        /// phrase for the kind, the minimum distance to the line after the cross, the volume ratio
        /// and the 20-day base amplitude. The caller must pass a non-null hit. This method has no
        /// null guard, unlike Ma108RecGroup.
        /// </summary>
        static string Ma108Note(Ma108Scan.Hit h)
        {
            // The kind phrase is chosen by exact string match on KindText.
            string s;
            // Only 直接上攻 and 刚金叉 get their own phrases. Any other KindText, including unexpected
            // values, is described as the "pulled back but held above 108" case.
            if (h.KindText == "直接上攻") s = "金叉后没一天收阴，直接往上冲";
            else if (h.KindText == "刚金叉") s = "刚金叉，走法还看不出";
            else s = "金叉后横过/回调过，收盘一直不破 108 线";
            // MinAbovePct is shown with one decimal place, for example 0.63 becomes 0.6%.
            s += "｜金叉后最小距线 " + h.MinAbovePct.ToString("F1") + "%";
            // A qualifier is added only at the extremes. At 20 or more it reads "never looked
            // back", and at 1 or less it reads "grinding on the line". A value such as 8.4 gets no
            // qualifier, and 1.0 counts as grinding.
            if (h.MinAbovePct >= 20) s += "（一路没回头）"; else if (h.MinAbovePct <= 1) s += "（贴着线磨）";
            // The volume ratio has one decimal place. The tooltip defines it as the mean volume of
            // the cross day plus the next two days, divided by the mean volume of the prior 20
            // days.
            s += "｜量能 " + h.VolRatio.ToString("F1") + "倍";
            // The base amplitude is rounded to a whole percent, for example 43.6 becomes 44%.
            s += "｜前20日振幅 " + h.BaseAmp.ToString("F0") + "%";
            // The result is a single line with no trailing separator, meant for the 结构说明 column.
            return s;
        }
    }
}
