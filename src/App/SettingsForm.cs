/*
 * Builds a fixed-size modal dialog that edits an AppConfig in place. The constructor lays out rows
 * from top to bottom by passing a running y coordinate through Group, Num, Check and Edit. Each
 * helper adds its controls at y and moves y down past them. Every control starts from the current
 * config value. Apply copies the values back only when OK is clicked, so Cancel leaves the config
 * unchanged. A preset dropdown can fill in the AI address and model boxes.
 */
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Data;

namespace ChanAlert.App {
    public class SettingsForm : Form {
        /// <summary>
        /// The caller's own config object; Apply writes straight into it, so the caller sees the
        /// new values once the dialog closes with OK.
        /// </summary>
        private AppConfig _c;
        private NumericUpDown _nRefresh, _nWithin, _nGap, _nDiv;
        private CheckBox _cb60, _cbTrend, _cbSound, _cbBalloon, _cbOnlyTrade, _cbLog;
        private TextBox _tAiUrl, _tAiKey, _tAiModel;

        public SettingsForm(AppConfig cfg) {
            _c = cfg;
            Text = "设置"; Width = 460;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9f);
            // Running top coordinate for the next row; its final value also sets the client
            // height.
            int y = 14;

            y = Group("监控", y);
            _nRefresh = Num("实时行情刷新间隔（秒）", 1, 120, _c.QuoteRefreshSec, ref y);
            _cb60 = Check("启用 60 分钟周期（默认只用 5/15/30分·日·周）", _c.Enable60, ref y);
            y += 8;

            y = Group("缠论参数", y);
            // The stored ratio must already lie between 0.3 and 1.0, because NumericUpDown rejects
            // a Value outside Minimum..Maximum; two decimal places also give a 0.01 step.
            _nDiv = Num("背驰力度阈值（后段/前段 小于该值算背驰）", 0.3m, 1.0m, (decimal)_c.DivRatio, ref y, 2);
            _nGap = Num("成笔最小间隔（合并K线根数，老笔=4，新笔=3）", 2, 12, _c.MinFxGap, ref y);
            _cbTrend = Check("一买必须处于趋势（至少两个中枢）—— 更严格", _c.Buy1RequireTrend, ref y);
            y += 8;

            y = Group("提醒", y);
            _nWithin = Num("信号出现在最近 N 根K线内才提醒", 1, 20, _c.AlertWithinBars, ref y);
            _cbSound = Check("提示音", _c.AlertSound, ref y);
            _cbBalloon = Check("托盘气泡弹窗", _c.AlertBalloon, ref y);
            _cbOnlyTrade = Check("只在交易时段提醒", _c.AlertOnlyTradingHours, ref y);
            y += 8;

            y = Group("记录", y);
            _cbLog = Check("把信号写入 CSV 日志", _c.LogEnabled, ref y);
            y += 8;

            y = Group("AI 辅助（OpenAI 兼容接口：只填接口地址 + Key + 模型名）", y);
            // Item 0 is a prompt, so list item i maps to AiClient.Presets[i - 1].
            var preset = new ComboBox { Left = 16, Top = y, Width = 396, DropDownStyle = ComboBoxStyle.DropDownList };
            preset.Items.Add("选一个常用预设，自动填地址和模型名…");
            foreach (var p in AiClient.Presets) preset.Items.Add(p.Name);
            preset.SelectedIndex = 0;
            Controls.Add(preset);
            y += 30;
            _tAiUrl = Edit("接口地址", _c.AiBaseUrl, ref y);
            _tAiKey = Edit("API Key", _c.AiKey, ref y);
            _tAiModel = Edit("模型名", _c.AiModel, ref y);
            preset.SelectedIndexChanged += delegate {
                // Choosing the prompt changes nothing, and presets never touch the API key box.
                if (preset.SelectedIndex <= 0) return;
                var p = AiClient.Presets[preset.SelectedIndex - 1];
                _tAiUrl.Text = p.BaseUrl; _tAiModel.Text = p.Model;
            };

