/*
 * Builds the whole ScanPanel interface: a 146-pixel top strip of selectors, switches, filters and
 * action buttons, and a tab control whose list pages are made through MakeList. Most switches
 * write their new value into _cfg and call _cfg.Save() at once, so the choice survives a restart.
 * Filter and sort controls only call ApplyFilter or RerankPickTables, which reorder or hide rows
 * already on screen. Action buttons call RunScan, RunSelect, RunTailJudge and the backfill
 * methods. A Resize handler on the strip right-aligns the button columns and hides the controls
 * that no longer fit, and the last steps add the tabs and strip to the panel and then reorder and
 * trim the tab pages.
 */
using System;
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
        /// Fills every control field this partial class uses afterwards (_cbDate, _cbBasis, _tabs,
        /// the list views and the rest), so those fields stay null until this has run.
        /// </summary>
        private void BuildUI()
        {
            // 顶部扫描条
            Panel top = new Panel { Dock = DockStyle.Top, Height = 146, BackColor = Color.FromArgb(248, 249, 252) };
            // 底部画一根淡分隔线
            top.Paint += (s, e) =>
            {
                // The pen is created and disposed on every paint, so the handler holds no drawing
                // resource between repaints.
                using (Pen p = new Pen(Color.FromArgb(215, 218, 225)))
                {
                    // Drawing at Height - 1 keeps the separator inside the client area; a line at
                    // Height would be clipped off.
                    e.Graphics.DrawLine(p, 0, top.Height - 1, top.Width, top.Height - 1);
                }
            };

            // 回看行：日期下拉
            {
                // The replay row sits at a fixed x of 726 and is not moved by the Resize handler
                // below.
                Label lbl = new Label { Text = "回看:", Left = 726, Top = 10, Width = 40, Height = 20, ForeColor = Color.FromArgb(90, 90, 95) };
                top.Controls.Add(lbl);
                // A DropDownList combo only accepts its own items, so every selection goes through
                // OnDatePicked.
                _cbDate = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Left = 768, Top = 7, Width = 124,
                };
                _cbDate.SelectedIndexChanged += (s, e) => OnDatePicked();
                // The list is rebuilt each time the drop-down opens, so a date that appeared while
                // the panel was open shows up without a restart.
                _cbDate.DropDown += (s, e) => RefreshDateList();   // 打开下拉前刷一次，能看到今天新的一天
                top.Controls.Add(_cbDate);

                Button btnLive = new Button
                {
                    Text = "回到最新",
                    Left = 898, Top = 6, Width = 86, Height = 24,
                    FlatStyle = FlatStyle.System,
                };
                // The "back to latest" button has two paths because setting SelectedIndex to the
                // value it already holds raises no SelectedIndexChanged event.
                btnLive.Click += (s, e) =>
                {
                    // When the combo holds items and is not on the first entry, selecting entry 0
                    // reloads through OnDatePicked. When it is already on 0, has no items or is
                    // null, RestoreLive is called directly so the click still forces a reload.
                    if (_cbDate != null && _cbDate.Items.Count > 0 && _cbDate.SelectedIndex != 0)
                        _cbDate.SelectedIndex = 0;          // 会触发 OnDatePicked
                    else RestoreLive();                     // 已经在最新：强制再读一次
                };
                top.Controls.Add(btnLive);

                // ---- 涨停池的"基准"选择（右上角，单选决定）----
                _lblBasis = new Label { Text = "基准:", Top = 78, Left = 722, Width = 40, Height = 20, ForeColor = Color.FromArgb(90, 90, 95) };
                top.Controls.Add(_lblBasis);
                _cbBasis = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Top = 75, Left = 766, Width = 150,
                };
                // These four items are ordered to match the integer stored in _cfg.BoardBasis,
                // indices 0 to 3.
                _cbBasis.Items.Add("智能（推荐）");
                _cbBasis.Items.Add("自动（当天优先）");
                _cbBasis.Items.Add("用当天涨停池");
                _cbBasis.Items.Add("用上一交易日涨停池");
                // A stored value outside 0..3 falls back to 0; for example a BoardBasis of 7 or -1
                // shows the first entry. The index is set before the handler is attached, so
                // loading it neither saves nor posts a message.
                _cbBasis.SelectedIndex = _cfg.BoardBasis >= 0 && _cfg.BoardBasis <= 3 ? _cfg.BoardBasis : 0;
                _cbBasis.SelectedIndexChanged += (s, e) =>
                {
                    // The new index is saved at once, but the message below states that it only
                    // takes effect on the next scan, and the handler starts no scan itself.
                    _cfg.BoardBasis = _cbBasis.SelectedIndex;
                    _cfg.Save();
                    Post("涨停池基准已改为【" + _cbBasis.Text + "】。下次【开始选股】生效。");
                    // Each of the four indices posts its own explanation; the final else covers
                    // index 3, because the combo cannot hold any other index.
                    if (_cbBasis.SelectedIndex == 0)
                        Post("智能 = 收盘前用昨天的池（今天能操作的票）；收盘后用今天的池（明天的候选）。");
                    else if (_cbBasis.SelectedIndex == 1)
                        Post("自动 = 当天有数据就用当天。注意 9:25 一过当天池只有竞价涨停那几家，名单会突然变很少。");
                    else if (_cbBasis.SelectedIndex == 2)
                        Post("用当天 = 候选是「今天首板 → 明天冲二板」。早上 9:25 前池子是空的。");
                    else
                        Post("用上一交易日 = 候选是「昨天首板 → 今天冲二板」，今天可以操作。");
                };
                top.Controls.Add(_cbBasis);
            }
            // ---- 1进2 / 2进3 的【排序方式】----
            // 历史回填实测，按换手率排序后：
            //   · 换手 <5%   → 次日打上二板 35.7% · 次日收盘均 +5.19%  （基准 26.2% / +1.53%）
            //   · 换手 ≥5%   → 次日打上二板 17.9% · 次日收盘均 +1.53%
            // ★ 换手越小越强，但太小（<2%）往往是一字板，次日买不进 —— 甜点在 2~5%。
            // 只改【表内排序/筛选】，不影响任何判定。
            Label lPk = new Label { Text = "排序:", Left = 140, Top = 106, Width = 40, Height = 20, ForeColor = Color.FromArgb(90, 90, 95) };
            // The pick-sort label and combo sit on the lower row at x 140 and 182, and the Resize
            // handler hides both together.
            top.Controls.Add(lPk);
            _cbPickSort = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Left = 182, Top = 104, Width = 134,
            };
            // The item order is the mode number stored in _pickSortMode: 0 is structure score, 1
            // puts low turnover first, and 2 hides rows with turnover of 5% or more.
            _cbPickSort.Items.Add("结构分（默认）");
            _cbPickSort.Items.Add("惜售优先（换手小的在前）");
            _cbPickSort.Items.Add("只看惜售（换手<5%）");
            // Index 0 is set before the handler is attached, so startup triggers no rerank, and
            // the mode is not read from or saved to config.
            _cbPickSort.SelectedIndex = 0;
            _cbPickSort.SelectedIndexChanged += (s, e) =>
            {
                // Any exception from the rerank or the message is logged through ErrLog.Note with
                // this control's tag instead of escaping the event handler.
                try
                {
                    _pickSortMode = _cbPickSort.SelectedIndex;
                    // Only the rows already in the 1-to-2 and 2-to-3 tables are reordered or
                    // hidden. No scan runs, and the turnover values stay those captured at scan
                    // time.
                    RerankPickTables();
                    // The nested conditional checks mode 1, then mode 2, and treats any other
                    // value as mode 0.
                    Post(_pickSortMode == 1
                        ? "1进2 / 2进3 已切到【惜售优先】—— 换手小的排前面。★ 换手数据来自扫描时那一刻。"
                        : _pickSortMode == 2
                        ? "1进2 / 2进3 已切到【只看惜售（换手<5%）】。★ 换手数据来自扫描时那一刻, 不是实时值。"
                        : "1进2 / 2进3 回到【结构分】排序。");
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel._cbPickSort", ex); }
            };
            top.Controls.Add(_cbPickSort);
            ToolTip tipPk = new ToolTip();
            // The tooltip repeats the turnover statistics from the comment above, the 2 to 5%
            // band, and the note that this setting changes only sorting and display.
            tipPk.SetToolTip(_cbPickSort,
                "【1进2 / 2进3】两张表怎么排。\r\n\r\n" +
                "· 结构分（默认）—— 按软件算的结构分从高到低。\r\n\r\n" +
                "· 惜售优先 —— 换手率小的排前面（换手 <5% 的排最前）。\r\n" +
                "  依据: 1进2 历史记录里, 换手 <5% 的票「第二天打上二板」35.7%,\r\n" +
                "  换手 ≥5% 只有 17.9%（基准 26.2%）; 次日收盘均 +5.19% 对 +1.53%。\r\n" +
                "  ★ 换手越小越强, 但太小（<2%）往往是一字板, 第二天买不进 —— \r\n" +
                "    能下手的甜点在 2~5%。\r\n\r\n" +
                "· 只看惜售 —— 把换手 ≥5% 的直接藏起来, 只留换手 <5% 的。\r\n\r\n" +
                "★ 换手是【选股那一刻】记下来的, 盘中不会变;\r\n" +
                "  这一项只影响排序/显示, 不改变任何判定结果。");


            // _mood and _status start at 700 pixels wide, and the Resize handler sets both to the
            // strip width minus 290.
            _mood = new Label
            {
                Left = 12, Top = 6, Width = 700, Height = 40,
                Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
                Text = "尚未扫描。点【开始选股】。",
            };
            top.Controls.Add(_mood);

            _status = new Label { Left = 12, Top = 48, Width = 700, Height = 18, ForeColor = Color.Gray };
            top.Controls.Add(_status);

            // ---- 自动触发开关：把"自动"和一堆按钮分开 ----
            {
                Label lblAuto = new Label { Text = "自动:", Left = 12, Top = 78, Width = 38, Height = 18, ForeColor = Color.FromArgb(90, 90, 95) };
                top.Controls.Add(lblAuto);

                // Checked is set from config inside the initializer, before CheckedChanged is
                // attached, so loading the stored value does not write it straight back.
                _cbAutoSel = new CheckBox
                {
                    Text = "9:25选股",
                    Left = 52, Top = 76, Width = 88, Height = 22,
                    Checked = _cfg.AutoSelect925,
                };
                // Each toggle of the 9:25 auto-select switch is saved at once; nothing here
                // schedules the run itself.
                _cbAutoSel.CheckedChanged += (s, e) => { _cfg.AutoSelect925 = _cbAutoSel.Checked; _cfg.Save(); };
                top.Controls.Add(_cbAutoSel);

                _cbAutoTail = new CheckBox
                {
                    Text = "14:50判定",
                    Left = 142, Top = 76, Width = 96, Height = 22,
                    Checked = _cfg.AutoTail1450,
                };
                _cbAutoTail.CheckedChanged += (s, e) => { _cfg.AutoTail1450 = _cbAutoTail.Checked; _cfg.Save(); };
                top.Controls.Add(_cbAutoTail);

                Label lblSep = new Label { Text = "|", Left = 244, Top = 78, Width = 8, Height = 18, ForeColor = Color.FromArgb(200, 200, 205) };
                top.Controls.Add(lblSep);

                Label lblFilt = new Label { Text = "筛选:", Left = 258, Top = 78, Width = 38, Height = 18, ForeColor = Color.FromArgb(90, 90, 95) };
                top.Controls.Add(lblFilt);

                // Despite the field name, this box filters by score: toggling it only calls
                // ApplyFilter and is not saved to config.
                _cbOnlyBuy = new CheckBox
                {
                    // 字段名沿用 _cbOnlyBuy，显示为"只看高分"。
                    Text = "只看高分",
                    Left = 298, Top = 76, Width = 94, Height = 22,
                };
                _cbOnlyBuy.CheckedChanged += (s, e) => ApplyFilter();
                top.Controls.Add(_cbOnlyBuy);

                // 只看安全票：切换后保存并重新扫描
                _cbSafeOnly = new CheckBox
                {
                    Text = "只看安全票",
                    Left = 612, Top = 76, Width = 104, Height = 22,
                    ForeColor = Color.FromArgb(30, 130, 70),
                    Checked = _cfg.SafeOnly,
                };
                // Unlike the other filters, this switch saves its value and starts a full
                // RunScan(false, false). Because Checked is set before this handler is attached,
                // building the UI does not start a scan.
                _cbSafeOnly.CheckedChanged += (s, e) => { _cfg.SafeOnly = _cbSafeOnly.Checked; _cfg.Save(); RunScan(false, false); };
                top.Controls.Add(_cbSafeOnly);

                // 结构分 / 连板 下限筛选，默认 结构分≥60、连板≥1。
                {
                    Label lblMS = new Label { Text = "结构分≥", Left = 398, Top = 78, Width = 56, Height = 18, ForeColor = Color.FromArgb(90, 90, 95) };
                    top.Controls.Add(lblMS);
                    // The score floor ranges over 0..100 and starts at 60, and the board floor on
                    // the next row ranges over 0..10 and starts at 1. Neither is read from or
                    // saved to config, so both return to these defaults whenever the UI is
                    // rebuilt.
                    _nMinScore = new NumericUpDown { Left = 456, Top = 76, Width = 52, Height = 22, Minimum = 0, Maximum = 100, Value = 60 };
                    _nMinScore.ValueChanged += (s, e) => ApplyFilter();
                    top.Controls.Add(_nMinScore);

                    Label lblMB = new Label { Text = "连板≥", Left = 516, Top = 78, Width = 44, Height = 18, ForeColor = Color.FromArgb(90, 90, 95) };
                    top.Controls.Add(lblMB);
                    _nMinBoards = new NumericUpDown { Left = 562, Top = 76, Width = 44, Height = 22, Minimum = 0, Maximum = 10, Value = 1 };
                    _nMinBoards.ValueChanged += (s, e) => ApplyFilter();
                    top.Controls.Add(_nMinBoards);
                }

                // Selector.MaxAmpHard and _cfg.TailMaxAmp are both set to 5.0 each time the UI is
                // built, replacing any stored value, and any exception from this is swallowed.
                // _cfg is not saved here.
                try { ChanAlert.Scan.Selector.MaxAmpHard = 5.0; _cfg.TailMaxAmp = 5.0; } catch { }

                // ★ 尾盘回看的排序方式
                BuildTailSortUI(top);

                // ---- 选股按钮组（左边缘在 Resize 里按宽度摆放）----
                _btnScan = new Button { Text = "开始选股", Top = 6, Width = 104, Height = 28 };
                // The button has no Left yet; the Resize handler places it in the left button
                // column.
                _btnScan.Click += (s, e) => RunScan(false, false);
                top.Controls.Add(_btnScan);

                _btnMood = new Button { Text = "全市场情绪", Top = 6, Width = 104, Height = 28 };
                // The market-mood button sets _forcePool before calling RunScan(true, false),
                // which the plain scan button does not do.
                _btnMood.Click += (s, e) => { _forcePool = true; RunScan(true, false); };
                top.Controls.Add(_btnMood);

                _btnAuction = new Button { Text = "9:25 竞价选股", Top = 38, Width = 104, Height = 28 };
                // The auction button calls RunSelect(true) rather than RunScan.
                _btnAuction.Click += (s, e) => RunSelect(true);
                top.Controls.Add(_btnAuction);

                _btnBackfill = new Button { Text = "回补涨停史", Top = 38, Width = 104, Height = 28 };
                _btnBackfill.Click += (s, e) => Backfill();
                top.Controls.Add(_btnBackfill);

                _btnTail = new Button { Text = "14:50 尾盘判定", Top = 70, Width = 104, Height = 28 };
                _btnTail.Click += (s, e) => RunTailJudge();
                top.Controls.Add(_btnTail);

                _btnHistBack = new Button { Text = "回补选股历史", Top = 70, Width = 104, Height = 28, ForeColor = Color.FromArgb(30, 70, 150) };
                _btnHistBack.Click += (s, e) => BackfillScanHistory();
                top.Controls.Add(_btnHistBack);

                // ---- "本页全部加入监控"按钮 ----
                _btnAddAll = new Button { Text = "本页全部加入监控", Top = 102, Width = 122, Height = 28,
                    ForeColor = Color.FromArgb(190, 60, 30) };
                // AddAllToWatch is called with no arguments, so which rows count as "this page" is
                // decided inside that method.
                _btnAddAll.Click += (s, e) => AddAllToWatch();
                top.Controls.Add(_btnAddAll);

                // ★ 实时跟随排序：
                //   不勾 —— 点了表头排序之后, 新行 / 行情刷新都【不会再动】,
                //   要按最新数据重排再点一下表头。想让表一直按你排的方式盯,就先排好再勾这个。
                //   ★ 对【所有表】生效
                _cbSortFollow = new CheckBox
                {
                    Text = "实时跟随排序",
                    Left = 12, Top = 104, Width = 110, Height = 22,
                    Checked = _cfg.SortFollow,
                };
                // ListSort.AutoFollow is set here from config as well, because assigning Checked
                // in the initializer above did not run the handler.
                ListSort.AutoFollow = _cfg.SortFollow;
                // A toggle saves the setting and updates the static ListSort.AutoFollow, which the
                // tooltip says affects every table, then posts a message describing the new
                // behaviour.
                _cbSortFollow.CheckedChanged += (s, e) =>
                {
                    _cfg.SortFollow = _cbSortFollow.Checked;
                    _cfg.Save();
                    ListSort.AutoFollow = _cbSortFollow.Checked;
                    Post(_cbSortFollow.Checked
                        ? "已开【实时跟随排序】：每拍刷新都会按你排的那一列重排 —— 盯\"现在谁最强\"用这个（表格会跟着动）。"
                        : "已关【实时跟随排序】：点表头排完就固定住，之后只更新数字，行不会动 —— 想按最新数据重排再点一下表头即可。");
                };
                {
                    ToolTip ts = new ToolTip();
                    // The tooltip explains that with the box cleared the rows keep their place
                    // between 3-second refreshes, and with it checked they are re-sorted on every
                    // refresh.
                    ts.SetToolTip(_cbSortFollow,
                        "点了表头排序之后，行情每 3 秒刷新一次，表格要不要跟着重排？\r\n\r\n" +
                        "· 不勾（推荐）—— 排完就固定住。数字照常在变，但【行不会挪位置】，\r\n" +
                        "  看得住某一行。想按最新数据重排，再点一下表头就行。\r\n\r\n" +
                        "· 勾上 —— 每一拍都按你排的那列重新排序。适合专门盯\"这一刻谁涨得最猛\"，\r\n" +
                        "  代价是表格一直在动（相邻名次会互相换位）。\r\n\r\n" +
                        "★ 这个开关对所有表生效（量化选股 / 涨停监控 / 缠论低吸 / 弱转强…）。");
                    top.Controls.Add(_cbSortFollow);
                }
                // The handler right-aligns the two button columns and then hides controls in order
                // of how much room they need. At width 1200: bx = 934, bx2 = 1044, mx = 922, and
                // the basis combo gets min(922 - 766, 150) = 150.
                top.Resize += (s, e) =>
                {
                    int w = top.Width;                      // 动态取
                    // The left button column starts 266 pixels from the right edge and the right
                    // column 156 from it, so each 104-wide button keeps a small gap.
                    int bx = w - 266;                       // 左右两列按钮的左边缘
                    int bx2 = w - 156;
                    _btnScan.Left = bx;
                    _btnMood.Left = bx2;
                    _btnAuction.Left = bx;
                    _btnBackfill.Left = bx2;
                    _btnTail.Left = bx;
                    _btnHistBack.Left = bx2;                // 尾盘判定 / 回补选股历史
                    _btnAddAll.Left = bx;
                    // _mood and _status end 24 pixels before the left button column: w - 290
                    // versus w - 266.
                    _mood.Width = w - 290;
                    _status.Width = w - 290;
                    int mx = bx - 12;      // 与左列按钮之间留 12px
                    // The basis combo needs at least 100 pixels between x 766 and mx, so it shows
                    // only when w is 1144 or more. At w = 1160, mx = 882 and the combo is 116
                    // wide; at w = 1100 the label and combo are hidden.
                    if (mx - 766 < 100)    // 宽度不够就收窄下拉框，再不够就藏起来
                    {
                        _lblBasis.Visible = false; _cbBasis.Visible = false;
                    }
                    else
                    {
                        _lblBasis.Visible = true; _cbBasis.Visible = true;
                        _cbBasis.Width = mx - 766 > 150 ? 150 : mx - 766;
                    }
                    // 安全票开关从 612 开始，挤不下就藏起来。
                    if (_cbSafeOnly != null)
                    {
                        // The safe-only box is 104 wide starting at x 612, so it shows only when
                        // mx is 716 or more, which means w is 994 or more.
                        int avail = mx - 612;
                        _cbSafeOnly.Visible = avail >= 104;
                    }
                    if (_cbPickSort != null)
                    {
                        // The pick-sort combo runs from x 182 to 316 and must end 12 pixels before
                        // bx, so it shows when bx is 328 or more, which means w is 594 or more.
                        // Its label lPk is shown or hidden with it.
                        bool okPk = (bx - 12 - 182) >= 134;         // 要塞进下排
                        _cbPickSort.Visible = okPk; lPk.Visible = okPk;
                    }
                    // The sort-follow box runs from x 12 and needs 110 pixels plus a 12-pixel gap
                    // before bx, so it shows when bx is 134 or more.
                    if (_cbSortFollow != null)
                        _cbSortFollow.Visible = (bx - 12 - 12) >= 110;  // 挤不下就藏起来，不遮"本页全部加入监控"
                };

                // 页签容器，MakeList 直接往里加页。
                _tabs = new TabControl { Dock = DockStyle.Fill };

                // Each header array is paired by position with a width array of the same length
                // (12 here). MakeList receives _tabs and returns the list it created.
                _lvLadder = MakeList(_tabs, "连板梯队",
                    new[] { "连板", "代码", "名称", "现价", "涨幅%", "封板时间", "封单", "开板", "换手%", "流通", "题材", "真承接" },
                    new[] { 46, 78, 92, 62, 60, 74, 70, 46, 56, 60, 180, 86 });

                // The 1-to-2 and 2-to-3 tables use the same 13 headers and widths.
                _lv12 = MakeList(_tabs, "1进2候选",
                    new[] { "得分", "代码", "名称", "竞价", "现价", "涨幅%", "主力资金", "流通", "封单", "首封", "涨停基因", "真承接", "选中理由" },
                    new[] { 48, 78, 92, 72, 62, 60, 92, 60, 70, 70, 110, 86, 340 });

                _lv23 = MakeList(_tabs, "2进3候选",
                    new[] { "得分", "代码", "名称", "竞价", "现价", "涨幅%", "主力资金", "流通", "封单", "首封", "涨停基因", "真承接", "选中理由" },
                    new[] { 48, 78, 92, 72, 62, 60, 92, 60, 70, 70, 110, 86, 340 });

                // The tail-dip table has 20 headers and 20 widths.
                _lvTail = MakeList(_tabs, "N字股尾盘低吸",
                    new[] { "结论", "结构分", "代码", "名称", "行业", "现价", "今日%", "竞价%", "回调%", "回调天", "曾连板", "题材", "今日量能", "主力资金", "5日线", "止损价", "目标价", "持有天", "真承接", "入选理由" },
                    new[] { 84, 56, 78, 88, 92, 62, 58, 62, 58, 56, 56, 96, 84, 130, 132, 84, 116, 52, 86, 300 });
                {
                    ToolTip tipTail = new ToolTip();
                    // The tooltip separates live columns, current price and today's percent, from
                    // the scan-time snapshot columns, and defines the volume column as today's
                    // volume divided by the average of the previous five days.
                    tipTail.SetToolTip(_lvTail,
                        "【现价】【今日%】是实时值, 会跟着行情刷新(回看历史时也刷)\r\n" +
                        "其余列(竞价%/回调%/结论/结构分...)是选股那一刻的历史快照\r\n" +
                        "今日量能 = 今天的成交量 ÷ 前5天平均成交量\r\n" +
                        "   只有平时33% = 今天成交比平时少三分之二\r\n" +
                        "                卖的人变少了，抛压衰竭 —— 这是尾盘回调想要的状态\r\n" +
                        "   和平时差不多 = 量能没变化\r\n" +
                        "   是平时1.6倍 = 今天成交比平时多一半，可能有人在大量出\r\n\r\n" +
                        "主力资金 = 超大单 + 大单的净额（机构/大户的钱）\r\n" +
                        "   φ = 净占比≥8%，主力大举进场；⚠ = 净占比≤-8%，主力大举撤退");
                }
                // 「今日精选」—— 1进2 和 2进3 合成一张表。
                // 每段内部: 竞价 +2%~+6% 档在前, 同档按未封顶的原始分。
                _lvPick = MakeList(_tabs, "今日精选",
                    new[] { "排名", "得分", "代码", "名称", "行业", "竞价", "现价", "涨幅%", "主力资金", "大单净额", "资金性质", "流通", "封单", "首封", "涨停基因", "真承接", "选中理由" },
                    new[] { 62, 48, 78, 92, 92, 72, 62, 60, 92, 90, 84, 60, 70, 70, 110, 86, 300 });
                {
                    ToolTip tipPick = new ToolTip();
                    // The tooltip describes the combined table: the top 10 from 1-to-2 and the top
                    // 5 from 2-to-3, ordered first by auction band and then by uncapped raw score.
                    // It also gives the size thresholds for large-order net flow and the four
                    // labels for the fund-flow type.
                    tipPick.SetToolTip(_lvPick,
                        "两段合在一张表里:\r\n" +
                        "  上段「1-1 … 1-10」= 1进2 候选里, 竞价最好的前 10 只\r\n" +
                        "  下段「2-1 … 2-5」 = 2进3 候选里, 竞价最好的前 5 只\r\n\r\n" +
                        "每段内部的排序规则:\r\n" +
                        "  ① 竞价落在 +2%~+6%（打分里加分最多的一档）的排前面\r\n" +
                        "  ② 同一档内按【未封顶的原始分】从高到低\r\n\r\n" +
                        "为什么要用「未封顶的原始分」:\r\n" +
                        "  七个维度的满分加起来是 122, 但界面上封顶显示 100 ——\r\n" +
                        "  只比显示分的话, 高分票全并列, 竞价加的分也看不出来。\r\n\r\n" +
                        "【大单净额】= 逐笔成交里【单笔金额超过门槛】的主动买 − 主动卖。\r\n" +
                        "  门槛按流通市值分档（<50亿 50万 / 50~100亿 100万 / 100~300亿 200万 /\r\n" +
                        "  300~1000亿 500万 / >1000亿 1000万）。\r\n" +
                        "  它跟【主力资金】不是一回事: 主力资金是东财按单子大小估的,\r\n" +
                        "  这个是腾讯逐笔里真成交掉的大单, 20 秒更新一次。\r\n\r\n" +
                        "【资金性质】—— 把上面两个数放在一起看, 只描述【现在正在发生什么】:\r\n" +
                        "  真拉升   = 主力净流入 + 价格在涨（钱推着价格走）\r\n" +
                        "  压着买   = 主力净流入 + 价格没涨（有人在低位接）\r\n" +
                        "  虚涨     = 价格在涨 + 主力净流出（涨得不实, 就是俗称「骗人」的那种）\r\n" +
                        "  资金退   = 主力净流出 + 价格也在跌\r\n" +
                        "  （带 ⚠ 表示大单净额和主力资金方向相反 —— 两个口径打架, 这类要留神）\r\n\r\n" +
                        "「竞价最佳」只表示开盘位置落在加分最多的那一档,\r\n" +
                        "不代表这只票最好、也不代表风险最低。详见【竞价说明】页。");
                }

                // 「大单监控」已并进「涨停监控」，但表本身留着 —— 先建出来，再把整页摘掉。
                _lvBig = MakeList(_tabs, "大单监控",
                    new[] { "净额排位", "代码", "名称", "现价", "涨幅%", "大单买", "大单卖", "净额", "占成交额", "占流通", "流通", "门槛", "最新大单" },
                    new[] { 70, 78, 92, 62, 60, 86, 86, 90, 76, 70, 60, 66, 150 });
                // The big-order list is built through MakeList like the others and then its tab
                // page is removed, so _lvBig and the tooltip below stay in memory but have no
                // visible page.
                RemoveTabPageOf(_lvBig);
                {
                    ToolTip tipBg = new ToolTip();
                    // The tooltip states that ranking divides net amount by float market value, so
                    // an equal net inflow weighs more on a small-cap stock than on a large one.
                    tipBg.SetToolTip(_lvBig,
                        "盯的是【这次选出来的候选票】(1进2 + 2进3 + 尾盘低吸), 不是整个自选股。\r\n" +
                        "数据是腾讯的逐笔成交, 只抓【主动买/主动卖】的大单。\r\n\r\n" +
                        "「大单」的门槛按【流通市值】分档 —— 固定一个数字没意义:\r\n" +
                        "  <50亿 50万   50~100亿 100万   100~300亿 200万\r\n" +
                        "  300~1000亿 500万   >1000亿 1000万\r\n\r\n" +
                        "排序用【净额 ÷ 流通市值】而不是净额本身 ——\r\n" +
                        "  小盘股 2000万净流入 和 大盘股 2000万 完全不是一回事, 比值才能横向比。\r\n\r\n" +
                        "逐笔数据只有 A股/ETF 有; 期货、美股、指数取不到。\r\n" +
                        "这个表按 20 秒一轮刷新, 只在切到这个页的时候才抓(省流量)。");
                }

                // 涨停监控 —— 盯的是【候选池】（1进2 + 2进3 的票），不是整个自选股。
                _lvZt = MakeList(_tabs, "涨停监控",
                    new[] { "代码", "名称", "现价", "涨幅%", "涨停价", "状态", "封单额", "封成比", "大单净额", "封板结构", "换手%", "外盘/内盘", "封板时间", "炸板" },
                    new[] { 80, 100, 66, 66, 66, 96, 92, 72, 88, 104, 66, 118, 90, 60 });
                {
                    ToolTip tipZt = new ToolTip();
                    // The tooltip defines seal amount as bid-one volume × 100 × bid-one price and
                    // the seal ratio as seal amount ÷ turnover. It also lists the six conditions
                    // counted in the seal-structure column.
                    tipZt.SetToolTip(_lvZt,
                        "盘中盯【1进2 + 2进3 的候选票】的封板情况, 3 秒一轮。\r\n" +
                        "（大单监控已并到这里 —— 封单看「挂着多少」, 大单看「成交掉多少」。）\r\n\r\n" +
                        "状态说明:\r\n" +
                        "  🔴 封板中  = 现价在涨停价上, 买一挂着一堆单（封单）\r\n" +
                        "  ⚡ 刚封板  = 这一轮才封上的（响提示音 + 托盘气泡 + 推手机）\r\n" +
                        "  💥 炸板    = 摸过涨停但已经掉下来（会提示）\r\n" +
                        "  🔁 回封    = 炸过之后又封回去了\r\n" +
                        "  ○ 冲板中  = 涨 7% 以上但还没封\r\n" +
                        "  ○ 未封板  = 还在涨停价下面\r\n\r\n" +
                        "封单额 = 买一量 × 100 × 买一价。\r\n" +
                        "  买一是涨停价上排队的钱, 越大说明想买的人越多、封得越结实。\r\n\r\n" +
                        "封成比 = 封单额 ÷ 成交额。\r\n" +
                        "  同样 1 亿封单: 成交 20 亿的票上是薄的, 成交 2 亿的票上是厚的。\r\n" +
                        "  经验上 >10% 算封得结实, <3% 算随时可能开板。\r\n\r\n" +
                        "外盘/内盘 = 主动买 / 主动卖。外盘明显大于内盘 = 抢的人多。\r\n\r\n" +
                        "封板结构 = 六条客观条件满足了其中几条（只报数, 不下结论）:\r\n" +
                        "    ① 已封板  ② 封成比 ≥5%  ③ 大单净额 > 0\r\n" +
                        "    ④ 外盘 > 内盘  ⑤ 成交额 ≥ 2亿  ⑥ 没炸过板\r\n" +
                        "  6/6 = 结构完整 · 4~5 = 结构良好 · 2~3 = 结构一般 · 0~1 = 结构偏弱\r\n\r\n" +
                        "★ 这一页只做实时数据呈现, 不判断该不该买。");
                }

                // The explanation tab and the pages from the Build* methods below are added to
                // _tabs in call order; ReorderTabs rearranges the pages at the end.
                AddExplainTab();

                // 「弱转强」页
                BuildWeakStrongTab();
                BuildMa108PickTab();
                BuildChanDipTab();
                BuildChanPickTab();
                BuildStartupTab();
                BuildPtPickTab();

                // 历史页: 回答"以前判断的票，后来怎样了"
                _lvTailHist = MakeList(_tabs, "N字股监控",
                    new[] { "B日", "代码", "名称", "结构分", "档位", "B日价", "当日收%", "次日高%", "按现规则", "入选理由" },
                    new[] { 82, 76, 92, 56, 100, 64, 70, 70, 210, 400 });
                {
                    ToolTip tipHist = new ToolTip();
                    // The tooltip defines each history column and says that by default only
                    // high-score rows and rows re-rated high under the current rules are shown.
                    tipHist.SetToolTip(_lvTailHist,
                        "以前每天 14:50 判定出来的候选里, 【判定为可买】的那些。\r\n\r\n" +
                        "默认只留【✔ 高分】的票 —— 加上【按现规则重判为高分】的\r\n" +
                        "（老规则存成低分/中等、但用现在的评分表算是高分的, 也直接显示）。\r\n" +
                        "待判定、观望(中等)、放弃(低分) 都不显示; 想连没通过的也一起看,\r\n" +
                        "勾上面那个「显示全部」。\r\n\r\n" +
                        "「B日」    = 判定那天（记录日期）\r\n" +
                        "「B日价」  = 那天 14:50 判定时的价位（基准价）\r\n" +
                        "「当日收%」= B日当天的收盘涨幅（较前一日收盘）\r\n" +
                        "「次日高%」= 第二天盘中最高相对 B日收盘 —— 尾盘按收盘价买入的话,\r\n" +
                        "            第二天最高能到几个点就是这一列。\r\n\r\n" +
                        "「按现规则」 = 用【当前的评分表】把 B日 那天重算一遍:\r\n" +
                        "  「✔ 现规则高分 92分」= 按现在的逻辑那天仍是可低吸档;\r\n" +
                        "  「△ 中等 / ✘ 低分 · 原因」= 现在的逻辑看它不够格, 原因直接写在后面。\r\n\r\n" +
                        "「当日收%/次日高%」由后台逐只算日线, 算完一格填一格;\r\n" +
                        "算过的会存下来, 以后不用重算。\r\n\r\n" +
                        "当天 14:50 之前打开, 当天的记录还标着「待判定」—— 那不是没通过, 是还没判。\r\n\r\n" +
                        "★ 措辞说明: 「可低吸」是 09-19 及以前的旧叫法, 09-20 起改叫「高分」——\r\n" +
                        "  同一档, 只是名字换成了不带操作建议的写法。老的记录原样保留, 两个都认。\r\n\r\n" +
                        "这一页只做历史统计, 不代表任何后续判断。");
                }

                // 默认只留通过的档次; 待判定 / 观望 / 放弃 默认不显示 —— 想连它们一起看, 拨这个开关。
                _chkHistAll = new CheckBox { Text = "显示全部（含 待判定 / 观望·中等 / 放弃·低分）", Dock = DockStyle.Top, Height = 26, Padding = new Padding(6, 3, 0, 0), Checked = false };
                // Toggling "show all" only calls OnHistFilterChanged and is not saved, so the
                // history filter starts unchecked on every build.
                _chkHistAll.CheckedChanged += (s, e) => OnHistFilterChanged();
                // The checkbox and summary label are placed on the list's parent page. If that
                // parent is not a TabPage, neither control is added.
                TabPage pgHist = _lvTailHist.Parent as TabPage;
                if (pgHist != null) pgHist.Controls.Add(_chkHistAll);

                // 历史页顶部的落盘统计
                _lblHistSum = new Label();
                // The label and the checkbox both dock to the top. The control added later is laid
                // out first, so this label sits above the checkbox.
                _lblHistSum.Dock = DockStyle.Top;
                _lblHistSum.Height = 22;
                _lblHistSum.Padding = new Padding(6, 2, 0, 0);
                _lblHistSum.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                _lblHistSum.ForeColor = Color.FromArgb(90, 90, 95);
                _lblHistSum.BackColor = Color.FromArgb(252, 252, 250);
                // This placeholder stays until other code replaces the label text.
                _lblHistSum.Text = "正在读历史记录 ...";
                if (pgHist != null) pgHist.Controls.Add(_lblHistSum);

                // Any tab switch calls both lazy loaders, so the history and cloud pages fill only
                // after the user first selects a tab.
                _tabs.SelectedIndexChanged += (s, e) =>
                {
                    // Each loader has its own try block, so a failure in EnsureTailHist does not
                    // stop EnsureCloudTab, and neither error escapes the event.
                    try { EnsureTailHist(); } catch { }
                    try { EnsureCloudTab(); } catch { }
                };

                // ★ 云端历史：服务器机器人无人值守每天判定结果的账本。
                _lvCloud = MakeList(_tabs, "云端历史",
                    new[] { "模式", "得分", "代码", "名称", "竞价%", "当日收", "当日%", "最高%", "次日高%", "首封", "题材", "理由" },
                    new[] { 96, 48, 78, 92, 62, 64, 58, 58, 64, 70, 110, 380 });
                // As with the history page, the status label and selector panel are added only
                // when the cloud list's parent is a TabPage.
                TabPage pgCloud = _lvCloud.Parent as TabPage;
                _lblCloudSt = new Label
                {
                    Dock = DockStyle.Top, Height = 22, Padding = new Padding(6, 2, 0, 0),
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(90, 90, 95), BackColor = Color.FromArgb(252, 252, 250),
                    Text = "选择日期查看服务器机器人当天的判定结果（弱转强 · 1进2 · 2进3 · 今日精选）",
                };
                if (pgCloud != null) pgCloud.Controls.Add(_lblCloudSt);
                {
                    // The panel is added to the page after the status label and both dock to the
                    // top, so the mode and date selectors end up above the label.
                    Panel pnlCloud = new Panel { Dock = DockStyle.Top, Height = 30 };
                    Label lblCm = new Label { Text = "模式：", TextAlign = System.Drawing.ContentAlignment.MiddleRight };
                    lblCm.SetBounds(6, 6, 44, 20);
                    pnlCloud.Controls.Add(lblCm);
                    _cmbCloudMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    _cmbCloudMode.SetBounds(52, 3, 128, 24);
                    // SelectedIndex = 0 on the next line needs CloudModes to hold at least one
                    // entry. Setting it before the handler is attached means nothing is loaded at
                    // build time.
                    foreach (string it in CloudModes) _cmbCloudMode.Items.Add(it);
                    _cmbCloudMode.SelectedIndex = 0;
                    // Changing either the mode or the date calls OnCloudDateChanged, and any
                    // exception is swallowed inside the handler.
                    _cmbCloudMode.SelectedIndexChanged += (s, e) => { try { OnCloudDateChanged(); } catch { } };
                    pnlCloud.Controls.Add(_cmbCloudMode);
                    Label lblCd = new Label { Text = "日期：", TextAlign = System.Drawing.ContentAlignment.MiddleRight };
                    lblCd.SetBounds(190, 6, 40, 20);
                    pnlCloud.Controls.Add(lblCd);
                    _cmbCloudDate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    _cmbCloudDate.SetBounds(232, 3, 120, 24);
                    _cmbCloudDate.SelectedIndexChanged += (s, e) => { try { OnCloudDateChanged(); } catch { } };
                    pnlCloud.Controls.Add(_cmbCloudDate);
                    _btnCloudRef = new Button { Text = "刷新" };
                    _btnCloudRef.SetBounds(360, 2, 64, 24);
                    // Refresh clears _cloudDatesLoaded and then calls EnsureCloudTab, the same
                    // method the tab switch calls.
                    _btnCloudRef.Click += (s, e) => { try { _cloudDatesLoaded = false; EnsureCloudTab(); } catch { } };
                    pnlCloud.Controls.Add(_btnCloudRef);
                    if (pgCloud != null) pgCloud.Controls.Add(pnlCloud);
                }
                {
                    ToolTip tipCloud = new ToolTip();
                    // The tooltip says the page shows the server's 9:25 results by date and falls
                    // back to a local cache of the last 30 trading days.
                    tipCloud.SetToolTip(_lvCloud,
                        "服务器机器人（无人值守）每个交易日 9:25 判定的结果，按日期查看。\r\n\r\n" +
                        "所有装了这套软件的机器看到的都是同一份 —— 不依赖任何一台电脑开机。\r\n" +
                        "「弱转强」「1进2」「2进3」「今日精选」跟主界面对应页同一套逻辑。\r\n\r\n" +
                        "「得分」= 基础分 + 竞价叠加分（与主界面 1进2/2进3 同口径）\r\n" +
                        "「竞价%」= 9:25 竞价涨幅    「当日%」= 判定那一刻的当日涨幅\r\n\r\n" +
                        "断网或服务器忙时自动读本地缓存（缓存永远可用，最近 30 个交易日）。");
                }

                // _tabs is added before top because WinForms lays out docked controls from the end
                // of the collection. The top strip therefore takes its 146 pixels first, and the
                // fill-docked tabs get the rest.
                Controls.Add(_tabs);
                Controls.Add(top);
                // ReorderTabs runs only after every page exists; after it, the page holding _lvSu
                // is removed in the same way as the big-order page.
                ReorderTabs();
                // 再摘掉 _lvSu 所在的那一页。
                RemoveTabPageOf(_lvSu);
            }
        }
    }
}
