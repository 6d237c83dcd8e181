/*
 * Runs the scan panel's long jobs: a full stock-picking scan, two kinds of history backfill and a
 * closing summary. The scan and both backfills run on a background thread. Each of those three
 * checks Unlocked and the shared _busy flag, disables the work buttons, and re-enables them in a
 * finally block, so only one job runs at a time. Worker threads never touch controls directly;
 * Post, SetButtons and ShowTail re-dispatch themselves through BeginInvoke when called off the UI
 * thread. A scan goes from the latest limit-up board to consecutive-board candidates, then auction
 * adjustment, fund flow, optional safe filtering, the N-shape tail pool and finally ShowAll.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 天枢量化 · 复盘选股面板。
    /// 逻辑沿用 ChanAlert.Scan：全A涨停池 → 连板晋级(1进2/2进3)
    ///   → N字龙头筛选 → 集合竞价修正 → 尾盘买点判定。
    /// 联网取数放后台线程；UI 只在主线程更新。
    /// </summary>
    public partial class ScanPanel : UserControl
    {
        // ───────── 扫描 ─────────
        public void RunScan(bool fullMood, bool withAuction)
        {
            // Returns silently when locked or when another job holds _busy; the flag is checked
            // and set on the calling thread before the worker starts.
            if (!Unlocked) return;
            if (_busy) return;
            PullAmpFromUI();   // 把界面上刚改的振幅档先写进 config, 再开线程读 = 线程全程只读 _cfg
            _busy = true;
            SetButtons(false);
            // The finally block at the end of this worker clears _busy directly on the worker
            // thread; SetButtons handles its own move to the UI thread. A return inside try, such
            // as the empty-board exit, still passes through it.
            new Thread(() =>
            {
                try
                {
                    Post("正在获取涨停池 ...");
                    // 上证最近一个已收盘交易日的涨跌%
                    try
                    {
                        // Up to 12 daily index bars give the last closed session's change, stored
                        // in _prevMktPct and _prevMktDate. A failure here leaves both fields as
                        // they were.
                        var ss = MarketData.GetKline("sh000001", Data.Period.Day, 12);
                        if (ss != null && ss.Count >= 2)
                        {
                            int li = ss.Count - 1, hm = DateTime.Now.Hour * 100 + DateTime.Now.Minute;
                            // A bar dated today before 15:00 is still forming, so the previous bar
                            // is used. Example: closes 3000 then 3030 give (3030-3000)/3000*100 =
                            // 1.0.
                            if (ss[li].Time.Date == DateTime.Now.Date && hm < 1500) li--;   // 今天还没收盘
                            if (li >= 1 && ss[li - 1].Close > 0)
                            {
                                _prevMktPct = (ss[li].Close - ss[li - 1].Close) / ss[li - 1].Close * 100.0;
                                _prevMktDate = ss[li].Time;
                            }
                        }
                    }
                    catch (Exception eMkt) { ErrLog.Note("ScanPanel", eMkt); }        // 大盘K线取不到不影响选股
                    LimitUpBoard board = FetchLatestBoard();
                    if (board == null || board.Items.Count == 0) { Post("取不到涨停池数据（往回 21 天一个交易日都没有数据 —— 这次是真的接口出问题了，不是休市）"); return; }
                    _board = board;
                    // Broken boards are fetched, history is prepared and themes are enriched
                    // before today's board is appended. Only the append has its own catch, so a
                    // history write failure is logged and the scan goes on.
                    LimitUpPool.FetchBroken(board, board.Date);   // 炸板池单独抓
                    Action<string> postLog = (m) => { Post(m); };
                    PrepareHistory(postLog);          // 准备涨停历史库
                    ZtHistory.EnrichThemes(board);    // 补题材
                    try
                    {
                        int _add = ZtHistory.Append(board);   // 今日涨停写入历史库, 供后续回溯
                        if (_add > 0) Post($"涨停历史库: 新增 {_add} 条（{board.Date:MM-dd}）");
                    } catch (Exception eHist) { ErrLog.Note("ScanPanel.涨停入库", eHist); }

                    Post("计算连板晋级候选 ...");
                    var list12 = Selector.PickLianban(board, 1, 40);
                    var list23 = Selector.PickLianban(board, 2, 40);
                    int nowm = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
                    // Minutes since midnight; 9:25 is 565, so at 9:30 (570) auction data is
                    // applied even when withAuction is false.
                    bool twoPhase = nowm >= 9 * 60 + 25;
                    int adjusted = 0;
                    if (withAuction || twoPhase)
                    {
                        Post("读取集合竞价数据 ...");
                        // The combined list holds the same Pick objects as list12 and list23, so
                        // ApplyAuction's score changes show up in both lists, which are then
                        // sorted by Score, highest first.
                        var all = new List<Pick>(); all.AddRange(list12); all.AddRange(list23);
                        adjusted = Selector.ApplyAuction(all, (m) => Post(m));
                    }
                    list12.Sort((a, b) => b.Score.CompareTo(a.Score));
                    list23.Sort((a, b) => b.Score.CompareTo(a.Score));

                    // 资金流（东财主力净流入）：对两张候选表里的票一起取一次
                    try
                    {
                        // Codes from both lists are merged without duplicates, so a stock in both
                        // tables is fetched once. The result is copied into every matching Pick,
                        // but got only counts matches in list12. If the fetch throws, the picks
                        // keep their fund fields unset and the scan continues.
                        var codes100 = new List<string>();
                        foreach (var p in list12) if (!string.IsNullOrEmpty(p.Code)) codes100.Add(p.Code);
                        foreach (var p in list23) if (!string.IsNullOrEmpty(p.Code) && !codes100.Contains(p.Code)) codes100.Add(p.Code);
                        if (codes100.Count > 0)
                        {
                            Post($"读取满分票的资金流({codes100.Count} 只)...");
                            string src;
                            var flow = FundFlow.Fetch(codes100, out src);
                            int got = 0;
                            foreach (var p in list12) if (flow.TryGetValue(p.Code, out Data.FundFlow.Flow f)) { p.MainNetIn = f.MainNet; p.MainNetPct = f.MainPct; p.HasFund = true; got++; }
                            foreach (var p in list23) if (flow.TryGetValue(p.Code, out Data.FundFlow.Flow f)) { p.MainNetIn = f.MainNet; p.MainNetPct = f.MainPct; p.HasFund = true; }
                            Post($"资金流(满分票): 拿到 {got} / {codes100.Count} 只" + (src.Length > 0 ? "（" + src + "）" : ""));
                        }
                    }
                    catch (Exception fe) { Post("资金流读取失败: " + fe.Message); }
                    int excl12 = 0, excl23 = 0;
                    // Builds new lists of picks that pass Selector.IsSafe and counts the rejects.
                    // This runs after sorting, so order is kept, and before ShowLianbanEarly, so
                    // the early display is already filtered.
                    if (_cfg.SafeOnly)
                    {
                        var safe12 = new List<Pick>(); var safe23 = new List<Pick>();
                        foreach (var p in list12) { if (Selector.IsSafe(p)) safe12.Add(p); else excl12++; }
                        foreach (var p in list23) { if (Selector.IsSafe(p)) safe23.Add(p); else excl23++; }
                        list12 = safe12; list23 = safe23;
                        Post($"只看安全票: 1进2 剔除 {excl12} 只 / 2进3 剔除 {excl23} 只");
                    }
                    ShowLianbanEarly(list12, list23);

                    Post("扫描 N 字龙头二波结构 ...");
                    // WarmMinute and 150 are passed as the before/after windows; _forcePool is
                    // consumed by this one call.
                    int before = WarmMinute, afterp = 150;   // 连板前 N 天植下潜力龙头标记 / 连板后 N 日低吸窗口
                    var tailPoolWords = Selector.BuildTailPool(before, afterp, postLog, _forcePool);
                    _forcePool = false;   // 只是一次性放宽;下一次正常扫描仍是严开关
                    // The stop-loss, target and hold-day settings are copied from _cfg into
                    // Selector's static fields before the N-shape pick and the tail judgement run.
                    Selector.StopLossPct = _cfg.StopLossPct; Selector.Target1Pct = _cfg.Target1Pct; Selector.Target2Pct = _cfg.Target2Pct;
                    Selector.TailHoldDays = _cfg.TailHoldDays;
                    var tail = Selector.PickNShape(tailPoolWords, postLog, 60, out int fetchFail, out int stale);
                    // The tail picks get the same auction pass with no logger, and its adjusted
                    // count is discarded.
                    if (withAuction || twoPhase) Selector.ApplyAuction(tail, null);   // 竞价趋势入回调期评分
                    // _tailWatch refers to the same list object that FetchTailFund and PickTailBuy
                    // then receive.
                    _tailWatch = tail;
                    FetchTailFund(tail);
                    if (stale > 0) Post($"⚠ {stale} 只【日线没更新到大盘最新日】已跳过 —— 拿旧K线算出来的评分/回调天数是错的, 所以不用。");
                    if (tail.Count == 0 && fetchFail > 0) Post($"N字观察池为空：{fetchFail}/{tailPoolWords.Count} 只取不到日线行情。这确实是取数失败（不是形态不符），等 2~3 分钟再点【开始选股】重试。");
                    // 盘中只出观察池，尾盘买点判定在 14:50 后（或开盘前、周末）才执行
                    if (tail.Count > 0)
                    {
                        // Example: on a weekday at 14:37, hm is 1437, which is below 1450 and not
                        // below 915, so only the watch pool is produced.
                        if (CanJudgeTail())
                        {
                            Post("行情已定型，执行尾盘买点判定 ...");
                            Action<string> plog2 = (m) => { Post(m); };
                            Selector.PickTailBuy(tail, plog2);
                        }
                        else Post("盘中数据还在变化，14:50 之后再做尾盘判定才准确 ...");
                    }

                    MarketMood mood = null;
                    // mood stays null unless a full-market scan was requested and returned rows;
                    // ShowAll receives that null.
                    if (fullMood)
                    {
                        Post("全市场扫描（约30秒）...");
                        int total = 0;
                        Action<int> pg = (p) => Post("全市场扫描 第 " + p + " 页 ...");
                        var all = MarketRank.FetchAll(total, pg);
                        if (all.Count > 0) mood = MarketRank.ComputeMood(all);
                    }

                    // Clears the status line before the results are shown.
                    Post("");
                    ShowAll(board, list12, list23, tail, mood, withAuction, adjusted, fetchFail, stale, tailPoolWords.Count);
                }
                catch (Exception ex) { Post("扫描出错: " + ex.Message); }
                finally { _busy = false; SetButtons(true); }
            }) { IsBackground = true }.Start();
        }

        // 是否在交易时段（按本机当前时间判断）
        private static bool IsTradingNow()
        {
            // Checks weekday and clock only. Example: 11:31 gives 1131, outside both windows, so
            // false; 13:00 gives true.
            DateTime now = DateTime.Now;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return false;
            int hm = now.Hour * 100 + now.Minute;
            return (hm >= 915 && hm <= 1130) || (hm >= 1300 && hm <= 1500);   // 含集合竞价 9:15~9:25
        }

        // 14:50 起行情定型，可以做尾盘买点判定；9:15 前和周末用的是已收盘的数据，也允许。
        // 9:15~14:50 盘中数据还在变，拒绝。
        private static bool CanJudgeTail()
        {
            // Weekends always pass; on weekdays, 9:15 through 14:49 is refused. Example: 9:14
            // gives 914, so true.
            DateTime now = DateTime.Now;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return true;
            int hm = now.Hour * 100 + now.Minute;
            if (hm >= 1450) return true;             // 14:50 起判定允许
            if (hm < 915) return true;               // 开盘前也允许（用的是上一交易日收盘数据）
            return false;                            // 盘中拒绝
        }

        // 干活按钮（扫描/全市场/回补/竞价/尾盘）变灰防重复点击；可从工作线程调用
        private void SetButtons(bool on)
        {
            try
            {
                // BeginInvoke queues the call and returns. Errors such as a control with no handle
                // yet are logged rather than thrown.
                if (this.InvokeRequired) { this.BeginInvoke(new Action<bool>(SetButtons), on); return; }   // 从工作线程调用时转到 UI 线程改按钮状态
                _btnScan.Enabled = _btnMood.Enabled = _btnBackfill.Enabled = on;
                _btnAuction.Enabled = _btnTail.Enabled = on;
            }
            catch (Exception eBtn) { ErrLog.Note("ScanPanel", eBtn); }
        }

        private LimitUpBoard FetchLatestBoard()
        {
            DateTime now = DateTime.Now;
            // Example: in auto mode at 10:00, hm 1000 gives basis 3, so the search starts at
            // yesterday. After 15:00 basis is 2 (strict): the first weekday fetched returns a
            // board only if it has items; otherwise null, with no older fallback. The loop spans
            // 22 calendar days from sta and skips weekends.
            int basis = _cfg.BoardBasis;                 // 0=自动 2=只认今天 3=从昨天起往回找 其他=从今天起往回找
            if (basis == 0) { int hm = now.Hour * 100 + now.Minute; basis = hm < 1500 ? 3 : 2; }   // 盘中用昨天的涨停池，收盘后用今天的
            int sta = 0; if (basis == 3) sta = 1;
            bool strict = (basis == 2);
            for (int i = sta; i <= sta + 21; i++)
            {
                DateTime d = now.Date.AddDays(-i);
                if (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) continue;   // 周末不开市
                // The second argument is true only for the first day of the window.
                var b = LimitUpPool.Fetch(d, i == sta);
                if (b.Items.Count > 0) return b;
                if (strict) return null;
            }
            return null;
        }

        // 回补选股历史：对过去每个交易日，用它之前最近一个有数据的交易日的涨停池重算 1进2 / 2进3，存进选股历史
        private void BackfillScanHistory()
        {
            // The day prompt runs on the calling thread before _busy is set; a cancel returns 0
            // and nothing starts.
            if (!Unlocked) return;
            if (_busy) return;
            int days = AskDays(); if (days <= 0) return;
            _busy = true;
            SetButtons(false);
            // Unlike RunScan, this worker's finally clears _busy through BeginInvoke, so the flag
            // is reset on the UI thread.
            new Thread(() =>
            {
                try
                {
                    Post($"开始回补选股历史（往回 {days} 个交易日）...");
                    int done = 0, skip = 0, fail = 0; var now = DateTime.Now.Date;
                    // Example: days = 15 allows up to 37 calendar days. The loop stops once done +
                    // skip + fail reaches 15, so skipped and failed days count toward the quota.
                    for (int off = 1; off <= days * 2 + 7; off++)
                    {
                        if (done + skip + fail >= days) break;
                        DateTime d = now.AddDays(-off);
                        if (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) continue;
                        string dstr = d.ToString("yyyy-MM-dd");
                        // Dates already in ScanHistory are counted as skipped without any fetch.
                        if (ScanHistory.Has(dstr)) { skip++; continue; }   // 已有的不再重算
                        LimitUpBoard board = null;
                        // Each target day uses the nearest earlier weekday board with items, up to
                        // 21 calendar days back; the target day's own board is never used.
                        for (int j = 1; j <= 21; j++)
                        {
                            DateTime d2 = d.AddDays(-j);
                            if (d2.DayOfWeek == DayOfWeek.Saturday || d2.DayOfWeek == DayOfWeek.Sunday) continue;
                            var b = LimitUpPool.Fetch(d2, false);
                            if (b != null && b.Items.Count > 0) { board = b; break; }
                        }
                        if (board == null) { fail++; continue; }
                        var l12 = Selector.PickLianban(board, 1, 40);
                        var l23 = Selector.PickLianban(board, 2, 40);
                        ScanHistory.SaveRows(dstr, "1进2", PicksToRows(l12));
                        ScanHistory.SaveRows(dstr, "2进3", PicksToRows(l23));
                        done++;
                        Post($"  {dstr}  ← 基准 {board.Date:MM-dd} 涨停 {board.Items.Count} 家 · 1进2 {l12.Count} 只 / 2进3 {l23.Count} 只");
                    }
                    Post($"回补完成: 新增 {done} 天 · 跳过 {skip} 天(已有) · 失败 {fail} 天（历史数据源一般只覆盖最近20~30个交易日）");
                    Post("提示: 历史回补没有当时的竞价数据, 所以竞价列是“-”、分数不含竞价加减分。");
                    // The date list is refreshed on the UI thread only when at least one day was
                    // added.
                    if (done > 0) this.BeginInvoke(new Action(() => { RefreshDateList(); }));
                }
                catch (Exception ex) { Post("回补失败: " + ex.Message); }
                finally { this.BeginInvoke(new Action(() => { _busy = false; SetButtons(true); })); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 收盘总结：读今日信号和涨停历史，拼一段纯文本，经 PushSink 发送一次，并写入 daily_summary.txt。
        /// 今日没有信号 → 不生成总结。
        /// </summary>
        public void RunDailySummary()
        {
            // Has no _busy check and runs synchronously on the calling thread.
            if (!Unlocked) return;
            try
            {
                string csv = Path.Combine(AppConfig.BaseDir(), "signals.csv");
                string zt = Path.Combine(AppConfig.BaseDir(), "zt_history.csv");
                string body = DailySummary.Build(csv, zt, 8);
                // A null or empty body stops before both the push and the file write.
                if (string.IsNullOrEmpty(body)) { Post("今日没有信号，收盘总结不推送。"); return; }
                Post("已生成今日收盘总结。");
                if (PushSink != null) PushSink("天枢量化 收盘总结", body);
                else Post("（推送没配置，总结只在日志里）");
                // Overwrites daily_summary.txt each run as UTF-8 with a byte-order mark; a write
                // failure is only logged.
                try { File.WriteAllText(Path.Combine(AppConfig.BaseDir(), "daily_summary.txt"), body, new UTF8Encoding(true)); } catch (Exception e) { ErrLog.Note("ScanPanel", e); }
            }
            catch (Exception ex) { Post("收盘总结出错: " + ex.Message); }
        }

        /// <summary>
        /// Modal prompt that returns 1 to 30 (default 15) on OK, and 0 on cancel or close, which
        /// callers treat as abort.
        /// </summary>
        private int AskDays()
        {
            using (var f = new Form())
            {
                f.Text = "回补选股历史"; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false; f.ClientSize = new Size(346, 152);
                f.Font = new Font("Microsoft YaHei UI", 9f);
                var lb = new Label(); lb.Text = "往回补多少个交易日？\r\n\r\n（历史数据源大约只覆盖最近 20~30 个交易日）"; lb.Left = 16; lb.Top = 14; lb.Width = 316; lb.Height = 56; f.Controls.Add(lb);
                var nud = new NumericUpDown(); nud.Left = 16; nud.Top = 78; nud.Width = 70; nud.Minimum = 1; nud.Maximum = 30; nud.Value = 15; f.Controls.Add(nud);
                var ok = new Button(); ok.Text = "开始回补"; ok.Left = 152; ok.Top = 76; ok.Width = 84; ok.Height = 26; ok.DialogResult = DialogResult.OK; f.Controls.Add(ok);
                var no = new Button(); no.Text = "取消"; no.Left = 244; no.Top = 76; no.Width = 84; no.Height = 26; no.DialogResult = DialogResult.Cancel; f.Controls.Add(no);
                f.AcceptButton = ok; f.CancelButton = no;
                return f.ShowDialog(this) == DialogResult.OK ? (int)nud.Value : 0;
            }
        }

        private List<string[]> PicksToRows(List<Pick> picks)
        {
            // The temporary list copies _lv12's column texts and widths, so the captured rows
            // match the on-screen 1进2 table; it is disposed even if filling throws.
            var tmp = new ListView();          // 借用 FillLianban / CaptureRows 取原始行
            try
            {
                foreach (ColumnHeader c in _lv12.Columns) tmp.Columns.Add(c.Text, c.Width);
                FillLianban(tmp, picks);
                return CaptureRows(tmp);
            }
            finally { tmp.Dispose(); }
        }

        private void Backfill()
        {
            if (!Unlocked) return;
            if (_busy) return;
            _busy = true;
            SetButtons(false);
            new Thread(() =>
            {
                try
                {
                    // CachePath is reset and the history reloaded on every run before the codes
                    // are read.
                    ZtHistory.CachePath = Path.Combine(AppConfig.BaseDir(), "zt_history.csv");
                    ZtHistory.Load();
                    var codes = ZtHistory.AllCodes();                 // 历史库里已有的股票
                    // Watchlist codes are merged under a lock on _cfg, skipping empty codes and
                    // duplicates. Any exception here is swallowed, and the backfill continues with
                    // whatever codes were collected.
                    try { lock (_cfg) { for (int i = 0; i < _cfg.Items.Count; i++) { string c = _cfg.Items[i].Code; if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c); } } } catch { }   // 再加上关注列表里的股票
                    int added = ZtHistory.BackfillFromKline(codes, 30, (m) => Post(m));   // 进度行显示在状态栏
                    Post($"回补完成: 新增 {added} 条, 库中共 {ZtHistory.Count} 条");
                }
                catch (Exception ex) { Post("回补失败: " + ex.Message); }
                finally { _busy = false; SetButtons(true); }
            }) { IsBackground = true }.Start();
        }

        private void Post(string msg)
        {
            try
            {
                // Off the UI thread the message is queued and this call returns at once; failures
                // while the control is missing are logged.
                if (this.InvokeRequired) { this.BeginInvoke(new Action<string>(Post), msg); return; }
                _status.Text = msg;
            }
            catch (Exception eStatus) { ErrLog.Note("ScanPanel", eStatus); }   // 控件还没创建或已释放
        }

        private void ShowTail(List<Pick> watch, string headline)
        {
            try
            {
                // Marshals to the UI thread and stamps _lastScanTime. Today's 龙头 rows are saved to
                // ScanHistory only when _reviewing is false.
                if (this.InvokeRequired) { this.BeginInvoke(new Action<List<Pick>, string>(ShowTail), watch, headline); return; }
                _lastScanTime = DateTime.Now;
                FillTail(_lvTail, watch);
                RefreshTailTab();                                  // 刷新尾盘页
                if (!string.IsNullOrEmpty(headline)) _status.Text = headline;
                if (!_reviewing) { _liveTail = CaptureRows(_lvTail, 4); ScanHistory.SaveRows(DateTime.Now.ToString("yyyy-MM-dd"), "龙头", _liveTail); RefreshDateList(); }   // 刷新后再快照，保存的行和屏幕一致
            }
            catch (Exception eTail) { ErrLog.Note("ScanPanel", eTail); }
        }
    }
}
