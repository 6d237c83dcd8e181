/*
 * Shows one BandAlert row's full holding detail in a window: a header with name, advice title and
 * quote, three tabs (overview text, per-period signal list, evidence text) and an action bar.
 * Everything is rendered once in the constructor from the row, so the window is a snapshot and
 * does not follow later changes to the row. The overview's defence, downside and strength lines
 * come from the static helpers EffectiveSupport, DetailDownside, DetailStrength and DecisionBasis,
 * which read only the row's fields. The edit button closes with OK and sets EditRequested for the
 * owner to read after the window closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>持仓首页只放要点；需要复盘时打开这个完整详情窗口。</summary>
    public class HoldingDetailForm : Form
    {
        private readonly BandAlert.Row _row;
        private readonly AppConfig _cfg;

        /// <summary>
        /// True only after the edit button was pressed; the close button and Esc leave it false
        /// with a Cancel result.
        /// </summary>
        public bool EditRequested { get; private set; }

        public HoldingDetailForm(BandAlert.Row row, AppConfig cfg)
        {
            _row = row; _cfg = cfg;
            Text = "持仓详情";
            Width = 820; Height = 680; MinimumSize = new Size(720, 560);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.White;
            BuildUi();
        }

        private void BuildUi()
        {
            // The header's height matches the fixed 92-pixel first row of rootLayout below, and
            // its labels use fixed coordinates inside it.
            var header = new Panel();
            header.Dock = DockStyle.Fill;
            header.Height = 92;
            header.Padding = new Padding(16, 12, 16, 8);
            header.BackColor = Color.FromArgb(246, 248, 251);
            var lblName = new Label();
            lblName.AutoSize = false; lblName.Left = 16; lblName.Top = 12; lblName.Width = 430; lblName.Height = 24;
            lblName.Font = new Font(Font.FontFamily, 13f, FontStyle.Bold);
            lblName.Text = (_row.Name ?? "") + "  " + (_row.Code ?? "");
            header.Controls.Add(lblName);
            var lblTitle = new Label();
            lblTitle.AutoSize = false; lblTitle.Left = 16; lblTitle.Top = 43; lblTitle.Width = 310; lblTitle.Height = 31;
            lblTitle.Font = new Font(Font.FontFamily, 11f, FontStyle.Bold);
            lblTitle.Text = string.IsNullOrEmpty(_row.AdviceTitle) ? "暂无结论" : _row.AdviceTitle;
            // The title color follows AdviceLevel through AdviceColor.
            lblTitle.ForeColor = AdviceColor(_row.AdviceLevel);
            header.Controls.Add(lblTitle);
            var lblQuote = new Label();
            lblQuote.AutoSize = false; lblQuote.Left = 340; lblQuote.Top = 44; lblQuote.Width = 440; lblQuote.Height = 27;
            lblQuote.TextAlign = ContentAlignment.MiddleRight;
            lblQuote.Text = QuoteText();
            // A rising change shows in red, a falling one in green, and an unchanged one in grey.
            lblQuote.ForeColor = _row.ChangePct > 0 ? Color.FromArgb(190, 40, 40) : (_row.ChangePct < 0 ? Color.FromArgb(0, 125, 65) : Color.DimGray);
            header.Controls.Add(lblQuote);

            var actionBar = new Panel();
            actionBar.Dock = DockStyle.Fill; actionBar.Height = 50; actionBar.Padding = new Padding(12, 9, 12, 9);
            var btnEdit = new Button();
            btnEdit.Text = "修改持仓"; btnEdit.Width = 96; btnEdit.Height = 30; btnEdit.Left = 12; btnEdit.Top = 9;
            // Sets EditRequested before closing so the owner can tell an edit request from a plain
            // close.
            btnEdit.Click += delegate { EditRequested = true; DialogResult = DialogResult.OK; Close(); };
            actionBar.Controls.Add(btnEdit);
            var btnChart = new Button();
            btnChart.Text = "打开缠论图"; btnChart.Width = 110; btnChart.Height = 30; btnChart.Left = 118; btnChart.Top = 9;
            // Opens the chart non-modally, owned by this window, on the row's first period when
            // one exists and with null otherwise; any error while creating the chart is swallowed.
            btnChart.Click += delegate { try { if (_row.Periods != null && _row.Periods.Count > 0) new ChartForm(_row.Code, _row.Name, _cfg, _row.Periods[0]).Show(this); else new ChartForm(_row.Code, _row.Name, _cfg, null).Show(this); } catch { } };
            actionBar.Controls.Add(btnChart);
            var btnClose = new Button();
            // Anchored right so the button stays at the right edge when the layout resizes the
            // bar.
            btnClose.Text = "关闭"; btnClose.Width = 82; btnClose.Height = 30; btnClose.Top = 9; btnClose.Left = actionBar.Width - 106;
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.DialogResult = DialogResult.Cancel;
            actionBar.Controls.Add(btnClose);
            // Lets Esc close the window with DialogResult.Cancel.
            CancelButton = btnClose;

            var tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            var overview = new TabPage("持仓与关键价");
            overview.Padding = new Padding(12);
            overview.Controls.Add(TextBoxOf(BuildOverview()));
            tabs.TabPages.Add(overview);
            var periods = new TabPage("各周期信号");
            periods.Padding = new Padding(8);
            periods.Controls.Add(BuildPeriodList());
            tabs.TabPages.Add(periods);
            var evidence = new TabPage("统计与其他依据");
            evidence.Padding = new Padding(12);
            evidence.Controls.Add(TextBoxOf(BuildEvidence()));
            tabs.TabPages.Add(evidence);

            // Three rows: a fixed 92 pixels for the header, the remaining height for the tabs, and
            // a fixed 50 pixels for the action bar, matching the panels' heights.
            var rootLayout = new TableLayoutPanel();
            rootLayout.Dock = DockStyle.Fill;
            rootLayout.ColumnCount = 1; rootLayout.RowCount = 3;
            rootLayout.Margin = new Padding(0); rootLayout.Padding = new Padding(0);
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92f));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            rootLayout.Controls.Add(header, 0, 0);
            rootLayout.Controls.Add(tabs, 0, 1);
            rootLayout.Controls.Add(actionBar, 0, 2);
            Controls.Add(rootLayout);
        }

        /// <summary>
        /// Without a quote only a placeholder price is shown, never a change percentage.
        /// </summary>
        private string QuoteText()
        {
            if (!_row.HasQuote) return "现价 --";
            return string.Format("现价 {0:F2}    今日 {1}{2:F2}%", _row.Price, _row.ChangePct >= 0 ? "+" : "", _row.ChangePct);
        }

        /// <summary>
        /// Builds the first tab in three blocks: current advice with its defence, downside and
        /// strength lines; then cost, quantity and profit; then the key prices.
        /// </summary>
        private string BuildOverview()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("当前建议（" + (string.IsNullOrEmpty(_row.AdvicePeriod) ? "所选大周期" : _row.AdvicePeriod) + "）");
            sb.AppendLine(_row.AdviceTitle);
            if (!string.IsNullOrEmpty(_row.AdviceOneLine)) sb.AppendLine(_row.AdviceOneLine);
            // The same support value feeds both the defence line and the downside text, so both
            // name the same price.
            double support = EffectiveSupport(_row);
            sb.AppendLine("近端防守：" + Price(support) + (_row.DecisionGuardReason.Length > 0 ? "（" + _row.DecisionGuardReason + "）" : ""));
            sb.AppendLine("跌破处理：" + DetailDownside(_row, support));
            sb.AppendLine("转强条件：" + DetailStrength(_row));
            sb.AppendLine("综合依据：" + DecisionBasis(_row));
            // Shows the clock time when the window was built, not when the row's data was
            // computed.
            sb.AppendLine("数据时间：" + DateTime.Now.ToString("HH:mm"));
            if (!string.IsNullOrEmpty(_row.AdviceAction)) sb.AppendLine("具体动作：" + _row.AdviceAction);
            if (!string.IsNullOrEmpty(_row.AdviceStage)) sb.AppendLine("走势阶段：" + _row.AdviceStage);
            sb.AppendLine();
            sb.AppendLine("持仓");
            // Cost goes through Price, so zero or negative values show as not set; the current
            // price uses three decimals.
            sb.AppendLine("成本：" + Price(_row.Cost) + "    数量：" + (_row.Qty > 0 ? _row.Qty.ToString("N0") : "未填") + "    现价：" + (_row.HasQuote ? _row.Price.ToString("F3") : "--"));
            // Profit is shown only when both a cost and a quote exist.
            if (_row.Cost > 0 && _row.HasQuote)
                sb.AppendLine(string.Format("盈亏：{0}{1:F2}%    {2}{3:N0} 元", _row.ProfitPct >= 0 ? "+" : "", _row.ProfitPct, _row.ProfitAmt >= 0 ? "+" : "", _row.ProfitAmt));
            else sb.AppendLine("盈亏：成本或行情未填完整");
            if (!string.IsNullOrEmpty(_row.HoldNote)) sb.AppendLine("备注：" + _row.HoldNote);
            sb.AppendLine();
            sb.AppendLine("关键价");
            sb.AppendLine("手动止损：" + Price(_row.StopPrice) + "    目标1：" + Price(_row.Target1) + "    目标2：" + Price(_row.Target2));
            sb.AppendLine("结构支撑：" + Price(_row.AdviceSupport) + "    结构压力：" + Price(_row.AdviceResist));
            if (_row.StopPrice > 0) sb.AppendLine("说明：手动止损是最终防守线，主表优先显示离现价更近的结构支撑。");
            if (!string.IsNullOrEmpty(_row.AdviceTriggers)) sb.AppendLine("触发条件：" + _row.AdviceTriggers);
            return sb.ToString();
        }

        /// <summary>
        /// Picks a defence below the current price. It tries the decision guard price, then the
        /// structural support, then the manual stop. A candidate must be positive and either below
        /// the price or paired with an unknown price (0 or less). With price 10, guard 11, support
        /// 9.5 and stop 9 it returns 9.5. If none lies below the price, it falls back to
        /// AdviceSupport, then StopPrice, which may be 0.
        /// </summary>
        private static double EffectiveSupport(BandAlert.Row r)
        {
            if (r == null) return 0;
            if (r.DecisionGuardPrice > 0 && (r.Price <= 0 || r.DecisionGuardPrice < r.Price)) return r.DecisionGuardPrice;
            if (r.AdviceSupport > 0 && (r.Price <= 0 || r.AdviceSupport < r.Price)) return r.AdviceSupport;
            if (r.StopPrice > 0 && (r.Price <= 0 || r.StopPrice < r.Price)) return r.StopPrice;
            return r.AdviceSupport > 0 ? r.AdviceSupport : r.StopPrice;
        }

        private static string DetailDownside(BandAlert.Row r, double support)
        {
            // With no support price, the prefix describes a structural weakening instead of naming
            // a price.
            string prefix = support > 0 ? "收盘有效跌破 " + Price(support) + "：" : "结构转弱：";
            // Levels 3 to 0 each get their own wording; level 1 also splits on DecisionFundOut,
            // and any other level reaches the final line.
            if (r.AdviceLevel == 3) return prefix + "等反抽不过再退出剩余，保留观察仓跟踪";
            if (r.AdviceLevel == 2) return "主力与量价已经转弱共振：先减 1/3；" + prefix + "再减一部分，仍留观察仓";
            if (r.AdviceLevel == 1)
            {
                if (!r.DecisionFundOut) return prefix + "先减 1/3，不一次清仓";
                return "主力在流出，先等量价确认；" + prefix + "减 1/3，不一次清仓";
            }
            if (r.AdviceLevel == 0) return prefix + "重新评估，不追着卖";
            return prefix + "暂停加仓，等企稳确认";
        }

        private static string DetailStrength(BandAlert.Row r)
        {
            // With no resistance price, the text waits for an upward stroke instead of naming a
            // level.
            if (r.AdviceResist <= 0) return "等向上笔确认";
            string p = Price(r.AdviceResist);
            // The hold-and-watch wording needs both the advice level and the structure level below
            // 2; otherwise reclaiming the resistance cancels the reduce call.
            if (r.AdviceLevel < 2 && r.StructureAdviceLevel < 2) return "重新站上 " + p + "：继续持有观察";
            return "重新站上 " + p + "：撤销减仓判断";
        }

        /// <summary>
        /// With a holistic decision, joins its non-empty parts with a full-width semicolon. If
        /// every part is empty, or there is no holistic decision, it falls back to the period name
        /// plus the one-line advice.
        /// </summary>
        private static string DecisionBasis(BandAlert.Row r)
        {
            if (r.HasHolisticDecision)
            {
                string[] items = new string[] { r.DecisionStructure, r.DecisionFund, r.DecisionVolume, r.DecisionMarket, r.DecisionSupport };
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < items.Length; i++) if (!string.IsNullOrEmpty(items[i])) { if (sb.Length > 0) sb.Append("；"); sb.Append(items[i]); }
                if (sb.Length > 0) return sb.ToString();
            }
            return (string.IsNullOrEmpty(r.AdvicePeriod) ? "" : r.AdvicePeriod + " ") + r.AdviceOneLine;
        }

        /// <summary>
        /// Builds one list row per cell of the row, in the cells' order.
        /// </summary>
        private ListView BuildPeriodList()
        {
            var lv = new ListView();
            lv.Dock = DockStyle.Fill; lv.View = View.Details; lv.FullRowSelect = true; lv.GridLines = true;
            lv.Columns.Add("周期", 90); lv.Columns.Add("当前信号", 220); lv.Columns.Add("信号时间", 145); lv.Columns.Add("力度 / 状态", 300);
            for (int i = 0; i < _row.Cells.Count; i++)
            {
                BandAlert.Cell c = _row.Cells[i];
                var item = new ListViewItem(c.PeriodName);
                item.SubItems.Add(string.IsNullOrEmpty(c.Text) ? "—" : c.Text);
                // DateTime.MinValue marks a cell without a signal time and shows as a dash.
                item.SubItems.Add(c.SigTime == DateTime.MinValue ? "—" : c.SigTime.ToString("yyyy-MM-dd HH:mm"));
                // Stale takes precedence over direction. Otherwise Dir 0 means no direction, a
                // positive value buyer structure and a negative value seller structure; power text
                // and newer-signal text are appended when present.
                string status = c.Stale ? "已失效" : (c.Dir == 0 ? "无有效方向" : (c.Dir > 0 ? "买方结构" : "卖方结构"));
                if (!string.IsNullOrEmpty(c.PowerText)) status += "；" + c.PowerText;
                if (!string.IsNullOrEmpty(c.NewerText)) status += "；更新信号 " + c.NewerText;
                item.SubItems.Add(status);
                lv.Items.Add(item);
            }
            Ui.DoubleBuffer(lv);
            return lv;
        }

        /// <summary>
        /// Evidence tab: each section appears only when its text is non-empty, in the fixed order
        /// below.
        /// </summary>
        private string BuildEvidence()
        {
            var sb = new System.Text.StringBuilder();
            // The section is dropped only when both Action and Verdict are empty.
            AddSection(sb, "缠论结构", _row.Action + (string.IsNullOrEmpty(_row.Verdict) ? "" : "；" + _row.Verdict));
            // The longer history tip is preferred; the short form is used only when the tip is
            // empty.
            AddSection(sb, "信号历史", string.IsNullOrEmpty(_row.HistTip) ? _row.HistShort : _row.HistTip);
            AddSection(sb, "筹码分布", Join(_row.ChipText, _row.ChipTip));
            AddSection(sb, "双底回踩", Join(_row.DbText, _row.DbTip));
            AddSection(sb, "均线建议", _row.MaAdvice);
            AddSection(sb, "资金流", _row.MaFlowTip);
            AddSection(sb, "真承接", _row.TrueSupportText);
            AddSection(sb, "综合判断", DecisionBasis(_row));
            AddSection(sb, "卖点跟踪", _row.SellTip);
            AddSection(sb, "失效说明", _row.StaleTip);
            AddSection(sb, "更新信号", _row.NewerTip);
            return sb.ToString();
        }

        /// <summary>
        /// Read-only, word-wrapping text area shared by the overview and evidence tabs.
        /// </summary>
        private static TextBox TextBoxOf(string text)
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10f),
                Text = text
            };
        }

        /// <summary>
        /// An empty value drops the whole section, title included; a blank line separates each
        /// section after the first.
        /// </summary>
        private static void AddSection(System.Text.StringBuilder sb, string title, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine(title);
            sb.AppendLine(value);
        }

        /// <summary>
        /// Merges a short text with its tip. An empty side yields the other side, identical texts
        /// appear once (("A", "A") gives "A"), and different texts go on two lines.
        /// </summary>
        private static string Join(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b ?? "";
            if (string.IsNullOrEmpty(b) || a == b) return a;
            return a + "\r\n" + b;
        }

        /// <summary>
        /// Formats with three decimals, or returns a not-set marker for zero or negative values,
        /// which the row uses for prices that were never entered.
        /// </summary>
        private static string Price(double value)
        {
            return value > 0 ? value.ToString("F3") : "未设";
        }

        /// <summary>
        /// Level 3 maps to green, levels 2 and 1 to orange shades, 0 to red, and any other value to
        /// slate grey.
        /// </summary>
        private static Color AdviceColor(int level)
        {
            if (level == 3) return Color.FromArgb(0, 110, 60);
            if (level == 2) return Color.FromArgb(205, 105, 0);
            if (level == 1) return Color.FromArgb(190, 90, 20);
            if (level == 0) return Color.FromArgb(190, 35, 35);
            return Color.FromArgb(70, 80, 100);
        }
    }
}
