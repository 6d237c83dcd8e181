/*
 * Builds two plain-text reports, a pre-open morning briefing and an after-close review, from the
 * holdings list, recent signals, live quotes and, optionally, the watchlist's dragon-tiger board
 * entries. Both methods take prices through LastPrice and ChangePct. Those helpers turn any quote
 * failure into 0, and the callers read that 0 as "no price". Each report is a CRLF-joined
 * StringBuilder that ends with the shared Disclaimer. Any exception that escapes is logged and
 * turns the whole result into an empty string, so a caller gets either a complete report or "".
 */
using System;
using System.Text;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Scan;
using static ChanAlert.Scan.Holdings;

namespace ChanAlert.App
{
    /// <summary>
    /// 每日早报 / 收盘复盘：把用户打开后最想知道的几件事汇总成一段文本。
    ///
    /// 内容一律是客观数据，末尾附免责声明：
    ///   - 不含人工荐股
    ///   - 不是投顾服务
    /// </summary>
    public static class Briefing
    {
        /// <summary>
        /// Shared footer for both reports, appended after a blank line as the very last block.
        /// </summary>
        public const string Disclaimer =
            "────────────────\r\n" +
            "本消息由程序按固定规则自动生成，是对已发生行情的客观统计，\r\n" +
            "不含任何人工荐股或投资顾问服务，不构成买卖建议。\r\n" +
            "证券交易有风险，决策与下单请自行判断。";

