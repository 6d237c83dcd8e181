/*
 * Fills the cloud tab with one day's stored picks and the N字股 history tab with past 龙头 rows.
 * FillCloud fetches the day's JSON on a pool thread through HistClient, then builds the rows
 * inside SafeUI. The weak-to-strong, 连板, 精选 and tail sections all share one twelve-column layout.
 * Any tail codes with empty cells go to PatchCloudTailFromKline, which works them out from daily
 * bars on another worker and writes them into cells still showing "-". Both write-backs compare
 * against _cloudGen, so results from an earlier FillCloud are dropped. ReloadTailHist,
 * RejudgeDecide, FillTailHist and the title helpers load, re-score, draw and label the history
 * records.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    // 扫描面板: 隔夜选股扫描 + N字股跟踪。
    public partial class ScanPanel : UserControl
    {
        /// <summary>
        /// Column layout built here: 0 mode, 1 score, 2 six-character code, 3 name, 4 open gap %, 5
        /// close, 6 day %, 7 high %, 8 next-day high %, 9 first seal, 10 sector, 11 reasons.
        /// PatchCloudTailFromKline matches rows on column 2 and fills columns 4 to 8, so those
        /// positions must not move.
        /// </summary>
        void FillCloud(string yyyyMmDd)
        {
            // Nothing is built when the cloud list control does not exist.
            if (_lvCloud == null) return;
            _lblCloudSt.Text = "正在拉取 " + yyyyMmDd + " ...";
            // Each call bumps _cloudGen and keeps its own copy. If the user picks date A and then
            // date B, A's download may finish last, but its gen no longer matches, so only B's
            // rows reach the list.
            int gen = ++_cloudGen;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                bool fromCloud;
                // fromCloud false means the text came from the local cache. A null result means
                // neither the cloud nor the cache had this day.
                string json = HistClient.GetDay(yyyyMmDd, out fromCloud);
                SafeUI(delegate
                {
                    // The list may have been disposed, or a newer FillCloud started, while the
                    // download ran.
                    if (_lvCloud == null || gen != _cloudGen) return;
                    _lvCloud.BeginUpdate();
                    try
                {
                    _lvCloud.Items.Clear();
                    // This return still runs the finally block, so EndUpdate and the re-sort
                    // always follow BeginUpdate.
                    if (json == null) { _lblCloudSt.Text = yyyyMmDd + " · 暂无数据（云端没有这天的记录，本地缓存也没有）"; return; }

                    int rows = 0;
                    // 缺数据的 N字股 代码, 之后用日 K 线补齐。
                    List<string> pend = new List<string>();
                    // A null selection or a non-string item falls back to "全部".
                    string cloudMode = _cmbCloudMode != null && _cmbCloudMode.SelectedItem != null
                        ? _cmbCloudMode.SelectedItem as string : "全部";
                    if (string.IsNullOrEmpty(cloudMode)) cloudMode = "全部";
                    // "全部" turns on every section. It also sets cAll, which stops the tail verdict
                    // filter further down.
                    bool cWk = (cloudMode == "全部" || cloudMode == "⚡弱转强");
                    bool cL12 = (cloudMode == "全部" || cloudMode == "1进2");
                    bool cL23 = (cloudMode == "全部" || cloudMode == "2进3");
                    bool cFt = (cloudMode == "全部" || cloudMode == "今日精选");
                    bool cTail = (cloudMode == "全部" || cloudMode == "N字股尾盘低吸");
                    bool cAll = (cloudMode == "全部");
                    // Counts tail rows dropped by the verdict filter so the status line can say
                    // how many were hidden.
                    int hiddenNTail = 0;
                    // 弱转强(云端 weakStrong)
                    if (cWk)
                    foreach (var it in MiniJson.Items(json, "weakStrong"))
                    {
                        string sym = Str(it, "sym"), nm = Str(it, "name");
                        if (sym.Length == 0) continue;
                        var lvi = new ListViewItem("⚡弱转强");
                        lvi.SubItems.Add("-");
                        // Keeps the last six characters of the symbol, so "sz000001" shows as
                        // "000001".
                        lvi.SubItems.Add(sym.Substring(sym.Length - 6));
                        lvi.SubItems.Add(nm);
                        lvi.SubItems.Add(FmtPctS(Dbl(it, "gapPct")));
                        double cp = Dbl(it, "closePx");
                        lvi.SubItems.Add(cp > 0 ? cp.ToString("F2") : "-");
                        double nw = Dbl(it, "nowPct");
                        // Dbl returns -999 for a missing value, so a test against -900 separates
                        // real numbers from the gap marker.
                        lvi.SubItems.Add(nw > -900 ? FmtPctS(nw) : "-");
                        // Index 6 is the day-% cell just added. It is coloured by sign, with zero
                        // counted as BuyColor.
                        if (nw > -900) lvi.SubItems[6].ForeColor = nw >= 0 ? BuyColor : SellColor;
                        double hp = Dbl(it, "highPct");
                        lvi.SubItems.Add(hp > -900 ? FmtPctS(hp) : "-");
                        double nh = Dbl(it, "nextHighPct");
                        lvi.SubItems.Add(nh > -900 ? FmtPctS(nh) : "-");
                        if (nh > -900) lvi.SubItems[8].ForeColor = nh >= 0 ? BuyColor : SellColor;
                        // Placeholders for the first-seal and sector columns keep the description
                        // in column 11.
                        lvi.SubItems.Add("-"); lvi.SubItems.Add("-");
                        lvi.SubItems.Add(Str(it, "kind") + " · 高开" + FmtPctS(Dbl(it, "gapPct")) + "%"
                            + (hp > -900 ? " · 最高" + FmtPctS(hp) + "%" : "")
                            + (Str(it, "reasonsText").Length > 0 ? " · " + Str(it, "reasonsText") : ""));
                        lvi.ForeColor = Color.FromArgb(0, 130, 200);  // 蓝: 弱转强(不同于连板的深色)
                        // Needed so the per-cell ForeColor values set above are shown instead of
                        // the item's colour.
                        lvi.UseItemStyleForSubItems = false;
                        _lvCloud.Items.Add(lvi);
                        rows++;
                    }

                    // Each helper returns how many rows it added, so rows ends up as the total
                    // across all sections.
                    if (cL12) rows += FillCloudLian(json, "lian12", "1进2", fromCloud);
                    if (cL23) rows += FillCloudLian(json, "lian23", "2进3", fromCloud);

                    // 今日精选 (featured)
                    if (cFt)
                    foreach (var it in MiniJson.Items(json, "featured"))
                    {
                        // 与连板行同一构造, 列顺序一致
                        var lvi = MakeCloudLianItem(it, "精选" + (Str(it, "grp") == "2" ? "(2进3)" : "(1进2)"));
                        // MakeCloudLianItem returns null for a blank symbol. grp "2" gives
                        // "精选(2进3)"; any other value gives "精选(1进2)".
                        if (lvi != null) { lvi.ForeColor = Color.FromArgb(150, 80, 0); _lvCloud.Items.Add(lvi); rows++; }
                    }

                    // N字股尾盘低吸(tail)
                    int nTail = 0; int tailState = -1;   // tailStat.pool: 0=这天涨停池数据不可得
                    // Only the first tailStat entry is read. tailState stays -1 when the entry is
                    // absent.
                    foreach (var mm in MiniJson.Items(json, "tailStat")) { tailState = (int)Dbl(mm, "pool"); break; }
                    if (cTail)
                    foreach (var it in MiniJson.Items(json, "tail"))
                    {
                        string sym = Str(it, "sym");
                        if (sym.Length == 0) continue;
                        // Counted before the verdict filter, so nTail is zero only when the JSON
                        // had no tail entry with a symbol.
                        nTail++;
                        string ht = Str(it, "hasTail").Trim().ToLowerInvariant();
                        // bool 可能写成 "True" 或 "true", 统一转小写再比
                        bool isBuy = (ht == "true" || ht == "1" || ht == "yes");
                        string verdict = Str(it, "verdict");   // 高分/中等/低分

                        // Outside "全部", only 高分 and 中等 rows are listed; every other verdict,
                        // including an empty one, is counted as hidden.
                        if (!cAll && verdict != "高分" && verdict != "中等") { hiddenNTail++; continue; }

                        var lvi = new ListViewItem("N字股" + (verdict.Length > 0 ? "·" + verdict : ""));
                        // 评分列: 买入位优先用 buyScore
                        lvi.SubItems.Add(isBuy ? Str(it, "buyScore") : Str(it, "score"));
                        lvi.SubItems.Add(sym.Length >= 6 ? sym.Substring(sym.Length - 6) : sym);
                        lvi.SubItems.Add(Str(it, "name"));
                        double tgap = Dbl(it, "gapPct");
                        lvi.SubItems.Add(tgap > -900 ? FmtPctS(tgap) : "-");
                        if (tgap > -900) lvi.SubItems[4].ForeColor = tgap >= 0 ? BuyColor : SellColor;
                        double tclose = Dbl(it, "closePx");
                        lvi.SubItems.Add(tclose > 0 ? tclose.ToString("F2") : "-");
                        double tToday = Dbl(it, "todayPct");
                        // Day % is shown only for buy rows. Other rows get "-", which
                        // PatchCloudTailFromKline may fill later if the code was queued.
                        lvi.SubItems.Add(isBuy ? FmtPctS(tToday) : "-");
                        if (isBuy && tToday > -900) lvi.SubItems[6].ForeColor = tToday >= 0 ? BuyColor : SellColor;
                        double tNowHigh = Dbl(it, "highPct");
                        lvi.SubItems.Add(tNowHigh > -900 ? FmtPctS(tNowHigh) : "-");
                        if (tNowHigh > -900) lvi.SubItems[7].ForeColor = tNowHigh >= 0 ? BuyColor : SellColor;
                        double tNextHigh = Dbl(it, "nextHighPct");
                        lvi.SubItems.Add(tNextHigh > -900 ? FmtPctS(tNextHigh) : "-");
                        if (tNextHigh > -900) lvi.SubItems[8].ForeColor = tNextHigh >= 0 ? BuyColor : SellColor;
                        lvi.SubItems.Add("-");
                        string sector = Str(it, "sector");
                        lvi.SubItems.Add(sector.Length > 0 ? sector : "-");
                        // Example: wave1 0.35, pullDays "4" and pull 0.12 give "第一波+35% 回调4天/12%".
                        string reasons = "第一波+" + (Dbl(it, "wave1") * 100).ToString("F0") + "% 回调"
                                       + Str(it, "pullDays") + "天/" + (Dbl(it, "pull") * 100).ToString("F0") + "%";
                        string rt = Str(it, "reasonsText");
                        if (rt.Length > 0) reasons += " · " + rt;
                        string veto = Str(it, "veto");
                        // A veto is put in front of all other reasons so it reads first.
                        if (veto.Length > 0) reasons = "否决:" + veto + " · " + reasons;
                        lvi.SubItems.Add(reasons);
                        lvi.UseItemStyleForSubItems = false;
                        // Score and mode cells take the verdict colour; rows that are neither 高分
                        // nor 中等 are grey.
                        if (verdict == "高分") { lvi.ForeColor = BuyColor; lvi.SubItems[1].ForeColor = BuyColor; }
                        else if (verdict == "中等") { lvi.ForeColor = Color.FromArgb(200, 120, 0); lvi.SubItems[1].ForeColor = Color.FromArgb(200, 120, 0); }
                        else { lvi.ForeColor = Color.Gray; }
                        _lvCloud.Items.Add(lvi);
                        rows++;
                        // The code is queued when the gap, close, high or next-high value is
                        // missing. Day % is not part of this test.
                        if (tgap <= -900 || tclose <= 0 || tNowHigh <= -900 || tNextHigh <= -900) pend.Add(sym);
                    }

                    string tailNote = "";
                    // The note is added only when the tail section is on, it produced nothing, and
                    // the pool flag is 0.
                    if (cTail && nTail == 0)
                    {
                        if (tailState == 0) tailNote = "（N字股：这天涨停池数据已不可得，非策略无票）";
                    }

                    // Expects text shaped like "yyyy-MM-dd HH:mm…". Substring(11,5) takes the time
                    // and Substring(5,11) takes "MM-dd HH:mm".
                    string judgedLine = MiniJson.Str(json, "judgedAt");
                    string judgedTxt = "";
                    if (judgedLine.Length >= 16)
                    {
                        string hhmm = judgedLine.Substring(11, 5);  // "HH:mm"
                        // Ordinal comparison works because HH:mm is zero-padded, so "14:59" sorts
                        // before "15:00" and "15:05" after it.
                        bool closed = string.CompareOrdinal(hhmm, "15:00") >= 0;
                        judgedTxt = " · 判定 " + judgedLine.Substring(5, 11)
                            + (closed ? "（已收盘定型）" : "（盘中快照 —— 当日%还不是收盘涨幅，15:05 定型后才变）");
                    }
                    _lblCloudSt.Text = yyyyMmDd + " · " + cloudMode + " · "
                        + (fromCloud ? "云端拉取" : "本地缓存（服务器没应答）") + " · 共 " + rows + " 条"
                        + judgedTxt
                        + (rows == 0 ? "（这天这个模式没有出票）" : "")
                        + tailNote
                        + (hiddenNTail > 0 ? "（观察池/低分 " + hiddenNTail + " 只未入选，选「全部」可看）" : "");
                    if (pend.Count > 0)
                    {
                        // The closure captures this reference, so the worker sees the finished
                        // list of codes.
                        var pend2 = pend;
                        // Bar fetches run on a separate worker, so the list shows at once and
                        // fills in later.
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate
                        {
                            PatchCloudTailFromKline(gen, yyyyMmDd, pend2);
                        });
                    }
                }
                finally
                {
                    _lvCloud.EndUpdate();
                    // Re-applied after EndUpdate so the newly added rows follow the user's current
                    // sort.
                    ListSort.Reapply(_lvCloud);
                }
                });
            });
        }

        /// <summary>
        /// Runs on a pool thread and makes one daily-bar request per code, 90 bars each, then does
        /// a single UI write. Example: the previous close is 10, the day opens at 10.5, closes at
        /// 10.8 and reaches a high of 11, and the next high is 11.34. That gives gap +5.0, close
        /// 10.80, day +8.0, high +10.0 and next high +5.0.
        /// </summary>
        void PatchCloudTailFromKline(int gen, string yyyyMmDd, List<string> syms)
        {
            DateTime dt;
            // When the date string does not parse, nothing is patched.
            if (!DateTime.TryParse(yyyyMmDd, out dt)) return;
            var got = new Dictionary<string, double[]>();  // sym6 → [今开%, 收盘价, 当日%, 当日最高%, 次日最高%(次日未开盘=MinValue)]
            for (int i = 0; i < syms.Count; i++)
            {
                // Checked before every request, so a newer FillCloud stops this loop part way
                // through.
                if (gen != _cloudGen) return;
                string full = syms[i];
                // Drops the first two characters, so "sh600000" becomes "600000". This is also the
                // key matched against column 2.
                string pure = full.Length > 2 ? full.Substring(2) : full;
                List<ChanAlert.Core.Bar> r = null;
                // A failed fetch is logged and only that code is skipped.
                try { r = ChanAlert.Data.MarketData.GetKline(pure, ChanAlert.Data.Period.Day, 90); }
                catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ScanPanel.PatchCloudTail", ex); }
                if (r == null || r.Count == 0) continue;
                int ri = -1;
                for (int j = 0; j < r.Count; j++)
                {
                    // Takes the first bar on the scan day; its index must be at least 1 so a
                    // previous close exists.
                    if (r[j].Time.Date == dt.Date) { ri = j; break; }
                }
                if (ri <= 0) continue;   // 取不到这天或没前一天, 不补
                double prev = r[ri - 1].Close;
                double close = r[ri].Close;
                // Guards the divisions below against a zero or negative base.
                if (prev <= 0 || close <= 0) continue;
                double nextHi = double.MinValue;   // 次日最高(次日还没开盘=MinValue → 显示 -)
                // Next-day high is measured from this day's close, not from the previous close.
                if (ri + 1 < r.Count && r[ri + 1].High > 0)
                    nextHi = (r[ri + 1].High - close) / close * 100;
                // Order matches the dictionary comment: gap and day % use the previous close,
                // while the close itself is stored as a price.
                got[pure] = new double[]{
                    (r[ri].Open - prev) / prev * 100,
                    close,
                    (close - prev) / prev * 100,
                    (r[ri].High - prev) / prev * 100,
                    nextHi
                };
            }
            // No UI work is done when no code could be computed.
            if (got.Count == 0) return;
            SafeUI(delegate
            {
                // Same generation check as FillCloud, because the user may have changed date while
                // the bars were loading.
                if (_lvCloud == null || gen != _cloudGen) return;
                _lvCloud.BeginUpdate();
                try
                {
                    var list = _lvCloud;
                    foreach (ListViewItem lv in list.Items)
                    {
                        // Rows without the day columns are skipped. Every row built in FillCloud
                        // has 12 cells.
                        if (lv.SubItems.Count < 9) continue;
                        double[] v;
                        // Matching is on column 2's text, so any section's row with the same
                        // six-character code is patched too.
                        if (!got.TryGetValue(lv.SubItems[2].Text, out v)) continue;
                        // Only cells showing "-" or nothing are overwritten; values that came from
                        // the cloud are kept.
                        if (lv.SubItems[4].Text == "-" || lv.SubItems[4].Text.Length == 0)
                        { lv.SubItems[4].Text = FmtPctS(v[0]); lv.SubItems[4].ForeColor = v[0] >= 0 ? BuyColor : SellColor; }
                        if (lv.SubItems[5].Text == "-" || lv.SubItems[5].Text.Length == 0)
                            lv.SubItems[5].Text = v[1].ToString("F2");
                        if (lv.SubItems[6].Text == "-" || lv.SubItems[6].Text.Length == 0)
                        { lv.SubItems[6].Text = FmtPctS(v[2]); lv.SubItems[6].ForeColor = v[2] >= 0 ? BuyColor : SellColor; }
                        if (lv.SubItems[7].Text == "-" || lv.SubItems[7].Text.Length == 0)
                        { lv.SubItems[7].Text = FmtPctS(v[3]); lv.SubItems[7].ForeColor = v[3] >= 0 ? BuyColor : SellColor; }
                        if (lv.SubItems[8].Text == "-" || lv.SubItems[8].Text.Length == 0)
                        {
                            // 次日还没有 K 线时保持原样
                            if (v[4] > -900)
                            { lv.SubItems[8].Text = FmtPctS(v[4]); lv.SubItems[8].ForeColor = v[4] >= 0 ? BuyColor : SellColor; }
                        }
                    }
                }
                finally
                {
                    _lvCloud.EndUpdate();
                    ListSort.Reapply(_lvCloud);
                }
            });
        }

        /// <summary>
        /// Adds one row per item under path using the shared layout. Items with a blank symbol add
        /// no row and are not counted.
        /// </summary>
        int FillCloudLian(string json, string path, string modeText, bool fromCloud)
        {
            int rows = 0;
            foreach (var it in MiniJson.Items(json, path))
            {
                var lvi = MakeCloudLianItem(it, modeText);
                if (lvi != null) { _lvCloud.Items.Add(lvi); rows++; }
            }
            return rows;
        }

        /// <summary>连板/精选行的一行构造。统一口径, 保证各列顺序一致。</summary>
        private ListViewItem MakeCloudLianItem(Dictionary<string, string> m, string modeText)
        {
            string sym = Str(m, "sym");
            if (sym.Length == 0) return null;
            var lvi = new ListViewItem(modeText);
            lvi.UseItemStyleForSubItems = false;
            // Shows scoreRaw in column 1, or "-" when that field is empty.
            lvi.SubItems.Add(Str(m, "scoreRaw").Length > 0 ? Str(m, "scoreRaw") : "-");
            lvi.SubItems.Add(sym.Length >= 6 ? sym.Substring(sym.Length - 6) : sym);
            lvi.SubItems.Add(Str(m, "name"));
            // 连板 and 精选 rows take column 4 from auctionGapPct, while the weak-to-strong and tail
            // rows use gapPct.
            double gp = Dbl(m, "auctionGapPct");
            lvi.SubItems.Add(gp > -900 ? FmtPctS(gp) : "-");
            double cp = Dbl(m, "closePx");
            lvi.SubItems.Add(cp > 0 ? cp.ToString("F2") : "-");
            double nw = Dbl(m, "nowPct");
            lvi.SubItems.Add(nw > -900 ? FmtPctS(nw) : "-");
            if (nw > -900) lvi.SubItems[6].ForeColor = nw >= 0 ? BuyColor : SellColor;
            double hp = Dbl(m, "highPct");
            lvi.SubItems.Add(hp > -900 ? FmtPctS(hp) : "-");
            double nh = Dbl(m, "nextHighPct");
            lvi.SubItems.Add(nh > -900 ? FmtPctS(nh) : "-");
            if (nh > -900) lvi.SubItems[8].ForeColor = nh >= 0 ? BuyColor : SellColor;
            // Column 9 is first seal; it is "-" when the field is empty.
            lvi.SubItems.Add(Str(m, "firstSeal").Length > 0 ? Str(m, "firstSeal") : "-");
            lvi.SubItems.Add(Str(m, "sector").Length > 0 ? Str(m, "sector") : "-");
            lvi.SubItems.Add(Str(m, "reasonsText"));
            return lvi;
        }

        /// <summary>
        /// Returns "" for a null map, a missing key or a null value, so callers can use .Length
        /// without a null check.
        /// </summary>
        static string Str(Dictionary<string, string> m, string k)
        {
            string v;
            return m != null && m.TryGetValue(k, out v) ? (v ?? "") : "";
        }

        /// <summary>
        /// Returns -999 for an empty field, the text "null", or anything that will not parse.
        /// Callers test against -900, and FmtPctS prints "-" for such values.
        /// </summary>
        static double Dbl(Dictionary<string, string> m, string k)
        {
            string v = Str(m, k);
            if (v.Length == 0 || v == "null") return -999;
            double d;
            return double.TryParse(v, out d) ? d : -999;
        }

        /// <summary>
        /// Uses one decimal place, no "%" sign, and a "+" for zero and positive values: 3.456 gives
        /// "+3.5", 0 gives "+0.0", -2 gives "-2.0".
        /// </summary>
        static string FmtPctS(double v)
        {
            if (v < -900) return "-";
            return (v >= 0 ? "+" : "") + v.ToString("F1");
        }

        /// <summary>
        /// N字股跟踪的历史回看: 按日期读扫描历史里「龙头」组的行, 最多 300 条,
        /// 早于 HistEraStart 的日期不再往前读。
        /// </summary>
        public void ReloadTailHist()
        {
            if (_lvTailHist == null) return;
            // Blocks re-entry while a load is running. The flag is cleared in finally even if
            // loading throws.
            if (_histBusy) return;
            _histBusy = true;
            try
            {
                var recs = new List<HistRec>();
                // Dates are walked in the reverse of the order ScanHistory.Dates returns them.
                var dates = ChanAlert.Scan.ScanHistory.Dates(); dates.Reverse();
                // The loop stops taking new dates once 300 records are held.
                for (int i = 0; i < dates.Count && recs.Count < 300; i++)
                {
                    DateTime d;
                    if (DateTime.TryParse(dates[i], out d) && d < HistEraStart) break;  // 再往前不是 N字股跟踪了
                    string date = dates[i];
                    var rows = ChanAlert.Scan.ScanHistory.LoadRows(date, "龙头");
                    if (rows == null || rows.Count == 0) continue;
                    recs.AddRange(ParseTailRows(date, rows));
                }
                // One date can push the count past the cap; for example 295 + 8 = 303 keeps the
                // first 300.
                if (recs.Count > 300) recs = recs.GetRange(0, 300);
                _histLoadDay = DateTime.Now.Date;
                _histRecs = recs;
                LoadHistRangeCache();
                BuildHistRun(recs);   // 一次遍历算出「连涨3天」 —— 之后各界面查表
                RebuildHistList();
                // Set only when every step succeeds; an exception leaves the previous value
                // unchanged.
                _histLoaded = true;
            }
            catch (Exception e) { ChanAlert.Core.ErrLog.Note("ScanPanel.ReloadTailHist", e); }
            finally { _histBusy = false; }
        }

        /// <summary>
        /// 按现行规则对一条历史记录重判: 先过否决项, 有任一条即判低分;
        /// 否则按回调天数/缩量/位置/当日/幅度/板位/第一波算分并给出判定。
        /// </summary>
        static void RejudgeDecide(HistRec hr)
        {
            // A null record is left alone, and nothing is marked as done.
            if (hr == null) return;
            // Every veto that fires is collected, so the reason lists all of them, not just the
            // first.
            var bad = new List<string>();
            if (hr.Amp > Selector.MaxAmpHard) bad.Add("振幅" + hr.Amp.ToString("F1") + "%>" + Selector.MaxAmpHard.ToString("F1") + "%");
            if (hr.Today < -5) bad.Add("当日跌" + hr.Today.ToString("F1") + "%(仍在杀跌)");
            // Volume expanding (Shrink above 1.3) on a down day counts as a veto.
            if (hr.Shrink > 1.3 && hr.Today < 0) bad.Add("放量下跌(出逃特征)");
            // 破坏性规则:
            //   Ma20Dev<-5% / <-15%   回调击穿 20 日线
            //   NewLow==1 且今日跌     仍在创近 5 日新低
            //   boards≥4               高位板回调
            if (hr.Amp > 9) bad.Add("振幅" + hr.Amp.ToString("F1") + "%(分歧剧烈)");
            if (hr.Ma20Dev < -5) bad.Add("跌破20日线" + hr.Ma20Dev.ToString("F1") + "%(趋势破坏)");
            // A deviation below -15 also meets the -5 rule, so both texts appear.
            if (hr.Ma20Dev < -15) bad.Add("破20日线超15%(趋势已坏)");
            if (hr.NewLow == 1 && hr.Today < -1.5) bad.Add("创5日新低且今日续跌");
            if (hr.Boards >= 4) bad.Add(hr.Boards + "板+(高位板回调)");
            if (hr.Wave1 > 0.6) bad.Add("第一波+" + (hr.Wave1 * 100).ToString("F0") + "%(涨幅过大)");

            // Marked done before either outcome, so vetoed records count toward HistPassSuffix
            // progress.
            hr.RejudgeDone = true;
            if (bad.Count > 0) { hr.RejudgePass = false; hr.RejudgeWhy = "✘ 低分 · " + JoinBad(bad); return; }

            // Worked example with no veto: PullDays 5 gives 14; Shrink 0.5 gives 20; PullPct 0.25
            // takes the deep branch, where NewLow 0 gives 8 and ClosePos 50 gives 7; Today -0.8
            // gives 15; PullPct 0.25 gives 15; Boards 1 gives 8; Wave1 0.3 gives 5. The total is
            // 92.
            double score = 0;
            // 回调天数(0~20)
            if (hr.PullDays >= 6) score += 20; else if (hr.PullDays >= 4) score += 14; else if (hr.PullDays == 3) score += 10; else if (hr.PullDays == 2) score += 6; else score += 2;
            // 形态(0~20)
            if (hr.Shrink >= 0.4 && hr.Shrink < 0.55) score += 20; else if (hr.Shrink >= 0.55 && hr.Shrink < 0.7) score += 17; else if (hr.Shrink < 0.4) score += 12; else if (hr.Shrink < 0.9) score += 14; else if (hr.Shrink <= 1.1) score += 10; else score += 4;
            // 位置(0~20, 浅/深分支)
            if (hr.PullPct >= 0.2) {
                if (hr.NewLow != 1) score += 8;
                if (hr.ClosePos >= 40) score += 7;
            } else {                    // 看 20 日线偏离
                double dev = hr.Ma20Dev;
                if (dev >= -3 && dev <= 2) score += 15;
                else if (dev > 2 && dev <= 8) score += 13;
                else if (dev >= -8) score += 11;
                else if (dev >= -15) score += 6;
                else score += 2;
            }
            // 当日(0~15): 温和微负最优
            if (hr.Today > -1.5 && hr.Today <= 0) score += 15;
            else if (hr.Today > -4 && hr.Today <= -1.5) score += 12;
            else if (hr.Today > 0 && hr.Today <= 1) score += 9;
            else if (hr.Today > 1 && hr.Today <= 3) score += 6;
            else if (hr.Today > 3) score += 4;
            else score += 3;
            // 幅度(0~15)
            if (hr.PullPct >= 0.2 && hr.PullPct < 0.35) score += 15; else if (hr.PullPct >= 0.35) score += 3; else if (hr.PullPct >= 0.08) score += 9; else score += 5;
            // 板位(0~8)
            if (hr.Boards == 1) score += 8; else if (hr.Boards <= 3) score += 6;
            // 第一波(0~7)
            if (hr.Wave1 < 0.25) score += 7; else if (hr.Wave1 < 0.4) score += 5; else score += 3;

            int sc = (int)Math.Round(score);
            if (sc > 100) sc = 100;
            // 85 and above is 高分, 75 to 84 is 中等, and below 75 is 低分. The example total of 92 is
            // 高分.
            string verdict = sc >= 85 ? "高分" : (sc >= 75 ? "中等" : "低分");
            // 当日涨幅过大 → 不追
            string noChase = "";
            // Only 高分 is lowered. A 92 with Today +6.0 becomes 中等 with the no-chase note.
            if (hr.Today > 5.0 && verdict == "高分")
            {
                verdict = "中等";
                noChase = "（当日+" + hr.Today.ToString("F1") + "%涨幅过大, 不追）";
            }
            // Only 高分 counts as pass; 中等 is coloured separately by FillTailHist through the "中等"
            // text.
            hr.RejudgePass = (verdict == "高分");
            // For 中等 the text shows the no-chase note when there is one, otherwise the gap to 85;
            // for example 80 gives "距高分差5分".
            if (hr.RejudgePass) hr.RejudgeWhy = "✔ 现规则高分 " + sc + "分（可低吸）";
            else if (verdict == "中等") hr.RejudgeWhy = "△ 现规则中等 " + sc + "分" + (noChase.Length > 0 ? noChase : "（距高分差" + (85 - sc) + "分）");
            else hr.RejudgeWhy = "✘ 现规则低分 " + sc + "分";
        }

        /// <summary>
        /// Joins with " / ", so ["A", "B"] becomes "A / B".
        /// </summary>
        static string JoinBad(List<string> bad)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bad.Count; i++) { if (i > 0) sb.Append(" / "); sb.Append(bad[i]); }
            return sb.ToString();
        }

        /// <summary>按 HistKey 在已加载的历史记录里找对应的一条。</summary>
        private HistRec FindHistRec(string key)
        {
            // Linear scan that returns the first record whose HistKey matches, or null.
            for (int i = 0; i < _histRecs.Count; i++)
                if (HistKey(_histRecs[i].Date, _histRecs[i].Code) == key) return _histRecs[i];
            return null;
        }

        /// <summary>把 recs 列表画上控件(不拉网络数据 —— 日期/基准价/判定先亮)。</summary>
        private void FillTailHist(List<HistRec> recs)
        {
            // Columns: 0 date, 1 code, 2 name, 3 score, 4 verdict, 5 base price, 6 day %, 7 next
            // high, 8 re-judge, 9 reason.
            _lvTailHist.BeginUpdate();
            try
            {
                _lvTailHist.Items.Clear();
                for (int i = 0; i < recs.Count; i++)
                {
                    var hr = recs[i];
                    string key = HistKey(hr.Date, hr.Code);
                    // Each record's base price is written into _histBase under its HistKey,
                    // replacing any earlier value.
                    if (hr.Base > 0) _histBase[key] = hr.Base;
                    var lvi = new ListViewItem(hr.Date);     // 选股日期
                    lvi.SubItems.Add(hr.Code);               // 代码
                    lvi.SubItems.Add(hr.Name);               // 名称
                    lvi.SubItems.Add(string.IsNullOrEmpty(hr.Score) ? "-" : hr.Score);  // 分数
                    lvi.SubItems.Add(string.IsNullOrEmpty(hr.Verdict) ? "-" : hr.Verdict + RunTag(hr.Date, hr.Code));  // 判定(有「连涨N天」挂在后面)
                    lvi.SubItems.Add(hr.Base > 0 ? hr.Base.ToString("F2") : "-");     // 低吸价
                    // 还没拿到数据时先摆「…」——「-」表示取得到却是空, 两者不能混
                    lvi.SubItems.Add(_histDayPct.TryGetValue(key, out double dv) ? FmtPct(dv) : "…"); // 当日%
                    lvi.SubItems.Add(_histNextHi.TryGetValue(key, out double nv) ? FmtPct(nv) : "…"); // 次日高
                    // 重判完成前显示「…」
                    lvi.SubItems.Add(hr.RejudgeDone ? hr.RejudgeWhy : "…");
                    // Pass is BuyColor, any text containing "中等" is orange, and everything else is
                    // SellColor.
                    if (hr.RejudgeDone) lvi.SubItems[8].ForeColor = hr.RejudgePass ? BuyColor : (hr.RejudgeWhy.IndexOf("中等") >= 0 ? Color.FromArgb(200, 120, 0) : SellColor);
                    else lvi.SubItems[8].ForeColor = Color.Silver;
                    lvi.SubItems.Add(hr.Reason);             // 选股原因 + 板块
                    // Tag holds the code alone, not the HistKey.
                    lvi.Tag = hr.Code;
                    // 主列(日期/代码)单独着色 + 日期加粗, 一眼看出同一行的对应关系
                    lvi.UseItemStyleForSubItems = false;
                    lvi.SubItems[0].Font = _fBoldHist;
                    lvi.SubItems[0].ForeColor = Color.FromArgb(40, 60, 110);
                    lvi.SubItems[1].ForeColor = Color.FromArgb(40, 60, 110);
                    // Rows without a base price grey out the "-".
                    if (hr.Base <= 0) lvi.SubItems[5].ForeColor = Color.Silver;
                    // Cached values are coloured now; rows still showing "…" keep the default
                    // colour.
                    if (_histDayPct.TryGetValue(key, out dv)) lvi.SubItems[6].ForeColor = PctColor(dv);
                    if (_histNextHi.TryGetValue(key, out nv)) lvi.SubItems[7].ForeColor = PctColor(nv);
                    _lvTailHist.Items.Add(lvi);
                }
            }
            finally
            {
                _lvTailHist.EndUpdate();
                // 重绘后恢复列表的排序
                ListSort.Reapply(_lvTailHist);
            }
            // The title is set after drawing, and the range pass starts only when there is at
            // least one row.
            SetTailHistTabTitle(HistTitle(recs));
            if (recs.Count > 0) StartHistRangePass();
        }

        /// <summary>
        /// 标题带真实的股票数: 同一只票不同日期会各占一行, 所以按本屏实际列出的代码去重,
        /// 条数与只数不同时两个都写出来。
        /// </summary>
        string HistTitle(List<HistRec> shown)
        {
            bool all = _chkHistAll != null && _chkHistAll.Checked;
            string scope = all ? "全部记录" : "只看可低吸";
            if (shown.Count == 0)
                return all ? "N字股监控 · 暂无记录" : (_histRecs.Count > 0 ? "N字股监控 · 暂无记录（可勾全部）" : "N字股监控 · 暂无记录");
            int par = 0;
            var seen = new Dictionary<string, bool>();
            for (int i = 0; i < shown.Count; i++)
            {
                // Records with an empty code are left out of the stock count, so the count can
                // fall below the row count even without repeats.
                if (string.IsNullOrEmpty(shown[i].Code)) continue;
                if (seen.ContainsKey(shown[i].Code)) continue;
                seen[shown[i].Code] = true;
                par++;
            }
            // Example: 5 rows covering 3 codes give "(5 条 / 3 只票)"; 5 distinct codes give "(5)".
            string cnt = par == shown.Count ? "(" + shown.Count + ")" : "(" + shown.Count + " 条 / " + par + " 只票)";
            return "N字股监控 " + cnt + " · " + scope;
        }

        /// <summary>给历史标签标题补上「平均次日高」, 重判未完时带上进度。</summary>
        void RefreshHistTitleAvg()
        {
            try
            {
                if (_lvTailHist == null || _lvTailHist.Items.Count == 0) return;
                double sum = 0; int n = 0;
                foreach (ListViewItem it in _lvTailHist.Items)
                {
                    if (it.SubItems.Count <= 7) continue;
                    // Removes "%" and "+" before parsing. Cells showing "…" or "-" fail to parse
                    // and are left out of the average.
                    string t = it.SubItems[7].Text.Replace("%", "").Replace("+", "");
                    double v;
                    if (double.TryParse(t, out v)) { sum += v; n++; }
                }
                if (n == 0) return;
                // Example: "+3.00%" and "-1.00%" average to 1.0, shown as "+1.00%".
                double avg = sum / n;
                string baseTitle = HistoricTabTitle();
                if (baseTitle.Length == 0) return;
                // Cuts off any earlier average suffix so repeated calls do not stack. A match at
                // index 0 is not cut.
                int avgAt = baseTitle.IndexOf(" · 平均");
                if (avgAt > 0) baseTitle = baseTitle.Substring(0, avgAt);
                SetTailHistTabTitle(baseTitle + " · 平均次日高 " + FmtPct(avg) + HistPassSuffix());
            }
            catch { }
        }

        /// <summary>「按现规则重判」未跑完时追加 x/y(按 RejudgeDone 计数)。</summary>
        private string HistPassSuffix()
        {
            try
            {
                if (_histRecs == null || _histRecs.Count == 0) return "";
                int done = 0;
                for (int i = 0; i < _histRecs.Count; i++)
                    if (_histRecs[i].RejudgeDone) done++;
                if (done >= _histRecs.Count) return "";  // 跑全了就不要留盖章了
                // Example: 12 of 30 done gives " · 按现规则重判中 12/30".
                return " · 按现规则重判中 " + done + "/" + _histRecs.Count;
            }
            catch { return ""; }
        }

        private string HistoricTabTitle()
        {
            try
            {
                // Returns the text of the tab page that holds the history list directly, or ""
                // when none is found.
                if (_tabs == null || _lvTailHist == null) return "";
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                    if (_tabs.TabPages[i].Controls.Contains(_lvTailHist)) return _tabs.TabPages[i].Text;
            }
            catch { }
            return "";
        }

        // 返 "+26.42%" 或 "-5.31%": 次日高/当日% 列的格式(正数前面加 "+").
        static string FmtPct(double v) { return (v > 0 ? "+" : "") + v.ToString("F2") + "%"; }

        // 返 PctColor by 值: 当日%红绿色着; 近零灰色(不值得染)
        static Color PctColor(double v) { return v > 0.0001 ? BuyColor : (v < -0.0001 ? SellColor : Color.DimGray); }

        private void UpdateTailHistLive(Dictionary<string, ChanAlert.Data.Quote> qs)
        {
        }

        /// <summary>
        /// Returns the path of tailhist_range.tsv under AppConfig.BaseDir, or under the application
        /// base directory if that call throws.
        /// </summary>
        private static string HistRangeCachePath()
        {
            try
            {
                return Path.Combine(AppConfig.BaseDir(), "tailhist_range.tsv");
            }
            catch
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tailhist_range.tsv");
            }
        }
    }
}
