/*
 * Produces two per-stock readings for the scanner. The first, from ZhenCheng.Calc, is a real-time
 * absorption level scored from three checks on a single quote: traded outer versus inner volume,
 * the big-order net amount passed in by the caller, and price against the intraday average price.
 * The second, from ZtGene.Calc, is a limit-up history taken from daily bars and cached in one file
 * per stock for the current calendar day. The code-classification helpers strip any exchange
 * prefix through Pure, and LimitPct uses them to pick the percentage that counts as a limit-up
 * move. ZtRecord is a plain data holder.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 【真承接】—— 用【已经成交】的外盘/内盘、大单净额、现价与分时均价三条, 判断这一刻的承接强弱。
    /// 外盘/内盘和大单都只有实时值, 所以这里是纯实时口径, 不回测。
    /// </summary>
    public static class ZhenCheng
    {
        // -2 = 没有有效行情, 算不出来(默认值)。
        public const int NoData = -2;
        /// <summary>
        /// SellSide is decided before the hit count, so a sell-dominated tape outranks any number
        /// of hits.
        /// </summary>
        public const int SellSide = -1;   // 主动卖压占优
        public const int None = 0;        // 无承接
        public const int Weak = 1;        // 承接一般
        public const int Good = 2;        // 承接偏强
        public const int Strong = 3;      // ★真承接

        /// <summary>
        /// 拿这一刻的外盘/内盘算承接。q 要的是实时行情(OutVol/InVol 两个字段)。
        ///
        /// 阈值:
        ///   0.03 → 主动买占优
        ///  -0.05 → 主动卖占优
        /// </summary>
        public static R Calc(ChanAlert.Data.Quote q, long bigNet, bool hasBig)
        {
            // A fresh R starts at Level NoData, Label "-" and an empty Tip. That is exactly what
            // callers get back for a null, invalid, zero-price or zero-volume quote.
            R r = new R();
            if (q == null || !q.Valid || q.Price <= 0 || q.Volume <= 0) return r;

            r.Buy = q.OutVol;   // 外盘 = 在卖一价成交 = 主动打卖一
            r.Sell = q.InVol;   // 内盘 = 在买一价成交 = 主动打买一
            double tot = r.Buy + r.Sell;
            // Ratio lies in [-1, 1]. For example, Buy 6000 and Sell 4000 give (6000-4000)/10000 =
            // 0.2, which clears the 0.03 buy threshold.
            r.Ratio = tot > 0 ? (r.Buy - r.Sell) / tot : 0;

            // The two thresholds are asymmetric and disjoint. A ratio strictly between -0.05 and
            // 0.03 sets neither flag, and the text then shows it as not clear-cut.
            r.BuyTop = r.Ratio >= 0.03;
            r.SellTop = r.Ratio <= -0.05;

            r.HasBig = hasBig;
            r.BigNet = bigNet;
            // Without big-order data this check can never count, so Hit tops out at 2 and the
            // Strong level cannot be reached.
            r.BigIn = hasBig && bigNet > 0;

            // 第三条: 这一刻的现价在分时均价线之上。
            r.Vwap = q.Amount > 0 ? q.Amount / (q.Volume * 100.0) : 0;
            r.AboveVwap = r.Vwap > 0 && q.Price >= r.Vwap;

            // Hit counts the three passed checks and ranges from 0 to 3.
            r.Hit = (r.BuyTop ? 1 : 0) + (r.BigIn ? 1 : 0) + (r.AboveVwap ? 1 : 0);

            // Sell pressure is tested first. A ratio of -0.10 therefore yields SellSide even when
            // big orders flow in and price sits above the average.
            if (r.SellTop && !r.BuyTop)
            {
                r.Level = SellSide;
                r.Label = "卖压占优";
            }
            else if (r.Hit == 3)
            {
                r.Level = Strong;
                r.Label = "★真承接";
            }
            else if (r.Hit == 2)
            {
                r.Level = Good;
                r.Label = "承接偏强";
            }
            else if (r.Hit == 1)
            {
                r.Level = Weak;
                r.Label = "承接一般";
            }
            else
            {
                r.Level = None;
                r.Label = "无承接";
            }

            // ★ 口径: 只用【已经成交】的数据 —— 挂单能撤, 成交撤不掉。
            //   群里那套「看卖2卖3档口 / 买1是不是托单」看的是【挂单】, 挂单随时可以撤;
            //   而且我们没有历史盘口数据, 那东西根本验证不了。所以换这个口径。
            StringBuilder sb = new StringBuilder();
            sb.Append("【真承接】").Append(r.Label);
            sb.Append("   命中 ").Append(r.Hit).Append("/3");
            // When big-order data is missing, the hit line says so, which means a lower score here
            // is not read as a failed check.
            if (!r.HasBig) sb.Append("（大单那一条还没数据, 等大单监控抓到才算）");
            sb.Append("\r\n");
            sb.Append("\r\n★ 口径: 只用【已经成交】的数据 —— 挂单能撤, 成交撤不掉。\r\n");
            sb.Append("   （群里那套「看卖2卖3档口 / 买1是不是托单」看的是【挂单】,\r\n");
            sb.Append("     挂单随时可以撤; 而且我们没有历史盘口数据, 验证不了。所以换这个口径。）\r\n");
            sb.Append("\r\n");
            sb.Append("① 主动买 − 主动卖    ").Append(r.Buy.ToString("F0")).Append(" − ").Append(r.Sell.ToString("F0")).Append(" 手");
            sb.Append("  = ").Append((r.Ratio * 100).ToString("F1")).Append("%");
            // This picks one of three markers, and a buy-dominated ratio wins because the two
            // flags cannot both be true.
            sb.Append(r.BuyTop ? "   ✓ 主动买占优" : (r.SellTop ? "   ✗ 主动卖占优" : "   · 不明显"));
            sb.Append("\r\n");

            if (r.HasBig)
            {
                sb.Append("② 大单净额          ").Append(BigOrderFeed.Money(bigNet));
                // BigIn needs a strictly positive net, so a net of exactly zero shows the outflow
                // marker.
                sb.Append(r.BigIn ? "   ✓ 净流入" : "   ✗ 净流出");
                sb.Append("\r\n");
            }
            else
            {
                sb.Append("② 大单净额          还没抓到（大单监控 20 秒一轮, 等一会儿）\r\n");
            }

            // The price and average line is printed only when an average could be derived from
            // Amount.
            if (r.Vwap > 0)
            {
                sb.Append("③ 现价 / 分时均价    ").Append(q.Price.ToString("F2"));
                sb.Append(" / ").Append(r.Vwap.ToString("F2"));
                sb.Append(r.AboveVwap ? "   ✓ 站上均价" : "   ✗ 跌破均价");
                sb.Append("\r\n");
            }
            else sb.Append("③ 分时均价          拿不到\r\n");

            sb.Append("\r\n");
            sb.Append("★★ 这一列描述的是【现在正在发生什么】，不是验证过的信号。\r\n");
            sb.Append("   外盘/内盘和大单都只有实时值、没有历史, 所以【回测不了】——\r\n");
            sb.Append("   它准不准我没法给你数据, 只能你自己看一段时间。\r\n");
            sb.Append("   ★ 三条全中也不代表该买, 软件从来不判断该不该买。");
            r.Tip = sb.ToString();
            return r;
        }

        /// <summary>
        /// R is the result record. Its defaults (NoData, "-", empty Tip) are what an early return
        /// hands back.
        /// </summary>
        public class R
        {
            public int Level = NoData;
            public int Hit;
            public bool BuyTop, SellTop;
            public bool HasBig, BigIn;
            public bool AboveVwap;
            public double Buy, Sell, Ratio, Vwap;
            public double BigNet;
            public string Label = "-";
            public string Tip = "";
        }
    }

    /// <summary>
    /// 【历史涨停基因】—— 用这只票自己过去涨停过的次数, 不借别的票的统计。
    /// </summary>
    public static class ZtGene
    {
        /// <summary>
        /// A six-digit code counts as main board if it starts with 6 but not 68 or 900, or starts
        /// with 0 but not 200. So "sh600000" is true, while "688001" and "300750" are false.
        /// </summary>
        public static bool IsMainBoard(string code)
        {
            string c = Pure(code);
            if (c.Length != 6) return false;
            if (c[0] == '6')
            {
                if (c.StartsWith("68")) return false;
                if (c.StartsWith("900")) return false;
                return true;
            }
            if (c[0] == '0')
            {
                if (c.StartsWith("200")) return false;
                return true;
            }
            return false;
        }

        public static bool IsKeChuang(string code)
        {
            string c = Pure(code);
            return c.Length == 6 && c.StartsWith("68");
        }

        /// <summary>
        /// The two-letter prefix is stripped only when it is lowercase sh, sz or bj and the string
        /// is at least 8 characters long. "SH600000" is therefore kept whole, fails the
        /// six-character checks, and is treated as not matching.
        /// </summary>
        public static string Pure(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string c = code.Trim();
            if (c.Length >= 8 && (c.StartsWith("sh") || c.StartsWith("sz") || c.StartsWith("bj")))
                return c.Substring(2);
            return c;
        }

        /// <summary>
        /// Codes starting with 4, 8 or 920 are treated as Beijing exchange codes.
        /// </summary>
        public static bool IsBeiJiao(string code)
        {
            string c = Pure(code);
            if (c.Length != 6) return false;
            if (c[0] == '4' || c[0] == '8') return true;
            return c.StartsWith("920");
        }

        /// <summary>
        /// The input is lowercased before Pure, so uppercase prefixes also work here. With a
        /// prefix, only sh000 or sz399 count as an index. Without one, only 399 does, so a bare
        /// "000001" is not an index while "sh000001" is.
        /// </summary>
        public static bool IsIndex(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            string raw = code.Trim().ToLowerInvariant();
            string c = Pure(raw);
            if (c.Length != 6) return false;
            // 带前缀才能确定是交易所的指数码 —— 不带前缀的 000xxx 不能只按数字猜成上证指数。
            if (raw.Length >= 8) return raw.StartsWith("sh000") || raw.StartsWith("sz399");
            return c.StartsWith("399");
        }

        /// <summary>
        /// 这只票的涨停幅度(%): 创业板 / 科创板 20, 北交所 30, 其他 10。
        /// </summary>
        public static double LimitPct(string code)
        {
            // The order of checks matters: the 30 and 68 prefixes return 20 before the Beijing
            // check. For example, "sz300750" gives 20, "830799" gives 30, and anything that is not
            // six digits falls back to 10.
            try
            {
                if (string.IsNullOrEmpty(code)) return 10;
                string c = Pure(code);
                if (c.Length != 6) return 10;
                if (c.StartsWith("30")) return 20;
                if (c.StartsWith("68")) return 20;
                if (IsBeiJiao(c)) return 30;
                return 10;
            }
            catch { return 10; }
        }

        /// <summary>
        /// ★ 这只票历史上的涨停统计, 来自日K线。
        /// </summary>
        public class Gene
        {
            /// <summary>
            /// Total counts limit-up days. Next1Up counts those followed by a higher next close.
            /// Next3High counts those whose next-three-bar high beat the limit-up close.
            /// </summary>
            public int Total;
            public int Next1Up;
            public int Next3High;
            public double AvgNext1;
            public double AvgNext3;
            /// <summary>
            /// MaxBoards is the longest run of consecutive limit-up bars. LastZt stays
            /// DateTime.MinValue when no limit-up exists, and both text methods test for that
            /// value.
            /// </summary>
            public int MaxBoards;
            public DateTime LastZt;
            public bool Valid;

            public string Short()
            {
                if (!Valid || Total <= 0) return "";
                return "停" + Total + "次·次日涨" + Next1Up + "次";
            }

            public string Text()
            {
                if (!Valid || Total <= 0) return "历史上没涨停过";
                StringBuilder sb = new StringBuilder();
                sb.Append("历史涨停 ").Append(Total).Append(" 次");
                sb.Append("，其中 ").Append(Next1Up).Append(" 次次日收涨");
                if (MaxBoards >= 2) sb.Append("，最长连板 ").Append(MaxBoards).Append(" 天");
                if (LastZt != DateTime.MinValue) sb.Append("，最近一次 ").Append(LastZt.ToString("MM-dd"));
                sb.Append("。（历史统计不代表未来）");
                return sb.ToString();
            }
        }

        private static readonly object _lk = new object();

        /// <summary>
        /// The CHANALERT_HOME directory is used only if it exists; otherwise the program base
        /// directory is used. An empty string means no location was found. A failed folder creation
        /// is swallowed, so later file calls may throw into their callers' catch blocks.
        /// </summary>
        private static string CacheDir()
        {
            string env = null;
            try { env = Environment.GetEnvironmentVariable("CHANALERT_HOME"); }
            catch { }
            string dir = "";
            if (!string.IsNullOrEmpty(env) && Directory.Exists(env))
                dir = Path.Combine(env, "ztgene");
            else
            {
                try { dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ztgene"); }
                catch { }
            }
            if (string.IsNullOrEmpty(dir)) return "";
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// 缓存文件按票存, 第一行是写入日期 yyyy-MM-dd。
        /// ★ 过自然日即失效, 所以日切了自动重算, 不用人管。
        /// </summary>
        private static Gene LoadCache(string code)
        {
            try
            {
                string dir = CacheDir();
                if (string.IsNullOrEmpty(dir)) return null;
                string fn = Path.Combine(dir, code + ".txt");
                if (!File.Exists(fn)) return null;
                string[] lines = File.ReadAllLines(fn, Encoding.UTF8);
                // The cache layout is date, then six numbers, then an optional last limit-up date.
                // Fewer than seven lines counts as a miss and forces a recompute.
                if (lines.Length < 7) return null;
                string day = lines[0].Trim();
                // The stamp is compared with today's local date, so any file written on an earlier
                // day is ignored.
                if (day != DateTime.Now.ToString("yyyy-MM-dd")) return null;
                Gene g = new Gene();
                // A value that fails to parse is left at zero instead of rejecting the whole cache
                // entry.
                int.TryParse(lines[1], out g.Total);
                int.TryParse(lines[2], out g.Next1Up);
                int.TryParse(lines[3], out g.Next3High);
                double.TryParse(lines[4], out g.AvgNext1);
                double.TryParse(lines[5], out g.AvgNext3);
                int.TryParse(lines[6], out g.MaxBoards);
                DateTime d;
                if (lines.Length > 7 && DateTime.TryParse(lines[7], out d)) g.LastZt = d;
                g.Valid = true;
                return g;
            }
            catch { return null; }
        }

        private static void SaveCache(string code, Gene g)
        {
            try
            {
                string dir = CacheDir();
                if (string.IsNullOrEmpty(dir)) return;
                string fn = Path.Combine(dir, code + ".txt");
                string tmp = fn + ".tmp";
                // The content goes to a .tmp file first, and the real file is replaced only after
                // the write has finished.
                File.WriteAllText(tmp, string.Join("\r\n", new string[]{
                    DateTime.Now.ToString("yyyy-MM-dd"),
                    g.Total.ToString(),
                    g.Next1Up.ToString(),
                    g.Next3High.ToString(),
                    g.AvgNext1.ToString("F4"),
                    g.AvgNext3.ToString("F4"),
                    g.MaxBoards.ToString(),
                    g.LastZt == DateTime.MinValue ? "" : g.LastZt.ToString("yyyy-MM-dd")
                }), new UTF8Encoding(false));
                if (File.Exists(fn)) File.Delete(fn);
                File.Move(tmp, fn);
            }
            catch { }
        }

        /// <summary>
        /// bars 传进来 = 这只票的日K线(至少 60 根)。
        /// 涨停阈值不写死 10%, 按板块取 LimitPct, 再留 0.5 个点的余量。
        /// </summary>
        public static Gene Calc(string code, List<Bar> bars)
        {
            Gene g = new Gene();
            try
            {
                // With fewer than 60 bars, the method returns a Gene whose Valid is false. A
                // same-day cache hit is returned without looking at the bars at all.
                if (string.IsNullOrEmpty(code) || bars == null || bars.Count < 60) return g;
                Gene cached = LoadCache(code);
                if (cached != null) return cached;

                double limit = LimitPct(code);
                // The threshold is half a point below the board limit: 9.5, 19.5 or 29.5. For
                // example, a previous close of 10.00 and a close of 10.96 is +9.6%, which counts
                // on a 10% board.
                double th = limit - 0.5;
                double sumN1 = 0, sumN3 = 0;
                int cntN1 = 0, cntN3 = 0;
                int cur = 0;
                for (int i = 1; i < bars.Count; i++)
                {
                    // A bar with no usable previous close is skipped entirely, and the streak
                    // counter is left unchanged.
                    if (bars[i - 1].Close <= 0) continue;
                    double pct = (bars[i].Close - bars[i - 1].Close) / bars[i - 1].Close * 100.0;
                    if (pct >= th)
                    {
                        g.Total++;
                        if (bars[i].Time > g.LastZt) g.LastZt = bars[i].Time;
                        cur++;
                        if (cur > g.MaxBoards) g.MaxBoards = cur;

                        // A limit-up on the final bar still counts toward Total and the streak. It
                        // has no following bar, so it is left out of Next1Up, Next3High and both
                        // averages.
                        if (i + 1 < bars.Count)
                        {
                            double n1 = (bars[i + 1].Close - bars[i].Close) / bars[i].Close * 100.0;
                            sumN1 += n1; cntN1++;
                            if (n1 > 0) g.Next1Up++;

                            // The look-ahead window is up to three bars and shortens near the end.
                            // A limit-up on the second-to-last bar looks only at the last bar, and
                            // c3 uses that bar's close.
                            int last = Math.Min(i + 3, bars.Count - 1);
                            double hi = 0;
                            for (int j = i + 1; j <= last; j++)
                                if (bars[j].High > hi) hi = bars[j].High;
                            if (hi > bars[i].Close) g.Next3High++;
                            double c3 = (bars[last].Close - bars[i].Close) / bars[i].Close * 100.0;
                            sumN3 += c3; cntN3++;
                        }
                    }
                    else cur = 0;
                }
                if (cntN1 > 0) g.AvgNext1 = sumN1 / cntN1;
                if (cntN3 > 0) g.AvgNext3 = sumN3 / cntN3;
                // Valid is set even when Total is zero, so callers can tell "never hit the limit"
                // apart from "could not compute".
                g.Valid = true;
                SaveCache(code, g);
            }
            catch (Exception ex) { ErrLog.Note("ZtGene.Calc", ex); }
            return g;
        }

        /// <summary>
        /// 详情里的一段话。
        /// </summary>
        public static string Detail(Gene g)
        {
            // An invalid or null Gene yields an empty string, so callers can skip the paragraph.
            if (g == null || !g.Valid) return "";
            if (g.Total <= 0) return "这只票历史上没有涨停过。";
            StringBuilder sb = new StringBuilder();
            sb.Append("历史涨停 ").Append(g.Total).Append(" 次");
            sb.Append("；次日收涨 ").Append(g.Next1Up).Append(" 次");
            // The average next-day move is omitted when it is exactly zero, which also covers the
            // case where the only limit-up was the last bar.
            if (g.AvgNext1 != 0) sb.Append("（次日平均 ").Append(g.AvgNext1 >= 0 ? "+" : "").Append(g.AvgNext1.ToString("F2")).Append("%）");
            sb.Append("；3 日内最高价超过涨停日收盘 ").Append(g.Next3High).Append(" 次");
            if (g.MaxBoards >= 2) sb.Append("；最长连板 ").Append(g.MaxBoards).Append(" 天");
            sb.Append("。");
            sb.Append("\r\n历史统计不代表未来，不构成买卖建议。");
            return sb.ToString();
        }
    }

    /// <summary>
    /// ★ 涨停记录。
    /// </summary>
    public class ZtRecord
    {
        public DateTime Date;
        public int Boards;
        public int MaxBoards;
        public string Reason = "";
        public string Code = "";
        public string Name = "";
        public ZtRecord() {}
    }
}
