/*
 * Shows today's money-flow rankings in four lists: stocks with the largest main-force inflow and
 * outflow on the left, and sectors ranked the same way on the right. Run fetches four top-25 lists
 * on a background thread and hands them to the UI thread in one BeginInvoke. _busy and the
 * disabled 刷新 button keep a second fetch from starting until the finally block queues their reset.
 * Post writes the status line from either thread. FillStock and FillSector turn each Rank into a
 * row, coloring gains and inflows red and losses and outflows green, and tinting rows whose net
 * share crosses the flow thresholds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Data;

namespace ChanAlert.App
{
    // 资金流排行窗口：当日个股 / 板块 主力净额排行
    public class FundForm : Form
    {
        ListView _lvIn, _lvOut, _lvSecIn, _lvSecOut;
        Label _status;
        Button _btnRun, _btnClose;
        /// <summary>
        /// Set on the UI thread and cleared either there or, if marshaling fails, on the worker
        /// thread, so every read must see the latest value.
        /// </summary>
        volatile bool _busy;
        /// <summary>
        /// One bold font reused for the net amount and hint cells of every row.
        /// </summary>
        readonly Font _fBold = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);

        public FundForm()
        {
            Text = "天枢量化 · 资金流排行";
            Width = 1320; Height = 720;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9F);
            MinimumSize = new Size(900, 520);
            BuildUI();
        }

        void BuildUI()
        {
            // ---- 顶部工具条（浅底）----
            Panel top = new Panel();
            top.Dock = DockStyle.Top; top.Height = 48;
            top.BackColor = Color.FromArgb(248, 249, 252);
            Label hint = new Label();
            hint.Left = 12; hint.Top = 14; hint.Width = 560; hint.Height = 22;
            hint.AutoSize = false;
            hint.Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold);
            hint.Text = "今日资金流向 —— 主力 = 超大单+大单，散户 = 中单+小单";
            top.Controls.Add(hint);

            _btnRun = new Button(); _btnRun.Text = "刷新"; _btnRun.Left = 600; _btnRun.Top = 10;
            _btnRun.Width = 80; _btnRun.Height = 26;
            _btnRun.Click += delegate { Run(); };
            top.Controls.Add(_btnRun);
            _btnClose = new Button(); _btnClose.Text = "关闭"; _btnClose.Left = 688; _btnClose.Top = 10;
            _btnClose.Width = 70; _btnClose.Height = 26;
            _btnClose.Click += delegate { Close(); };
            top.Controls.Add(_btnClose);

            _status = new Label(); _status.Left = 770; _status.Top = 15;
            _status.Width = 530; _status.Height = 20; _status.AutoSize = false;
            _status.ForeColor = Color.Gray; _status.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            top.Controls.Add(_status);
            Controls.Add(top);

            // ---- 主区：左=个股流入/流出，右=板块流入/流出 ----
            SplitContainer sc = new SplitContainer();
            sc.Dock = DockStyle.Fill; sc.Orientation = Orientation.Vertical;
            // The left half holds the stock lists and the right half the sector lists; 700 px is
            // the left half's starting width.
            sc.SplitterDistance = 700;

            SplitContainer l1 = new SplitContainer();
            l1.Dock = DockStyle.Fill; l1.Orientation = Orientation.Horizontal;
            l1.SplitterDistance = 310;
            _lvIn = MakeStockList(); _lvOut = MakeStockList();
            l1.Panel1.Controls.Add(_lvIn);  // 主力流入
            l1.Panel2.Controls.Add(_lvOut); // 主力流出
            sc.Panel1.Controls.Add(l1);

            SplitContainer l2 = new SplitContainer();
            l2.Dock = DockStyle.Fill; l2.Orientation = Orientation.Horizontal;
            l2.SplitterDistance = 310;
            _lvSecIn = MakeSectorList(); _lvSecOut = MakeSectorList();
            l2.Panel1.Controls.Add(_lvSecIn);  // 板块流入
            l2.Panel2.Controls.Add(_lvSecOut); // 板块流出
            sc.Panel2.Controls.Add(l2);

            Controls.Add(sc);
            // Brought to the front of the z-order so it docks after the top panel and fills only
            // the space left below it.
            sc.BringToFront();
        }

        /// <summary>
        /// This column order fixes the SubItems indexes FillStock colors: 0 code, 1 name, 2 sector,
        /// 3 price, 4 change, 5 net amount, 6 share, 7 mood, 8 hint.
        /// </summary>
        ListView MakeStockList()
        {
            ListView lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HideSelection = false;
            lv.Columns.Add("代码", 66);
            lv.Columns.Add("名称", 84);
            lv.Columns.Add("板块", 82);
            // 现价: >0 是有效报价, 否则显示"-"
            lv.Columns.Add("现价", 60, HorizontalAlignment.Right);
            lv.Columns.Add("涨幅%", 58, HorizontalAlignment.Right);
            lv.Columns.Add("主力净额", 88, HorizontalAlignment.Right);
            lv.Columns.Add("净占比", 62, HorizontalAlignment.Right);
            lv.Columns.Add("资金面", 88);
            lv.Columns.Add("提示", 150);
            ToolTip tip = new ToolTip();
            tip.SetToolTip(lv,
                "板块     = 所属行业（东财分类）\r\n"
                + "主力净额 = 超大单 + 大单（机构/大户的钱）\r\n"
                + "提示     = 主力资金 + 当前涨幅的组合（只描述事实, 不是买卖建议）\r\n"
                + "净占比   = 主力净额占当日成交额的比例\r\n"
                + "资金面   = 按净占比分档，只说明钱在进还是在出");
            Ui.DoubleBuffer(lv);
            ListSort.Attach(lv);
            return lv;
        }

        /// <summary>
        /// Columns are 0 sector name, 1 net amount, 2 share, 3 mood, 4 hint, and FillSector colors
        /// cells by these indexes.
        /// </summary>
        ListView MakeSectorList()
        {
            ListView lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HideSelection = false;
            // 板块排行重在 净额 + 占比, 不需要逐只票的现价
            lv.Columns.Add("板块", 200);
            lv.Columns.Add("主力净额", 100, HorizontalAlignment.Right);
            lv.Columns.Add("净占比", 68, HorizontalAlignment.Right);
            lv.Columns.Add("资金面", 96);
            lv.Columns.Add("提示", 170);
            ToolTip tip = new ToolTip();
            tip.SetToolTip(lv, "板块资金比看单只票更能说明方向：钱在往哪个行业去。\r\n主力净额 = 超大单 + 大单；散户净额 = 中单 + 小单");
            Ui.DoubleBuffer(lv);
            ListSort.Attach(lv);
            return lv;
        }

        /// <summary>
        /// Loads data once the window is first on screen, so it opens before the fetch finishes.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Run();
        }

        void Run()
        {
            // Run is called only on the UI thread, from the button and from OnShown, so this check
            // and the set below can't interleave.
            if (_busy) return;
            _busy = true;
            _btnRun.Enabled = false;
            Post("正在取数据 ...");
            // IsBackground lets the process exit without waiting for a fetch in progress.
            new Thread(delegate()
            {
                try
                {
                    // The four fetches run one after another; if any throws, no list is filled and
                    // the status shows the error instead.
                    List<FundFlow.Rank> si = FundFlow.TopStocks(true, 25);
                    List<FundFlow.Rank> so = FundFlow.TopStocks(false, 25);
                    List<FundFlow.Rank> bi = FundFlow.TopSectors(true, 25);
                    List<FundFlow.Rank> bo = FundFlow.TopSectors(false, 25);
                    // All four lists are filled in one UI-thread call, so they always change
                    // together.
                    this.BeginInvoke(new Action(delegate()
                    {
                        FillStock(_lvIn, si);
                        FillStock(_lvOut, so);
                        FillSector(_lvSecIn, bi);
                        FillSector(_lvSecOut, bo);
                        Post("已刷新 " + DateTime.Now.ToString("HH:mm:ss"));
                    }));
                }
                catch (Exception ex) { Post("取数失败: " + ex.Message); }
                finally
                {
                    // Queued after the fill call, so the button comes back only once the lists are
                    // filled. If BeginInvoke throws, for instance because the window has been
                    // closed, the flags are reset here on the worker thread.
                    try
                    {
                        this.BeginInvoke(new Action(delegate() { _busy = false; _btnRun.Enabled = true; }));
                    }
                    catch { _busy = false; _btnRun.Enabled = true; }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Called from the worker, it re-queues itself on the UI thread. Exceptions, as when the
        /// window is already gone, are dropped so a status update never breaks the fetch.
        /// </summary>
        void Post(string m)
        {
            try
            {
                if (this.InvokeRequired) this.BeginInvoke(new Action<string>(Post), m);
                else _status.Text = m;
            }
            catch { }
        }

        void FillStock(ListView lv, List<FundFlow.Rank> rs)
        {
            // Redraw is held until EndUpdate, and the old rows are cleared so each refresh
            // replaces the whole list.
            lv.BeginUpdate(); lv.Items.Clear();
            Color buy = Color.FromArgb(200, 30, 30);
            Color sell = Color.FromArgb(0, 130, 60);
            foreach (FundFlow.Rank r in rs)
            {
                ListViewItem it = new ListViewItem(r.Code);
                it.SubItems.Add(r.Name);
                it.SubItems.Add(string.IsNullOrEmpty(r.Sector) ? "-" : r.Sector);
                // 现价: > 0 是有效报价, 没有报价显示"-"
                it.SubItems.Add(r.Price > 0 ? r.Price.ToString("F2") : "-");
                it.SubItems.Add(r.ChangePct.ToString("F2"));
                it.SubItems.Add(FundFlow.Money(r.MainNet));
                it.SubItems.Add(r.MainPct.ToString("F2") + "%");
                it.SubItems.Add(FundFlow.Mood(r.MainPct));
                it.SubItems.Add(FundFlow.Hint(r));
                // Needed so the per-cell colors and fonts below take effect instead of the row's
                // own style.
                it.UseItemStyleForSubItems = false;
                it.SubItems[2].ForeColor = Color.FromArgb(80, 80, 100);
                // 涨幅色: >0 红涨 / <0 绿跌 (A 股行情惯例)
                it.SubItems[4].ForeColor = r.ChangePct > 0 ? buy : (r.ChangePct < 0 ? sell : Color.DimGray);
                // Only a positive net amount is red, so a zero amount shows green.
                it.SubItems[5].ForeColor = r.MainNet > 0 ? buy : sell;
                it.SubItems[5].Font = _fBold;
                // Mood color uses ±1% of net share: 1.0 is red, 0.5 dim grey, -1.2 green.
                it.SubItems[7].ForeColor = r.MainPct >= 1 ? buy : (r.MainPct <= -1 ? sell : Color.DimGray);
                int hintLv = FundFlow.HintLevel(r);
                // HintLevel's sign picks the color: positive red, negative green, zero dim grey.
                it.SubItems[8].ForeColor = hintLv > 0 ? buy : (hintLv < 0 ? sell : Color.DimGray);
                it.SubItems[8].Font = _fBold;
                // 底层色块: 主力流入 / 流出 整行贴一层同色浅底
                if (FundFlow.MoodIsInflow(r.MainPct))
                    for (int ii = 0; ii < it.SubItems.Count; ii++) it.SubItems[ii].BackColor = Color.FromArgb(255, 240, 240);
                else if (FundFlow.MoodIsOutflow(r.MainPct))
                    for (int ii = 0; ii < it.SubItems.Count; ii++) it.SubItems[ii].BackColor = Color.FromArgb(240, 252, 244);
                it.SubItems[7].ForeColor = r.MainPct >= 1 ? buy : (r.MainPct <= -1 ? sell : Color.DimGray);

                lv.Items.Add(it);
            }
            lv.EndUpdate();
        }

        void FillSector(ListView lv, List<FundFlow.Rank> rs)
        {
            lv.BeginUpdate(); lv.Items.Clear();
            Color buy = Color.FromArgb(200, 30, 30);
            Color sell = Color.FromArgb(0, 130, 60);
            foreach (FundFlow.Rank r in rs)
            {
                // Sector rows start from the name, so the indexes run one per field with no code,
                // sector or price columns.
                ListViewItem it = new ListViewItem(r.Name);
                it.SubItems.Add(FundFlow.Money(r.MainNet));
                it.SubItems.Add(r.MainPct.ToString("F2") + "%");
                it.SubItems.Add(FundFlow.Mood(r.MainPct));
                it.SubItems.Add(FundFlow.Hint(r));
                it.UseItemStyleForSubItems = false;
                // As in the stock list, a zero or negative net amount is green.
                it.SubItems[1].ForeColor = r.MainNet > 0 ? buy : sell;
                it.SubItems[1].Font = _fBold;
                it.SubItems[3].ForeColor = r.MainPct >= 1 ? buy : (r.MainPct <= -1 ? sell : Color.DimGray);
                it.SubItems[4].ForeColor = FundFlow.HintLevel(r) > 0 ? buy : (FundFlow.HintLevel(r) < 0 ? sell : Color.DimGray);
                it.SubItems[4].Font = _fBold;
                // 底层色块: 主力流入 / 流出 整行浅底
                if (FundFlow.MoodIsInflow(r.MainPct))
                    for (int ii = 0; ii < it.SubItems.Count; ii++) it.SubItems[ii].BackColor = Color.FromArgb(255, 240, 240);
                else if (FundFlow.MoodIsOutflow(r.MainPct))
                    for (int ii = 0; ii < it.SubItems.Count; ii++) it.SubItems[ii].BackColor = Color.FromArgb(240, 252, 244);
                // 资金面按 净占比 ≥ 1% / ≤ -1% 上色
                it.SubItems[3].ForeColor = r.MainPct >= 1 ? buy : (r.MainPct <= -1 ? sell : Color.DimGray);
                lv.Items.Add(it);
            }
            lv.EndUpdate();
        }
    }
}
