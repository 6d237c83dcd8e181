/*
 * Screens the whole A-share market for a pattern-based pick in two layers and returns each
 * matching stock with a readable explanation. Run first builds a market list, from the 7709
 * snapshot or from paged Sina JSON. It then applies cheap filters on price, board prefix and
 * change, fills names and float caps from Tencent batch quotes, and filters by cap and name. Six
 * threads then load daily bars per code and test the pattern in One. FilterAuction can re-check
 * the survivors against a live opening snapshot. LooseMode and the Ms timings are static and
 * shared by every caller, and a StopFlag set from outside ends the list fetch and the per-stock
 * loop early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 照 PT「弱转强N字板」(二进三) 的选股条件实现。
    ///
    /// 【第一层 · 形态(日线)】
    ///   p1 = 流通市值 80~500 亿（宽松模式 30~500 亿）
    ///   p2 = 近100日涨停次数 ≥3（宽松模式 ≥2）
    ///   p3 = 封板成功率 ≥70%
    ///        封板成功率 = 收盘涨幅≥涨停幅度−0.5 的天数 / 最高涨幅≥涨停幅度−0.5 的天数 ×100
    ///   p4 = 最近10日涨幅 > 0
    ///   p5 = 今天未涨停; 最近6根内有涨停, 且与上一次涨停相隔 ≥2 根（宽松模式 ≥1）
    ///   p6 = 收盘价 ≤ 40
    ///   p7 = 封板时间不早于 09:45（1分钟K线第15根）; 涨停当天开盘即封死的剔除
    ///   另剔除创业板(30) / 科创板(68) / ST / 退市 / 新股。
    ///   拿不到 1分钟K线时, p7 放行并在提示里标注「封板时间未取到」。
    ///
    /// 【第二层 · 集合竞价】
    ///   买一价未封死涨停, 开盘涨幅 -3.1% ~ 5.01%, 量比 0.003 ~ 0.3, 今开 ≤ 40。
    ///
    /// 【说明】
    ///   PT 的交易层（tick 大单 / 挂涨停价打板）这里没有 tick 数据, 没有搬过来。
    ///   本页只描述形态, 不判断该不该买。
    /// </summary>
    public static class PtPickScan
    {
        // ===================== PT 条件 + 主程序公共, 全部写死 =====================
        // 每一条都是 PT 原值, 改任何一条都是改策略。

        public const int MaxCodes = 1200;                  // 名单上限（粗筛后）
        public const double MinFloatCap = 80e8;            // p1 下限 = 80亿
        public const double MaxFloatCap = 500e8;           // p1 上限 = 500亿
        /// <summary>
        /// Used three times: on the snapshot price in RunCore, on the last daily close in One, and
        /// on today's opening price in FilterAuction.
        /// </summary>
        public const double MaxPrice = 40.0;               // p6  = 40
        public const int MinZt100 = 3;                     // p2  = 3
        /// <summary>
        /// Compared with SealRate, which is a percentage from 0 to 100, not a fraction.
        /// </summary>
        public const double MinSealRate = 70.0;            // p3  = 70  → 封板成功率 ≥ 70%
        // 宽松模式下的放宽值（只动第1层, 第2层竞价不动）
        public const double LooseMinCapYi = 30;            // 流通市值下限放到 30 亿
        /// <summary>
        /// Replaces MinZt100 in One only while LooseMode is true.
        /// </summary>
        public const int LooseMinZt100 = 2;                // 100日涨停次数 ≥2
        /// <summary>
        /// Replaces the strict gap of 2 bars hard-coded in One while LooseMode is true.
        /// </summary>
        public const int LooseMinGap = 1;                  // 隔 ≥1 个交易日

        /// <summary>
        /// 宽松模式: 市值 30~500 亿, 100日涨停 ≥2 次, 间隔 ≥1 个交易日。
        /// 严格模式(默认): 80~500 亿 / ≥3 次 / ≥2 个交易日 —— 就是 PT 源码原值。
        /// </summary>
        public static bool LooseMode = false;

        /// <summary>最近一次竞价快照的来源: 7709 或 腾讯HTTP, 便于排查。</summary>
        public static string LastSnapSource = "";

        // 耗时(ms): 全市场名单 / 粗筛 / 逐只判 / 合计
        public static int MsMarket = 0;
        /// <summary>
        /// Measured on the same stopwatch as MsMarket and then reduced by it, so it holds only the
        /// filter and name/cap fetch time.
        /// </summary>
        public static int MsPreFilter = 0;
        public static int MsOneLoop = 0;
        /// <summary>
        /// Each run overwrites these static timings, so two runs at once mix their numbers.
        /// </summary>
        public static int MsTotal = 0;

        /// <summary>一只命中的票（第一层形态 + 第二层竞价）。</summary>
        public class Hit
        {
            public string Code = "";
            public string Name = "";
            public double Price;
            public double ChangePct;
            public double FloatCapYi;          // 流通市值(亿)                p1
            public int Zt100;                  // 100日封住涨停次数           p2
            /// <summary>
            /// A day that closes at the threshold also reaches it with its high when High is not
            /// below Close, so this count is at least Zt100 and SealRate stays within 0 to 100.
            /// </summary>
            public int Touch100;               // 100日触及涨停次数(分母)
            public double SealRate;            // 封板成功率(%)               p3
            public double Gain10;              // 最近10日涨幅(%)             p4
            public DateTime ZtDate;            // 最近一次涨停日
            /// <summary>
            /// Between 1 and 6, because One only looks for the last limit-up in the six bars before
            /// today.
            /// </summary>
            public int ZtBarsAgo;              // 距今几根K线
            /// <summary>
            /// Between 1 and 11, because the earlier limit-up is only searched within 11 bars
            /// before the latest one.
            /// </summary>
            public int GapBars;                // 与上一次涨停相隔几根K线      p5(≥2)
            public double ZtOpenPct;           // 涨停当天开盘涨幅(%)
            public double ZtAmp;               // 涨停当天振幅(%)
            /// <summary>
            /// Counts from 1 at the first one-minute bar returned for that day. The bar kept is the
            /// one where the last seal that held began.
            /// </summary>
            public int SealBar;                // 封板是开盘后第几根1分钟K线(0=未取到)
            public bool SealKnown;             // 是否取到了封板时间
            /// <summary>
            /// Stays DateTime.MinValue when the one-minute bars gave no seal.
            /// </summary>
            public DateTime SealTime = DateTime.MinValue; // 封板时间                p7

            // ---------- 竞价快照（第二层）----------
            public double AucBid1;             // 竞价买一价
            public double AucUpPx;             // 涨停价
            public double AucOpen;             // 今日开盘价
            /// <summary>
            /// Percent of today's open over yesterday's close, e.g. open 10.30 on close 10.00 gives
            /// 3.0.
            /// </summary>
            public double AucOpenPct;          // 开盘涨幅(%)
            /// <summary>
            /// Computed in FilterAuction as the snapshot hand count times 100 divided by
            /// yesterday's bar volume.
            /// </summary>
            public double AucLiangBi;          // 量比 = 竞价成交量 / 昨日成交量
            /// <summary>
            /// Set only on hits that pass FilterAuction. Hits returned because the auction layer
            /// kept none still have it false.
            /// </summary>
            public bool AucPass;               // 竞价筛通过: 未封死 + 开盘涨幅 + 量比 + 价≤40

            /// <summary>
            /// Lines are joined with \r\n, and AppendAuctionTip appends a second section to the
            /// same text.
            /// </summary>
            public string Tip = "";
        }

        /// <summary>
        /// 竞价筛所需的当前快照: 今开/昨收/买一/现价/涨跌幅/成交量。
        /// </summary>
        public class Snap
        {
            public double Open;           // 今开
            public double PreClose;       // 昨收
            public double Bid1;           // 买一价
            /// <summary>
            /// Filled from TotalHand on the 7709 path or field 6 on the Tencent path.
            /// </summary>
            public double VolumeShou;     // 成交量(手)
            public double Price;          // 现价
            /// <summary>
            /// Copied from the source as given; FilterAuction recomputes its own opening change
            /// from Open and PreClose.
            /// </summary>
            public double ChangePct;      // 涨跌幅(%)
            public string Name = "";
        }

        // ===================== 全市场名单行 =====================
        private class Row
        {
            public string Code = "";
            public string Name = "";
            public double Price;
            public double PreClose;
            public double ChangePct;
            /// <summary>
            /// Set only when the list comes from Sina pages; the cap filter reads CapYi instead.
            /// </summary>
            public double Nmc;            // 新浪返回的流通市值(万元)
            /// <summary>
            /// Zero means not yet known. FetchNameAndCaps fills it, and RunCore drops any row still
            /// at zero.
            /// </summary>
            public double CapYi;          // 流通市值(亿元)
        }

        /// <summary>扫描停止标志, 由界面线程置位。</summary>
        public class StopFlag
        {
            /// <summary>
            /// Volatile, so worker threads see a Stop from another thread on their next check
            /// without taking a lock.
            /// </summary>
            private volatile bool _stop;

            public bool Stopped
            {
                get { return _stop; }
            }

            /// <summary>
            /// Consumes a pending stop: it returns true at most once per Stop and clears the flag
            /// in the same call.
            /// </summary>
            public bool Take()
            {
                if (!_stop) return false;
                _stop = false;
                return true;
            }

            public void Stop()
            {
                _stop = true;
            }

            /// <summary>
            /// Clears a stop so the same flag object can be reused for another scan.
            /// </summary>
            public void Reset()
            {
                _stop = false;
            }
        }

        /// <summary>逐只判的工作线程共享状态。</summary>
        private sealed class ScanWorker
        {
            /// <summary>
            /// Filled and trimmed before the threads start, and only read afterwards.
            /// </summary>
            public List<Row> Pre;
            /// <summary>
            /// Index of the next unclaimed row, changed only under Lock. It can end up past
            /// Pre.Count by up to the number of threads.
            /// </summary>
            public int Next;
            /// <summary>
            /// Number of rows finished, whether or not they produced a hit or threw.
            /// </summary>
            public int Done;
            public object Lock;
            public List<Hit> Bag;
            /// <summary>
            /// Called on the worker threads themselves with (done, total), so a UI handler has to
            /// marshal back to its own thread.
            /// </summary>
            public Action<int, int> Progress;
            public StopFlag Flag;

            public void Loop()
            {
                while (true)
                {
                    // Checked only before claiming a row, so a stop lets rows already being judged
                    // finish.
                    if (Flag != null && Flag.Stopped) return;
                    int n;
                    lock (Lock)
                    {
                        // Claiming under the lock gives each index to exactly one thread, so no
                        // stock is judged twice.
                        n = Next;
                        Next++;
                    }
                    // A claimed index past the end means the list is used up and this thread
                    // exits.
                    if (n >= Pre.Count) return;
                    try
                    {
                        // One returns null for a stock that fails any condition. Its exceptions
                        // are swallowed, and the row still counts as done.
                        var h = One(Pre[n]);
                        if (h != null)
                        {
                            lock (Lock) { Bag.Add(h); }
                        }
                    }
                    catch { }
                    lock (Lock) { Done++; }
                    // Done is read after the lock is released, so another thread may already have
                    // raised it before this report goes out.
                    if (Progress != null) Progress(Done, Pre.Count);
                }
            }
        }

        // ===================== 名称 + 流通市值: 腾讯批量快照 =====================
        private static void FetchNameAndCaps(List<Row> rows, Action<string> log)
        {
            // Sends codes in batches of 100 per request, e.g. 250 rows make batches of 100, 100
            // and 50. Results are matched back to rows only within their own batch.
            if (rows == null || rows.Count == 0) return;
            int gotName = 0, gotCap = 0;
            for (int off = 0; off < rows.Count; off += 100)
            {
                int cnt = Math.Min(100, rows.Count - off);
                var sb = new StringBuilder();
                for (int q = 0; q < cnt; q++)
                {
                    if (q > 0) sb.Append(',');
                    sb.Append(rows[off + q].Code);
                }
                string body = null;
                try
                {
                    // The response is decoded as GBK so Chinese names come through intact.
                    body = MarketData.HttpGet("https://qt.gtimg.cn/q=" + sb.ToString(), "https://gu.qq.com/", Encoding.GetEncoding("GBK"));
                }
                catch { }
                // A failed batch is skipped. Its rows keep an empty name and zero cap, so the cap
                // filter in RunCore drops them later.
                if (string.IsNullOrEmpty(body)) continue;

                foreach (var line in body.Split(new char[] { ';' }))
                {
                    int a1 = line.IndexOf('"'), a2 = line.LastIndexOf('"');
                    if (a1 < 0 || a2 <= a1) continue;
                    // Each record sits between the first and last double quote of its line, with
                    // fields split on '~'.
                    var cs = line.Substring(a1 + 1, a2 - a1 - 1).Split(new char[] { '~' });
                    // Records with fewer than 45 fields are ignored because the cap is read from
                    // field 44.
                    if (cs.Length < 45) continue;
                    var pure = cs[2];
                    // Field 2 has to be a 6-digit code to be matched against the rows' codes with
                    // their prefixes stripped.
                    if (pure.Length != 6) continue;
                    var name = cs[1];
                    double cap = 0;
                    double.TryParse(cs[44], NumberStyles.Float, CultureInfo.InvariantCulture, out cap); // 流通市值(亿)
                    for (int r = off; r < off + cnt && r < rows.Count; r++)
                    {
                        // Linear search within the batch, stopping at the first row with the same
                        // 6-digit code.
                        if (ZtGene.Pure(rows[r].Code) != pure) continue;
                        if (!string.IsNullOrEmpty(name))
                        {
                            rows[r].Name = name;
                            gotName++;
                        }
                        // A zero or unparsable cap leaves the row's existing CapYi untouched.
                        if (cap > 0)
                        {
                            rows[r].CapYi = cap;
                            gotCap++;
                        }
                        break;
                    }
                }
            }
            if (log != null)
                log(string.Format("已补: 名称 {0} / 流通市值 {1}（共 {2} 只，走腾讯批量，不是全市场）", gotName, gotCap, rows.Count));
        }

        /// <summary>
        /// Delegates to FetchNameAndCaps, so it also fills names.
        /// </summary>
        private static void FetchFloatCaps(List<Row> rows, Action<string> log)
        {
            FetchNameAndCaps(rows, log);
        }

        /// <summary>
        /// Returns a map from code to snapshot. It tries the 7709 snapshot first and uses Tencent
        /// batch quotes only when 7709 is switched off, throws or matches none of the codes.
        /// </summary>
        public static Dictionary<string, Snap> FetchSnapshots(List<string> codes)
        {
            var m = new Dictionary<string, Snap>();
            if (codes == null || codes.Count == 0) return m;

            // ★ 先走通达信 7709 本地快照
            Dictionary<string, Tdx7709.Snap> naMap;
            int i;
            Tdx7709.Snap na;
            Snap s;
            // Both switches must be on for the local snapshot to be tried.
            if (MarketSnapshot.Enabled && Tdx7709Source.Enabled)
            {
                try
                {
                    naMap = MarketSnapshot.All();
                    if (naMap != null && naMap.Count > 0)
                    {
                        for (i = 0; i < codes.Count; i++)
                        {
                            // Codes with no positive price or previous close are left out, and
                            // FilterAuction then counts them as having no snapshot.
                            if (!naMap.TryGetValue(codes[i], out na) || na == null || na.Price <= 0 || na.PreClose <= 0) continue;
                            s = new Snap();
                            s.Open = na.Open; s.PreClose = na.PreClose; s.Bid1 = na.Bid1; s.Price = na.Price;
                            s.ChangePct = na.ChangePct; s.VolumeShou = na.TotalHand; s.Name = "";
                            m[codes[i]] = s;
                        }
                        // Any match at all returns the 7709 result. Codes it lacked are not looked
                        // up on the Tencent path.
                        if (m.Count > 0)
                        {
                            LastSnapSource = "7709(" + naMap.Count + "只)";
                            return m;
                        }
                    }
                }
                catch (Exception ex2) { ErrLog.Note("PtPickScan.FetchSnapshots.7709", ex2); }
            }

            LastSnapSource = "腾讯HTTP";
            // Empties the map so nothing from the 7709 attempt mixes into the HTTP result.
            m.Clear();
            const int BATCH = 100;
            // ---------- 腾讯批量快照: 每页 100 只, 每页最多重试 3 次 ----------
            for (int o = 0; o < codes.Count; o += BATCH)
            {
                int cnt = Math.Min(BATCH, codes.Count - o);
                var sb = new StringBuilder();
                for (int q = 0; q < cnt; q++)
                {
                    if (q > 0) sb.Append(",");
                    sb.Append(codes[o + q]);
                }
                string body = null;
                // Up to three tries per page with a 250 ms wait after each failed try. A page
                // counts as received only if its body contains '~'.
                for (int att = 1; att <= 3; att++)
                {
                    try
                    {
                        body = MarketData.HttpGet(
                            "https://qt.gtimg.cn/q=" + sb.ToString(),
                            "https://gu.qq.com/");
                    }
                    catch { body = null; }
                    if (!string.IsNullOrEmpty(body) && body.IndexOf('~') > 0) break;
                    body = null;
                    Thread.Sleep(250);
                }
                // A page that failed all tries is left out, and its codes get no snapshot.
                if (!string.IsNullOrEmpty(body))
                    ParseSnapshots(body, codes, o, cnt, m);
            }
            return m;
        }

        /// <summary>
        /// 解析腾讯的批量快照(可能多行, 以 ';' 分隔, 字段以 '~' 分隔)。
        /// 代码取自变量名 v_xxx=; 取不到时按输入顺序对应第 off+used 只。
        /// </summary>
        private static void ParseSnapshots(string body, List<string> codes, int off, int cnt, Dictionary<string, Snap> into)
        {
            // Records are split on ';'. The code comes from the v_ variable name; when there is
            // none, the position within this batch decides the code.
            var rows = body.Split(new char[] { ';' });
            int used = 0;
            for (int i = 0; i < rows.Length; i++)
            {
                var line = rows[i];
                if (string.IsNullOrEmpty(line)) continue;
                int a1 = line.IndexOf('"'), a2 = line.LastIndexOf('"');
                if (a1 < 0 || a2 <= a1) continue;
                var p = line.Substring(a1 + 1, a2 - a1 - 1);
                if (p.Length == 0) continue;
                var cs = p.Split(new char[] { '~' });
                // Short records still advance the position counter so the positional fallback
                // stays aligned with the request order.
                if (cs.Length < 38) { used++; continue; }
                var code = "";
                int vpos = line.IndexOf("v_");
                if (vpos >= 0)
                {
                    int eq = line.IndexOf('=', vpos);
                    // The key is the text between "v_" and '=', trimmed, and so follows the code
                    // as written in the response.
                    if (eq > vpos) code = line.Substring(vpos + 2, eq - vpos - 2).Trim();
                }
                if (code.Length == 0)
                {
                    int idx = off + used;
                    // A position beyond this batch or the code list cannot be matched, and the
                    // record is skipped.
                    if (idx >= off + cnt || idx >= codes.Count) { used++; continue; }
                    code = codes[idx];
                }
                used++;
                var s = new Snap();
                s.Name = cs[1];
                double v;
                if (double.TryParse(cs[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) s.Price = v;
                if (double.TryParse(cs[4], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) s.PreClose = v;
                if (double.TryParse(cs[5], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) s.Open = v;
                if (double.TryParse(cs[6], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) s.VolumeShou = v;
                if (double.TryParse(cs[9], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) s.Bid1 = v;           // 买一价
                if (double.TryParse(cs[32], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) s.ChangePct = v;
                // A later record with the same code overwrites an earlier one.
                into[code] = s;
            }
        }

        /// <summary>第二层 = 集合竞价筛: 竞价快照 → 未封死 + 开盘涨幅 + 量比 + 价格, 照 PT pq_select。</summary>
        public static List<Hit> FilterAuction(List<Hit> first, Action<string> log)
        {
            // Returns a new list of the hits that pass. It writes the auction fields into those
            // Hit objects themselves, and hits that fail keep their earlier values.
            var outList = new List<Hit>();
            if (first == null || first.Count == 0) return outList;

            var codes = new List<string>();
            for (int i = 0; i < first.Count; i++)
                if (first[i] != null && !string.IsNullOrEmpty(first[i].Code)) codes.Add(first[i].Code);

            var snap = FetchSnapshots(codes);
            if (log != null) log(string.Concat("竞价快照取到 ", snap.Count, "/", codes.Count, " 只, 开始按 PT 竞价条件筛 ..."));

            int rNoSnap = 0, rJing = 0, rGap = 0, rVol = 0, rHigh = 0;
            for (int i = 0; i < first.Count; i++)
            {
                var h = first[i];
                if (h == null) continue;
                Snap s;
                // Without a usable snapshot and previous close the opening checks cannot be
                // computed, so the stock is rejected, not passed.
                if (!snap.TryGetValue(h.Code, out s) || s == null || s.PreClose <= 0)
                {
                    rNoSnap++; // 取不到快照 → 不能算过(宁可剔除别放进不合规的票)
                    continue;
                }
                // A non-positive limit falls back to 10 percent.
                double lp = ZtGene.LimitPct(h.Code); if (lp <= 0) lp = 10;

                // ---------- 竞价封死涨停 = 剔除(买不进) ----------
                double upPx = Math.Round(s.PreClose * (1 + lp / 100.0), 2);
                if (s.Bid1 > 0 && s.Bid1 >= upPx - 0.001) { rJing++; continue; }

                // ---------- 开盘涨幅不在 -3.1% ~ 5.01% = 剔除 ----------
                double open = (s.Open - s.PreClose) / s.PreClose * 100.0;
                if (open < -3.1 || open > 5.01) { rGap++; continue; }

                // ---------- 量比 = 竞价成交量 / 昨日成交量 ----------
                double yest = 0;
                try
                {
                    var bars = MarketData.GetKline(h.Code, Period.Day, 10);
                    if (bars != null && bars.Count >= 2)
                    {
                        int tail = bars.Count - 1; // 默认最后一根
                        // If the latest daily bar is dated today, it is the day still forming and
                        // cannot be yesterday, so the bar before it is used.
                        if (bars[tail].Time.Date >= DateTime.Now.Date && tail >= 1) tail--; // 实时可能已合成"今天"的残bar, 取再前一根
                        yest = bars[tail].Volume;
                        // If the bar chosen is still dated today, the bar one further back is used
                        // instead.
                        if (yest > 0 && bars.Count >= 3) // 仍是今天的 bar 就再往前一根
                        { if (bars[tail].Time.Date >= DateTime.Now.Date) yest = bars[tail - 1].Volume; }
                    }
                }
                catch { }
                // Without a positive volume for yesterday the ratio cannot be formed, so the stock
                // counts as a volume failure.
                if (yest <= 0) { rVol++; continue; }
                // For example, 5,000 hands give 500,000; divided by a volume of 10,000,000 that
                // makes 0.05, which passes.
                double lb = s.VolumeShou * 100 / yest;
                // Both bounds are exclusive, so exactly 0.003 or 0.3 is rejected.
                if (lb <= 0.003 || lb >= 0.3) { rVol++; continue; }
                // Checks the opening price, not the last price, against the 40 limit.
                if (s.Open > MaxPrice) { rHigh++; continue; }

                h.AucBid1 = s.Bid1;
                h.AucUpPx = upPx;
                h.AucOpen = s.Open;
                h.AucOpenPct = open;
                h.AucLiangBi = lb;
                h.AucPass = true;
                outList.Add(h);
            }

            if (log != null)
            {
                log(string.Concat("竞价筛: 通过 ", outList.Count, " 只, 剔除 ",
                    rNoSnap + rJing + rGap + rVol + rHigh, " 只"));
                log(string.Concat("  · 已封死(买一价≥涨停价) ", rJing,
                    " / 开盘异常 ", rGap, " / 量比不在0.003~0.3 ",
                    rVol, " / 开盘>40元 ", rHigh, " / 取不到快照 ", rNoSnap));
            }
            return outList;
        }

        // ===================== 全市场名单: 先 7709, 回退新浪分页 =====================
        private static List<Row> FetchMarketFrom7709(Action<string> log)
        {
            // Returns null when the snapshot throws or is empty, so FetchMarket can fall back.
            // Rows leave Name empty and CapYi zero for FetchNameAndCaps to fill.
            Dictionary<string, Tdx7709.Snap> all = null;
            try
            {
                all = MarketSnapshot.All();
            }
            catch (Exception ex) { ErrLog.Note("PtPickScan.FetchMarketFrom7709", ex); }
            if (all == null || all.Count == 0) return null;

            var list = new List<Row>(all.Count);
            foreach (var kv in all)
            {
                var na = kv.Value;
                // Rows without a positive price and previous close are dropped here, before any
                // filter.
                if (na == null || na.Price <= 0 || na.PreClose <= 0) continue;
                if (na.Pure.Length != 6) continue;
                var row = new Row();
                row.Code = na.Code;
                row.Name = "";
                row.Price = na.Price;
                row.PreClose = na.PreClose;
                row.ChangePct = na.ChangePct;
                row.CapYi = 0;
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// Returns the market list. The 7709 list is used only when it has more than 1000 rows,
        /// otherwise Sina JSON pages of 100 rows each are fetched on eight threads.
        /// </summary>
        private static List<Row> FetchMarket(Action<string> log, StopFlag stop)
        {
            var fromTdx = FetchMarketFrom7709(log);
            if (fromTdx != null && fromTdx.Count > 1000)
            {
                if (log != null) log(string.Concat("名单来源: 通达信7709 全市场快照 ", fromTdx.Count, " 只（不走新浪 58 页）"));
                return fromTdx;
            }
            if (log != null) log("7709 快照拿不到名单，回退新浪分页");

            var list = new List<Row>();
            var seen = new HashSet<string>();
            int total = 0;
            try
            {
                var countUrl = "https://vip.stock.finance.sina.com.cn/quotes_service/api/json_v2.php/Market_Center.getHQNodeStockCount?node=hs_a";
                var txt = MarketData.HttpGet(countUrl, "https://finance.sina.com.cn/");
                if (!string.IsNullOrEmpty(txt))
                {
                    txt = txt.Trim().Trim(new char[] { '"' });
                    int.TryParse(txt, out total);
                }
            }
            catch (Exception ex) { ErrLog.Note("PtPickScan.FetchMarket.Count", ex); }
            // When the count request fails, 5600 stocks are assumed so enough pages are still
            // requested.
            if (total <= 0) total = 5600;

            // Rounds up to whole pages and adds two, e.g. 5600 gives 56 + 2 = 58, kept between 3
            // and 80.
            int pages = (total + 100 - 1) / 100 + 2;
            if (pages < 3) pages = 3;
            if (pages > 80) pages = 80;
            if (log != null) log(string.Concat("全市场约 ", total, " 只，并行取 ", pages, " 页 ..."));

            var pageBody = new string[pages + 1];
            // Starts at -1 so the first Interlocked.Increment yields 0 and the first page claimed
            // is 1. Each page number goes to exactly one thread.
            int next = -1;
            ThreadStart work = () =>
            {
                while (true)
                {
                    if (stop != null && stop.Stopped) return;
                    int page = Interlocked.Increment(ref next) + 1;
                    if (page > pages) return;
                    string pageUrl = string.Concat("https://vip.stock.finance.sina.com.cn/quotes_service/api/json_v2.php/Market_Center.getHQNodeData?page=",
                        page, "&num=", 100, "&sort=changepercent&asc=0&node=hs_a&symbol=&_s_r_a=page");
                    for (int att = 1; att <= 3; att++)
                    {
                        string body = null;
                        try { body = MarketData.HttpGet(pageUrl, "https://finance.sina.com.cn/"); }
                        catch { body = null; }
                        // A body counts as a page only if it contains "symbol". It is stored in
                        // the slot for its own page number, which is why the array has pages + 1
                        // entries.
                        if (!string.IsNullOrEmpty(body) && body.IndexOf("symbol") >= 0)
                        {
                            pageBody[page] = body;
                            break;
                        }
                        // Waits longer after each failed try: 120, 240, then 360 ms.
                        Thread.Sleep(120 * att);
                    }
                }
            };

            var threads = new List<Thread>();
            for (int k = 0; k < 8; k++)
            {
                var t = new Thread(work);
                t.IsBackground = true;
                threads.Add(t);
            }
            for (int k = 0; k < threads.Count; k++) threads[k].Start();
            for (int k = 0; k < threads.Count; k++)
            {
                // Each join waits at most 60 s. A page still loading after that stays null and is
                // left out.
                try { threads[k].Join(60000); }
                catch { }
            }

            int ok = 0;
            // Pages are parsed in page order. The shared seen set drops a symbol that shows up
            // again on a later page.
            for (int pg = 1; pg <= pages; pg++)
            {
                var body = pageBody[pg];
                if (string.IsNullOrEmpty(body)) continue;
                ok++;
                ParsRows(body, list, seen);
            }
            if (log != null) log(string.Concat("名单: ", ok, "/", pages, " 页有效, ", list.Count, " 只"));
            return list;
        }

        /// <summary>
        /// Cuts the body into objects from each '{' to the next '}', so it only handles flat
        /// objects with no nested braces.
        /// </summary>
        private static void ParsRows(string body, List<Row> into, HashSet<string> seen)
        {
            int pos = 0;
            while (true)
            {
                int b = body.IndexOf('{', pos);
                if (b < 0) return;
                int e = body.IndexOf('}', b);
                if (e < 0) return;
                var obj = body.Substring(b, e - b + 1);
                pos = e + 1;
                var sym = Str(obj, "symbol");
                // Symbols shorter than 8 characters cannot hold a prefix plus a 6-digit code and
                // are skipped.
                if (string.IsNullOrEmpty(sym) || sym.Length < 8) continue;
                if (seen.Contains(sym)) continue;
                // A symbol is marked seen before its price is checked, so a later copy is ignored
                // even if this one is dropped.
                seen.Add(sym);
                var row = new Row();
                row.Code = sym;
                row.Name = Str(obj, "name");
                row.Price = Num(obj, "trade");
                row.PreClose = Num(obj, "settlement");
                row.ChangePct = Num(obj, "changepercent");
                row.Nmc = Num(obj, "nmc");
                // Rows with no positive trade price are not added.
                if (row.Price > 0) into.Add(row);
            }
        }

        private static string Str(string obj, string key)
        {
            var tag = "\"" + key + "\":\"";
            int b = obj.IndexOf(tag);
            if (b < 0) return "";
            b += tag.Length;
            int e = obj.IndexOf('"', b);
            if (e < 0) return "";
            return UnescapeUnicode(obj.Substring(b, e - b));
        }

        private static string UnescapeUnicode(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf("\\u") < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int ch;
                if (s[i] == '\\' && i + 5 < s.Length && s[i + 1] == 'u'
                    && int.TryParse(s.Substring(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ch))
                {
                    sb.Append((char)ch);
                    // Skips the 'u' and the four hex digits; the loop's own step skips the
                    // backslash.
                    i += 5;
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads up to the next ',' or '}' and trims quotes, so both "1.5" and 1.5 parse. A missing
        /// key or unparsable value gives 0.
        /// </summary>
        private static double Num(string obj, string key)
        {
            var tag = "\"" + key + "\":";
            int b = obj.IndexOf(tag);
            if (b < 0) return 0;
            b += tag.Length;
            int e = b;
            while (e < obj.Length && obj[e] != ',' && obj[e] != '}') e++;
            double v;
            double.TryParse(obj.Substring(b, e - b).Trim().Trim(new char[] { '"' }), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            return v;
        }

        // ===================== 第一层 = 形态 =====================
        public static List<Hit> Run(Action<string> log, Action<int, int> progress, StopFlag stop)
        {
            // The realtime scope covers the whole run and is disposed whether RunCore returns or
            // throws.
            using (MarketData.RealtimeScope())
            {
                return RunCore(log, progress, stop);
            }
        }

        /// <summary>按钮入口：形态层；勾了过竞价时再过竞价层（一只都不剩就保留形态层的结果）。</summary>
        public static List<Hit> Run(Action<int, int> progress, StopFlag stop, bool auction)
        {
            // Runs the pattern layer without a log. The auction layer runs only when asked for,
            // when there are hits and when the scan was not stopped.
            List<Hit> hits = Run(null, progress, stop);
            if (!auction || hits == null || hits.Count == 0 || (stop != null && stop.Stopped)) return hits;
            List<Hit> keep = FilterAuction(hits, null);
            // If the auction layer keeps nothing, the pattern hits are returned as they are,
            // without auction fields or auction text.
            if (keep == null || keep.Count == 0) return hits;
            foreach (Hit h in keep) AppendAuctionTip(h);
            return keep;
        }

        /// <summary>
        /// Fetches the list, filters it twice, judges each remaining stock on six threads and sorts
        /// the hits. A stop during the list fetch returns an empty list.
        /// </summary>
        private static List<Hit> RunCore(Action<string> log, Action<int, int> progress, StopFlag stop)
        {
            var result = new List<Hit>();
            var swTotal = Stopwatch.StartNew();
            var sw = Stopwatch.StartNew();

            var market = FetchMarket(log, stop);
            MsMarket = (int)sw.ElapsedMilliseconds;
            if (stop != null && stop.Stopped) return result;
            if (log != null) log(string.Concat("全市场 ", market.Count, " 只, 开始按 PT 条件粗筛 ..."));

            // 一级粗筛: 价≤40 + 非创业科创 + 未跌停/未涨停
            var rough = new List<Row>();
            for (int i = 0; i < market.Count; i++)
            {
                var r = market[i];
                // Codes are taken as a two-letter prefix plus six digits; anything shorter leaves
                // an empty code and is skipped.
                var pure = r.Code.Length >= 8 ? r.Code.Substring(2) : "";
                if (pure.Length != 6) continue;
                // Codes starting with 30 or 68 are left out.
                if (pure.StartsWith("30") || pure.StartsWith("68")) continue;
                if (r.Price <= 0 || r.Price > MaxPrice) continue;
                // Rows whose change is below -10.5 or above 11 percent are dropped before any
                // network cost.
                if (r.ChangePct < -10.5 || r.ChangePct > 11) continue;
                rough.Add(r);
            }
            if (log != null) log(string.Format("一级粗筛（快照免费字段: 价≤40 + 非创业科创 + 未跌停/未涨停）后 {0} 只", rough.Count));

            // Must run before the cap filter, because on the 7709 path no row has a name or cap
            // until this call.
            FetchNameAndCaps(rough, log);

            // 二级粗筛: 去 ST/新股/退市, 流通市值区间
            var worker = new ScanWorker();
            worker.Progress = progress;
            worker.Flag = stop;
            worker.Pre = new List<Row>();
            // The lower cap bound in 亿 depends on LooseMode; the upper bound is exclusive, so
            // exactly 500 is rejected.
            double minCap = LooseMode ? LooseMinCapYi : 80.0;
            double maxCap = 500.0;
            for (int i = 0; i < rough.Count; i++)
            {
                var r = rough[i];
                var name = r.Name == null ? "" : r.Name;
                // A name containing any of these characters is skipped, and an empty name passes
                // this check.
                if (name.IndexOf('S') >= 0 || name.IndexOf('N') >= 0 || name.IndexOf('C') >= 0
                    || name.IndexOf('*') >= 0 || name.IndexOf('退') >= 0) continue;
                if (r.CapYi <= 0) continue;
                if (r.CapYi < minCap || r.CapYi >= maxCap) continue;
                worker.Pre.Add(r);
            }
            if (log != null)
                log(string.Format("粗筛(市值{0}~{1}亿 + 价≤40 + 非创业科创ST) 后 {2} 只{3}",
                    minCap.ToString("F0"), 500, worker.Pre.Count, LooseMode ? "  【形态版】" : ""));
            if (worker.Pre.Count == 0) return result;

            // Above 1200 stocks, only the 1200 largest by float cap are kept.
            if (worker.Pre.Count > MaxCodes)
            {
                worker.Pre.Sort((x, y) => y.CapYi.CompareTo(x.CapYi));
                worker.Pre = worker.Pre.GetRange(0, MaxCodes);
            }
            MsPreFilter = (int)sw.ElapsedMilliseconds - MsMarket;
            sw.Restart();

            // 逐只判: 6 个线程
            worker.Next = 0;
            worker.Done = 0;
            worker.Lock = new object();
            worker.Bag = new List<Hit>();
            var threads = new List<Thread>();
            // Six threads share one ScanWorker, so all their claims, results and counts pass
            // through its single lock.
            for (int k = 0; k < 6; k++)
            {
                var t = new Thread(worker.Loop);
                t.IsBackground = true;
                threads.Add(t);
            }
            for (int k = 0; k < threads.Count; k++) threads[k].Start();
            for (int k = 0; k < threads.Count; k++)
            {
                // Each join waits up to 30 minutes. A thread still running after that keeps
                // running in the background.
                try { threads[k].Join(1800000); }
                catch { }
            }

            // The copy is taken under the lock so a late worker cannot add to the bag while it is
            // copied.
            lock (worker.Lock) result = new List<Hit>(worker.Bag);
            // Sorted by seal rate, high to low. Rates within 0.01 of each other are ordered by
            // limit-up count, high to low.
            result.Sort((a, b) => Math.Abs(a.SealRate - b.SealRate) > 0.01
                ? b.SealRate.CompareTo(a.SealRate)
                : b.Zt100.CompareTo(a.Zt100));

            MsOneLoop = (int)sw.ElapsedMilliseconds;
            MsTotal = (int)swTotal.ElapsedMilliseconds;
            if (log != null)
                log(string.Format("耗时明细: 全市场名单 {0} ms | 粗筛 {1} ms | 逐只判 {2} ms / {3} 只 | 合计 {4} ms",
                    MsMarket, MsPreFilter, MsOneLoop, worker.Pre.Count, MsTotal));
            return result;
        }

        /// <summary>
        /// Loads up to 200 daily bars and applies the pattern conditions in order, returning null
        /// at the first failure. Only one-minute bars for the seal time can be missing without
        /// rejecting the stock.
        /// </summary>
        private static Hit One(Row r)
        {
            string code = r.Code;
            string pure = code.Length >= 8 ? code.Substring(2) : code;
            double lp = ZtGene.LimitPct(code);
            if (lp <= 0) lp = 10;

            List<Bar> bars = null;
            try { bars = MarketData.GetKline(code, Period.Day, 200); }
            catch { }
            // Fewer than 30 daily bars or a failed load rejects the stock.
            if (bars == null || bars.Count < 30) return null;

            int n = bars.Count;
            int last = n - 1;
            // p6: 收盘价 ≤ 40
            if (bars[last].Close <= 0 || bars[last].Close > MaxPrice) return null;

            // p2 / p3: 近100日涨停次数 + 封板成功率
            int from = Math.Max(1, n - 100);
            int zt = 0, touch = 0, valid = 0;
            for (int k = from; k <= last; k++)
            {
                double pre = bars[k - 1].Close;
                if (pre <= 0) continue;
                valid++;
                double highPct = (bars[k].High - pre) / pre * 100.0;
                double closePct = (bars[k].Close - pre) / pre * 100.0;
                // A day counts as limit-up from 0.5 points below the limit, e.g. a 9.6 percent
                // close on a 10 percent limit counts.
                if (closePct >= lp - 0.5) zt++;
                if (highPct >= lp - 0.5) touch++;
            }
            // At least 30 days with a usable previous close are required.
            if (valid < 30) return null;
            int minZt = LooseMode ? LooseMinZt100 : MinZt100;
            if (zt < minZt) return null;
            // For example, 7 closed limit-ups out of 9 touched days give 77.8 percent and pass the
            // 70 check.
            double sealRate = touch > 0 ? 100.0 * zt / touch : 0;
            if (touch == 0) return null;
            if (sealRate < MinSealRate) return null;

            // 今天已涨停的不要
            double prevClose = bars[last - 1].Close;
            // A stock already at its limit today is rejected.
            if (prevClose > 0 && (bars[last].Close - prevClose) / prevClose * 100.0 >= lp - 0.5) return null;

            // p4: 最近10日涨幅 > 0
            if (n < 11) return null;
            // The base is the close nine bars back, so the change spans ten bars including today.
            double base10 = bars[last - 9].Close;
            if (base10 <= 0) return null;
            double gain10 = (bars[last].Close - base10) / base10 * 100.0;
            if (gain10 <= 0) return null;

            // p5: 最近一次涨停(今天之前 6 根内)
            int ztIdx = -1;
            // Searches the six bars before today, from the newest back, and stops at the first
            // limit-up found.
            for (int k = last - 1; k >= Math.Max(1, last - 6); k--)
            {
                double pre = bars[k - 1].Close;
                if (pre > 0 && (bars[k].Close - pre) / pre * 100.0 >= lp - 0.5)
                {
                    ztIdx = k;
                    break;
                }
            }
            if (ztIdx < 0) return null;

            // 上一次涨停(再往前 11 根内)
            int prevIdx = -1;
            // Searches up to 11 bars before that limit-up for the earlier one. With none found the
            // stock is rejected.
            for (int k = ztIdx - 1; k >= Math.Max(1, ztIdx - 11); k--)
            {
                double pre = bars[k - 1].Close;
                if (pre > 0 && (bars[k].Close - pre) / pre * 100.0 >= lp - 0.5)
                {
                    prevIdx = k;
                    break;
                }
            }
            if (prevIdx < 0) return null;
            // For example, limit-ups three and six bars back give a gap of 3. Back-to-back
            // limit-up days give 1, which only loose mode accepts.
            int gap = ztIdx - prevIdx;
            int minGap = LooseMode ? LooseMinGap : 2;
            if (gap < minGap) return null;

            double ztPre = bars[ztIdx - 1].Close;
            double ztOpenPct = ztPre > 0 ? (bars[ztIdx].Open - ztPre) / ztPre * 100.0 : 0;
            double ztAmp = ztPre > 0 ? (bars[ztIdx].High - bars[ztIdx].Low) / ztPre * 100.0 : 0;
            // 涨停当天开盘即封死 → 剔除
            bool openSealed = ztPre > 0 && bars[ztIdx].Open >= ztPre * (1 + lp / 100.0) - 0.01;
            if (openSealed) return null;

            // p7: 封板时间, 用涨停当天的 1分钟K线, 炸板后重新计
            int sealBar = 0;
            // Rounded to cents like an exchange limit price, so the 0.001 tolerance below can
            // match it.
            double upPx = ztPre > 0 ? Math.Round(ztPre * (1 + lp / 100.0), 2) : 0;
            try
            {
                var mins = Tdx7709.Get1MinOnDay(pure, bars[ztIdx].Time.Date, 20);
                if (mins != null && mins.Count > 0)
                {
                    int sealAt = 0;
                    int barNo = 1;
                    for (int k = 0; k < mins.Count; k++)
                    {
                        // After a seal, any bar whose low falls under the limit breaks it; the
                        // next close at the limit starts a new seal.
                        if (sealAt > 0 && mins[k].Low < upPx - 0.001) sealAt = 0;
                        // For example, sealed at bar 10, broken at 12 and resealed at 20 for the
                        // rest of the bars gives 20.
                        if (mins[k].Close >= upPx - 0.001 && sealAt <= 0) sealAt = barNo;
                        barNo++;
                    }
                    sealBar = sealAt;
                }
            }
            catch (Exception ex) { ErrLog.Note("PtPickScan.One.封板时间", ex); }
            bool sealKnown = sealBar > 0;
            // A known seal before bar 15 rejects the stock. An unknown seal time lets it pass.
            if (sealKnown && sealBar < 15) return null;

            var h = new Hit();
            h.Code = code;
            h.Name = string.IsNullOrEmpty(r.Name) ? code : r.Name;
            h.Price = r.Price > 0 ? r.Price : bars[last].Close;
            h.ChangePct = r.ChangePct;
            h.FloatCapYi = r.CapYi;
            h.Zt100 = zt;
            h.Touch100 = touch;
            h.SealRate = sealRate;
            h.Gain10 = gain10;
            h.ZtDate = bars[ztIdx].Time;
            h.ZtBarsAgo = last - ztIdx;
            h.GapBars = gap;
            h.ZtOpenPct = ztOpenPct;
            h.ZtAmp = ztAmp;
            h.SealBar = sealBar;
            h.SealKnown = sealKnown;
            if (sealKnown && sealBar > 0)
            {
                // Bar N is placed N minutes after 09:30, so bar 15 gives 09:45.
                var t = bars[ztIdx].Time.Date.AddHours(9).AddMinutes(30 + sealBar);
                // Beyond 120 minutes the 90-minute lunch break is added, e.g. bar 121 becomes
                // 11:31 + 90 = 13:01.
                if (sealBar > 120) t = t.AddMinutes(90); // 跨午休
                h.SealTime = t;
            }

            var sb = new StringBuilder();
            // The tip always prints the strict requirement figures, whatever LooseMode is.
            sb.Append("【PT量化弱转强】").Append(h.Name).Append("  ").Append(code).Append("\r\n");
            sb.Append("\r\n  流通市值  ").Append(h.FloatCapYi.ToString("F0")).Append(" 亿  (PT 要求 80~500)\r\n");
            sb.Append("  最近100日涨停  ").Append(zt).Append(" 次  (PT 要求 >=3)\r\n");
            sb.Append("  封板成功率  ").Append(sealRate.ToString("F1")).Append("%  (PT 要求 >=70)\r\n");
            sb.Append("     ★ 天枢口径 = 真封住天数 / 盘中触及过涨停天数\r\n");
            sb.Append("        PT 用的是分时级别口径，两边数字不会完全一样\r\n");
            sb.Append("  最近10日涨幅  ").Append(gain10.ToString("F2")).Append("%  (PT 要求 >0)\r\n");
            sb.Append("  现价  ").Append(h.Price.ToString("F2")).Append("  (PT 要求 <=40)\r\n");
            sb.Append("\r\n  最近一次涨停  ").Append(h.ZtDate.ToString("yyyy-MM-dd")).Append("（距今 ").Append(h.ZtBarsAgo).Append(" 根）\r\n");
            sb.Append("  与上一次涨停相隔  ").Append(gap).Append(" 根  (PT 要求 >=2)\r\n");
            sb.Append("  涨停当天: 开盘涨幅 ").Append(ztOpenPct.ToString("F2")).Append("%  振幅 ").Append(ztAmp.ToString("F1")).Append("%\r\n");
            if (sealKnown && sealBar > 0)
            {
                sb.Append("  ★ 封板时间  ").Append(h.SealTime.ToString("HH:mm")).Append("（开盘后第 ").Append(sealBar).Append(" 分钟）\r\n");
                sb.Append("     PT 要求 >= 09:45（第15根），且封住不炸 → 通过\r\n");
            }
            else
            {
                sb.Append("  ★ 封板时间  未取到（1分钟线回溯范围不够）\r\n");
                sb.Append("     PT 第9条在这里【没有生效】, 只按「开盘未封死」放行 —— 偏宽松\r\n");
            }
            sb.Append("\r\n★ 这是 PT「弱转强N字板」的【选股层 · 第一层(形态)】条件。\r\n");
            sb.Append("★ 它的交易层（tick 大单/挂涨停价打板）天枢没有 tick 数据, 没有搬过来。\r\n");
            sb.Append("★ 本页只描述形态, 不判断该不该买。");
            h.Tip = sb.ToString();
            return h;
        }

        /// <summary>把第二层竞价筛的结果追加到提示里。</summary>
        public static void AppendAuctionTip(Hit h)
        {
            // Appends the auction section to the existing tip; a null tip is treated as empty.
            if (h == null) return;
            var sb = new StringBuilder(h.Tip == null ? "" : h.Tip);
            sb.Append("\r\n\r\n━━ 第二层 · 集合竞价筛（PT pq_select）━━\r\n");
            sb.Append("  竞价买一价  ").Append(h.AucBid1.ToString("F2")).Append("\r\n");
            sb.Append("  涨停价      ").Append(h.AucUpPx.ToString("F2")).Append("   (买一价须 < 它, 否则已封死买不进)\r\n");
            sb.Append("  今开        ").Append(h.AucOpen.ToString("F2")).Append("\r\n");
            sb.Append("  开盘涨幅    ").Append(h.AucOpenPct.ToString("F2")).Append("%   (PT 要求 -3.1% ~ 5.01%)\r\n");
            sb.Append("  量比        ").Append(h.AucLiangBi.ToString("F3")).Append("   (PT 要求 0.003 ~ 0.3)\r\n");
            sb.Append("   ★ 量比 = 竞价已匹配量 / 昨日成交量。要求【清淡】——\r\n");
            sb.Append("     N字回调之后没人抢, 才轮得到它去打板。\r\n");
            h.Tip = sb.ToString();
        }
    }
}
