/*
 * Runs the weak-to-strong (WS) scan, replays archived WS days in the same table, and exports or
 * imports the whole scan history as tab-separated text. RunWeakStrongScan first tries
 * TryWsFastJudge, which re-judges the candidates already held in _wsAll using one batch of auction
 * quotes. If that cannot run, a background thread calls WeakStrongScan.JudgeScan instead. Both
 * paths store their results in _wsAll and _wsPreAuction, and RefillWeakStrong shows them through
 * ApplyWsFilter. Replay sets _wsReplay, renames columns with SetWsHeaders, fills rows from
 * ScanHistory through FillWsFromRows, then EnrichWsPerf fills three performance columns on worker
 * threads. All status text goes through PostWs, which hops to the UI thread.
 */
namespace ChanAlert.App {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using ChanAlert.Core;
    using ChanAlert.Data;
    using ChanAlert.Scan;

    public partial class ScanPanel : UserControl {
        // ===== 导出历史 / 导入历史 =================================
        //
        // ★ 文件格式是纯文本：开头几行是 # 注释，
        //   后面每行一条记录：日期 <TAB> 类型 <TAB> 其余列。
        //
        // ★ 导入只写本地还没有的【日期 + 类型】块，
        //   已经有的整块原样跳过，绝不覆盖本机自己跑出来的结果。

        private void FillWsFromRows(List<string[]> rows) {
            // Does nothing if the table is missing; any exception is logged, never shown to the
            // user.
            if (_lvWs == null) return;
            try {
                _lvWs.BeginUpdate();
                _lvWs.Items.Clear();
                if (rows != null) {
                    for (int i = 0; i < rows.Count; i++) {
                        var r = rows[i];
                        if (r == null || r.Length == 0) continue;
                        // An archived row maps to the table like this: r[0] becomes the item text
                        // and r[1..] become subitems, with an industry column inserted third.
                        // Example: {"a","600000","name","3.2"} becomes a, 600000, name,
                        // IndustryMap.Text("600000"), 3.2.
                        var li = new ListViewItem(r[0]);
                        var rest = new List<string>();
                        for (int k = 1; k < r.Length; k++) rest.Add(r[k] == null ? "" : r[k]);
                        string firstVal = rest.Count > 0 ? rest[0] : "";
                        while (rest.Count < 2) rest.Add("");
                        rest.Insert(2, IndustryMap.Text(firstVal));
                        for (int k = 0; k < rest.Count; k++) li.SubItems.Add(rest[k]);
                        while (li.SubItems.Count < _lvWs.Columns.Count) li.SubItems.Add("");
                        // SubItems[0] is the item's own text, so this greys the first column only.
                        li.SubItems[0].ForeColor = Color.FromArgb(150, 150, 158);
                        // The Tag holds r[1], which EnrichWsPerf reads as the stock code. Rows
                        // with a single field get no Tag and are skipped there.
                        if (r.Length > 1) li.Tag = r[1];
                        _lvWs.Items.Add(li);
                    }
                }
                _lvWs.EndUpdate();
                // Re-sorts after the rebuild, because Items.Clear and Add do not keep the current
                // sort column applied.
                ListSort.Reapply(_lvWs);
            } catch (Exception ex) { ErrLog.Note("ScanPanel.FillWsFromRows", ex); }
        }

