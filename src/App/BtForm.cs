using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 板块历史胜率：把板块看板的综合分拿到过去逐日重算，看“每天买综合分前 3 的板块”后来赚没赚。
    /// 板块的历史走势用看板映射表里它对应的第一只 ETF 的日线代替（能买的就是它）；
    /// 综合分 = 5日涨幅40% + 20日涨幅30% + 当日15%（按排名归一），5日主力净流入没有历史，不计。
    /// 收盘买入，拿 5 / 20 个交易日后按收盘算盈亏；“平时胜率”= 不挑日子、任何一天买它拿 5 天的胜率，作对照。
    /// </summary>
    public class BtForm : Form
    {
        public enum Kind { Board }

        const int TopN = 3, Days = 500;

        readonly AppConfig _cfg;
        readonly ListView _lv;
        readonly Label _head;

        class Row
        {
            public string Name = "", EtfCode = "", EtfName = "";
            public List<Bar> Bars;
            public int Picks, N5, Win5, N20, Win20, BaseN, BaseWin;
            public double Sum5, Sum20;
        }

        public BtForm(Kind kind, AppConfig cfg)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _cfg = cfg;
            Text = "板块历史胜率 —— 每天买综合分前 " + TopN + " 的板块 ETF，后来怎么样";
            ClientSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(640, 360);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            Icon = AppIcon.Create();

            _head = new Label();
            _head.Dock = DockStyle.Top; _head.Height = 58;
            _head.Padding = new Padding(10, 8, 10, 0);
            _head.BackColor = Color.FromArgb(248, 248, 250);
            _head.Font = new Font(Font, FontStyle.Bold);
            _head.Text = "正在取各板块 ETF 的日线 ...";

            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details; _lv.FullRowSelect = true; _lv.GridLines = true; _lv.HideSelection = false;
            _lv.Columns.Add("板块", 90);
            _lv.Columns.Add("ETF", 170);
            _lv.Columns.Add("入选次数", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("5日胜率", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("5日平均%", 76, HorizontalAlignment.Right);
            _lv.Columns.Add("20日胜率", 74, HorizontalAlignment.Right);
            _lv.Columns.Add("20日平均%", 80, HorizontalAlignment.Right);
            _lv.Columns.Add("平时5日胜率", 86, HorizontalAlignment.Right);
            _lv.Columns.Add("K线", 150);
            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);
            _lv.DoubleClick += delegate { OpenChart(); };

            Label bottom = new Label();
            bottom.Dock = DockStyle.Bottom; bottom.Height = 40;
            bottom.Padding = new Padding(10, 4, 10, 0);
            bottom.ForeColor = Color.FromArgb(90, 90, 90);
            bottom.Text = "双击一行 → 打开这只 ETF 的日线图。板块走势用映射表里对应的第一只 ETF 代替；取不到日线的板块不参与。入选 = 那天综合分排进前 " + TopN + "。\r\n" +
                "这是历史统计，过去的表现不代表未来，不构成买卖建议。";

            Controls.Add(_lv);
            Controls.Add(bottom);
            Controls.Add(_head);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Cursor = Cursors.WaitCursor;
            new Thread(delegate()
            {
                List<Row> rows = Fetch();
                string summary = Run(rows);
                Action ui = delegate
                {
                    if (IsDisposed) return;
                    Cursor = Cursors.Default;
                    Fill(rows);
                    _head.Text = summary;
                };
                try { BeginInvoke(ui); } catch (Exception ex) { ErrLog.Note("BtForm.Shown", ex); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>映射表里每个行业取第一只 ETF 的日线。</summary>
        List<Row> Fetch()
        {
            var rows = new List<Row>();
            foreach (KeyValuePair<string, string> kv in BoardForm.EtfMap)
            {
                string first = kv.Value.Split(';')[0];
                int sp = first.IndexOf(' ');
                var r = new Row { Name = kv.Key, EtfCode = sp > 0 ? first.Substring(0, sp) : first, EtfName = sp > 0 ? first.Substring(sp + 1) : "" };
                try { r.Bars = MarketData.GetKline(r.EtfCode, Period.Day, Days); }
                catch (Exception ex) { ErrLog.Note("BtForm.Load " + r.EtfCode, ex); }
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>逐日按综合分排名，前 TopN 的记一次入选并看它 5 / 20 天后的涨跌。返回表头的汇总。</summary>
        static string Run(List<Row> rows)
        {
            var live = new List<Row>();
            var idx = new List<Dictionary<DateTime, int>>();
            var dates = new SortedSet<DateTime>();
            foreach (Row r in rows)
            {
                if (r.Bars == null || r.Bars.Count < 30) continue;
                var m = new Dictionary<DateTime, int>();
                for (int i = 0; i < r.Bars.Count; i++) { m[r.Bars[i].Time.Date] = i; dates.Add(r.Bars[i].Time.Date); }
                live.Add(r); idx.Add(m);
                for (int i = 20; i + 5 < r.Bars.Count; i++)
                {
                    r.BaseN++;
                    if (r.Bars[i + 5].Close > r.Bars[i].Close) r.BaseWin++;
                }
            }
            if (live.Count < TopN + 1) return "能取到日线的板块只有 " + live.Count + " 个，排不出名次（数据源：" + MarketData.LastError + "）";

            int days = 0;
            foreach (DateTime d in dates)
            {
                var cand = new List<int>();          // live 下标
                var at = new Dictionary<int, int>();  // live 下标 → 当天在它 K 线里的位置
                for (int k = 0; k < live.Count; k++)
                {
                    int i;
                    if (idx[k].TryGetValue(d, out i) && i >= 20) { cand.Add(k); at[k] = i; }
                }
                if (cand.Count <= TopN) continue;
                var score = new Dictionary<int, double>();
                foreach (int k in cand) score[k] = 0;
                AddRank(cand, score, k => Chg(live[k].Bars, at[k], 5), 0.40);
                AddRank(cand, score, k => Chg(live[k].Bars, at[k], 20), 0.30);
                AddRank(cand, score, k => Chg(live[k].Bars, at[k], 1), 0.15);
                cand.Sort((a, b) => score[b].CompareTo(score[a]));
                days++;
                for (int t = 0; t < TopN; t++)
                {
                    Row r = live[cand[t]];
                    int i = at[cand[t]];
                    r.Picks++;
                    if (i + 5 < r.Bars.Count) { double g = Chg(r.Bars, i + 5, 5); r.N5++; r.Sum5 += g; if (g > 0) r.Win5++; }
                    if (i + 20 < r.Bars.Count) { double g = Chg(r.Bars, i + 20, 20); r.N20++; r.Sum20 += g; if (g > 0) r.Win20++; }
                }
            }
            int n5 = 0, w5 = 0, n20 = 0, w20 = 0, bn = 0, bw = 0;
            double s5 = 0, s20 = 0;
            foreach (Row r in live) { n5 += r.N5; w5 += r.Win5; s5 += r.Sum5; n20 += r.N20; w20 += r.Win20; s20 += r.Sum20; bn += r.BaseN; bw += r.BaseWin; }
            return string.Format("回测 {0} 个交易日 · {1} 个板块   每天买综合分前 {2}：拿 5 天 胜率 {3} 平均 {4}   拿 20 天 胜率 {5} 平均 {6}\r\n" +
                "对照：任何一天随便买一个板块拿 5 天，胜率 {7}",
                days, live.Count, TopN, Pct(w5, n5), Avg(s5, n5), Pct(w20, n20), Avg(s20, n20), Pct(bw, bn));
        }

        /// <summary>同 BoardForm.ScoreBy：按值从大到小排，第 1 名得 1 分、末名接近 0 分，乘权重累加。</summary>
        static void AddRank(List<int> cand, Dictionary<int, double> score, Func<int, double> val, double w)
        {
            var order = new List<int>(cand);
            order.Sort((a, b) => val(b).CompareTo(val(a)));
            for (int k = 0; k < order.Count; k++) score[order[k]] += w * (1.0 - (double)k / order.Count);
        }

        /// <summary>第 i 根相对 n 根之前的涨幅（%）。</summary>
        static double Chg(List<Bar> b, int i, int n)
        {
            double p = b[i - n].Close;
            return p > 0 ? (b[i].Close / p - 1) * 100 : 0;
        }

        static string Pct(int w, int n) { return n == 0 ? "-" : (w * 100.0 / n).ToString("F1") + "%"; }
        static string Avg(double s, int n) { return n == 0 ? "-" : ((s / n) >= 0 ? "+" : "") + (s / n).ToString("F2") + "%"; }

        void OpenChart()
        {
            if (_lv.SelectedItems.Count == 0) return;
            Row r = _lv.SelectedItems[0].Tag as Row;
            if (r == null) return;
            try { new ChartForm(r.EtfCode, r.EtfName, _cfg, Period.Day).Show(this); }
            catch (Exception e) { ErrLog.Note("BtForm.OpenChart", e); }
        }

        void Fill(List<Row> rows)
        {
            var shown = new List<Row>(rows);
            shown.Sort((a, b) => (b.N5 == 0 ? -1 : (double)b.Win5 / b.N5).CompareTo(a.N5 == 0 ? -1 : (double)a.Win5 / a.N5));
            Color up = Color.FromArgb(200, 30, 30), dn = Color.FromArgb(0, 130, 60);
            _lv.BeginUpdate();
            _lv.Items.Clear();
            foreach (Row r in shown)
            {
                bool has = r.BaseN > 0;
                var it = new ListViewItem(r.Name);
                it.SubItems.Add(r.EtfCode + " " + r.EtfName);
                it.SubItems.Add(has ? r.Picks.ToString() : "");
                it.SubItems.Add(has ? Pct(r.Win5, r.N5) : "");
                it.SubItems.Add(has ? Avg(r.Sum5, r.N5) : "");
                it.SubItems.Add(has ? Pct(r.Win20, r.N20) : "");
                it.SubItems.Add(has ? Avg(r.Sum20, r.N20) : "");
                it.SubItems.Add(has ? Pct(r.BaseWin, r.BaseN) : "");
                it.SubItems.Add(r.Bars == null || r.Bars.Count == 0 ? "取不到日线"
                    : r.Bars.Count + " 根（" + r.Bars[0].Time.ToString("yy-MM-dd") + " 起）");
                it.Tag = r;
                if (!has) it.ForeColor = Color.Silver;
                else
                {
                    it.UseItemStyleForSubItems = false;
                    if (r.N5 > 0) it.SubItems[4].ForeColor = r.Sum5 >= 0 ? up : dn;
                    if (r.N20 > 0) it.SubItems[6].ForeColor = r.Sum20 >= 0 ? up : dn;
                }
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
        }
    }
}
