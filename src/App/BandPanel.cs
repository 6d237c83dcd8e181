using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 持仓盯盘（主窗口的「持仓盯盘」TAB）：顶部勾做哪几个周期，一行一只持仓，
    /// 每个周期一列缠论信号，再加所选最大周期的持仓建议和关键价。
    /// 双击一行打开完整详情（HoldingDetailForm）；【提醒设置】打开 BandPushForm。
    /// Start() 之后每分钟算一轮，档位变了由 Alert.PushSink 推出去。
    /// </summary>
    public class BandPanel : UserControl
    {
        public readonly BandAlert Alert;
        private readonly AppConfig _cfg;
        private static readonly Period[] _choices = { Period.M5, Period.M15, Period.M30, Period.M60, Period.Day, Period.Week };
        private readonly List<CheckBox> _boxes = new List<CheckBox>();
        private ListView _lv;
        private Label _status;
        private List<BandAlert.Row> _rows = new List<BandAlert.Row>();
        private System.Windows.Forms.Timer _timer;
        private volatile bool _busy;
        private string _msg;   // 句柄建好之前算完的那一轮的状态
        private readonly Font _fBold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);

        public BandPanel(AppConfig cfg)
        {
            _cfg = cfg;
            Alert = new BandAlert(cfg);
            BackColor = Color.White;
            Dock = DockStyle.Fill;
            BuildUI();
            BuildColumns();
        }

        private void BuildUI()
        {
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 38;
            top.BackColor = Color.FromArgb(248, 249, 252);
            Label tag = new Label();
            tag.Left = 12; tag.Top = 10; tag.Width = 92; tag.AutoSize = false;
            tag.Font = _fBold; tag.ForeColor = Color.FromArgb(40, 60, 110);
            tag.Text = "做哪几个周期";
            top.Controls.Add(tag);
            List<Period> on = AppConfig.ParsePeriods(_cfg.BandPeriods);
            int x = 108;
            foreach (Period p in _choices)
            {
                CheckBox cb = new CheckBox();
                cb.Text = Periods.Name(p); cb.Tag = p;
                cb.Left = x; cb.Top = 8; cb.Width = 58; cb.Height = 22;
                cb.Checked = on.Contains(p);
                cb.CheckedChanged += (s, e) => PeriodsChanged();
                _boxes.Add(cb);
                top.Controls.Add(cb);
                x += 60;
            }
            Button btnRefresh = new Button { Text = "立即刷新", Left = x + 10, Top = 6, Width = 82, Height = 26 };
            btnRefresh.Click += (s, e) => RefreshNow();
            top.Controls.Add(btnRefresh);
            Button btnPush = new Button { Text = "提醒设置", Left = x + 98, Top = 6, Width = 82, Height = 26 };
            btnPush.Click += (s, e) => { using (BandPushForm f = new BandPushForm(_cfg)) f.ShowDialog(this); };
            top.Controls.Add(btnPush);
            _status = new Label { Left = x + 190, Top = 11, Width = 420, Height = 18, AutoSize = false, ForeColor = Color.Gray };
            top.Controls.Add(_status);

            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = true;
            _lv.HideSelection = false;
            _lv.DoubleClick += (s, e) => OpenDetail();
            Ui.DoubleBuffer(_lv);
            Controls.Add(_lv);
            Controls.Add(top);
        }

        // 列：代码、名称、现价、今日%、浮动%、建议，每个勾选周期一列，再是结构、支撑、压力、止损
        private void BuildColumns()
        {
            _lv.Columns.Clear();
            _lv.Columns.Add("代码", 78);
            _lv.Columns.Add("名称", 84);
            _lv.Columns.Add("现价", 66, HorizontalAlignment.Right);
            _lv.Columns.Add("今日%", 62, HorizontalAlignment.Right);
            _lv.Columns.Add("浮动%", 66, HorizontalAlignment.Right);
            _lv.Columns.Add("建议", 120);
            foreach (Period p in AppConfig.ParsePeriods(_cfg.BandPeriods)) _lv.Columns.Add(Periods.Name(p), 130);
            _lv.Columns.Add("结构", 220);
            _lv.Columns.Add("支撑", 66, HorizontalAlignment.Right);
            _lv.Columns.Add("压力", 66, HorizontalAlignment.Right);
            _lv.Columns.Add("止损", 66, HorizontalAlignment.Right);
        }

        private void PeriodsChanged()
        {
            List<string> keys = new List<string>();
            foreach (CheckBox cb in _boxes) if (cb.Checked) keys.Add(AppConfig.PeriodKey((Period)cb.Tag));
            _cfg.BandPeriods = string.Join(",", keys.ToArray());
            _cfg.Save();
            _rows = new List<BandAlert.Row>();
            BuildColumns();
            FillList();
            RefreshNow();
        }

        /// <summary>开始盯盘：马上算一轮，之后每 60 秒一轮。</summary>
        public void Start()
        {
            if (_timer != null) return;
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 60000;
            _timer.Tick += (s, e) => RefreshNow();
            _timer.Start();
            RefreshNow();
        }

        public void Stop()
        {
            if (_timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            FillList();   // 句柄建好之前算完的那一轮
            if (_msg != null) _status.Text = _msg;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Stop();
            base.Dispose(disposing);
        }

        /// <summary>后台算一轮（上一轮没算完就跳过），算完回到界面线程刷新列表。</summary>
        public void RefreshNow()
        {
            if (_busy) return;
            _busy = true;
            _status.Text = "正在计算…";
            new Thread(() =>
            {
                string msg;
                List<BandAlert.Row> rows = null;
                try
                {
                    rows = Alert.Scan();
                    msg = rows.Count == 0 ? "持仓为空（在【持仓】里添加买过的票）" : rows.Count + " 只持仓 · " + DateTime.Now.ToString("HH:mm:ss");
                }
                catch (Exception ex) { ErrLog.Note("BandPanel.RefreshNow", ex); msg = "计算出错: " + ex.Message; }
                finally { _busy = false; }
                try
                {
                    if (IsHandleCreated) BeginInvoke(new Action(() => { if (rows != null) { _rows = rows; FillList(); } _status.Text = msg; }));
                    else { if (rows != null) _rows = rows; _msg = msg; }
                }
                catch (Exception ex) { ErrLog.Note("BandPanel.RefreshNow", ex); }
            }) { IsBackground = true, Name = "BandPanel" }.Start();
        }

        private void FillList()
        {
            Color red = Color.FromArgb(200, 30, 30), green = Color.FromArgb(0, 130, 60);
            int nCols = _lv.Columns.Count;
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (BandAlert.Row r in _rows)
            {
                if (r.Cells.Count + 10 != nCols) continue;   // 周期刚改过、这一轮还是旧周期算的
                ListViewItem it = new ListViewItem(r.Code);
                it.UseItemStyleForSubItems = false;
                it.SubItems.Add(r.Name).Font = _fBold;
                it.SubItems.Add(r.HasQuote ? r.Price.ToString("F2") : "-");
                it.SubItems.Add(r.HasQuote ? (r.ChangePct >= 0 ? "+" : "") + r.ChangePct.ToString("F2") : "-").ForeColor = r.ChangePct > 0 ? red : r.ChangePct < 0 ? green : Color.DimGray;
                it.SubItems.Add(r.Cost > 0 && r.HasQuote ? (r.ProfitPct >= 0 ? "+" : "") + r.ProfitPct.ToString("F2") + "%" : "").ForeColor = r.ProfitPct > 0 ? red : green;
                it.SubItems.Add(r.AdviceTitle).Font = _fBold;
                foreach (BandAlert.Cell c in r.Cells)
                {
                    string t = c.Text.Length == 0 ? "—" : c.Text + (c.SigTime == DateTime.MinValue ? "" : " " + c.SigTime.ToString("MM-dd HH:mm")) + (c.Stale ? " 失效" : "");
                    it.SubItems.Add(t).ForeColor = c.Dir > 0 ? red : c.Dir < 0 ? green : Color.DimGray;
                }
                it.SubItems.Add(r.Verdict.Length > 0 ? r.Verdict : r.Action);
                it.SubItems.Add(r.AdviceSupport > 0 ? r.AdviceSupport.ToString("F3") : "");
                it.SubItems.Add(r.AdviceResist > 0 ? r.AdviceResist.ToString("F3") : "");
                it.SubItems.Add(r.StopPrice > 0 ? r.StopPrice.ToString("F2") : "");
                it.Tag = r;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
        }

        /// <summary>双击：完整详情；详情里点【修改持仓】就打开持仓编辑，存完重算一轮。</summary>
        private void OpenDetail()
        {
            if (_lv.SelectedItems.Count == 0) return;
            BandAlert.Row row = _lv.SelectedItems[0].Tag as BandAlert.Row;
            if (row == null) return;
            using (HoldingDetailForm f = new HoldingDetailForm(row, _cfg))
            {
                f.ShowDialog(this);
                if (!f.EditRequested) return;
            }
            List<Holdings.Item> all = Holdings.Load();
            HoldEditForm dlg = new HoldEditForm(row.Hold, _cfg, all);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
            if (dlg.OrigCode.Length > 0)
                for (int i = all.Count - 1; i >= 0; i--) if (all[i].Code == dlg.OrigCode) all.RemoveAt(i);
            all.Add(dlg.Result);
            Holdings.Save(all);
            _status.Text = "已保存 " + dlg.Result.Name + "（" + dlg.Result.Code + "）";
            RefreshNow();
        }
    }
}
