/*
 * Runs the scan panel's bulk actions and its timed jobs. ActiveTable finds the result table on the
 * visible tab, and the two bulk actions add that table's codes (held in each row's Tag) either to
 * the watch list in _cfg.Items or to the Tdx zxg.blk file. CheckSchedule is polled and starts at
 * most one job per tick, using per-day markers so that each job runs once a day. RunSelect and
 * RunTailJudge share _tailWatch and the _busy flag: the 9:25 selection stores the pool, and the
 * tail judgement reuses it or rebuilds it when empty. Both rely on PrepareHistory to fill the
 * limit-up history first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 选股面板：按时段自动跑预热扫描 / 竞价选股 / 弱转强 / PT量化选股 / 尾盘判定，
    /// 结果表可整页加入【缠论监控】或写进【通达信自选股】。只给结论，不下单。
    /// </summary>
    public partial class ScanPanel : UserControl
    {
        private ListView ActiveTable()
        {
            // Tables are checked in a fixed order and the first one on an active tab wins. The
            // result is null when no table exists or none is visible, and both bulk actions treat
            // null as an empty page.
            if (_lv12 != null && IsTabActive(_lv12)) return _lv12;
            if (_lv23 != null && IsTabActive(_lv23)) return _lv23;
            if (_lvTail != null && IsTabActive(_lvTail)) return _lvTail;
            if (_lvLadder != null && IsTabActive(_lvLadder)) return _lvLadder;
            if (_lvPick != null && IsTabActive(_lvPick)) return _lvPick;
            if (_lvCp != null && IsTabActive(_lvCp)) return _lvCp;
            if (_lvSu != null && IsTabActive(_lvSu)) return _lvSu;
            if (_lvWs != null && IsTabActive(_lvWs)) return _lvWs;
            return null;
        }

        /// <summary>把【当前这页】当前名单里的全部票加进【缠论监控】。</summary>
        private void AddAllToWatch()
        {
            AddAllToWatch(ActiveTable());
        }

        /// <summary>
        /// 把【这一页 · 当前名单】整体写进【通达信自选股】（zxg.blk）。
        ///
        /// ★ 只追加、不删、不覆盖：通达信自选股里你现有的全部票原样保留，
        ///   本次名单里还没有的票追加在最后，已经在里面的跳过。
        /// ★ 写之前先把原文件备份成 zxg.blk.FenlaTix.bak；想回退把备份改回 zxg.blk。
        ///
        /// 这样你把名单一次性放进通达信自选股，就能在【通达信】里盯盘 —— 不管你手动
        /// 加了什么票，都不会被这里抹掉。
        /// </summary>
        private void AddAllToTdxZxg(ListView lv)
        {
            try
            {
                if (lv == null || lv.Items.Count == 0)
                { _status.Text = "当前这页没有票 —— 先跑一次选股。"; MessageBox.Show(this, "这一页还没有票。\n\n先点【扫描买点】跑一轮，出了票再来点这个按钮。", "添加到通达信自选", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                // A null config or a blank TdxDir both give an empty string, so the auto-search
                // below runs in either case.
                string dir = _cfg == null ? "" : (_cfg.TdxDir ?? "").Trim();
                // ★ 没设过目录就【自动多盘找通达信】（和添加到缠论监控的自动找一致）
                if (dir.Length == 0 || !System.IO.Directory.Exists(dir))
                {
                    try
                    {
                        // SelMinute is passed through as given. A null or empty result leaves dir
                        // unchanged, and the check after this block then shows the "choose a
                        // directory" warning.
                        var t0 = ChanAlert.Data.TdxImport.FindTdxDirs(SelMinute);
                        if (t0 != null && t0.Count > 0)
                        {
                            // ★ 找到多个目录时，挑 zxg.blk 最近写过的那个（同一时刻取票多的），不盲取第一个
                            string pickT = null;
                            DateTime bestWT = DateTime.MinValue;
                            int bestNT = -1;
                            // zxg.blk is read as GBK here and when counting entries below, so the
                            // line counts match the file's own encoding.
                            var enT0 = System.Text.Encoding.GetEncoding("GBK");
                            for (int ti = 0; ti < t0.Count; ti++)
                            {
                                string zp = ChanAlert.Data.TdxBlockWriter.ZxgPath(t0[ti]);
                                // Candidates without a zxg.blk are skipped rather than counted as
                                // zero. If none has one, the first candidate is used (see below).
                                if (!System.IO.File.Exists(zp)) continue;
                                try
                                {
                                    DateTime w = System.IO.File.GetLastWriteTime(zp);
                                    int n = 0;
                                    foreach (var ln in System.IO.File.ReadAllLines(zp, enT0))
                                        if (ln.Trim().Length > 0) n++;
                                    // The newest write time wins, and the larger count of
                                    // non-blank lines breaks a tie. Example: A written 10:00 with
                                    // 30 codes and B written 10:00 with 50 codes gives B. If C was
                                    // written at 10:05 with 5 codes, C wins on time alone.
                                    if (pickT == null || w > bestWT || (w == bestWT && n > bestNT))
                                    { pickT = t0[ti]; bestWT = w; bestNT = n; }
                                }
                                catch { }
                            }
                            if (pickT == null) pickT = t0[0];   // 都没有 zxg.blk 时退回第一个可选目录
                            dir = pickT;
                            // The chosen directory is saved to config, so later clicks find a
                            // valid TdxDir and skip the search.
                            if (_cfg != null) { _cfg.TdxDir = pickT; _cfg.Save(); }
                        }
                    }
                    catch (Exception exT) { ChanAlert.Core.ErrLog.Note("ScanPanel.AddAllToTdxZxg.FindDir", exT); }
                }
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
                {
                    MessageBox.Show(this, "还没告诉我去哪儿写通达信自选股。\n\n请先到【设置 → 通达信联动】里选一次【通达信安装目录】\n（就是里面能看到 T0002 文件夹的那一层），再回来点这个按钮。",
                        "找不到通达信目录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // 目录不对（不含 T0002\blocknew）时写出来的文件你也看不到
                if (!System.IO.Directory.Exists(ChanAlert.Data.TdxBlockWriter.BlockNewDir(dir)))
                {
                    MessageBox.Show(this, "这个目录里没有 T0002\\blocknew：\n" + dir
                        + "\n\n可能选错了那一层。要选【里面能看到 T0002 文件夹】的目录。",
                        "目录不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var codes = new List<string>();
                // Codes keep the table's row order and duplicate rows are removed. Rows whose Tag
                // is not a non-empty string are ignored.
                foreach (ListViewItem it in lv.Items)
                {
                    string c = it.Tag as string;
                    if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                }
                if (codes.Count == 0)
                { _status.Text = "这页的票没有可识别的代码。"; MessageBox.Show(this, "这一页的票没能取出代码，写不了。\n换一页表，或者重新扫一轮。", "添加到通达信自选", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

                string path = ChanAlert.Data.TdxBlockWriter.ZxgPath(dir);
                // 先算一下当前有多少，让提示里说得清「会变多少」
                int before = 0;
                // This count is used only in the confirmation text. A read failure leaves it at 0
                // and does not stop the write.
                try { if (System.IO.File.Exists(path)) foreach (var ln in System.IO.File.ReadAllLines(path, System.Text.Encoding.GetEncoding("GBK"))) if (ln.Trim().Length > 0) before++; }
                catch { /* 读不到就按 0 算，反正下面的写入会再报错 */ }

                string msg = "要把这一页的 " + codes.Count + " 只票写进【通达信自选股】吗？\n\n"
                           + "写到: " + path + "\n"
                           + "你现在通达信自选股里有 " + before + " 只（一只都不会动）。\n\n"
                           + "★ 只追加、不覆盖；已经有的自动跳过。\n"
                           + "★ 原文件会先备份成 zxg.blk.FenlaTix.bak。\n\n"
                           + "★ 如果通达信现在开着，请【先关掉它】再点「是」——\n"
                           + "  不然通达信退出时会用自己的内存数据覆盖回去，这次就白写了。";
                // Nothing is written unless the user answers Yes. Any other result only updates
                // the status line.
                if (MessageBox.Show(this, msg, "添加到通达信自选", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                { _status.Text = "已取消（没有写通达信）。"; return; }

                int added, skipped, total; string usedPath;
                // AppendToZxg does the append, the skipping and the backup. It reports how many
                // codes were new, how many were already present, the final total and the path it
                // actually wrote. Those values go straight into the messages below.
                ChanAlert.Data.TdxBlockWriter.AppendToZxg(dir, codes, out added, out skipped, out total, out usedPath);

                string done = "已写入通达信自选股。\n\n"
                            + "新增 " + added + " 只\n"
                            + "已存在跳过 " + skipped + " 只\n"
                            + "现在自选股一共 " + total + " 只\n\n"
                            + "通达信目录:\n" + dir
                            + "\n文件:\n" + usedPath
                            + "\n\n★ 切到通达信，打开【自选股】就能看到这批票。"
                            + "\n  如果通达信一直开着没重启，先切到自选股页面刷一下。";
                MessageBox.Show(this, done, "添加完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _status.Text = "已写入通达信自选股(" + dir + "): 新增 " + added + " 只，跳过 " + skipped + " 只，共 " + total + " 只。";
            }
            catch (Exception ex)
            {
                // Any exception from the search, the reads or AppendToZxg ends here. It is logged
                // and shown, and the status line is left as it was.
                ChanAlert.Core.ErrLog.Note("ScanPanel.AddAllToTdxZxg", ex);
                MessageBox.Show(this, "写入通达信自选失败：\n\n" + ex.Message, "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 把当前这一页 · 表格里的全部票加进缠论监控。
        ///
        /// 做了两件防护：
        ///   ① 已经在监控里的票【不重复添加】；
        ///   ② 一次加得特别多时弹个确认 —— 监控每隔几秒会给每一只拉一次行情，
        ///      一下子加 50 只会把行情源刷到限流，反而全都不好使。
        /// </summary>
        private void AddAllToWatch(ListView lv)
        {
            try
            {
            if (lv == null || lv.Items.Count == 0)
            { _status.Text = "当前这页没有票 —— 先跑一次选股。"; return; }

            int total = lv.Items.Count;
            // The row count is compared with TailMinute before duplicates are removed, so rows
            // that will later be skipped still count toward the prompt.
            if (total > TailMinute)
            {
                string q = "要把这页的 " + total + " 只全部加入【缠论监控】吗？\n\n"
                         + "★ 提醒: 缠论监控是每隔几秒给每一只拉一次行情的，\n"
                         + "  一次性加太多会把行情源刷到限流，监控本身会变慢。\n"
                         + "  建议一次别超过 50 只（可以用【只看前N】把名单缩短）。";
                // Declining leaves _cfg.Items untouched, because nothing has been added yet.
                if (MessageBox.Show(q, "加入缠论监控", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                { _status.Text = "已取消（没有加入）。"; return; }
            }

            int added = 0, skipped = 0;
            foreach (ListViewItem it in lv.Items)
            {
                string code = it.Tag as string;   // Tag 里存的是带前缀的 sh/sz 代码，任何一页表都是这么搁的
                if (string.IsNullOrEmpty(code)) continue;
                bool exists = false;
                // Matching is an exact string compare on Code. Because each new item goes into
                // _cfg.Items at once, a code repeated on the same page is counted as skipped the
                // second time.
                foreach (var w in _cfg.Items) if (w.Code == code) { exists = true; break; }
                if (exists) { skipped++; continue; }

                // ★ 名称先向行情源取；取不到再用页面里的名称列，再不行才用代码。
                string nm = "";
                ChanAlert.Data.Quote q0 = null;
                // The quote is fetched one row at a time on the calling thread, so a long page
                // waits on one quote request per new code.
                try { q0 = ChanAlert.Data.MarketData.GetQuote(code); }
                catch { /* 行情源拉不到就退回页面里的名字 */ }
                if (q0 != null && q0.Valid) nm = q0.Name ?? "";
                // The fallback order is the quote name, then the page's 名称 column, then the code
                // itself, so Name is never empty.
                if (string.IsNullOrEmpty(nm)) nm = ListSort.CellByHeader(lv, it, "名称");
                if (string.IsNullOrEmpty(nm)) nm = code;

                var w2 = new WatchItem();
                w2.Code = code; w2.Name = nm;
                _cfg.Items.Add(w2); added++;
            }

            // Save, Rebuild and RefreshNow run only when something was added, so an all-duplicate
            // page leaves the config file and the monitor unchanged.
            if (added > 0)
            {
                _cfg.Save();
                _mon.Rebuild();
                _mon.RefreshNow();
                string done = string.Format("已把本页 {0} 只加入缠论监控（本来就是自选的 {1} 只跳过）。切到【缠论监控】标签就能看到。", added, skipped);
                _status.Text = done;
                // 提到最小化的托盘里，知道有加进去了
                try { Post(done); } catch { }
                MessageBox.Show(this, done + "\n\n已在监控里的那只票不会重复添加。", "加入缠论监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (skipped > 0)
            {
                string done = "这 " + skipped + " 只【都已经在缠论监控里】了，没有新增。";
                _status.Text = done;
                try { Post(done); } catch { }
                MessageBox.Show(this, done + "\n\n★ 已经在名单里的票不会重复加 —— 想看它们请直接切到【缠论监控】标签。\n（要移出的话，去【缠论监控】里删）", "加入缠论监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                string done = "没有可加入的票（这一页的行里没有有效代码）。";
                _status.Text = done;
                MessageBox.Show(this, done, "加入缠论监控", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            }
            catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ScanPanel.AddAllToWatch", ex); }
        }

        /// <summary>打开当前选中那只票的日K图（新开一个窗口，不挡住扫描结果）。</summary>
        private void OpenChart(ListView lv)
        {
            // Only the first selected row is used. With nothing selected, or with a row that has
            // no code in its Tag, nothing opens.
            if (lv == null || lv.SelectedItems.Count == 0) return;
            var row = lv.SelectedItems[0];
            string code = row.Tag as string;    // Tag 里存的是带前缀的 sh/sz 代码
            if (string.IsNullOrEmpty(code)) return;
            string name = NameCellOf(lv, row);  // 这一页的名称列
            if (string.IsNullOrEmpty(name)) name = code;
            // The chart window is shown owned by the panel's form and is not modal, so the result
            // table stays usable.
            var f = new ChartForm(code, name, _cfg);
            f.Show(FindForm());
        }

        /// <summary>拿一行里的「名称」列的文字。</summary>
        private static string NameCellOf(ListView lv, ListViewItem it)
        {
            // Looks the column up by its 名称 header text, so this works on any table that has that
            // header, whatever its position.
            return ListSort.CellByHeader(lv, it, "名称");
        }

        /// <summary>把表格接到图表 / 菜单 / 排序上：双击 = 画 K 线，右键 = 命令菜单。</summary>
        private void HookChartClick(ListView lv)
        {
            if (lv == null) return;
            // The lambdas capture lv, so each table opens charts and menus for its own rows.
            lv.DoubleClick += (s, e) => OpenChart(lv);
            lv.MouseClick += (s, e) => { if (e.Button == MouseButtons.Right) ShowMenu(lv, e.Location); };
            // 点列头就能按该列排序
            ListSort.Attach(lv);
        }

        /// <summary>
        /// 定时调度（工作日，每项每天一次）：缠论选股、9:15 预热扫描、9:20 昨弱候选、
        /// 9:25 最终竞价重扫、弱转强判定（上一遍 0 只时每隔 3 分钟补判）、竞价选股、
        /// PT量化选股、14:50 尾盘判定。每轮最多启动一项。
        /// </summary>
        private void CheckSchedule()
        {
            try
            {
            DateTime now = DateTime.Now;
            // Weekends are skipped by day of week only; this check does not look at trading
            // holidays.
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return;
            string day = now.ToString("yyyyMMdd");
            // Seconds since midnight, so 9:15:05 becomes 33305 and each window below is a simple
            // range check.
            int secOfDay = now.Hour * 3600 + now.Minute * 60 + now.Second;

            // ── 0) 缠论选股：到设定时刻每天自动跑一次（当天已跑过的不再跑）
            if (_cfg != null && ShouldAutoChanPick(
                    secOfDay, _cfg.ChanPickDailyTime, _cfg.ChanPickDailyAuto,
                    _lastCpDailyDay == day || (_cfg != null && _cfg.ChanPickDailyLastDay == day)) && !_cpBusy)
            {
                _lastCpDailyDay = day;
                RunChanPickScan(true, true);
                // Returning here means no other job can start on the tick that launched the pick.
                return;           // 这一轮让它先跑完，免得与其他任务抢 UI
            }
            if (_cpDailyBusy) return;                                              // 自动任务还在跑，先等它收完再说
            if (!Unlocked) return;   // 未授权不扫描

            // ── A) 9:15 预热扫描（竞价还没定型，先不判竞价）
            int m915 = 9 * 3600 + 15 * 60 + 5;
            // The window runs from 33305 (9:15:05) to 34205 (9:30:05). The day marker is set
            // before the run starts, so a failed run is not retried that day.
            if (_cfg.AutoSelect925 && _lastWarmDay != day && secOfDay >= m915 && secOfDay <= m915 + 900 && !_busy)
            {
                _lastWarmDay = day;
                Post("9:15 自动预热：先把涨停池 / 日线 / N字观察池跑完（竞价还没定型，先不判竞价）...");
                RunScan(false, /*applyAuction*/false);
                return;
            }

            // ── A2) 9:20 先扫一遍【昨天弱】的候选，9:25 一到直接判
            int m920 = m915 + 310;
            if (_cfg.AutoSelect925 && _lastWsPredDay != day && secOfDay >= m920 && secOfDay <= m920 + 900 && !_wsBusy && !_busy)
            {
                _lastWsPredDay = day;
                Post("9:20 自动：先扫一遍【昨天弱】的候选，9:25 一到直接判 ...");
                RunWeakStrongScan();
                return;
            }

            // ── B) 9:25 用最终竞价数据重扫
            int m925start = 9 * 3600 + 25 * 60 + 5;
            // The window runs from 33905 (9:25:05) to 34805. Because the check comes before C and
            // D, it takes the first qualifying tick after 9:25:05.
            if (_cfg.AutoSelect925 && _lastScanDay != day && secOfDay >= m925start && secOfDay <= m925start + 900 && !_busy)
            {
                _lastScanDay = day;
                Post("9:25 自动：用最终竞价数据重新定名单 ...");
                RunScan(false, true);
                return;
            }

            // ── C) 9:25 之后判弱转强
            if (_cfg.AutoSelect925 && secOfDay >= m925start + 30 && secOfDay <= m925start + 1500 && !_wsBusy)
            {
                // ★ 当天第一次直接判；之后若上一遍弱转强是 0 只（竞价数据可能还没进日线），
                //   距上一遍满 3 分钟就再补判一次，直到有结果或过了时段。
                bool firstRetry = _lastWsDay != day;
                // Despite its name, firstRetry is true for the first run of the day. stillEmpty is
                // true only on later ticks, when _lastWsHadHits is false and at least 3 minutes
                // have passed since _lastWsRunAt. The window for both is 33935 to 35405
                // (9:25:35–9:50:05).
                bool stillEmpty = !firstRetry && !_lastWsHadHits &&
                    (System.DateTime.Now - _lastWsRunAt).TotalMinutes >= 3;
                if (firstRetry || stillEmpty)
                {
                    _lastWsDay = day;
                    // The run time is recorded before the scan starts, so the 3-minute gap counts
                    // from when each attempt began.
                    _lastWsRunAt = DateTime.Now;
                    PostWs(firstRetry
                        ? "9:25 自动：开始判定弱转强（昨天弱 + 今天高开，开盘价已定）..."
                        : "9:25 自动补扫：上一遍弱转强 0 只（竞价数据可能还没进日线），再判一次 ...");
                    RunWeakStrongScan();
                    return;
                }
            }

            // ── D) 9:25 竞价选股：搭观察池，为 14:50 尾盘判定准备名单
            if (_cfg.AutoSelect925 && _lastSelectDay != day && secOfDay >= m925start + 20 && secOfDay <= m925start + 900 && !_busy)
            {
                _lastSelectDay = day;
                RunSelect();
                return;   // 这一轮先让选股跑，省得弹窗抢UI
            }

            // ── E) 9:25 之后跑 PT量化弱转强选股（只做提醒，不下单）
            if (_cfg.AutoSelect925 && _lastPtDay != day && secOfDay >= m925start + TailMinute && secOfDay <= m925start + 1500 && !_ptBusy)
            {
                _lastPtDay = day;
                Post("9:25 自动：跑 PT量化弱转强（弱转强N字板·选股层）...");
                RunPtPickScan();
                return;
            }

            // ── F) 14:50 对观察池逐只判尾盘买点
            if (ShouldAutoTail(secOfDay, _cfg.AutoTail1450, _lastTailDay == day) && !_busy)
            {
                 _lastTailDay = day;
                 RunTailJudge();
            }
            }
            catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ScanPanel", ex); }
        }

        /// <summary>9:25 竞价选股（不强制重建池）。</summary>
        public void RunSelect() { RunSelect(false); }

        /// <summary>
        /// 9:25 竞价选股：先补齐涨停历史库，从最近 15 个交易日的涨停池里挑 N 字二波候选，
        /// 读取竞价数据后作为 14:50 尾盘判定的观察池。
        /// </summary>
        public void RunSelect(bool force)
        {
            if (!Unlocked) return;   // 未授权不扫描
            // _busy is checked and set on the calling thread before the worker starts, so a second
            // call made in the meantime returns here.
            if (_busy) return;
            _busy = true;
            SetButtons(false);
            var th = new Thread(() =>
            {
                try
            {
                PrepareHistory(p => Post(p));
                Post("9:25 竞价选股：扫描 N 字龙头二波结构 ...");
                // Unlike the fallback in RunTailJudge, this call passes force and a progress
                // callback. WarmMinute, 150 and 60 are passed as they stand.
                var pool = Selector.BuildTailPool(WarmMinute, 150, p => Post(p), force);
                var rows = Selector.PickNShape(pool, p => Post(p), 60);
                Post(string.Format("命中 {0} 只，读取竞价数据 ...", rows.Count));

                Selector.ApplyAuction(rows, null);  // 读取竞价数据
                // _tailWatch is set before the fund fetch and the display, so a tail judgement
                // started later uses this pool even if those steps fail.
                _tailWatch = rows;           // 先把观察池摆上桌（14:50 的尾盘判定直接按它判）
                FetchTailFund(rows);         // ★ 扫完顺手补上资金列
                ShowTail(rows, "9:25 竞价选股完成");
                Post(string.Format("9:25 观察池: {0} 只 N 字龙头二波候选。14:50 会自动判定买点。", rows.Count));
            }
            catch (Exception ex) { Post("竞价选股出错: " + ex.Message); }
            finally { _busy = false; SetButtons(true); }
            }) { IsBackground = true };
            th.Start();
        }

        /// <summary>把界面上的「振幅上限」当场拿去用（也顺手写回配置，下次打开记住）。</summary>
        private void PullAmpFromUI()
        {
            try
            {
                if (_nMaxAmp == null) return;
                // This sets a static on Selector, so the new cap applies to every later Selector
                // call and not only to this panel's run.
                Selector.MaxAmpHard = (double)_nMaxAmp.Value;
                // The config is saved only when the value changed by more than 0.001, which avoids
                // a write on every run.
                if (Math.Abs(_cfg.TailMaxAmp - Selector.MaxAmpHard) > 0.001)
                {
                    _cfg.TailMaxAmp = Selector.MaxAmpHard;
                    try { _cfg.Save(); } catch { }
                }
            }
            catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ScanPanel.PullAmpFromUI", ex); }
        }

        /// <summary>
        /// 尾盘买点判定（14:50 自动跑，也可随时手动点【尾盘判定】）。
        /// 观察池为空时先补齐历史库、现场把池搭起来，再逐只判定高分 / 中等 / 低分；
        /// 有高分票时通过 TailAlert 提醒。只给结论不下单。
        /// </summary>
        public void RunTailJudge()
        {
            if (!Unlocked) return;   // 未授权不扫描
            if (_busy) return;
            // Called on the calling thread before the worker starts, so the control value is read
            // outside the background thread.
            PullAmpFromUI();
            _busy = true;
            SetButtons(false);
            var th = new Thread(() =>
            {
                try
            {
                // The pool is copied into a local. If it is null or empty, a new pool is built
                // quietly (no progress callback) and stored back into _tailWatch for later runs.
                var watch = _tailWatch;
                if (watch == null || watch.Count == 0)
                {
                    Post("观察池为空，先执行【9:25 竞价选股】...");
                    PrepareHistory(p => Post(p));
                    var pool = Selector.BuildTailPool(WarmMinute, 150, null);
                    watch = Selector.PickNShape(pool, null, 60);
                    _tailWatch = watch;
                }
                Post(string.Format("{0} 尾盘判定: 分析 {1} 只 ...", NowHHmm(), watch.Count));
                // n is the count PickTailBuy reports. It is used only in the message when there
                // are no high-score picks, while hi, mid and low come from each item's BuyVerdict.
                int n = Selector.PickTailBuy(watch, p => Post(p));
                FetchTailFund(watch);   // ★ 尾盘判定完把资金列补齐
                int hi = 0, mid = 0, low = 0;
                var hiList = new List<Pick>();
                foreach (var it in watch)
                {
                    // Anything other than 高分 or 中等, including an empty verdict, counts as low, so
                    // hi + mid + low always equals watch.Count.
                    if (it.BuyVerdict == "高分") { hi++; hiList.Add(it); }
                    else if (it.BuyVerdict == "中等") mid++;
                    else low++;
                }
                _lastTailRun = DateTime.Now;   // 记下本次尾盘判定时刻
                ShowTail(watch, string.Format("{0} 尾盘判定完成 · 高分 {1} · 中等 {2} · 低分 {3}", NowHHmm(), hi, mid, low));
                if (hi > 0)
                {
                    // ★ 有高分票时除了状态栏，还把完整名单交给 TailAlert 提醒
                    string names = "";
                    // The status line names at most five picks. Example: seven high picks give
                    // five names followed by "…", while the alert below lists all seven.
                    for (int i = 0; i < hiList.Count && i < 5; i++) { if (i > 0) names += "、"; names += hiList[i].Name + " " + hiList[i].BuyScore + "分·止损" + hiList[i].StopPrice.ToString("F2"); }
                    if (hiList.Count > 5) names += "…";
                    Post(string.Format("尾盘判定完成：高分 {0} 只（{1}）· 中等 {2} · 低分 {3} —— 完整止损/目标见【尾盘低吸】表", hi, names, mid, low));
                    var msg = new System.Text.StringBuilder();
                    msg.Append("14:50 尾盘低吸 · 高分 ").Append(hi).Append(" 只（可低吸）")
                       .Append("，止损-").Append(Selector.StopLossPct.ToString("F0")).Append("% / 持有").Append(Selector.TailHoldDays).Append("日")
                       .Append("：").AppendLine();
                    for (int i = 0; i < hiList.Count; i++)
                    {
                        var p = hiList[i];
                        msg.Append(p.Name).Append("（").Append(p.Code).Append("） ")
                           .Append(p.BuyScore).Append("分 · 现价").Append(p.Price.ToString("F2"))
                           .Append(" · 止损").Append(p.StopText)
                           .Append(" · 目标").Append(p.TargetText)
                           .AppendLine();
                    }
                    msg.Append("—— 详细买入理由与当日低点见【尾盘低吸】页。");
                    // The alert is raised only when a handler is attached. Its exceptions are
                    // logged so they cannot reach the outer catch and be reported as a judging
                    // error.
                    try { if (TailAlert != null) TailAlert(msg.ToString(), true); } catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ScanPanel.TailAlert", ex); }
                }
                else
                {
                    Post(string.Format("尾盘判定完成：高分 {0} 只，中等 {1} 只，低分 {2} 只（分析 {3} 只）", hi, mid, low, n));
                }
            }
            catch (Exception ex) { Post("尾盘判定出错: " + ex.Message); }
            finally { _busy = false; SetButtons(true); }
            }) { IsBackground = true };
            th.Start();
        }

        /// <summary>扫描，不按最终竞价重算竞价分。</summary>
        public void RunScan(bool fullMood) { RunScan(fullMood, false); }

        /// <summary>
        /// 准备最近 15 个交易日的涨停历史库：先补历史库；仍有缺口时，
        /// 再按日 K 给历史库里的票和缠论监控里的票补齐。
        /// </summary>
        private void PrepareHistory(Action<string> progress)
        {
            progress("正在准备涨停历史库 ...");
            // The cache path is set before Load, so the history is always read from and written to
            // the app's base directory.
            Scan.ZtHistory.CachePath = System.IO.Path.Combine(AppConfig.BaseDir(), "zt_history.csv");
            Scan.ZtHistory.Load();

            var recent = Scan.ZtHistory.RecentTradingDays(WarmMinute);
            int coveredBefore = Scan.ZtHistory.CoveredDays(WarmMinute);
            // Example: if RecentTradingDays returns 15 days and 12 are covered, Backfill runs. If
            // coverage is still below 15 afterwards, the daily-K fallback below runs.
            if (coveredBefore < recent.Count)
            {
                progress(string.Format("涨停历史库只覆盖了最近 15 个交易日中的 {0} 天, 正在补齐 ...", coveredBefore));
                // Backfill exceptions are swallowed so the coverage is re-measured and the K-line
                // fallback still gets a chance.
                try { Scan.ZtHistory.Backfill(WarmMinute, progress); }
                catch { }
                int coveredAfter = Scan.ZtHistory.CoveredDays(WarmMinute);
                if (coveredAfter < recent.Count)
                {
                    var historyCodes = Scan.ZtHistory.AllCodes();
                    try
                    {
                        // The lock on _cfg guards the read of Items from this background thread.
                        // Watch codes that are already in the history set are not added twice.
                        lock (_cfg)
                        {
                            for (int i = 0; i < _cfg.Items.Count; i++)
                            {
                                string code = _cfg.Items[i].Code;
                                if (!string.IsNullOrEmpty(code) && !historyCodes.Contains(code))
                                    historyCodes.Add(code);
                            }
                        }
                    }
                    catch { /* 取监控名单失败时，只用历史库里的票 */ }
                    // With no history codes and no watch codes there is nothing to fill from, so
                    // the K-line backfill is skipped. The value 30 is passed as it stands.
                    if (historyCodes.Count > 0)
                        Scan.ZtHistory.BackfillFromKline(historyCodes, 30, progress);
                }
            }
        }
    }
}
