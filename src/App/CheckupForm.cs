/*
 * Runs a stock checkup on a background thread and shows the resulting report as grouped rows in a
 * three-column ListView. OnShown and the redo button call Run, which starts a worker that calls
 * Checkup.Analyze, routes progress text through Post, and queues Fill onto the UI thread with
 * BeginInvoke. Fill keeps the report in _report and rebuilds the rows in fixed group order: score,
 * periods, resonance, fund flow, position, risks and optional notes. Copy, add-to-watch and
 * open-chart then act on the stored report or on the code and name given at construction.
 * WatchItem is the entry type of the shared watch list that AddToWatch appends to.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App {

    // 个股体检窗口
    // 汇总: 价格/代码/名称 + 缠论各周期状态 + 共振/资金面/位置/风险 + 评分
    // 所有说法都基于公开数据的统计关系, 不构成投资建议
    public class CheckupForm : Form {
        /// <summary>
        /// Fixed at construction; every run, watch add and chart open uses these, while Fill only
        /// overwrites the header text with the report's own name and code.
        /// </summary>
        private string _code;
        private string _name;
        /// <summary>
        /// The caller's list, changed in place by AddToWatch; when null, adding is refused with a
        /// status message.
        /// </summary>
        private List<WatchItem> _watch;
        /// <summary>
        /// When null, OpenChart refuses to open a chart.
        /// </summary>
        private AppConfig _cfg;

        private ListView _lv;
        private Label _status;
        private Label _head;
        private Button _btnRedo, _btnCopy, _btnWatch, _btnClose;
        /// <summary>
        /// Guards against overlapping runs; volatile because the fallback reset in Run's finally
        /// block writes it from the worker thread.
        /// </summary>
        private volatile bool _busy;
        /// <summary>
        /// Last report given to Fill, stored even when it carries an error; null until the first
        /// Fill, which CopyOut checks.
        /// </summary>
        private Checkup.Report _report;
        /// <summary>
        /// Shared by subitems across every refill, so they live as long as the form.
        /// </summary>
        private readonly Font _fBold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        private readonly Font _fBig = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);

        public CheckupForm(string code, string name, List<WatchItem> watch, AppConfig cfg) {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _code = code; _name = name; _watch = watch; _cfg = cfg;
            Text = "天枢量化 · 个股体检";
            Width = 760; Height = 680;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            MinimumSize = new Size(600, 480);
            BuildUI();
        }

        /// <summary>
        /// Top and bottom panels are added before the list view, and the list view is then brought
        /// to the front so that its Fill docking takes only the space left between the two panels.
        /// </summary>
        private void BuildUI() {
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 74;
            top.BackColor = Color.FromArgb(248, 249, 252);
            _head = new Label();
            _head.Left = 12; _head.Top = 8; _head.Width = 720; _head.Height = 26; _head.AutoSize = false;
            _head.Font = _fBig;
            _head.Text = _name + "  " + _code;
            top.Controls.Add(_head);

            _status = new Label();
            _status.Left = 12; _status.Top = 36; _status.Width = 720; _status.Height = 18; _status.AutoSize = false;
            _status.ForeColor = Color.Gray;
            _status.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            top.Controls.Add(_status);

            Panel bot = new Panel();
            bot.Dock = DockStyle.Bottom;
            bot.Height = 44;
            bot.BackColor = Color.FromArgb(248, 249, 252);
            _btnRedo = new Button();
            _btnRedo.Text = "重新体检";
            _btnRedo.Left = 12; _btnRedo.Top = 8; _btnRedo.Width = 88; _btnRedo.Height = 28;
            // Clicks during a run are ignored because Run returns at once while _busy is set.
            _btnRedo.Click += delegate(object param0, EventArgs param1) {
                Run();
            };
            bot.Controls.Add(_btnRedo);
            _btnCopy = new Button();
            _btnCopy.Text = "复制结果";
            _btnCopy.Left = 108; _btnCopy.Top = 8; _btnCopy.Width = 88; _btnCopy.Height = 28;
            _btnCopy.Click += delegate(object param0, EventArgs param1) {
                CopyOut();
            };
            bot.Controls.Add(_btnCopy);
            _btnWatch = new Button();
            _btnWatch.Text = "加入自选";
            _btnWatch.Left = 204; _btnWatch.Top = 8; _btnWatch.Width = 88; _btnWatch.Height = 28;
            _btnWatch.Click += delegate(object param0, EventArgs param1) {
                AddToWatch();
            };
            bot.Controls.Add(_btnWatch);
            Button bch = new Button();
            bch.Text = "打开K线图";
            bch.Left = 300; bch.Top = 8; bch.Width = 96; bch.Height = 28;
            bch.Click += delegate(object param0, EventArgs param1) {
                OpenChart();
            };
            bot.Controls.Add(bch);
            _btnClose = new Button();
            _btnClose.Text = "关闭";
            _btnClose.Left = 404; _btnClose.Top = 8; _btnClose.Width = 78; _btnClose.Height = 28;
            _btnClose.Click += delegate(object param0, EventArgs param1) {
                Close();
            };
            bot.Controls.Add(_btnClose);
            Label note = new Label();
            note.Left = 496; note.Top = 14; note.Width = 240; note.Height = 18; note.AutoSize = false;
            note.ForeColor = Color.FromArgb(150, 110, 60);
            note.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            note.Text = "本体检只汇总行情数据，不构成买卖建议";
            bot.Controls.Add(note);
            Controls.Add(bot);
            Controls.Add(top);

            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = false;
            _lv.HideSelection = false;
            _lv.ShowGroups = true;
            // Every row Fill adds has exactly three cells, so SubItems[1] and SubItems[2] are
            // always valid indexes there.
            _lv.Columns.Add("项目", 118);
            _lv.Columns.Add("值", 300);
            _lv.Columns.Add("说明", 260);
            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);
            Controls.Add(_lv);
            _lv.BringToFront();
        }

        /// <summary>
        /// Starting the first run here means the window handle already exists when the worker calls
        /// BeginInvoke, which needs a handle.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Run();
        }

        private void Run() {
            if (_busy) {
                return;
            }
            _busy = true;
            _btnRedo.Enabled = false;
            // Old rows are cleared at once so stale results are not shown while the new analysis
            // runs.
            _lv.Items.Clear();
            Post("正在体检 ...");
            // Copied to locals so the worker captures the values as they are at start.
            string c0 = _code;
            string n0 = _name;
            Thread th = new Thread(delegate() {
                try {
                    Checkup.Report r = Checkup.Analyze(c0, n0, delegate(string m) {
                        Post(m);
                    });
                    // Fill runs on the UI thread; if Analyze throws, Fill is skipped, the message
                    // goes only to the status line, and _report keeps the previous result.
                    BeginInvoke(new Action(delegate() {
                        Fill(r);
                    }));
                } catch (Exception ex) {
                    Post("体检失败: " + ex.Message);
                } finally {
                    // Queued after Fill, so the redo button comes back only once the rows are
                    // built; if BeginInvoke itself throws, the catch resets the flag and button
                    // directly.
                    try {
                        BeginInvoke(new Action(delegate() {
                            _busy = false;
                            _btnRedo.Enabled = true;
                        }));
                    } catch {
                        _busy = false;
                        _btnRedo.Enabled = true;
                    }
                }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Re-posts itself to the UI thread when called from the worker, and swallows every
        /// exception, so progress callbacks and error reports never throw back into the caller.
        /// </summary>
        private void Post(string m) {
            try {
                if (InvokeRequired) {
                    BeginInvoke(new Action<string>(Post), new object[] {
                        m
                    });
                    return;
                }
                _status.Text = m;
            } catch {
            }
        }

        /// <summary>
        /// An error report only sets the status line and leaves the list empty from Run's clear,
        /// but it is still kept in _report, so CopyOut copies it.
        /// </summary>
        private void Fill(Checkup.Report r) {
            _report = r;
            if (r.Err.Length > 0) {
                Post("体检失败: " + r.Err);
                return;
            }
            // Falls back to the code as the name when the report has none.
            _head.Text = (string.IsNullOrEmpty(r.Name) ? r.Code : r.Name) + "  " + r.Code;
            if (r.HasQuote) {
                // Only non-negative changes get an explicit plus; 1.234 shows "+1.23%", while -0.5
                // shows "-0.50%" from the number format itself.
                _head.Text += string.Format("     现价 {0:F2}   {1}{2:F2}%", r.Price, r.ChangePct >= 0 ? "+" : "", r.ChangePct);
            }

            Color cRed = Color.FromArgb(200, 30, 30);
            Color cGreen = Color.FromArgb(0, 130, 60);
            Color cGray = Color.DimGray;

            _lv.BeginUpdate();
            _lv.Items.Clear();

            ListViewGroup gs = new ListViewGroup(string.Format("数据面评分  {0} / 100   {1}", r.TotalScore, r.Level));
            _lv.Groups.Add(gs);
            // Score colour tiers: 80 or more red, 65 to 79 orange, 50 to 64 gray, below 50 blue; a
            // score of 72 is shown orange.
            Color scCol = r.TotalScore >= 80 ? cRed : r.TotalScore >= 65 ? Color.FromArgb(220, 120, 0) : r.TotalScore >= 50 ? cGray : Color.FromArgb(0, 110, 170);
            ListViewItem sit = new ListViewItem("总分");
            sit.SubItems.Add(r.TotalScore + " / 100");
            sit.SubItems.Add(r.Level + "（按回测数据配的权重，不是买卖建议）");
            sit.Group = gs;
            sit.UseItemStyleForSubItems = false;
            sit.SubItems[1].Font = _fBig;
            sit.SubItems[1].ForeColor = scCol;
            sit.SubItems[0].Font = _fBold;
            _lv.Items.Add(sit);
            foreach (Checkup.ScoreItem si in r.Scores) {
                ListViewItem it;
                // A Max of zero means the item has no ceiling, so only the points are shown
                // instead of "got / max".
                if (si.Max == 0) {
                    it = new ListViewItem(si.Name);
                    it.SubItems.Add(si.Got + " 分");
                    it.SubItems.Add(si.Reason);
                } else {
                    it = new ListViewItem(si.Name);
                    it.SubItems.Add(si.Got + " / " + si.Max + " 分");
                    it.SubItems.Add(si.Reason);
                }
                it.Group = gs;
                it.UseItemStyleForSubItems = false;
                it.SubItems[0].ForeColor = cGray;
                // Negative points are green; otherwise at least 80% of Max is red and at most 30%
                // is blue. With Max 20: 16 is red, 6 is blue, 10 is gray, and 0 is blue.
                it.SubItems[1].ForeColor = si.Got < 0 ? cGreen : (si.Max > 0 && si.Got >= si.Max * 0.8 ? cRed : (si.Max > 0 && si.Got <= si.Max * 0.3 ? Color.FromArgb(0, 110, 170) : cGray));
                it.SubItems[2].ForeColor = Color.FromArgb(80, 80, 95);
                // Negative-point rows are tinted across all three cells so deductions stand out.
                if (si.Got < 0) {
                    for (int k = 0; k < it.SubItems.Count; k++) {
                        it.SubItems[k].BackColor = Color.FromArgb(255, 242, 242);
                    }
                }
                _lv.Items.Add(it);
            }

            // 技术面
            ListViewGroup gt = new ListViewGroup("技术面（各周期的缠论信号）");
            _lv.Groups.Add(gt);
            // The period's error text wins over its signals; otherwise the signals are joined with
            // " / " as "MM-dd HH:mm kind", in list order.
            foreach (Checkup.PeriodInfo pi in r.Periods) {
                string val;
                string note = pi.BarRange;
                if (pi.Err.Length > 0) {
                    val = pi.Err;
                } else if (pi.Signals.Count == 0) {
                    val = "无信号";
                } else {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < pi.Signals.Count; i++) {
                        Signal s = pi.Signals[i];
                        if (i > 0) {
                            sb.Append(" / ");
                        }
                        sb.Append(s.Time.ToString("MM-dd HH:mm")).Append(' ').Append(Signal.KindName(s.Kind));
                    }
                    val = sb.ToString();
                }
                ListViewItem it = new ListViewItem(pi.PeriodName);
                it.SubItems.Add(val);
                it.SubItems.Add(note);
                it.Group = gt;
                it.UseItemStyleForSubItems = false;
                it.SubItems[0].Font = _fBold;
                // The colour follows only the last signal in the list: red if it is a buy kind,
                // green otherwise.
                if (pi.Signals.Count > 0) {
                    Signal last = pi.Signals[pi.Signals.Count - 1];
                    it.SubItems[1].ForeColor = Signal.IsBuy(last.Kind) ? cRed : cGreen;
                } else {
                    it.SubItems[1].ForeColor = cGray;
                }
                _lv.Items.Add(it);
            }

            // 共振
            ListViewGroup gr = new ListViewGroup("共振（多周期同时发出同方向信号）");
            _lv.Groups.Add(gr);
            // An empty resonance list still gets one placeholder row so the group never shows up
            // empty.
            if (r.Resonance.Count == 0) {
                ListViewItem it = new ListViewItem("共振");
                it.SubItems.Add("没有");
                it.SubItems.Add("近3天内没有两个周期同时出信号");
                it.Group = gr;
                it.UseItemStyleForSubItems = false;
                it.SubItems[1].ForeColor = cGray;
                _lv.Items.Add(it);
            } else {
                foreach (string rr in r.Resonance) {
                    ListViewItem it = new ListViewItem("共振");
                    it.SubItems.Add(rr);
                    it.SubItems.Add("");
                    it.Group = gr;
                    it.UseItemStyleForSubItems = false;
                    // Direction is read from the string's leading buy word; any other text is
                    // shown green.
                    it.SubItems[1].ForeColor = rr.StartsWith("买入") ? cRed : cGreen;
                    it.SubItems[1].Font = _fBold;
                    _lv.Items.Add(it);
                }
            }

            // 资金面
            ListViewGroup gf = new ListViewGroup("资金面（东财，主力 = 超大单 + 大单）");
            _lv.Groups.Add(gf);
            // Without fund data a single placeholder row is shown; otherwise five rows, where
            // main, super and big are coloured by sign (zero counts as inflow, red) and mid and
            // small stay gray.
            if (!r.HasFund) {
                ListViewItem it = new ListViewItem("主力资金");
                it.SubItems.Add("取不到");
                it.SubItems.Add("接口可能暂时不可用");
                it.Group = gf;
                _lv.Items.Add(it);
            } else {
                AddKV(gf, "主力净额", FundFlow.Money(r.MainNet), r.MainPct.ToString("F2") + "% 占比 · " + FundFlow.Mood(r.MainPct), r.MainNet >= 0 ? cRed : cGreen);
                AddKV(gf, "超大单", FundFlow.Money(r.SuperNet), "机构大资金", r.SuperNet >= 0 ? cRed : cGreen);
                AddKV(gf, "大单", FundFlow.Money(r.BigNet), "大户", r.BigNet >= 0 ? cRed : cGreen);
                AddKV(gf, "中单", FundFlow.Money(r.MidNet), "中等资金", cGray);
                AddKV(gf, "小单", FundFlow.Money(r.SmallNet), "散户口径", cGray);
            }

            // 位置
            ListViewGroup gp = new ListViewGroup("位置面（现在处在什么位置）");
            _lv.Groups.Add(gp);
            // A negative Pos60 marks daily data as missing. Otherwise it is a 0 to 1 fraction of
            // the 60-day range, so 0.9 shows "90%" in green (near the high) and 0.25 shows "25%"
            // in red.
            if (r.Pos60 >= 0) {
                AddKV(gp, "近60日区间", (r.Pos60 * 100).ToString("F0") + "%", "0% = 区间最低, 100% = 区间最高", r.Pos60 >= 0.85 ? cGreen : (r.Pos60 <= 0.3 ? cRed : cGray));
                AddKV(gp, "60日高/低", r.High60.ToString("F2") + " / " + r.Low60.ToString("F2"), "", cGray);
                AddKV(gp, "距60日高点", r.DistHigh60.ToString("F1") + "%", "", cGray);
                AddKV(gp, "均线", string.Format("MA5 {0:F2}   MA10 {1:F2}   MA20 {2:F2}", r.Ma5, r.Ma10, r.Ma20), "", cGray);
                // A 5-day gain above 12% is green, and any 5-day loss is red.
                AddKV(gp, "近5日涨幅", (r.Chg5 >= 0 ? "+" : "") + r.Chg5.ToString("F1") + "%", "", r.Chg5 > 12 ? cGreen : (r.Chg5 < 0 ? cRed : cGray));
                AddKV(gp, "近20日涨幅", (r.Chg20 >= 0 ? "+" : "") + r.Chg20.ToString("F1") + "%", "", cGray);
            } else {
                ListViewItem it = new ListViewItem("位置");
                it.SubItems.Add("算不出");
                it.SubItems.Add("日线取不到");
                it.Group = gp;
                _lv.Items.Add(it);
            }

            // 风险
            ListViewGroup gk = new ListViewGroup("风险提示（命中这些条件要留意）");
            _lv.Groups.Add(gk);
            // With no risk hits a single green row confirms that none of the conditions fired;
            // each hit gets its own tinted row.
            if (r.Risks.Count == 0) {
                ListViewItem it = new ListViewItem("风险");
                it.SubItems.Add("没命中风险条件");
                it.SubItems.Add("位置/涨幅/破位/资金流出 都没触发");
                it.Group = gk;
                it.UseItemStyleForSubItems = false;
                it.SubItems[1].ForeColor = Color.FromArgb(0, 130, 60);
                _lv.Items.Add(it);
            } else {
                foreach (string rk in r.Risks) {
                    ListViewItem it = new ListViewItem("⚠ 风险");
                    it.SubItems.Add(rk);
                    it.SubItems.Add("");
                    it.Group = gk;
                    it.UseItemStyleForSubItems = false;
                    for (int k = 0; k < it.SubItems.Count; k++) {
                        it.SubItems[k].BackColor = Color.FromArgb(255, 240, 240);
                    }
                    it.SubItems[0].ForeColor = Color.FromArgb(180, 40, 40);
                    it.SubItems[1].ForeColor = Color.FromArgb(180, 40, 40);
                    _lv.Items.Add(it);
                }
            }

            // The extra group is added only when there are notes, so no empty group appears.
            if (r.Notes.Count > 0) {
                ListViewGroup go = new ListViewGroup("其他");
                _lv.Groups.Add(go);
                foreach (string n in r.Notes) {
                    ListViewItem it = new ListViewItem("");
                    it.SubItems.Add(n);
                    it.SubItems.Add("");
                    it.Group = go;
                    it.UseItemStyleForSubItems = false;
                    it.SubItems[1].ForeColor = cGray;
                    _lv.Items.Add(it);
                }
            }

            _lv.EndUpdate();
            // Re-applied after the rebuild so the sort the user picked survives each refill.
            ListSort.Reapply(_lv);
            Post("体检完成 · " + DateTime.Now.ToString("HH:mm:ss") + "（现价/资金每 20 秒可重新体检刷新）");
        }

        /// <summary>
        /// Adds one three-cell row to group g with a bold key and a value drawn in colour c.
        /// </summary>
        private void AddKV(ListViewGroup g, string k, string v, string note, Color c) {
            ListViewItem it = new ListViewItem(k);
            it.SubItems.Add(v);
            it.SubItems.Add(note);
            it.Group = g;
            it.UseItemStyleForSubItems = false;
            it.SubItems[0].Font = _fBold;
            it.SubItems[1].ForeColor = c;
            _lv.Items.Add(it);
        }

        /// <summary>
        /// Needs a finished Fill; clipboard failures, such as another program holding it, are
        /// reported in the status line instead of thrown.
        /// </summary>
        private void CopyOut() {
            if (_report == null) {
                Post("还没体检完");
                return;
            }
            try {
                // Text comes from Checkup.ToText, not from the rows shown, so sorting the list
                // does not change the copied output.
                Clipboard.SetText(Checkup.ToText(_report));
                Post("已复制到剪贴板（可以直接粘到微信/记事本）");
            } catch (Exception ex) {
                Post("复制失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Duplicates are found by exact Code match; the item is added only in memory, which is why
        /// the status line tells the user to export the list to keep it.
        /// </summary>
        private void AddToWatch() {
            if (_watch == null) {
                Post("没有自选列表引用");
                return;
            }
            foreach (WatchItem w in _watch) {
                if (w.Code == _code) {
                    Post("已经在自选里了");
                    return;
                }
            }
            WatchItem it = new WatchItem();
            it.Code = _code;
            // An empty name falls back to the code, so the entry always has a display name.
            it.Name = string.IsNullOrEmpty(_name) ? _code : _name;
            _watch.Add(it);
            Post("已加入自选（记得在主界面点【导出/导入自选】保存）");
        }

        private void OpenChart() {
            try {
                if (_cfg == null) {
                    Post("没拿到配置，打不开K线图");
                    return;
                }
                // Shown owned by this form instead of modal, so the checkup stays usable while the
                // chart is open.
                ChartForm cf = new ChartForm(_code, string.IsNullOrEmpty(_name) ? _code : _name, _cfg, null);
                cf.Show(this);
            } catch (Exception ex) {
                Post("打开K线图失败: " + ex.Message);
            }
        }
    }

    public class WatchItem {
        public string Code = "";

        public string Name = "";

        public string Note = "";

        /// <summary>
        /// Defaults to true, so entries added from the checkup window have this flag on.
        /// </summary>
        public bool PushPhone = true;

        /// <summary>
        /// Codes shorter than 8 characters are returned as they are; longer ones lose their first
        /// two characters, so "ab123456" gives "123456".
        /// </summary>
        public string PureCode {
            get {
                if (Code.Length < 8) {
                    return Code;
                }
                return Code.Substring(2);
            }
        }
    }
}
