using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    // 主表格上方的筛选条：一排勾选框（周期 / 信号 / 共振 / 只看今天）+ 全选 / 全不选 / 默认。
    // 勾哪个立刻存进设置：周期、共振列变了调 onPeriodChanged（表格要重排列），信号、只看今天变了调 onSignalChanged。
    public partial class FilterBar
    {
        public FilterBar(AppConfig cfg, Action onPeriodChanged, Action onSignalChanged)
        {
            _cfg = cfg;
            _onPeriodChanged = onPeriodChanged;
            _onSignalChanged = onSignalChanged;
            Dock = DockStyle.Top;
            Height = 30;
            BackColor = Color.FromArgb(248, 248, 250);
            Font = new Font("Microsoft YaHei UI", 9F);
            Font bold = new Font(Font, FontStyle.Bold);   // 量宽度用

            _loading = true;
            int x = 6, top = 3;
            MakeTag("周期", x, top); x += 38;
            _periods = new Period[] { Period.M1, Period.M5, Period.M15, Period.M30, Period.M60, Period.Day, Period.Week };
            _periodBoxes = new CheckBox[_periods.Length];
            List<Period> psel = AppConfig.ParsePeriods(_cfg.ShowPeriods);
            for (int i = 0; i < _periods.Length; i++)
            {
                CheckBox b = Box(Periods.Name(_periods[i]), psel.Contains(_periods[i]), bold, ref x, top);
                b.CheckedChanged += delegate { PeriodChanged(); };
                StyleCheck(b, Color.FromArgb(30, 70, 150));
                _periodBoxes[i] = b;
            }

            x += 12;
            MakeTag("信号", x, top); x += 38;
            _kinds = new SignalKind[]
            {
                SignalKind.Buy1, SignalKind.Buy2, SignalKind.Buy3,
                SignalKind.Sell1, SignalKind.Sell2, SignalKind.Sell3,
                SignalKind.BottomDiv, SignalKind.TopDiv
            };
            _signalBoxes = new CheckBox[_kinds.Length];
            for (int i = 0; i < _kinds.Length; i++)
            {
                CheckBox b = Box(Signal.KindName(_kinds[i]), AppConfig.IsSignalShown(_cfg.ShowSignals, _kinds[i]), bold, ref x, top);
                b.CheckedChanged += delegate { SignalChanged(); };
                StyleCheck(b, Signal.IsBuy(_kinds[i]) ? Color.FromArgb(200, 40, 40) : Color.FromArgb(0, 130, 70));
                _signalBoxes[i] = b;
            }

            x += 12;
            _cbRes = Box("共振", _cfg.ShowResonance, bold, ref x, top);
            _cbRes.CheckedChanged += delegate { PeriodChanged(); };
            StyleCheck(_cbRes, Color.FromArgb(30, 70, 130));
            _cbToday = Box("只看今天", _cfg.OnlyToday, bold, ref x, top);
            _cbToday.CheckedChanged += delegate { SignalChanged(); };
            StyleCheck(_cbToday, Color.FromArgb(170, 60, 60));

            x += 8;
            MakeBtn("全选", x, top, 48).Click += delegate { SetAll(true); }; x += 52;
            MakeBtn("全不选", x, top, 58).Click += delegate { SetAll(false); }; x += 62;
            MakeBtn("默认", x, top, 48).Click += delegate { SetDefault(); };
            bold.Dispose();
            _loading = false;
        }

        // 宽度按加粗后的字量，勾上变粗也不会压到右边那个
        CheckBox Box(string text, bool on, Font bold, ref int x, int top)
        {
            CheckBox b = new CheckBox();
            b.Text = text;
            b.Checked = on;
            b.Left = x; b.Top = top; b.Height = 23;
            b.Width = TextRenderer.MeasureText(text, bold).Width + 22;
            Controls.Add(b);
            x += b.Width + 2;
            return b;
        }
    }
}
