/*
 * Keeps the scan panel's lists filled with live data. The constructor builds the UI and then
 * starts a 15 s schedule clock, a 3 s quote timer, a 20 s fund-flow timer and a 10 s watch-pool
 * timer, plus a background watch thread. Each refresh collects distinct stock codes from row tags,
 * fetches on a new background thread, and hands the result back with BeginInvoke so that list
 * views are only written on the UI thread. The busy flags _rtBusy, _fundBusy and _liveRunning make
 * an overlapping tick return early instead of starting a second fetch. Results land in fixed
 * column indices per list, so any column layout change must be matched in ApplyLiveQuotes and
 * ApplyLive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Data;
using ChanAlert.Scan;
using ChanAlert.Core;

namespace ChanAlert.App
{
    // 扫描面板：选龙头 + 择时列表（1进2 / 2进3）
    public partial class ScanPanel : UserControl
    {
        /// <summary>
        /// Lock object for the _liveRunning flag only, so the check-and-set in LiveTimerTick cannot
        /// interleave with the worker thread clearing it in its finally block.
        /// </summary>
        private readonly object _liveBusy = new object();

        private readonly Dictionary<string, DateTime> _bigLast = new Dictionary<string, DateTime>();
        private List<string> _bigCodes = new List<string>();
        private DateTime _bigDay = DateTime.MinValue;
        private List<Pick> _pickPool = new List<Pick>();
        private readonly Dictionary<string, int> _ztState = new Dictionary<string, int>();
        private readonly Dictionary<string, string> _ztSealAt = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _ztBreaks = new Dictionary<string, int>();
        private DateTime _histLoadDay = DateTime.MinValue;
        private DateTime _histPassEnd = DateTime.MinValue;
        private readonly Dictionary<string, double> _histBase = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _histHi = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _histLo = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _histMinClosePct = new Dictionary<string, double>();
        private readonly Dictionary<string, bool> _histRangeDone = new Dictionary<string, bool>();
        private readonly Dictionary<string, double> _histD1 = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _histD2 = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _histDayPct = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _histNextHi = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _histMa5B = new Dictionary<string, double>();
        private readonly Dictionary<string, bool> _histAbove5B = new Dictionary<string, bool>();
        private readonly Dictionary<string, bool> _histMa5UpB = new Dictionary<string, bool>();
        private readonly Dictionary<string, double> _histRule = new Dictionary<string, double>();
        private readonly Dictionary<string, string> _histRuleTag = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _histRuleWhen = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _histRun = new Dictionary<string, int>();
        private readonly Dictionary<string, bool> _histRejudgeDone = new Dictionary<string, bool>();
        private List<HistRec> _histRecs = new List<HistRec>();
        private string _lastRevDay = "";
        private readonly Dictionary<string, double> _histLastPx = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _histLastPct = new Dictionary<string, double>();
        private List<Pick> _tailWatch = new List<Pick>();
        private string _lastSelectDay = "";
        private string _lastTailDay = "";
        private string _lastScanDay = "";
        private string _lastWarmDay = "";
        private string _lastSummaryDay = "";
        private DateTime _prevMktDate = DateTime.MinValue;
        private DateTime _lastTailRun = DateTime.MinValue;
        private DateTime _lastScanTime = DateTime.MinValue;
        private DateTime _ma108At = DateTime.MinValue;
        private string _dipHistDay = "";
        private Dictionary<string, int> _dipPrompted = new Dictionary<string, int>();
        private string _dipPromptDay = "";
        private Dictionary<string, int> _dipTrackInZone = new Dictionary<string, int>();
        private Dictionary<string, int> _dipStopOutToday = new Dictionary<string, int>();
        private string _dipStopOutDay = "";
        private string _dipStopOutMsgDay = "";
        private string _cpLastSummary = "";
        private DateTime _cpLastAutoRun = DateTime.MinValue;
        private string _lastCpDailyDay = "";
        private HashSet<string> _cpSeen = new HashSet<string>();
        private DateTime _cpLiveSince = DateTime.MinValue;
        private DateTime _cpLiveLastAt = DateTime.MinValue;
        private List<string> _cpPool = new List<string>();
        private readonly object _cpLock = new object();
        private string _lastPtDay = "";
        private string _lastWsDay = "";
        private DateTime _lastWsRunAt = DateTime.MinValue;
        private string _lastWsPredDay = "";
        private bool _lastWsHadHits = true;
        private DateTime _suLiveAt = DateTime.MinValue;
        private Dictionary<string, string> _suLiveAlerted = new Dictionary<string, string>();
        private List<StartupScan.Hit> _suHits = new List<StartupScan.Hit>();

        public ScanPanel(AppConfig cfg, ChanMonitor mon)
        {
            _cfg = cfg; _mon = mon;
            Dock = DockStyle.Fill;
            Font = new Font("Microsoft YaHei UI", 9f);
            // _fBoldHist is the font ApplyLiveOne and UpdateZhenCheng put on highlighted cells.
            _fBoldHist = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            _fNormHist = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            // 资料库原规则：振幅≤5%
            try { ChanAlert.Scan.Selector.MaxAmpHard = 5.0; _cfg.TailMaxAmp = 5.0; } catch { }
            // The UI is built before any timer is created or started, so no tick can fire before
            // it.
            BuildUI();
            Ui.EnableTips(this);

            // 时间驱动：低频检查日程
            _clock = new Timer(); _clock.Interval = 15000;
            // A Windows Forms Timer ticks on the UI thread through the message loop. The try
            // around EnsureTodayAsync keeps a data error from escaping the tick handler.
            _clock.Tick += delegate { CheckSchedule(); try { HistClient.EnsureTodayAsync(); } catch { } }; 
            _clock.Start();

            // 实时盯盘线程（后台，不阻塞UI）
            try { new System.Threading.Thread(CpLiveLoop) { IsBackground = true, Name = "CpLiveWatch" }.Start(); } 
            catch (Exception z) { ErrLog.Note("ScanPanel 启动实时盯盘线程", z); }

            // The quote timer only triggers work. RefreshLiveQuotes returns at once while an
            // earlier fetch is still pending.
            _rtTimer = new Timer(); _rtTimer.Interval = 3000;
            _rtTimer.Tick += delegate { RefreshLiveQuotes(); };
            _rtTimer.Start();

            // The fund-flow tick is gated the same way, by _fundBusy.
            _fundTimer = new Timer(); _fundTimer.Interval = 20000;
            _fundTimer.Tick += delegate { RefreshLiveFund(); };
            _fundTimer.Start();

            StartBigTimer();
            StartZtTimer();

            // 盯盘关注池定时刷新
            _liveTimer = new Timer(); _liveTimer.Interval = 10000;
            // The tick runs on the UI thread, so LiveTimerTick moves the blocking refresh onto its
            // own thread.
            _liveTimer.Tick += delegate { LiveTimerTick(); };
            _liveTimer.Start();

            try { ChanAlert.Data.IndustryMap.Warmup(); } catch { }   // 预热板块数据

        }

        // 盯盘关注池刷新：跑在自建后台线程上（取数是阻塞网络，绝不能放主线程的计时器回调里）
        private void LiveTimerTick()
        {
            // When the watch pool is disabled or empty, no thread is spawned at all.
            if (!ChanAlert.Data.LiveWatch.Enabled) return;
            if (ChanAlert.Data.LiveWatch.Count == 0) return;
            // Ticks are skipped, not queued, while a refresh thread is alive. Example: a Refresh
            // that takes 25 s spans the next two 10 s ticks, and both return here.
            lock (_liveBusy) { if (_liveRunning) return; _liveRunning = true; }
            new System.Threading.Thread(delegate()
            {
                try
                {
                    // This is the blocking fetch. It runs on this worker thread so the UI never
                    // waits on it.
                    ChanAlert.Data.LiveWatch.Refresh();
                    // 出结果后把界面刷新甩回UI线程
                    try { if (!IsDisposed) BeginInvoke((Action)delegate { RefreshLiveQuotes(); }); } catch { }
                }
                catch (Exception e) { ChanAlert.Core.ErrLog.Note("ScanPanel.LiveTimer", e); }
                finally { lock (_liveBusy) { _liveRunning = false; } }
            }) { IsBackground = true, Name = "LiveWatch" }.Start();
        }

        /// <summary>
        /// The background threads are not stopped here. Their later BeginInvoke calls are guarded
        /// by IsDisposed checks or try/catch blocks instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Each timer is stopped before it is disposed and then set to null, so a
                    // repeated Dispose skips it.
                    if (_bigTimer != null) { _bigTimer.Stop(); _bigTimer.Dispose(); _bigTimer = null; }
                    if (_clock != null) { _clock.Stop(); _clock.Dispose(); _clock = null; }
                    if (_rtTimer != null) { _rtTimer.Stop(); _rtTimer.Dispose(); _rtTimer = null; }
                    if (_fundTimer != null) { _fundTimer.Stop(); _fundTimer.Dispose(); _fundTimer = null; }
                    if (_liveTimer != null) { _liveTimer.Stop(); _liveTimer.Dispose(); _liveTimer = null; }
                    if (_cpAutoTimer != null) { _cpAutoTimer.Stop(); _cpAutoTimer.Dispose(); _cpAutoTimer = null; }
                }
            }
            catch { }
            base.Dispose(disposing);
        }
        // 切回面板即刷新一次
        protected override void OnVisibleChanged(EventArgs e)
        {
            // On becoming visible, the panel refreshes at once instead of waiting for the next
            // tick. Each call has its own try, so one failure does not stop the others.
            base.OnVisibleChanged(e);
            if (!Visible) return;
            try { RefreshLiveQuotes(); } catch { }
            try { RefreshLiveFund(); } catch { }
            try { EnsureTailHist(); } catch { }
            // The auto scan reruns only if its checkbox exists and is ticked and no scan is in
            // progress.
            try { if (_chkCpAuto != null && _chkCpAuto.Checked && !_cpBusy) RunChanPickScan(true); } catch { }
        }

        // 收集列表中的股票代码（去重）
        private static void CollectCodes(ListView lv, List<string> codes)
        {
            // Codes come from each row's Tag, and rows without a string tag are skipped. The
            // Contains check keeps the list distinct across every list passed in, at the cost of a
            // linear search per row.
            if (lv == null) return;
            foreach (ListViewItem it in lv.Items)
            {
                string code = it.Tag as string;
                if (!string.IsNullOrEmpty(code) && !codes.Contains(code)) codes.Add(code);
            }
        }

        // 实时行情：后台取价，回UI线程刷新各列表
        private void RefreshLiveQuotes()
        {
            try
            {
                // EnsureTailHist runs before the gates below, so it still runs while the panel is
                // locked or hidden.
                try { EnsureTailHist(); } catch { }
                if (!Unlocked) return;
                if (!Visible) return;
                // This blocks overlap with a running scan (_busy) and with an unfinished quote
                // fetch (_rtBusy).
                if (_busy || _rtBusy) return;
                if (_lv12 == null || _lv23 == null) return;

                var codes = new List<string>();
                CollectCodes(_lv12, codes);
                CollectCodes(_lv23, codes);
                CollectCodes(_lvTail, codes);
                CollectCodes(_lvPick, codes);
                CollectCodes(_lvLadder, codes);
                CollectCodes(_lvWs, codes);
                CollectCodes(_lvSu, codes);
                CollectCodes(_lvCp, codes);
                CollectCodes(_lvPt, codes);
                CollectCodes(_lvDip, codes);
                CollectCodes(_lvDipHold, codes);
                // The tail-history list only joins the fetch while its tab is the active one.
                if (_lvTailHist != null && IsTailHistTabActive()) CollectCodes(_lvTailHist, codes);
                if (codes.Count == 0) return;

                // _rtBusy is set here and cleared on the UI thread after ApplyLiveQuotes has run.
                // This holds the 3 s timer off until the previous result has been applied.
                _rtBusy = true;
                new System.Threading.Thread(delegate()
                {
                    // qs stays null when the fetch throws. ApplyLiveQuotes then returns without
                    // touching any list, but the flag is still cleared.
                    Dictionary<string, Quote> qs = null;
                    try { qs = ChanAlert.Data.MarketData.GetQuotes(codes); }
                    catch (Exception ex) { ErrLog.Note("ScanPanel", ex); }
                    try
                    {
                        // If BeginInvoke throws, the catch clears _rtBusy, so later ticks are not
                        // blocked for good.
                        BeginInvoke((Action)delegate
                        {
                            try { ApplyLiveQuotes(qs); } catch { }
                            _rtBusy = false;
                        });
                    }
                    catch { _rtBusy = false; }
                }) { IsBackground = true }.Start();
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel", ex); }
        }

        private void ApplyLiveQuotes(Dictionary<string, Quote> qs)
        {
            // UpdateLiveColumns does no null check on qs itself, so this early return is what
            // protects it.
            if (qs == null) return;
            // Each pair is that list's price and change-percent column. The two-argument overload
            // means columns 4 and 5.
            UpdateLiveColumns(_lv12, qs);
            UpdateLiveColumns(_lv23, qs);
            UpdateLiveColumns(_lvTail, qs, 5, 6);
            UpdateLiveColumns(_lvPick, qs, 6, 7);
            UpdateLiveColumns(_lvLadder, qs, 3, 4);
            // While _wsReplay is set, the _lvWs rows are left as they are, so live prices do not
            // overwrite replayed values.
            if (!_wsReplay) UpdateLiveColumns(_lvWs, qs, 7, 8);

            // The third argument is the column that holds the ZhenCheng label in each list.
            UpdateZhenCheng(_lv12, qs, 11);
            UpdateZhenCheng(_lv23, qs, 11);
            UpdateZhenCheng(_lvPick, qs, 15);
            UpdateZhenCheng(_lvTail, qs, 18);
            UpdateZhenCheng(_lvLadder, qs, 11);
            if (!_wsReplay) UpdateZhenCheng(_lvWs, qs, 15);
            UpdateZhenCheng(_lvSu, qs, 19);

            UpdateLiveColumns(_lvSu, qs, 4, 5);
            UpdateLiveColumns(_lvCp, qs, 4, 5);
            UpdateLiveColumns(_lvPt, qs, 2, 3);
            UpdateDipLive(qs);
            UpdateTailHistLive(qs);
            // ApplyLive writes fund, turnover and signal columns from the watch pool's cached
            // rows. It does not use qs.
            ApplyLive();
        }

        // 盯盘关注池结果写回列表：资金 / 换手 / 信号
        private void ApplyLive()
        {
            try
            {
                // _lvWs again skips live values during replay.
                if (!_wsReplay) ApplyLiveOne(_lvWs, 16, 17, 18);
                ApplyLiveOne(_lvSu, 20, 21, 22);
                // -1 means _lvPt has no fund column, so only turnover and signal are written.
                ApplyLiveOne(_lvPt, -1, 15, 16);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.ApplyLive", ex); }
        }

        /// <summary>
        /// A negative index, or one past the row's sub-items, skips that column. This lets lists
        /// with different layouts share one routine.
        /// </summary>
        private void ApplyLiveOne(ListView lv, int iFund, int iTurn, int iSig)
        {
            if (lv == null || lv.Items.Count == 0) return;
            lv.BeginUpdate();
            try
            {
                foreach (ListViewItem it in lv.Items)
                {
                    string code = it.Tag as string;
                    if (string.IsNullOrEmpty(code)) continue;
                    LiveRow row = ChanAlert.Data.LiveWatch.Get(code);
                    // Rows with no entry in the watch pool keep their current text.
                    if (row == null) continue;

                    if (iFund >= 0 && iFund < it.SubItems.Count)
                    {
                        // Amounts are shown in units of ten thousand, rounded with F0, with the
                        // sign written separately. Example: MaxBuy 12,345,678 and NetBuy
                        // -2,500,000 give "主买1235万 净-250万".
                        string txt = !row.TickOk ? "待取"
                            : "主买" + (row.MaxBuy / 10000.0).ToString("F0") + "万 净" + (row.NetBuy >= 0 ? "+" : "-") + Math.Abs(row.NetBuy / 10000.0).ToString("F0") + "万";
                        it.SubItems[iFund].Text = txt;
                        it.SubItems[iFund].ForeColor = !row.TickOk ? Color.Gray
                            : row.NetBuy >= 0 ? Color.FromArgb(20, 120, 60) : Color.FromArgb(190, 40, 40);
                    }
                    if (iTurn >= 0 && iTurn < it.SubItems.Count)
                    {
                        // Turnover of zero or less shows "-". From 5 upward it is red, from 2 up
                        // to 5 it is orange, and anything lower is black.
                        it.SubItems[iTurn].Text = row.Turnover > 0 ? row.Turnover.ToString("F2") : "-";
                        it.SubItems[iTurn].ForeColor = row.Turnover >= 5 ? Color.FromArgb(190, 20, 20)
                            : row.Turnover >= 2 ? Color.FromArgb(200, 120, 0) : Color.Black;
                    }
                    if (iSig >= 0 && iSig < it.SubItems.Count)
                    {
                        it.SubItems[iSig].Text = string.IsNullOrEmpty(row.Signal) ? "-" : row.Signal;
                        // Level 3 and above is red, 2 is orange, 1 is green, and anything else is
                        // gray.
                        it.SubItems[iSig].ForeColor = row.SignalLevel >= 3 ? Color.FromArgb(190, 20, 20)
                            : row.SignalLevel == 2 ? Color.FromArgb(200, 110, 0)
                            : row.SignalLevel == 1 ? Color.FromArgb(20, 120, 60)
                            : Color.FromArgb(130, 130, 135);
                        if (row.SignalLevel >= 3) it.SubItems[iSig].Font = _fBoldHist;
                    }
                }
            }
            finally
            {
                // EndUpdate sits in finally so painting resumes even if a row throws. LiveTouch
                // then runs after every update.
                lv.EndUpdate();
                ListSort.LiveTouch(lv);
            }
        }

        // 登记到盯盘关注池（每类最多150只）
        private void RegisterWsLive(List<WeakStrongScan.Hit> hits)
        {
            // At most 150 codes are taken in hit order. Null hits and empty codes are skipped.
            // Names are kept parallel to codes by index.
            if (hits == null) return;
            var codes = new List<string>();
            var names = new List<string>();
            // The cap counts only accepted codes. Example: 160 hits with 5 empty codes give the
            // first 150 valid ones.
            for (int i = 0; i < hits.Count && codes.Count < 150; i++)
            {
                if (hits[i] == null || string.IsNullOrEmpty(hits[i].Code)) continue;
                codes.Add(hits[i].Code);
                names.Add(hits[i].Name);
            }
            ChanAlert.Data.LiveWatch.ResetFrom(WatchFrom.弱转强, codes, names);
        }

        private void RegisterPtLive(List<PtPickScan.Hit> hits)
        {
            // The same 150-cap collection as RegisterWsLive, filed under the PT弱转强 source.
            if (hits == null) return;
            var codes = new List<string>();
            var names = new List<string>();
            for (int i = 0; i < hits.Count && codes.Count < 150; i++)
            {
                if (hits[i] == null || string.IsNullOrEmpty(hits[i].Code)) continue;
                codes.Add(hits[i].Code);
                names.Add(hits[i].Name);
            }
            ChanAlert.Data.LiveWatch.ResetFrom(WatchFrom.PT弱转强, codes, names);
        }

        // 行类型不固定，按字段名 Code / Name 取值
        private void RegisterSuLive(System.Collections.IEnumerable rows)
        {
            // Rows are read by reflection through public fields named Code and Name. A row with no
            // Code field, or a non-string or empty Code, is skipped.
            if (rows == null) return;
            var codes = new List<string>();
            var names = new List<string>();
            foreach (object row in rows)
            {
                // The 150 cap is checked before each row, so at most 150 codes are registered.
                if (codes.Count >= 150) break;
                if (row == null) continue;
                Type t = row.GetType();
                System.Reflection.FieldInfo fCode = t.GetField("Code");
                if (fCode == null) continue;
                string code = fCode.GetValue(row) as string;
                if (string.IsNullOrEmpty(code)) continue;
                System.Reflection.FieldInfo fName = t.GetField("Name");
                codes.Add(code);
                // A missing Name field gives "", and a non-string value gives null, so names stays
                // aligned with codes.
                names.Add(fName == null ? "" : fName.GetValue(row) as string);
            }
            ChanAlert.Data.LiveWatch.ResetFrom(WatchFrom.进一进二, codes, names);
        }

        private void UpdateLiveColumns(ListView lv, Dictionary<string, Quote> qs)
        {
            // The default layout puts price in column 4 and change percent in column 5.
            UpdateLiveColumns(lv, qs, 4, 5);
        }

        private void UpdateLiveColumns(ListView lv, Dictionary<string, Quote> qs, int iPrice, int iChg)
        {
            if (lv == null || lv.Items.Count == 0) return;
            lv.BeginUpdate();
            try
            {
                foreach (ListViewItem it in lv.Items)
                {
                    string code = it.Tag as string;
                    Quote q;
                    // Only iChg is bounds-checked, so callers must pass iPrice below iChg, as
                    // every call here does. Invalid or missing quotes leave the row as it is.
                    if (string.IsNullOrEmpty(code) || !qs.TryGetValue(code, out q) || !q.Valid || it.SubItems.Count <= iChg) continue;
                    Ui.SetText(it.SubItems[iPrice], q.Price.ToString("F2"));
                    Ui.SetText(it.SubItems[iChg], q.ChangePct.ToString("F2"));
                    // The colour follows the sign of the change. Exactly 0 gives DimGray.
                    Color c = q.ChangePct > 0 ? BuyColor : q.ChangePct < 0 ? SellColor : Color.DimGray;
                    Ui.SetFore(it.SubItems[iPrice], c);
                    Ui.SetFore(it.SubItems[iChg], c);
                }
            }
            finally
            {
                lv.EndUpdate();
                ListSort.LiveTouch(lv);
            }
        }

        /// <summary>
        /// The quote is combined with the big-order net amount. has tells Calc whether that net is
        /// real or just the default 0.
        /// </summary>
        private string ZhenChengText(Quote q, string code, out Color color, out string tip)
        {
            bool has; long net;
            BigNetOf(code, out has, out net);
            ZhenCheng.R r = ZhenCheng.Calc(q, net, has);
            color = ZhenChengColor(r.Level);
            tip = r.Tip;
            return r.Label;
        }

        /// <summary>
        /// Level 3 maps to BuyColor, 2 to orange and -1 to SellColor. Any other level is DimGray.
        /// </summary>
        internal static Color ZhenChengColor(int level)
        {
            if (level == 3) return BuyColor;
            if (level == 2) return Color.FromArgb(200, 120, 0);
            if (level == -1) return SellColor;
            return Color.DimGray;
        }

        // 大单净额：主买 - 主卖
        public static void BigNetOf(string code, out bool has, out long net)
        {
            // The outputs start as no data and zero, so an empty code returns has=false and net=0.
            has = false;
            net = 0;
            if (string.IsNullOrEmpty(code)) return;
            // Both dictionaries are read under the _bigLastAmt lock, so buy and sell come from one
            // consistent view for any writer that takes the same lock.
            lock (_bigLastAmt)
            {
                has = _bigBuy.ContainsKey(code) || _bigSell.ContainsKey(code);
                if (has)
                {
                    long buy = _bigBuy.ContainsKey(code) ? _bigBuy[code] : 0;
                    long sell = _bigSell.ContainsKey(code) ? _bigSell[code] : 0;
                    // A side that is missing counts as 0. Example: buy 5,000,000 and sell
                    // 3,200,000 give net 1,800,000. Buy only, at 800,000, gives net 800,000.
                    net = buy - sell;
                }
            }
        }

        private void UpdateZhenCheng(ListView lv, Dictionary<string, Quote> qs, int iCol)
        {
            if (lv == null || lv.Items.Count == 0 || qs == null) return;
            // A list without the requested column is left alone entirely.
            if (lv.Columns.Count <= iCol) return;
            lv.BeginUpdate();
            try
            {
                foreach (ListViewItem it in lv.Items)
                {
                    string code = it.Tag as string;
                    Quote q;
                    if (string.IsNullOrEmpty(code) || it.SubItems.Count <= iCol || !qs.TryGetValue(code, out q) || q == null || !q.Valid) continue;
                    Color color; string tip;
                    string txt = ZhenChengText(q, code, out color, out tip);
                    Ui.SetText(it.SubItems[iCol], txt);
                    Ui.SetFore(it.SubItems[iCol], color);
                    // BuyColor only comes from level 3, so this makes only level-3 labels bold.
                    if (color == BuyColor) it.SubItems[iCol].Font = _fBoldHist;
                    // The tip goes on the whole row, not the cell, because ListView shows tooltips
                    // per item.
                    if (!string.IsNullOrEmpty(tip)) it.ToolTipText = tip;
                }
            }
            finally
            {
                lv.EndUpdate();
                ListSort.LiveTouch(lv);
            }
        }

        // 资金流：后台取数，回UI线程刷新
        private void RefreshLiveFund()
        {
            // Unlike the quote refresh, this one does not check Unlocked. It also covers only
            // three lists.
            if (!Visible) return;
            if (_fundBusy || _busy) return;
            if (_lv12 == null || _lv23 == null) return;
            var codes = new List<string>();
            CollectCodes(_lv12, codes);
            CollectCodes(_lv23, codes);
            CollectCodes(_lvPick, codes);
            if (codes.Count == 0) return;

            // _fundBusy is cleared in the worker's finally as soon as the apply has been queued,
            // not after it has run on the UI thread.
            _fundBusy = true;
            new System.Threading.Thread(delegate()
            {
                try
                {
                    string err;
                    // err is not read, and only flows is passed on.
                    Dictionary<string, FundFlow.Flow> flows = FundFlow.Fetch(codes, out err);
                    BeginInvoke((Action)delegate { ApplyLiveFund(flows); });
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel", ex); }
                finally { _fundBusy = false; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Fund columns are written only for the lists that RefreshLiveFund collected codes from.
        /// </summary>
        private void ApplyLiveFund(Dictionary<string, FundFlow.Flow> flows)
        {
            UpdateFundColumn(_lv12, flows);
            UpdateFundColumn(_lv23, flows);
            UpdatePickFundColumn(flows);
        }

    }

}