            var note = new Label { Left = 16, Top = y + 6, Width = 420, Height = 30, ForeColor = Color.Gray,
                Text = "参数改动会立即生效并重新计算。改大「成笔最小间隔」会让笔变少、中枢变大。" };
            Controls.Add(note);

            // The Click handler runs before the OK DialogResult closes the form, so the config is
            // already updated when ShowDialog returns.
            var ok = new Button { Text = "确定", Left = 240, Top = y + 40, Width = 88, Height = 30, DialogResult = DialogResult.OK };
            ok.Click += delegate { Apply(); };
            Controls.Add(ok);
            var cancel = new Button { Text = "取消", Left = 336, Top = y + 40, Width = 88, Height = 30, DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // Height = last y + 40 (button offset) + 30 (button height) + 16 margin.
            ClientSize = new Size(444, y + 40 + 30 + 16);
        }

        /// <summary>
        /// Draws a bold title at y with a one-pixel rule at y + 20, and returns y + 26 as the start
        /// of the next row.
        /// </summary>
        private int Group(string title, int y) {
            var l = new Label { Text = title, Left = 14, Top = y, Width = 400, Height = 20,
                Font = new Font(Font, FontStyle.Bold), ForeColor = Color.FromArgb(30, 70, 130) };
            Controls.Add(l);
            var line = new Panel { Left = 14, Top = y + 20, Width = 412, Height = 1, BackColor = Color.FromArgb(210, 210, 215) };
            Controls.Add(line);
            return y + 26;
        }
        private NumericUpDown Num(string label, decimal min, decimal max, decimal val, ref int y, int dec = 0) {
            var l = new Label { Text = label, Left = 16, Top = y + 3, Width = 300, Height = 20 };
            Controls.Add(l);
            var n = new NumericUpDown { Left = 330, Top = y, Width = 82, Height = 24, Minimum = min, Maximum = max, Value = val, DecimalPlaces = dec };
            // Spinners with decimals step by 0.01, whole-number ones by 1.
            n.Increment = dec > 0 ? 0.01m : 1m;
            Controls.Add(n);
            y += 30;
            return n;
        }
        private CheckBox Check(string label, bool val, ref int y) {
            var cb = new CheckBox { Text = label, Left = 16, Top = y, Width = 400, Height = 22, Checked = val };
            Controls.Add(cb);
            y += 26;
            return cb;
        }
        private TextBox Edit(string label, string val, ref int y) {
            Controls.Add(new Label { Text = label, Left = 16, Top = y + 3, Width = 80, Height = 20 });
            // A null config string shows as an empty box.
            var t = new TextBox { Left = 100, Top = y, Width = 312, Height = 24, Text = val ?? "" };
            Controls.Add(t);
            y += 30;
            return t;
        }
        private void Apply() {
            // The integer spinners have no decimal places, so the cast loses nothing.
            _c.QuoteRefreshSec = (int)_nRefresh.Value;
            _c.Enable60 = _cb60.Checked;
            _c.DivRatio = (double)_nDiv.Value;
            _c.MinFxGap = (int)_nGap.Value;
            _c.Buy1RequireTrend = _cbTrend.Checked;
            _c.AlertWithinBars = (int)_nWithin.Value;
            _c.AlertSound = _cbSound.Checked;
            _c.AlertBalloon = _cbBalloon.Checked;
            _c.AlertOnlyTradingHours = _cbOnlyTrade.Checked;
            _c.LogEnabled = _cbLog.Checked;
            // The AI fields are trimmed so that stray spaces pasted in with an address or key are
            // not saved.
            _c.AiBaseUrl = _tAiUrl.Text.Trim(); _c.AiKey = _tAiKey.Text.Trim(); _c.AiModel = _tAiModel.Text.Trim();
        }
    }
}
