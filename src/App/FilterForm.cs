/*
 * Modal dialog that edits the same display filter on AppConfig, laying out period and signal check
 * boxes in four-column grids checked from the config's current key lists. The 全选, 全不选 and 恢复默认
 * buttons only flip boxes, and Apply writes the config only when 确定 is clicked, so Cancel or
 * closing the window leaves it untouched. Layout runs on one vertical cursor y that each section
 * advances and from which the final client size is taken.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    // 显示筛选：勾选要看的 周期 与 信号类型
    public class FilterForm : Form
    {
        /// <summary>
        /// Edited in place by Apply, so the caller sees the new values through its own reference.
        /// </summary>
        AppConfig _c;
        /// <summary>
        /// Box i matches _periods[i] or _kinds[i]; Apply relies on that pairing to pick each key.
        /// </summary>
        CheckBox[] _periodBoxes;
        CheckBox[] _signalBoxes;
        CheckBox _cbRes;
        Period[] _periods;
        SignalKind[] _kinds;

        public FilterForm(AppConfig cfg)
        {
            _c = cfg;
            Text = "显示筛选";
            Width = 430;
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;

            // Each Group call and each grid moves y past what it drew.
            int y = 12;

            y = Group("周期（主表格显示哪几列）", y);
            _periods = new Period[] { Period.M1, Period.M5, Period.M15, Period.M30, Period.M60, Period.Day, Period.Week };
            _periodBoxes = new CheckBox[_periods.Length];
            List<Period> psel = AppConfig.ParsePeriods(_c.ShowPeriods);
            // Grid slot counter; in both loops it always equals i.
            int idx = 0;
            for (int i = 0; i < _periods.Length; i++)
            {
                CheckBox b = new CheckBox();
                b.Text = Periods.Name(_periods[i]);
                // Four columns 98 px apart and rows 26 px apart: idx 5 lands in column 1 (Left
                // 116) on row 1 (Top y + 26).
                b.Left = 18 + (idx % 4) * 98;
                b.Top = y + (idx / 4) * 26;
                b.Width = 94; b.Height = 22;
                b.Checked = psel.Contains(_periods[i]);
                Controls.Add(b);
                _periodBoxes[i] = b;
                idx++;
            }
            // Row count is the ceiling of count / 4: seven periods give (7 + 3) / 4 = 2 rows, so y
            // moves 2 * 26 + 6 = 58.
            y += ((_periods.Length + 3) / 4) * 26 + 6;
            Label note = new Label();
            note.Left = 18; note.Top = y; note.Width = 380; note.Height = 18;
            note.ForeColor = Color.Gray;
            note.Text = "1分钟噪音大，默认不勾；勾了会明显变慢。";
            Controls.Add(note);
            y += 26;

            y = Group("信号类型（显示哪些买卖点）", y);
            _kinds = new SignalKind[]
            {
                SignalKind.Buy1, SignalKind.Buy2, SignalKind.Buy3,
                SignalKind.Sell1, SignalKind.Sell2, SignalKind.Sell3,
                SignalKind.BottomDiv, SignalKind.TopDiv
            };
            // 在筛选器里 按 买/卖 分组显示, 让用户一眼分清
            _signalBoxes = new CheckBox[_kinds.Length];
            idx = 0;
            for (int i = 0; i < _kinds.Length; i++)
            {
                CheckBox b = new CheckBox();
                b.Text = Signal.KindName(_kinds[i]);
                b.Left = 18 + (idx % 4) * 98;
                b.Top = y + (idx / 4) * 26;
                b.Width = 94; b.Height = 22;
                // Checked when the config's signal list includes this kind, as IsSignalShown
                // judges it.
                b.Checked = AppConfig.IsSignalShown(_c.ShowSignals, _kinds[i]);
                // Buy kinds red, others green; this color is set once here and does not change
                // with checking.
                b.ForeColor = Signal.IsBuy(_kinds[i]) ? Color.FromArgb(200, 40, 40) : Color.FromArgb(0, 130, 70);
                Controls.Add(b);
                _signalBoxes[i] = b;
                idx++;
            }
            // Eight kinds give (8 + 3) / 4 = 2 rows, so y moves 2 * 26 + 8 = 60.
            y += ((_kinds.Length + 3) / 4) * 26 + 8;
            _cbRes = new CheckBox();
            _cbRes.Text = "显示「共振」列（多周期同向）";
            _cbRes.Left = 18; _cbRes.Top = y; _cbRes.Width = 380; _cbRes.Height = 22;
            _cbRes.Checked = _c.ShowResonance;
            Controls.Add(_cbRes);
            y += 30;

            Button ok = new Button(); ok.Text = "全选"; ok.Left = 18; ok.Top = y + 6; ok.Width = 72; ok.Height = 28;
            // Resonance follows the signal argument, so 全选 turns it on and 全不选 turns it off along
            // with everything else.
            ok.Click += delegate { SetAll(true, true); };
            Controls.Add(ok);
            Button no = new Button(); no.Text = "全不选"; no.Left = 96; no.Top = y + 6; no.Width = 72; no.Height = 28;
            no.Click += delegate { SetAll(false, false); };
            Controls.Add(no);
            Button df = new Button(); df.Text = "恢复默认"; df.Left = 174; df.Top = y + 6; df.Width = 86; df.Height = 28;
            df.Click += delegate { SetDefault(); };
            Controls.Add(df);

            // Click runs Apply before the dialog closes with OK, and AcceptButton makes Enter do
            // the same.
            Button ok2 = new Button(); ok2.Text = "确定"; ok2.Left = 318; ok2.Top = y + 6; ok2.Width = 82; ok2.Height = 28;
            ok2.DialogResult = DialogResult.OK;
            ok2.Click += delegate { Apply(); };
            Controls.Add(ok2);
            Button cancel = new Button(); cancel.Text = "取消"; cancel.Left = 406; cancel.Top = y + 6; cancel.Width = 82; cancel.Height = 28;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            AcceptButton = ok2; CancelButton = cancel;
            // Takes the final size from the button row: its top y + 6, button height 28, then a 16
            // px margin. This also replaces the Width set at the top, and the 506 px width fits
            // 取消, which ends at 488.
            ClientSize = new Size(506, y + 6 + 28 + 16);
        }

        /// <summary>
        /// Draws a bold section title with a 1 px rule under it and returns y + 28, where the
        /// section's content starts.
        /// </summary>
        int Group(string title, int y)
        {
            Label l = new Label();
            l.Text = title;
            l.Left = 14; l.Top = y; l.Width = 460; l.Height = 20;
            l.Font = new Font(Font, FontStyle.Bold);
            l.ForeColor = Color.FromArgb(30, 70, 130);
            Controls.Add(l);
            Panel line = new Panel();
            line.Left = 14; line.Top = y + 20; line.Width = 478; line.Height = 1;
            line.BackColor = Color.FromArgb(210, 210, 215);
            Controls.Add(line);
            return y + 28;
        }

        void SetAll(bool period, bool signal)
        {
            for (int i = 0; i < _periodBoxes.Length; i++) _periodBoxes[i].Checked = period;
            for (int i = 0; i < _signalBoxes.Length; i++) _signalBoxes[i].Checked = signal;
            _cbRes.Checked = signal;
        }

        /// <summary>
        /// Same default as the filter bar: all periods but M1 and M60, all signals, resonance on.
        /// </summary>
        void SetDefault()
        {
            for (int i = 0; i < _periodBoxes.Length; i++)
                _periodBoxes[i].Checked = _periods[i] != Period.M1 && _periods[i] != Period.M60;
            for (int i = 0; i < _signalBoxes.Length; i++) _signalBoxes[i].Checked = true;
            _cbRes.Checked = true;
        }

        /// <summary>
        /// Joins the checked keys in array order with commas between them, then sets resonance;
        /// nothing else in the dialog writes the config.
        /// </summary>
        void Apply()
        {
            StringBuilder pb = new StringBuilder();
            for (int i = 0; i < _periodBoxes.Length; i++)
                if (_periodBoxes[i].Checked)
                {
                    if (pb.Length > 0) pb.Append(',');
                    pb.Append(AppConfig.PeriodKey(_periods[i]));
                }
            _c.ShowPeriods = pb.ToString();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _signalBoxes.Length; i++)
                if (_signalBoxes[i].Checked)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(AppConfig.SignalKey(_kinds[i]));
                }
            _c.ShowSignals = sb.ToString();
            _c.ShowResonance = _cbRes.Checked;
        }
    }
}
