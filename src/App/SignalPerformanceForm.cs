/*
 * Shows, for each period and signal type, how often past Chan signals on the watchlist stocks
 * moved the right way. Run gathers the distinct stock codes and the chosen periods, locks the
 * controls, and starts a background thread. On that thread, DoRun calls SignalPerformance.Analyze
 * and sends progress through SetStatus. It then passes the result back to the UI thread with
 * BeginInvoke. ShowResult unlocks the controls and Fill rebuilds the ListView. The two extra
 * buttons send the same period choice to separate back-tests through RowsForm.Run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App {
    public class SignalPerformanceForm : Form {
        private readonly AppConfig _cfg;
        private readonly Button _btnRun;
        private readonly CheckBox _chkAllPeriods;
        private readonly Label _status;
        private readonly ListView _list;
        private readonly TextBox _note;
        /// <summary>
        /// Set in Run before the worker starts and cleared on the UI thread in ShowResult, or in
        /// DoRun if the result can't be posted; it blocks overlapping runs.
        /// </summary>
        private bool _busy;

        public SignalPerformanceForm(AppConfig cfg) {
            _cfg = cfg;
            Text = "信号表现 · 历史统计";
            ClientSize = new Size(1120, 620);
            MinimumSize = new Size(860, 460);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 46;
            top.BackColor = Color.FromArgb(248, 248, 250);

            _btnRun = new Button();
            _btnRun.Text = "重新统计";
            _btnRun.Location = new Point(10, 10);
            _btnRun.Size = new Size(92, 26);
            _btnRun.FlatStyle = FlatStyle.System;
            _btnRun.Click += delegate { Run(); };
            top.Controls.Add(_btnRun);

            _chkAllPeriods = new CheckBox();
            _chkAllPeriods.Text = "全部周期";
            _chkAllPeriods.Location = new Point(116, 13);
            _chkAllPeriods.AutoSize = true;
            // Toggling the checkbox recalculates at once, except while a run is in progress.
            _chkAllPeriods.CheckedChanged += delegate { if (!_busy) Run(); };
            top.Controls.Add(_chkAllPeriods);

            Button btnHist = UiKit.Button("买点回算", 210, 10, 92, 26);
            btnHist.Click += delegate { RunHistBuyPoint(btnHist); };
            top.Controls.Add(btnHist);
            Button btnTrack = UiKit.Button("信号日志跟踪", 308, 10, 104, 26);
            btnTrack.Click += delegate { RunSignalTracker(btnTrack); };
            top.Controls.Add(btnTrack);

            _status = new Label();
            _status.Location = new Point(424, 15);
            _status.AutoSize = true;
            _status.ForeColor = Color.FromArgb(95, 95, 100);
            _status.Text = "准备统计";
            top.Controls.Add(_status);

            _list = new ListView();
            _list.Dock = DockStyle.Fill;
            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.GridLines = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.ShowItemToolTips = true;
            _list.Columns.Add("周期", 72);
            _list.Columns.Add("方向", 58, HorizontalAlignment.Center);
            _list.Columns.Add("信号", 82);
            _list.Columns.Add("样本数", 72, HorizontalAlignment.Right);
            _list.Columns.Add("应验次数", 82, HorizontalAlignment.Right);
            _list.Columns.Add("历史应验率", 96, HorizontalAlignment.Right);
            _list.Columns.Add("窗口平均表现", 110, HorizontalAlignment.Right);
            _list.Columns.Add("平均最大空间", 110, HorizontalAlignment.Right);
            _list.Columns.Add("最大逆向幅度", 110, HorizontalAlignment.Right);
            _list.Columns.Add("信号统计区间", 190);
            Ui.DoubleBuffer(_list);
            // Sorting is attached here and reapplied after each refill in Fill.
            ListSort.Attach(_list);

            _note = new TextBox();
            _note.Dock = DockStyle.Bottom;
            _note.Height = 86;
            _note.Multiline = true;
            _note.ReadOnly = true;
            _note.ScrollBars = ScrollBars.Vertical;
            _note.BackColor = Color.FromArgb(250, 250, 250);
            _note.BorderStyle = BorderStyle.FixedSingle;
            _note.Text = "历史应验率 = 信号出现后，在对应观察窗口结束时走对方向的次数占比。\r\n" +
                "平均最大空间：买点看上涨，卖点看下跌。最大逆向幅度：买点=买后最大下跌；卖点=卖后最大反弹（卖飞风险）。";

            // The list is added first so that, under WinForms docking order, the top panel and
            // bottom note take their edges before the Fill list takes the space left over.
            Controls.Add(_list);
            Controls.Add(_note);
            Controls.Add(top);

            ToolTip tip = new ToolTip();
            tip.SetToolTip(_chkAllPeriods,
                "不勾：只统计缠论监控里已经勾选的周期。\r\n勾上：统计 1分、5分、15分、30分、60分、日线、周线全部周期。");
        }

        /// <summary>
        /// The first run starts on OnShown rather than in the constructor, so the window handle
        /// exists for the worker's BeginInvoke calls.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Run();
        }

        private void Run() {
            if (_busy) return;
            // Skips null items and blank codes and removes duplicates; for example, watch items A,
            // B, A give two codes.
            List<string> codes = new List<string>();
            if (_cfg != null) {
                foreach (WatchItem item in _cfg.Items) {
                    if (item == null || string.IsNullOrEmpty(item.Code)) continue;
                    if (!codes.Contains(item.Code)) codes.Add(item.Code);
                }
            }
            // With nothing to analyse, no thread starts and _busy stays false.
            if (codes.Count == 0) {
                _status.Text = "缠论监控列表为空，先添加股票";
                return;
            }
            Period[] periods = ChosenPeriods();

            _busy = true;
            _btnRun.Enabled = false;
            _chkAllPeriods.Enabled = false;
            _list.Items.Clear();
            // The total is codes × periods; for example, 3 codes and 2 periods show "0/6".
            _status.Text = "正在读取历史K线并计算 ... 0/" + (codes.Count * periods.Length);
            // The lambda captures the code list and period array built here, so changing the
            // checkbox later does not affect a run already in progress.
            Thread t = new Thread(delegate() { DoRun(codes, periods); });
            t.IsBackground = true;
            t.Name = "SignalPerformanceForm";
            t.Start();
        }

        private Period[] ChosenPeriods() {
            // Checked means all seven periods; unchecked means the periods active in the config,
            // or Day only when there is no config.
            Period[] periods = _chkAllPeriods.Checked
                ? new Period[] { Period.M1, Period.M5, Period.M15, Period.M30, Period.M60, Period.Day, Period.Week }
                : (_cfg != null ? _cfg.ActivePeriods() : new Period[] { Period.Day });
            // An empty active-period set falls back to Day, so there is always at least one job
            // per stock.
            if (periods.Length == 0) periods = new Period[] { Period.Day };
            return periods;
        }

        private List<string> ChosenPeriodNames() {
            return new List<Period>(ChosenPeriods()).ConvertAll(Periods.Name);
        }

        // 监控名单里每只股 × 每个周期：近 20 天最早的买点，到最近收盘价的收益（HistBuyPoint）
        private void RunHistBuyPoint(Button btn) {
            // Copies the watchlist so the analysis works from a snapshot and not from the live
            // config collection.
            List<WatchItem> watch = new List<WatchItem>(_cfg.Items);
            List<string> names = ChosenPeriodNames();
            // Each result becomes a ten-cell row that matches the headers; an error row leaves the
            // middle cells blank and puts the message in the last column.
            RowsForm.Run(btn, _status, "监控股近 20 天买点回算",
                new[] { "代码", "名称", "周期", "最早买点", "买点时间", "买点价", "截止价", "收益", "持有天数", "说明" },
                say => HistBuyPoint.Analyze(watch, names, 20, say).ConvertAll(r => r.Err.Length > 0
                    ? new[] { r.Code, r.Name, r.Period, "", "", "", "", "", "", r.Err }
                    : new[] { r.Code, r.Name, r.Period, r.FirstKind, r.FirstTime.ToString("MM-dd HH:mm"), r.FirstPrice.ToString("F2"),
                              r.CutoffPrice.ToString("F2"), Signed(r.Ret), r.HoldDays.ToString(), "窗口内买点 " + r.SigCount + " 个" }));
        }

        // signals.csv 里每条信号按信号价买入、拿最近收盘价算对错（SignalTracker）
        private void RunSignalTracker(Button btn) {
            // The signal log is read from signals.csv in the application base directory.
            string csv = System.IO.Path.Combine(AppConfig.BaseDir(), "signals.csv");
            List<string> names = ChosenPeriodNames();
            // Rows with no samples show "-" as the average, which avoids dividing by zero.
            RowsForm.Run(btn, _status, "信号日志跟踪（signals.csv）",
                new[] { "代码", "名称", "周期", "方向", "样本数", "做对", "平均涨跌", "最好", "最差", "截止", "太新未算" },
                say => SignalTracker.Analyze(csv, 0, null, names, say).ConvertAll(st => new[] {
                    st.Code, st.Name, st.Period, st.IsBuy ? "买" : "卖", st.Samples.ToString(), st.Win.ToString(),
                    st.Samples > 0 ? Signed(st.SumRet / st.Samples) : "-", Signed(st.Best), Signed(st.Worst),
                    st.Cutoff.ToString("MM-dd"), st.Skipped.ToString() }));
        }

        private void DoRun(List<string> codes, Period[] periods) {
            SignalPerformance.Result result = null;
            string error = "";
            try {
                // Without a config, default Chan parameters are used.
                ChanConfig cc = _cfg == null ? new ChanConfig() : _cfg.ToChanConfig();
                // The progress callback runs on the worker thread; SetStatus passes it to the UI
                // thread.
                result = SignalPerformance.Analyze(codes, periods, cc, delegate(int done, int total, string current) {
                    SetStatus("正在统计 " + done + "/" + total + " · " + current);
                });
            } catch (Exception ex) {
                error = ex.Message;
                ErrLog.Note("SignalPerformanceForm.Run", ex);
            }
            // BeginInvoke throws if the form's handle is gone, for example after it was closed;
            // the catch then clears _busy itself.
            try {
                BeginInvoke(new Action(delegate { ShowResult(result, error); }));
            } catch {
                _busy = false;
            }
        }

        /// <summary>
        /// Safe to call from any thread: it returns if the form is disposed, checks again inside
        /// the queued delegate because the form may close before the delegate runs, and ignores
        /// exceptions.
        /// </summary>
        private void SetStatus(string text) {
            try {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(new Action(delegate { if (!IsDisposed) _status.Text = text; }));
                else _status.Text = text;
            } catch { }
        }

        /// <summary>
        /// Runs on the UI thread; it unlocks the controls before anything else, so a failed run can
        /// be retried. On error the list stays as cleared by Run.
        /// </summary>
        private void ShowResult(SignalPerformance.Result result, string error) {
            _busy = false;
            _btnRun.Enabled = true;
            _chkAllPeriods.Enabled = true;
            if (error.Length > 0) {
                _status.Text = "统计失败：" + error;
                return;
            }
            Fill(result);
        }

        /// <summary>
        /// Rows with zero samples show "-" in every statistic column and are greyed out.
        /// </summary>
        private void Fill(SignalPerformance.Result result) {
            _list.BeginUpdate();
            _list.Items.Clear();
            if (result != null) {
                foreach (SignalPerformance.Row row in result.Rows) {
                    bool has = row.Samples > 0;
                    ListViewItem item = new ListViewItem(Periods.Name(row.Period));
                    item.SubItems.Add(row.IsBuy ? "买" : "卖");
                    item.SubItems.Add(Core.Signal.KindName(row.Kind));
                    item.SubItems.Add(row.Samples.ToString());
                    item.SubItems.Add(has ? row.Hit.ToString() : "-");
                    // For example, a HitRate of 62.5 shows as "62.5%".
                    item.SubItems.Add(has ? row.HitRate.ToString("F1") + "%" : "-");
                    item.SubItems.Add(has ? Signed(row.AvgCloseMove) : "-");
                    item.SubItems.Add(has ? "+" + row.AvgFavorable.ToString("F2") + "%" : "-");
                    item.SubItems.Add(has ? row.WorstDrawdown.ToString("F2") + "%" : "-");
                    item.SubItems.Add(has ? row.FirstSignal.ToString("yyyy-MM-dd") + " ~ " + row.LastSignal.ToString("yyyy-MM-dd") : "-");
                    item.Tag = row;
                    // Turning this off is what lets the subitem colours set below take effect.
                    item.UseItemStyleForSubItems = false;
                    // Column 1 is direction and column 2 is signal type; buy rows are red, sell
                    // rows green.
                    item.SubItems[1].ForeColor = row.IsBuy ? Color.FromArgb(195, 35, 35) : Color.FromArgb(0, 125, 65);
                    item.SubItems[2].ForeColor = item.SubItems[1].ForeColor;
                    if (has) {
                        // Column 5 (hit rate) turns red at 60% or more; column 7 (average
                        // favourable move) is red and column 8 (worst adverse move) is orange.
                        item.SubItems[5].ForeColor = row.HitRate >= 60 ? Color.FromArgb(195, 35, 35) : Color.FromArgb(90, 90, 95);
                        item.SubItems[7].ForeColor = Color.FromArgb(195, 35, 35);
                        item.SubItems[8].ForeColor = Color.FromArgb(220, 95, 20);
                    } else {
                        item.ForeColor = Color.Gray;
                    }
                    item.ToolTipText = Periods.Name(row.Period) + " " + Core.Signal.KindName(row.Kind) +
                        "：信号后按 " + SignalStats.WindowTextOf(row.Period) + " 观察。\r\n" +
                        (row.IsBuy ? "买点：上涨算应验；平均最大空间看上涨，最大逆向幅度看买后最大下跌。" : "卖点：下跌算应验；平均最大空间看下跌，最大逆向幅度看卖后最大反弹（卖飞风险）。") +
                        "\r\n该列取所有历史样本里最差的一次逆向幅度。";
                    _list.Items.Add(item);
                }
            }
            _list.EndUpdate();
            // Reapplies the user's current sort order, since the rows were rebuilt in insertion
            // order.
            ListSort.Reapply(_list);

            if (result == null) {
                _status.Text = "没有统计结果";
            } else {
                // For example: "完成 · 5 只监控股 · 9/10 组K线有效 · 1 组取数失败 · 数据到 …".
                _status.Text = "完成 · " + result.Stocks + " 只监控股 · " + result.Succeeded + "/" + result.Jobs + " 组K线有效" +
                    (result.Failed > 0 ? " · " + result.Failed + " 组取数失败" : "") +
                    (result.LastBar == DateTime.MinValue ? "" : " · 数据到 " + result.LastBar.ToString("yyyy-MM-dd HH:mm"));
                _note.Text = "统计范围：当前缠论监控 " + result.Stocks + " 只；每行按“周期 × 信号类型”汇总。\r\n" +
                    "历史应验率 = 观察窗口结束时走对方向的次数占比；窗口平均表现按方向换算，正数代表走对。\r\n" +
                    "平均最大空间：买点看上涨，卖点看下跌。最大逆向幅度：买点=买后最大下跌；卖点=卖后最大反弹（卖飞风险）。数字越接近 0，风险越小。历史统计不代表未来。";
            }
        }

        /// <summary>
        /// Adds a leading "+" for zero and positive values; for example, 1.234 → "+1.23%" and -0.5
        /// → "-0.50%".
        /// </summary>
        private static string Signed(double value) { return (value >= 0 ? "+" : "") + value.ToString("F2") + "%"; }
    }
}
