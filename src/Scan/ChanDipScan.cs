/*
 * Finds main-board stocks that are in a daily uptrend but have pulled back, and stores the results
 * and a watch list as tab-separated files. Run filters the market snapshot by board and turnover.
 * Worker threads then pass each remaining stock through One, which applies hard gates on daily
 * bars and counts eight conditions. After that, Run fills in names, drops unwanted names, computes
 * 5-minute pivot support, stop and target prices through FillLevels, and sorts the results.
 * Diagnose runs a single code through the same One and FillLevels path and writes a readable
 * trace, optionally replaying a past date. The remaining helpers price dip entries, judge sells,
 * and read or write the watch list, the daily cache and the stop-out log, all in the directory
 * that GetPath resolves under _sync.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.App;
using ChanAlert.Data;

namespace ChanAlert.Scan {

/// <summary>
/// 缠论盘中低吸观察池。
/// 日线形态逐条判定；支撑位/止损/止盈用 5 分钟缠论中枢。
/// </summary>
public static class ChanDipScan {

    /// <summary>
    /// Compared against the 20-day mean turnover in One, in the same units as bar Amount (or
    /// Volume×Close): 0.5e8 is 50 million and is displayed as 0.5 after dividing by 1e8.
    /// </summary>
    public const double MinLiquidity = 0.5e8;
    public const int    NewStockDays = 500;
    /// <summary>
    /// PullLo and PullHi bound the fractional drop from the recent closing high. Shrink is the
    /// highest allowed ratio of recent to earlier 5-day mean volume. ChanSupportFrom also reuses
    /// PullLo as the minimum pivot width relative to price.
    /// </summary>
    public const double PullLo = 0.03, PullHi = 0.10, Shrink = 0.80;
    /// <summary>
    /// Used as a fraction: FillLevels sets the target to price×1.12, and EvalSell reports
    /// take-profit once the gain reaches 0.12.
    /// </summary>
    public const double TakeProfitPct = 0.12;
    /// <summary>
    /// The stop sits 2% under support (support×0.98), and EvalSell uses the same multiplier for its
    /// break-below-support exit.
    /// </summary>
    public const double StopBelowSupport = 0.02;
    public const int    ZtLookback = 30;
    /// <summary>
    /// One counts CondTotal checks and drops a stock that passes fewer than MinPass, so every
    /// returned candidate fails at most two.
    /// </summary>
    public const int    CondTotal = 8, MinPass = 6;
    /// <summary>
    /// Bars requested per stock. One still needs at least 130 returned and a judgement index of at
    /// least 125, so the 120-day average and the 30-day lookback stay in range.
    /// </summary>
    public const int    DailyBars = 400;
    /// <summary>
    /// One counts today's daily bar only from 15:05 on. AfterClose uses only the hour, so it
    /// reports true from 15:00.
    /// </summary>
    public const int    CloseHour = 15;

    // ==================== 扫描 ====================

    public class StopFlag { public volatile bool Stopped; }

    /// <summary>
    /// One fills the price, moving average, pullback, volume, limit-up and pass fields. FillLevels
    /// later fills Support, StopPrice, TargetPrice, DistSupport, DipPrice and Score. Ok is true
    /// only when no counted check failed.
    /// </summary>
    public class Hit {
        public string Code = "", Name = "";
        public double Price, PreClose, ChangePct;
        public double Ma5, Ma10, Ma20, Ma60, Ma120;
        public double Pullback, VolRatio;
        public double Support, StopPrice, TargetPrice;
        public double DistSupport;
        public double DipPrice;     // 建议低吸价 = Min(现价, Support*1.02)
        public int PassCount;
        public int Zt30;
        public string Fail = "";
        public double Score;
        public bool Ok;
    }

    /// <summary>
    /// Snapshot turnover floor for the first cut. It is looser than MinLiquidity, which One applies
    /// later to the 20-day daily average.
    /// </summary>
    const double PrescreenMinAmount = 1.5e7;   // 1500 万
    const int DailyThreads = 4;

    /// <summary>
    /// Returns an empty list when the snapshot is missing or small, when stopped during the daily
    /// phase, or when nothing survives One. Otherwise it returns the named candidates, sorted. The
    /// progress callback runs on worker threads.
    /// </summary>
    public static List<Hit> Run(Action<string> log, Action<int, int> progress, StopFlag stop) {
        var hits = new List<Hit>();
        Dictionary<string, Tdx7709.Snap> snap = null;
        // Any exception while fetching the snapshot is logged and handled the same way as an empty
        // snapshot.
        try { snap = MarketSnapshot.All(); } catch (Exception e) { ErrLog.Note("ChanDipScan.Snap", e); }
        // A snapshot with fewer than 1000 entries is treated as incomplete, and the scan stops
        // with no results.
        if (snap == null || snap.Count < 1000) {
            if (log != null) log("取不到全市场快照(7709)，请确认行情主站能连上。");
            return hits;
        }
        if (log != null) log("全市场快照 " + snap.Count + " 只");

        // 粗筛：主板 + 成交额
        var stage1 = new List<Tdx7709.Snap>();
        foreach (var kv in snap) {
            var z0 = kv.Value;
            if (z0 == null) continue;
            // Drops rows without a positive price, previous close or volume, since later ratios
            // divide by these values.
            if (z0.Price <= 0 || z0.PreClose <= 0 || z0.Volume <= 0) continue;
            string p6 = z0.Pure;
            if (string.IsNullOrEmpty(p6) || p6.Length != 6) continue;
            if (!IsMainBoard(p6)) continue;
            // When Amount is not positive, turnover is estimated as volume×price: for example
            // 2,000,000×10.00 = 2e7, which clears the 1.5e7 floor.
            double amt = z0.Amount > 0 ? z0.Amount : z0.Volume * z0.Price;
            if (amt < PrescreenMinAmount) continue;
            stage1.Add(z0);
        }
        if (log != null) log("主板 + 成交额粗筛后 " + stage1.Count + " 只，开始拉日线 ...");

        var cand = new List<Hit>();
        var th = Math.Min(DailyThreads, 4);
        // Fewer than 64 items run on a single worker, because the thread overhead would outweigh
        // the work.
        if (stage1.Count < 64) th = 1;
        // idx starts at -1 so that the first Interlocked.Increment returns 0. Each worker claims
        // the next index atomically, so each stock is handled by exactly one thread. done counts
        // finished items, including ones that threw.
        int idx = -1, done = 0;
        object addLock = new object();
        var thr = new Thread[th];
        for (int t = 0; t < th; t++) {
            thr[t] = new Thread(() => {
                while (true) {
                    // The stop flag is checked before each new claim, so an item already in
                    // progress still finishes.
                    if (stop != null && stop.Stopped) return;
                    int i = Interlocked.Increment(ref idx);
                    if (i >= stage1.Count) return;
                    try {
                        var h = One(stage1[i]);
                        if (h != null) {
                            // cand is a plain List shared by all workers, so every Add must hold
                            // addLock.
                            lock (addLock) cand.Add(h);
                        }
                    } catch (Exception e) { ErrLog.Note("ChanDipScan.One", e); }
                    int d = Interlocked.Increment(ref done);
                    // Reports every 25th completion plus the final one: with 1000 items it fires
                    // at 25, 50, … 1000.
                    if (progress != null && (d % 25 == 0 || d == stage1.Count))
                        progress(d, stage1.Count);
                }
            });
            // Background threads do not keep the process alive. The Join loop below is what makes
            // Run wait for them.
            thr[t].IsBackground = true; thr[t].Start();
        }
        for (int t = 0; t < th; t++) { try { thr[t].Join(); } catch { } }
        // A stop during the daily phase discards any partial candidates and returns an empty list.
        if (stop != null && stop.Stopped) { if (log != null) log("已停止。"); return hits; }
        if (log != null) log("日线形态筛后 " + cand.Count + " 只（8 条里过 >= " + MinPass + " 条的）");
        if (cand.Count == 0) return hits;

        // 补全名（顺手滤 ST/退市）
        var codes = new List<string>();
        for (int i = 0; i < cand.Count; i++) codes.Add(cand[i].Code);
        Dictionary<string, Quote> qm = null;
        // If the quote call fails, qm stays null and names stay empty. IsBadName returns false for
        // an empty name, so those hits are kept.
        try { qm = MarketData.GetQuotes(codes); }
        catch (Exception e) { ErrLog.Note("ChanDipScan.GetQuotes", e); }
        var cand2 = new List<Hit>();
        for (int i = 0; i < cand.Count; i++) {
            var h = cand[i];
            if (qm != null) {
                Quote q; if (qm.TryGetValue(h.Code, out q) && q != null) h.Name = q.Name;
            }
            // This is the only name-based filter: candidates whose name contains any character
            // IsBadName rejects are dropped here.
            if (IsBadName(h.Name)) continue;
            cand2.Add(h);
        }
        if (log != null) log("排掉 ST/退市后 " + cand2.Count + " 只，开始算 5 分钟中枢支撑 ...");

        // Levels are computed one stock at a time. A stop breaks out of the loop, and the
        // remaining hits keep zero levels but are still sorted and returned.
        for (int i = 0; i < cand2.Count; i++) {
            if (stop != null && stop.Stopped) break;
            var h = cand2[i];
            try { FillLevels(h); }
            catch (Exception e) { ErrLog.Note("ChanDipScan.FillLevels " + h.Code, e); }
        }

        // Ok hits come first, then higher PassCount, then higher Score. For example, two non-Ok
        // hits with 7 passes and scores 1.8 and 1.2 are ordered 1.8 first.
        cand2.Sort(delegate(Hit a, Hit b) {
            if (a.Ok != b.Ok) return a.Ok ? -1 : 1;
            if (a.PassCount != b.PassCount) return b.PassCount - a.PassCount;
            return b.Score.CompareTo(a.Score);
        });

        if (log != null) {
            int ok = 0;
            for (int i = 0; i < cand2.Count; i++) if (cand2[i].Ok) ok++;
            log("完成：可低吸 " + ok + " 只 / 候选 " + cand2.Count + " 只");
        }
        return cand2;
    }

    static Hit One(Tdx7709.Snap s) { return One(s, null, DateTime.MinValue, 0); }

    // 缠论自检：给一只代码，走同一条 One() 路径，把 8 条每条的原始数值摊开。
    // asOf==MinValue 用当前时刻；否则数据截到那个交易日重放。重放时 pxOverride>0 则现价改用它。
    public static string Diagnose(string code) { return Diagnose(code, DateTime.MinValue, 0); }
    /// <summary>
    /// Replays the given date, using its daily close as the price.
    /// </summary>
    public static string Diagnose(string code, DateTime asOf) { return Diagnose(code, asOf, 0); }
    /// <summary>
    /// The code matches an entry when the lower-cased key equals it, the entry's Pure equals it, or
    /// the key ends with it. The first match in dictionary enumeration order wins. Any exception
    /// becomes an error string instead of being thrown.
    /// </summary>
    public static string Diagnose(string code, DateTime asOf, double pxOverride) {
        var sb = new StringBuilder();
        try {
            if (string.IsNullOrEmpty(code)) return "没给代码。";
            string want = code.Trim().ToLowerInvariant();
            var snap = MarketSnapshot.All();
            if (snap == null || snap.Count == 0) return "取不到全市场快照（7709 没连上）。";
            Tdx7709.Snap s = null;
            foreach (var kv in snap) {
                if (kv.Key == null) continue;
                string k = kv.Key.ToLowerInvariant();
                if (k == want || (kv.Value != null && kv.Value.Pure == want) || k.EndsWith(want)) { s = kv.Value; break; }
            }
            if (s == null) return "快照里找不到 " + code + "（可能停牌或代码不对）。";
            sb.AppendLine("── 诊断 " + s.Code + (asOf != DateTime.MinValue ? "（重放: 数据截止 " + asOf.ToString("yyyy-MM-dd") + "）" : "（按当前时刻）") + " ──");
            var h = One(s, sb, asOf, pxOverride);
            // One returns null when a hard gate fails or too few checks pass. Its trace lines
            // already explain which one.
            if (h == null) { sb.AppendLine("→ 结论: 【没进候选表】"); return sb.ToString(); }
            // FillLevels has no date parameter, so it works from whatever 5-minute bars it
            // fetches, in replay mode too.
            FillLevels(h);
            sb.AppendLine("中枢支撑 " + h.Support.ToString("0.00") + "  止损 " + h.StopPrice.ToString("0.00") + "  止盈 " + h.TargetPrice.ToString("0.00"));
            // For a non-Ok hit, the number of missing conditions is CondTotal minus PassCount,
            // followed by the joined failure texts.
            sb.AppendLine("→ 结论: " + (h.Ok ? ("【✔ 可低吸】") : ("【差 " + (CondTotal - h.PassCount) + " 条】" + h.Fail)));
            return sb.ToString();
        } catch (Exception e) { ErrLog.Note("ChanDipScan.Diagnose", e); return "诊断出错: " + e.Message; }
    }

    // 单只的 8 条判定。diag 非空时把每条的判定值和原因逐条写进去（诊断用）。
    // asOf 重放时把数据截到这一天：末根 K 线、涨跌停价、快照价口径（Price/PreClose→该日收盘）都以它为准。
    static Hit One(Tdx7709.Snap s, StringBuilder diag, DateTime asOf, double pxOverride) {
        string code = s.Code;
        if (diag != null)
            diag.AppendLine("现价 " + s.Price.ToString("0.00") + "  昨收 " + s.PreClose.ToString("0.00")
                + "  涨幅 " + s.ChangePct.ToString("0.00") + "%  成交额 " + (s.Amount / 1e8).ToString("0.00") + " 亿"
                + "  主板 " + (IsMainBoard(s.Pure) ? "是" : "否"));

        List<Bar> bars = null;
        // Any fetch exception is swallowed and treated the same as having no bars.
        try { bars = MarketData.GetKline(code, Period.Day, DailyBars); } catch { }
        if (bars == null || bars.Count < 130) {
            if (diag != null) diag.AppendLine("× 日线只有 " + (bars == null ? 0 : bars.Count) + " 根（要 ≥130），直接淘汰。");
            return null;
        }
        if (diag != null) diag.AppendLine("日线 " + bars.Count + " 根，首根 " + bars[0].Time.ToString("yyyy-MM-dd"));

        // last is the index of the bar that all checks are judged on.
        int last = bars.Count - 1;
        if (asOf != DateTime.MinValue) {
            // 重放：找最后一根 ≤ asOf 的 K 线，之后的行情看不见
            last = -1;
            // Scans backward for the latest bar dated on or before asOf, so later bars are
            // ignored.
            for (int i = bars.Count - 1; i >= 0; i--) if (bars[i].Time.Date <= asOf.Date) { last = i; break; }
            if (last < 0) { if (diag != null) diag.AppendLine("× 日线里没有不晚于 " + asOf.ToString("yyyy-MM-dd") + " 的K线。"); return null; }
        } else if (bars[last].Time.Date >= DateTime.Today) {
            var n = DateTime.Now;
            bool after = n.Hour > CloseHour || (n.Hour == CloseHour && n.Minute >= 5);
            if (!after) last--;
        }
        // last ≥ 125 keeps Sma(…,120) (which starts at last-119), the 30-bar limit-up window and
        // the last-9 volume index inside the list.
        if (last < 125) return null;

        // Live mode uses the snapshot's price and previous close.
        double px = s.Price, preClose = s.PreClose;
        if (asOf != DateTime.MinValue) {
            // Replay uses that day's close as the price and the prior bar's close as the previous
            // close.
            px = bars[last].Close;
            if (last > 0) preClose = bars[last - 1].Close;
            if (diag != null) diag.AppendLine("（重放价用这天收盘 " + px.ToString("0.00") + "，前收 " + preClose.ToString("0.00") + "；上面那行是现在的实时价，仅供参考）");
            if (pxOverride > 0) {
                // 现价改用 pxOverride，前收取日线最后一根的收盘
                px = pxOverride;
                // With an override, the replay day's close becomes the previous close, so the
                // override price is judged as the next session's price.
                preClose = bars[last].Close;
                if (diag != null) diag.AppendLine("（现价改按 PT 口径用 " + pxOverride.ToString("0.00") + "，昨收取日线最后一根 " + preClose.ToString("0.00") + "）");
            }
        }
        if (diag != null) diag.AppendLine("判定用最后一根: " + bars[last].Time.ToString("yyyy-MM-dd") + "  收 " + bars[last].Close.ToString("0.00"));

        // 1 次新
        double listDays = (DateTime.Today - bars[0].Time.Date).TotalDays;
        // Age is counted in calendar days from the first fetched bar to today's date.
        if (listDays < NewStockDays) {
            if (diag != null) diag.AppendLine("× 上市才 " + listDays.ToString("0") + " 天（要 >" + NewStockDays + "），算次新，淘汰。");
            return null;
        }
        if (diag != null) diag.AppendLine("√ 上市 " + listDays.ToString("0") + " 天 > " + NewStockDays + "，不是次新。");

        // 2 均线多头
        double ma5 = Sma(bars, last, 5), ma10 = Sma(bars, last, 10), ma20 = Sma(bars, last, 20);
        if (diag != null) diag.AppendLine((ma5 > ma10 && ma10 > ma20 ? "√" : "×") + " 均线多头 MA5=" + ma5.ToString("0.00") + " MA10=" + ma10.ToString("0.00") + " MA20=" + ma20.ToString("0.00") + "（要 MA5>MA10>MA20）");
        // Hard gate: a failed alignment rejects the stock outright, which is why condition (1) is
        // always counted as passed below.
        if (!(ma5 > ma10 && ma10 > ma20)) return null;  // 硬门槛

        // 3 弱势趋势线
        double ma60 = Sma(bars, last, 60), ma120 = Sma(bars, last, 120);
        if (diag != null) diag.AppendLine((ma60 > ma120 && bars[last].Close > ma60 ? "√" : "×") + " 弱势趋势 MA60=" + ma60.ToString("0.00") + " MA120=" + ma120.ToString("0.00") + " 收盘=" + bars[last].Close.ToString("0.00") + "（要 MA60>MA120 且收盘>MA60）");
        // Second hard gate: MA60 must be above MA120 and the judgement close above MA60.
        if (!(ma60 > ma120 && bars[last].Close > ma60)) return null;

        // 4 流动性
        double liq = 0;
        // Averages turnover over the 20 bars from last-19 to last. Volume×Close stands in when a
        // bar has no Amount.
        for (int i = last - 19; i <= last; i++) {
            double amt = bars[i].Amount > 0 ? bars[i].Amount : bars[i].Volume * bars[i].Close;
            liq += amt;
        }
        liq /= 20;
        if (diag != null) diag.AppendLine((liq > MinLiquidity ? "√" : "×") + " 流动性 20 日均额 " + (liq / 1e8).ToString("0.00") + " 亿（要 >" + (MinLiquidity / 1e8).ToString("0.0") + " 亿）");
        // A value exactly equal to MinLiquidity is rejected.
        if (liq <= MinLiquidity) return null;

        var h = new Hit();
        h.Code = code;
        h.PreClose = preClose; h.Price = px;
        // Recomputed from the chosen price and previous close, so replay mode gets a consistent
        // percentage. The snapshot value is used only when preClose is not positive.
        h.ChangePct = preClose > 0 ? (px - preClose) / preClose * 100.0 : s.ChangePct;
        h.Ma5 = ma5; h.Ma10 = ma10; h.Ma20 = ma20; h.Ma60 = ma60; h.Ma120 = ma120;

        // Limit percentage for this code, defaulting to 10 when not positive. With preClose 10.00
        // and lim 10, upper is 11.00 and lower is 9.00.
        double lim = ZtGene.LimitPct(code);
        if (lim <= 0) lim = 10.0;
        double upper = Round2(preClose * (1.0 + lim / 100.0));
        double lower = Round2(preClose * (1.0 - lim / 100.0));

        var fails = new List<string>();
        int pass = 0;
        Action<bool, string> D = null;
        // D is non-null only in diagnose mode. Each check calls it to write a √/× line.
        if (diag != null) D = delegate(bool ok, string txt) { diag.AppendLine((ok ? "√ " : "× ") + txt); };
        pass++; if (D != null) D(true, "(1) 均线多头");   // 均线多头上面已是硬门槛，这里恒真

        // A price within 0.003 of the limit-down price counts as limit-down.
        bool noDown = Math.Abs(px - lower) > 0.003;
        if (D != null) D(noDown, "(2) 非跌停（跌停价 " + lower.ToString("0.00") + "）");
        if (!noDown) fails.Add("跌停"); else pass++;

        // 3 回调适中：昨前 7 日（last-7 ~ last-1，不含今日）的最高收盘价回落 3%~10%
        double high7 = 0;
        // Highest close over the 7 bars from last-7 to last-1, so the judgement bar is not
        // included. With high7 10.00, price 9.40 gives 0.06 (pass) and 9.95 gives 0.005 (fail). If
        // high7 is 0, pull is 0 and fails.
        for (int i = last - 7; i <= last - 1; i++)
            if (bars[i].Close > high7) high7 = bars[i].Close;
        double pull = high7 > 0 ? (high7 - px) / high7 : 0;
        h.Pullback = pull;
        bool pullOk = pull >= PullLo && pull <= PullHi;
        if (D != null) D(pullOk, "(3) 回调 " + (pull * 100).ToString("0.0") + "%（近8日高 " + high7.ToString("0.00") + "，要 3~10%）");
        if (!pullOk) fails.Add("回调" + (pull * 100).ToString("0.0") + "%不在3~10%"); else pass++;

        // 4 缩量：近 5 日均量 ≤ 前 5 日均量 × 80%
        double avg0 = 0, avg1 = 0;
        // Sum of volume for bars last-4..last, compared with bars last-9..last-5. avg0 800 against
        // avg1 1000 gives 0.80, which passes because the test is ≤. If avg1 is 0, vr shows 1.
        for (int i = last - 4; i <= last; i++) avg0 += bars[i].Volume;          // 近 5 日
        for (int i = last - 9; i <= last - 5; i++) avg1 += bars[i].Volume;       // 前 5 日
        avg0 /= 5; avg1 /= 5;
        double vr = avg1 > 0 ? avg0 / avg1 : 1;
        h.VolRatio = vr;
        bool shrink = avg0 <= avg1 * Shrink;
        if (D != null) D(shrink, "(4) 缩量 近5日均量/前5日 = " + vr.ToString("0.00") + "（要 ≤ " + Shrink.ToString("0.0") + "）");
        if (!shrink) fails.Add("未缩量"); else pass++;

        // 5 近期无明显下跌（3 日跌幅 ≥ -3%）
        double ret3 = bars[last - 2].Close > 0 ? (bars[last].Close - bars[last - 2].Close) / bars[last - 2].Close : 0;
        // Compares bar closes only, not px: close[last] against close[last-2]. Going from 10.00 to
        // 9.60 is -4%, which fails.
        bool noSlip = ret3 >= -0.03;
        if (D != null) D(noSlip, "(5) 三日跌幅 " + (ret3 * 100).ToString("0.00") + "%（要 ≥ -3%）");
        if (!noSlip) fails.Add("三日跌幅超3%"); else pass++;

        // 6 单日无明显下跌（单日跌幅 ≥ -1.5%）
        double ret1 = bars[last - 1].Close > 0 ? (bars[last].Close - bars[last - 1].Close) / bars[last - 1].Close : 0;
        // One-bar close change. A drop of exactly -1.5% still passes.
        bool noDrop = ret1 >= -0.015;
        if (D != null) D(noDrop, "(6) 单日跌幅 " + (ret1 * 100).ToString("0.00") + "%（要 ≥ -1.5%）");
        if (!noDrop) fails.Add("单日跌幅过大"); else pass++;

        // 7 非涨停
        bool notUp = px < upper - 0.005;
        // The price must sit more than 0.005 below the limit-up price, which absorbs rounding of
        // quoted prices.
        if (D != null) D(notUp, "(7) 未涨停（涨停价 " + upper.ToString("0.00") + "）");
        if (!notUp) fails.Add("现价涨停"); else pass++;

        // 8 近30日涨停 ≥1
        int zt = 0;
        // from is at least 1, so bars[i-1] always exists. The window is last-29..last (30 bars). A
        // day counts as limit-up when its close-to-close change is at least lim−0.5: with lim 10,
        // that means 9.5% or more.
        int from = Math.Max(1, last - (ZtLookback - 1));
        for (int i = from; i <= last; i++) {
            double pre = bars[i - 1].Close;
            if (pre <= 0) continue;
            double chg = (bars[i].Close - pre) / pre * 100.0;
            if (chg >= lim - 0.5) zt++;
        }
        h.Zt30 = zt;
        if (D != null) D(zt > 0, "(8) 近" + ZtLookback + "日涨停 " + zt + " 次（要 ≥1）");
        if (zt <= 0) fails.Add("近30日无涨停"); else pass++;

        // Ok requires zero failures, which here is the same as passing all 8. Fail joins the
        // failure texts with " · ".
        h.PassCount = pass;
        h.Ok = fails.Count == 0;
        h.Fail = Join(fails, " · ");
        // Candidates below MinPass are dropped, but the trace still lists why.
        if (pass < MinPass) {
            if (diag != null) diag.AppendLine("× 8 条只过 " + pass + " 条（门槛 " + MinPass + " 条），没进候选表: " + h.Fail);
            return null;
        }
        return h;
    }

    // ==================== 中枢支撑位/止损/止盈（5 分钟）====================

    static void FillLevels(Hit h) {
        double support = 0;
        List<Bar> df;
        try {
            // Pulls 120 five-minute bars. A fetch or pivot exception leaves support at 0, which
            // triggers the fallback below.
            df = MarketData.GetKline(h.Code, Period.M5, 120);
            support = ChanSupportFrom(df, h.Price);
        } catch (Exception e) { ErrLog.Note("ChanDipScan.ChanSupport " + h.Code, e); }

        // The fallback is 0.94×price, so a stock always ends up with positive levels whenever its
        // price is positive.
        if (support <= 0) support = Round2(h.Price * 0.94);  // 兜底

        h.Support = support;
        // With support 10.00 and price 10.20: stop 9.80, target 11.42 (11.424 rounded),
        // DistSupport ≈1.96, DipPrice 10.20.
        h.StopPrice = Round2(support * (1 - StopBelowSupport));
        h.TargetPrice = Round2(h.Price * (1 + TakeProfitPct));
        h.DistSupport = h.Price > 0 ? (h.Price - support) / h.Price * 100.0 : 0;
        // 建议低吸价 = min(现价, 中枢支撑×1.02)
        h.DipPrice = BuyPriceOf(support, h.Price);

        // 评分：回调适中、缩量、接近支撑 → 更靠近黄金坑
        double s1 = Math.Min(h.Pullback * 10, 1.0);
        // Score: s1 = min(pullback×10, 1); s2 = 1−VolRatio, floored at 0; s3 drops from 1 to 0 as
        // the price moves 20% away from support. For pullback 0.06, ratio 0.7, price 10.20 and
        // support 10.00: 0.6+0.3+0.9 = 1.8.
        double s2 = Math.Max(0, 1 - h.VolRatio);
        double s3 = h.Support > 0 ? Math.Max(0, 1 - Math.Abs(h.Price - h.Support) / h.Support * 5) : 0;
        h.Score = Math.Round(s1 + s2 + s3, 3);
    }

    // ==================== 低吸价 ====================

    // 低吸价 = Min(现价, 缠论支撑位 × (1 + CoilMargin))，不会高于支撑价。
    //   有支撑：支撑价 = support × 1.02；低吸价 = min(现价, 支撑价)
    //   无支撑：低吸价 = 现价（立即可挂单）
    //   无现价：有支撑时取支撑价，支撑/现价都缺返回 0
    public static double BuyPriceOf(double support, double price) {
        // For support 10.00: price 10.50 gives a cap of 10.20 and returns 10.20; price 9.90
        // returns 9.90. With no price, it returns the cap; with neither input, 0.
        if (price <= 0) return support > 0 ? Round2(support * (1 + CoilMargin)) : 0;
        if (support <= 0) return Round2(price);
        double lim = support * (1 + CoilMargin);
        return Round2(price <= lim ? price : lim);
    }

    // 现价 ≤ 建议低吸价 + 容差（盘中可直接挂单）
    public static bool InDipZone(double support, double dipPrice, double price) {
        // The limit is dipPrice, or support×1.02 when no dipPrice is set. A price equal to the
        // limit counts as in the zone because of the 0.0001 tolerance.
        if (price <= 0) return false;
        double lim = dipPrice > 0 ? dipPrice : (support > 0 ? support * (1 + CoilMargin) : 0);
        if (lim <= 0) return false;
        return price <= lim + 0.0001;
    }

    // 缠论5分钟中枢（支撑位用）：5分钟收盘价的局部极值（左右各 5 根都更低/更高），
    // 取最近 5 个极值点，高点里最低与低点里最高之间的重叠区当中枢，支撑价取其中点。
    // 认不出中枢时兜底 0.94×最新价；K 线不足 50 根时兜底 0.94×参考价。
    public static double ChanSupportFrom(List<Bar> df, double fallbackPrice) {
        // With fewer than 50 bars there are too few to find extrema, so the result falls back to
        // 0.94×fallbackPrice.
        if (df == null || df.Count < 50) return Round2(fallbackPrice * 0.94);
        var closes = new List<double>(df.Count);
        for (int i = 0; i < df.Count; i++) closes.Add(df[i].Close);
        int n = closes.Count;

        var extIdx = new List<int>(); var isHigh = new List<bool>();
        // A close is an extremum only if it is strictly above (or below) all 5 neighbours on each
        // side, so a tie disqualifies it. The last 5 bars can never qualify.
        for (int i = 5; i < n - 5; i++) {
            bool isLo = true, isHi = true;
            for (int j = i - 5; j < i; j++) { if (closes[j] >= closes[i]) isHi = false; if (closes[j] <= closes[i]) isLo = false; }
            for (int j = i + 1; j <= i + 5; j++) { if (closes[j] >= closes[i]) isHi = false; if (closes[j] <= closes[i]) isLo = false; }
            if (isLo) { extIdx.Add(i); isHigh.Add(false); }
            if (isHi) { extIdx.Add(i); isHigh.Add(true); }
        }
        double lastPrice = closes[n - 1];
        // Fewer than 4 extrema fall back to 0.94× the latest five-minute close.
        if (extIdx.Count < 4) return Round2(lastPrice * 0.94);

        // Keeps at most the latest 5 extrema, in time order. At least 2 highs and 2 lows are
        // required among them.
        int start = Math.Max(0, extIdx.Count - 5);
        var lows = new List<double>(); var highs = new List<double>();
        for (int k = start; k < extIdx.Count; k++) {
            if (isHigh[k]) highs.Add(closes[extIdx[k]]); else lows.Add(closes[extIdx[k]]);
        }
        if (lows.Count < 2 || highs.Count < 2) return Round2(lastPrice * 0.94);

        // The overlap band runs from the highest of the lows to the lowest of the highs.
        double lo1 = lows[0]; for (int i = 1; i < lows.Count; i++) if (lows[i] > lo1) lo1 = lows[i];      // 低点里最高 = 中枢下沿
        double hi1 = highs[0]; for (int i = 1; i < highs.Count; i++) if (highs[i] < hi1) hi1 = highs[i];  // 高点里最低 = 中枢上沿
        // The band must be at least 3% of the last close wide. At 10.00 that is 0.30: lows peaking
        // at 9.80 and highs bottoming at 10.20 pass and give support 10.00. A negative width also
        // falls back.
        if (hi1 - lo1 < lastPrice * PullLo)   // 区间重叠不足 3%，认不出中枢，兜底
            return Round2(lastPrice * 0.94);
        return Round2((lo1 + hi1) / 2.0);      // 中枢中点 = 支撑价
    }

    /// <summary>
    /// Margin above support used by BuyPriceOf and InDipZone.
    /// </summary>
    const double CoilMargin = 0.02;             // 低吸 = min(现价, 缠论支撑×1.02)

    // 卖出判定：止损 / 破位 / 止盈 / 持有
    public static string EvalSell(WatchItem w, double price, out double profitPct) {
        // profitPct is a fraction, 0 when either price is missing. Checks run in order stop,
        // break, take-profit. With buy 10, stop 9.5 and support 9.8: 9.5 gives stop, 9.6 gives
        // break (below 9.604), and 11.2 gives take-profit.
        profitPct = w.BuyPrice > 0 && price > 0 ? (price - w.BuyPrice) / w.BuyPrice : 0;

        if (w.StopPrice > 0 && price > 0 && price <= w.StopPrice) return "⛔ 止损";
        if (w.Support > 0 && price > 0 && price < w.Support * (1 - StopBelowSupport)) return "⚠ 破位";
        if (profitPct >= TakeProfitPct) return "⇧ 止盈";
        return "持有";
    }

    // 持有天数（自然日）
    public static int HoldDays(WatchItem w, DateTime today) {
        // An empty or unparsable date returns 0. The parse uses the current culture. The result is
        // whole calendar days between the two dates.
        if (string.IsNullOrEmpty(w.BuyDate)) return 0;
        DateTime d; if (!DateTime.TryParse(w.BuyDate, out d)) return 0;
        return (today.Date - d.Date).Days;
    }

    /// <summary>
    /// Matches both the stop and the break labels that EvalSell returns, by substring.
    /// </summary>
    public static bool IsStopOut(string sellState) {
        if (string.IsNullOrEmpty(sellState)) return false;
        return sellState.IndexOf("止损") >= 0 || sellState.IndexOf("破位") >= 0;
    }

    public static bool AfterClose(DateTime now) { return now.Hour >= CloseHour; }

    public static string GetStopOutPath() {
        try {
            // The stop-out log sits next to the watch file. If GetPath throws or has no directory,
            // it falls back to the application base directory.
            string dir = System.IO.Path.GetDirectoryName(GetPath());
            if (!string.IsNullOrEmpty(dir)) return System.IO.Path.Combine(dir, "dip_stopped.tsv");
        } catch { }
        return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dip_stopped.tsv");
    }

    /// <summary>
    /// Column order must match the Append sequence in SaveStopOut.
    /// </summary>
    const string StopOutHead = "出局日\t代码\t名称\t记录日\t买入价\t止损价\t出局价\t浮动%\t持有天\t状态";

    public class StopOutRow {
        public string Code = "", Name = "";
        public string BuyDate = "";   // 记录日 yyyy-MM-dd（持有起点）
        public string OutDate = "";   // 出局日 yyyy-MM-dd
        public double BuyPrice, StopPrice, OutPrice;
        public double ProfitPct;
        public int HoldDays;
        public string State = "";
    }

    // 追加出局记录（dip_stopped.tsv，和 dip_watch.tsv 同一目录）
    public static bool SaveStopOut(List<StopOutRow> rows) {
        // A null or empty list writes nothing and reports success.
        if (rows == null || rows.Count == 0) return true;
        try {
            string path = GetStopOutPath();
            // The header is written only when the file is new, and rows are then appended. Numbers
            // use invariant formatting, and the file is UTF-8 without a byte-order mark.
            bool fresh = !System.IO.File.Exists(path);
            var sb = new StringBuilder();
            if (fresh) sb.AppendLine(StopOutHead);
            for (int i = 0; i < rows.Count; i++) {
                var r = rows[i];
                sb.Append(r.OutDate).Append('\t').Append(r.Code).Append('\t').Append(r.Name).Append('\t')
                  .Append(r.BuyDate).Append('\t')
                  .Append(r.BuyPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.StopPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.OutPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append((r.ProfitPct * 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.HoldDays.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(r.State).Append('\n');
            }
            System.IO.File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            return true;
        } catch (Exception e) { ErrLog.Note("ChanDipScan.SaveStopOut", e); return false; }
    }

    // ==================== 扫描结果日缓存（重启不丢名单）====================
    // 文件 dip_scan_yyyyMMdd.tsv，同目录；首行 # 时间戳，之后表头 + 每只一行（列见 DayHead）

    const string DayHead = "代码\t名称\t现价\t涨幅%\t中枢支撑\t止损价\t止盈价\t回调%\t量比\t涨停数\t通过条数\t可低吸\t未通过项\t低吸价";

    public static string DayPath(DateTime day) {
        // Unlike GetStopOutPath, this does not catch a GetPath exception, so callers must handle
        // it.
        string dir = System.IO.Path.GetDirectoryName(GetPath());
        if (string.IsNullOrEmpty(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
        return System.IO.Path.Combine(dir, "dip_scan_" + day.ToString("yyyyMMdd") + ".tsv");
    }

    // 把当天扫描结果写成 TSV 缓存（整写，不追加，同一天重扫直接覆盖）
    public static bool SaveDay(List<Hit> hits, DateTime day) {
        try {
            var sb = new StringBuilder();
            // The first line is a '#' line with the day and write time. LoadDay skips it.
            sb.Append("# PT缠论盘中低吸 扫描结果  ").Append(day.ToString("yyyy-MM-dd"))
              .Append("  ").Append(DateTime.Now.ToString("HH:mm:ss")).Append('\n');
            // An empty scan still writes a file with only the '#' line. LoadDay then returns an
            // empty list rather than null, which distinguishes a day scanned with no results from
            // a day never scanned.
            if (hits != null && hits.Count > 0) {
                sb.Append(DayHead).Append('\n');
                for (int i = 0; i < hits.Count; i++) {
                    var h = hits[i];
                    sb.Append(h.Code).Append('\t').Append(h.Name).Append('\t')
                      .Append(h.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(h.ChangePct.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(h.Support.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(h.StopPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(h.TargetPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append((h.Pullback * 100).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(h.VolRatio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(h.Zt30).Append('\t')
                      .Append(h.PassCount).Append('\t')
                      .Append(h.Ok ? "1" : "0").Append('\t')
                      .Append(h.Fail).Append('\t')
                      .Append(h.DipPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            // Overwrites the whole file, so a rescan on the same day replaces the earlier results.
            System.IO.File.WriteAllText(DayPath(day), sb.ToString(), new UTF8Encoding(false));
            return true;
        } catch (Exception e) { ErrLog.Note("ChanDipScan.SaveDay", e); return false; }
    }

    // 读某天的扫描缓存；没有缓存文件或读取出错返回 null
    public static List<Hit> LoadDay(DateTime day) {
        string path = DayPath(day);
        if (!System.IO.File.Exists(path)) return null;
        var list = new List<Hit>();
        try {
            var lines = System.IO.File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i];
                // Skips blank lines and '#' lines, and skips the header by its first column name.
                if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                if (line.IndexOf("代码") == 0) continue;   // 表头
                var f = line.Split('\t');
                // Rows need at least 13 fields. The 14th field (dip price) is optional.
                if (f.Length < 13) continue;
                var h = new Hit();
                h.Code = f[0]; h.Name = f[1];
                h.Price = ParseD(f[2]); h.ChangePct = ParseD(f[3]);
                h.Support = ParseD(f[4]); h.StopPrice = ParseD(f[5]); h.TargetPrice = ParseD(f[6]);
                // Pullback was saved as a percent with one decimal, so it is divided back into a
                // fraction: "6.3" becomes 0.063.
                h.Pullback = ParseD(f[7]) / 100.0; h.VolRatio = ParseD(f[8]);
                h.Zt30 = (int)ParseD(f[9]); h.PassCount = (int)ParseD(f[10]);
                h.Ok = f[11] == "1"; h.Fail = f[12];
                h.DipPrice = f.Length > 13 ? ParseD(f[13]) : 0;
                if (h.DipPrice <= 0) h.DipPrice = BuyPriceOf(h.Support, h.Price);  // 老缓存文件没这列时现场补算
                if (!string.IsNullOrEmpty(h.Code)) list.Add(h);
            }
        } catch (Exception e) { ErrLog.Note("ChanDipScan.LoadDay", e); return null; }
        return list;
    }

    // 该日缓存文件的最后写入时刻（读不到返回 MinValue）
    public static DateTime DaySavedAt(DateTime day) {
        // Returns the local last-write time, or MinValue when the file is missing or unreadable.
        try { string p = DayPath(day); if (System.IO.File.Exists(p)) return System.IO.File.GetLastWriteTime(p); } catch { }
        return DateTime.MinValue;
    }

    static string Pure6(string code) {
        if (string.IsNullOrEmpty(code)) return "";
        string c = code.Trim().ToLowerInvariant();
        // Strips a two-letter sh, sz or bj prefix only when the code is longer than 6 characters,
        // so a plain six-digit code is returned unchanged.
        if (c.Length > 6 && (c.StartsWith("sh") || c.StartsWith("sz") || c.StartsWith("bj"))) return c.Substring(2);
        return c;
    }

    // Hit → 列表行（15 列：代码|名称|结论|低吸价|现价|涨幅|距支撑%|支撑|止损|止盈|回调|量比|涨停数|明细|完整代码）
    public static List<string[]> HitsToRows(List<Hit> hits) {
        // A null list yields no rows, and null entries are skipped.
        var rows = new List<string[]>();
        if (hits == null) return rows;
        for (int i = 0; i < hits.Count; i++) {
            var h = hits[i];
            if (h == null) continue;
            // Column 7 measures distance relative to support ((price−support)/support), while
            // DistSupport divides by price: price 10.20 with support 10.00 shows 2.0 here.
            rows.Add(new string[] {
                Pure6(h.Code),
                h.Name == null ? "" : h.Name,
                h.Ok ? "✔ 可低吸" : ("差 " + (CondTotal - h.PassCount) + " 条"),
                h.DipPrice > 0 ? h.DipPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "-",   // 低吸价=Min(现价,支撑×1.02)
                h.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                h.ChangePct.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                h.Support > 0 ? ((h.Price - h.Support) / h.Support * 100.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "-",
                h.Support > 0 ? h.Support.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "-",
                h.StopPrice > 0 ? h.StopPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "-",
                h.TargetPrice > 0 ? h.TargetPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "-",
                (h.Pullback * 100.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                h.VolRatio.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                h.Zt30.ToString(),
                h.Ok ? ("8 条全过（均线多头·回调适中·缩量·近30日有涨停）") : (h.Fail == null ? "" : h.Fail),
                h.Code,
            });
        }
        return rows;
    }

    // ==================== 存储 ====================

    public class WatchItem {
        public string Code = "", Name = "";
        public string BuyDate = "";
        /// <summary>
        /// EvalSell uses BuyPrice for profit, and StopPrice and Support for exits.
        /// </summary>
        public double BuyPrice, Support, StopPrice, Target;
        public double DipPrice;   // 建议低吸价 = Min(现价, Support×1.02)，扫描时算好带入
    }

    /// <summary>
    /// _sync guards _path. GetPath resolves the default once and caches it.
    /// </summary>
    static readonly object _sync = new object();
    static string _path = "";

    /// <summary>
    /// Setting an empty path makes the next GetPath resolve the default again.
    /// </summary>
    public static void SetPath(string p) { lock (_sync) _path = p; }
    public static string GetPath() {
        lock (_sync) {
            if (!string.IsNullOrEmpty(_path)) return _path;
            // Exceptions from the config base directory are ignored, and the application base
            // directory is used instead.
            try { var dir = AppConfig.BaseDir(); if (!string.IsNullOrEmpty(dir)) _path = System.IO.Path.Combine(dir, "dip_watch.tsv"); } catch { }
            if (string.IsNullOrEmpty(_path)) _path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dip_watch.tsv");
            return _path;
        }
    }

    /// <summary>
    /// Column order must match the indices used by SaveWatch and LoadWatch.
    /// </summary>
    const string WatchHead = "记录日\t代码\t名称\t买入价\t中枢支撑\t止损价\t止盈价\t低吸价";

    public static List<WatchItem> LoadWatch() {
        var list = new List<WatchItem>();
        string path = GetPath();
        // A missing file gives an empty list. A read exception is logged and the items read so far
        // are returned.
        if (!System.IO.File.Exists(path)) return list;
        try {
            var lines = System.IO.File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i];
                if (string.IsNullOrEmpty(line)) continue;
                // Only the first line is checked for the header.
                if (i == 0 && line.IndexOf("代码") >= 0) continue;
                var f = line.Split('\t');
                // At least 4 fields are required. Missing trailing columns parse as 0 through
                // ParseD.
                if (f.Length < 4) continue;
                var w = new WatchItem();
                w.BuyDate = f[0].Trim(); w.Code = f[1].Trim(); w.Name = f.Length > 2 ? f[2].Trim() : ""; w.BuyPrice = ParseD(f.Length>3?f[3]:"0");
                w.Support = ParseD(f.Length>4?f[4]:"0"); w.StopPrice = ParseD(f.Length>5?f[5]:"0"); w.Target = ParseD(f.Length>6?f[6]:"0");
                w.DipPrice = ParseD(f.Length>7?f[7]:"0");
                if (!string.IsNullOrEmpty(w.Code)) list.Add(w);
            }
        } catch (Exception e) { ErrLog.Note("ChanDipScan.LoadWatch", e); }
        return list;
    }

    /// <summary>
    /// Rewrites the whole file each time. A null list throws inside the try, which is logged and
    /// returns false.
    /// </summary>
    public static bool SaveWatch(List<WatchItem> list) {
        try {
            var sb = new StringBuilder();
            sb.AppendLine(WatchHead);
            for (int i = 0; i < list.Count; i++) {
                var w = list[i];
                sb.Append(w.BuyDate).Append('\t').Append(w.Code).Append('\t').Append(w.Name).Append('\t')
                  .Append(w.BuyPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(w.Support.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(w.StopPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(w.Target.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                  .Append(w.DipPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            }
            System.IO.File.WriteAllText(GetPath(), sb.ToString(), new UTF8Encoding(false));
            return true;
        } catch (Exception e) { ErrLog.Note("ChanDipScan.SaveWatch", e); return false; }
    }

    // ==================== 小工具 ====================

    public static bool IsMainBoard(string pure6) {
        // Accepts only six-character codes with one of the listed prefixes.
        if (string.IsNullOrEmpty(pure6) || pure6.Length != 6) return false;
        return pure6.StartsWith("600") || pure6.StartsWith("601") || pure6.StartsWith("603")
            || pure6.StartsWith("605") || pure6.StartsWith("000") || pure6.StartsWith("001");
    }
    public static bool IsBadName(string name) {
        // An empty name passes. Any name containing a Latin S, N or C, a '*', or 退 is rejected.
        if (string.IsNullOrEmpty(name)) return false;
        if (name.IndexOf('S') >= 0 || name.IndexOf('N') >= 0 || name.IndexOf('C') >= 0
          || name.IndexOf('*') >= 0 || name.IndexOf('退') >= 0) return true;
        return false;
    }
    static double Sma(List<Bar> bars, int last, int n) {
        // Mean of the n closes ending at last, inclusive. The caller must ensure last−n+1 ≥ 0.
        double s = 0; for (int i = last - n + 1; i <= last; i++) s += bars[i].Close;
        return s / n;
    }
    /// <summary>
    /// Rounds to two decimals with midpoints away from zero rather than to even.
    /// </summary>
    static double Round2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// Parses with the invariant culture. Anything unparsable, including blank fields, becomes 0.
    /// </summary>
    static double ParseD(string s) { double v; return double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; }
    /// <summary>
    /// Joins with the separator between items, so an empty list gives "".
    /// </summary>
    static string Join(List<string> a, string sep) {
        var sb = new StringBuilder(); for (int i = 0; i < a.Count; i++) { if (i > 0) sb.Append(sep); sb.Append(a[i]); }
        return sb.ToString();
    }
}
}
