using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    // 缠论监控页：筛选条 + 自选股表格（一只一行；每个勾选的周期一列，显示最近一个信号；共振列；推手机列）
    public partial class MainForm
    {
        ListView _lv;
        FilterBar _filter;
        List<Period> _cols = new List<Period>();
        int _pushCol;
        readonly Font _fBold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);

        static readonly Color BuyBack = Color.FromArgb(255, 235, 235), SellBack = Color.FromArgb(232, 248, 238),
                              ResonBack = Color.FromArgb(255, 245, 200);

        Control BuildWatchPage()
        {
            var page = new Panel();
            _lv = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true,
                HideSelection = false, BackColor = Theme.ListBg, ForeColor = Theme.ListFg
            };
            _lv.DoubleClick += delegate { OpenChart(); };
            _lv.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) TogglePushAt(e.Location); };
            _lv.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) RemoveSelected(); };
            var m = new ContextMenuStrip();
            m.Items.Add("打开缠论K线图", null, delegate { OpenChart(); });
            m.Items.Add("添加股票…", null, delegate { AddStock(); });
            m.Items.Add("删除选中", null, delegate { RemoveSelected(); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("推手机：全部打开", null, delegate { SetAllPush(true); });
            m.Items.Add("推手机：全部关闭", null, delegate { SetAllPush(false); });
            _lv.ContextMenuStrip = m;
            _filter = new FilterBar(_cfg, delegate { _cfg.Save(); BuildColumns(); _mon.RefreshNow(); }, delegate { _cfg.Save(); FillGrid(); });
            page.Controls.Add(_lv);
            page.Controls.Add(_filter);
            BuildColumns();
            return page;
        }

        /// <summary>周期 / 共振列的勾选变了：重排表头再填。</summary>
        void BuildColumns()
        {
            _lv.BeginUpdate();
            _lv.Columns.Clear();
            _lv.Columns.Add("代码", 80);
            _lv.Columns.Add("名称", 90);
            _lv.Columns.Add("现价", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("涨跌", 70, HorizontalAlignment.Right);
            _cols = AppConfig.ParsePeriods(_cfg.ShowPeriods);
            foreach (Period p in _cols) _lv.Columns.Add(Periods.Name(p), !KlineQc.IsMinute(p) ? 150 : 175);
            if (_cfg.ShowResonance) _lv.Columns.Add("共振", 70);
            _pushCol = _lv.Columns.Count;
            _lv.Columns.Add("推手机", 60, HorizontalAlignment.Center);
            _lv.EndUpdate();
            FillGrid();
        }

        /// <summary>按监控引擎的最新结果重填表格（保留选中行）。</summary>
        void FillGrid()
        {
            var sel = new HashSet<string>();
            foreach (ListViewItem it in _lv.SelectedItems) sel.Add(((StockState)it.Tag).Item.Code);
            int within = _cfg.AlertWithinBars;
            int top = _lv.TopItem == null ? 0 : _lv.TopItem.Index;   // 每轮重填，滚动位置不动
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (StockState st in _mon.Snapshot())
            {
                var row = new ListViewItem(st.Item.Code) { Tag = st, UseItemStyleForSubItems = false };
                row.SubItems.Add(string.IsNullOrEmpty(st.Item.Name) ? st.Item.Code : st.Item.Name);
                Quote q = st.Quote;
                row.SubItems.Add(q == null ? "-" : q.Price.ToString("F2"));
                var chg = row.SubItems.Add(q == null ? "-" : (q.ChangePct >= 0 ? "+" : "") + q.ChangePct.ToString("F2") + "%");
                if (q != null) chg.ForeColor = q.ChangePct > 0 ? Color.FromArgb(200, 40, 40) : q.ChangePct < 0 ? Color.FromArgb(0, 130, 70) : Theme.ListFg;
                foreach (Period p in _cols)
                {
                    ChanResult r;
                    Signal s = st.Results.TryGetValue(p, out r) ? LatestShown(r) : null;
                    var cell = row.SubItems.Add(s == null ? "" : Signal.KindName(s.Kind) + "  " + s.Time.ToString(!KlineQc.IsMinute(p) ? "MM-dd" : "MM-dd HH:mm") + "  @" + s.Price.ToString("F2"));
                    if (s != null && r.IsFresh(s, within))
                    {
                        cell.BackColor = Theme.FixBack(Signal.IsBuy(s.Kind) ? BuyBack : SellBack);
                        cell.Font = _fBold;
                    }
                    cell.ForeColor = s == null ? Theme.ListFg : Signal.IsBuy(s.Kind) ? Color.FromArgb(200, 40, 40) : Color.FromArgb(0, 130, 70);
                }
                if (_cfg.ShowResonance)
                {
                    int b = ChanMonitor.FreshPeriods(st, within, true), sl = ChanMonitor.FreshPeriods(st, within, false);
                    var cell = row.SubItems.Add(b >= 2 ? "买 ×" + b : sl >= 2 ? "卖 ×" + sl : "");
                    if (b >= 2 || sl >= 2) cell.BackColor = Theme.FixBack(ResonBack);
                }
                row.SubItems.Add(st.Item.PushPhone ? "✔" : "—");
                row.Selected = sel.Contains(st.Item.Code);
                _lv.Items.Add(row);
            }
            _lv.EndUpdate();
            if (top > 0 && top < _lv.Items.Count) try { _lv.TopItem = _lv.Items[top]; } catch (Exception ex) { ErrLog.Note("MainForm.FillGrid", ex); }
        }

        /// <summary>这个周期里最近一个要显示的信号（按筛选条的信号勾选，勾了「只看今天」只认今天的）。</summary>
        Signal LatestShown(ChanResult r)
        {
            for (int i = r.Signals.Count - 1; i >= 0; i--)
            {
                Signal s = r.Signals[i];
                if (_cfg.OnlyToday && s.Time.Date != DateTime.Today) return null;
                if (_cfg.IsSignalShown(s.Kind)) return s;
            }
            return null;
        }

        StockState Selected()
        {
            return _lv.SelectedItems.Count == 0 ? null : (StockState)_lv.SelectedItems[0].Tag;
        }

        void OpenChart()
        {
            StockState st = Selected();
            if (st == null) return;
            try { new ChartForm(st, _cfg, null).Show(this); }
            catch (Exception ex) { ErrLog.Note("MainForm.OpenChart", ex); }
        }

        // 点「推手机」那一格：这只票开/关手机推送
        void TogglePushAt(Point pt)
        {
            ListViewHitTestInfo hit = _lv.HitTest(pt);
            if (hit.Item == null || hit.SubItem == null || hit.Item.SubItems.IndexOf(hit.SubItem) != _pushCol) return;
            var st = (StockState)hit.Item.Tag;
            st.Item.PushPhone = !st.Item.PushPhone;
            hit.SubItem.Text = st.Item.PushPhone ? "✔" : "—";
            lock (_cfg) _cfg.Save();
        }

        void SetAllPush(bool on)
        {
            lock (_cfg) { foreach (var it in _cfg.Items) it.PushPhone = on; _cfg.Save(); }
            FillGrid();
        }

        void AddStock()
        {
            string code = Prompt("添加股票", "输入代码（如 600519、sz000001、AAPL）：");
            if (string.IsNullOrEmpty(code)) return;
            code = MarketData.Normalize(code);
            if (code.Length == 0) return;
            var added = new List<WatchItem> { new WatchItem { Code = code } };   // 名称留空，监控取到行情时补上
            if (AddItems(added) == 0) MessageBox.Show(this, code + " 已经在自选股里了。", "添加股票");
        }

        /// <summary>加进自选股（已有的跳过），存盘并让监控马上算；返回加了几只。</summary>
        int AddItems(List<WatchItem> items)
        {
            int n = 0;
            lock (_cfg)
            {
                foreach (var w in items)
                {
                    if (_cfg.Items.Exists(x => string.Equals(x.Code, w.Code, StringComparison.OrdinalIgnoreCase))) continue;
                    _cfg.Items.Add(w); n++;
                }
                if (n > 0) _cfg.Save();
            }
            if (n > 0) { _mon.Rebuild(); FillGrid(); _mon.RefreshNow(); }
            return n;
        }

        void RemoveSelected()
        {
            if (_lv.SelectedItems.Count == 0) return;
            var codes = new List<string>();
            foreach (ListViewItem it in _lv.SelectedItems) codes.Add(((StockState)it.Tag).Item.Code);
            if (MessageBox.Show(this, "从自选股里删除 " + string.Join("、", codes.ToArray()) + "？", "删除自选股",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            lock (_cfg) { _cfg.Items.RemoveAll(x => codes.Contains(x.Code)); _cfg.Save(); }
            _mon.Rebuild();
            FillGrid();
        }

        string Prompt(string title, string label)
        {
            using (var f = new Form())
            {
                f.Text = title; f.ClientSize = new Size(340, 96); f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MinimizeBox = f.MaximizeBox = false; f.Font = Font;
                f.Controls.Add(new Label { Text = label, Left = 12, Top = 12, Width = 316 });
                var tb = new TextBox { Left = 12, Top = 34, Width = 316 };
                f.Controls.Add(tb);
                var ok = new Button { Text = "确定", Left = 166, Top = 62, Width = 78, DialogResult = DialogResult.OK };
                var no = new Button { Text = "取消", Left = 250, Top = 62, Width = 78, DialogResult = DialogResult.Cancel };
                f.Controls.Add(ok); f.Controls.Add(no);
                f.AcceptButton = ok; f.CancelButton = no;
                return f.ShowDialog(this) == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }
    }
}
