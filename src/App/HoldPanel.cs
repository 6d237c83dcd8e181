/*
 * Merges the watch list with saved holding records into one list view, fetches quotes every 15
 * seconds, and shows each stock's price, today's change, floating profit and stop/target hits.
 * Rebuild reads the holding records and a locked copy of the config's watch items, then builds one
 * Row per code. It applies the saved drag order and hands the rows to FillList for drawing.
 * LoadQuotes fetches prices on a worker thread, writes them into those same Row objects and their
 * holding items, and then marshals FillList back to the UI thread. Each edit action saves through
 * Holdings.Save or AppConfig.Save, then calls Rebuild followed by LoadQuotes.
 */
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
    /// 持仓监控面板（第3个TAB）。
    ///
    /// ★ 列表就是【缠论监控里的自选股】，再接上只有持仓、不在自选股里的票；
    ///   买过的那几只填好成本和数量就行；没填成本的保持灰色，不参与浮盈计算。
    /// ★ 浮动盈亏直接看现价比【你的成本】赚了多少。
    /// ★ 触及止损/目标的行会整行高亮。
    /// </summary>
    public class HoldPanel : UserControl
    {
        /// <summary>
        /// Shared config object; Rebuild, RemoveFromWatch and AddHoldRecord take lock (_cfg) around
        /// reading or removing watch Items.
        /// </summary>
        private AppConfig _cfg;
        /// <summary>
        /// May be null; CheckNow, EditSelected and AddHoldRecord test for null before calling it.
        /// </summary>
        private HoldMonitor _holdMon;

        /// <summary>
        /// One displayed line. Hold is null when the code has no holding record. HasQuote stays
        /// false until a valid quote arrives, so Price and ChangePct mean nothing before that.
        /// InWatch is false for holding-only rows, which get a " *" suffix.
        /// </summary>
        private class Row { public ChanAlert.Scan.Holdings.Item Hold; public bool HasQuote; public double Price; public double ChangePct; public string Code = ""; public string Name = ""; public bool InWatch = true; }
        /// <summary>
        /// Rebuild replaces this list with a new one, and MoveRow reorders it in place. LoadQuotes
        /// captures the reference current when it starts, so rows built by a later Rebuild don't
        /// receive that fetch's prices.
        /// </summary>
        private List<Row> _rows = new List<Row>();

        private ListView _lv;
        private Label _total;
        private Label _status;
        private Button _btnRefresh, _btnCheck, _btnClear, _btnSync, _btnDelHold, _btnDelWatch, _btnAddHold;
        private CheckBox _chkHoldOnly;   // ★勾选后面板上只剩有持仓的票（填了成本）
        private ToolTip _tt;
        private readonly Font _fBold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        /// <summary>
        /// Lets only one quote fetch run at a time. It is set on the UI thread in LoadQuotes and
        /// cleared in the worker's finally block.
        /// </summary>
        private volatile bool _busy;
        private volatile bool _dragBusy;   // ★ 拖动自选行进行中 → 不许去动这个列表
        /// <summary>
        /// Created once in OnHandleCreated. DragState stops it during a drag and restarts it
        /// afterwards, and Dispose releases it.
        /// </summary>
        private System.Windows.Forms.Timer _timer;

        public HoldPanel(AppConfig cfg, HoldMonitor holdMon)
        {
            _cfg = cfg;
            _holdMon = holdMon;
            BackColor = Color.White;
            Dock = DockStyle.Fill;
            // BuildUI runs first so the child controls already exist when Ui.EnableTips is applied
            // to this control.
            BuildUI();
            Ui.EnableTips(this);
        }

        private void BuildUI()
        {
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 62;
            top.BackColor = Color.FromArgb(248, 249, 252);

            Label tag = new Label();
            tag.Left = 12; tag.Top = 7; tag.Width = 900; tag.Height = 20; tag.AutoSize = false;
            tag.Font = _fBold; tag.ForeColor = Color.FromArgb(40, 60, 110);
            tag.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            tag.Text = "持仓监控 —— 列表就是【缠论监控】里的自选股。买过的那几只填上成本和数量即可，不用另外添加。";
            top.Controls.Add(tag);

            // Buttons are placed in one row at steps of 88 px (82 px wide plus a 6 px gap): 12,
            // 100, 188, … up to 540.
            _btnRefresh  = MkBtn("刷新行情",  12, 32, (s, e) => LoadQuotes());
            _btnCheck    = MkBtn("立即检查",  100, 32, (s, e) => CheckNow());
            _btnAddHold  = MkBtn("添加持仓",  188, 32, (s, e) => AddHoldRecord());
            _btnDelHold  = MkBtn("删持仓",    276, 32, (s, e) => DelHoldRecord());
            _btnDelWatch = MkBtn("移出自选",  364, 32, (s, e) => RemoveFromWatch());
            // Rebuild comes before LoadQuotes so the fetch includes codes that were just added to
            // the watch list.
            _btnSync     = MkBtn("同步自选",  452, 32, (s, e) => { Rebuild(); LoadQuotes(); });
            _btnClear    = MkBtn("清空持仓",  540, 32, (s, e) => ClearAll());
            foreach (var b in new[] { _btnRefresh, _btnCheck, _btnAddHold, _btnDelHold, _btnDelWatch, _btnSync, _btnClear }) top.Controls.Add(b);

            // ★只看持仓：勾上以后，没填成本的票一律不显示
            _chkHoldOnly = new CheckBox();
            _chkHoldOnly.Text = "只看持仓";
            _chkHoldOnly.Left = 638; _chkHoldOnly.Top = 36; _chkHoldOnly.Width = 84; _chkHoldOnly.Height = 22;
            _chkHoldOnly.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Filtering happens only inside FillList, so toggling this box just redraws the
            // existing rows without reloading or fetching.
            _chkHoldOnly.CheckedChanged += (s, e) => FillList();
            top.Controls.Add(_chkHoldOnly);

            // ★ 每个按钮的鼠标提示：说明它动不动自选股、动不动持仓
            _tt = new ToolTip();
            _tt.SetToolTip(_btnAddHold,  "直接添加一只持仓（输入代码/成本/数量即可）。【自选股不会被动到】—— 持仓和自选是两套独立的清单");
            _tt.SetToolTip(_btnDelHold,  "只删掉这一只的持仓记录（不再盯它的止损/目标），票还留在自选股里");
            _tt.SetToolTip(_btnDelWatch, "把这一只从自选股里移除（缠论监控那边也会一起没）。【持仓记录不受影响】—— 两套清单互不牵连");
            _tt.SetToolTip(_btnSync,     "重新读一遍缠论监控的自选股列表（一般不用点，切进来会自动同步）");
            _tt.SetToolTip(_btnClear,    "清空所有持仓记录（自选股不动）");
            _tt.SetToolTip(_btnCheck,    "立刻跑一次检查：看有没有票跌破止损或到目标价，触发了会推手机");
            _tt.SetToolTip(_btnRefresh,  "只刷新现价和浮动盈亏，不改变持仓内容");

            Label hint = new Label();
            hint.Left = 730; hint.Top = 37; hint.Width = 560; hint.Height = 18; hint.AutoSize = false;
            hint.ForeColor = Color.FromArgb(150, 110, 60);
            hint.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            hint.Text = "双击一行填成本/数量/止损/目标；填了成本才算浮盈、才会盯止损推手机。";
            top.Controls.Add(hint);

            Panel bot = new Panel();
            bot.Dock = DockStyle.Bottom;
            bot.Height = 34;
            bot.BackColor = Color.FromArgb(248, 249, 252);

            _total = new Label(); _total.Left = 12; _total.Top = 8; _total.Width = 700; _total.Height = 20; _total.AutoSize = false;
            _total.Font = _fBold; _total.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            bot.Controls.Add(_total);
            _status = new Label(); _status.Left = 720; _status.Top = 9; _status.Width = 420; _status.Height = 18; _status.AutoSize = false;
            _status.ForeColor = Color.Gray; _status.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            bot.Controls.Add(_status);

            // FillList addresses cells by index: 2 is price, 3 is today %, 6 and 7 are floating %
            // and amount, 9 is stop, 10 is target 1. Reordering these columns means updating those
            // indices too.
            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = true;
            _lv.HideSelection = false;
            _lv.Columns.Add("代码", 78);
            _lv.Columns.Add("名称", 84);
            _lv.Columns.Add("现价", 68, HorizontalAlignment.Right);
            _lv.Columns.Add("今日%", 68, HorizontalAlignment.Right);
            _lv.Columns.Add("成本", 68, HorizontalAlignment.Right);
            _lv.Columns.Add("数量", 62, HorizontalAlignment.Right);
            _lv.Columns.Add("浮动%", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("浮动盈亏", 90, HorizontalAlignment.Right);
            _lv.Columns.Add("市值", 90, HorizontalAlignment.Right);
            _lv.Columns.Add("止损", 66, HorizontalAlignment.Right);
            _lv.Columns.Add("目标1", 66, HorizontalAlignment.Right);
            _lv.Columns.Add("目标2", 66, HorizontalAlignment.Right);
            _lv.Columns.Add("备注", 140);
            _lv.DoubleClick += (s, e) => EditSelected();
            _lv.MouseClick += (s, e) => { if (e.Button == MouseButtons.Right) ShowMenu(e.Location); };
            Ui.DoubleBuffer(_lv);
            // ★ 点表头排序 / 拖一行换位置（拖出来的顺序见 MoveRow）
            ListSort.Attach(_lv);
            // ListDrag receives MoveRow as the drop handler and DragState as the drag start/end
            // notifier.
            ListDrag.Attach(_lv, MoveRow, DragState);
            // The list is added before the two bars so that docking places the top and bottom bars
            // first and the filling list takes the remaining space. In the other order the list
            // would lie under the bars.
            Controls.Add(_lv);
            Controls.Add(bot);
            Controls.Add(top);
        }

        private Button MkBtn(string text, int left, int top, EventHandler h)
        {
            Button b = new Button();
            b.Text = text;
            b.Left = left;
            b.Top = top;
            b.Width = 82;
            b.Height = 26;
            b.Click += h;
            return b;
        }

        /// <summary>
        /// The null check keeps a recreated handle from starting a second timer. Each tick loads
        /// only while the panel is visible, and LoadQuotes also skips the call if a fetch is still
        /// running.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_timer == null)
            {
                _timer = new System.Windows.Forms.Timer();
                _timer.Interval = 15000;   // 15秒刷新一次行情
                _timer.Tick += (s, x) => { if (Visible) LoadQuotes(); };
                _timer.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before it is disposed so no tick arrives after teardown.
            if (disposing && _timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
            base.Dispose(disposing);
        }

        /// <summary>切到这个TAB时调用</summary>
        public void OnEnter()
        {
            // The rows are rebuilt first so the quote fetch covers the current watch and holding
            // lists.
            Rebuild();
            LoadQuotes();
        }

        /// <summary>
        /// 重建列表：先是【缠论监控里的自选股】（AppConfig.Items），
        /// 再接上只有持仓记录、不在自选股里的票；持仓记录来自 Holdings.Load()。
        /// 这里只读，不改自选股也不改持仓记录。
        /// </summary>
        public void Rebuild()
        {
            List<ChanAlert.Scan.Holdings.Item> items = ChanAlert.Scan.Holdings.Load();
            Dictionary<string, ChanAlert.Scan.Holdings.Item> holdMap = new Dictionary<string, ChanAlert.Scan.Holdings.Item>();
            foreach (ChanAlert.Scan.Holdings.Item it in items)
                if (!string.IsNullOrEmpty(it.Code)) holdMap[it.Code] = it;

            // ① 先摆自选股的票 ② 再把只有持仓、不在自选股里的票接在后面。
            List<Row> rows = new List<Row>();
            HashSet<string> inRow = new HashSet<string>();
            List<WatchItem> watchOnce;
            // Items is copied under the lock so the loop below can run without holding it.
            lock (_cfg) { watchOnce = new List<WatchItem>(_cfg.Items); }
            foreach (WatchItem w in watchOnce)
            {
                if (string.IsNullOrEmpty(w.Code)) continue;
                Row row = new Row();
                row.Code = w.Code;
                row.Name = w.Name;
                row.InWatch = true;
                ChanAlert.Scan.Holdings.Item merged;
                if (holdMap.TryGetValue(w.Code, out merged)) row.Hold = merged;
                rows.Add(row);
                inRow.Add(w.Code);
            }
            // Holding-only codes are appended in file order. The inRow set admits each code once,
            // so the first record wins here, and codes already shown as watch rows are skipped.
            foreach (ChanAlert.Scan.Holdings.Item it in items)
            {
                if (string.IsNullOrEmpty(it.Code) || inRow.Contains(it.Code)) continue;
                Row row = new Row();
                row.Code = it.Code;
                row.Name = it.Name;
                row.InWatch = false;
                row.Hold = it;
                rows.Add(row);
                inRow.Add(it.Code);
            }
            // The user's saved order is applied before drawing, so a rebuild never loses a drag
            // arrangement.
            _rows = ApplyHoldOrder(rows);
            FillList();
        }

        /// <summary>
        /// 把“你自己拖出来的顺序”（存在 AppConfig.HoldOrder）套到这些行上。
        /// 顺序里没有的行原样接在后面；没调过顺序（HoldOrder 为空）一律原样。
        /// </summary>
        private List<Row> ApplyHoldOrder(List<Row> src)
        {
            string hold = _cfg == null ? "" : _cfg.HoldOrder;
            // An empty HoldOrder or an empty row list returns the input unchanged.
            if (string.IsNullOrEmpty(hold) || src == null || src.Count == 0) return src;
            List<string> cur = new List<string>();
            foreach (Row r0 in src) if (!string.IsNullOrEmpty(r0.Code)) cur.Add(r0.Code);
            // The code list returned here sets the order, and each code takes the first row
            // carrying it. For example, with rows A, B, C and an order of C, A, the result is C,
            // A, B.
            List<string> order = AppConfig.OrderedCodes(hold, cur);
            List<Row> outs = new List<Row>();
            foreach (string c in order)
                for (int i = 0; i < src.Count; i++) if (src[i].Code == c) { outs.Add(src[i]); break; }
            // Contains compares by reference because Row does not override Equals. Rows not picked
            // above, including a second row with a repeated code, keep their relative order at the
            // end.
            foreach (Row x in src) if (!outs.Contains(x)) outs.Add(x);
            return outs;
        }

        /// <summary>拖动自选行时不要去重建这个列表 —— 那会把正拖这一行丢掉</summary>
        private void DragState(bool busy)
        {
            // Read by the worker's UI callback in LoadQuotes, which then skips FillList so the
            // item being dragged isn't destroyed.
            _dragBusy = busy;
            if (_timer != null)
            {
                // Errors from stopping or starting the timer are swallowed so a drag is never
                // interrupted by them.
                try { if (busy) _timer.Stop(); else _timer.Start(); }
                catch { }
            }
        }

        /// <summary>
        /// 把 item 这一行搬到列表索引 to，并把新顺序存进 HoldOrder，
        /// 这样每次重建列表时 ApplyHoldOrder 都会照这个顺序排。
        /// </summary>
        private void MoveRow(ListViewItem item, int to)
        {
            if (item == null || _lv == null) return;
            Row row = item.Tag as Row;
            if (row == null) return;
            // ★ 点过表头排序的话先取消，否则拖出来的顺序会被表头排序盖掉
            if (ListSort.HasSort(_lv))
            {
                ListSort.Reset(_lv);
                _status.Text = "已改用你拖出来的顺序（表头排序已取消）";
            }
            // `to` is an index into the list view, which can differ from the _rows index while
            // "holdings only" hides rows. It is therefore mapped back to _rows through the target
            // item's Tag.
            int old = _rows.IndexOf(row);
            if (old < 0) return;
            int dest;
            // Dropping past the last visible item appends the row to the end.
            if (to >= _lv.Items.Count) dest = _rows.Count;
            else
            {
                Row tag = _lv.Items[to].Tag as Row;
                dest = tag == null ? _rows.Count : _rows.IndexOf(tag);
                if (dest < 0) dest = _rows.Count;
            }
            _rows.RemoveAt(old);
            // Removing the row shifts later indices down by one. For example, in A, B, C, D,
            // dragging A (old 0) onto C (dest 2) gives dest 1 and the result B, A, C, D, with A
            // just before C.
            if (old < dest) dest--;
            // The index is clamped into the range 0 to _rows.Count so Insert cannot throw.
            if (dest < 0) dest = 0;
            if (dest > _rows.Count) dest = _rows.Count;
            _rows.Insert(dest, row);
            // The order is saved before redrawing, so the next Rebuild's ApplyHoldOrder reproduces
            // it.
            SaveHoldOrder();
            FillList();
            _status.Text = "顺序已保存（拖到哪记到哪，下次打开还是这个顺序）";
        }

        /// <summary>把当前这个面板的排列存起来 —— 下次打开还在</summary>
        private void SaveHoldOrder()
        {
            if (_cfg == null) return;
            List<string> outs = new List<string>();
            foreach (Row row in _rows) if (!string.IsNullOrEmpty(row.Code)) outs.Add(row.Code);
            // Codes are stored comma-joined. An unchanged string returns early, which avoids a
            // needless config write.
            string one = string.Join(",", outs.ToArray());
            if (one == _cfg.HoldOrder) return;
            _cfg.HoldOrder = one;
            _cfg.Save();
        }

        private void FillList()
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            Color red = Color.FromArgb(200, 30, 30);
            Color green = Color.FromArgb(0, 130, 60);
            Color dim = Color.DimGray;
            foreach (Row r in _rows)
            {
                ChanAlert.Scan.Holdings.Item hi = r.Hold;
                // A record with Cost ≤ 0 counts as no holding. The cost, profit, stop and target
                // cells then stay blank, and the row is hidden by "holdings only".
                bool hasCost = hi != null && hi.Cost > 0;
                // 只看持仓：隐去没填成本的票（自选股照样都在，只是不显示）
                if (_chkHoldOnly != null && _chkHoldOnly.Checked && !hasCost) continue;
                ListViewItem it = new ListViewItem(r.Code);
                // The row's name is used first, then the holding record's name, then an empty
                // string.
                it.SubItems.Add(string.IsNullOrEmpty(r.Name) ? (hi == null ? "" : hi.Name) : r.Name);
                it.SubItems.Add(r.HasQuote ? r.Price.ToString("F2") : "-");
                // F2 already prints a minus sign for negative values, so only "+" is added for
                // zero and above. For example, -1.5 becomes "-1.50" and 0 becomes "+0.00".
                it.SubItems.Add(r.HasQuote ? (r.ChangePct >= 0 ? "+" : "") + r.ChangePct.ToString("F2") : "-");
                it.SubItems.Add(hasCost ? hi.Cost.ToString("F2") : "");
                it.SubItems.Add(hasCost && hi.Qty > 0 ? hi.Qty.ToString() : "");
                // The profit figures come from the holding item, whose Price and HasQuote are set
                // by LoadQuotes, so they are shown only when this row has a quote.
                it.SubItems.Add(hasCost && r.HasQuote ? (hi.ProfitPct >= 0 ? "+" : "") + hi.ProfitPct.ToString("F2") + "%" : "");
                it.SubItems.Add(hasCost && r.HasQuote ? (hi.ProfitAmt >= 0 ? "+" : "") + hi.ProfitAmt.ToString("F0") : "");
                it.SubItems.Add(hasCost && r.HasQuote ? hi.MarketValue.ToString("F0") : "");
                it.SubItems.Add(hasCost && hi.StopPrice > 0 ? hi.StopPrice.ToString("F2") : "");
                it.SubItems.Add(hasCost && hi.Target1 > 0 ? hi.Target1.ToString("F2") : "");
                it.SubItems.Add(hasCost && hi.Target2 > 0 ? hi.Target2.ToString("F2") : "");
                it.SubItems.Add(hasCost ? hi.Note : "");
                // Selected, MoveRow and the context menu find the Row through Tag, not through the
                // displayed code text.
                it.Tag = r;

                // Without this, the per-cell colours and fonts below would be ignored in favour of
                // the item's style.
                it.UseItemStyleForSubItems = false;
                it.SubItems[1].Font = _fBold;

                // 今天涨跌上色（红涨绿跌）
                if (r.HasQuote)
                {
                    // Red means up, green means down, and an exact 0 is grey.
                    Color cc = r.ChangePct > 0 ? red : (r.ChangePct < 0 ? green : dim);
                    it.SubItems[2].ForeColor = cc;
                    it.SubItems[3].ForeColor = cc;
                }
                // 浮动盈亏上色（只有填了成本才算）
                if (hasCost && r.HasQuote)
                {
                    Color pc = hi.ProfitPct > 0 ? red : (hi.ProfitPct < 0 ? green : dim);
                    it.SubItems[6].ForeColor = pc;
                    it.SubItems[6].Font = _fBold;
                    it.SubItems[7].ForeColor = pc;
                }
                // Rows without a cost are greyed out, but the colour already set on the quote
                // cells 2 and 3 is left alone.
                if (!hasCost)
                {
                    // 没填成本：整行灰掉（这些只是自选，不参与盈亏）。
                    // ★ 现价、今日%（列2/3）是行情不是持仓 —— 照常上色。
                    for (int k = 0; k < it.SubItems.Count; k++)
                        if (k != 2 && k != 3) it.SubItems[k].ForeColor = dim;
                }
                // 触发高亮：触及止损=浅红底；触及目标=浅绿底（只对填了成本的票）
                if (hasCost && r.HasQuote && hi.StopPrice > 0 && r.Price <= hi.StopPrice)
                {
                    for (int k = 0; k < it.SubItems.Count; k++) it.SubItems[k].BackColor = Color.FromArgb(255, 235, 235);
                    it.SubItems[9].ForeColor = green;
                }
                else if (hasCost && r.HasQuote && hi.Target1 > 0 && r.Price >= hi.Target1)
                {
                    for (int k = 0; k < it.SubItems.Count; k++) it.SubItems[k].BackColor = Color.FromArgb(232, 250, 238);
                    it.SubItems[10].ForeColor = red;
                }
                // The suffix is added after styling. Lookups use Tag, so the altered text doesn't
                // affect them.
                if (!r.InWatch) it.SubItems[0].Text = r.Code + " *"; // * 表示它只是个持仓、不在自选股里
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            // The header sort is reapplied after each redraw, so a timer refresh doesn't scramble
            // a sorted view.
            ListSort.Reapply(_lv);
            UpdateTotal();
        }

        /// <summary>
        /// `n` counts every row with a cost. The cost and market value sums include only rows that
        /// also have a quote and Qty &gt; 0. For example, cost 10 × 100 shares at price 11 gives
        /// 1000 against 1100, which is +10.00% (+100).
        /// </summary>
        private void UpdateTotal()
        {
            double cost = 0, mv = 0;
            int n = 0, holds = 0;
            foreach (Row r in _rows)
            {
                ChanAlert.Scan.Holdings.Item it = r.Hold;
                if (it == null || it.Cost <= 0) continue; // 没填成本的自选股不算进去
                n++;
                if (r.HasQuote && it.Qty > 0)
                {
                    cost += it.Cost * it.Qty;
                    mv += it.Price * it.Qty;
                    holds++;
                }
            }
            // When no quoted position has quantity, cost stays 0 and the hint text replaces the
            // percentage, so division by zero cannot happen. This also applies while holdings
            // exist but quotes haven't arrived yet.
            if (cost > 0)
            {
                double p = (mv - cost) / cost * 100;
                // The watch count uses _rows.Count, which also includes holding-only rows.
                _total.Text = string.Format("合计  成本 {0:N0} 元   市值 {1:N0} 元   浮动 {2}{3:F2}%   ({4}{5:N0} 元)   自选 {6} 只 · 持仓 {7} 只", cost, mv, p >= 0 ? "+" : "", p, mv - cost >= 0 ? "+" : "", mv - cost, _rows.Count, n);
                _total.ForeColor = p > 0 ? Color.FromArgb(200, 30, 30) : (p < 0 ? Color.FromArgb(0, 130, 60) : Color.Black);
            }
            else
            {
                _total.Text = string.Format("自选 {0} 只 · 还没填持仓（双击任意一行填成本和数量）", _rows.Count);
                _total.ForeColor = Color.Black;
            }
        }

        public void LoadQuotes()
        {
            // A fetch that is already running, or an empty list, makes this call a no-op.
            if (_busy || _rows.Count == 0) return;
            _busy = true;
            List<Row> snap = _rows;
            List<string> codes = new List<string>();
            // Codes are de-duplicated so each one is requested once.
            foreach (Row r0 in snap) if (!string.IsNullOrEmpty(r0.Code) && !codes.Contains(r0.Code)) codes.Add(r0.Code);

            // The quote request runs off the UI thread. The worker touches only Row objects and
            // holding items, and all control updates go through BeginInvoke.
            Thread th = new Thread(() =>
            {
                try
                {
                    var q = MarketData.GetQuotes(codes);
                    if (q != null)
                    {
                        foreach (Row r in snap)
                        {
                            Quote qq;
                            // Missing or invalid quotes leave the row's previous price and
                            // HasQuote unchanged.
                            if (!q.TryGetValue(r.Code, out qq) || !qq.Valid) continue;
                            r.Price = qq.Price;
                            r.ChangePct = qq.ChangePct;
                            r.HasQuote = true;
                            if (string.IsNullOrEmpty(r.Name)) r.Name = qq.Name;
                            // Copying the price into the holding item is what lets FillList's
                            // profit columns and UpdateTotal see it.
                            if (r.Hold != null) // 同步到持仓模型
                            {
                                r.Hold.Price = qq.Price;
                                r.Hold.ChangePct = qq.ChangePct;
                                r.Hold.HasQuote = true;
                            }
                        }
                    }
                    // While a drag is in progress only the status time is updated. The next tick
                    // after the drag redraws the rows.
                    this.BeginInvoke(new Action(() => { if (!_dragBusy) FillList(); _status.Text = "行情 " + DateTime.Now.ToString("HH:mm:ss"); }));
                }
                catch (Exception e)
                {
                    // BeginInvoke can itself throw once the handle is gone, so that failure is
                    // logged instead of propagated.
                    try { this.BeginInvoke(new Action(() => _status.Text = "行情取不到: " + e.Message)); } catch (Exception ex) { ErrLog.Note("HoldPanel", ex); }
                }
                finally
                {
                    // Cleared on both success and failure. Otherwise every later refresh would be
                    // skipped.
                    _busy = false;
                }
            })
            {
                // A background thread, so a pending fetch does not keep the process alive.
                IsBackground = true
            };
            th.Start();
        }

        private Row Selected()
        {
            // With no selection, null is returned, and every caller treats that as nothing to do.
            if (_lv.SelectedItems.Count == 0) return null;
            return _lv.SelectedItems[0].Tag as Row;
        }

        /// <summary>
        /// 新增/修改选中这一行的持仓记录。
        /// 保存的是持仓记录（Holdings.Save）—— 自选股不动。
        /// </summary>
        private void EditSelected()
        {
            Row r = Selected();
            if (r == null) return;
            ChanAlert.Scan.Holdings.Item it = r.Hold;
            // A row without a record starts a new one dated today. If a quote is present, its cost
            // defaults to the current price and its stop comes from Holdings.SuggestStop.
            if (it == null)
            {
                it = new ChanAlert.Scan.Holdings.Item();
                it.Code = r.Code;
                it.Name = r.Name;
                it.BuyDate = DateTime.Now.Date;
                if (r.HasQuote && r.Price > 0) { it.Cost = r.Price; it.StopPrice = ChanAlert.Scan.Holdings.SuggestStop(r.Price); }
            }
            // The records are reloaded from storage, so the dialog and the save work on the
            // current file rather than on the panel's rows.
            List<ChanAlert.Scan.Holdings.Item> all = ChanAlert.Scan.Holdings.Load();
            HoldEditForm dlg = new HoldEditForm(it, _cfg, all);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
            // 换了代码时先把原来那条摘掉
            if (dlg.OrigCode.Length > 0)
                for (int i = all.Count - 1; i >= 0; i--) if (all[i].Code == dlg.OrigCode) all.RemoveAt(i);
            all.Add(dlg.Result);
            ChanAlert.Scan.Holdings.Save(all);
            Rebuild();
            LoadQuotes();
            _status.Text = "已保存 " + dlg.Result.Name + "（" + dlg.Result.Code + "）";
            // The monitor is checked right after saving, so a new stop or target is evaluated
            // immediately.
            if (_holdMon != null) _holdMon.CheckNow();
        }

        private void ShowMenu(Point loc)
        {
            Row r = Selected();
            if (r == null) return;
            // The handlers capture `r`, so each action applies to the row that was selected when
            // the menu opened.
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("填写/修改持仓", null, (s, e) => EditSelected());
            m.Items.Add("个股体检（综合评分）", null, (s, e) => { CheckupForm f = new CheckupForm(r.Code, r.Name, _cfg.Items, _cfg); f.Show(this); });
            m.Items.Add("打开K线图", null, (s, e) => { ChartForm f = new ChartForm(r.Code, r.Name, _cfg); f.Show(this); });
            m.Items.Add("-");
            // ★ 持仓记录和自选股是【两套】清单 —— 两个删除分开写清楚
            m.Items.Add("删掉这只的持仓记录（保留自选）", null, (s, e) => DelHoldRecord());
            m.Items.Add("把这只从自选股移除", null, (s, e) => RemoveFromWatch());
            m.Items.Add("-");
            // ★联动：在这张表上选一只，就能让通达信跳到它那儿去
            m.Items.Add("-");
            m.Items.Add("联通通达信（自动输入当前股票）", null, (s, e) => TdxJumpFromItem(r.Code));
            // Clipboard access can throw, for example when another process holds the clipboard, so
            // errors are ignored.
            m.Items.Add("复制代码", null, (s, e) => { try { Clipboard.SetText(r.Code); } catch { } });
            m.Show(_lv, loc);
        }

        private void CheckNow()
        {
            // Without a monitor, only the status text explains why nothing happened.
            if (_holdMon == null)
            {
                _status.Text = "监控没启动";
                return;
            }
            _holdMon.CheckNow();
            _status.Text = "已触发检查（触发的会推到手机，见【推送设置】）";
        }

        /// <summary>
        /// “持仓监控”的【删】—— 只抹掉这只的【持仓记录】(股数/成本/止损/目标…),
        /// 不动自选股。
        /// </summary>
        private void DelHoldRecord()
        {
            // The Cost ≤ 0 test matches FillList's definition of having a holding. All records
            // with the code are removed, and `n` reports duplicates.
            Row r = Selected();
            if (r == null) { _status.Text = "先在下面选中一行"; return; }
            if (r.Hold == null || r.Hold.Cost <= 0) { _status.Text = r.Name + " 本来就没有持仓记录（它只是自选股）"; return; }
            if (MessageBox.Show(this, "删掉 " + r.Name + "（" + r.Code + "）的持仓记录？\r\n\r\n· 不再盯它的止损价/目标价\r\n· 票还留在自选股里，会变成灰色的普通自选\r\n· 想彻底去掉，用旁边的【移出自选】", "删持仓记录", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            List<ChanAlert.Scan.Holdings.Item> all = ChanAlert.Scan.Holdings.Load();
            int n = 0;
            // The loop walks backwards so RemoveAt doesn't shift indices that are still to be
            // visited.
            for (int i = all.Count - 1; i >= 0; i--) if (all[i].Code == r.Code) { all.RemoveAt(i); n++; }
            ChanAlert.Scan.Holdings.Save(all);
            Rebuild();
            LoadQuotes();
            _status.Text = "已删掉 " + r.Name + " 的持仓记录" + (n > 1 ? "（清了 " + n + " 条重复的）" : "") + "，票还在自选里";
        }

        /// <summary>
        /// 把它从【自选股】里移走；持仓记录保留，有持仓的话列表里会继续显示。
        /// </summary>
        private void RemoveFromWatch()
        {
            Row r = Selected();
            if (r == null) { _status.Text = "先在下面选中一行"; return; }
            // Holding-only rows are refused, because they have no watch entry to remove.
            if (!r.InWatch) { _status.Text = r.Name + " 已经不在自选股里了（它现在只是持仓）—— 想清掉用【删持仓】"; return; }
            bool hasHold = r.Hold != null && r.Hold.Cost > 0;
            if (MessageBox.Show(this, "把 " + r.Name + "（" + r.Code + "）从自选股里移除？\r\n\r\n· 【缠论监控】那边也会一起消失\r\n" + (hasHold ? "· ★ 它的持仓记录【会保留】, 列表里会继续显示（因为两套清单是分开的）\r\n  想连持仓一起清掉, 移出自选之后再点一次【删持仓】\r\n" : "· 这一只本来就没有持仓记录\r\n"), "移出自选股", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            lock (_cfg)
            {
                // Every watch entry with this code is removed, and the loop walks backwards to
                // keep indices valid. The save happens outside the lock.
                for (int i = _cfg.Items.Count - 1; i >= 0; i--) if (_cfg.Items[i].Code == r.Code) _cfg.Items.RemoveAt(i);
            }
            _cfg.Save();
            // After the rebuild, any holding record for the code, even one with zero cost, brings
            // the stock back as a holding-only row marked with " *".
            Rebuild();
            LoadQuotes();
            _status.Text = "已从自选股移除 " + r.Name + (hasHold ? "（持仓记录保留着）" : "（缠论监控那边也不会再显示了）");
        }

        /// <summary>★ 任意股票都能加：弹出填代码/成本/数量/止损/目标/备注的窗口</summary>
        private void AddHoldRecord()
        {
            // The dialog opens with no item and receives all current records.
            List<ChanAlert.Scan.Holdings.Item> all = ChanAlert.Scan.Holdings.Load();
            HoldEditForm dlg = new HoldEditForm(null, _cfg, all);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Result == null) return;
            ChanAlert.Scan.Holdings.Item it = dlg.Result;
            if (string.IsNullOrEmpty(it.Code)) { _status.Text = "代码没填，没加"; return; }
            // Any existing records with the same code are replaced, so adding a code that already
            // exists acts as an overwrite.
            for (int i = all.Count - 1; i >= 0; i--) if (all[i].Code == it.Code) all.RemoveAt(i);
            all.Add(it);
            ChanAlert.Scan.Holdings.Save(all);
            Rebuild();
            LoadQuotes();
            bool inW = false;
            // Watch membership is checked only to choose the status text; the watch list itself is
            // not changed.
            lock (_cfg) { foreach (WatchItem w in _cfg.Items) if (w.Code == it.Code) { inW = true; break; } }
            _status.Text = "已添加持仓 " + it.Name + "（" + it.Code + "）" + (inW ? "" : " —— 它不在自选股里，只按持仓显示");
            if (_holdMon != null) _holdMon.CheckNow();
        }

        /// <summary>清空全部持仓记录 —— ★不动自选股</summary>
        private void ClearAll()
        {
            List<ChanAlert.Scan.Holdings.Item> all = ChanAlert.Scan.Holdings.Load();
            // With no records, the method returns before asking for confirmation.
            if (all.Count == 0) { _status.Text = "本来就没有持仓记录"; return; }
            if (MessageBox.Show(this, "清空全部 " + all.Count + " 条持仓记录？\r\n（自选股不受影响，只是不再盯止损/目标）", "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            // An empty list is saved, which clears all holdings. Watch items stay, so every row
            // becomes a grey watch row.
            ChanAlert.Scan.Holdings.Save(new List<ChanAlert.Scan.Holdings.Item>());
            Rebuild();
            LoadQuotes();
            _status.Text = "已清空持仓记录";
        }

        // ---------------- ★ 联动：通达信 ----------------

        /// <summary>通达信联动：让通达信自己跳到这只票</summary>
        private void TdxJumpFromItem(ListView lv) { if (lv == null || lv.SelectedItems.Count == 0) return; string c = lv.SelectedItems[0].Tag as string; TdxJumpFromItem(c); }

        /// <summary>
        /// An empty or null code does nothing.
        /// </summary>
        private void TdxJumpFromItem(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            new Thread(() =>
            {
                string err = "";
                // Jump runs on a worker thread. An empty return string means success, and any
                // other text or exception becomes the message shown afterwards.
                try { err = TdxActivator.Jump(_cfg, code); }
                catch (Exception ex) { err = "联通通达信时出错：" + ex.Message; }
                // The message is shown on the UI thread and only when there is an error. A failing
                // BeginInvoke, for example after the panel is closed, is ignored.
                try { this.BeginInvoke(new Action(() => { if (err.Length > 0) MessageBox.Show(this, err, "通达信联动", MessageBoxButtons.OK, MessageBoxIcon.Information); })); } catch { }
            })
            { IsBackground = true }.Start();
        }
    }
}
