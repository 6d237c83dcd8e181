/*
 * Writes main-fund net inflow into a ListView column for the pick list and for other signal lists,
 * matching rows to flow entries by the string key in each row's Tag. Amounts under 5,000,000 in
 * magnitude show as "持平" in dim gray; larger ones get an explicit sign and are colored with
 * BuyColor or SellColor. The pick-list path also copies the flow onto the matching pick record and
 * repaints its highlighted cells. Both paths batch edits between BeginUpdate and EndUpdate, then
 * call ListSort.LiveTouch.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>更新以下两列的"净流入"：
    /// 1 精选池
    /// 2 当日信号
    /// 字色复用 BuyColor/SellColor。</summary>
    public partial class ScanPanel
    {
        private void UpdatePickFundColumn(Dictionary<string, FundFlow.Flow> flows)
        {
            if (_lvPick == null || _lvPick.Items.Count == 0 || flows == null)
                return;

            _lvPick.BeginUpdate();
            try
            {
                foreach (ListViewItem it in _lvPick.Items)
                {
                    string key = it.Tag as string;
                    // Rows need at least 10 sub-items because the pick list shows net inflow in
                    // sub-item 8.
                    if (string.IsNullOrEmpty(key) || it.SubItems.Count < 10)
                        continue;
                    if (!flows.TryGetValue(key, out var fl))
                        continue;

                    double absAmt = Math.Abs(fl.MainNet);
                    // Example: a MainNet of -12,000,000 is above the 5,000,000 cutoff, so it
                    // becomes "-" plus Money of 12,000,000 with any leading plus removed. A
                    // MainNet of 3,000,000 gives "持平".
                    string txt = absAmt < 500 * 10000.0
                        ? "持平"
                        : (fl.MainNet >= 0 ? "+" : "-") + FundFlow.Money(absAmt).TrimStart('+');

                    // Text, color and font are reapplied only when the shown text changes.
                    if (it.SubItems[8].Text != txt)
                    {
                        Ui.SetText(it.SubItems[8], txt);
                        Ui.SetFore(it.SubItems[8], absAmt < 500 * 10000.0 ? Color.DimGray : (fl.MainNet > 0 ? BuyColor : SellColor));
                        Ui.SetFont(it.SubItems[8], _fBoldHist);
                    }

                    var pk = FindPick(key);
                    if (pk != null)
                    {
                        pk.MainNetIn = fl.MainNet;
                        // A zero percentage keeps the pick's earlier MainNetPct instead of
                        // overwriting it.
                        if (fl.MainPct != 0)
                            pk.MainNetPct = fl.MainPct;
                        pk.HasFund = true;
                    }

                    // Runs even when no pick record was found, passing null.
                    PaintBigCells(it, pk);
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.UpdatePickFundColumn", ex); }
            finally
            {
                // EndUpdate in finally keeps BeginUpdate balanced even when a row throws and the
                // error is logged.
                _lvPick.EndUpdate();
                ListSort.LiveTouch(_lvPick);
            }
        }

        private void UpdateFundColumn(ListView lv, Dictionary<string, FundFlow.Flow> flows)
        {
            if (lv == null || lv.Items.Count == 0 || flows == null) return;

            lv.BeginUpdate();
            foreach (ListViewItem it in lv.Items)
            {
                string key = it.Tag as string;
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }
                if (!flows.TryGetValue(key, out var fl))
                {
                    continue;
                }
                // Other lists show the value in sub-item 6, so rows with fewer than 7 sub-items
                // are skipped.
                if (it.SubItems.Count < 7)
                {
                    continue;
                }

                double absAmt = Math.Abs(fl.MainNet);
                string txt = absAmt < 500 * 10000.0
                    ? "持平"
                    : (fl.MainNet >= 0 ? "+" : "-") + FundFlow.Money(absAmt).TrimStart('+');
                // Unlike the pick list, this path rewrites text, color and font on every call.
                Ui.SetText(it.SubItems[6], txt);
                Ui.SetFore(it.SubItems[6], absAmt < 500 * 10000.0 ? Color.DimGray : (fl.MainNet > 0 ? BuyColor : SellColor));
                Ui.SetFont(it.SubItems[6], _fBoldHist);
            }
            lv.EndUpdate();

            ListSort.LiveTouch(lv);
        }
    }
}