        /// <summary>盘前早报：持仓跌破止损 / 自选上龙虎榜 / 近两天信号</summary>
        public static string Morning(AppConfig cfg, List<Signal> recentSignals, List<Item> holds, bool includeLhb)
        {
            var sb = new StringBuilder();
            // Covers the whole body, so a partial report is never returned; on failure the method
            // returns "".
            try
            {
                DateTime now = DateTime.Now;
                string wk = WeekCn(now.DayOfWeek);
                sb.Append(now.ToString("yyyy-MM-dd")).Append(" 星期").Append(wk).Append("  开盘前");

                // ---- 持仓：现价与止损价对比 ----
                int held = 0;
                var holdLines = new StringBuilder();
                if (holds != null && holds.Count > 0)
                {
                    foreach (var h in holds)
                    {
                        // Each holding has its own try, so one bad item is silently dropped
                        // without losing the rest; dropped items are also not counted in held.
                        try
                        {
                            // Holdings without a positive stop price are not checked at all.
                            if (h.StopPrice <= 0) continue;
                            double last = LastPrice(h.Code);
                            // A 0 from LastPrice means the quote was missing or failed, so there
                            // is nothing to compare against.
                            if (last <= 0) continue;
                            if (last < h.StopPrice)
                            {
                                held++;
                                // This is always negative because last is below the stop, e.g.
                                // stop 10.00 and last 9.20 give (9.20-10)/10*100 = -8.0, shown as
                                // "（-8.0%）".
                                double dd = (last - h.StopPrice) / h.StopPrice * 100.0;
                                holdLines.Append("\r\n  ").Append(h.Code).Append(" ").Append(h.Name)
                                         .Append("  现价 ").Append(last.ToString("F2"))
                                         .Append("  已低于你设的止损 ").Append(h.StopPrice.ToString("F2"))
                                         .Append("（").Append(dd.ToString("F1")).Append("%）");
                            }
                        }
                        catch { }
                    }
                }
                // The section appears only when at least one holding is below its stop, and its
                // count matches the lines collected above.
                if (held > 0)
                {
                    sb.Append("\r\n\r\n【持仓提示】").Append(held).Append(" 只已跌破你设的止损价");
                    sb.Append(holdLines.ToString());
                }

                // ---- 龙虎榜：自选里有上榜的就拎出来 ----
                if (includeLhb)
                {
                    try
                    {
                        // The board is fetched for the feed's latest trading day, and that same
                        // date labels the section header.
                        DateTime day = ChanAlert.Data.LhbFeed.LatestTradingDay();
                        var items = ChanAlert.Data.LhbFeed.Fetch(day);
                        if (items.Count > 0)
                        {
                            var groups = ChanAlert.Data.LhbFeed.Group(items);
                            var watch = new HashSet<string>();
                            // cfg.Items is read under a lock on the config object while the codes
                            // are copied; lowercasing both sides makes the match with MarketCode
                            // case-insensitive.
                            lock (cfg) { foreach (var it in cfg.Items) watch.Add(it.Code.ToLowerInvariant()); }
                            var hits = new List<ChanAlert.Data.LhbFeed.StockLhb>();
                            foreach (var g in groups)
                            {
                                if (watch.Contains(g.MarketCode.ToLowerInvariant()))
                                    hits.Add(g);
                            }
                            if (hits.Count > 0)
                            {
                                sb.Append("\r\n\r\n【").Append(day.ToString("MM-dd")).Append(" 龙虎榜】你自选里有 ").Append(hits.Count).Append(" 只上榜");
                                int shown = 0;
                                foreach (var g in hits)
                                {
                                    // At most six entries are listed, e.g. nine hits give six
                                    // lines followed by "...还有 3 只".
                                    if (shown >= 6) { sb.Append("\r\n  ...还有 ").Append(hits.Count - shown).Append(" 只"); break; }
                                    sb.Append("\r\n  ").Append(g.MarketCode).Append("  ")
                                      .Append(g.ChangePct >= 0 ? "+" : "").Append(g.ChangePct.ToString("F2")).Append("%")
                                      .Append("  净额 ").Append(ChanAlert.Data.LhbFeed.Money(g.NetTotal));
                                    // The starred summary is added only when the feed gave a
                                    // non-empty one.
                                    if (g.HotSummary.Length > 0) sb.Append("  ★").Append(g.HotSummary);
                                    shown++;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { ErrLog.Note("Briefing.Morning.Lhb", ex); }
                }

                // ---- 近两天信号回顾（只给数，不下结论）----
                if (recentSignals != null && recentSignals.Count > 0)
                {
                    // The key joins the code and display name, and only the first signal seen for
                    // each key is kept, so each stock appears once.
                    var byCode = new Dictionary<string, string>();
                    foreach (var s in recentSignals)
                    {
                        if (s == null) continue;
                        // The cutoff is 48 hours back from the current moment, not two calendar
                        // days, so a signal from 2.5 days ago is dropped.
                        if ((DateTime.Now - s.Time).TotalDays > 2) continue;
                        string key = s.Code + " " + ChanAlert.Data.Instrument.DisplayName(s.Code, s.Name);
                        if (!byCode.ContainsKey(key))
                        {
                            string line = "\r\n  " + key + "  " + s.Period + " " + Signal.KindName(s.Kind) + "  " + s.Time.ToString("MM-dd HH:mm");
                            byCode[key] = line;
                        }
                    }
                    if (byCode.Count > 0)
                    {
                        sb.Append("\r\n\r\n【近两天出过信号】").Append(byCode.Count).Append(" 只（供回顾）");
                        int shown = 0;
                        foreach (var kv in byCode)
                        {
                            // Same truncation pattern as the board section, but capped at eight
                            // entries.
                            if (shown >= 8) { sb.Append("\r\n  ...还有 ").Append(byCode.Count - shown).Append(" 只"); break; }
                            sb.Append(kv.Value);
                            shown++;
                        }
                    }
                }

                // The section headers are the only text using 【, so finding none means no section
                // was added and the "nothing to remind" line is shown instead.
                if (sb.ToString().IndexOf("【") < 0)
                    sb.Append("\r\n\r\n（昨天没有需要提醒的事）");
                sb.Append("\r\n\r\n").Append(Disclaimer);
            }
            catch (Exception ex) { ErrLog.Note("Briefing.Morning", ex); return ""; }
            return sb.ToString();
        }

        /// <summary>收盘复盘：今日信号统计、持仓盈亏、涨跌家数</summary>
        public static string Evening(AppConfig cfg, List<Item> holds, List<Signal> daySignals)
        {
            var sb = new StringBuilder();
            try
            {
                DateTime now = DateTime.Now;
                sb.Append(now.ToString("yyyy-MM-dd")).Append("  收盘复盘");

                // ---- 持仓：当日涨跌 + 相对成本 ----
                if (holds != null && holds.Count > 0)
                {
                    // flat is counted but never printed; the header reports only the up and down
                    // counts.
                    int up = 0, dn = 0, flat = 0;
                    double pnl = 0;
                    var lines = new StringBuilder();
                    foreach (var h in holds)
                    {
                        try
                        {
                            double last = LastPrice(h.Code);
                            if (last <= 0) continue;
                            double chg = ChangePct(h.Code);
                            // A ±0.01 percent dead band decides the bucket, e.g. a change of 0.005
                            // counts as flat and -0.02 counts as down.
                            if (chg > 0.01) up++; else if (chg < -0.01) dn++; else flat++;
                            // 浮盈亏：只有填了成本才算
                            if (h.Cost > 0 && h.Qty > 0)
                                pnl += (last - h.Cost) * h.Qty;
                            // Every holding with a valid price gets a line, even when no cost is
                            // entered; the position percentage is added only when a cost exists.
                            lines.Append("\r\n  ").Append(h.Code).Append(" ").Append(h.Name)
                                 .Append("  ").Append(chg >= 0 ? "+" : "").Append(chg.ToString("F2")).Append("%");
                            if (h.Cost > 0)
                            {
                                // Return against cost, e.g. cost 10.00 and last 11.50 give
                                // +15.00%.
                                double p = (last - h.Cost) / h.Cost * 100.0;
                                lines.Append("  持仓 ").Append(p >= 0 ? "+" : "").Append(p.ToString("F2")).Append("%");
                            }
                        }
                        catch { }
                    }
                    // The header uses holds.Count, which includes holdings whose quote failed, so
                    // up plus down plus flat can be smaller than this number.
                    sb.Append("\r\n\r\n【持仓】").Append(holds.Count).Append(" 只  ")
                      .Append("涨 ").Append(up).Append(" / 跌 ").Append(dn);
                    // The floating total is shown only when it is nonzero, rounded to whole yuan
                    // by F0.
                    if (Math.Abs(pnl) > 0) sb.Append("  浮动合计 ").Append(pnl >= 0 ? "+" : "").Append(pnl.ToString("F0")).Append(" 元");
                    sb.Append(lines.ToString());
                }

                // ---- 今日信号统计 ----
                if (daySignals != null && daySignals.Count > 0)
                {
                    int buy = 0, sell = 0;
                    var byCode = new Dictionary<string, Signal>();
                    foreach (var s in daySignals)
                    {
                        if (s == null) continue;
                        // Only signals from today's calendar date count, unlike the rolling
                        // 48-hour window in Morning.
                        if (s.Time.Date != now.Date) continue;
                        // Any kind that Signal.IsBuy does not accept is counted as a sell.
                        if (Signal.IsBuy(s.Kind)) buy++; else sell++;
                        // Later signals overwrite earlier ones for the same code, so each stock is
                        // listed with its last signal of the day; Morning instead keeps the first.
                        byCode[s.Code] = s;
                    }
                    if (buy + sell > 0)
                    {
                        sb.Append("\r\n\r\n【今日信号】共 ").Append(buy + sell).Append(" 条")
                          .Append("（买点 ").Append(buy).Append(" / 卖点 ").Append(sell).Append("）")
                          .Append("，涉及 ").Append(byCode.Count).Append(" 只");
                        int shown = 0;
                        foreach (var kv in byCode)
                        {
                            if (shown >= 8) { sb.Append("\r\n  ...还有 ").Append(byCode.Count - shown).Append(" 只"); break; }
                            var v = kv.Value;
                            sb.Append("\r\n  ").Append(v.Code).Append(" ").Append(ChanAlert.Data.Instrument.DisplayName(v.Code, v.Name))
                              .Append("  ").Append(v.Period).Append(" ").Append(Signal.KindName(v.Kind))
                              .Append("  ").Append(v.Time.ToString("HH:mm"));
                            shown++;
                        }
                    }
                }

                sb.Append("\r\n\r\n").Append(Disclaimer);
            }
            catch (Exception ex) { ErrLog.Note("Briefing.Evening", ex); return ""; }
            return sb.ToString();
        }

        /// <summary>
        /// Maps a weekday to the Chinese numeral used after "星期"; Sunday falls through to the
        /// default "日".
        /// </summary>
        static string WeekCn(DayOfWeek d)
        {
            switch (d)
            {
                case DayOfWeek.Monday: return "一";
                case DayOfWeek.Tuesday: return "二";
                case DayOfWeek.Wednesday: return "三";
                case DayOfWeek.Thursday: return "四";
                case DayOfWeek.Friday: return "五";
                case DayOfWeek.Saturday: return "六";
                default: return "日";
            }
        }

        /// <summary>
        /// Returns 0 for a null quote, an invalid quote or a thrown exception, and callers treat
        /// any value of 0 or below as "no price".
        /// </summary>
        static double LastPrice(string code)
        {
            try
            {
                var q = ChanAlert.Data.MarketData.GetQuote(code);
                if (q != null && q.Valid) return q.Price;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Fetches its own quote separately from LastPrice and also returns 0 on failure, which
        /// Evening would then count as flat.
        /// </summary>
        static double ChangePct(string code)
        {
            try
            {
                var q = ChanAlert.Data.MarketData.GetQuote(code);
                if (q != null && q.Valid) return q.ChangePct;
            }
            catch { }
            return 0;
        }
    }
}
