/*
 * Drives the intraday dip-buy page of the scan panel: a candidate list from the dip scan, a
 * persisted watch list of tracked codes, live quote refreshes, after-close stop-out settlement,
 * and read-only history playback of daily scan snapshots. Codes enter the watch list either by
 * hand from selected candidate rows or automatically from scan hits; each entry stores buy price,
 * support, stop, target and dip price, and is saved through ChanDipScan after every change.
 * UpdateDipLive is the per-quote entry point: it repaints both tables, raises once-per-day dip
 * prompts, and then runs the settlement, which after the close removes stopped-out entries and
 * writes them to a stop-out log. The _dipHistDay field links the two views: while it holds a date
 * the candidate table shows a frozen snapshot and live repainting of it is skipped, and
 * DipShowLatest clears it again. A few helpers for the weak-to-strong scan turn its hits into
 * archive rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        // ═════════════════ PT缠论盘中低吸 · 页面 ═════════════════

        private ChanDipScan.WatchItem FindDipWatch(string code)
        {
            // Returns the first entry whose Code matches; null when the list is not loaded yet or
            // the code is empty.
            if (_dipWatch == null || string.IsNullOrEmpty(code)) return null;
            for (int i = 0; i < _dipWatch.Count; i++)
                if (_dipWatch[i].Code == code) return _dipWatch[i];
            return null;
        }

        // 把当前候选里选中的票加进跟踪：现价当买入价、中枢支撑当支撑
        private void AddDipTrackFromCandidate()
        {
            // Any exception is logged and swallowed, so a failed quote fetch or save never reaches
            // the UI event that called this.
            try
            {
                if (_lvDip == null) return;
                if (_lvDip.SelectedItems.Count == 0)
                {
                    PostDip("先在上面那张表里选一只（可多选），再点【加入跟踪】。");
                    return;
                }
                // Loads the saved watch list on first use, so adding works before any refresh has
                // filled it.
                if (_dipWatch == null) _dipWatch = ChanDipScan.LoadWatch();

                // dup counts selected codes already tracked or selected twice; codes keeps each
                // new code once, in selection order.
                int added = 0, dup = 0;
                var codes = new List<string>();
                foreach (ListViewItem it in _lvDip.SelectedItems)
                {
                    string code = it.Tag as string;
                    if (string.IsNullOrEmpty(code)) continue;
                    // Two selected rows with the same Tag yield one entry; the second is counted
                    // as a duplicate.
                    if (HadDipWatch(code) || codes.Contains(code)) { dup++; continue; }
                    codes.Add(code);
                }
                if (codes.Count == 0) { PostDip("选中的票都已在跟踪里了。"); return; }

                // 买入价用当前价：有行情就用行情，没有就用候选表里的现价
                Dictionary<string, Quote> qs = null;
                // One batch request for all new codes; if it throws, qs stays null and every code
                // falls back to the candidate row's price.
                try { qs = MarketData.GetQuotes(codes); } catch (Exception ex) { ErrLog.Note("ScanPanel.AddDipTrack.batch", ex); }

                for (int k = 0; k < codes.Count; k++)
                {
                    string code = codes[k];
                    ChanDipScan.Hit h = FindDipHit(code);
                    double price = 0;
                    Quote q = null;
                    // A live quote wins only when it is valid and positive; otherwise the scan
                    // hit's price is used, and a code with neither is dropped without being
                    // counted as added or duplicate.
                    if (qs != null && qs.TryGetValue(code, out q) && q != null && q.Valid && q.Price > 0) price = q.Price;
                    else if (h != null) price = h.Price;
                    if (price <= 0) continue;

                    var w = new ChanDipScan.WatchItem();
                    w.Code = code;
                    // Without a matching scan hit the name falls back to the code and support and
                    // stop stay 0.
                    w.Name = h != null ? h.Name : code;
                    w.BuyPrice = Math.Round(price, 2);
                    w.BuyDate = DateTime.Now.ToString("yyyy-MM-dd");
                    w.Support = h != null ? h.Support : 0;
                    w.StopPrice = h != null ? h.StopPrice : 0;                 // 支撑 × 0.98
                    // The target is computed from the price actually used, e.g. 10.00 gives 11.20.
                    w.Target = Math.Round(price * 1.12, 2);                    // +12%
                    // DipPrice is derived by ChanDipScan from support and the entry price, so a
                    // zero support is passed through as is.
                    w.DipPrice = ChanDipScan.BuyPriceOf(w.Support, price);
                    _dipWatch.Add(w);
                    added++;
                }
                // Saved and the hold table rebuilt even when added is 0, so the file always
                // mirrors the in-memory list.
                ChanDipScan.SaveWatch(_dipWatch);
                FillDipHold();
                PostDip("已加入跟踪 " + added + " 只" + (dup > 0 ? "（" + dup + " 只已在跟踪里，跳过）" : "") + "。止损 = 中枢支撑×0.98，止盈 = 买入价×1.12。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.AddDipTrackFromCandidate", ex); }
        }

        // 把选中的票从跟踪表移掉
        private void DropDipTrack()
        {
            try
            {
                // Nothing to remove until both the hold table and the watch list exist.
                if (_lvDipHold == null || _dipWatch == null) return;
                if (_lvDipHold.SelectedItems.Count == 0) { PostDip("先在【我的低吸跟踪】那张表里选一只，再点【移出跟踪】。"); return; }
                int n = 0;
                foreach (ListViewItem it in _lvDipHold.SelectedItems)
                {
                    string code = it.Tag as string;
                    if (string.IsNullOrEmpty(code)) continue;
                    // Walks backwards so RemoveAt does not shift entries not yet visited; every
                    // entry with the code is removed, and n counts entries, not selected rows.
                    for (int k = _dipWatch.Count - 1; k >= 0; k--)
                        if (_dipWatch[k].Code == code) { _dipWatch.RemoveAt(k); n++; }
                }
                ChanDipScan.SaveWatch(_dipWatch);
                FillDipHold();
                PostDip("已移出跟踪 " + n + " 只。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DropDipTrack", ex); }
        }

        // 实时刷新：候选表的现价/涨跌幅，跟踪表的现价/浮盈+止损止盈
        private void UpdateDipLive(Dictionary<string, Quote> qs)
        {
            // Both tables and the settlement need quotes, so a null batch skips the whole refresh,
            // settlement included.
            if (qs == null) return;

            // 候选表：现价、今涨、距支撑%
            try
            {
                // Only repaints candidates when no history day is being viewed; a loaded snapshot
                // must keep its stored prices.
                if (_dipHistDay == "" && _lvDip != null && _lvDip.Items.Count > 0)
                {
                    _lvDip.BeginUpdate();
                    try
                    {
                        for (int i = 0; i < _lvDip.Items.Count; i++)
                        {
                            ListViewItem it = _lvDip.Items[i];
                            string code = it.Tag as string;
                            Quote q = null;
                            if (string.IsNullOrEmpty(code) || !qs.TryGetValue(code, out q) || q == null || !q.Valid || q.Price <= 0) continue;
                            // Rows shorter than TailHour sub-items are left untouched so the fixed
                            // column indexes below stay in range.
                            if (it.SubItems.Count < TailHour) continue;
                            Ui.SetText(it.SubItems[4], q.Price.ToString("F2"));
                            Ui.SetText(it.SubItems[5], q.ChangePct.ToString("F2"));
                            // Rising prices take BuyColor, falling ones SellColor, unchanged ones
                            // grey; the same rule is used for every price and profit cell in this
                            // file.
                            Ui.SetFore(it.SubItems[4], q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray));
                            Ui.SetFore(it.SubItems[5], q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray));
                            ChanDipScan.Hit h = FindDipHit(code);
                            if (h != null && h.Support > 0)
                            {
                                // Distance above support in percent, e.g. price 10.50 over support
                                // 10.00 gives 5.0; negative once price is below support.
                                double dip = (q.Price - h.Support) / h.Support * 100.0;
                                Ui.SetText(it.SubItems[6], dip.ToString("0.0"));
                                // The hit's DipPrice is recalculated from the live price on every
                                // tick, and the state text and row colours are derived from it.
                                h.DipPrice = ChanDipScan.BuyPriceOf(h.Support, q.Price);
                                Ui.SetText(it.SubItems[3], h.DipPrice.ToString("0.00"));
                                Ui.SetText(it.SubItems[2], DipStateText(h, q.Price));
                                DipPaintState(it, h, q.Price);
                                // The score cell at index TailHour is only written when the row
                                // has at least WarmMinute sub-items.
                                if (it.SubItems.Count >= WarmMinute)
                                    Ui.SetText(it.SubItems[TailHour], h.Score > 0 ? h.Score.ToString("0.00") : "-");
                            }
                        }
                    }
                    finally
                    {
                        // EndUpdate sits in finally so the list is never left frozen if a cell
                        // update throws.
                        _lvDip.EndUpdate();
                        // Tells the sort helper that live values changed so an active column sort
                        // can follow them.
                        ListSort.LiveTouch(_lvDip);
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.UpdateDipLive.候选", ex); }

            // 跟踪表：现价、浮盈、止损止盈判定、持有天数
            try
            {
                // Hold rows are refreshed only for codes still found in the watch list and with a
                // valid positive quote.
                if (_lvDipHold != null && _dipWatch != null && _lvDipHold.Items.Count > 0)
                {
                    DateTime today = DateTime.Today;
                    _lvDipHold.BeginUpdate();
                    try
                    {
                        for (int i = 0; i < _lvDipHold.Items.Count; i++)
                        {
                            ListViewItem it = _lvDipHold.Items[i];
                            string code = it.Tag as string;
                            if (string.IsNullOrEmpty(code)) continue;
                            ChanDipScan.WatchItem w = FindDipWatch(code);
                            if (w == null) continue;
                            Quote q = null;
                            if (!qs.TryGetValue(code, out q) || q == null || !q.Valid || q.Price <= 0) continue;
                            // The hold table writes cells up to index 11, so rows with fewer than
                            // 12 sub-items are skipped.
                            if (it.SubItems.Count < 12) continue;

                            double profit;
                            // EvalSell returns the state text and sets profit as a fraction of the
                            // buy price, shown below as percent.
                            string state = ChanDipScan.EvalSell(w, q.Price, out profit);

                            // ★ 加仓 / 补仓提示：现价回到低吸价就响
                            double dip = w.DipPrice > 0 ? w.DipPrice : ChanDipScan.BuyPriceOf(w.Support, q.Price);
                            bool inDipZone = ChanDipScan.InDipZone(w.Support, dip, q.Price);
                            // Sell states are detected by their text, so a take-profit, stop-loss
                            // or breakdown state is never replaced by the dip hint.
                            bool sellState = state.IndexOf("止盈") >= 0 || state.IndexOf("止损") >= 0 || state.IndexOf("破位") >= 0;
                            if (inDipZone && !sellState)
                            {
                                // In the dip zone the state cell shows the dip price instead of
                                // the EvalSell text, and the prompt is raised at most once per
                                // code per day.
                                state = "✔ 可低吸 @" + dip.ToString("0.00");
                                DipPromptOnce(w, q.Price, dip);
                            }

                            Ui.SetText(it.SubItems[4], q.Price.ToString("F2"));
                            Ui.SetText(it.SubItems[5], q.ChangePct.ToString("F2"));
                            Ui.SetText(it.SubItems[6], (profit * 100.0).ToString("0.00"));
                            // Holding days are counted from the stored buy date to today's date.
                            Ui.SetText(it.SubItems[10], ChanDipScan.HoldDays(w, today).ToString());
                            Ui.SetText(it.SubItems[11], state);
                            Ui.SetFore(it.SubItems[4], q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray));
                            Ui.SetFore(it.SubItems[5], q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray));
                            Ui.SetFore(it.SubItems[6], profit > 0 ? BuyColor : (profit < 0 ? SellColor : Color.DimGray));
                            if (state.IndexOf("止盈") >= 0) Ui.SetFore(it.SubItems[11], BuyColor);
                            else if (state.IndexOf("止损") >= 0 || state.IndexOf("破位") >= 0) Ui.SetFore(it.SubItems[11], SellColor);
                            else if (state.IndexOf("可低吸") >= 0) Ui.SetFore(it.SubItems[11], Color.FromArgb(190, 20, 20));
                        }
                    }
                    finally
                    {
                        _lvDipHold.EndUpdate();
                        ListSort.LiveTouch(_lvDipHold);
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.UpdateDipLive.跟踪", ex); }

            // 收盘结算：该卖就卖——纸面上平仓并移出跟踪表
            DipSettleStopOut(qs);
        }

        // 收盘结算：盘后看现价——跌破止损线的，移出跟踪表
        private void DipSettleStopOut(Dictionary<string, Quote> qs)
        {
            try
            {
                // Needs both tracked entries and quotes; an empty batch cannot settle anything.
                if (_dipWatch == null || _dipWatch.Count == 0) return;
                if (qs == null || qs.Count == 0) return;
                DateTime now = DateTime.Now;
                // ChanDipScan decides what counts as after the close; before that nothing is
                // removed.
                if (!ChanDipScan.AfterClose(now)) return;                           // 收盘后才结算

                string day = now.ToString("yyyy-MM-dd");
                // The stopped-out set is reset the first time settlement runs on a new date, so it
                // only blocks re-adding codes settled since then.
                if (_dipStopOutDay != day) { _dipStopOutDay = day; _dipStopOutToday.Clear(); }

                var outs = new List<ChanDipScan.StopOutRow>();
                // Removing at k leaves lower indexes unchanged, so every remaining entry is still
                // visited; outs therefore lists entries in reverse watch order.
                for (int k = _dipWatch.Count - 1; k >= 0; k--)                      // 倒着删，顺序不乱
                {
                    ChanDipScan.WatchItem w = _dipWatch[k];
                    if (w == null || string.IsNullOrEmpty(w.Code)) continue;
                    Quote q = null;
                    if (!qs.TryGetValue(w.Code, out q) || q == null || !q.Valid || q.Price <= 0) continue;
                    double profit;
                    string state = ChanDipScan.EvalSell(w, q.Price, out profit);
                    // Only states ChanDipScan classifies as stop-outs are settled; take-profit
                    // states stay tracked.
                    if (!ChanDipScan.IsStopOut(state)) continue;

                    var o = new ChanDipScan.StopOutRow();
                    o.Code = w.Code; o.Name = w.Name;
                    o.BuyDate = w.BuyDate; o.OutDate = day; o.State = state;
                    o.BuyPrice = w.BuyPrice; o.StopPrice = w.StopPrice;
                    o.OutPrice = q.Price; o.ProfitPct = profit;
                    o.HoldDays = ChanDipScan.HoldDays(w, now.Date);
                    outs.Add(o);
                    // Recording the code here keeps DipAutoTrack from putting the same code back
                    // later that day.
                    _dipStopOutToday[w.Code] = 1;
                    _dipWatch.RemoveAt(k);
                }
                // Nothing removed means no file writes, no table rebuild and no message.
                if (outs.Count == 0) return;

                // The log rows are written before the shrunk watch list is saved.
                ChanDipScan.SaveStopOut(outs);
                ChanDipScan.SaveWatch(_dipWatch);
                FillDipHold();

                var sb = new StringBuilder();
                sb.Append("收盘结算：").Append(outs.Count).Append(" 只已经跌破止损线，已自动移出【我的低吸跟踪】：\r\n\r\n");
                // The dialog lists at most 12 codes; with more, a total line follows instead.
                for (int k = 0; k < outs.Count && k < 12; k++)
                {
                    var o = outs[k];
                    sb.Append("  ").Append(DipPure6(o.Code)).Append("  ").Append(o.Name)
                      .Append("   记录 ").Append(o.BuyDate).Append("   买入 ").Append(o.BuyPrice.ToString("0.00"))
                      .Append("   收盘 ").Append(o.OutPrice.ToString("0.00")).Append("   浮动 ").Append((o.ProfitPct * 100.0).ToString("0.00")).Append('%')
                      .Append("   持有 ").Append(o.HoldDays).Append(" 天")
                      .Append("\r\n");
                }
                if (outs.Count > 12) sb.Append("  …… 共 ").Append(outs.Count).Append(" 只\r\n");
                sb.Append("\r\n这些票以后不再出现在这一页；出局流水留在这份文件里：\r\n").Append(ChanDipScan.GetStopOutPath());

                // The status line is posted on each settlement that removed something, unlike the
                // dialog below.
                PostDip("收盘结算：" + outs.Count + " 只止损出局，已移出跟踪（流水见 dip_stopped.tsv）。");

                // 当天只弹一次对话框（避免每秒一次轰炸）
                if (_dipStopOutMsgDay != day)
                {
                    _dipStopOutMsgDay = day;
                    // The dialog is optional output, so a failure to show it is ignored and the
                    // settlement still counts as done.
                    try { MessageBox.Show(this, sb.ToString(), "PT缠论低吸 · 收盘止损结算", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipSettleStopOut", ex); }
        }

        // 提示去重：同一天同一只【可低吸】只报一次
        private void DipPromptOnce(ChanDipScan.WatchItem w, double price, double dip)
        {
            try
            {
                // The per-day set is keyed by code, so an entry without a code cannot be
                // deduplicated and is not prompted.
                if (w == null || string.IsNullOrEmpty(w.Code)) return;
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                // The first prompt on a new date clears yesterday's keys, so each code can fire
                // once again.
                if (_dipPromptDay != day) { _dipPromptDay = day; _dipPrompted.Clear(); }
                if (_dipPrompted.ContainsKey(w.Code)) return;
                _dipPrompted[w.Code] = 1;

                PostDip("★ 可低吸 → " + DipPure6(w.Code) + " " + w.Name + "   现价 " + price.ToString("0.00") + " ≤ 低吸价 " + dip.ToString("0.00")
                    + "   止损 " + (w.StopPrice > 0 ? w.StopPrice.ToString("0.00") : "-") + "   止盈 " + (w.Target > 0 ? w.Target.ToString("0.00") : "-")
                    + "   （同一天同一只只报一次）");
                // The sound follows the config flag; a missing config or a playback error only
                // silences it.
                try { if (_cfg != null && _cfg.AlertSound) System.Media.SystemSounds.Asterisk.Play(); } catch { }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipPromptOnce", ex); }
        }

        // 点“扫描”出来的可买票，自动加进跟踪表
        private void DipAutoTrack(List<ChanDipScan.Hit> hits)
        {
            try
            {
                // Hits not marked Ok, already tracked, or stopped out today are filtered out
                // before anything is created.
                if (hits == null || hits.Count == 0) return;
                if (_dipWatch == null) _dipWatch = ChanDipScan.LoadWatch();

                var add = new List<ChanDipScan.Hit>();
                for (int i = 0; i < hits.Count; i++)
                {
                    ChanDipScan.Hit h = hits[i];
                    if (h == null || !h.Ok) continue;
                    if (HadDipWatch(h.Code)) continue;                         // 已在跟踪里的跳过
                    if (_dipStopOutToday.ContainsKey(h.Code)) continue;       // 今天止损过的同一只不再加回
                    add.Add(h);
                }
                if (add.Count == 0) return;

                // All entries added in one run share the same buy date.
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                for (int i = 0; i < add.Count; i++)
                {
                    ChanDipScan.Hit h = add[i];
                    var w = new ChanDipScan.WatchItem();
                    w.Code = h.Code;
                    w.Name = h.Name;
                    // Auto-tracked entries use the scan's price, not a fresh quote, rounded to two
                    // decimals.
                    w.BuyPrice = Math.Round(h.Price, 2);
                    w.BuyDate = day;
                    w.Support = h.Support;
                    w.StopPrice = h.StopPrice;
                    // The scan's own target and dip price are kept when positive; otherwise target
                    // is price × 1.12 and the dip price is derived from support.
                    w.Target = h.TargetPrice > 0 ? h.TargetPrice : Math.Round(h.Price * 1.12, 2);
                    w.DipPrice = h.DipPrice > 0 ? h.DipPrice : ChanDipScan.BuyPriceOf(h.Support, h.Price);
                    _dipWatch.Add(w);
                }
                // One save and one table rebuild for the whole batch.
                ChanDipScan.SaveWatch(_dipWatch);
                FillDipHold();
                PostDip("已自动把 " + add.Count + " 只【可低吸】的票放进跟踪表 —— 跌到各自的低吸价就会实时提示。不想跟的选中它点【移出跟踪】。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipAutoTrack", ex); }
        }

        // 扫描结果自动落盘（每天一份）
        private void SaveDipHistory(List<ChanDipScan.Hit> hits)
        {
            try
            {
                if (hits == null || hits.Count == 0) return;
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                // The first non-empty scan of a day is archived; later scans that day do not
                // overwrite it.
                if (ScanHistory.HasRows(day, DipHistKind)) return;                 // 这一天已经存过就不重存
                List<string[]> rows = ChanDipScan.HitsToRows(hits);
                // A hit list that converts to no rows is not archived.
                if (rows.Count == 0) return;
                ScanHistory.SaveRows(day, DipHistKind, rows);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.SaveDipHistory", ex); }
        }

        // 把一份早存好的快照填进候选表（回看用；只读，不点新行情）
        private void FillChanDipFromRows(List<string[]> rows)
        {
            // Fills the candidate table from stored rows without touching quotes, so the snapshot
            // shows archived prices.
            if (_lvDip == null) return;
            try
            {
                _lvDip.BeginUpdate();
                _lvDip.Items.Clear();
                if (rows != null)
                {
                    // Short rows are padded with empty sub-items up to the column count so
                    // fixed-index cell writes elsewhere stay in range.
                    int cols = _lvDip.Columns.Count;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        string[] r = rows[i];
                        if (r == null || r.Length == 0) continue;
                        var it = new ListViewItem(r[0]);
                        // The last field of a row is the code: it becomes the Tag, not a column,
                        // e.g. ["a","b","c","X"] shows a, b, c and is tagged X.
                        for (int k = 1; k < r.Length - 1; k++) it.SubItems.Add(r[k]);
                        while (it.SubItems.Count < cols) it.SubItems.Add("");
                        // The first column is greyed so snapshot rows look different from live
                        // ones.
                        it.SubItems[0].ForeColor = Color.FromArgb(150, 150, 158);
                        if (r.Length >= 2 && !string.IsNullOrEmpty(r[r.Length - 1])) it.Tag = r[r.Length - 1];
                        if (it.SubItems.Count > 2)
                        {
                            string ctx = it.SubItems[2].Text;
                            // Colours are taken from the stored state text, since no quote is
                            // consulted here.
                            if (ctx.IndexOf("可买") >= 0 || ctx.IndexOf("可低吸") >= 0) Ui.SetFore(it.SubItems[2], BuyColor);
                            else if (ctx.IndexOf("跌破") >= 0) Ui.SetFore(it.SubItems[2], SellColor);
                        }
                        _lvDip.Items.Add(it);
                    }
                }
                _lvDip.EndUpdate();
                // Reapplies the current sort to the new rows.
                ListSort.Reapply(_lvDip);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.FillChanDipFromRows", ex); }
        }

        // 历史入口：列出已存的日期 → 挑一天 → 载入（只读快照）→【回到最新】回实时
        private void DipHistoryDialog()
        {
            try
            {
                var withData = new List<string>();
                List<string> all = ScanHistory.Dates();
                for (int i = 0; i < all.Count; i++)
                {
                    // A date whose archive check throws is simply left out of the list.
                    try { if (ScanHistory.HasRows(all[i], DipHistKind)) withData.Add(all[i]); } catch { }
                }
                if (withData.Count == 0)
                {
                    MessageBox.Show(this,
                        "还没有 PT缠论盘中低吸 的历史存档。\n\n程序会在每次【扫描低吸】出结果之后自动存档（空结果不存）。\n攒几天之后再来看就有东西了。",
                        "PT缠论盘中低吸 · 历史回看", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Reverses the order returned by ScanHistory.Dates before listing.
                withData.Reverse();                                     // 先列最新一天

                using (var f = new Form())
                {
                    f.Text = "PT缠论盘中低吸 · 历史回看";
                    f.FormBorderStyle = FormBorderStyle.FixedDialog;
                    f.StartPosition = FormStartPosition.CenterParent;
                    f.MinimizeBox = false; f.MaximizeBox = false;
                    f.ClientSize = new Size(360, 320);
                    f.Font = this.Font;
                    var lb = new Label { Left = 12, Top = 10, Width = 336, Height = 34,
                        Text = "选一个日期，看那天 PT缠论盘中低吸 扫出来的票：\n（回看是只读的，点【回到最新】回到今天）" };
                    f.Controls.Add(lb);
                    var list = new ListBox { Left = 12, Top = 48, Width = 336, Height = 222 };
                    // Each entry starts with the date, followed by the row count and how many rows
                    // carry the dip-buy state in column 2; a load error shows zeros.
                    for (int i = 0; i < withData.Count; i++)
                    {
                        int n0 = 0, nowC = 0;
                        try
                        {
                            List<string[]> rows = ScanHistory.LoadRows(withData[i], DipHistKind);
                            if (rows != null)
                            {
                                n0 = rows.Count;
                                for (int k = 0; k < rows.Count; k++)
                                    if (rows[k] != null && rows[k].Length > 2 && rows[k][2].IndexOf("可低吸") >= 0) nowC++;
                            }
                        }
                        catch { }
                        list.Items.Add(withData[i] + "    " + n0 + " 条（可低吸 " + nowC + "）");
                    }
                    // withData is non-empty here, so index 0 always exists.
                    list.SelectedIndex = 0;
                    f.Controls.Add(list);
                    var bOk = new Button { Text = "回看", Left = 190, Top = 280, Width = 76, DialogResult = DialogResult.OK };
                    f.Controls.Add(bOk);
                    var bCancel = new Button { Text = "取消", Left = 272, Top = 280, Width = 76, DialogResult = DialogResult.Cancel };
                    f.Controls.Add(bCancel);
                    f.AcceptButton = bOk; f.CancelButton = bCancel;
                    var bExport = new Button { Text = "导出历史", Left = 12, Top = 280, Width = 84 };
                    // Export runs from inside the dialog without closing it.
                    bExport.Click += delegate { ExportHistory(); };
                    f.Controls.Add(bExport);

                    if (f.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0)
                    {
                        string item = list.Items[list.SelectedIndex].ToString();
                        // The day is recovered from the first ten characters of the list entry,
                        // which begins with the stored date.
                        if (item.Length >= 10) DipShowHistory(item.Substring(0, 10));
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipHistoryDialog", ex); }
        }

        // 载入某一天的存档（只读）
        private void DipShowHistory(string day)
        {
            try
            {
                // An empty day would clear the live flag below, so it is rejected first.
                if (string.IsNullOrEmpty(day)) return;
                List<string[]> rows = ScanHistory.LoadRows(day, DipHistKind);
                if (rows == null || rows.Count == 0)
                {
                    MessageBox.Show(this, day + " 那天没有记录。", "历史回看", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Setting _dipHistDay before filling stops UpdateDipLive from overwriting the
                // snapshot prices.
                _dipHistDay = day;
                FillChanDipFromRows(rows);
                // The back-to-live button is only enabled while a snapshot is shown.
                if (_btnDipLive != null) _btnDipLive.Enabled = true;
                int now0 = 0;
                for (int i = 0; i < rows.Count; i++)
                    if (rows[i] != null && rows[i].Length > 2 && rows[i][2].IndexOf("可低吸") >= 0) now0++;
                PostDip("正在回看 " + day + " 的存档：候选 " + rows.Count + " 条（可低吸 " + now0 + " 条）。这是【只读快照】，价格不随行情动 —— 点【回到最新】看今天。");
                // The status label colour marks that a snapshot, not the live view, is on screen.
                if (_lblDipStatus != null) _lblDipStatus.ForeColor = Color.FromArgb(150, 70, 20);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipShowHistory", ex); }
        }

        // 回到实时视图
        private void DipShowLatest()
        {
            try
            {
                // Clearing _dipHistDay lets UpdateDipLive repaint the candidate table again.
                _dipHistDay = "";
                if (_btnDipLive != null) _btnDipLive.Enabled = false;
                // Prefers the in-memory scan; otherwise today's saved scan is loaded and kept in
                // _dipAll for later switches.
                if (_dipAll != null && _dipAll.Count > 0)
                {
                    FillChanDip(_dipAll);
                    PostDip("回到最新：今天扫出来的 " + _dipAll.Count + " 只（价格在实时刷新）。");
                }
                else
                {
                    List<ChanDipScan.Hit> today = null;
                    // A failed load is treated like no scan yet today.
                    try { today = ChanDipScan.LoadDay(DateTime.Today); } catch { }
                    if (today != null && today.Count > 0) { _dipAll = today; FillChanDip(today); PostDip("回到最新：载入今天已存盘的 " + today.Count + " 只。"); }
                    else { _lvDip.Items.Clear(); PostDip("回到最新：今天还没扫过 —— 点【扫描低吸】。"); }
                }
                if (_lblDipStatus != null) _lblDipStatus.ForeColor = Color.FromArgb(90, 90, 95);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipShowLatest", ex); }
        }

        // ── PT弱转强 的辅助 ──
        // 高开幅度 → 估计封板概率（%）；2% 以下不估
        private static double EstLimitUpRate(double gapPct)
        {
            // Maps the opening gap in percent to a fixed estimate by bands: below 2 gives 0, [2,3)
            // 17.9, [3,5) 34.4, [5,7) 64.9, 7 and above 92.6; e.g. 4.2 gives 34.4.
            if (gapPct < 2.0) return 0;
            if (gapPct < 3.0) return 17.9;
            if (gapPct < 5.0) return 34.4;
            if (gapPct < 7.0) return 64.9;
            return 92.6;
        }
        /// <summary>
        /// Colour bands start at 3, so gaps between 2 and 3 get an estimate but the same grey as
        /// gaps below 2.
        /// </summary>
        private static Color EstRateColor(double gapPct)
        {
            if (gapPct >= 7.0) return Color.FromArgb(190, 20, 20);
            if (gapPct >= 5.0) return Color.FromArgb(210, 60, 20);
            if (gapPct >= 3.0) return Color.FromArgb(150, 110, 0);
            return Color.FromArgb(120, 120, 125);
        }

        /// <summary>
        /// Builds one 14-field archive row per hit, skipping null hits; null text fields become
        /// empty strings.
        /// </summary>
        private static List<string[]> WsToRows(List<WeakStrongScan.Hit> hits)
        {
            var rows = new List<string[]>();
            if (hits == null) return rows;
            for (int i = 0; i < hits.Count; i++)
            {
                WeakStrongScan.Hit h = hits[i];
                if (h == null) continue;
                // A zero estimate is shown as "-"; otherwise it is rounded to a whole percent,
                // e.g. 34.4 becomes "34%".
                double rate = EstLimitUpRate(h.GapPct);
                rows.Add(new[] {
                    h.Kind ?? "", h.Code ?? "", h.Name ?? "",
                    h.Open.ToString("F2"), (h.GapPct >= 0 ? "+" : "") + h.GapPct.ToString("F2"),
                    rate > 0 ? rate.ToString("F0") + "%" : "-",
                    h.Price.ToString("F2"), (h.TodayPct >= 0 ? "+" : "") + h.TodayPct.ToString("F2"),
                    (h.YClosePct >= 0 ? "+" : "") + h.YClosePct.ToString("F2"),
                    (h.YHighPct >= 0 ? "+" : "") + h.YHighPct.ToString("F2"),
                    h.WeakReason ?? "",
                    h.Boards > 0 ? (h.Boards + "板") : "-",
                    h.Act10 + "板",
                    (h.Tip ?? "").Replace("\r\n", "  ")
                });
            }
            // Non-negative percentages get an explicit "+", e.g. 3.456 becomes "+3.46"; line
            // breaks in the tip are replaced so each row stays on one line.
            return rows;
        }

        // 弱转强 自动存档（每天一份）
        private void SaveWsHistory(List<WeakStrongScan.Hit> hits)
        {
            // No try block here, so an exception from ScanHistory reaches the caller.
            if (hits == null || hits.Count == 0) return;
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            // Uses the fixed kind "WS"; as with the dip archive, only the first non-empty result
            // of a day is stored.
            if (ScanHistory.HasRows(day, "WS")) return;
            List<string[]> rows = WsToRows(hits);
            if (rows.Count == 0) return;
            ScanHistory.SaveRows(day, "WS", rows);
            // Reports only when a new archive was written.
            PostWs("已存档 " + day + " 的弱转强结果 " + rows.Count + " 条（点【历史回看】可查）");
        }
    }
}
