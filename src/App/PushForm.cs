/*
 * A modal dialog for editing push settings on a shared AppConfig. The channel combo lists
 * Push.Channels() by position, so Cur maps the selected index back to a ChannelInfo, and
 * SyncChannel then adjusts labels and enabled states for that channel. RefreshWillPush runs once,
 * at load, and summarizes from _cfg which periods, signal kinds and watchlist items would push;
 * this dialog edits none of those. Save and DoTest each copy the trimmed inputs into a throwaway
 * AppConfig and pass it to Push.Send, so nothing reaches _cfg until Save passes or the user
 * confirms. QrForm shows either a downloaded channel QR image or a locally rendered code for the
 * bind URL, with link copy and browser-open fallbacks.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    // 推送设置：选渠道 / 填令牌或 Webhook / 绑定 / 扫码 / 试发
    public class PushForm : Form
    {
        /// <summary>
        /// Config passed in by the caller; Save is the only method that writes back to it, and it
        /// then calls _cfg.Save().
        /// </summary>
        readonly AppConfig _cfg;
        ComboBox _cb;
        TextBox _txtToken, _txtHook;
        Label _lblToken, _lblHook, _lblHelp, _lblWillPush;
        NumericUpDown _numMerge;
        CheckBox _cbOnlyBuy;
        TextBox _txtLog;
        Button _btnBind, _btnQr;

        public PushForm(AppConfig cfg)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _cfg = cfg;
            UiKit.SetupForm(this, "推送设置", 620, 592);

            // ---------- 渠道 ----------
            Controls.Add(UiKit.Label("推送渠道：", 16, 16, 80));
            // Items are added in Push.Channels() order, so a combo index is also an index into
            // that list; Cur and LoadFromConfig both rely on this.
            _cb = new ComboBox();
            _cb.DropDownStyle = ComboBoxStyle.DropDownList;
            _cb.Left = 100; _cb.Top = 14; _cb.Width = 300;
            foreach (var ci in Push.Channels()) _cb.Items.Add(ci.Name);
            // Changing the channel only relabels and enables fields; the token and webhook text
            // are kept, so switching channels can carry a token meant for another platform.
            _cb.SelectedIndexChanged += delegate { SyncChannel(); };
            Controls.Add(_cb);

            _btnBind = UiKit.Button("打开绑定页面", 412, 13, 110, 26);
            _btnBind.Click += delegate
            {
                var ci = Cur();
                if (string.IsNullOrEmpty(ci.BindUrl)) { Info("这个渠道没有绑定页面。"); return; }
                // Launch failures are shown in a message box instead of propagating out of the
                // click handler.
                try { System.Diagnostics.Process.Start(ci.BindUrl); }
                catch (Exception ex) { Info("打不开浏览器：" + ex.Message); }
            };
            Controls.Add(_btnBind);

            _btnQr = UiKit.Button("显示二维码", 528, 13, 78, 26);
            _btnQr.Click += delegate
            {
                var ci = Cur();
                // Accepts a channel with either a bind URL or a QR image URL, although SyncChannel
                // enables this button only when BindUrl is set.
                if (string.IsNullOrEmpty(ci.BindUrl) && string.IsNullOrEmpty(ci.QrImageUrl))
                { Info("这个渠道没有二维码。"); return; }
                // The using block disposes the QR window as soon as its modal ShowDialog returns.
                using (var f = new QrForm(ci)) f.ShowDialog(this);
            };
            Controls.Add(_btnQr);

            _lblHelp = new Label();
            _lblHelp.Left = 16; _lblHelp.Top = 48; _lblHelp.Width = 590; _lblHelp.Height = 78;
            _lblHelp.ForeColor = Color.FromArgb(90, 90, 95);
            Controls.Add(_lblHelp);

            // ---------- 令牌 / Webhook ----------
            _lblToken = UiKit.Label("", 16, 136, 110);
            Controls.Add(_lblToken);
            _txtToken = new TextBox();
            _txtToken.Left = 128; _txtToken.Top = 133; _txtToken.Width = 478;
            Controls.Add(_txtToken);

            _lblHook = UiKit.Label("Webhook：", 16, 168, 110);
            Controls.Add(_lblHook);
            _txtHook = new TextBox();
            _txtHook.Left = 128; _txtHook.Top = 165; _txtHook.Width = 478;
            Controls.Add(_txtHook);

            // ---------- 合并 ----------
            Controls.Add(UiKit.Label("合并推送：", 16, 202, 110));
            _numMerge = new NumericUpDown();
            _numMerge.Left = 128; _numMerge.Top = 199; _numMerge.Width = 60;
            // The range is 5 to 3600 seconds; LoadFromConfig maps stored values below 5 to 60
            // before assigning them.
            _numMerge.Minimum = 5; _numMerge.Maximum = 3600;
            Controls.Add(_numMerge);
            var lm2 = UiKit.Label("秒内的多条信号合并成一条发出去（避免刷屏 + 撞频率限制）", 196, 202, 400);
            lm2.ForeColor = Color.Gray;
            Controls.Add(lm2);

            _cbOnlyBuy = new CheckBox();
            _cbOnlyBuy.Text = "只推送买点，不推卖点";
            _cbOnlyBuy.Left = 128; _cbOnlyBuy.Top = 228; _cbOnlyBuy.Width = 220;
            Controls.Add(_cbOnlyBuy);

            // ---------- 将会推送什么（实时显示）----------
            _lblWillPush = new Label();
            _lblWillPush.Left = 16; _lblWillPush.Top = 250; _lblWillPush.Width = 590; _lblWillPush.Height = 78;
            _lblWillPush.ForeColor = Color.FromArgb(40, 90, 40);
            Controls.Add(_lblWillPush);

            // ---------- 测试 ----------
            var btnTest = UiKit.Button("测试推送", 16, 338, 110, 28);
            btnTest.Click += delegate { DoTest(); };
            Controls.Add(btnTest);

            // ---------- 日志 ----------
            Controls.Add(UiKit.Label("推送记录：", 16, 378, 100));
            _txtLog = new TextBox();
            _txtLog.Left = 16; _txtLog.Top = 398; _txtLog.Width = 590; _txtLog.Height = 84;
            _txtLog.Multiline = true; _txtLog.ReadOnly = true;
            _txtLog.ScrollBars = ScrollBars.Vertical;
            _txtLog.BackColor = Color.FromArgb(250, 250, 252);
            Controls.Add(_txtLog);

            // ---------- 按钮 ----------
            var btnOk = UiKit.Button("保存", 424, 516, 88, 28);
            btnOk.Click += delegate { Save(); };
            Controls.Add(btnOk);
            var btnCancel = UiKit.Button("取消", 518, 516, 88, 28);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);

            // Runs last, because it fills controls that must already exist and it triggers
            // SyncChannel through the combo's change event.
            LoadFromConfig();
        }

        /// <summary>
        /// Returns the channel for the current selection, falling back to the first channel when
        /// nothing is selected (index -1) or the index falls outside the list.
        /// </summary>
        Push.ChannelInfo Cur()
        {
            var all = Push.Channels();
            int i = _cb.SelectedIndex;
            if (i < 0 || i >= all.Count) i = 0;
            return all[i];
        }

        void LoadFromConfig()
        {
            var all = Push.Channels();
            int sel = 0;
            for (int i = 0; i < all.Count; i++)
                if (all[i].Key == _cfg.PushChannel) { sel = i; break; }
            _cb.SelectedIndex = sel;
            _txtToken.Text = _cfg.PushToken;
            _txtHook.Text = _cfg.PushWebhook;
            // NumericUpDown throws when given a value below its Minimum of 5, so stored values
            // such as 0 or 3 are shown as 60, while 30 is shown unchanged.
            _numMerge.Value = _cfg.PushMergeSec < 5 ? 60 : _cfg.PushMergeSec;
            _cbOnlyBuy.Checked = _cfg.PushOnlyBuy;
            SyncChannel();
            RefreshWillPush();
        }

        // 看得到最重要的风控信息："这次保存之后到底会推什么"
        void RefreshWillPush()
        {
            try
            {
                // The list of periods is fixed at seven; each period lands in either the enabled
                // list or the disabled list, depending on _cfg.IsPeriodShown.
                var periods = new[] {
                    ChanAlert.Data.Period.M1, ChanAlert.Data.Period.M5, ChanAlert.Data.Period.M15,
                    ChanAlert.Data.Period.M30, ChanAlert.Data.Period.M60, ChanAlert.Data.Period.Day,
                    ChanAlert.Data.Period.Week };
                var sb = new System.Text.StringBuilder();
                var sbOff = new System.Text.StringBuilder();
                foreach (var p in periods)
                {
                    bool on = _cfg.IsPeriodShown(p);
                    var t = on ? sb : sbOff;
                    // A separator is added only when that builder already has text, so for example
                    // M5 and Day give "M5 / Day" with no leading slash.
                    if (t.Length > 0) t.Append(" / ");
                    t.Append(ChanAlert.Data.Periods.Name(p));
                }
                // All eight signal kinds are checked; those that _cfg.IsSignalShown accepts are
                // joined with "、" for the summary.
                var sigs = new[] { SignalKind.Buy1, SignalKind.Buy2, SignalKind.Buy3,
                                   SignalKind.Sell1, SignalKind.Sell2, SignalKind.Sell3,
                                   SignalKind.BottomDiv, SignalKind.TopDiv };
                var ss = new System.Text.StringBuilder();
                foreach (var k in sigs)
                    if (_cfg.IsSignalShown(k)) { if (ss.Length > 0) ss.Append("、"); ss.Append(Signal.KindName(k)); }

                bool empty = sb.Length == 0 || ss.Length == 0;
                // A missing period takes priority in the headline; a missing signal kind is
                // reported inside the "will push" sentence instead.
                string head = sb.Length == 0 ? "⚠ 一个周期都没勾 → 什么都不会推手机（先去主界面筛选条把周期勾上）"
                    : "保存后会推送：" + sb + " 的 " + (ss.Length == 0 ? "（一个信号类型都没勾 → 同样不会推）" : ss.ToString());
                string offTip = sbOff.Length == 0 ? "" : "\r\n⚠ " + sbOff + " 没有勾选 → 它们的信号不会推手机（只在软件里显示 + 记进 signals.csv）";

                // 到底哪些票会推手机
                int posted = 0;
                // Counts the items with PushPhone set; an empty Items list gives 0 and so also
                // marks the summary as empty.
                foreach (var it in _cfg.Items) if (it.PushPhone) posted++;
                if (posted == 0) empty = true;
                string wlTip;
                // The four cases run in order: an empty list, none enabled, all enabled, or a mix.
                // With 5 items of which 2 are enabled, the mix message reports 2 pushing and 3 not
                // pushing.
                if (_cfg.Items.Count == 0) wlTip = "\r\n⚠ 自选股是空的 → 没有票会推";
                else if (posted == 0) wlTip = "\r\n⚠ 自选股 " + _cfg.Items.Count + " 只【一只都没开】手机推送 → 一条都不会推（在表格「推手机」列点一下就能开）";
                else if (posted == _cfg.Items.Count) wlTip = "\r\n自选股 " + _cfg.Items.Count + " 只现在是【全部】推手机；只想收几只，就在表格「推手机」列把其余的点掉";
                else wlTip = "\r\n自选股 " + _cfg.Items.Count + " 只里有 " + posted + " 只推手机，其余 " + (_cfg.Items.Count - posted) + " 只不推";

                _lblWillPush.Text = head + offTip + wlTip
                    + "\r\n（周期/信号在主界面筛选条上改；票的开关在表格「推手机」列，右键还能批量全开/全关）";
                // The colour signals the outcome: orange-brown when nothing would be pushed, and
                // green otherwise.
                _lblWillPush.ForeColor = empty ? Color.FromArgb(185, 60, 0) : Color.FromArgb(40, 90, 40);
            }
            catch (Exception ex) { ErrLog.Note("PushForm.RefreshWillPush", ex); }
        }

        void SyncChannel()
        {
            var ci = Cur();
            _lblHelp.Text = ci.Help;
            // Falls back to a generic token label when the channel gives none; a colon is appended
            // in both cases.
            _lblToken.Text = string.IsNullOrEmpty(ci.TokenLabel) ? "令牌：" : ci.TokenLabel + "：";
            _txtToken.Enabled = ci.NeedToken;
            _txtHook.Enabled = ci.NeedWebhook;
            _btnBind.Enabled = !string.IsNullOrEmpty(ci.BindUrl);
            // The QR button follows the bind button, so both are enabled only when the channel has
            // a BindUrl.
            _btnQr.Enabled = _btnBind.Enabled;
            Log("当前渠道: " + ci.Name);
        }

        void Save()
        {
            var ci = Cur();
            // The "off" channel skips the required-field checks and the verification send, and
            // goes straight to writing the config.
            if (ci.Key != "off")
            {
                if (ci.NeedToken && _txtToken.Text.Trim().Length == 0)
                { Info("请先填 " + ci.TokenLabel + "。"); return; }
                if (ci.NeedWebhook && _txtHook.Text.Trim().Length == 0)
                { Info("请先填 Webhook 地址。"); return; }

                // 保存前真发一条校验消息：成功才直接保存；失败就告诉用户原因，由他决定要不要硬保存。
                var test = new AppConfig();
                test.PushChannel = ci.Key;
                test.PushToken = _txtToken.Text.Trim();
                test.PushWebhook = _txtHook.Text.Trim();
                test.PushMergeSec = 60;

                string err = "";
                bool ok = false;
                Cursor = Cursors.WaitCursor;
                Log("正在校验令牌 ...");
                try
                {
                    ok = Push.Send(test, "天枢量化 推送设置已生效",
                        "这条是保存时的校验消息。\r\n收到它说明：令牌有效、渠道正常，信号来了就能推到这里。\r\n" +
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), out err);
                }
                catch (Exception ex) { err = ex.Message; }
                Cursor = Cursors.Default;

                if (!ok)
                {
                    Log("× 校验失败: " + err);
                    var r = MessageBox.Show(this,
                        "令牌校验没通过：\r\n\r\n" + err + "\r\n\r\n" +
                        "这样保存下去，信号是推不到手机的。常见原因：\r\n" +
                        "  · 令牌抄漏了几个字符\r\n" +
                        "  · 扫码后没在公众号里完成订阅（WxPusher 要进【我的 - 我的订阅】确认）\r\n" +
                        "  · 换了渠道但没换对应平台的令牌\r\n\r\n仍然要保存吗？",
                        "推送设置 · 校验没通过", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Any answer other than Yes returns with the dialog still open and _cfg
                    // unchanged.
                    if (r != DialogResult.Yes) return;
                    Log("! 用户选择强行保存（将来推不出去就是这个原因）");
                }
                else
                {
                    Log("√ 校验通过（手机上应该已经收到一条校验消息）");
                }
            }

            // The values written are the same trimmed text that was verified, together with the
            // merge interval and the buy-only flag.
            _cfg.PushChannel = ci.Key;
            _cfg.PushToken = _txtToken.Text.Trim();
            _cfg.PushWebhook = _txtHook.Text.Trim();
            _cfg.PushMergeSec = (int)_numMerge.Value;
            _cfg.PushOnlyBuy = _cbOnlyBuy.Checked;
            _cfg.Save();
            // Setting DialogResult to OK lets the caller tell a saved close apart from Cancel or
            // Esc.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Sends one message using the current unsaved inputs; its only effects are the log line
        /// and a message box.
        /// </summary>
        void DoTest()
        {
            // 用当前输入框里的值试一次（不用先保存）
            var test = new AppConfig();
            var ci = Cur();
            test.PushChannel = ci.Key;
            test.PushToken = _txtToken.Text.Trim();
            test.PushWebhook = _txtHook.Text.Trim();
            test.PushMergeSec = 60;

            // The "off" check comes after the test config is built, so that config is simply
            // dropped when no channel is chosen.
            if (ci.Key == "off") { Info("先选一个推送渠道再测试。"); return; }
            Log("正在发送测试消息 ...");
            Cursor = Cursors.WaitCursor;
            string err = "";
            bool ok = false;
            try
            {
                ok = Push.Send(test, "天枢量化 测试推送",
                    "如果你看到这条消息，说明推送配置成功。\r\n" +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), out err);
            }
            catch (Exception ex) { err = ex.Message; }
            // The cursor is restored whether Send returned, failed or threw.
            Cursor = Cursors.Default;

            if (ok)
            {
                Log("√ 发送成功 —— 去手机上看看收到没有（可能有几秒延迟）");
                Info("发送成功！去手机上看看。\r\n\r\n如果没收到，检查手机通知权限。");
            }
            else
            {
                Log("× 发送失败: " + err);
                Info("发送失败：\r\n\r\n" + err);
            }
        }

        void Log(string s)
        {
            // Each entry is appended with an HH:mm:ss prefix and a CRLF, so the read-only box
            // keeps the history of this dialog session.
            _txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n");
        }

        void Info(string s)
        {
            MessageBox.Show(this, s, "推送设置", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // ---------- 二维码窗口 ----------
    public class QrForm : Form
    {
        /// <summary>
        /// _url and _qrImageUrl are copied from the ChannelInfo at construction, and LoadQr reads
        /// them later.
        /// </summary>
        PictureBox _pic;
        Label _tip;
        string _url, _qrImageUrl;

        public QrForm(Push.ChannelInfo ci)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _url = ci.BindUrl;
            _qrImageUrl = ci.QrImageUrl;
            Text = "扫码绑定 · " + ci.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ClientSize = new Size(480, 600);

            _pic = new PictureBox();
            _pic.Left = 40; _pic.Top = 16; _pic.Width = 400; _pic.Height = 400;
            _pic.SizeMode = PictureBoxSizeMode.CenterImage;
            _pic.BackColor = Color.White;
            _pic.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_pic);

            _tip = new Label();
            _tip.Left = 24; _tip.Top = 424; _tip.Width = 432; _tip.Height = 46;
            _tip.TextAlign = ContentAlignment.MiddleCenter;
            _tip.ForeColor = Color.FromArgb(40, 40, 45);
            // When the channel supplies no hint, a default prompt is shown; LoadQr then overwrites
            // this text with its progress or result.
            _tip.Text = string.IsNullOrEmpty(ci.QrHint) ? "用手机扫码" : ci.QrHint;
            _tip.Font = new Font("Microsoft YaHei UI", 10f);
            Controls.Add(_tip);

            var lbl = new Label();
            lbl.Left = 24; lbl.Top = 472; lbl.Width = 432; lbl.Height = 34;
            lbl.TextAlign = ContentAlignment.MiddleCenter;
            lbl.ForeColor = Color.Gray;
            lbl.Text = "（微信扫一扫 / 手机浏览器扫码都行）";
            Controls.Add(lbl);

            // 链接文本框 + 一键打开按钮（给扫码失败的用户兜底）
            var txt = new TextBox();
            txt.Left = 24; txt.Top = 512; txt.Width = 344; txt.ReadOnly = true;
            txt.Text = _url;
            Controls.Add(txt);
            var btnCopy = new Button();
            btnCopy.Text = "复制链接"; btnCopy.Left = 374; btnCopy.Top = 511; btnCopy.Width = 82; btnCopy.Height = 24;
            btnCopy.Click += delegate
            {
                // Copy failures are swallowed, so the user sees no message in that case.
                try { Clipboard.SetText(_url); MessageBox.Show(this, "链接已复制。"); }
                catch { }
            };
            Controls.Add(btnCopy);
            var btnOpen = new Button();
            btnOpen.Text = "在浏览器里打开"; btnOpen.Left = 24; btnOpen.Top = 546; btnOpen.Width = 130; btnOpen.Height = 26;
            btnOpen.Click += delegate
            {
                try { System.Diagnostics.Process.Start(_url); }
                catch (Exception ex) { MessageBox.Show(this, "打不开浏览器：" + ex.Message); }
            };
            Controls.Add(btnOpen);
            var lblH = new Label();
            lblH.Left = 164; lblH.Top = 550; lblH.Width = 292; lblH.Height = 20;
            lblH.ForeColor = Color.Gray;
            lblH.Text = "（二维码加载不出来时用这个）";
            Controls.Add(lblH);

            // Loading starts only after the window is shown, so the dialog is visible before the
            // blocking download or render begins.
            Shown += delegate { LoadQr(); };
        }

        // 策略：优先用渠道给的官方二维码图片（带绑定页的渠道，
        // 用户扫的是平台方二维码，绑定最准）；
        // 没有给图片的渠道才兜底自己生成。
        void LoadQr()
        {
            // Once the channel gives an image URL, only the download is tried; on failure the
            // method returns without rendering a local code.
            if (!string.IsNullOrEmpty(_qrImageUrl))
            {
                _tip.Text = "正在获取官方二维码 ...";
                // Pumps pending messages so the progress text is painted before the synchronous
                // download blocks the UI thread.
                System.Windows.Forms.Application.DoEvents();
                try
                {
                    // ServicePointManager.SecurityProtocol is a process-wide static, so this sets
                    // TLS 1.2 for later WebClient requests in the app as well.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (var wc = new WebClient())
                    {
                        wc.Headers.Add("User-Agent", "Mozilla/5.0");
                        byte[] data = wc.DownloadData(Data.MarketData.Redirect(_qrImageUrl));
                        using (var ms = new System.IO.MemoryStream(data))
                        using (var src = new Bitmap(ms))
                        {
                            // GDI+ needs the source stream to stay open for as long as a
                            // stream-loaded Bitmap is used, so a copy is displayed and the stream
                            // and src are disposed.
                            _pic.Image = new Bitmap(src);
                            _tip.Text = "扫描成功后在页面上按提示获取令牌，粘回软件即可";
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _tip.Text = "官方二维码下载失败：" + ex.Message + "\r\n请点下面【在浏览器里打开】";
                }
                return;
            }

            try
            {
                // A local QR code for the bind URL is used when the channel gives no image URL,
                // and a render exception is shown in the tip label.
                _pic.Image = ChanAlert.Core.QrCode.Render(_url, 'M', 9, 4);
                _tip.Text = "用手机扫码打开绑定页面";
            }
            catch (Exception ex)
            {
                _tip.Text = "二维码生成失败：" + ex.Message;
            }
        }
    }
}
