/*
 * Turns an engine-computed ChanResult and its bar list into a Narration: a title and timestamp
 * line, a summary table of rows, a one-line headline and a set of explanatory paragraphs in
 * Chinese. Build is the entry point. It checks for missing input, fills the header, takes
 * HoldAdvice, has FillRows build the structure table, then inserts the advice rows at the front.
 * After that, Explain writes the headline and the paragraphs, and the advice full text is inserted
 * as the first paragraph. The table code and the paragraph code share the helpers PrevSameDir,
 * PowerWord and PowerRatioText, so a power comparison reads the same in both. Exceptions are
 * recorded through ErrLog, which appends timestamped lines to an error.log file and remembers the
 * path that last worked.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ChanAlert.Core
{
    /// <summary>
    /// 「一键 AI 缠论分析」的讲解生成器。
    ///
    /// 设计原则：
    ///   1. 只做【缠论结构的说明】：每一句话都能在 ChanResult 里找到对应字段。
    ///   2. 绝对不给买卖建议、不给止损止盈、不暗示收益。
    /// 这个类只依赖引擎算好的 ChanResult / Bar 列表，不碰 UI、不碰网络。
    /// </summary>
    public static class ChanNarrator
    {
        /// <summary>
        /// Only r and bars drive the analysis; code, name, periodName and source are used only for
        /// text. A Narration is always returned, possibly partial.
        /// </summary>
        public static Narration Build(ChanResult r, List<Bar> bars, string code, string name,
                                      string periodName, string source)
        {
            var n = new Narration();
            // Empty input returns a narration with only Title and Headline set and no rows or
            // paragraphs. The bars[bars.Count - 1] reads below would throw on an empty list.
            if (r == null || bars == null || bars.Count == 0)
            {
                n.Title = "AI 一键分析";
                n.Headline = "没有数据 —— 这个周期还没取到 K 线，先点图上的【重新加载】。";
                return n;
            }
            // If a helper throws partway, the rows and paragraphs already added stay in the
            // narration and one error paragraph is appended after them.
            try
            {
                DateTime last = bars[bars.Count - 1].Time;
                // The last bar's close is used as the current price in every zone, pressure and
                // distance comparison that follows.
                double price = bars[bars.Count - 1].Close;
                // The name is shown before the code only when it is non-empty and differs from the
                // code; if name equals code, the code appears once.
                n.Title = string.Format("一键 AI 缠论分析 · {0} · {1}",
                    string.IsNullOrEmpty(name) || name == code ? code : name + " " + code, periodName);
                // DateTime.Now is when the analysis ran and last is the data cutoff; a null source
                // is printed as a dash.
                n.Stamp = string.Format("分析时间 {0:yyyy-MM-dd HH:mm:ss}    数据截止 {1:yyyy-MM-dd HH:mm}    数据源 {2}    K线 {3} 根（{4:yyyy-MM-dd} ~ {5:yyyy-MM-dd}）",
                    DateTime.Now, last, source == null ? "—" : source, bars.Count,
                    bars[0].Time, last);

                // ----- 持仓建议（把下面那堆缠论术语翻译成「持仓的人该怎么做」）-----
                HoldAdvice adv = HoldAdvice.Build(r, bars, periodName);
                n.AdviceTitle = adv.Title;
                n.AdviceOneLine = adv.OneLine;
                n.AdviceLevel = adv.Level;

                // FillRows always adds twelve unconditional rows, so the fixed Insert indexes 2–4
                // below stay in range even when an optional row before them is skipped. Those
                // indexes count from the front of the list, not from the previous optional row.
                FillRows(n, r, bars, price);
                // 持仓建议排在最前：用户打开「AI 一键分析」最先想知道的是「我该怎么办」，
                // 而不是先看一堆缠论术语。下面的 Explain() 再把中枢/笔/买卖点展开讲一遍。
                n.Rows.Insert(0, new NarRow("持仓建议", adv.Title));
                // The score is shown only when MaxScore is positive. Norm is a fraction, so Norm
                // 0.35 prints as "35%".
                n.Rows.Insert(1, new NarRow("多空打分",
                    adv.MaxScore > 0
                        ? string.Format("{0:F1} / {1:F1}（{2:F0}%）", adv.Score, adv.MaxScore, adv.Norm * 100)
                        : "—", "正数偏多、负数偏空；归一化之后 -100% ~ +100%"));
                if (adv.Stage != null && adv.Stage.Length > 0)
                    n.Rows.Insert(2, new NarRow("走势阶段", adv.Stage));
                // Each side is shown only if positive. Distances are relative to price: resist 11
                // with price 10 gives (11/10−1)·100 = 10.00%, and support 9 gives (1−9/10)·100 =
                // 10.00%. The comma appears only when both sides are present.
                if (adv.Resist > 0 || adv.Support > 0)
                    n.Rows.Insert(3, new NarRow("上方压力 / 下方支撑",
                        string.Format("{0} / {1}",
                            adv.Resist > 0 ? adv.Resist.ToString("F3") : "—",
                            adv.Support > 0 ? adv.Support.ToString("F3") : "—"),
                        (adv.Resist > 0 && price > 0 ? string.Format("压力还有 {0:F2}%", (adv.Resist / price - 1) * 100) : "")
                        + (adv.Resist > 0 && adv.Support > 0 ? "，" : "")
                        + (adv.Support > 0 && price > 0
                            ? string.Format("支撑还有 {0:F2}%", (1 - adv.Support / price) * 100)
                            : "")));
                if (adv.Action != null && adv.Action.Length > 0)
                    n.Rows.Insert(4, new NarRow("怎么做", adv.Action));
                // Explain sets Headline and appends its paragraphs; the advice text is inserted
                // afterwards at index 0 so it comes before all of them.
                Explain(n, r, bars, price, periodName);
                // 持仓建议放在最前面的段落里，和「AI 一键分析」的开头呼应。
                n.Paragraphs.Insert(0, adv.FullText(periodName));
            }
            catch (Exception ex)
            {
                // The failure is logged with its location, and the message is also shown to the
                // reader as a paragraph.
                ErrLog.Note("ChanNarrator.Build", ex);
                n.Paragraphs.Add("生成讲解时出了点问题: " + ex.Message);
            }
            return n;
        }

        // ---------------- 结构摘要（表格）----------------
        private static void FillRows(Narration n, ChanResult r, List<Bar> bars, double price)
        {
            // Every fractal that is not Top is counted as a bottom. Likewise, every bi or duan
            // with Dir <= 0 is counted as downward.
            int fxTop = 0, fxBot = 0;
            for (int i = 0; i < r.Fxs.Count; i++)
                if (r.Fxs[i].Type == FxType.Top) fxTop++; else fxBot++;
            int biUp = 0, biDn = 0;
            for (int i = 0; i < r.Bis.Count; i++)
                if (r.Bis[i].Dir > 0) biUp++; else biDn++;
            // Both arrays are indexed by the integer value of Signal.Kind. Per the labels below,
            // slots 1–3 are buy kinds, 4–6 sell kinds, and 7 and 8 bottom and top divergence.
            int[] k = CountKinds(r.Signals);
            int[] dk = CountKinds(r.DuanSignals);

            n.Rows.Add(new NarRow("数据量", string.Format("{0} 根K线 → {1} 根合并K线", bars.Count, r.MBars.Count),
                "包含处理(去包含关系)之后"));
            n.Rows.Add(new NarRow("分型", string.Format("{0} 个", r.Fxs.Count),
                string.Format("顶 {0} / 底 {1}", fxTop, fxBot)));
            n.Rows.Add(new NarRow("笔", string.Format("{0} 笔", r.Bis.Count),
                string.Format("向上 {0} / 向下 {1}", biUp, biDn)));
            int dUp = 0, dDn = 0;
            for (int i = 0; i < r.Duans.Count; i++)
                if (r.Duans[i].Dir > 0) dUp++; else dDn++;
            n.Rows.Add(new NarRow("段", string.Format("{0} 段", r.Duans.Count),
                r.Duans.Count > 0
                    ? string.Format("向上 {0} / 向下 {1} · 每段至少 3 笔", dUp, dDn)
                    : "笔数还不够划分段（段至少要 3 笔）"));
            n.Rows.Add(new NarRow("中枢", string.Format("{0} 个", r.Zss.Count),
                r.Zss.Count > 0 ? "最近一个: 第 " + r.Zss.Count + " 个" : "还没形成中枢"));
            n.Rows.Add(new NarRow("买点", string.Format("一买 {0} · 二买 {1} · 三买 {2}", k[1], k[2], k[3])));
            n.Rows.Add(new NarRow("卖点", string.Format("一卖 {0} · 二卖 {1} · 三卖 {2}", k[4], k[5], k[6])));
            n.Rows.Add(new NarRow("背驰", string.Format("底背驰 {0} · 顶背驰 {1}", k[7], k[8])));
            n.Rows.Add(new NarRow("信号合计", string.Format("笔级别 {0} 条 · 段级别 {1} 条",
                r.Signals.Count, r.DuanSignals.Count)));
            n.Rows.Add(new NarRow("段买点", string.Format("段一买 {0} · 段二买 {1} · 段三买 {2}", dk[1], dk[2], dk[3])));
            n.Rows.Add(new NarRow("段卖点", string.Format("段一卖 {0} · 段二卖 {1} · 段三卖 {2}", dk[4], dk[5], dk[6])));

            // Rows for the latest bi-level zhongshu: ZD~ZG is the overlap band and DD/GG the
            // lowest and highest prices inside it.
            ZhongShu z = r.LastZhongShu();
            if (z != null)
            {
                n.Rows.Add(new NarRow("最近中枢区间", string.Format("{0:F3} ~ {1:F3}", z.ZD, z.ZG),
                    string.Format("中枢内最高 {0:F3} / 最低 {1:F3}", z.GG, z.DD)));
                n.Rows.Add(new NarRow("中枢笔数 / 状态", string.Format("{0} 笔 · {1}", z.BiCount,
                    z.Finished ? "已完成" : "延伸中"),
                    string.Format("{0:MM-dd HH:mm} ~ {1:MM-dd HH:mm}", z.StartTime, z.EndTime)));
                n.Rows.Add(new NarRow("现价位置", ZsPosition(z, price), string.Format("现价 {0:F3}", price)));
            }
            ZhongShu dz = r.LastDuanZhongShu();
            if (dz != null)
            {
                n.Rows.Add(new NarRow("最近段中枢区间", string.Format("{0:F3} ~ {1:F3}", dz.ZD, dz.ZG),
                    string.Format("段中枢内最高 {0:F3} / 最低 {1:F3}", dz.GG, dz.DD)));
                n.Rows.Add(new NarRow("段中枢段数 / 状态", string.Format("{0} 段 · {1}", dz.BiCount,
                    dz.Finished ? "已完成" : "延伸中"),
                    string.Format("{0:MM-dd HH:mm} ~ {1:MM-dd HH:mm}", dz.StartTime, dz.EndTime)));
                // If ZsStillRelevant says the duan zhongshu no longer applies, the row states how
                // far away price is instead. Price 12 with ZG 10 gives 20% above; price 8 with ZD
                // 10 gives 20% below.
                if (ChanResult.ZsStillRelevant(dz, price))
                {
                    n.Rows.Add(new NarRow("现价位置（段级）", ZsPosition(dz, price), "相对最近这个段中枢"));
                }
                else
                {
                    double far = price > dz.ZG ? (price / dz.ZG - 1) * 100 : (1 - price / dz.ZD) * 100;
                    n.Rows.Add(new NarRow("现价位置（段级）",
                        string.Format("离得{0}太远（{1:F0}%）", price > dz.ZG ? "上方" : "下方", far),
                        "这个段中枢已经不管用了，别拿它当参照"));
                }
            }
            else if (r.Duans.Count > 0)
            {
                n.Rows.Add(new NarRow("段中枢", "还没有", string.Format("现在只有 {0} 个段，段中枢至少要 3 个段", r.Duans.Count)));
            }

            // An unfinished last bi shows ShowEndPrice marked as a range extreme rather than a
            // confirmed end, together with the latest price.
            Bi b = r.Bis.Count > 0 ? r.Bis[r.Bis.Count - 1] : null;
            if (b != null)
            {
                n.Rows.Add(new NarRow("最后一笔", string.Format("{0} · {1:F3} → {2:F3}{3}（{4:F2}%）",
                    b.Dir > 0 ? "向上" : "向下", b.StartPrice, b.ShowEndPrice,
                    b.Finished ? "" : "〔区间极值〕", b.ShowPct),
                    b.Finished
                        ? string.Format("{0:MM-dd HH:mm} ~ {1:MM-dd HH:mm} · 已走完", b.StartTime, b.EndTime)
                        : string.Format("{0:MM-dd HH:mm} ~ {1:MM-dd HH:mm} · 还在延伸 · 现价 {2:F3}",
                            b.StartTime, b.ShowEndTime, b.LastPrice)));
                double ratio;
                // ratio stays −1 when there is no earlier same-direction bi or that bi's MACD area
                // is negligible; in either case no power row is added.
                Bi prev = PrevSameDir(r.Bis, b, out ratio);
                if (prev != null && ratio >= 0)
                {
                    // The row is added even when a check fails. PowerRatioText then explains why
                    // the ratio is not comparable, and the note column says not to rely on it.
                    bool comparable = ChanResult.PowerRatioSane(ratio / 100.0) &&
                                      ChanResult.PowerComparable(b, prev);
                    n.Rows.Add(new NarRow("这一笔的力度", PowerRatioText(ratio, prev, b),
                        comparable ? PowerWord(b.Dir, ratio) : "跨度差太多，不作依据"));
                }
            }
            Bi d = r.LastDuan();
            if (d != null)
            {
                n.Rows.Add(new NarRow("最后一段", string.Format("{0} · {1:F3} → {2:F3}{3}（{4:F2}%）",
                    d.Dir > 0 ? "向上段" : "向下段", d.StartPrice, d.ShowEndPrice,
                    d.Finished ? "" : "〔区间极值〕", d.ShowPct),
                    d.Finished
                        ? string.Format("{0:MM-dd HH:mm} ~ {1:MM-dd HH:mm} · 已走完 · 含 {2} 笔",
                            d.StartTime, d.EndTime, d.BiSpan)
                        : string.Format("{0:MM-dd HH:mm} ~ {1:MM-dd HH:mm} · 还在延伸 · 含 {2} 笔 · 现价 {3:F3}",
                            d.StartTime, d.ShowEndTime, d.BiSpan, d.LastPrice)));
                double r2;
                Bi p2 = PrevSameDir(r.Duans, d, out r2);
                if (p2 != null && r2 >= 0)
                {
                    bool comparable = ChanResult.PowerRatioSane(r2 / 100.0) &&
                                      ChanResult.PowerComparable(d, p2);
                    n.Rows.Add(new NarRow("这一段的力度", PowerRatioText(r2, p2, d),
                        comparable ? PowerWord(d.Dir, r2) : "跨度差太多，不作依据"));
                }
            }
            // Minutes from the local clock to the last bar's time. A bar time later than now gives
            // a negative value, which AgeText reports as suspicious data.
            double age = (DateTime.Now - bars[bars.Count - 1].Time).TotalMinutes;
            n.Rows.Add(new NarRow("数据新鲜度", AgeText(age), "最后一根K线到现在过了多久"));
        }

        /// <summary>
        /// Returns a dash when there is no zone or ZG &lt;= 0, which also keeps the divisions below
        /// away from zero.
        /// </summary>
        private static string ZsPosition(ZhongShu z, double price)
        {
            if (z == null || z.ZG <= 0) return "—";
            if (price > z.ZG) return string.Format("中枢上方 {0:F2}%", (price / z.ZG - 1) * 100.0);
            if (price < z.ZD) return string.Format("中枢下方 {0:F2}%", (1 - price / z.ZD) * 100.0);
            // Inside the band the midpoint decides the side: ZD 10 and ZG 12 give mid 11, and a
            // price of exactly 11 counts as the upper half.
            double mid = (z.ZG + z.ZD) / 2;
            string edge = price >= mid ? "偏上沿" : "偏下沿";
            return string.Format("中枢区间内（{0}）", edge);
        }

        /// <summary>
        /// Thresholds go from minutes to hours to days. For example, 90 minutes prints "1.5 小时前"
        /// and 3000 minutes prints "2.1 天前".
        /// </summary>
        private static string AgeText(double minutes)
        {
            if (minutes < 0) return "最后一根K线的时间在未来（数据可能有问题）";
            if (minutes < 2) return "刚刚（不到 2 分钟）";
            if (minutes < 60) return string.Format("{0:F0} 分钟前", minutes);
            if (minutes < 60 * 24) return string.Format("{0:F1} 小时前", minutes / 60.0);
            return string.Format("{0:F1} 天前", minutes / 60.0 / 24.0);
        }

        /// <summary>
        /// Nine slots, with slot 0 left at zero. A kind of 0 or one beyond the array is ignored,
        /// and a null list yields all zeros.
        /// </summary>
        private static int[] CountKinds(List<Signal> sig)
        {
            int[] c = new int[9];
            if (sig == null) return c;
            for (int i = 0; i < sig.Count; i++)
            {
                int k = (int)sig[i].Kind;
                if (k > 0 && k < c.Length) c[k]++;
            }
            return c;
        }

        /// <summary>cur 的「前一个同向笔」，并返回 MACD 面积比 ×100。</summary>
        private static Bi PrevSameDir(List<Bi> list, Bi cur, out double ratio)
        {
            // Returns the nearest earlier item with the same Dir, walking backwards from cur. The
            // ratio is current area over previous area × 100, so 30 against 60 gives 50.
            ratio = -1;
            if (list == null || list.Count == 0) return null;
            int idx = list.IndexOf(cur);
            // If cur is not in the list, it is treated as the last element and the search starts
            // just before it.
            if (idx < 0) idx = list.Count - 1;
            for (int i = idx - 1; i >= 0; i--)
            {
                if (list[i].Dir != cur.Dir)
                    continue;
                // 面积太小的那一笔只是几乎没动的横盘，和它比「力度」没有意义，
                // 会得出几千几万 % 这种根本看不懂的数。这种情况视为「没有可比的前一笔」。
                if (list[i].MacdArea > 1e-9) ratio = cur.MacdArea / list[i].MacdArea * 100.0;
                // The same-direction predecessor is returned even when its area is too small, but
                // ratio then stays −1. Callers must test both prev and ratio >= 0.
                return list[i];
            }
            return null;
        }

        /// <summary>
        /// Maps a percentage to a strength word. Below 1 means almost no momentum, and 100 or more
        /// means stronger than before. For example, ratio 50 with dir &gt; 0 gives "涨势一般", and with
        /// dir &lt;= 0 gives "跌势一般".
        /// </summary>
        private static string PowerWord(int dir, double ratio)
        {
            string d = dir > 0 ? "涨" : "跌";
            if (ratio < 1.0) return "几乎没劲了";
            if (ratio < 15) return d + "不动了";
            if (ratio < 40) return d + "势弱了";
            if (ratio < 70) return d + "势一般";
            if (ratio < 100) return "跟上一波差不多";
            return "劲头反而更足";
        }

        /// <summary>
        /// Applies the same two gates as the callers in the same order, but returns the reason
        /// text. If both pass, 73.4 prints as "上一波的 73%".
        /// </summary>
        private static string PowerRatioText(double ratio, Bi prev, Bi cur)
        {
            // 「几乎没劲」的 MACD 面积几乎是噪声：分母一小，百分比就能冲到四五位数。
            // 这里两道闸：先看比值本身离不离谱，再看两笔的跨度差不差得多。
            if (!ChanResult.PowerRatioSane(ratio / 100.0))
                return "跟上一波没法比（上一波几乎是横盘，比值会失真）";
            if (!ChanResult.PowerComparable(cur, prev))
                return "跟上一波没法比（两波跨度差太多，比值会失真）";
            return string.Format("上一波的 {0:F0}%", ratio);
        }

        // ---------------- 逐条讲解 ----------------
        private static void Explain(Narration n, ChanResult r, List<Bar> bars, double price, string periodName)
        {
            ZhongShu z = r.LastZhongShu();
            Bi b = r.Bis.Count > 0 ? r.Bis[r.Bis.Count - 1] : null;
            Signal sig = r.LastSignal();

            // 一句话结论：现价相对当前中枢在干什么
            string head;
            if (z == null)
            {
                head = string.Format("这个{0}级别目前还没有形成中枢 —— 只画出了 {1} 笔，结构还没走到能被中枢框住的地步。",
                    periodName, r.Bis.Count);
            }
            else if (price > z.ZG)
            {
                head = string.Format("这个{0}级别：现价已经跑到最近那个中枢的上沿之上（{1:F3} 对 {2:F3}，高出 {3:F2}%）。",
                    periodName, price, z.ZG, (price / z.ZG - 1) * 100.0);
            }
            else if (price < z.ZD)
            {
                head = string.Format("这个{0}级别：现价跌到了最近那个中枢的下沿之下（{1:F3} 对 {2:F3}，低了 {3:F2}%）。",
                    periodName, price, z.ZD, (1 - price / z.ZD) * 100.0);
            }
            else
            {
                head = string.Format("这个{0}级别：现价还在最近那个中枢区间里面（{1:F3} ~ {2:F3}），中枢{3}。",
                    periodName, z.ZD, z.ZG, z.Finished ? "已经走完" : "还在延伸");
            }
            n.Headline = head;

            if (z != null)
            {
                n.Paragraphs.Add(string.Format(
                    "【中枢】\r\n" +
                    "  最近这个中枢是 {0:F3} ~ {1:F3}（内部最高 {2:F3}、最低 {3:F3}），一共 {4} 笔构成，\r\n" +
                    "  从 {5:yyyy-MM-dd HH:mm} 走到 {6:yyyy-MM-dd HH:mm}，现在{7}。\r\n" +
                    "  中枢区间就是多空双方反复打架的价格带：上沿 {1:F3} 是上面那道坎（压力），\r\n" +
                    "  下沿 {0:F3} 是下面那道托（支撑）。\r\n" +
                    "  这个{8}级别上一共出现过 {9} 个中枢。",
                    z.ZD, z.ZG, z.GG, z.DD, z.BiCount, z.StartTime, z.EndTime,
                    z.Finished ? "已经完成（不再延长了）" : "还在延伸（后面几笔还在往这个箱体里落）",
                    periodName, r.Zss.Count));
            }
            if (b != null)
            {
                double ratio;
                Bi prev = PrevSameDir(r.Bis, b, out ratio);
                var sb = new StringBuilder();
                sb.Append("【最后一笔】\r\n");
                sb.AppendFormat("  最后一笔是{0}笔：{1:F3}（{2:MM-dd HH:mm}）→ {3:F3}（{4:MM-dd HH:mm}），幅度 {5:F2}%，{6}。\r\n",
                    b.Dir > 0 ? "向上" : "向下", b.StartPrice, b.StartTime, b.ShowEndPrice, b.ShowEndTime,
                    b.ShowPct, b.Finished ? "已经走完" : "还没有走完（最后一笔随时可能延长）");
                if (!b.Finished)
                {
                    sb.AppendFormat("  ★ 注意: 这一笔还没走完 —— 上面那个 {0:F3} 是【这一段走势到目前的极值】（{1:MM-dd HH:mm}），\r\n",
                        b.ShowEndPrice, b.ShowEndTime);
                    sb.AppendFormat("    不是已经确认的转折点（确认的转折点要等新分型出来才算）。\r\n");
                    sb.AppendFormat("    最新价 {0:F3}（{1:MM-dd HH:mm}）—— 图上用虚线从极值连到它。\r\n",
                        b.LastPrice, b.LastTime);
                    // Checks whether the live price has crossed back past where the unfinished bi
                    // started: below the start for an up bi, above it for a down bi. If so, a note
                    // says the bi has probably turned but stays counted until a new fractal
                    // confirms it.
                    bool gone = (b.Dir > 0 && b.LivePrice < b.StartPrice)
                             || (b.Dir < 0 && b.LivePrice > b.StartPrice);
                    if (gone)
                    {
                        sb.AppendFormat("  ★ 另外: 现价 {0:F3} 已经回到这一笔起点 {1:F3} 的{2}面 ——\r\n",
                            b.LivePrice, b.StartPrice, b.Dir > 0 ? "下" : "上");
                        sb.Append("    意思是在缠论上这一笔大概率已经结束、走势转了向，只是新的分型还没成形、\r\n");
                        sb.Append("    程序还没法确认，所以暂时仍按这一笔算。等新分型出来它就会自动更新。\r\n");
                    }
                }
                if (prev != null && ratio >= 0)
                {
                    // 平得接近一条线的那一笔，力度除以它得到的几千 % 没有意义 ——
                    // 既没法和真实的强势笔比出「背驰」，也多半会吓到读的人。
                    if (ChanResult.PowerRatioSane(ratio / 100.0) &&
                        ChanResult.PowerComparable(b, prev))
                    {
                        sb.AppendFormat("  跟上一根同向的笔比，这一波的力度是它的 {0:F0}% —— {1}。\r\n",
                            ratio, PowerWord(b.Dir, ratio));
                        sb.AppendFormat("  （力度 = 这一笔区间里 MACD 柱子的面积，价格走得越远、动能越足，面积越大。\r\n" +
                                        "    同方向两波比面积，后一波明显变小，缠论里就叫背驰。）");
                    }
                    else
                    {
                        // Bar spans are inclusive source-index counts, so SrcStart 3 and SrcEnd 7
                        // give 5 bars.
                        sb.AppendFormat("  这一波的力度本该跟上一根同向的笔比，可那一笔只有 {0} 根K线、这一波有 {1} 根，\r\n",
                            prev.SrcEnd - prev.SrcStart + 1, b.SrcEnd - b.SrcStart + 1);
                        sb.Append("  跨度差太多、比值会失真，所以这次不比力度（不是没算，是算了没意义）。");
                    }
                }
                else sb.Append("  （同方向的前一笔还没有力度数据，这次比不了背驰。）");
                n.Paragraphs.Add(sb.ToString());
            }

            n.Paragraphs.Add(BuildSignalParagraph(r, sig, periodName));
            n.Paragraphs.Add(BuildDuanParagraph(r, periodName));
            if (z != null)
            {
                n.Paragraphs.Add(string.Format(
                    "【关键价位】\r\n" +
                    "  上方：中枢上沿 {0:F3}、中枢内最高 {1:F3}\r\n" +
                    "  下方：中枢下沿 {2:F3}、中枢内最低 {3:F3}\r\n" +
                    "  现价 {4:F3}。\r\n" +
                    "  这几个数是看图时最先要对的坐标：价格站到 {0:F3} 上方并站稳，和掉回 {2:F3} 下方，\r\n" +
                    "  在缠论里是两种完全不同的结构状态。",
                    z.ZG, z.GG, z.ZD, z.DD, price));
            }

            // 诚实说明：这个面板做了什么、没做什么
            n.Paragraphs.Add("【怎么用这个面板】\r\n" +
                "  它做的是把这一张图上缠论算出来的东西，用文字复述一遍 ——\r\n" +
                "  笔、中枢、背驰力度、买卖点分别是哪一根K线上算出来的。\r\n" +
                "  每点一次都会重新取一次最新K线再算一遍，所以面板上的时间就是它算的时刻。\r\n" +
                "  它不判断该不该买卖，也不预测后面怎么走 —— 那两件事这程序不做。");
        }

        /// <summary>
        /// Returns early with a short note when no duan exists. Otherwise it describes the
        /// segmentation rule, the last duan and its power, the duan zhongshu, and the duan-level
        /// signal counts.
        /// </summary>
        private static string BuildDuanParagraph(ChanResult r, string periodName)
        {
            var sb = new StringBuilder();
            sb.Append("【段（比笔高一级的走势）】\r\n");
            if (r.Duans.Count == 0)
            {
                sb.AppendFormat("  这个{0}级别还划不出段 —— 段至少要 3 笔，现在只有 {1} 笔。\r\n", periodName, r.Bis.Count);
                sb.Append("  笔太少时谈段没有意义，先看笔那一层。");
                return sb.ToString();
            }
            sb.AppendFormat("  这个{0}级别一共划出 {1} 个段。划法用的是缠论里的【特征序列分型】:\r\n",
                periodName, r.Duans.Count);
            sb.Append("  向上段里把所有向下笔的高低点抽出来排成一列（向下段就抽向上笔），\r\n");
            sb.Append("  对这一列做包含处理，然后找顶分型（向下段找底分型）—— 一旦出现分型，这段就算走完了。\r\n");
            sb.Append("  好处是不依赖参数: 段的端点一定落在图上肉眼能看到的那个高点或低点上。\r\n");
            Bi d = r.LastDuan();
            if (d != null)
            {
                sb.AppendFormat("\r\n  最后一段是{0}：{1:F3}（{2:MM-dd HH:mm}）→ {3:F3}（{4:MM-dd HH:mm}），\r\n",
                    d.Dir > 0 ? "向上段" : "向下段", d.StartPrice, d.StartTime, d.ShowEndPrice, d.ShowEndTime);
                sb.AppendFormat("  幅度 {0:F2}%，由 {1} 笔构成，{2}。\r\n",
                    d.ShowPct, d.BiSpan, d.Finished ? "已经走完" : "还没有走完");
                if (!d.Finished)
                {
                    sb.AppendFormat("  ★ 同样地: 这一段的 {0:F3} 是【这一段到目前的极值】（现价 {1:F3}），\r\n",
                        d.ShowEndPrice, d.LastPrice);
                    sb.AppendFormat("    它的终点要等这一段真正走完才算数。\r\n");
                }
                double ratio;
                // Uses the same predecessor lookup and the same two gates as the bi-level power
                // text, applied to the duan list.
                Bi prev = PrevSameDir(r.Duans, d, out ratio);
                if (prev != null && ratio >= 0)
                {
                    if (ChanResult.PowerRatioSane(ratio / 100.0) &&
                        ChanResult.PowerComparable(d, prev))
                        sb.AppendFormat("  跟上一段同向的比，这一段的力度是它的 {0:F0}% —— {1}。\r\n",
                            ratio, PowerWord(d.Dir, ratio));
                    else
                        sb.Append("  上一段和这一段的跨度差太多，力度比会失真，这次不比。\r\n");
                }
                else sb.Append("  同方向的前一段还没算出力度，这一级暂时比不了背驰。\r\n");
            }
            ZhongShu dz = r.LastDuanZhongShu();
            if (dz != null)
            {
                sb.AppendFormat("\r\n  段中枢是 {0:F3} ~ {1:F3}（{2} 个段构成，{3}）。\r\n",
                    dz.ZD, dz.ZG, dz.BiCount, dz.Finished ? "已完成" : "还在延伸");
                sb.Append("  它是把【段】当成【笔】、用同一套中枢算法框出来的 —— 级别比笔中枢大一档。\r\n");
                sb.Append("  所以笔中枢经常被穿来穿去，段中枢被有效穿越一次，往往就是一整段行情。\r\n");
                sb.AppendFormat("  这个{0}级别一共有 {1} 个段中枢。\r\n", periodName, r.DuanZss.Count);
            }
            else
            {
                sb.AppendFormat("\r\n  还没有段中枢 —— 段中枢要 3 个段重叠才成立，现在只有 {0} 个段。\r\n", r.Duans.Count);
            }
            int[] dk = CountKinds(r.DuanSignals);
            sb.AppendFormat("\r\n  段级别的买卖点一共 {0} 条：段一买 {1}、段二买 {2}、段三买 {3}；\r\n",
                r.DuanSignals.Count, dk[1], dk[2], dk[3]);
            // The divergence count is the sum of kinds 7 and 8, that is bottom plus top
            // divergence.
            sb.AppendFormat("  段一卖 {0}、段二卖 {1}、段三卖 {2}；段背驰 {3}。\r\n",
                dk[4], dk[5], dk[6], dk[7] + dk[8]);
            Signal last = r.LastDuanSignal();
            if (last != null)
            {
                sb.AppendFormat("  最近一条是 {0:yyyy-MM-dd HH:mm} 的 段{1} @ {2:F3}。\r\n",
                    last.Time, Signal.KindName(last.Kind), last.Price);
                if (last.Detail != null && last.Detail.Length > 0)
                    sb.Append("  程序记的细节：").Append(last.Detail).Append("\r\n");
                // A duan signal is called outdated when its ZsIndex points to a duan zhongshu
                // earlier than the last one in DuanZss.
                if (last.ZsIndex >= 0 && r.DuanZss.Count > 0 && last.ZsIndex < r.DuanZss.Count - 1)
                    sb.Append("  ★ 它依据的那个段中枢后面又走出了新的段中枢，这个点位已经过时了。\r\n");
                sb.Append("\r\n  段级别信号比笔级别少得多，但级别更大 —— 笔级别的三买一天可能出好几个，\r\n");
                sb.Append("  段级别的三买可能几个月才出一个。两个级别要分开看，不要混着数。\r\n");
            }
            else
            {
                sb.Append("  段级别目前一条买卖点都没出来（段数不够，或者还没走出背驰/三类买卖点的结构）。\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// A null last signal returns a short explanation. Otherwise it reports time, kind, price
        /// and power, whether its zhongshu is still the latest, any recorded detail, and the
        /// signal's age.
        /// </summary>
        private static string BuildSignalParagraph(ChanResult r, Signal lastSig, string periodName)
        {
            var sb = new StringBuilder();
            sb.Append("【买卖点】\r\n");
            if (lastSig == null)
            {
                sb.AppendFormat("  这个{0}级别到目前一条买卖点信号都没算出来。\r\n", periodName);
                sb.Append("  通常是数据太短、或者结构还在中枢里来回震荡 —— 没有离开中枢，就谈不上买卖点。");
                return sb.ToString();
            }
            sb.AppendFormat("  最近一条是 {0:yyyy-MM-dd HH:mm} 的 {1} @ {2:F3}。\r\n",
                lastSig.Time, Signal.KindName(lastSig.Kind), lastSig.Price);
            // PowerRatio is stored as a fraction, and a negative value means none. 0.42 prints as
            // 42%.
            if (lastSig.PowerRatio >= 0)
                sb.AppendFormat("  出这条信号时，力度只剩上一波的 {0:F0}%。\r\n", lastSig.PowerRatio * 100.0);
            if (lastSig.ZsIndex >= 0 && r.Zss.Count > 0)
            {
                int cur = r.Zss.Count - 1;
                // ZsIndex is zero-based and is shown one-based. Index 1 with three zones prints "第
                // 2 号" against the current "第 3 号".
                if (lastSig.ZsIndex < cur)
                {
                    sb.AppendFormat("  ★ 但要注意：它是依据第 {0} 号中枢判出来的，而后面又走出了新中枢（现在是第 {1} 号）。\r\n",
                        lastSig.ZsIndex + 1, cur + 1);
                    sb.Append("    三买三卖这类信号说的是「离开中枢之后回抽不破」，依据的中枢一换，这个点位就已经过时了 ——\r\n");
                    sb.Append("    这是缠论里的正常现象，不是程序算错了。\r\n");
                }
                else
                {
                    sb.Append("  它依据的中枢就是现在这个最新的中枢，结构依据还在。\r\n");
                }
            }
            if (lastSig.Detail != null && lastSig.Detail.Length > 0)
                sb.Append("  程序记的细节：").Append(lastSig.Detail).Append("\r\n");
            // An age of 9000 days or more suppresses the age sentence entirely; under one day it
            // is reported as today.
            double age = r.AgeDays(lastSig);
            if (age < 9000)
            {
                if (age < 1) sb.Append("  这条信号是今天出的。");
                else sb.AppendFormat("  这条信号距今 {0:F1} 天。", age);
            }
            return sb.ToString();
        }
    }

    /// <summary>静默错误日志 —— 出错时不弹框打断用户，只写进日志文件。</summary>
    public static class ErrLog
    {
        /// <summary>
        /// The lock serializes every write. _path caches the file that last accepted a write and is
        /// shared by all callers.
        /// </summary>
        private static readonly object _lk = new object();
        private static string _path;

        /// <summary>
        /// A null exception still produces a line, so a call site is never silently lost.
        /// </summary>
        public static void Note(string where, Exception e)
        {
            if (e == null) { Note(where + "  （无异常对象）"); return; }
            Note(where + "  [" + e.GetType().Name + "] " + e.Message);
        }

        /// <summary>
        /// Order of attempts: the cached path first; if that write fails, the cache is cleared and
        /// the preferred path is tried, then the executable-folder file if it differs. When every
        /// attempt fails, the line is dropped and _path stays null, so the next call searches
        /// again.
        /// </summary>
        public static void Note(string text)
        {
            try
            {
                lock (_lk)
                {
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + "\r\n";
                    // 已经定下的路径还在就一直用它；写失败时丢弃缓存重新挑，
                    // 而不是让日志因为一次失败就彻底失声。
                    if (_path != null && Append(_path, line)) return;
                    _path = null;
                    string primary = PreferPath();
                    if (Append(primary, line)) { _path = primary; return; }
                    string fallback = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "error.log");
                    if (fallback != primary && Append(fallback, line)) { _path = fallback; return; }
                }
            }
            catch { /* 日志本身出错就彻底静默 */ }
        }

        /// <summary>
        /// Creates the application-data subfolder if it is missing. Any failure there falls back to
        /// the executable folder, which matches the fallback path, so Note then skips its second
        /// attempt.
        /// </summary>
        private static string PreferPath()
        {
            try
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FenlaTix");
                if (!string.IsNullOrEmpty(dir))
                {
                    if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                    return System.IO.Path.Combine(dir, "error.log");
                }
            }
            catch { }
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log");
        }

        /// <summary>
        /// A file over 2·1024·1024 = 2097152 bytes is deleted before the append, so the log
        /// restarts from this line. A failure in that size check is ignored. Returns false only
        /// when the write itself fails, which lets Note move on to the next path.
        /// </summary>
        private static bool Append(string path, string line)
        {
            try
            {
                // 日志文件超过 2MB 就删掉重写。
                try
                {
                    var fi = new System.IO.FileInfo(path);
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024)
                        System.IO.File.Delete(path);
                }
                catch { }
                // Writes UTF-8 without a byte-order mark, and creates the file if it does not
                // exist.
                System.IO.File.AppendAllText(path, line, new System.Text.UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }
    }
}