        private void ExportHistory() {
            try {
                // Exports nothing and says so when no history date exists at all.
                var dates = ScanHistory.Dates();
                if (dates == null || dates.Count == 0) {
                    MessageBox.Show(this, "还没有任何历史记录可以导出。", "导出历史",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Only these kinds are written. History stored under any other kind name is left
                // out of the file.
                var kinds = new string[] { "1进2", "2进3", "龙头", "PT", "WS", DipHistKind };
                var dlg = new SaveFileDialog();
                dlg.Title = "导出选股历史（发给别人用）";
                dlg.Filter = "天枢量化历史 (*.tsv)|*.tsv|所有文件 (*.*)|*.*";
                // The default name carries today's date, e.g. lanlero_选股历史_20240105.tsv for a run
                // on that day.
                dlg.FileName = "lanlero_选股历史_" + DateTime.Now.ToString("yyyyMMdd") + ".tsv";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                var sb = new StringBuilder();
                // Every header line starts with '#', which ImportHistory skips, so these lines can
                // change freely without breaking import.
                sb.AppendLine("# lanlero 选股历史导出 v1");
                sb.AppendLine("# 导出于 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("# 列结构: 日期 <TAB> 类型 <TAB> 其余列(各类型自己一套)");
                sb.AppendLine("# 把它发给别人，让对方点【导入历史】选这个文件即可。");
                int rows = 0;
                for (int i = 0; i < dates.Count; i++) {
                    string d = dates[i];
                    for (int k = 0; k < kinds.Length; k++) {
                        List<string[]> recs = null;
                        // If one date/kind block fails to load, it is swallowed and that block is
                        // simply absent from the file.
                        try { recs = ScanHistory.LoadRows(d, kinds[k]); } catch { }
                        if (recs == null || recs.Count == 0) continue;
                        for (int j = 0; j < recs.Count; j++) {
                            var r = recs[j]; if (r == null) continue;
                            // Each record becomes one line: date, kind, then the stored columns.
                            // Tabs and newlines inside values become spaces so the line and its
                            // column count survive the round trip.
                            sb.Append(d).Append('\t').Append(kinds[k]);
                            for (int t = 0; t < r.Length; t++) {
                                sb.Append('\t').Append(r[t] == null ? "" : r[t].Replace("\t", " ").Replace("\n", " "));
                            }
                            sb.AppendLine();
                            rows++;
                        }
                    }
                }
                // This case is reachable even when dates exist, for example when every load is
                // empty or fails. No file is written then.
                if (rows == 0) {
                    MessageBox.Show(this, "没找到可导出的记录。", "导出历史",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Writes UTF-8 without a BOM; the import reads it back with Encoding.UTF8.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(false));
                long size = 0;
                // If the size lookup fails it stays 0. The division is by integers, so 1500 bytes
                // shows as 1 KB.
                try { size = new FileInfo(dlg.FileName).Length; } catch { }
                // The day count is all history dates, including dates that contributed no rows.
                MessageBox.Show(this,
                    "导出完成。\n\n  记录 " + rows + " 条\n  覆盖 " + dates.Count + " 个交易日\n  大小 " + (size / 1024) + " KB\n\n  " + dlg.FileName +
                    "\n\n★ 把这个文件发给别人，让对方点【导入历史】选它，\n  他那边就能看到这些历史记录了。",
                    "导出历史", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                ErrLog.Note("ScanPanel.ExportHistory", ex);
                MessageBox.Show(this, "导出失败: " + ex.Message, "导出历史",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ImportHistory() {
            try {
                var dlg = new OpenFileDialog();
                dlg.Title = "导入别人的选股历史";
                dlg.Filter = "天枢量化历史 (*.tsv)|*.tsv|所有文件 (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                string[] lines = null;
                // A read failure is shown to the user and ends the import without logging.
                try { lines = File.ReadAllLines(dlg.FileName, Encoding.UTF8); }
                catch (Exception ex) {
                    MessageBox.Show(this, "读不了这个文件: " + ex.Message, "导入历史",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (lines == null || lines.Length == 0) {
                    MessageBox.Show(this, "文件是空的。", "导入历史",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 先解析成 日期+类型 -> 记录列表
                var groups = new Dictionary<string, List<string[]>>();
                int bad = 0;
                for (int i = 0; i < lines.Length; i++) {
                    string ln = lines[i];
                    // Blank lines and lines whose very first character is '#' are ignored. An
                    // indented '#' line is parsed as data and then counted as bad.
                    if (string.IsNullOrEmpty(ln) || ln[0] == '#') continue;
                    string[] tok = ln.Split('\t');
                    // A usable line needs a date, a kind and at least one data column. Anything
                    // shorter is counted in bad and reported at the end.
                    if (tok.Length < 3) { bad++; continue; }
                    string d = tok[0].Trim();
                    string kind = tok[1].Trim();
                    // The date must be at least 8 characters long and must parse with
                    // DateTime.TryParse under the current culture. The parsed value is discarded;
                    // the trimmed text itself becomes the storage key.
                    if (d.Length < 8 || kind.Length == 0) { bad++; continue; }
                    DateTime tt;
                    if (!DateTime.TryParse(d, out tt)) { bad++; continue; }   // 日期格式不对
                    // Date and kind are joined with \x01 so they can be split apart again in the
                    // save loop. Lines with the same date and kind anywhere in the file merge into
                    // one block, in file order.
                    string key = d + "\x01" + kind;
                    List<string[]> recs;
                    if (!groups.TryGetValue(key, out recs)) { recs = new List<string[]>(); groups[key] = recs; }
                    // The data columns are copied untrimmed, exactly as split.
                    var row = new string[tok.Length - 2];
                    for (int k = 2; k < tok.Length; k++) row[k - 2] = tok[k];
                    recs.Add(row);
                }
                if (groups.Count == 0) {
                    MessageBox.Show(this,
                        "这个文件里没有能识别的记录" + (bad > 0 ? "（另有 " + bad + " 行格式不对）" : "") + "。\n\n要导入的文件应该是用【导出历史】生成的。",
                        "导入历史", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Block counts and row counts are kept separately so the summary can report both.
                int added = 0, rowsAdded = 0, kept = 0, rowsKept = 0;
                foreach (var kv in groups) {
                    string[] dk = kv.Key.Split('\x01');
                    if (dk.Length != 2) continue;
                    string d = dk[0], kind = dk[1];
                    // ★ 本地已经有的块一律原样跳过 —— 不覆盖用户自己跑出来的结果
                    bool has = false;
                    // If the existence check throws, the block is treated as absent and a save is
                    // attempted.
                    try { has = ScanHistory.HasRows(d, kind); } catch { }
                    // The comparison is per whole block. If any local row exists for this date and
                    // kind, every imported row of that block is dropped; nothing merges at row
                    // level.
                    if (has) { kept++; rowsKept += kv.Value.Count; continue; }
                    try {
                        ScanHistory.SaveRows(d, kind, kv.Value);
                        added++; rowsAdded += kv.Value.Count;
                    } catch (Exception ex) {
                        ErrLog.Note("ScanPanel.ImportHistory.Save", ex);
                        // A failed save adds its rows to rowsKept but not to kept. The "skipped"
                        // row total can therefore include blocks that are counted in neither block
                        // figure.
                        rowsKept += kv.Value.Count;
                    }
                }

                MessageBox.Show(this,
                    "导入完成。\n\n  新增 " + added + " 块 / " + rowsAdded + " 条\n  跳过 " + kept + " 块 / " + rowsKept + " 条（本地已有，未覆盖）\n" +
                    (bad > 0 ? "  忽略 " + bad + " 行（格式不对）\n" : "") +
                    "\n★ 原来的记录一条都没动。\n  现在点【历史回看】就能看到导入进来的日期了。",
                    "导入历史", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                ErrLog.Note("ScanPanel.ImportHistory", ex);
                MessageBox.Show(this, "导入失败: " + ex.Message, "导入历史",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ---- 弱转强 ----
        /// <summary>切表头：这张表同时装「实时弱转强」和「回看的弱转强」，列的含义不一样，必须换名字</summary>
        private void SetWsHeaders(bool replay) {
            try {
                // Needs at least 22 columns, the same threshold EnrichWsPerf checks. Only columns
                // 4, 5, 7, 8, 9 and 10 change; every other header is shared by live and replay
                // mode.
                if (_lvWs == null || _lvWs.Columns.Count < 22) return;
                if (replay) {
                    _lvWs.Columns[4].Text = "当日开";
                    _lvWs.Columns[5].Text = "竞价%";
                    _lvWs.Columns[7].Text = "当日收";
                    _lvWs.Columns[8].Text = "当日%";
                    _lvWs.Columns[9].Text = "前日收%";
                    _lvWs.Columns[10].Text = "前日高%";
                } else {
                    _lvWs.Columns[4].Text = "今开";
                    _lvWs.Columns[5].Text = "高开%";
                    _lvWs.Columns[7].Text = "现价";
                    _lvWs.Columns[8].Text = "今日%";
                    _lvWs.Columns[9].Text = "昨天收%";
                    _lvWs.Columns[10].Text = "昨天高%";
                }
            } catch (Exception ex) { ErrLog.Note("ScanPanel.SetWsHeaders", ex); }
        }

        /// <summary>把某天弱转强扫出来的票按原列顺序铺进表格</summary>
        private void ShowWsHistory(string day) {
            try {
                if (string.IsNullOrEmpty(day)) return;
                // The day string is used as the storage key exactly as given. The dialog passes
                // the first 10 characters of the list entry.
                var rows = ScanHistory.LoadRows(day, "WS");
                if (rows == null || rows.Count == 0) {
                    MessageBox.Show(this, day + " 没有弱转强的存档。\n\n只记录【当天真的扫出结果】的那些日子 —— 空结果不存档。", "历史回看",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The order matters: the replay flag and headers are set first, then the rows.
                // EnrichWsPerf runs last because it reads the item Tags that FillWsFromRows just
                // set.
                _wsReplay = true;
                SetWsHeaders(true);
                FillWsFromRows(rows);
                SetTabTitle(_lvWs, "弱转强 · 历史 " + day + " (" + rows.Count + ")");
                PostWs("★ 历史回看：" + day + " 共 " + rows.Count + " 条（不是今天的实时结果）");
                // ★ 把表现列补上（当日高/当日收/至今）
                EnrichWsPerf(day);
            } catch (Exception ex) { ErrLog.Note("ScanPanel.ShowWsHistory", ex); }
        }

        /// <summary>回看某天的弱转强时，补上表现列</summary>
        private void EnrichWsPerf(string day) {
            try {
                // The day must parse, because the parsed DateTime is the start point handed to
                // WeakPerf.HiSince.
                DateTime d; if (!DateTime.TryParse(day, out d)) return;
                if (_lvWs == null || _lvWs.Columns.Count < 22) return;
                var jobs = new List<object[]>();
                // Items and codes are collected here on the calling thread before any worker
                // starts, so the workers never enumerate the ListView.
                foreach (ListViewItem it in _lvWs.Items) {
                    var code = it.Tag as string; if (string.IsNullOrEmpty(code)) continue;
                    jobs.Add(new object[] { it, code });
                }
                if (jobs.Count == 0) return;
                PostWs("回看补算表现列（当日高/当日收/至今）：" + jobs.Count + " 只，逐只拉日线 ...");
                // nidx is a shared cursor guarded by lk, so each job is taken exactly once. For
                // example, with 20 codes the six threads take indexes 0–19 between them, and each
                // thread exits when it sees nidx reach 20.
                int nidx = 0; var lk = new object();
                for (int w = 0; w < 6; w++) {
                    new Thread(delegate() {
                        while (true) {
                            object[] job = null;
                            lock (lk) { if (nidx >= jobs.Count) return; job = jobs[nidx]; nidx++; }
                            try {
                                // The daily-line fetch runs on the worker thread. Only the cell
                                // writes below are marshaled to the UI thread.
                                var hi = WeakPerf.HiSince((string)job[1], d);
                                Action fill = delegate() {
                                    string s; float v;
                                    if (hi.Ok) {
                                        // The ratios are scaled by 100. A D1 of 0.053 shows as
                                        // FmtPct(5.3), and 5.3f is stored in the cell Tag
                                        // alongside the text.
                                        s = WeakPerf.FmtPct(hi.D1 * 100.0); v = (float)(hi.D1 * 100.0);
                                        ((ListViewItem)job[0]).SubItems[19].Text = s; ((ListViewItem)job[0]).SubItems[19].Tag = v;
                                        s = WeakPerf.FmtPct(hi.DClose * 100.0); v = (float)(hi.DClose * 100.0);
                                        ((ListViewItem)job[0]).SubItems[20].Text = s; ((ListViewItem)job[0]).SubItems[20].Tag = v;
                                        s = WeakPerf.FmtPct(hi.ToNow * 100.0); v = (float)(hi.ToNow * 100.0);
                                        ((ListViewItem)job[0]).SubItems[21].Text = s; ((ListViewItem)job[0]).SubItems[21].Tag = v;
                                    } else {
                                        ((ListViewItem)job[0]).SubItems[19].Text = "—"; ((ListViewItem)job[0]).SubItems[19].Tag = 0f;
                                        ((ListViewItem)job[0]).SubItems[20].Text = "—"; ((ListViewItem)job[0]).SubItems[20].Tag = 0f;
                                        ((ListViewItem)job[0]).SubItems[21].Text = "—"; ((ListViewItem)job[0]).SubItems[21].Tag = 0f;
                                    }
                                };
                                // BeginInvoke queues the fill without waiting, so a worker moves
                                // on to its next job straight away. An exception from a single
                                // stock is swallowed and affects only that job.
                                if (InvokeRequired) BeginInvoke(fill); else fill();
                            } catch { }
                        }
                    }) { IsBackground = true }.Start();
                }
            } catch (Exception ex) { ErrLog.Note("ScanPanel.EnrichWsPerf", ex); }
        }

        /// <summary>按【日期】看回去：列出有弱转强存档的日子，选一天铺进表格。</summary>
        private void WeakStrongHistoryDialog() {
            try {
                var days = new List<string>();
                var all = ScanHistory.Dates();
                for (int i = 0; i < all.Count; i++) {
                    var d = all[i];
                    // A date whose check throws is left out of the list rather than aborting the
                    // dialog.
                    try { if (ScanHistory.HasRows(d, "WS")) days.Add(d); } catch { }
                }
                if (days.Count == 0) {
                    MessageBox.Show(this,
                        "还没有任何弱转强的历史存档。\n\n" +
                        "程序会在每次【扫描弱转强】出结果之后自动存档（空结果不存）。\n" +
                        "攒几天之后再来看就有东西了。", "历史回看",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                days.Reverse();   // 最近的在前

                using (var dlg = new Form())
                using (var lb = new ListBox())
                using (var okBtn = new Button())
                using (var cancelBtn = new Button()) {
                    dlg.Text = "弱转强 · 历史回看";
                    dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.MinimizeBox = false; dlg.MaximizeBox = false;
                    dlg.ClientSize = new Size(360, 340);
                    // The dialog takes the panel's font, so its text matches the panel.
                    dlg.Font = Font;

                    var lab = new Label {
                        Left = 12, Top = 10, Width = 336, Height = 34,
                        Text = "选一个日期，看那天弱转强扫出来的票："
                    };
                    dlg.Controls.Add(lab);

                    lb.Left = 12; lb.Top = 46; lb.Width = 336; lb.Height = 240;
                    // 第一行固定是「回到实时」，点它 = 把表格换回今天的判定结果
                    lb.Items.Add("★ 回到今天（实时）");
                    for (int i = 0; i < days.Count; i++) {
                        int n = 0;
                        // Each day's rows are loaded in full only to show their count. A failed
                        // load shows 0 rows.
                        try { var rs = ScanHistory.LoadRows(days[i], "WS"); n = rs == null ? 0 : rs.Count; } catch { }
                        lb.Items.Add(days[i] + "    " + n + " 条");
                    }
                    // days.Count is always above zero here because of the early return, so the
                    // first archived day (index 1) starts selected.
                    lb.SelectedIndex = days.Count > 0 ? 1 : 0;
                    dlg.Controls.Add(lb);

                    okBtn.Text = "回看"; okBtn.Left = 190; okBtn.Top = 298; okBtn.Width = 76;
                    okBtn.DialogResult = DialogResult.OK;
                    dlg.Controls.Add(okBtn);

                    cancelBtn.Text = "取消"; cancelBtn.Left = 272; cancelBtn.Top = 298; cancelBtn.Width = 76;
                    cancelBtn.DialogResult = DialogResult.Cancel;
                    dlg.Controls.Add(cancelBtn);
                    dlg.AcceptButton = okBtn; dlg.CancelButton = cancelBtn;

                    // ★ 导出/导入放在左下角，和「回看 / 取消」分开。
                    var exportBtn = new Button {
                        Text = "导出历史", Left = 12, Top = 298, Width = 84
                    };
                    // Export and import run while this dialog stays open. The day list is not
                    // rebuilt afterwards, so imported days appear only the next time the dialog
                    // opens.
                    exportBtn.Click += delegate { ExportHistory(); };
                    dlg.Controls.Add(exportBtn);

                    var importBtn = new Button {
                        Text = "导入历史", Left = 100, Top = 298, Width = 84
                    };
                    importBtn.Click += delegate { ImportHistory(); };
                    dlg.Controls.Add(importBtn);

                    // Only OK with a selection acts. Cancel or closing the dialog leaves the table
                    // as it is.
                    if (dlg.ShowDialog(this) == DialogResult.OK && lb.SelectedIndex >= 0) {
                        if (lb.SelectedIndex == 0) {
                            _wsReplay = false;
                            SetWsHeaders(false);
                            // Going back to live clears the replay flag and restores the live
                            // headers. It refills from _wsAll when a scan result exists; otherwise
                            // it empties the table.
                            if (_wsAll != null) { RefillWeakStrong(); PostWs("已回到今天（实时）· 历史回看结束"); }
                            else { _lvWs.Items.Clear(); PostWs("已回到今天 —— 点【开始选股】跑一次就有实时数据"); }
                            return;
                        }
                        // Entries were built as day + four spaces + count, so the first 10
                        // characters are taken as the day key.
                        var sel = lb.Items[lb.SelectedIndex].ToString();
                        if (sel.Length >= 10) ShowWsHistory(sel.Substring(0, 10));
                    }
                }
            } catch (Exception ex) { ErrLog.Note("ScanPanel.WeakStrongHistoryDialog", ex); }
        }

        private void RefillWeakStrong() {
            try {
                // Always filters from the untouched _wsAll, so toggling a checkbox re-derives the
                // view from the full result.
                if (_wsAll == null) return;
                FillWeakStrong(ApplyWsFilter(_wsAll));
            } catch (Exception ex) { ErrLog.Note("ScanPanel.RefillWeakStrong", ex); }
        }

        /// <summary>按两个勾选框挑要显示的行（不改 _wsAll 原件，勾选变了可以即时反映）</summary>
        private List<WeakStrongScan.Hit> ApplyWsFilter(List<WeakStrongScan.Hit> all) {
            if (all == null) return null;
            // If the checkbox is missing, the weak-to-strong-only filter defaults to on and the
            // active filter defaults to off.
            bool onlyWs = _chkWsOnly == null || _chkWsOnly.Checked;
            bool onlyAct = _chkWsActive != null && _chkWsActive.Checked;
            // With no filter active, the same list instance is returned. Otherwise a new list is
            // built.
            if (!onlyWs && !onlyAct) return all;
            var kept = new List<WeakStrongScan.Hit>();
            for (int i = 0; i < all.Count; i++) {
                var h = all[i]; if (h == null) continue;
                // In pre-auction mode this filter lets every candidate through, because
                // IsWeakStrong cannot be decided before the auction.
                if (onlyWs && !_wsPreAuction && !h.IsWeakStrong) continue;
                // Act10 below 2 is hidden: a hit with Act10 = 1 is dropped, and one with 2 is
                // kept.
                if (onlyAct && h.Act10 < 2) continue;
                kept.Add(h);
            }
            return kept;
        }

        /// <summary>从后台线程报一行进度</summary>
        private void PostWs(string msg) {
            try {
                // When called off the UI thread, it re-posts itself there with BeginInvoke and
                // returns at once.
                if (this.InvokeRequired) { this.BeginInvoke(new Action<string>(PostWs), msg); return; }
                if (_lblWsStatus != null) _lblWsStatus.Text = msg;
            } catch (Exception ex) { ErrLog.Note("ScanPanel.PostWs", ex); }
        }

        // =============================================================
        // 开盘前预热
        // -------------------------------------------------------------
        // 「扫描弱转强」的主要开销是逐日扫近 15 个交易日的涨停复盘。
        // 预热把它提前扫进 FastZtScan 的缓存，下次点扫描时可以直接开始判定。
        // =============================================================
        public void PrewarmWeakStrong() {
            try {
                // Does nothing unless Unlocked is set.
                if (!Unlocked) return;
                new Thread(delegate() {
                    try {
                        // Sets the activity label before the work, and the finally block below
                        // restores it even if the scan fails.
                        CrashGuard.SetActivity("弱转强预热（扫近15交易日涨停）");
                        PostWs("预热中：正在扫近 15 个交易日的涨停记录（一次性，约 1~3 分钟）...");
                        // Progress messages from FastZtScan are forwarded to the status line with
                        // a prefix.
                        FastZtScan.Scan(WarmMinute, true, new Action<string>(m => PostWs("预热 " + m)));
                        PostWs("预热完成 —— 下次点【扫描弱转强】可以直接开始判定（" + FastZtScan.CacheState() + "）");
                    } catch (Exception ex) {
                        // A failure is shown only in the status line, not in ErrLog.
                        PostWs("预热失败（不影响正常扫描）: " + ex.Message);
                    } finally {
                        CrashGuard.SetActivity("空闲");
                    }
                }) { IsBackground = true, Name = "WsPrewarm" }.Start();
            } catch (Exception ex) { ErrLog.Note("ScanPanel.PrewarmWeakStrong", ex); }
        }

        // 开盘前（工作日 9:25 之前）跑扫描：还没有今天的竞价结果，
        // 所以此时只列候选、把高开幅度交给 9:25 后的正式判定。
        private static bool BeforeAuction925() {
            DateTime now = DateTime.Now;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return false;
            // The time is encoded as hour*100 + minute. 9:24 gives 924, which is before the
            // auction; 9:25 gives 925, which is not. Only Saturday and Sunday are excluded; other
            // non-trading days are not checked here.
            int mins = now.Hour * 100 + now.Minute;
            return mins < 925;
        }

        private void OnWsPushPhoneChanged() {
            if (_chkWsPushPhone == null) return;
            // _wsPushBusy is set while the result callback itself sets Checked, so that
            // programmatic change returns here at once instead of uploading again.
            if (_wsPushBusy) return;
            bool on = _chkWsPushPhone.Checked;
            // The config is updated before the server answers and is rolled back below if the
            // upload fails.
            _cfg.WsPushPhone = on;
            new Thread(delegate() {
                string err = ""; bool ok = false;
                // The upload runs off the UI thread. An exception is turned into the error text,
                // the same way a false result is.
                try { ok = WeakPushUp.Upload(_cfg, on, out err); } catch (Exception ex) { err = ex.Message; }
                try {
                    // The result is handled on the UI thread. If BeginInvoke itself throws, the
                    // error is swallowed and no message appears.
                    this.BeginInvoke(new Action(delegate() {
                        _wsPushBusy = true;
                        try {
                            if (ok) {
                                if (_chkWsPushPhone != null) _chkWsPushPhone.Checked = on;
                                PostWs(on ? "✔ 已开启【推送到手机上】：服务端 9:25 判定完会把弱转强名单直接发到你手机。" : "已关闭【推送到手机上】：服务端不再给你发了。");
                                MessageBox.Show(this, on
                                    ? "已经告诉服务器了。\r\n\r\n以后每个交易日的 9:25，弱转强一判定完就发到你手机 ——\r\n★ 你的电脑开不开都会发（这是服务端在跑）。\r\n\r\n想停就回来把这个勾去掉。"
                                    : "已经告诉服务器了，不会再给你发了。", "lanlero · 推送到手机上", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            } else {
                                // On failure both the checkbox and _cfg are restored to the value
                                // they had before the click.
                                if (_chkWsPushPhone != null) _chkWsPushPhone.Checked = !on;
                                _cfg.WsPushPhone = !on;
                                PostWs("✘ 开启手机推送失败：" + err);
                                MessageBox.Show(this, "没开成。\r\n\r\n原因：" + err + "\r\n\r\n★ 勾选框已经还原成原来的样子（不是真的开了）。\r\n按上面的提示弄好再勾一次。", "lanlero · 推送到手机上", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        } finally { _wsPushBusy = false; }
                    }));
                } catch { }
            }) { IsBackground = true }.Start();
        }

        private void RunWeakStrongScan() {
            // _wsBusy blocks overlapping scans. It is cleared either right after the fast path or
            // in the worker's finally block.
            if (_wsBusy) return;
            // ★ 09:25 之前走盘前候选模式；之后先试快判，不行再全量判定。
            bool wsPreAuction = BeforeAuction925();
            if (wsPreAuction)
                PostWs("★ 盘前候选模式：列【昨天弱】的票（炸板/长上影/大阴）—— 高开幅度等 9:25 竞价。到点会自动正式判定。");
            // If the gap control is missing, a gap of 2 is used.
            double gap = _nWsGap == null ? 2 : (double)_nWsGap.Value;
            string busyLocks = _ptBusy ? "（注意：PT 选股正在跑，两个会抢网络，可能都变慢）" : "";
            _wsBusy = true;
            if (_btnWsScan != null) _btnWsScan.Enabled = false;
            if (!string.IsNullOrEmpty(busyLocks)) PostWs("扫描弱转强 " + busyLocks);

            // ★ 秒级快判：复用手头的候选 → 只补齐竞价行情 → 判高开/弱转强。
            //   条件不满足时，下面照旧跑全量扫描。
            if (TryWsFastJudge(wsPreAuction, gap)) { _wsBusy = false; if (_btnWsScan != null) _btnWsScan.Enabled = true; return; }
            if (!wsPreAuction) {
                PostWs("手头没有可复用的候选（没在 9:20 那趟预扫过 / 程序是 9:25 后才开的），直接全量判定：组池 → 逐只拉日线 → 判【昨天弱+今天高开】。");
                PostWs("  判据和结果跟以前一模一样，只是这一趟要把全市场过一遍 —— 下面有进度，稍等。");
            }
            new Thread(delegate() {
                try {
                    var res = WeakStrongScan.JudgeScan(gap, wsPreAuction);
                    var all = res.All;
                    // _wsAll and _wsPreAuction are written from the worker thread before the
                    // refill is posted to the UI thread.
                    _wsAll = all;
                    // 以【这趟实际有没有以盘前口径判定】为准
                    _wsPreAuction = res.PreAuction;
                    _lastWsHadHits = all != null && all.Count > 0;
                    if (InvokeRequired) BeginInvoke(new Action(RefillWeakStrong)); else RefillWeakStrong();
                    foreach (var h in all) {
                        try {
                            if (h == null) continue;
                            var c = EmCode.Normalize(h.Code);
                            // ★ 盘前不存
                            if (_wsPreAuction) continue;
                            // A hit is appended to the history only when LastQuoteDl.IfPresent
                            // returns a quote. The row starts with the normalized code, its number
                            // and the name.
                            var pr = LastQuoteDl.IfPresent(h);
                            if (pr == null) continue;
                            if (!string.IsNullOrEmpty(c))
                                ScanHistory.AppendRow("WS", c + "\t" + EmCode.Num(c) + "\t" + h.Name, "", "", HistRow(h, pr));
                        } catch { }
                    }
                    // 历史存档
                    try { SaveWsHistory(all); } catch (Exception ex) { ErrLog.Note("ScanPanel 存档WS", ex); }
                    int hits = 0;
                    // hits counts only the IsWeakStrong entries. all may also hold other
                    // candidates that were listed.
                    foreach (var h in all) { if (h != null && h.IsWeakStrong) hits++; }
                    PostWs(res.HintSuffix);
                    // A negative Candidates value omits the candidate count from the message.
                    PostWs("完成：候选 " + (res.Candidates >= 0 ? res.Candidates + " 只 → " : "")
                        + "弱转强 " + hits + " 只；改判不动可跳池 " + WeakStrongScan.LastSkippedByHandover
                        + " 只；昨天弱且昨跌停 " + WeakStrongScan.LastYzDt + " 只（自动跳过）；其中带【昨天有B】小票 " + WeakStrongScan.LastYzDtWithB + " 只 —— 这 " + WeakStrongScan.LastYzDtWithB + " 只的「今天撤离」= 昨天高开撤出，当参考");
                } catch (Exception ex) { PostWs("扫描失败: " + ex.Message); }
                finally {
                    // Runs in finally, so the button is re-enabled and busy cleared even after a
                    // failed scan.
                    Action done = delegate() { if (_btnWsScan != null) _btnWsScan.Enabled = true; _wsBusy = false; };
                    if (InvokeRequired) BeginInvoke(done); else done();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 尝试走「秒级快判」路径：复用手头的候选，只补拉竞价行情再判定。
        ///
        /// 触发条件：① 不是盘前候选模式；② 此刻在 9:25～9:35；
        /// ③ 有缓存、且手头已有候选列表。
        /// 任一不满足 → 返回 false 交给原来的全量扫描。
        /// </summary>
        private bool TryWsFastJudge(bool wsPreAuction, double gap) {
            try {
                if (wsPreAuction) return false;      // 盘前绝不走快判：那要得到的是「候选」不是「确认」
                // The window is 925 to 935 inclusive: 9:35 passes and 9:36 falls back to the full
                // scan.
                int mins = DateTime.Now.Hour * 100 + DateTime.Now.Minute;
                if (mins < 925 || mins > 935) return false;    // ★ 超出 9:25 有效窗口：回落全量
                if (WeakStrongScan.CachedCount <= 0) return false;   // 没有可复用的缓存
                if (_wsAll == null || _wsAll.Count == 0) return false;  // 没挑过候选 → 全量

                // 1.候选代码（去重）
                var codes = new List<string>();
                // Removes duplicate codes while keeping the order in which each code first
                // appears.
                foreach (var h in _wsAll) {
                    if (h == null) continue; if (string.IsNullOrEmpty(h.Code)) continue;
                    if (!codes.Contains(h.Code)) codes.Add(h.Code);
                }
                if (codes.Count == 0) return false;

                // 2.补齐竞价行情 —— 只拉一趟，再判
                PostWs("9:25 快判：给候选 " + codes.Count + " 只补上今天的竞价开盘价 ...");
                // All candidates are quoted in one batch request. An empty or missing result sends
                // the caller to the full scan.
                var qm = ChanAlert.Data.MarketData.GetQuotes(codes);
                if (qm == null || qm.Count == 0) { PostWs("  竞价行情没取到，改走全量重扫（慢一点，结果一样）"); return false; }
                var swPick = Stopwatch.StartNew();
                // Only the elapsed time of the judging step is measured; the quote fetch is
                // excluded.
                var all = WeakStrongScan.JudgeAuction(codes, gap, qm);
                swPick.Stop();

                // 3.写回结果 + 状态
                _wsAll = all;
                _wsPreAuction = false;
                _lastWsHadHits = all != null && all.Count > 0;
                RefillWeakStrong();
                // 存档
                try { SaveWsHistory(all); } catch (Exception ex) { ErrLog.Note("ScanPanel 存档WS-快判", ex); }
                int hits = 0;
                if (all != null) foreach (var h in all) { if (h != null && h.IsWeakStrong) hits++; }
                PostWs("✔ 9:25 判定完成（" + swPick.ElapsedMilliseconds + " 毫秒）：候选 " + codes.Count + " 只 → 弱转强 " + hits + " 只");
                // Any exception above returns false, so RunWeakStrongScan carries on with the full
                // scan.
                return true;
            } catch (Exception ex) { ErrLog.Note("ScanPanel 9:25快判", ex); return false; }
        }
    }
}
