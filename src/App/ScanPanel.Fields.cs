using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    // 选股面板的字段：各页的控件、定时器、忙标志、计数，以及主窗口要设的几个公开成员。
    public partial class ScanPanel : UserControl
    {
        // ---- 主窗口设的 ----
        /// <summary>授权状态：由主窗口按 NetAuth 的校验结果设置。未授权不做任何自动扫描。</summary>
        public bool Unlocked;
        /// <summary>推送出口（标题, 正文）；主窗口接到手机推送上。为空 = 推送没配置。</summary>
        public Action<string, string> PushSink;
        /// <summary>尾盘判定出高分票时的提醒（正文, 是否响铃）。</summary>
        public Action<string, bool> TailAlert;
        /// <summary>涨停监控的封板 / 炸板提醒（正文, 是否封板）。</summary>
        public Action<string, bool> ZtAlert;
        /// <summary>外层页签（主窗口的标签条）；里层找不到的页在这里找。</summary>
        public TabControl OuterTabs;
        /// <summary>涨停监控这一轮排掉的北交所只数。</summary>
        public int ZtSkippedBj;

        // 时刻常量：9:15 预热 / 9:25 竞价 / 14:50 尾盘；也兼作各处的条数（近 15 个交易日、每 50 只报一次进度）。
        private const int WarmMinute = 15, SelMinute = 25, TailHour = 14, TailMinute = 50;
        /// <summary>PT缠论低吸在选股历史里的类型名。</summary>
        private const string DipHistKind = "DIP";

        private AppConfig _cfg;
        private ChanMonitor _mon;
        private LimitUpBoard _board;

        // ---- 顶部选股条 ----
        private Label _mood, _status, _lblBasis;
        private ComboBox _cbDate, _cbBasis, _cbPickSort;
        private CheckBox _cbAutoSel, _cbAutoTail, _cbOnlyBuy, _cbSafeOnly, _cbSortFollow;
        private NumericUpDown _nMinScore, _nMinBoards, _nMaxAmp;
        private Button _btnScan, _btnMood, _btnAuction, _btnBackfill, _btnTail, _btnHistBack, _btnAddAll;
        private TabControl _tabs;
        private Font _fBoldHist, _fNormHist;
        private static Font _dipBoldFont;

        // ---- 各页的表 ----
        private ListView _lvLadder, _lv12, _lv23, _lvTail, _lvPick, _lvBig, _lvZt, _lvTailHist, _lvCloud;
        private ListView _lvWs, _lvMa108, _lvDip, _lvDipHold, _lvCp, _lvSu, _lvPt;

        // ---- 定时器与忙标志 ----
        private Timer _clock, _rtTimer, _fundTimer, _liveTimer, _bigTimer, _ztTimer, _histPassTimer, _cpAutoTimer, _tmSuLive;
        private volatile bool _busy, _rtBusy, _fundBusy, _bigBusy, _ztBusy, _liveRunning;
        private bool _forcePool, _reviewing, _loadingDates, _histColWarned;
        private int _bigRound, _pickSortMode;
        private double _prevMktPct;

        // ---- 选股结果（实时 / 回看）----
        private List<Pick> _lastP12, _lastP23;
        private List<string[]> _live12, _live23, _liveTail, _lastRev12, _lastRev23;

        // ---- N字股监控（历史）----
        private CheckBox _chkHistAll, _chkTailMa5;
        private Label _lblHistSum;
        private volatile bool _histBusy, _histRangeBusy;
        private bool _histLoaded;

        // ---- 云端历史 ----
        private Label _lblCloudSt;
        private ComboBox _cmbCloudMode, _cmbCloudDate;
        private Button _btnCloudRef;
        private bool _cloudDatesLoaded;
        private volatile int _cloudGen;

        // ---- 弱转强 ----
        private Button _btnWsScan;
        private NumericUpDown _nWsGap;
        private CheckBox _chkWsOnly, _chkWsActive, _chkWsPushPhone;
        private Label _lblWsStatus;
        private List<WeakStrongScan.Hit> _wsAll;
        private volatile bool _wsBusy;
        private bool _wsPreAuction, _wsPushBusy, _wsReplay;

        // ---- 5+108 ----
        private Button _btnMa108Scan;
        private NumericUpDown _nMa108Days;
        private CheckBox _chkMa108Rush, _chkMa108Pull, _chkMa108Rec;
        private Label _lblMa108St;
        private List<Ma108Scan.Hit> _ma108All;
        private volatile bool _ma108Busy;
        private bool _ma108Switch;

        // ---- PT缠论盘中低吸 ----
        private Button _btnDipScan, _btnDipTrack, _btnDipDrop, _btnDipHist, _btnDipLive;
        private Label _lblDipStatus;
        private List<ChanDipScan.Hit> _dipAll;
        private List<ChanDipScan.WatchItem> _dipWatch;
        private ChanDipScan.StopFlag _dipStop;
        private volatile bool _dipBusy;
        private bool _dipRescanOk;
        private List<object[]> _dipJobs = new List<object[]>();

        // ---- 缠论选股 ----
        private Button _btnCpScan, _btnCpStop, _btnCpAddAll, _btnCpAddTdx, _btnCpStats;
        private CheckBox _chkCpBuy1, _chkCpBuy2, _chkCpBuy3, _chkCpLei2, _chkCpDiv, _chkCpAuto, _chkCpLive, _chkCpDaily;
        private ComboBox _cbCpScope;
        private NumericUpDown _nCpWithin, _nCpAutoSec;
        private DateTimePicker _dtCpDaily;
        private Label _lblCpStat, _lblCpStatus;
        private ToolTip _ttCp;
        private TabPage _pageCp;
        private ChanPickScan.StopFlag _cpStop;
        private volatile bool _cpBusy, _cpDailyBusy, _cpLive, _cpLiveBusy;
        private bool _cpAutoPending;
        private volatile int _cpDone, _cpTotal, _cpLiveMs;
        private int _cpLiveRounds, _cpLiveNewCount;
        /// <summary>表里已有的买点行（键 = 买点种类 + 代码 + 信号日），同一个买点只占一行。</summary>
        private Dictionary<string, ListViewItem> reactiveItems = new Dictionary<string, ListViewItem>();

        // ---- 筹码集中选股 ----
        private Button _btnSuScan, _btnSuStop;
        private CheckBox _chkSuNoLimit, _chkSuAboveCost, _chkSuLive;
        private NumericUpDown _nSuTopN, _nSuConc, _nSuLiveSec;
        private ComboBox _cbSuConc, _cbSuSort;
        private Label _lblSuStatus;
        private ChanPickScan.StopFlag _suStop;
        private volatile bool _suBusy, _suLiveBusy;
        private int _suLiveRound, _suLiveFired;

        // ---- PT量化弱转强 ----
        private Button _btnPtScan, _btnPtStop;
        private CheckBox _chkPtAuc, _chkPtLoose;
        private Label _lblPtStatus;
        private PtPickScan.StopFlag _ptStop;
        private volatile bool _ptBusy;
        private volatile int _ptDone, _ptTotal;
    }
}
