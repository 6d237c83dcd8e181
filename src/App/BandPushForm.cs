/*
 * A modal dialog that edits the hold-monitoring push-alert settings on a shared AppConfig,
 * separate from the other signal-push options. The constructor lays out controls top to bottom
 * with a running y offset and fills them from the config. Clicking Save copies them back and
 * persists the config. The channel button opens PushForm on the same config object and then
 * refreshes the channel label. The test button sends a fixed sample message through Push.Send with
 * whatever channel the config currently holds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    /// <summary>
    /// 持仓盯盘的推送项——独立，不是缠论分析那块的。
    /// </summary>
    public class BandPushForm : Form
    {
        /// <summary>
        /// The same config instance is edited here and by PushForm, so channel changes made there
        /// are visible to this dialog at once.
        /// </summary>
        private AppConfig _cfg;
        private HoldMonitor _holdMon;
        private CheckBox _cbOn, _cbBuy, _cbSell;
        private ComboBox _cbLevel;
        private Label _lblChannel;

        public BandPushForm(AppConfig cfg)
        {
            UiKit.EscClose(this);

            UiKit.ClampToScreen(this);

            _cfg = cfg;
            Text = "持仓盯盘 · 提醒设置";
            Width = 470; Height = 360;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9f);

            int y = 14;
            var lblInfo = new Label { Left = 14, Top = y, Width = 430, Height = 34, AutoSize = false,
                ForeColor = Color.FromArgb(40, 60, 110),
                Text = "持仓盯盘提醒【独立于】缠论监控推送。" + Environment.NewLine
                     + "建议档位、关键价或大周期信号变化时才发，不会按刷新频率重复发送。" };
            Controls.Add(lblInfo);
            y += 42;

            _cbOn = new CheckBox { Text = "开启持仓盯盘提醒", Left = 16, Top = y, Width = 200,
                Checked = _cfg.BandPushEnabled };
            Controls.Add(_cbOn); y += 30;

            var lbl1 = new Label { Text = "最低级别", Left = 16, Top = y + 3, Width = 70, AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(lbl1);
            _cbLevel = new ComboBox { Left = 92, Top = y, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            _cbLevel.Items.Add("强（最大两个周期共振）");
            _cbLevel.Items.Add("中（任一周期明确）");
            // Any stored level other than "中" selects index 0, and Save writes index 0 back as
            // "强". A null or unknown level therefore becomes "强" once saved.
            _cbLevel.SelectedIndex = _cfg.BandPushLevel == "中" ? 1 : 0;
            Controls.Add(_cbLevel); y += 32;

            var lbl2 = new Label { Text = "推哪种", Left = 16, Top = y + 3, Width = 70, AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight };
            Controls.Add(lbl2);
            _cbBuy = new CheckBox { Text = "出买点（共振/单周期）", Left = 92, Top = y, Width = 165,
                Checked = _cfg.BandPushBuy };
            Controls.Add(_cbBuy);
            _cbSell = new CheckBox { Text = "出卖点（共振/单周期）", Left = 263, Top = y, Width = 165,
                Checked = _cfg.BandPushSell };
            Controls.Add(_cbSell); y += 32;

            var lblNote = new Label { Left = 14, Top = y, Width = 430, Height = 56, AutoSize = false,
                ForeColor = Color.Gray,
                Text = "· 状态不变不会重复提醒；新状态和新信号可分别提醒" + Environment.NewLine
                     + "· 做哪几个周期，在持仓盯盘顶部勾选（会影响提醒内容）" + Environment.NewLine
                     + "· 推送渠道跟信号推送共用，点下面的【配推送渠道】就能设" };
            Controls.Add(lblNote); y += 62;

            var btnChan = new Button { Text = "配推送渠道", Left = 16, Top = y, Width = 100, Height = 28 };
            // The label is refreshed after PushForm closes, whether that dialog was confirmed or
            // cancelled.
            btnChan.Click += (s, e) => {
                using (var f = new PushForm(_cfg)) f.ShowDialog(this);
                UpdateChannelLabel();
            };
            Controls.Add(btnChan);

            var btnTest = new Button { Text = "测试推送", Left = 124, Top = y, Width = 88, Height = 28 };
            btnTest.Click += (s, e) => TestPush();
            Controls.Add(btnTest);

            _lblChannel = new Label { Left = 220, Top = y + 6, Width = 220, Height = 18, AutoSize = false,
                ForeColor = Color.FromArgb(40, 60, 110) };
            Controls.Add(_lblChannel);
            // The first refresh happens only after the label exists. Until then,
            // UpdateChannelLabel leaves through its null guard.
            UpdateChannelLabel();

            // Because DialogResult is OK, the click both runs Save and closes the form. Cancel has
            // no handler, so leaving that way writes none of this dialog's fields.
            var ok = new Button { Text = "保存", Left = 268, Top = y, Width = 84, Height = 28,
                DialogResult = DialogResult.OK };
            ok.Click += (s, e) => Save();
            Controls.Add(ok);

            var cancel = new Button { Text = "取消", Left = 360, Top = y, Width = 84, Height = 28,
                DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);

            AcceptButton = ok; CancelButton = cancel;
        }

        private void UpdateChannelLabel()
        {
            // Any failure here is only logged, so a bad channel lookup leaves the label as it was
            // instead of breaking the dialog.
            try
            {
                if (_lblChannel == null) return;
                // "off" or an empty channel counts as unconfigured and shows an orange prompt.
                if (_cfg.PushChannel == "off" || string.IsNullOrEmpty(_cfg.PushChannel))
                { _lblChannel.Text = "⚠ 还没配渠道，点左边那个按钮"; _lblChannel.ForeColor = Color.FromArgb(200, 130, 0); return; }
                // Find may return null. The label then falls back to the raw channel id.
                var ch = Push.Find(_cfg.PushChannel);
                // A key counts as present if either the token or the webhook is non-empty. This
                // does not check which one the chosen channel needs.
                bool hasKey = !string.IsNullOrEmpty(_cfg.PushToken) || !string.IsNullOrEmpty(_cfg.PushWebhook);
                _lblChannel.Text = "当前渠道: " + (ch != null ? ch.Name : _cfg.PushChannel) + (hasKey ? " ✓" : "（缺令牌）");
                _lblChannel.ForeColor = hasKey ? Color.FromArgb(0, 130, 60) : Color.FromArgb(200, 130, 0);
            } catch (Exception ex) { ErrLog.Note("BandPanel", ex); }
        }

        private void Save()
        {
            _cfg.BandPushEnabled = _cbOn.Checked;
            _cfg.BandPushLevel = _cbLevel.SelectedIndex == 1 ? "中" : "强";
            _cfg.BandPushBuy = _cbBuy.Checked;
            _cfg.BandPushSell = _cbSell.Checked;
            _cfg.Save();
            // The note appears after the config is already saved, so it informs the user and
            // blocks nothing.
            if (_cbOn.Checked && !_cbBuy.Checked && !_cbSell.Checked)
                MessageBox.Show(this, "买点和卖点都没勾时，仍会提醒持仓建议和关键价变化。", "提示");
        }

        private void TestPush()
        {
            try
            {
                string msg;
                // Send reports success through its return value and a failure reason through msg.
                // Thrown exceptions are caught below and shown instead.
                bool ok = Push.Send(_cfg, "lanlero · 持仓盯盘测试",
                    "收到这条说明渠道是通的。\r\n\r\n" +
                    "真正的持仓盯盘提醒长这样：\r\n" +
                    "科创半导体ETF  sh588170\r\n" +
                    "现价 0.98   +0.31%\r\n\r\n" +
                    "日线  ▲二买    09-17 00:00\r\n" +
                    "30分  ▲底背驰  09-17 10:30\r\n\r\n" +
                    "【日线+30分 同时出买点】  上行结构（日线+30分 共振）\r\n\r\n" +
                    "（缠论结构提示，会钝化，不构成买卖建议）", out msg);
                MessageBox.Show(this, ok ? "已发送，请查看手机。" : "发送失败：" + msg, "测试推送");
            }
            catch (Exception ex) { MessageBox.Show(this, "发送出错：" + ex.Message, "测试推送"); }
        }
    }
}
