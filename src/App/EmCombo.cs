/*
 * Builds a dialog that shows one investment portfolio's headline statistics and current holdings,
 * in two forms chosen by constructor. The simpler constructor reads everything from a single
 * Detail. The richer one combines an AssetInfo with optional per-code trade dates, an optional
 * Detail, a return curve and an optional change history, and stacks the sections by docking order.
 * GuruCurvePanel draws the cumulative-return curve itself in OnPaint. Its OnMouseMove maps the
 * cursor back to a point using the same horizontal margins as the drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Data;

namespace ChanAlert.App
{
    public class GuruHoldForm : Form
    {
        /// <summary>
        /// Compact view built only from the Detail: its statistics go in the header and its
        /// Positions go in the table, with the profit column taken as given rather than computed.
        /// </summary>
        public GuruHoldForm(EmComboFeed.Detail d)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            // The nickname is appended in parentheses only when it is non-null; a null Name
            // becomes an empty string instead of failing the concatenation.
            Text = "东财大神持仓 · " + (d.Name ?? "") + (d.Nick != null ? "  (" + d.Nick + ")" : "");
            Width = 760; Height = 520;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();

            var head = new Label
            {
                Dock = DockStyle.Top,
                Height = 54,
                Padding = new Padding(10, 6, 10, 0),
                ForeColor = Color.FromArgb(60, 60, 65),
                Text = string.Format("总收益 {0:F2}%    20日 {1:F2}%    60日 {2:F2}%    最大回撤 {3:F2}%    胜率 {4:F2}%\r\n运行 {5} 天    建仓 {6}    组合账号 {7}",
                    d.Rate, d.Rate20Day, d.Rate60Day, d.MaxDD, d.WinRate, d.Days, d.StartDate, d.Zjzh)
            };

            var lv = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            lv.Columns.Add("代码", 90);
            ListSort.Attach(lv);
            lv.Columns.Add("名称", 130);
            lv.Columns.Add("仓位%", 86, HorizontalAlignment.Right);
            lv.Columns.Add("成本", 86, HorizontalAlignment.Right);
            lv.Columns.Add("现价", 86, HorizontalAlignment.Right);
            lv.Columns.Add("盈亏%", 86, HorizontalAlignment.Right);

            // One row per position in feed order; Weight, Cost and Price are shown to three
            // decimals and Pnl to two.
            for (int i = 0; i < d.Positions.Count; i++)
            {
                var p = d.Positions[i];
                var it = new ListViewItem(p.Code);
                it.SubItems.Add(p.Name);
                it.SubItems.Add(p.Weight.ToString("F3"));
                it.SubItems.Add(p.Cost.ToString("F3"));
                it.SubItems.Add(p.Price.ToString("F3"));
                it.SubItems.Add(p.Pnl.ToString("F2"));
                // Zero or positive profit is drawn red and negative profit green; the second
                // constructor and the curve panel use the same convention.
                it.ForeColor = p.Pnl >= 0 ? Color.FromArgb(210, 40, 40) : Color.FromArgb(20, 150, 70);
                lv.Items.Add(it);
            }
            Ui.DoubleBuffer(lv);

            var foot = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                Padding = new Padding(10, 0, 10, 0),
                ForeColor = Color.FromArgb(120, 120, 125),
                Text = "数据来自东方财富公开接口，只反映该组合此刻的持仓，不代表任何买卖建议。"
            };

            // WinForms lays out docked controls starting from the last one added, so foot takes
            // the bottom and head the top first, and the Fill list gets whatever space remains.
            Controls.Add(lv);
            Controls.Add(head);
            Controls.Add(foot);
        }

        /// <summary>
        /// Detailed view: `a` is dereferenced throughout and must be non-null; tradeDates, det,
        /// curve and chgHist may each be null or empty, and their cells then show "-" or a
        /// placeholder message.
        /// </summary>
        public GuruHoldForm(EmComboFeed.AssetInfo a, string title,
            Dictionary<string, string> tradeDates, EmComboFeed.Detail det,
            List<EmComboFeed.CurvePoint> curve, List<EmComboFeed.Change> chgHist)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            Text = "东财大神持仓 · " + (title ?? "");
            Width = 980; Height = 860;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();
            // These flags let the header and the table loop skip missing inputs instead of
            // dereferencing null.
            bool hasDates = tradeDates != null && tradeDates.Count > 0;
            bool hasDet = det != null;

            // Cash is derived as 100 minus PositionRate, so a position rate of 72.5 shows cash as
            // 27.50%; every Detail-based field falls back to "-" when det is null.
            var head = new Label
            {
                Dock = DockStyle.Top,
                Height = 104,
                Padding = new Padding(10, 6, 10, 0),
                ForeColor = Color.FromArgb(60, 60, 65),
                Text = string.Format("实盘金额 {0} 元（{1}）   持仓市值 {2}   仓位 {3:F2}%   现金 {4:F2}%   持仓 {5} 只\r\n"
                    + "成立以来 {6}   日收益 {7}   20日 {8}   60日 {9}   最大回撤 {10}   胜率 {11}\r\n"
                    + "建仓 {12}   运行 {13} 天   组合账号 {14}     ★ 金额是从持仓反推的估算值\r\n"
                    + "★ 成立以来 / 回撤 / 胜率 与东财网页一致；20日 / 60日 是本接口自算值，网页用的是榜单口径，会差几个百分点",
                    a.TotalAssets.ToString("N2"), EmGuruPanel.FmtMoney(a.TotalAssets),
                    EmGuruPanel.FmtMoney(a.HoldingsValue), a.PositionRate, 100d - a.PositionRate,
                    a.Holdings.Count,
                    hasDet ? det.Rate.ToString("F2") + "%" : "-",
                    hasDet ? det.RateDay.ToString("F2") + "%" : "-",
                    hasDet ? det.Rate20Day.ToString("F2") + "%" : "-",
                    hasDet ? det.Rate60Day.ToString("F2") + "%" : "-",
                    hasDet ? det.MaxDD.ToString("F2") + "%" : "-",
                    hasDet ? det.WinRate.ToString("F2") + "%" : "-",
                    hasDet ? (det.StartDate.Length > 0 ? det.StartDate : "-") : "-",
                    hasDet ? det.Days.ToString() : "-",
                    a.Zjzh)
            };

            // 收益曲线（Paint 自绘）
            var chart = new GuruCurvePanel(curve);

            var lv = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            lv.Columns.Add("代码", 84);
            lv.Columns.Add("名称", 120);
            lv.Columns.Add("调仓日期", 88);
            lv.Columns.Add("股数", 100, HorizontalAlignment.Right);
            ListSort.Attach(lv);
            lv.Columns.Add("市值", 112, HorizontalAlignment.Right);
            lv.Columns.Add("仓位%", 78, HorizontalAlignment.Right);
            lv.Columns.Add("成本", 84, HorizontalAlignment.Right);
            lv.Columns.Add("现价", 84, HorizontalAlignment.Right);
            lv.Columns.Add("盈亏%", 78, HorizontalAlignment.Right);

            var tip = new ToolTip();
            for (int i = 0; i < a.Holdings.Count; i++)
            {
                var p = a.Holdings[i];
                var it = new ListViewItem(p.Code);
                it.SubItems.Add(p.Name);
                string td = "-";
                string td0;
                // The trade date is looked up by stock code; a missing key, a null dictionary or
                // an empty value all leave the cell as "-".
                if (hasDates && tradeDates.TryGetValue(p.Code, out td0) && !string.IsNullOrEmpty(td0)) td = td0;
                it.SubItems.Add(td);
                // The tooltip is attached to the whole list, not to a row, so it appears once at
                // least one holding lacks a date; later rows only set the same text again.
                if (td == "-") tip.SetToolTip(lv,
                    "「-」= 调仓明细接口里没有这只票的买入单（组合建仓初期的单子不在明细历史里，东财只保留最近约460条），所以拿不到官方日期。");
                it.SubItems.Add(p.Shares.ToString("N0"));
                it.SubItems.Add(p.MarketValue.ToString("N2"));
                it.SubItems.Add(p.Weight.ToString("F3"));
                it.SubItems.Add(p.Cost.ToString("F3"));
                it.SubItems.Add(p.Price.ToString("F3"));
                // Profit is recomputed from cost and price, e.g. cost 10 and price 12 gives
                // (12-10)/10*100 = 20.00; a non-positive cost or price yields 0, which is then
                // coloured as a gain.
                double pnl = (p.Cost > 0 && p.Price > 0) ? (p.Price - p.Cost) / p.Cost * 100.0 : 0;
                it.SubItems.Add(pnl.ToString("F2"));
                it.ForeColor = pnl >= 0 ? Color.FromArgb(210, 40, 40) : Color.FromArgb(20, 150, 70);
                lv.Items.Add(it);
            }
            Ui.DoubleBuffer(lv);

            var lvHist = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                ShowItemToolTips = true
            };
            lvHist.Columns.Add("调仓日期", 92);
            ListSort.Attach(lvHist);
            lvHist.Columns.Add("动作", 56);
            lvHist.Columns.Add("代码", 84);
            lvHist.Columns.Add("名称", 110);
            lvHist.Columns.Add("调前", 64, HorizontalAlignment.Right);
            lvHist.Columns.Add("调后", 64, HorizontalAlignment.Right);
            lvHist.Columns.Add("成交价", 76, HorizontalAlignment.Right);
            lvHist.Columns.Add("动了", 64, HorizontalAlignment.Right);
            lvHist.Columns.Add("估算金额", 96, HorizontalAlignment.Right);
            // A null history leaves the list empty; the section label below then reports that no
            // records were returned.
            if (chgHist != null)
            {
                for (int i = 0; i < chgHist.Count; i++)
                {
                    var r = chgHist[i];
                    var it = new ListViewItem(string.IsNullOrEmpty(r.TradeDate) ? "-" : r.TradeDate);
                    it.SubItems.Add(r.Action);
                    it.SubItems.Add(r.Code);
                    it.SubItems.Add(r.StockName);
                    // NaN marks a missing numeric percentage: the raw text is shown instead, or
                    // "-" when that text is empty; otherwise the value is rounded to a whole
                    // percent.
                    it.SubItems.Add(double.IsNaN(r.Before) ? (r.BeforeTxt.Length > 0 ? r.BeforeTxt : "-") : ((int)Math.Round(r.Before)) + "%");
                    it.SubItems.Add(double.IsNaN(r.After) ? (r.AfterTxt.Length > 0 ? r.AfterTxt : "-") : ((int)Math.Round(r.After)) + "%");
                    it.SubItems.Add(r.Price > 0 ? r.Price.ToString("F2") : "-");
                    // Ratio is a fraction, so 0.256 is rendered as 26%.
                    it.SubItems.Add(double.IsNaN(r.Ratio) ? "-" : ((int)Math.Round(r.Ratio * 100)) + "%");
                    it.SubItems.Add(double.IsNaN(r.Amount) ? "-" : EmGuruPanel.FmtMoney(r.Amount));
                    // Selling, reducing and clearing actions are drawn green and every other
                    // action red, matching the profit colours above.
                    var fg = (r.Action == "卖出" || r.Action == "减仓" || r.Action == "清仓") ? Color.FromArgb(20, 150, 70) : Color.FromArgb(210, 40, 40);
                    it.ForeColor = fg; it.SubItems[1].ForeColor = fg;
                    lvHist.Items.Add(it);
                }
            }
            Ui.DoubleBuffer(lvHist);

            var secHist = new Label
            {
                Dock = DockStyle.Top, Height = 24,
                Padding = new Padding(10, 4, 0, 0),
                ForeColor = Color.FromArgb(90, 90, 95),
                Text = (chgHist != null && chgHist.Count > 0)
                    ? ("调仓历史（官方明细，最近 " + chgHist.Count + " 条，新→旧）")
                    : "调仓历史（明细接口没返回记录）"
            };

            // The holdings list height is a 30-pixel header plus 22 pixels per row plus 4, capped
            // at 280: 5 holdings give 144, while 12 would give 298 and are clamped to 280, leaving
            // the rest to the history list.
            int h = 30 + a.Holdings.Count * 22 + 4; if (h > 280) h = 280;
            lv.Height = h;
            // Switching from Fill to Top with a fixed height is what lets the history list be the
            // only Fill control.
            lv.Dock = DockStyle.Top;

            var foot = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                Padding = new Padding(10, 0, 10, 0),
                ForeColor = Color.FromArgb(120, 120, 125),
                Text = "数据来自东方财富公开接口。金额 = 持仓市值 ÷ 仓位占比，是估算值；调仓日期「-」= 建仓早于明细历史，不代表任何买卖建议。"
            };

            // Since docking is processed from the last control added, the resulting stack is
            // footer at the bottom, then header, chart, holdings list and history label from the
            // top, with the history list filling the middle.
            Controls.Add(lvHist);
            Controls.Add(secHist);
            Controls.Add(lv);
            Controls.Add(chart);
            Controls.Add(head);
            Controls.Add(foot);
        }
    }

    /// <summary>
    /// Self-drawn line chart of TotalRate over the given points, with value gridlines, a shaded
    /// area against zero, high, low and last labels, and a hover tooltip.
    /// </summary>
    public class GuruCurvePanel : Panel
    {
        private List<EmComboFeed.CurvePoint> _pts;
        private ToolTip _tip = new ToolTip();

        public GuruCurvePanel(List<EmComboFeed.CurvePoint> pts)
        {
            // A null list is replaced by an empty one so that every later Count check works
            // without a null test.
            _pts = pts ?? new List<EmComboFeed.CurvePoint>();
            Dock = DockStyle.Top;
            Height = 190;
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        private static string FmtDate(DateTime dt)
        {
            return dt.ToString("yyyy-MM-dd");
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A curve needs at least two points, because px divides by Count - 1; with fewer
            // points only a message is drawn.
            if (_pts.Count < 2)
            {
                using (var f = new Font("Microsoft YaHei UI", 9f))
                    g.DrawString("暂无收益曲线数据（接口没返回，或该组合曲线太短）", f, Brushes.Gray, 12, 10);
                return;
            }

            // Plot margins in pixels: left for axis labels, right for the last-value label, top
            // for the caption and bottom for the dates; OnMouseMove repeats L and R and must stay
            // in step.
            const int L = 56, R = 60, T = 24, B = 22;
            int w = Width, h = Height;
            double min = double.MaxValue, max = double.MinValue;
            for (int i = 0; i < _pts.Count; i++)
            {
                double v = _pts[i].TotalRate;
                if (v < min) min = v;
                if (v > max) max = v;
            }
            // 纵轴始终包含 0，上下各留 8% 余量
            if (min > 0) min = 0;
            if (max < 0) max = 0;
            // For rates from 5 to 45 the range becomes 0..45 and padding 3.6, giving -3.6..48.6;
            // when every value is 0, padding is forced to 1 so the range is -1..1 and py never
            // divides by zero.
            double pad = (max - min) * 0.08;
            if (pad <= 0) pad = 1;
            min -= pad;
            max += pad;

            // py puts max at the top margin and min at the bottom margin, and px spreads indices
            // evenly from L to Width - R.
            var py = new Func<double, float>(v => (float)(T + (max - v) / (max - min) * (h - T - B)));
            var px = new Func<int, float>(i => (float)(L + (double)i / (_pts.Count - 1) * (w - L - R)));

            using (var tf = new Font("Microsoft YaHei UI", 7.5f))
            {
                // Five evenly spaced horizontal gridlines from min to max, each labelled in whole
                // percent at the left edge.
                for (int k = 0; k <= 4; k++)
                {
                    double level = min + (max - min) * k / 4.0;
                    float y = py(level);
                    using (var pen = new Pen(Color.FromArgb(235, 235, 238)))
                        g.DrawLine(pen, L, y, w - R, y);
                    g.DrawString(level.ToString("F0") + "%", tf, Brushes.Gray, 6f, y - 6f);
                }
            }
            using (var z = new Pen(Color.FromArgb(180, 180, 185)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawLine(z, L, py(0), w - R, py(0));

            // The line colour follows the sign of the last point, so a curve that ends at or above
            // zero is red.
            bool isUp = _pts[_pts.Count - 1].TotalRate >= 0;
            Color lineClr = isUp ? Color.FromArgb(214, 48, 49) : Color.FromArgb(22, 148, 76);

            using (var fill = new SolidBrush(Color.FromArgb(28, lineClr)))
            {
                // The figure runs from the zero line up to the first point, along the curve and
                // back down to zero, so closing it shades the area between the curve and the zero
                // line.
                var path = new System.Drawing.Drawing2D.GraphicsPath();
                path.AddLine(px(0), py(0), px(0), py(_pts[0].TotalRate));
                for (int i = 1; i < _pts.Count; i++)
                    path.AddLine(px(i - 1), py(_pts[i - 1].TotalRate), px(i), py(_pts[i].TotalRate));
                path.AddLine(px(_pts.Count - 1), py(_pts[_pts.Count - 1].TotalRate), px(_pts.Count - 1), py(0));
                path.CloseFigure();
                g.FillPath(fill, path);
            }

            using (var p = new Pen(lineClr, 1.8f))
                for (int i = 1; i < _pts.Count; i++)
                    g.DrawLine(p, px(i - 1), py(_pts[i - 1].TotalRate), px(i), py(_pts[i].TotalRate));

            using (var f = new Font("Microsoft YaHei UI", 7.5f))
            {
                // Strict comparisons keep the earliest index when several points share the highest
                // or lowest value.
                int maxI = 0, minI = 0;
                for (int i = 1; i < _pts.Count; i++)
                {
                    if (_pts[i].TotalRate > _pts[maxI].TotalRate) maxI = i;
                    if (_pts[i].TotalRate < _pts[minI].TotalRate) minI = i;
                }
                // The x position is capped 78 pixels inside the right margin so the label stays
                // inside the plot; the high label sits above its point but no higher than y = 2.
                g.DrawString("高 " + _pts[maxI].TotalRate.ToString("F1") + "%", f, Brushes.DarkRed,
                    Math.Min(px(maxI), w - R - 78), Math.Max(py(_pts[maxI].TotalRate) - 14, 2));
                // The low label sits below its point but no lower than 12 pixels above the bottom
                // margin, leaving room for the dates.
                g.DrawString("低 " + _pts[minI].TotalRate.ToString("F1") + "%", f, Brushes.DarkGreen,
                    Math.Min(px(minI), w - R - 78), Math.Min(py(_pts[minI].TotalRate) + 2, h - B - 12));

                double last = _pts[_pts.Count - 1].TotalRate;
                // The final value is drawn in the right margin, level with the last point.
                g.DrawString(last.ToString("F2") + "%", new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold),
                    new SolidBrush(lineClr), w - R + 4, py(last) - 7);
            }

            using (var tf = new Font("Microsoft YaHei UI", 7.5f))
            {
                g.DrawString(FmtDate(_pts[0].Date), tf, Brushes.Gray, L, h - B + 4);
                string r = FmtDate(_pts[_pts.Count - 1].Date);
                // The end date is right-aligned to the plot edge using its measured width.
                g.DrawString(r, tf, Brushes.Gray, w - R - g.MeasureString(r, tf).Width, h - B + 4);
                g.DrawString("累计收益%（成立以来）", tf, Brushes.Gray, L + 4, 4);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_pts.Count < 2) return;

            // These must equal L and R in OnPaint, or the tooltip point will not line up with the
            // cursor.
            int L = 56;
            int R = 60;
            float fx = (float)(e.X - L) / (float)Math.Max(1, Width - L - R);
            // This inverts px: the cursor's share of the plot width is scaled to the index range
            // and rounded, and positions in the margins are clamped to the first or last point.
            int idx = (int)Math.Round(fx * (_pts.Count - 1));
            if (idx < 0) idx = 0;
            if (idx >= _pts.Count) idx = _pts.Count - 1;
            var p = _pts[idx];
            _tip.SetToolTip(this, FmtDate(p.Date) + "    " + (p.TotalRate >= 0 ? "+" : "") + p.TotalRate.ToString("F2") + "%");
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // px and py depend on Width and Height, so any size change needs a full repaint.
            Invalidate();
        }
    }
}
