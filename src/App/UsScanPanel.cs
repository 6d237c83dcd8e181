/*
 * Builds a panel that scans US stocks for daily-chart signals on a worker thread and lists the
 * hits. The constructor lays out a toolbar of scan options above a sortable list. The scan button
 * calls StartScan, which copies the option values into a UsScan.Opt on the UI thread and then runs
 * UsScan.Run on a background thread. Progress text and the final list come back to the UI thread
 * through SetStatus and Fill. The _busy flag stops a second scan while one is running, and _hits
 * keeps the last result so OpenChart can look up a row's name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 美股扫描 —— 在【成交量最大的美股】里扫【日线】缠论买卖点。
    ///
    /// 美股【没有涨跌停】，所以不做 A股 那种「连板/1进2」，只做纯技术面。
    ///
    /// 双击一只票就用缠论K线图（ChartForm）打开。
    /// </summary>
    public class UsScanPanel : Panel
    {
        AppConfig _cfg;
        ListView _lv;
        Button _btnScan;
        NumericUpDown _nCount;
        NumericUpDown _nRecent;
        CheckBox _chkBuyOnly;
        Label _lblStatus;
        /// <summary>
        /// Marked volatile because StartScan reads and sets it on the UI thread while the worker
        /// clears it in its finally block.
        /// </summary>
        volatile bool _busy;
        /// <summary>
        /// Holds the list last passed to Fill, which swaps null for an empty list; OpenChart
        /// searches it to map a row's code back to a name.
        /// </summary>
        List<UsScan.Hit> _hits = new List<UsScan.Hit>();

        public UsScanPanel(AppConfig cfg)
        {
            _cfg = cfg;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            BuildBar();
            BuildList();
            Ui.EnableTips(this);
        }

        void BuildBar()
        {
            var bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 36;
            bar.BackColor = Color.FromArgb(248, 248, 246);

            _btnScan = new Button();
            _btnScan.Text = "开始扫描";
            _btnScan.Left = 10; _btnScan.Top = 5; _btnScan.Width = 92; _btnScan.Height = 26;
            _btnScan.Click += delegate { StartScan(); };
            bar.Controls.Add(_btnScan);

            var lCount = new Label();
            lCount.Text = "扫描只数"; lCount.Left = 112; lCount.Top = 10; lCount.Width = 62; lCount.Height = 18;
            lCount.ForeColor = Color.FromArgb(70, 70, 75);
            bar.Controls.Add(lCount);

            _nCount = new NumericUpDown();
            _nCount.Left = 176; _nCount.Top = 7; _nCount.Width = 66;
            // Ranges from 50 to 2000 in steps of 50 and defaults to 500; StartScan reads it into
            // opt.Want.
            _nCount.Minimum = 50; _nCount.Maximum = 2000; _nCount.Value = 500; _nCount.Increment = 50;
            bar.Controls.Add(_nCount);

            var lRecent = new Label();
            lRecent.Text = "只看最近"; lRecent.Left = 254; lRecent.Top = 10; lRecent.Width = 66; lRecent.Height = 18;
            lRecent.ForeColor = Color.FromArgb(70, 70, 75);
            bar.Controls.Add(lRecent);

            _nRecent = new NumericUpDown();
            _nRecent.Left = 322; _nRecent.Top = 7; _nRecent.Width = 52;
            // Ranges from 1 to 60 daily bars and defaults to 10; StartScan reads it into
            // opt.RecentBars.
            _nRecent.Minimum = 1; _nRecent.Maximum = 60; _nRecent.Value = 10; _nRecent.Increment = 1;
            bar.Controls.Add(_nRecent);

            var lDay = new Label();
            lDay.Text = "根日线内的信号"; lDay.Left = 378; lDay.Top = 10; lDay.Width = 100; lDay.Height = 18;
            lDay.ForeColor = Color.FromArgb(70, 70, 75);
            bar.Controls.Add(lDay);

            _chkBuyOnly = new CheckBox();
            _chkBuyOnly.Text = "只看买点"; _chkBuyOnly.Left = 484; _chkBuyOnly.Top = 8; _chkBuyOnly.Width = 92;
            _chkBuyOnly.Checked = true;
            bar.Controls.Add(_chkBuyOnly);

            _lblStatus = new Label();
            _lblStatus.Left = 584; _lblStatus.Top = 10; _lblStatus.Width = 700; _lblStatus.Height = 18;
            _lblStatus.ForeColor = Color.FromArgb(90, 90, 95);
            _lblStatus.Text = "点【开始扫描】—— 第一次会慢（要逐只拉日线），之后有缓存会快很多";
            bar.Controls.Add(_lblStatus);

            var tip = new ToolTip();
            tip.SetToolTip(_btnScan, "按成交量取前 N 只美股（滤掉仙股和 ETF），逐只跑缠论找买卖点");
            tip.SetToolTip(_nCount, "扫多少只。500 只大概 1~2 分钟（有缓存会更快）");
            tip.SetToolTip(_nRecent, "信号要出现在最近几根日线内才算数。日线 10 根 ≈ 2 周");
            tip.SetToolTip(_chkBuyOnly, "勾上只列买点方向（一买/二买/三买/底背驰），不列卖点");

            Controls.Add(bar);
        }

        void BuildList()
        {
            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = true;
            _lv.HideSelection = false;
            _lv.MultiSelect = false;
            Ui.DoubleBuffer(_lv);
            // Sorting is hooked here, and Fill calls ListSort.Reapply after every refill so the
            // chosen column order carries over to a new scan.
            ListSort.Attach(_lv);
            _lv.DoubleClick += delegate { OpenChart(); };

            _lv.Columns.Add("代码", 88);
            _lv.Columns.Add("名称", 200);
            _lv.Columns.Add("现价", 82, HorizontalAlignment.Right);
            _lv.Columns.Add("今日%", 74, HorizontalAlignment.Right);
            _lv.Columns.Add("信号", 100);
            _lv.Columns.Add("信号时间", 94, HorizontalAlignment.Center);
            _lv.Columns.Add("距今", 58, HorizontalAlignment.Center);
            _lv.Columns.Add("信号时价", 90, HorizontalAlignment.Right);
            _lv.Columns.Add("距60高", 78, HorizontalAlignment.Right);
            _lv.Columns.Add("日线中枢", 150);
            _lv.Columns.Add("结构分", 66, HorizontalAlignment.Center);

            var tip = new ToolTip();
            tip.SetToolTip(_lv,
                "在【成交量最大的美股】里扫缠论买卖点。\r\n\r\n"
              + "为什么美股不能做「连板/1进2」: 美股没有涨跌停。\r\n"
              + "所以这里只做纯技术面 —— 跟 A股 用的是同一套缠论引擎。\r\n\r\n"
              + "股票池: 按成交量排序, 然后过滤掉\r\n"
              + "  · 价格 < $2 的仙股（数据不稳、随时可能退市）\r\n"
              + "  · ETF / 杠杆产品 / 权证（不是公司）\r\n\r\n"
              + "列说明:\r\n"
              + "  距今     信号出现在几根日线之前（越近越新鲜）\r\n"
              + "  距60高   现价离 60 日最高点还差多少（越接近 0 越强）\r\n"
              + "  日线中枢 现价在最后一个日线中枢的上方/内部/下方\r\n"
              + "  结构分   信号类型优先级（一买5 / 二买4 / 底背驰3 / 三买2）\r\n\r\n"
              + "★ 双击任意一行 → 直接打开这只票的【缠论K线图】\r\n"
              + "  （不用先加进缠论监控；图里能切 1分/5分/15分/30分/60分/日/周）\r\n\r\n"
              + "★ 这一页只给客观信号（什么信号、什么时候、什么价）, 不下买卖结论。");

            Controls.Add(_lv);
            // Brought to front so it is docked after the top bar and fills only the space left
            // below it.
            _lv.BringToFront();
        }

        public void Tick()
        {
        }

        void StartScan()
        {
            // A second click during a scan only updates the status text; the running scan is
            // untouched.
            if (_busy) { SetStatus("正在扫了，等它跑完 —— 别重复点"); return; }
            _busy = true;
            // Stays disabled until the worker's finally block re-enables it through BeginInvoke.
            if (_btnScan != null) _btnScan.Enabled = false;
            SetStatus("开始 ...");

            var opt = new UsScan.Opt();
            // Options are read here on the UI thread so the worker never touches the controls; if
            // a read throws, the rest of opt keeps its constructed values.
            try
            {
                opt.Want = (int)_nCount.Value;
                opt.RecentBars = (int)_nRecent.Value;
                opt.BuyOnly = _chkBuyOnly.Checked;
            }
            catch { }

            var th = new System.Threading.Thread(delegate ()
            {
                try
                {
                    // Both callbacks run on the worker thread, so they go through SetStatus, which
                    // marshals to the UI. For example, a progress call of (120, 500) shows "扫描中
                    // 120 / 500 ...".
                    var hits = UsScan.Run(opt,
                        delegate (string m) { SetStatus(m); },
                        delegate (int done, int total) { SetStatus("扫描中 " + done + " / " + total + " ..."); });
                    // Fill must run on the UI thread. The catch covers a panel whose handle is
                    // gone, for example after the window closes, and in that case the results are
                    // dropped.
                    try { BeginInvoke(new Action(delegate { Fill(hits); })); } catch { }
                }
                catch (Exception ex)
                {
                    // On failure the error is logged and shown in the status line, and the list
                    // keeps the previous results.
                    ErrLog.Note("UsScanPanel.StartScan", ex);
                    SetStatus("扫描出错: " + ex.Message);
                }
                finally
                {
                    // Cleared in finally so a scan that throws still lets the user start another.
                    _busy = false;
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            if (_btnScan != null) _btnScan.Enabled = true;
                        }));
                    }
                    catch { }
                }
            });
            // A background thread does not keep the process alive if the app exits mid-scan.
            th.IsBackground = true;
            th.Name = "UsScanPanel";
            th.Start();
        }

        void SetStatus(string s)
        {
            try
            {
                if (_lblStatus == null) return;
                // SetStatus is safe to call from any thread. Comparing the old and new text skips
                // redundant label updates, and the outer catch hides failures after the label is
                // disposed.
                if (_lblStatus.InvokeRequired)
                    _lblStatus.BeginInvoke(new Action(delegate { if (_lblStatus.Text != s) _lblStatus.Text = s; }));
                else if (_lblStatus.Text != s) _lblStatus.Text = s;
            }
            catch { }
        }

        void Fill(List<UsScan.Hit> hits)
        {
            if (_lv == null) return;
            // A null result is treated as zero hits, so the list is cleared and the status shows
            // the no-signal hint.
            if (hits == null) hits = new List<UsScan.Hit>();
            _hits = hits;

            var red = Color.FromArgb(200, 30, 30);
            var green = Color.FromArgb(0, 130, 60);

            // BeginUpdate and EndUpdate sit in a try/finally so the list redraws even if building
            // one row throws.
            _lv.BeginUpdate();
            try
            {
                _lv.Items.Clear();
                for (int i = 0; i < hits.Count; i++)
                {
                    var h = hits[i];
                    // The buy flag picks both the ▲/▼ prefix and the red/green color of the signal
                    // column.
                    bool buy = Signal.IsBuy(h.Kind);

                    var it = new ListViewItem(h.Code);
                    it.SubItems.Add(h.Name);
                    it.SubItems.Add(h.Price.ToString("F2"));
                    // Positive and zero values get a leading plus sign: 1.5 shows "+1.50", 0 shows
                    // "+0.00", and -0.3 shows "-0.30".
                    it.SubItems.Add((h.ChangePct >= 0 ? "+" : "") + h.ChangePct.ToString("F2"));
                    it.SubItems.Add((buy ? "▲ " : "▼ ") + UsScan.KindText(h.Kind));
                    it.SubItems.Add(h.SigTime.ToString("yyyy-MM-dd"));
                    it.SubItems.Add(h.AgoBars + " 根");
                    it.SubItems.Add(h.SigPrice > 0 ? h.SigPrice.ToString("F2") : "-");
                    it.SubItems.Add(h.DistHigh.ToString("F1") + "%");
                    it.SubItems.Add(h.ZhongShu);
                    it.SubItems.Add(UsScan.Rank(h.Kind).ToString());
                    // OpenChart reads the code back from Tag rather than from the visible text.
                    it.Tag = h.Code;
                    // Without this, the per-cell colors and fonts set below would be ignored.
                    it.UseItemStyleForSubItems = false;
                    // Index 3 is the 今日% column: red when up, green when down and gray when
                    // exactly flat; index 4 is the signal and index 8 the distance to the 60-day
                    // high.
                    it.SubItems[3].ForeColor = h.ChangePct > 0 ? red : h.ChangePct < 0 ? green : Color.DimGray;
                    it.SubItems[4].ForeColor = buy ? red : green;
                    it.SubItems[4].Font = new Font(_lv.Font, FontStyle.Bold);
                    // DistHigh is a percent, so -3 turns red, -40 turns gray, and -10 keeps the
                    // default color.
                    if (h.DistHigh > -5) it.SubItems[8].ForeColor = red; // 接近 60 日新高 —— 强
                    else if (h.DistHigh < -30) it.SubItems[8].ForeColor = Color.DimGray;
                    _lv.Items.Add(it);
                }
            }
            finally
            {
                _lv.EndUpdate();
                ListSort.Reapply(_lv);
            }

            SetStatus(hits.Count > 0
                ? "完成：" + hits.Count + " 只命中。第一次扫完的数据已缓存，再扫会快很多"
                : "完成：最近这些根日线内没有符合条件的信号 —— 可以把【只看最近】调大一点再试");
        }

        /// <summary>双击：直接用缠论K线图打开这只票。</summary>
        void OpenChart()
        {
            if (_lv == null || _lv.SelectedItems.Count == 0) return;
            // The code comes from Tag, set in Fill; rows with no code are ignored.
            string code = _lv.SelectedItems[0].Tag as string;
            if (string.IsNullOrEmpty(code)) return;

            string name = "";
            // Takes the first hit with a matching code and falls back to the code itself when no
            // name is found.
            foreach (var h in _hits) { if (h.Code == code) { name = h.Name; break; } }
            if (string.IsNullOrEmpty(name)) name = code;

            try
            {
                // The chart always opens on the daily period and is shown as owned by this panel's
                // form; any failure is logged and shown in a warning box.
                var f = new ChartForm(code, name, _cfg, Period.Day);
                f.Show(FindForm());
            }
            catch (Exception ex)
            {
                ErrLog.Note("UsScanPanel.OpenChart", ex);
                MessageBox.Show("打不开K线图：" + ex.Message, "天枢量化", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
