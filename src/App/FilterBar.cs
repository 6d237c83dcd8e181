/*
 * Mirrors a row of check boxes into the display filter on AppConfig. Each single toggle calls
 * Save, which rewrites the config's period and signal key lists and its resonance and today flags,
 * then fires the matching callback. Bulk actions set _loading so the per-box handlers stay quiet,
 * then restyle, save and notify once through the period callback. Checked boxes are drawn bold in
 * their own color, unchecked ones grey and regular, using two fonts shared by all instances.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    public partial class FilterBar : Panel
    {
        AppConfig _cfg;
        Action _onPeriodChanged;
        Action _onSignalChanged;

        /// <summary>
        /// Parallel to _periods and _kinds: box i stands for entry i, and Save and RefreshStyles
        /// index both arrays with the same i, so their lengths must match.
        /// </summary>
        CheckBox[] _periodBoxes;
        CheckBox[] _signalBoxes;
        CheckBox _cbRes;
        /// <summary>
        /// May be null; every read below is guarded, and the bulk actions leave this box as it is.
        /// </summary>
        CheckBox _cbToday;
        Period[] _periods;
        SignalKind[] _kinds;

        /// <summary>
        /// Shared by every instance and created together on the first styling call, so testing _fOn
        /// alone is enough.
        /// </summary>
        static Font _fOn;
        static Font _fOff;

        /// <summary>
        /// True while a batch sets many boxes, so PeriodChanged and SignalChanged skip the save and
        /// callback for each box.
        /// </summary>
        bool _loading;

        /// <summary>
        /// Hooks restyling to every later change and styles once now, so a box already checked at
        /// setup shows its color at once.
        /// </summary>
        void StyleCheck(CheckBox b, Color onColor)
        {
            b.CheckedChanged += delegate { ApplyCheckStyle(b, onColor); };
            ApplyCheckStyle(b, onColor);
        }

        // 勾选即上色 + 加粗；
        // 没勾选 就回到 灰字 常规 ── 灰色不会让“没勾”看起来像被强调
        void ApplyCheckStyle(CheckBox b, Color onColor)
        {
            if (_fOn == null)
            {
                _fOn = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
                _fOff = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);
            }
            if (b.Checked)
            {
                b.ForeColor = onColor;
                b.Font = _fOn;
                return;
            }
            b.ForeColor = Color.FromArgb(165, 165, 172);
            b.Font = _fOff;
        }

        void MakeTag(string text, int left, int top)
        {
            Label l = new Label();
            l.Text = text;
            l.Left = left; l.Top = top + 3; l.Width = 36; l.Height = 20;
            l.ForeColor = Color.FromArgb(90, 90, 95);
            Controls.Add(l);
        }

        Button MakeBtn(string text, int left, int top, int w)
        {
            Button b = new Button();
            b.Text = text;
            b.Left = left; b.Top = top; b.Width = w; b.Height = 23;
            b.FlatStyle = FlatStyle.System;
            Controls.Add(b);
            return b;
        }

        void PeriodChanged()
        {
            // Ignored mid-batch, because the batch saves and notifies once at its end.
            if (_loading) return;
            Save();
            if (_onPeriodChanged != null) _onPeriodChanged();
        }

        void SignalChanged()
        {
            if (_loading) return;
            Save();
            if (_onSignalChanged != null) _onSignalChanged();
        }

        /// <summary>
        /// Checks or clears every period box, every signal box and resonance in one pass, leaving
        /// the today box alone.
        /// </summary>
        void SetAll(bool v)
        {
            _loading = true;
            for (int i = 0; i < _periodBoxes.Length; i++) _periodBoxes[i].Checked = v;
            for (int i = 0; i < _signalBoxes.Length; i++) _signalBoxes[i].Checked = v;
            _cbRes.Checked = v;
            _loading = false;
            RefreshStyles();
            Save();
            if (_onPeriodChanged != null) _onPeriodChanged();
        }

        void RefreshStyles()
        {
            for (int i = 0; i < _periodBoxes.Length; i++)
                ApplyCheckStyle(_periodBoxes[i], Color.FromArgb(30, 70, 150));
            for (int i = 0; i < _signalBoxes.Length; i++)
                ApplyCheckStyle(_signalBoxes[i], Signal.IsBuy(_kinds[i]) ? Color.FromArgb(200, 40, 40) : Color.FromArgb(0, 130, 70));
            ApplyCheckStyle(_cbRes, Color.FromArgb(30, 70, 130));
            if (_cbToday != null)
                ApplyCheckStyle(_cbToday, Color.FromArgb(170, 60, 60));
        }

        void SetDefault()
        {
            _loading = true;
            // Default: every period except M1 and M60 on, all signals and resonance on.
            for (int i = 0; i < _periodBoxes.Length; i++)
                _periodBoxes[i].Checked = _periods[i] != Period.M1 && _periods[i] != Period.M60;
            for (int i = 0; i < _signalBoxes.Length; i++) _signalBoxes[i].Checked = true;
            _cbRes.Checked = true;
            _loading = false;
            RefreshStyles();
            Save();
            if (_onPeriodChanged != null) _onPeriodChanged();
        }

        /// <summary>
        /// Builds each key list in array order and adds a comma only once the builder already holds
        /// a key, so two checked periods give two keys joined by a single comma with none leading
        /// or trailing.
        /// </summary>
        void Save()
        {
            StringBuilder pb = new StringBuilder();
            for (int i = 0; i < _periodBoxes.Length; i++)
                if (_periodBoxes[i].Checked)
                {
                    if (pb.Length > 0) pb.Append(',');
                    pb.Append(AppConfig.PeriodKey(_periods[i]));
                }
            _cfg.ShowPeriods = pb.ToString();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _signalBoxes.Length; i++)
                if (_signalBoxes[i].Checked)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(AppConfig.SignalKey(_kinds[i]));
                }
            _cfg.ShowSignals = sb.ToString();
            _cfg.ShowResonance = _cbRes.Checked;
            if (_cbToday != null) _cfg.OnlyToday = _cbToday.Checked;
        }
    }
}
