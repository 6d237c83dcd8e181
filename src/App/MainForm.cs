using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 主窗口：住在托盘里（双击托盘图标打开，关窗只是藏回托盘，托盘菜单里退出）。
    /// 页签：缠论监控（自选股表格）/ 选股 / 持仓 / 持仓盯盘 / 美股 / 大神组合；菜单打开各设置和工具窗口。
    /// 它把各部分接起来：缠论监控引擎 → 提醒（响铃/气泡/signals.csv）+ 手机推送队列 + 通达信板块；
    /// 持仓监控、持仓盯盘、选股面板的推送也走同一个队列；每 5 秒同步通达信自选股；早报、收盘复盘到点推送。
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>通达信自选同步最近一次的结果（TdxLinkForm 每秒读来显示）。</summary>
        public static string TdxSyncLast = "未开启";

        readonly AppConfig _cfg;
        readonly ChanMonitor _mon;
        readonly HoldMonitor _holdMon;
        readonly AlertManager _alerts;
        readonly PushQueue _pushQ = new PushQueue();
        readonly TdxWatchSync _tdxSync = new TdxWatchSync();
        NotifyIcon _tray;
        TabControl _tabs;
        ScanPanel _scan;
        HoldPanel _hold;
        BandPanel _band;
        UsScanPanel _us;
        StatusStrip _statusBar;
        ToolStripStatusLabel _status, _market;
        System.Windows.Forms.Timer _secTimer, _tdxTimer;
        bool _exiting;

        public MainForm()
        {
            _cfg = AppConfig.Load();
            Holdings.SetPath(Holdings.DefaultPath(AppConfig.BaseDir()));
            TdxLocalSource.ManualDir = _cfg.TdxDir;
            Theme.Dark = _cfg.DarkTheme;

            Text = "天枢量化 · 缠论多周期监控";
            Icon = AppIcon.Create();
            Font = new Font("Microsoft YaHei UI", 9f);
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.FormBg;

            _mon = new ChanMonitor(_cfg);
            _alerts = new AlertManager { LogPath = Path.Combine(AppConfig.BaseDir(), "signals.csv") };
            ApplyAlertSettings();
            _holdMon = new HoldMonitor(_cfg);
            _holdMon.PushSink = Enqueue;
            _holdMon.StatusSink = s => SetStatus(s);
            WeakStrongScan.SetLiveQuoteBatch(MarketData.GetQuotes);

            _tabs = new TabControl { Dock = DockStyle.Fill };
            _tabs.TabPages.Add(Page("缠论监控", BuildWatchPage()));
            _scan = new ScanPanel(_cfg, _mon);
            _scan.PushSink = Enqueue;
            _scan.Unlocked = NetAuth.Passed;
            _scan.OuterTabs = _tabs;
            _scan.TailAlert = (body, ring) => { if (ring) _alerts.PlayTest(); _alerts.Notify2("尾盘判定", body, true); };
            _scan.ZtAlert = (body, sealedUp) => _alerts.Notify2(sealedUp ? "涨停封板" : "涨停炸板", body, sealedUp);
            _scan.InitHistory();
            _tabs.TabPages.Add(Page("选股", _scan));
            _hold = new HoldPanel(_cfg, _holdMon);
            _tabs.TabPages.Add(Page("持仓", _hold));
            _band = new BandPanel(_cfg);
            _band.Alert.PushSink = Enqueue;
            _tabs.TabPages.Add(Page("持仓盯盘", _band));
            _us = new UsScanPanel(_cfg);
            _tabs.TabPages.Add(Page("美股", _us));
            _tabs.TabPages.Add(Page("大神组合", new EmGuruPanel()));
            _tabs.SelectedIndexChanged += delegate { if (_tabs.SelectedTab != null && _tabs.SelectedTab.Controls.Contains(_hold)) _hold.OnEnter(); };
            Controls.Add(_tabs);

            _statusBar = new StatusStrip();
            _status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft, Text = "启动中 ..." };
            _market = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleRight };
            _statusBar.Items.Add(_status);
            _statusBar.Items.Add(_market);
            Controls.Add(_statusBar);
            MainMenuStrip = BuildMenu();
            Controls.Add(MainMenuStrip);
            BuildTray();

            _mon.Updated = hits => { try { if (IsHandleCreated) BeginInvoke(new Action(() => OnMonitorUpdated(hits))); } catch (Exception ex) { ErrLog.Note("MainForm.Updated", ex); } };
            _secTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _secTimer.Tick += delegate { EverySecond(); };
            _tdxTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _tdxTimer.Tick += delegate { SyncTdx(); };
            if (Theme.Dark) ThemeApplier.Apply(this);
        }

        static TabPage Page(string title, Control c)
        {
            var p = new TabPage(title);
            c.Dock = DockStyle.Fill;
            p.Controls.Add(c);
            return p;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _mon.Start();
            _holdMon.Start();
            _band.Start();
            _secTimer.Start();
            _tdxTimer.Start();
            SetStatus("正在计算 " + _cfg.Items.Count + " 只自选股 ...");
        }

        // 关窗 = 藏回托盘；只有托盘菜单的【退出】（或关机）才真退出
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _alerts.Notify2("天枢量化", "还在托盘里继续监控；双击图标打开，右键退出。", true);
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _mon.Stop();
                _holdMon.Stop();
                _secTimer.Stop();
                _tdxTimer.Stop();
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
            }
            base.Dispose(disposing);
        }

        void BuildTray()
        {
            var m = new ContextMenuStrip();
            m.Items.Add("打开主窗口", null, delegate { ShowMain(); });
            m.Items.Add("立即刷新", null, delegate { _mon.RefreshNow(); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("退出", null, delegate { ExitApp(); });
            _tray = new NotifyIcon { Icon = Icon, Text = "天枢量化", Visible = true, ContextMenuStrip = m };
            _tray.DoubleClick += delegate { ShowMain(); };
            _alerts.ShowBalloon = (title, text, buy) =>
            {
                if (InvokeRequired) { BeginInvoke(new Action(() => _alerts.ShowBalloon(title, text, buy))); return; }
                _tray.ShowBalloonTip(8000, title, text, buy ? ToolTipIcon.Info : ToolTipIcon.Warning);
            };
        }

        void ShowMain()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        void ExitApp()
        {
            _exiting = true;
            Close();
        }

        void ApplyAlertSettings()
        {
            _alerts.SoundEnabled = _cfg.AlertSound;
            _alerts.BalloonEnabled = _cfg.AlertBalloon;
            _alerts.LogEnabled = _cfg.LogEnabled;
        }

        /// <summary>推送出口（持仓监控、选股面板、早报复盘都走这里）：进队列，合并后发手机。</summary>
        void Enqueue(string title, string body)
        {
            _pushQ.Enqueue(title, title + "\n" + body);
        }

        void SetStatus(string s)
        {
            if (InvokeRequired) { try { BeginInvoke(new Action(() => SetStatus(s))); } catch { } return; }
            _status.Text = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
        }

        void EverySecond()
        {
            _pushQ.Tick(_cfg, msg => { _alerts.LogPush(msg); SetStatus(msg); });
            _us.Tick();
            CheckBriefings();
            RefreshMarket();
        }

        void SyncTdx()
        {
            if (!_cfg.TdxAutoImport) { TdxSyncLast = "未开启"; return; }
            if (!_tdxSync.Run(_cfg)) return;
            _mon.Rebuild();
            FillGrid();
            _mon.RefreshNow();
        }
    }
}
