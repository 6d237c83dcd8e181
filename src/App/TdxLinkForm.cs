/*
 * Settings dialog that ties the app to a Tdx install directory. It checks and corrects that
 * directory, writes the monitor's recent buy and sell signals into two block files, and can fire a
 * test jump. The directory can come from typing, a folder browser, a scan of all disks or the
 * running process list, and every change of the text box re-runs RefreshCheck. Collect, Write and
 * WriteNow are static so they can run without the form: Collect turns monitor results into code
 * lists and the other two write them. Options go back into the shared AppConfig on closing, on
 * writing and on saving.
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

namespace ChanAlert.App
{
    /// <summary>通达信联动：设置通达信目录、试跳到指定股票，并把买点/卖点写成板块文件。</summary>
    public class TdxLinkForm : Form
    {
        /// <summary>
        /// Shared configuration object: SaveOptions copies the form's fields into it, and the
        /// static writers read it.
        /// </summary>
        readonly AppConfig _cfg;
        readonly ChanMonitor _mon;
        readonly TextBox _tbDir, _tbBuy, _tbSell;
        readonly CheckBox _cbRegister, _cbAuto, _cbAutoImport, _cbRealKey;
        /// <summary>
        /// Read-only, append-only log box that the write, diagnose and test-jump actions all report
        /// into.
        /// </summary>
        readonly TextBox _log;
        readonly Label _lblChk;   // 选中的目录检得对不对

        /// <summary>
        /// Builds every control top to bottom by hand, advancing the running vertical cursor y
        /// after each row; the log box comes last and its height sets the final client size.
        /// </summary>
        public TdxLinkForm(AppConfig cfg, ChanMonitor mon)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _cfg = cfg; _mon = mon;
            Text = "通达信联动";
            Width = 700;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();

            int y = 14;
            var box = new Panel
            {
                Left = 14,
                Top = y,
                Width = 660,
                Height = 92,
                BackColor = Color.FromArgb(255, 249, 226),
                BorderStyle = BorderStyle.FixedSingle
            };
            // Paints a narrow accent strip down the left edge of the explanation panel; the brush
            // is disposed after each paint.
            box.Paint += delegate (object ps, PaintEventArgs pe)
            {
                using (var side = new SolidBrush(Color.FromArgb(232, 138, 20)))
                    pe.Graphics.FillRectangle(side, 0, 0, 4, box.Height);
            };
            var explain = new Label
            {
                Left = 12,
                Top = 8,
                Width = 638,
                Height = 76,
                Text = "这里填【通达信装在哪个文件夹】，也可以直接识别正在运行的通达信：\r\n" +
                       "  ① 先打开你平时使用的通达信，再点下面【识别已打开】；也可以点【浏览…】手工选择\r\n" +
                       "  ② 勾选【自动同步通达信自选股】，以后每 5 秒自动检查新增和删除\r\n" +
                       "  ③ 天枢信号写回通达信仍用【立即写入信号板块】，会生成【缠买点】【缠卖点】\r\n" +
                       "同步规则：以通达信为准；通达信新增/删除，天枢跟随。天枢独立添加的股票不会被误删。"
            };
            box.Controls.Add(explain);
            Controls.Add(box);
            // The 104-pixel step is the panel height of 92 plus a 12-pixel gap.
            y += 104;

            var l1 = new Label { Text = "通达信目录", Left = 14, Top = y + 3, Width = 90 };
            Controls.Add(l1);
            _tbDir = new TextBox { Left = 108, Top = y, Width = 280, Text = _cfg.TdxDir };
            // Hooked before _lblChk exists, which is why RefreshCheck guards against a null label;
            // any later assignment to _tbDir.Text, including those in AutoFind, FindRunning and
            // PickDir, re-runs the check.
            _tbDir.TextChanged += delegate { RefreshCheck(); };
            Controls.Add(_tbDir);
            var bb = new Button { Text = "浏览…", Left = 394, Top = y - 1, Width = 68, Height = 24 };
            bb.Click += delegate { PickDir(); };
            Controls.Add(bb);
            var bf = new Button { Text = "识别已打开", Left = 468, Top = y - 1, Width = 96, Height = 24 };
            bf.Click += delegate { FindRunning(); };
            Controls.Add(bf);
            var bs = new Button { Text = "全盘查找", Left = 570, Top = y - 1, Width = 82, Height = 24 };
            bs.Click += delegate { AutoFind(); };
            Controls.Add(bs);
            y += 28;

            _lblChk = new Label { Left = 108, Top = y, Width = 560, Height = 18 };
            Controls.Add(_lblChk);
            y += 26;
            // Runs once by hand because setting Text in the initializer above happened before the
            // TextChanged handler was attached.
            RefreshCheck();

            var l2 = new Label { Text = "买点板块名", Left = 14, Top = y + 3, Width = 90 };
            Controls.Add(l2);
            _tbBuy = new TextBox { Left = 108, Top = y, Width = 180, Text = _cfg.TdxBuyBlock };
            Controls.Add(_tbBuy);
            var l3 = new Label { Text = "卖点板块名", Left = 300, Top = y + 3, Width = 90 };
            Controls.Add(l3);
            _tbSell = new TextBox { Left = 392, Top = y, Width = 180, Text = _cfg.TdxSellBlock };
            Controls.Add(_tbSell);
            y += 32;

            _cbRegister = new CheckBox { Text = "同时把板块名登记到通达信板块列表（会先备份 blocknew.cfg）", Left = 108, Top = y, Width = 560, Height = 22, Checked = true };
            Controls.Add(_cbRegister);
            y += 26;
            _cbAuto = new CheckBox { Text = "每次刷新后自动写入（每分钟最多一次）", Left = 108, Top = y, Width = 560, Height = 22, Checked = _cfg.TdxAutoWrite };
            Controls.Add(_cbAuto);
            y += 26;
            _cbAutoImport = new CheckBox { Text = "自动同步通达信自选股到天枢监控（每 5 秒，新增/删除都跟随）", Left = 108, Top = y, Width = 560, Height = 22, Checked = _cfg.TdxAutoImport };
            Controls.Add(_cbAutoImport);
            y += 22;
            // The status text is a static value on MainForm; this dialog only shows it, and the
            // timer set up below refreshes it.
            _lblSync = new Label { Left = 128, Top = y, Width = 530, Height = 20, ForeColor = Color.Gray, Text = "同步状态：" + MainForm.TdxSyncLast };
            Controls.Add(_lblSync);
            y += 24;
            _cbRealKey = new CheckBox { Text = "广播协议不灵时勾这个：跳过广播，改用模拟按键", Left = 108, Top = y, Width = 560, Height = 22, Checked = _cfg.TdxNoBroadcast };
            Controls.Add(_cbRealKey);
            y += 30;

            var b1 = new Button { Text = "立即写入信号板块", Left = 108, Top = y, Width = 150, Height = 30 };
            b1.Click += delegate { DoWrite(); };
            Controls.Add(b1);
            var b2 = new Button { Text = "打开板块目录", Left = 268, Top = y, Width = 120, Height = 30 };
            b2.Click += delegate
            {
                // The block folder path is built from the raw text box, not from the corrected
                // directory; any launch failure is silently ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", TdxBlockWriter.BlockNewDir(_tbDir.Text)); }
                catch { }
            };
            Controls.Add(b2);
            var bd = new Button { Text = "诊断联动", Left = 396, Top = y, Width = 100, Height = 30 };
            bd.Click += delegate
            {
                // Diagnostic output is bracketed by a timestamped header and a blank line so that
                // repeated runs stay apart in the log.
                _log.AppendText("\r\n---- 联动诊断 " + DateTime.Now.ToString("HH:mm:ss") + " ----\r\n");
                try { _log.AppendText(TdxActivator.Diag()); }
                catch (Exception ex) { _log.AppendText("诊断失败：" + ex.Message + "\r\n"); }
                _log.AppendText("\r\n");
            };
            Controls.Add(bd);
            // DialogResult OK makes this button close the dialog; options are still saved because
            // FormClosing handles every way of closing.
            var b4 = new Button { Text = "关闭", Left = 560, Top = y, Width = 100, Height = 30, DialogResult = DialogResult.OK };
            Controls.Add(b4);
            y += 40;

            var b3 = new Button { Text = "试跳 600519", Left = 108, Top = y, Width = 150, Height = 30 };
            b3.Click += delegate { DoTry(); };
            Controls.Add(b3);
            var l4 = new Label { ForeColor = Color.Gray, Left = 268, Top = y + 7, Width = 420, Height = 22, Text = "真的跳一次票（通达信会被切到前台），每一步的流水打在下面" };
            Controls.Add(l4);
            y += 36;

            var note = new Label
            {
                Left = 14,
                Top = y,
                Width = 660,
                Height = 42,
                ForeColor = Color.Gray,
                Text = "说明：本工具只写入自己创建的两个板块文件，不会改动你原有的自选股和其它板块。\r\n" +
                       "在通达信里按「板块」或输入板块名即可看到这批股票（通达信需要重新读取板块，通常切换一次板块列表即可）。"
            };
            Controls.Add(note);
            y += 46;

            _log = new TextBox { Left = 14, Top = y, Width = 660, Height = 160, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, BackColor = Color.FromArgb(250, 250, 252), Font = new Font("Consolas", 9f) };
            Controls.Add(_log);

            // Enter presses the close button.
            AcceptButton = b4;
            // Polls once a second because the sync status is only a static string with no change
            // event.
            _syncStatusTimer = new System.Windows.Forms.Timer { Interval = 1000 };   // 每秒刷新同步状态
            _syncStatusTimer.Tick += delegate
            {
                if (_lblSync != null) _lblSync.Text = "同步状态：" + MainForm.TdxSyncLast;
            };
            _syncStatusTimer.Start();
            // Stops the poll timer and then persists every option, so closing by any route keeps
            // the edits.
            FormClosing += delegate
            {
                try { if (_syncStatusTimer != null) _syncStatusTimer.Stop(); } catch { }
                SaveOptions();
            };
            // 160 is the log box height and 16 a bottom margin under it.
            ClientSize = new Size(700, y + 160 + 16);
        }

        /// <summary>把用户挑的目录纠正到真正有 T0002 的那一层。
        /// 先向上最多找三层，再向下找两层（直接子目录及其子目录）。
        /// 返回 null 表示确实找不到。</summary>
        static string CorrectDir(string p)
        {
            // Empty or null input gives null, and the callers treat null as 'not found'.
            if (string.IsNullOrEmpty(p)) return null;
            try
            {
                // A path that already qualifies is returned unchanged, so a correct choice never
                // moves.
                if (TdxImport.IsTdxDir(p)) return p;
                // 向上：选到了 D:\new_tdx\T0002 或 D:\ ？
                string up = p;
                // Walks at most three parents; for example, from a path one level below the
                // install directory the first parent already matches. The walk stops early at a
                // drive root.
                for (int i = 0; i < 3; i++)
                {
                    var par = Directory.GetParent(up);
                    if (par == null) break;
                    up = par.FullName;
                    if (TdxImport.IsTdxDir(up)) return up;
                }
                // 向下：选到了 D:\ 或 C:\Program Files ？
                int n = 0;
                // Scans children only when no parent matched. It gives up after 300 first-level
                // folders so that a huge folder such as a drive root stays quick.
                foreach (var d in Directory.GetDirectories(p))
                {
                    if (++n > 300) break;
                    if (TdxImport.IsTdxDir(d)) return d;
                    try
                    {
                        // An unreadable child folder only skips that branch; the catch keeps the
                        // scan of its siblings going.
                        foreach (var g in Directory.GetDirectories(d))   // 再下一层：new_tdx\T0002
                            if (TdxImport.IsTdxDir(g)) return g;
                    }
                    catch { }
                }
            }
            catch { }
            // Reached when nothing matched or an outer call threw, for example on a missing path
            // or denied access.
            return null;
        }

        /// <summary>实时显示目录有没有认出来。</summary>
        void RefreshCheck()
        {
            // Returns early if the label is not created yet.
            if (_lblChk == null) return;
            string p = (_tbDir.Text ?? "").Trim();
            if (p.Length == 0)
            {
                _lblChk.Text = "（还没填 —— 点右边的【自动查找】让程序替你找，或点【浏览…】自己挑）";
                _lblChk.ForeColor = Color.Gray;
                return;
            }
            // The checks run in order: empty, missing, exact match, correctable, not found. Each
            // one sets both the text and the colour, then returns.
            if (!Directory.Exists(p))
            {
                _lblChk.Text = "× 这个文件夹不存在 —— 路径可能抄漏了，或者装在别的盘";
                _lblChk.ForeColor = Color.FromArgb(190, 40, 40);
                return;
            }
            if (TdxImport.IsTdxDir(p))
            {
                _lblChk.Text = "√ 认到了 —— 里面有 T0002，板块写得进去";
                _lblChk.ForeColor = Color.FromArgb(20, 120, 50);
                return;
            }
            // 没认出来：自己往上/下找。常见误填："D:" 或 "D:\" 或 ".../T0002"
            string fix = CorrectDir(p);
            // The suggestion is only shown; the text box keeps what was typed. SaveOptions applies
            // the same correction when the options are saved.
            if (fix != null)
            {
                _lblChk.Text = "! 这一层不是通达信目录，真正的位置应该在：" + fix;
                _lblChk.ForeColor = Color.FromArgb(200, 110, 0);
                return;
            }
            _lblChk.Text = "× 这层及上下两层都找不到 T0002 —— 多半选错文件夹了（不是通达信那个）";
            _lblChk.ForeColor = Color.FromArgb(190, 40, 40);
        }

        /// <summary>全盘找通达信目录：只找到一个就直接填上，找到多个再问。</summary>
        void AutoFind()
        {
            // The disk scan runs on the UI thread, so the label and the wait cursor are the only
            // progress feedback.
            _lblChk.Text = "正在扫描这台电脑上的所有磁盘…";
            _lblChk.ForeColor = Color.Gray;
            var c0 = Cursor;
            Cursor = Cursors.WaitCursor;
            // Pumps pending messages so the new label text and cursor are painted before the
            // blocking scan starts.
            Application.DoEvents();
            List<string> found = null;
            // A scan exception is logged and then treated the same as finding nothing.
            try { found = TdxImport.FindTdxDirs(10); }
            catch (Exception ex) { found = null; _log.AppendText("× 扫描出错：" + ex.Message + "\r\n"); }
            Cursor = c0;

            // RefreshCheck after the message replaces the 'scanning' text with the real state of
            // the current path.
            if (found == null || found.Count == 0)
            {
                MessageBox.Show(this,
                    "没扫到通达信目录。\r\n\r\n" +
                    "这台电脑上可能\r\n" +
                    "  · 压根没装通达信（只装了同花顺/东财）\r\n" +
                    "  · 装在移动硬盘/U盘上，扫描时没插着\r\n" +
                    "  · 装在很深的目录里（超过四层）\r\n\r\n" +
                    "那就用【浏览…】手工挑一下。",
                    "没找到", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshCheck();
                return;
            }
            // With exactly one hit it is used directly; with more, the user chooses, and
            // cancelling restores the label through RefreshCheck.
            string pick = found[0];
            if (found.Count > 1)
            {
                using (var dlg = new DirPickForm(found))
                    if (dlg.ShowDialog(this) == DialogResult.OK) pick = dlg.Picked; else { RefreshCheck(); return; }
            }
            // Assigning the text fires TextChanged, which re-runs RefreshCheck on the new path.
            if (pick != null) _tbDir.Text = pick;
        }

        /// <summary>识别正在运行的通达信 exe，不再扫盘。</summary>
        void FindRunning()
        {
            // Unlike AutoFind, any exception here is swallowed without a log line.
            List<string> found = null;
            try { found = TdxImport.FindRunningTdxDirs(); }
            catch { found = null; }
            if (found == null || found.Count == 0)
            {
                MessageBox.Show(this,
                    "没有识别到正在运行的通达信。\r\n\r\n请先登录并打开通达信主界面，再点一次；也可以用【浏览…】选择目录。",
                    "识别已打开的通达信", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A cancelled picker leaves both the text box and the label unchanged.
            string pick = found[0];
            if (found.Count > 1)
            {
                using (var dlg = new DirPickForm(found))
                    if (dlg.ShowDialog(this) == DialogResult.OK) pick = dlg.Picked; else return;
            }
            if (!string.IsNullOrEmpty(pick))
            {
                // Setting the text first runs RefreshCheck through TextChanged; the next two lines
                // then overwrite that label with the running-process message.
                _tbDir.Text = pick;
                _lblChk.Text = "√ 已从正在运行的通达信识别到：" + pick;
                _lblChk.ForeColor = Color.FromArgb(20, 120, 50);
            }
        }

        /// <summary>
        /// Shows a folder browser and runs the choice through CorrectDir. Only a path CorrectDir
        /// cannot fix needs a Yes from the user.
        /// </summary>
        void PickDir()
        {
            var d = new FolderBrowserDialog { Description = "点到【通达信】那个文件夹（里面有 T0002 的那层），选好直接确定" };
            // Starts the browser at the current path only if that path exists.
            if (Directory.Exists(_tbDir.Text)) d.SelectedPath = _tbDir.Text;
            if (d.ShowDialog(this) != DialogResult.OK) return;

            string picked = d.SelectedPath;
            // The correction can move the choice up or down, so the stored path may differ from
            // what was clicked.
            string fix = CorrectDir(picked);
            if (fix == null)
            {
                // 一个 T0002 都看不到——十有八九真的选错了。不静默放行，让人看见。
                if (MessageBox.Show(this,
                        "\"" + picked + "\" 里看不到 T0002\\blocknew。\r\n\r\n" +
                        "通达信真正的安装目录通常在它的【上一层】或【下一层】。\r\n" +
                        "仍然使用这个目录吗？",
                        "这一层可能不对", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    RefreshCheck();
                    return;
                }
                // Yes keeps the uncorrected path exactly as picked.
                _tbDir.Text = picked;
                return;
            }
            _tbDir.Text = fix;
            // The case-insensitive compare matches Windows paths, so a change in letter case alone
            // is not reported as a correction.
            if (!fix.Equals(picked, StringComparison.OrdinalIgnoreCase))
            {
                _lblChk.Text = "· 你选的是 " + picked + "，已自动纠正到 " + fix;
                _lblChk.ForeColor = Color.FromArgb(20, 120, 50);
            }
        }

        /// <summary>买卖点结果 → 过滤成两个板块的成员。</summary>
        public static void Collect(ChanMonitor mon, AppConfig cfg, bool buy, out List<string> majorCodes, out List<string> divCodes)
        {
            // Both lists are created fresh even when the monitor has nothing, so callers never get
            // null.
            majorCodes = new List<string>();
            divCodes = new List<string>();
            // Only the periods in cfg.ActivePeriods() are scanned; a code counts if any one of
            // them has a qualifying signal.
            var periods = cfg.ActivePeriods();
            foreach (var st in mon.Snapshot())
            {
                bool major = false, div = false;
                foreach (var p in periods)
                {
                    ChanResult r;
                    // Periods with no result or with an empty bar list are skipped, which also
                    // keeps last from becoming -1.
                    if (!st.Results.TryGetValue(p, out r) || r.Bars.Count == 0) continue;
                    int last = r.Bars.Count - 1;
                    // Walks signals from newest to oldest so the age check below can stop the loop
                    // early.
                    for (int i = r.Signals.Count - 1; i >= 0; i--)
                    {
                        Signal s = r.Signals[i];
                        // A signal whose time is not among the bars (index < 0) is skipped, not
                        // treated as old.
                        int bi = r.IndexOfBar(s.Time);
                        if (bi < 0) continue;
                        // The break assumes signals are in time order. With 100 bars (last = 99)
                        // and AlertWithinBars = 5, a signal on bar 94 (age 5) counts but one on
                        // bar 93 (age 6) ends the scan.
                        if (last - bi > cfg.AlertWithinBars) break;      // 太老了不算
                        // Only signals whose direction matches the requested buy flag go on to the
                        // type test.
                        if (Signal.IsBuy(s.Kind) != buy) continue;
                        // The three numbered buy and sell kinds count as major, the two divergence
                        // kinds as div; any other kind sets neither flag.
                        if (s.Kind == SignalKind.Buy1 || s.Kind == SignalKind.Buy2 || s.Kind == SignalKind.Buy3
                            || s.Kind == SignalKind.Sell1 || s.Kind == SignalKind.Sell2 || s.Kind == SignalKind.Sell3) major = true;
                        else if (s.Kind == SignalKind.BottomDiv || s.Kind == SignalKind.TopDiv) div = true;
                    }
                }
                // The Contains checks keep each code once, in the order Snapshot returns the
                // items.
                if (major && !majorCodes.Contains(st.Item.Code)) majorCodes.Add(st.Item.Code);
                if (div && !divCodes.Contains(st.Item.Code)) divCodes.Add(st.Item.Code);
            }
        }

        /// <summary>
        /// Collects both directions, merges each direction's major and divergence codes, writes the
        /// block files and registers their names. It returns a multi-line log instead of throwing.
        /// </summary>
        public static string Write(ChanMonitor mon, AppConfig cfg)
        {
            var log = new StringBuilder();
            // An invalid directory returns before anything is collected or written.
            if (string.IsNullOrEmpty(cfg.TdxDir) || !Directory.Exists(cfg.TdxDir))
            {
                log.AppendLine("× 通达信目录无效：" + cfg.TdxDir);
                return log.ToString();
            }
            List<string> buyMajor, buyDiv, sellMajor, sellDiv;
            // Collect runs twice, once per direction, on the same snapshot-based inputs.
            Collect(mon, cfg, true, out buyMajor, out buyDiv);
            Collect(mon, cfg, false, out sellMajor, out sellDiv);
            // 两个板块都包含买卖点和背离点。
            var buyAll = new List<string>(buyMajor);
            // The merged list keeps the major codes first and appends only the divergence codes
            // not already present; for example, major [A, B] plus div [B, C] gives [A, B, C].
            foreach (var c in buyDiv) if (!buyAll.Contains(c)) buyAll.Add(c);
            var sellAll = new List<string>(sellMajor);
            foreach (var c in sellDiv) if (!sellAll.Contains(c)) sellAll.Add(c);
            log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  买入方向 " + buyAll.Count + " 只（其中一/二/三类买卖点 " + buyMajor.Count + " 只）");
            log.AppendLine("          卖出方向 " + sellAll.Count + " 只（其中一/二/三类买卖点 " + sellMajor.Count + " 只）");
            try
            {
                // 板块文件名：改成天枢专用名，避免和通达信已有板块合并混淆
                string buyFile = SafeKey(cfg.TdxBuyBlock, "CHANBUY");
                // The file keys come from SafeKey, so a block name made only of non-ASCII
                // characters falls back to CHANBUY or CHANSELL.
                string sellFile = SafeKey(cfg.TdxSellBlock, "CHANSELL");
                // 买点板块名不为 null 时写买点板块；卖点板块总是写
                if (cfg.TdxBuyBlock != null)
                {
                    // The buy file is written only when the buy block name is not null; the sell
                    // file below is always written.
                    TdxBlockWriter.WriteBlockFile(cfg.TdxDir, buyFile, buyAll);
                    log.AppendLine("√ 已写入 " + buyFile + ".blk  (" + buyAll.Count + " 只)");
                }
                // Exceptions from writing or registering are caught below and become a single
                // failure line in the log.
                TdxBlockWriter.WriteBlockFile(cfg.TdxDir, sellFile, sellAll);
                log.AppendLine("√ 已写入 " + sellFile + ".blk  (" + sellAll.Count + " 只)");
                // RegisterBlock returns a file key; a result different from the key passed in is
                // reported as an existing block being reused.
                string bReg = TdxBlockWriter.RegisterBlock(cfg.TdxDir, cfg.TdxBuyBlock, buyFile);
                string sReg = TdxBlockWriter.RegisterBlock(cfg.TdxDir, cfg.TdxSellBlock, sellFile);
                // If either direction comes back with a different key, the shared 'reused' message
                // is logged instead of the 'registered' one.
                if (!bReg.Equals(buyFile, StringComparison.OrdinalIgnoreCase) ||
                    !sReg.Equals(sellFile, StringComparison.OrdinalIgnoreCase))
                    log.AppendLine("· 通达信中已存在同名板块，已复用现有板块文件（未新建）。");
                else
                    log.AppendLine("√ 板块名已登记（原 blocknew.cfg 已备份为 .TianShuQuant.bak）");
            }
            catch (Exception ex) { log.AppendLine("× 写入失败：" + ex.Message); }
            // The log is returned whether writing succeeded or not; callers append it to their own
            // output.
            return log.ToString();
        }

        /// <summary>非 UI 入口：按当前配置算买卖点并写入通达信板块文件。</summary>
        public static string WriteNow(AppConfig cfg, ChanMonitor mon)
        {
            // Same pipeline as Write, but both files are always written and registered, and the
            // result is a single summary line instead of a log.
            try
            {
                // Null arguments and an invalid directory give a message rather than an exception,
                // and everything after them sits inside the catch.
                if (cfg == null || mon == null) return "参数为空";
                if (string.IsNullOrEmpty(cfg.TdxDir) || !Directory.Exists(cfg.TdxDir))
                    return "通达信目录无效: " + cfg.TdxDir;
                List<string> buyMajor, buyDiv, sellMajor, sellDiv;
                Collect(mon, cfg, true, out buyMajor, out buyDiv);
                Collect(mon, cfg, false, out sellMajor, out sellDiv);
                var buyAll = new List<string>(buyMajor);
                foreach (var c in buyDiv) if (!buyAll.Contains(c)) buyAll.Add(c);
                var sellAll = new List<string>(sellMajor);
                foreach (var c in sellDiv) if (!sellAll.Contains(c)) sellAll.Add(c);
                string buyFile = SafeKey(cfg.TdxBuyBlock, "CHANBUY");
                string sellFile = SafeKey(cfg.TdxSellBlock, "CHANSELL");
                // Unlike Write, this writes the buy file even when TdxBuyBlock is null; SafeKey
                // then falls back to CHANBUY.
                TdxBlockWriter.WriteBlockFile(cfg.TdxDir, buyFile, buyAll);
                TdxBlockWriter.WriteBlockFile(cfg.TdxDir, sellFile, sellAll);
                TdxBlockWriter.RegisterBlock(cfg.TdxDir, cfg.TdxBuyBlock, buyFile);
                TdxBlockWriter.RegisterBlock(cfg.TdxDir, cfg.TdxSellBlock, sellFile);
                // The summary names the .blk files by the same keys used to write them.
                return "已写回通达信: 买 " + buyAll.Count + " 只 / 卖 " + sellAll.Count + " 只  (" + buyFile + ".blk / " + sellFile + ".blk)";
            }
            catch (Exception ex) { return "写回失败: " + ex.Message; }
        }

        /// <summary>
        /// Reduces a block name to a file key by keeping only ASCII letters and digits. For
        /// example, 'Buy 1' becomes 'Buy1', while a name with no such characters yields the
        /// fallback.
        /// </summary>
        static string SafeKey(string name, string fallback)
        {
            // Null or empty names take the fallback without scanning.
            if (string.IsNullOrEmpty(name)) return fallback;
            var sb = new StringBuilder();
            foreach (char c in name)
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            // After the filter no whitespace can remain, so an empty result is what sends the
            // fallback.
            string s = sb.ToString().Trim();
            return s.Length == 0 ? fallback : s;
        }

        /// <summary>
        /// Saves the options first, then either writes the files alone or runs the full Write with
        /// registration, depending on the register checkbox.
        /// </summary>
        void DoWrite()
        {
            // SaveOptions must run first because both paths read the directory and block names
            // from _cfg, not from the text boxes.
            SaveOptions();
            // With registration off, no directory check is made here; any error from writing ends
            // in the catch and is logged.
            if (!_cbRegister.Checked)
            {
                // 不登记板块名 → 只写文件，不改 blocknew.cfg。板块文件名仍是天枢专用名（CHANBUY/CHANSELL）。
                try
                {
                    List<string> buyMajor, buyDiv, sellMajor, sellDiv;
                    Collect(_mon, _cfg, true, out buyMajor, out buyDiv);
                    Collect(_mon, _cfg, false, out sellMajor, out sellDiv);
                    var buyAll = new List<string>(buyMajor);
                    foreach (var c in buyDiv) if (!buyAll.Contains(c)) buyAll.Add(c);
                    var sellAll = new List<string>(sellMajor);
                    foreach (var c in sellDiv) if (!sellAll.Contains(c)) sellAll.Add(c);
                    // Both files are written here whatever the buy block name is, which differs
                    // from Write's null check.
                    TdxBlockWriter.WriteBlockFile(_cfg.TdxDir, SafeKey(_cfg.TdxBuyBlock, "CHANBUY"), buyAll);
                    TdxBlockWriter.WriteBlockFile(_cfg.TdxDir, SafeKey(_cfg.TdxSellBlock, "CHANSELL"), sellAll);
                    _log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  已写入 买" + buyAll.Count + "只 / 卖" + sellAll.Count + "只（未登记板块名）\r\n");
                }
                catch (Exception ex) { _log.AppendText("× 写入失败：" + ex.Message + "\r\n"); }
                return;
            }
            // Write already ends its log with a newline; the extra one adds a blank line between
            // runs.
            _log.AppendText(Write(_mon, _cfg));
            _log.AppendText("\r\n");
        }

        /// <summary>
        /// Copies every control value into _cfg, correcting the directory first, and then saves. It
        /// runs on closing and before writing.
        /// </summary>
        void SaveOptions()
        {
            if (_cfg == null) return;
            // The null checks let this run even if the form closes before every control exists.
            string dir = _tbDir == null ? "" : _tbDir.Text.Trim();
            // 用户即使选到 D:\new_tdx\T0002，也自动纠正回 D:\new_tdx 再存。
            string fix = CorrectDir(dir);
            // When CorrectDir finds nothing, the trimmed text is stored as typed, even an empty
            // string.
            if (!string.IsNullOrEmpty(fix)) dir = fix;
            _cfg.TdxDir = dir;
            _cfg.TdxBuyBlock = _tbBuy == null ? _cfg.TdxBuyBlock : _tbBuy.Text.Trim();
            _cfg.TdxSellBlock = _tbSell == null ? _cfg.TdxSellBlock : _tbSell.Text.Trim();
            _cfg.TdxAutoWrite = _cbAuto != null && _cbAuto.Checked;
            _cfg.TdxAutoImport = _cbAutoImport != null && _cbAutoImport.Checked;
            _cfg.TdxNoBroadcast = _cbRealKey != null && _cbRealKey.Checked;
            // Hands the saved directory to TdxLocalSource as a static setting.
            TdxLocalSource.ManualDir = _cfg.TdxDir;
            // Writes the configuration out on every call, including each press of the write
            // button.
            _cfg.Save();
        }

        /// <summary>
        /// Sends a test jump to the fixed code sh600519 on a worker thread and logs the steps when
        /// it finishes.
        /// </summary>
        void DoTry()
        {
            // Only the broadcast option is copied before the jump, so the test uses the current
            // checkbox state without saving the other fields.
            _cfg.TdxNoBroadcast = _cbRealKey.Checked;
            var sb = new StringBuilder();
            _log.AppendText("\r\n---- 试跳 600519  " + DateTime.Now.ToString("HH:mm:ss") + " ----\r\n");
            // The jump runs off the UI thread so the dialog stays responsive while the target
            // window is activated; IsBackground keeps the thread from holding the process open.
            new Thread(delegate ()
            {
                string err = "";
                // A thrown exception becomes an error string, so the UI callback always runs with
                // some result.
                try { err = TdxActivator.Jump(_cfg, "sh600519", sb); }
                catch (Exception ex) { err = "试跳出错：" + ex.Message; }
                try
                {
                    // Results go back to the UI thread through BeginInvoke; the outer try swallows
                    // the failure if the form's handle is already gone.
                    this.BeginInvoke(new Action(delegate
                    {
                        // The step log comes from the static TdxActivator.LastDiag rather than
                        // from the local builder.
                        try { _log.AppendText(TdxActivator.LastDiag); } catch { }
                        if (err.Length > 0) _log.AppendText("× " + err + "\r\n");
                        _log.AppendText("\r\n");
                    }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Small modal list picker used when a search finds more than one directory; the caller
        /// reads Picked after an OK result.
        /// </summary>
        class DirPickForm : Form
        {
            ListBox _lb;
            public string Picked;
            /// <summary>
            /// Callers open this only with two or more directories, so pre-selecting index 0 always
            /// has an item.
            /// </summary>
            public DirPickForm(List<string> dirs)
            {
                UiKit.EscClose(this);
                UiKit.ClampToScreen(this);
                Text = "选一个通达信目录";
                StartPosition = FormStartPosition.CenterParent;
                Font = new Font("Microsoft YaHei UI", 9f);
                ClientSize = new Size(620, 260);
                var l = new Label { Left = 14, Top = 12, Width = 592, Height = 34, Text = "这台电脑上找到 " + dirs.Count + " 个通达信目录，选你平时【正在用的那个】：\r\n（一般是里面日线文件最多那个；不能确定的话就挑路径最短的）" };
                Controls.Add(l);
                _lb = new ListBox { Left = 14, Top = 50, Width = 592, Height = 160 };
                foreach (var d in dirs) _lb.Items.Add(d);
                // The first entry starts selected, so pressing OK at once returns it.
                _lb.SelectedIndex = 0;
                _lb.DoubleClick += delegate { OK(); };
                Controls.Add(_lb);
                var ok = new Button { Text = "用这个", Left = 452, Top = 218, Width = 76, Height = 28 };
                ok.Click += delegate { OK(); };
                Controls.Add(ok);
                var no = new Button { Text = "取消", Left = 534, Top = 218, Width = 72, Height = 28, DialogResult = DialogResult.Cancel };
                Controls.Add(no);
                AcceptButton = ok; CancelButton = no;
            }
            /// <summary>
            /// Double-click, the OK button and Enter all come here; the cancel button closes
            /// through its own DialogResult.
            /// </summary>
            void OK() { Picked = _lb.SelectedItem as string; DialogResult = DialogResult.OK; }
        }

        /// <summary>
        /// Created in the constructor and refreshed once a second by _syncStatusTimer.
        /// </summary>
        Label _lblSync;
        /// <summary>
        /// Stopped in FormClosing so its Tick no longer updates _lblSync once the dialog is
        /// closing.
        /// </summary>
        System.Windows.Forms.Timer _syncStatusTimer;
    }
}
