/*
 * Computes, caches and shows per-record history statistics for the N-shape monitor list, fills the
 * 1-to-2 and 2-to-3 candidate lists, and runs the live board-watch loop. StartHistRangePass
 * throttles runs and starts a background thread for HistRangePass. That pass picks unfinished
 * records on the UI thread, then fetches up to 90 daily bars per code and derives range
 * excursions, next-day results, MA5 flags, rejudge features and a stop/target simulation. All
 * results go into dictionaries keyed by HistKey(date, code) and are written to a tab-separated
 * cache file. LoadHistRangeCache reads that file back, so keys already marked done are skipped on
 * later passes, and ApplyHistRangeCells copies the values into list cells on the UI thread.
 * CpLiveLoop loops forever over a copy of the code pool that CpSetPool replaces under _cpLock.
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
    /// 连板候选页：T-1 收盘连板 × 9:25 实时竞价 × 题材/行业 × 封板质量 × 风险过滤，
    /// 两张表：1进2候选、2进3候选（按竞价/综合分排序）。
    /// </summary>
    public partial class ScanPanel : UserControl
    {
        /// <summary>
        /// Each cache line holds date, code, high%, low%, rule result and rule tag. When it has 19
        /// or more fields it also holds the rejudge features, d1/d2, the MA5 fields and the new-low
        /// flag; a 20th field holds the next-day high. Lines that are short, or whose high/low do
        /// not parse, are skipped. An exception is logged and stops loading, and whatever was
        /// loaded before it stays in the dictionaries.
        /// </summary>
        void LoadHistRangeCache()
        {
            try
            {
                string fp = HistRangeCachePath();
                if (!File.Exists(fp)) return;
                // Formatted as yyyy-MM-dd so that the ordinal comparison with the date field
                // further down orders days correctly.
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                foreach (string line in File.ReadAllLines(fp, Encoding.UTF8))
                {
                    if (line.Length == 0) continue;
                    string[] sp = line.Split('\t');
                    if (sp.Length < 4) continue;
                    string key = HistKey(sp[0], sp[1]);
                    double rhi, rlo;
                    if (double.TryParse(sp[2], out rhi) && double.TryParse(sp[3], out rlo))
                    {
                        _histHi[key] = rhi;
                        _histLo[key] = rlo;
                        double rr;
                        // The -9999..99999 window matches the writer's test, so the 999999 "no
                        // simulation" sentinel, which is written as an empty field, is never
                        // restored as a result.
                        if (sp.Length >= 6 && double.TryParse(sp[4], out rr) && rr > -9999 && rr < 99999)
                        { _histRule[key] = rr; _histRuleTag[key] = sp[5]; }

                        // These fields exist only when the writer saw hr.RejudgeDone. Indices 6–10
                        // are amplitude, day change, shrink, close position and MA20 deviation.
                        // The stored pass flag and reason (11–12) are not read; RejudgeDecide
                        // recomputes them from the restored features.
                        if (sp.Length >= 19)
                        {
                            double ra, rtoday, rsh, rcp, mda;
                            if (double.TryParse(sp[6], out ra) && double.TryParse(sp[7], out rtoday)
                                && double.TryParse(sp[8], out rsh) && double.TryParse(sp[9], out rcp) && double.TryParse(sp[10], out mda))
                            {
                                // Features are restored only for records currently in _histRecs.
                                // For any other key, _histRejudgeDone stays unset here.
                                HistRec rhr = FindHistRec(key);
                                if (rhr != null)
                                {
                                    rhr.Amp = ra; rhr.Today = rtoday; rhr.Shrink = rsh;
                                    rhr.ClosePos = rcp; rhr.Ma20Dev = mda; _histDayPct[key] = rtoday;
                                    // An empty field becomes -1, the same "unknown" value the
                                    // writer turns into an empty field.
                                    int rnl; rhr.NewLow = int.TryParse(sp[18], out rnl) ? rnl : -1;
                                    RejudgeDecide(rhr);
                                    _histRejudgeDone[key] = true;
                                }
                            }
                        }
                        if (sp.Length >= 19)
                        {
                            double v;
                            // The writer leaves d1/d2 empty when they are not ready, so a failed
                            // parse leaves the key absent rather than storing the 999999 sentinel.
                            if (double.TryParse(sp[13], out v)) _histD1[key] = v;
                            if (double.TryParse(sp[14], out v)) _histD2[key] = v;
                            if (sp.Length >= 20)
                            {
                                double nh;
                                bool nok = double.TryParse(sp[19], out nh);
                                if (nok) _histNextHi[key] = nh;
                                // 近 20 天内、早于今天的记录若缺次日最高价，则不标完成，留待下次重算
                                DateTime sd;
                                // Example: a record dated five days ago with an empty next-high
                                // field gets isRecent and isYday true and nok false, so it is not
                                // marked done and the next pass recomputes it. The same empty
                                // field on a 30-day-old record, or on today's record, is marked
                                // done. Lines with fewer than 20 fields never set _histRangeDone
                                // here.
                                bool isRecent = DateTime.TryParse(sp[0], out sd)
                                    && (DateTime.Now.Date - sd.Date).TotalDays <= 20;
                                bool isYday = isRecent && String.CompareOrdinal(sp[0], today) < 0;
                                if (nok || !isYday) _histRangeDone[key] = true;
                            }
                            double ma5b;
                            if (double.TryParse(sp[WarmMinute], out ma5b)) _histMa5B[key] = ma5b;
                            bool above5, up5;
                            // "1" maps to true and anything else, including empty, maps to false.
                            // The parse always succeeds, so the key is always set, which
                            // HistPassAllDone relies on.
                            if (bool.TryParse(sp[16] == "1" ? "true" : "false", out above5)) _histAbove5B[key] = above5;
                            if (bool.TryParse(sp[17] == "1" ? "true" : "false", out up5)) _histMa5UpB[key] = up5;
                        }
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.LoadHistRangeCache", ex); }
        }

        /// <summary>
        /// This overload passes rule 0 and an empty tag. Since 0 is inside the valid window,
        /// "0.0000" is written as the rule result.
        /// </summary>
        void AppendHistRangeCache(string date, string code, double hi, double lo)
        { AppendHistRangeCache(date, code, hi, lo, 0, "", FindHistRec(HistKey(date, code))); }
        /// <summary>
        /// The whole file is rewritten on every call: existing lines for the same date and code are
        /// dropped and the new line is appended, so each key keeps exactly one line and the latest
        /// write wins. The cost grows with the file size.
        /// </summary>
        void AppendHistRangeCache(string date, string code, double hi, double lo,
                                        double rule, string ruleTag, HistRec hr)
        {
            try
            {
                string fp = HistRangeCachePath();
                List<string> lines = new List<string>();
                if (File.Exists(fp))
                {
                    foreach (string line in File.ReadAllLines(fp, Encoding.UTF8))
                    {
                        if (line.Length == 0) continue;
                        string[] sp = line.Split('\t');
                        if (sp.Length >= 2 && sp[0] == date && sp[1] == code) continue;
                        lines.Add(line);
                    }
                }
                string key = HistKey(date, code);
                StringBuilder sb = new StringBuilder();
                sb.Append(date).Append('\t').Append(code).Append('\t');
                sb.Append(hi.ToString("F4")).Append('\t').Append(lo.ToString("F4")).Append('\t');
                // Uses the same window as the loader, so a 999999 sentinel writes empty rule and
                // tag fields.
                bool rok = rule > -9999 && rule < 99999;
                sb.Append(rok ? rule.ToString("F4") : "").Append('\t').Append(rok ? (ruleTag ?? "") : "");
                // Field order here must match the indices LoadHistRangeCache reads: 6 amp, 7
                // today, 8 shrink, 9 close position, 10 MA20 deviation, 11 pass, 12 reason, 13 d1,
                // 14 d2, 15 ma5, 16 above, 17 rising, 18 new low, 19 next-day high.
                if (hr != null && hr.RejudgeDone)
                {
                    sb.Append('\t').Append(hr.Amp.ToString("F2"));
                    sb.Append('\t').Append(hr.Today.ToString("F2"));
                    sb.Append('\t').Append(hr.Shrink.ToString("F3"));
                    sb.Append('\t').Append(hr.ClosePos.ToString("F1"));
                    sb.Append('\t').Append(hr.Ma20Dev.ToString("F2"));
                    sb.Append('\t').Append(hr.RejudgePass ? "1" : "0");
                    sb.Append('\t').Append(hr.RejudgeWhy);
                    // d1/d2：未就绪时写空
                    double d1v; bool d1ok = _histD1.TryGetValue(key, out d1v) && d1v < 900000;
                    double d2v; bool d2ok = _histD2.TryGetValue(key, out d2v) && d2v < 900000;
                    sb.Append('\t').Append(d1ok ? d1v.ToString("F4") : "");
                    sb.Append('\t').Append(d2ok ? d2v.ToString("F4") : "");
                    // ma5b："确实算过"才写真值，否则写空（不写 0 冒充成"价在 MA5 下方"）
                    double ma5bv; bool ma5bok = _histMa5B.TryGetValue(key, out ma5bv) && ma5bv > 0;
                    bool aboveV; _histAbove5B.TryGetValue(key, out aboveV);
                    bool upV; _histMa5UpB.TryGetValue(key, out upV);
                    sb.Append('\t').Append(ma5bok ? ma5bv.ToString("F4") : "");
                    sb.Append('\t').Append(ma5bok ? (aboveV ? "1" : "0") : "");
                    sb.Append('\t').Append(ma5bok ? (upV ? "1" : "0") : "");
                    // A NewLow of -1 (not computed) is written as empty, which the loader turns
                    // back into -1.
                    sb.Append('\t').Append(hr.NewLow >= 0 ? hr.NewLow.ToString() : "");
                    double nhv; bool nhok = _histNextHi.TryGetValue(key, out nhv);
                    sb.Append('\t').Append(nhok ? nhv.ToString("F4") : "");
                }
                lines.Add(sb.ToString());
                File.WriteAllLines(fp, lines.ToArray(), Encoding.UTF8);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.AppendHistRangeCache", ex); }
        }

        /// <summary>
        /// The _histRangeBusy guard stops a second pass from overlapping a running one. Example: if
        /// the last pass ended 1.0 s ago, the 2.5 s timer is started, and its Tick (3.5 s after the
        /// end) stops the timer and calls back in, now passing the check.
        /// </summary>
        void StartHistRangePass()
        {
            if (_histRangeBusy) return;
            // 节流：上一轮结束不足 2.5 秒就延后重试，避免两轮同时拉同一批 K 线
            double since = (DateTime.Now - _histPassEnd).TotalSeconds;
            if (since < 2.5)
            {
                if (_histPassTimer == null)
                {
                    _histPassTimer = new System.Windows.Forms.Timer();
                    _histPassTimer.Interval = 2500;
                    _histPassTimer.Tick += (s, e) => { try { _histPassTimer.Stop(); } catch { } StartHistRangePass(); };
                }
                if (!_histPassTimer.Enabled) _histPassTimer.Start();
                return;
            }
            // Busy is set before the thread starts, so a call in the gap returns early. The
            // finally block clears it and stamps _histPassEnd even when the pass throws, so the
            // throttle always measures from the end of the last pass.
            _histRangeBusy = true;
            Thread th = new Thread(delegate()
            {
                try { HistRangePass(); }
                catch (Exception ex) { ErrLog.Note("ScanPanel.HistRangePass", ex); }
                finally { _histRangeBusy = false; _histPassEnd = DateTime.Now; }
            });
            th.IsBackground = true; th.Start();
        }
        void HistRangePass()
        {
            List<string> keys = new List<string>();
            List<string> dates = new List<string>();
            List<string> codes = new List<string>();
            List<double> bases = new List<double>();
            List<double> stops = new List<double>();
            List<double> t1s = new List<double>();
            try
            {
                // Invoke is synchronous, so the lists are complete before the loop below reads
                // them. If Invoke throws, the pass ends without doing any work.
                _lvTailHist.Invoke(new Action(delegate()
                {
                    // 在 UI 线程上读 _histRecs，筛出尚未算完且 Base 有效的记录
                    for (int gi = 0; gi < _histRecs.Count; gi++)
                    {
                        HistRec g = _histRecs[gi];
                        if (g == null || string.IsNullOrEmpty(g.Code)) continue;
                        string key = HistKey(g.Date, g.Code);
                        // A record is skipped only when both its range and its rejudge are done.
                        // Either one missing brings it back into the pass.
                        if (_histRangeDone.ContainsKey(key) && _histRejudgeDone.ContainsKey(key)) continue;
                        if (g.Base <= 0 || g.Base != g.Base) continue; // NaN 没法比较，跳
                        _histBase[key] = g.Base;
                        keys.Add(key); dates.Add(g.Date); codes.Add(g.Code);
                        bases.Add(g.Base);
                        double s = g.Stop, t1 = g.Target1;
                        // A missing stop or target is derived from Base. Example: with Base 10.00
                        // and a StopLossPct of 5, the stop is 9.5 (rounded to 3 decimals).
                        if (s <= 0) s = Math.Round(g.Base * (1 - Selector.StopLossPct / 100.0), 3);
                        if (t1 <= 0) t1 = Math.Round(g.Base * (1 + Selector.Target1Pct / 100.0), 3);
                        stops.Add(s); t1s.Add(t1);
                    }
                }));
            }
            catch { return; }
            if (keys.Count == 0) return;
            // Records beyond the first 40 are not marked done, so a later pass picks them up.
            int limit = keys.Count; if (limit > 40) limit = 40; // 每轮最多 40 条
            int done = 0;
            // 每只独立处理：拉 90 日日 K 线 → 以 base 算区间最高/最低等 → 写进字典和缓存；这里在后台线程，不碰控件。
            for (int i2 = 0; i2 < limit; i2++)
            {
                DateTime d;
                // A date that cannot be parsed can never succeed, so both flags are set to stop
                // retries.
                if (!DateTime.TryParse(dates[i2], out d))
                {
                    _histRangeDone[keys[i2]] = true;
                    _histRejudgeDone[keys[i2]] = true;
                    continue;
                }
                double baseP = bases[i2];
                List<Bar> kl = null;
                try { kl = MarketData.GetKline(codes[i2], Period.Day, 90); }
                catch (Exception ex) { ErrLog.Note("ScanPanel.HistRangePass", ex); }  // 网络失败 / 解析失败
                // 拉不到 K 线：照常标完成，避免反复重试
                if (kl == null || kl.Count == 0)
                {
                    _histRangeDone[keys[i2]] = true;
                    _histRejudgeDone[keys[i2]] = true;
                    continue;
                }
                // Only bars on or after the selection date count. The low and close minimums
                // ignore non-positive prices.
                double maxH = double.MinValue, minL = double.MaxValue, minClose = double.MaxValue;
                bool any = false;
                for (int k = 0; k < kl.Count; k++)
                {
                    if (kl[k].Time.Date < d.Date) continue;
                    if (kl[k].High > maxH) maxH = kl[k].High;
                    if (kl[k].Low < minL && kl[k].Low > 0) minL = kl[k].Low;
                    if (kl[k].Close > 0 && kl[k].Close < minClose) minClose = kl[k].Close;
                    any = true;
                }
                if (!any || maxH <= 0)
                {
                    _histRangeDone[keys[i2]] = true;
                    _histRejudgeDone[keys[i2]] = true;
                    continue;
                }
                // Example: base 10, highest high 11.2 and lowest low 9.4 give hi = 12 and lo = -6.
                double hi = (maxH - baseP) / baseP * 100.0;
                double lo = (minL - baseP) / baseP * 100.0;
                _histHi[keys[i2]] = hi; _histLo[keys[i2]] = lo;
                if (minClose < double.MaxValue && baseP > 0) _histMinClosePct[keys[i2]] = (minClose - baseP) / baseP * 100.0; // 收盘价最大亏（参考，不进判决）
                // 次日/第 2 日收盘盈亏：按 bar 对齐选股日，取其后第 1、2 根（跳过非交易日）
                int iSelB = -1;
                // Requires a bar dated exactly on the selection day. If there is none, d1/d2 keep
                // the 999999 sentinel, which the writer outputs as empty.
                for (int ib = 0; ib < kl.Count; ib++) if (kl[ib].Time.Date == d.Date) { iSelB = ib; break; }
                _histD1[keys[i2]] = 999999; _histD2[keys[i2]] = 999999;
                if (iSelB >= 0 && baseP > 0) { if (iSelB + 1 < kl.Count) _histD1[keys[i2]] = (kl[iSelB + 1].Close - baseP) / baseP * 100.0; if (iSelB + 2 < kl.Count) _histD2[keys[i2]] = (kl[iSelB + 2].Close - baseP) / baseP * 100.0; }
                // 选股日当天涨跌幅（收盘vs前收）
                int si = -1; for (int s = 0; s < kl.Count; s++) { if (kl[s].Time.Date == d.Date) { si = s; break; } }
                // si > 0 is needed because the day change uses the previous bar's close.
                if (si > 0 && kl[si - 1].Close > 0 && kl[si].Close > 0)
                    _histDayPct[keys[i2]] = (kl[si].Close - kl[si - 1].Close) / kl[si - 1].Close * 100.0;
                // 次日最高价相对选股日收盘的涨幅
                if (si >= 0 && si + 1 < kl.Count && kl[si].Close > 0 && kl[si + 1].High > 0)
                    _histNextHi[keys[i2]] = (kl[si + 1].High - kl[si].Close) / kl[si].Close * 100.0;
                // MA5/Ma5Up：选股日的 5 日均线及其是否上行
                int si5 = -1; for (int s5 = 0; s5 < kl.Count; s5++) { if (kl[s5].Time.Date == d.Date) { si5 = s5; break; } }
                // Reset first, so keys always exist after processing. A 0 MA5 means "not computed"
                // and is written as empty.
                _histMa5B[keys[i2]] = 0; _histAbove5B[keys[i2]] = false; _histMa5UpB[keys[i2]] = false;
                // Index 5 or more is needed because the previous MA5 uses bars si5-5..si5-1.
                // Example: closes 10, 11, 12, 13, 14, 15 ending on the selection day give ma5 = 13
                // and prev5 = 12, so the MA5 is rising.
                if (si5 >= 5)
                {
                    double ma5 = 0, prev5 = 0;
                    for (int w = si5 - 4; w <= si5; w++) ma5 += kl[w].Close;
                    ma5 /= 5;
                    for (int w2 = si5 - 5; w2 <= si5 - 1; w2++) prev5 += kl[w2].Close;
                    prev5 /= 5;
                    _histMa5B[keys[i2]] = ma5;
                    _histAbove5B[keys[i2]] = baseP > 0 && baseP >= ma5; // 基价在 5 日均线上方（含等于）
                    _histMa5UpB[keys[i2]] = ma5 > 0 && prev5 > 0 && ma5 > prev5;
                }

                // 重判所需特征：选股日当天的振幅/涨跌幅/缩量/收盘位置/MA20 偏离/新低，写回 hr 后交给 RejudgeDecide
                HistRec hr = FindHistRec(keys[i2]);
                // The previous bar is required because amplitude, change and the averages are all
                // measured against prevClose.
                if (hr != null && si >= 0 && si > 0)
                {
                    double sClose = kl[si].Close, sHigh = kl[si].High, sLow = kl[si].Low;

                    double prevClose = kl[si - 1].Close;
                    double ampS = 0;
                    if (prevClose > 0) ampS = (sHigh - sLow) / prevClose * 100.0;
                    double todayS = 0;
                    if (prevClose > 0) todayS = (sClose - prevClose) / prevClose * 100.0;
                    double avgVol5S = 0; int n5 = 0;
                    for (int w = Math.Max(0, si - 5); w < si; w++) { avgVol5S += kl[w].Volume; n5++; }
                    // Shrink is the selection-day volume divided by the average of up to 5 prior
                    // bars. Example: a prior average of 1,000,000 and a day volume of 600,000 give
                    // 0.6. The value is 1.0 when no prior volume exists.
                    double shrinkS = n5 > 0 && avgVol5S > 0 ? kl[si].Volume / (avgVol5S / n5) : 1.0;
                    // Close position runs from 0 at the low to 1 at the high, with 0.5 for a bar
                    // whose high equals its low; it is stored ×100.
                    double posS = sHigh > sLow ? (sClose - sLow) / (sHigh - sLow) : 0.5;
                    double ma20S = 0; int n20 = 0;
                    // MA20 averages up to 20 bars before the selection day, excluding that day, so
                    // fewer bars are used near the start of the data.
                    for (int w = Math.Max(0, si - 20); w < si; w++) { ma20S += kl[w].Close; n20++; }
                    if (n20 > 0) ma20S /= n20;
                    double dev20S = ma20S > 0 ? (sClose - ma20S) / ma20S * 100.0 : 0;
                    // 回写 hr（RejudgeDecide 读 hr.Amp/Today/Shrink/ClosePos/Ma20Dev）
                    hr.Amp = ampS; hr.Today = todayS; hr.Shrink = shrinkS;
                    hr.ClosePos = posS * 100.0; hr.Ma20Dev = dev20S;
                    // NewLow：选股日最低 < 前 5 日(不含当日)最低
                    double prior5LowS = double.MaxValue;
                    for (int w = Math.Max(0, si - 5); w < si; w++)
                        if (kl[w].Low > 0 && kl[w].Low < prior5LowS) prior5LowS = kl[w].Low;
                    // The 0.001 tolerance stops a low equal to the prior minimum from counting as
                    // a new low.
                    hr.NewLow = prior5LowS < double.MaxValue && kl[si].Low < prior5LowS - 0.001 ? 1 : 0;
                    _histRejudgeDone[keys[i2]] = true;
                    RejudgeDecide(hr);
                }
                else
                {
                    // 日线不够（找不到选股日或其前无 bar）算不了判决——照常标完成避免死等
                    _histRejudgeDone[keys[i2]] = true;
                    // The record is marked as judged and failed, so HistPassAllDone and the list
                    // no longer wait on it.
                    if (hr != null) { hr.RejudgeDone = true; hr.RejudgePass = false; hr.RejudgeWhy = "✘ 历史数据不足（日线不够，无法重判）"; }
                }

                // 规则模拟：从选股日后第一根日线起，持有 TailHoldDays 天内先触止损或目标1即出，否则末日收盘出
                double dayP = 999999; string simTag = "";
                double sStop = stops[i2], sT1 = t1s[i2];
                int iNext = -1;
                // The simulation starts at the first bar strictly after the selection date,
                // skipping non-trading days.
                for (int ix = 0; ix < kl.Count; ix++) { if (kl[ix].Time.Date > d.Date) { iNext = ix; break; } }
                if (iNext >= 0 && sStop > 0 && sT1 > 0)
                {
                    // Example: with iNext = 12 and TailHoldDays = 3 the window is bars 12–14,
                    // clipped to the last available bar.
                    int endI = iNext + Selector.TailHoldDays - 1;
                    if (endI > kl.Count - 1) endI = kl.Count - 1;
                    bool hit = false;
                    for (int idx = iNext; idx <= endI && !hit; idx++)
                    {
                        // Within one bar the stop is checked before the target, so a bar touching
                        // both counts as a stop. The result is the configured percentage, not a
                        // price-based return.
                        if (kl[idx].Low > 0 && kl[idx].Low <= sStop) { dayP = -Selector.StopLossPct; simTag = "止损 " + kl[idx].Time.ToString("MM-dd"); hit = true; break; }
                        if (kl[idx].High >= sT1) { dayP = Selector.Target1Pct; simTag = "目标1 " + kl[idx].Time.ToString("MM-dd"); hit = true; break; }
                    }
                    // With no hit, the result is the close of the window's last bar relative to
                    // base.
                    if (!hit) { dayP = (kl[endI].Close - baseP) / baseP * 100; simTag = "未触到·" + kl[endI].Time.ToString("MM-dd") + "收盘出"; }
                }

                // When no simulation ran, dayP is still 999999, so any earlier rule values for the
                // key are removed.
                if (dayP > -9999 && dayP < 99999)
                { _histRule[keys[i2]] = dayP; _histRuleTag[keys[i2]] = simTag; }
                else { _histRule.Remove(keys[i2]); _histRuleTag.Remove(keys[i2]); }
                _histRangeDone[keys[i2]] = true;

                // Each key is cached as soon as it is computed, so finished work survives an
                // interrupted pass.
                AppendHistRangeCache(dates[i2], codes[i2], hi, lo, dayP, simTag, FindHistRec(keys[i2]));
                // 每 5 条或最后一条才刷新一次表格，免得 UI 消息队列被塞满
                try { Thread.Sleep(35); } catch { }
                done++;
                if (done % 5 == 0 || i2 == limit - 1)
                {
                    // Copies to locals so the queued delegate shows the counts from this moment,
                    // not later loop values.
                    int dn = done, tot = limit;
                    try { BeginInvoke(new Action(delegate()
                    {
                        ApplyHistRangeCells();
                        SetHistTabProgress(dn, tot);
                    })); } catch { }
                }
            }
            // The final refresh applies cells, re-filters and shows the summary.
            // OnHistFilterChanged is called only once every record is complete.
            try
            {
                BeginInvoke(new Action(delegate()
                {
                    ApplyHistRangeCells();
                    SetHistTabProgress(limit, limit);
                    HistFilterInfo flF = new HistFilterInfo();
                    ApplyHistFilter(_histRecs, flF); ShowHistSummary(flF);
                    if (HistPassAllDone()) OnHistFilterChanged();
                }));
            }
            catch { }
        }
        /// <summary>
        /// The title is updated only when done reaches total; partial progress leaves it unchanged.
        /// </summary>
        void SetHistTabProgress(int done, int total)
        {
            try
            {
                if (done < total || _lvTailHist == null) return; // 分轮算时不刷标题
                int c = _lvTailHist.Items.Count;
                SetTailHistTabTitle(c > 0 ? "N字股监控 (" + c + ") · 算完" : "N字股监控 · 暂无记录");
            }
            catch { }
        }
        // 找到装着 _lvTailHist 的页签，标题有变化才赋值，免得多余重绘
        void SetTailHistTabTitle(string title)
        {
            try
            {
                if (_tabs == null || _lvTailHist == null) return;
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                {
                    if (_tabs.TabPages[i].Controls.Contains(_lvTailHist))
                    {
                        if (_tabs.TabPages[i].Text != title) _tabs.TabPages[i].Text = title;
                        return;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns true for an empty list. Otherwise every non-null record needs a rejudge plus
        /// range-done and MA5-above keys, which are set for keys processed by HistRangePass or
        /// loaded with 19+ fields.
        /// </summary>
        bool HistPassAllDone()
        {
            try
            {
                if (_histRecs == null || _histRecs.Count == 0) return true;
                for (int i = 0; i < _histRecs.Count; i++)
                {
                    HistRec hr = _histRecs[i]; if (hr == null) continue;
                    if (!hr.RejudgeDone) return false;
                    string key = HistKey(hr.Date, hr.Code);
                    if (!_histRangeDone.ContainsKey(key)) return false;
                    if (!_histAbove5B.ContainsKey(key)) return false;
                }
                return true;
            }
            catch { return false; } // 读 _histRecs 或转 key 万一异常就当"没全算完"，宁可多看一眼也不误判
        }
        /// <summary>
        /// The row key is built from column 0 (the date) and the code in Tag. Columns 6, 7 and 8
        /// get the day change, the next-day high and the rejudge reason, and rows with fewer than 9
        /// subitems are skipped. A failed reason containing "中等" is shown orange instead of the
        /// sell colour.
        /// </summary>
        void ApplyHistRangeCells()
        {
            if (_lvTailHist == null) return;
            _lvTailHist.BeginUpdate();
            try
            {
                foreach (ListViewItem it in _lvTailHist.Items)
                {
                    string code = it.Tag as string;
                    if (string.IsNullOrEmpty(code) || it.SubItems.Count < 9) continue;
                    string k = HistKey(it.SubItems[0].Text, code);
                    double vDay;
                    if (_histDayPct.TryGetValue(k, out vDay))
                    {
                        string nv = FmtPct(vDay);
                        if (it.SubItems[6].Text != nv) it.SubItems[6].Text = nv;
                        it.SubItems[6].ForeColor = PctColor(vDay);
                    }
                    double vNh;
                    if (_histNextHi.TryGetValue(k, out vNh))
                    {
                        string nv2 = FmtPct(vNh);
                        if (it.SubItems[7].Text != nv2) it.SubItems[7].Text = nv2;
                        it.SubItems[7].ForeColor = PctColor(vNh);
                    }
                    HistRec hr = FindHistRec(k);
                    if (hr != null && hr.RejudgeDone)
                    {
                        it.SubItems[8].Text = hr.RejudgeWhy;
                        it.SubItems[8].ForeColor = hr.RejudgePass ? BuyColor : (hr.RejudgeWhy.IndexOf("中等") >= 0 ? Color.FromArgb(200, 120, 0) : SellColor);
                    }
                }
            }
            catch { }
            finally
            {
                _lvTailHist.EndUpdate();
                ListSort.Reapply(_lvTailHist); // 始终重排，新补上的列也参与排序
            }
        }
        /// <summary>
        /// Makes new lists (null becomes empty) and stores them as the latest picks before queuing
        /// the fill onto the UI thread.
        /// </summary>
        void ShowLianbanEarly(List<Pick> p12, List<Pick> p23)
        {
            try
            {
                if (_lv12 == null || _lv23 == null) return;
                List<Pick> a = new List<Pick>(p12 ?? new List<Pick>());
                List<Pick> b = new List<Pick>(p23 ?? new List<Pick>());
                _lastP12 = a; _lastP23 = b;
                BeginInvoke(new Action(delegate()
                {
                    try
                    {
                        FillLianban(_lv12, a); FillLianban(_lv23, b);
                        SetTabTitle(_lv12, "1进2候选 (" + a.Count + ")" + (AuctionPending() ? "" : " · 算中"));
                        SetTabTitle(_lv23, "2进3候选 (" + b.Count + ")" + (AuctionPending() ? "" : " · 算中"));
                    }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.ShowLianbanEarly", ex); }
                }));
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.ShowLianbanEarly", ex); }
        }
        /// <summary>
        /// Weekends always count as pending. Example: on a weekday 9:24 gives 564 &lt; 565, which
        /// is pending, and 9:25 gives 565, which is not.
        /// </summary>
        static bool AuctionPending()
        {
            DateTime n = DateTime.Now;
            if (n.DayOfWeek == DayOfWeek.Saturday || n.DayOfWeek == DayOfWeek.Sunday) return true;
            int m = n.Hour * 60 + n.Minute;
            return m < 9 * 60 + 25; // 9:25 前尚无竞价实数
        }
        void FillLianban(ListView lv, List<Pick> picks)
        {
            // While pending and not reviewing, the score column shows a waiting placeholder
            // instead of the score.
            bool pending = AuctionPending() && !_reviewing;
            lv.BeginUpdate(); lv.Items.Clear();
            picks = RankPicks(picks);
            if (picks != null)
            {
                foreach (Pick p in picks)
                {
                    ListViewItem li = new ListViewItem(pending ? "等9:25" : p.Score.ToString("F0"));
                    li.SubItems.Add(p.Code);
                    li.SubItems.Add(p.Name);
                    li.SubItems.Add(p.AuctionText);
                    li.SubItems.Add(p.Price.ToString("F2"));
                    li.SubItems.Add(p.ChangePct.ToString("F2"));
                    li.SubItems.Add(FundCell(p));
                    li.SubItems.Add(p.CapText);
                    li.SubItems.Add(string.IsNullOrEmpty(p.SealText) ? "-" : p.SealText);
                    li.SubItems.Add(string.IsNullOrEmpty(p.SealTimeText) ? "-" : p.SealTimeText);
                    li.SubItems.Add(ZtGeneCell(p));
                    li.SubItems.Add("-");
                    List<string> flags = Selector.RiskFlags(p);
                    li.SubItems.Add(Selector.RiskTag(p) + p.ReasonText);
                    li.Tag = p.Code; li.UseItemStyleForSubItems = false;
                    // Scores of 85 and above are bold in the buy colour, 70–84 are orange, and
                    // lower scores are grey.
                    li.SubItems[0].Font = p.Score >= 85 ? _fBoldHist : _fNormHist;
                    li.SubItems[0].ForeColor = p.Score >= 85 ? BuyColor : p.Score >= 70 ? Color.FromArgb(200, 120, 0) : Color.DimGray;
                    // Any risk flag shades the whole row, and from column 3 on it also recolours
                    // the text.
                    if (flags.Count > 0)
                    {
                        for (int c = 0; c < li.SubItems.Count; c++)
                        {
                            li.SubItems[c].BackColor = RiskBack;
                            if (c >= 3) li.SubItems[c].ForeColor = RiskFore;
                        }
                    }
                    // Styled after the risk shading, so the auction cell keeps its own background.
                    // Example: an auction change of 2.5 shows in the buy colour and -1.5 in the
                    // sell colour.
                    if (p.HasAuction)
                    {
                        li.SubItems[3].BackColor = AuctionBack;
                        li.SubItems[3].ForeColor = p.AuctionPct >= 2 ? BuyColor : (p.AuctionPct < -1 ? SellColor : Color.Black);
                        li.SubItems[3].Font = _fBoldHist;
                    }
                    li.SubItems[6].ForeColor = FundCellColor(p);
                    li.SubItems[6].Font = _fBoldHist;
                    lv.Items.Add(li);
                }
            }
            // Re-applies the list's current sort, because the rows were re-added in RankPicks
            // order.
            lv.EndUpdate(); ListSort.Reapply(lv);
        }

        // ============================================ 板块 tab：实时盯盘 ============================================
        // 后台线程循环扫描盯盘池，新发现的买点追加到表格最上面；未开启、tab 不可见或池为空时歇着。
        int CpLiveMs { get { return _cpLiveMs; } }

        /// <summary>
        /// Never returns; every wait is a Sleep on the calling thread. An exception is logged, the
        /// busy flag is cleared, and the loop continues after 3 s.
        /// </summary>
        void CpLiveLoop()
        {
            while (true)
            {
                try
                {
                    if (!_cpLive) { Thread.Sleep(1000); continue; }
                    if (_cpLiveBusy) { Thread.Sleep(500); continue; }   // 上一轮还在跑就别起新的
                    if (_lvCp == null || !_lvCp.Visible) { Thread.Sleep(2000); continue; }  // tab 没开就先歇着
                    List<string> pool = null;
                    // Copies under the lock so CpSetPool can replace the pool while a round is
                    // running.
                    lock (_cpLock) { if (_cpPool != null && _cpPool.Count > 0) pool = new List<string>(_cpPool); }
                    if (pool == null || pool.Count == 0) { Thread.Sleep(2000); continue; }
                    _cpLiveBusy = true;
                    long t0 = Environment.TickCount;
                    int added = CpLiveRound(pool);
                    // Measured with the Environment.TickCount difference, for example 1200 ms for
                    // a round.
                    _cpLiveMs = (int)(Environment.TickCount - t0);   // 上一轮实测耗时
                    _cpLiveRounds++;
                    _cpLiveLastAt = DateTime.Now;
                    _cpLiveBusy = false;
                    if (added > 0) { _cpLiveNewCount += added; PostCp("★ 实时盯盘：新发现 " + added + " 个买点，已追加到表格最上面（本轮盯 " + pool.Count + " 只 / " + _cpLiveMs + "ms）"); }
                    else PostCp("实时盯盘中 · 第 " + _cpLiveRounds + " 轮 · 盯 " + pool.Count + " 只 · " + _cpLiveMs + "ms · 暂未出现新买点（累计新发现 " + _cpLiveNewCount + " 个）");
                    // 按上一轮实测耗时决定歇多久
                    int restMs = 1500;
                    // Faster rounds rest longer: under 800 ms rests 3000 ms, under 2000 ms rests
                    // 2500 ms, and otherwise 1500 ms. Example: a 1200 ms round rests 2500 ms.
                    if (_cpLiveMs < 800) restMs = 3000;
                    else if (_cpLiveMs < 2000) restMs = 2500;
                    Thread.Sleep(restMs);
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.CpLiveLoop", ex); try { _cpLiveBusy = false; } catch { } Thread.Sleep(3000); }
            }
        }
        /// <summary>
        /// Replaces the pool under the lock with the distinct non-empty codes in hit order. Null
        /// hits give an empty pool, which leaves the live loop idle.
        /// </summary>
        void CpSetPool(List<ChanPickScan.Hit> hits)
        { lock (_cpLock) { _cpPool = new List<string>(); if (hits != null)
        { for (int i = 0; i < hits.Count; i++) { if (hits[i] != null && !string.IsNullOrEmpty(hits[i].Code) && !_cpPool.Contains(hits[i].Code)) _cpPool.Add(hits[i].Code); } } } }
    }
}
