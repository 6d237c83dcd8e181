using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 持仓盯盘引擎：每只持仓 × 持仓盯盘顶部勾选的每个周期，算缠论结构（ChanEngine）；
    /// 所选最大周期再给一条持仓建议（HoldAdvice）。汇成一行 Row，一个周期一格 Cell。
    /// 某一行的建议档位或买卖点状态变了，按 BandPush* 设置推一条（PushSink，MainForm 接到推送队列）。
    /// 状态不变不重复推；每只票第一次看到的状态只记下，不推。
    /// </summary>
    public class BandAlert
    {
        public Action<string, string> PushSink;
        private readonly AppConfig _cfg;
        private readonly Dictionary<string, Row> _last = new Dictionary<string, Row>();   // 代码 → 上一轮的行

        public BandAlert(AppConfig cfg) { _cfg = cfg; }

        /// <summary>一轮：读持仓表、取行情和各周期 K 线、算每一行，再看要不要推。</summary>
        public List<Row> Scan()
        {
            List<Holdings.Item> list = Holdings.Load();
            List<Period> periods = AppConfig.ParsePeriods(_cfg.BandPeriods);
            List<string> codes = new List<string>();
            foreach (Holdings.Item it in list) if (!codes.Contains(it.Code)) codes.Add(it.Code);
            Dictionary<string, Quote> quotes = new Dictionary<string, Quote>();
            try { if (codes.Count > 0) quotes = MarketData.GetQuotes(codes); }
            catch (Exception ex) { ErrLog.Note("BandAlert.Scan", ex); }
            ChanEngine eng = new ChanEngine { Cfg = _cfg.ToChanConfig() };
            List<Row> rows = new List<Row>();
            foreach (Holdings.Item it in list)
            {
                Dictionary<Period, List<Bar>> bars = new Dictionary<Period, List<Bar>>();
                foreach (Period p in periods)
                {
                    try { bars[p] = MarketData.GetKline(it.Code, p, Periods.DefaultLimit(p)); }
                    catch (Exception ex) { ErrLog.Note("BandAlert.Scan", ex); }
                }
                Quote q;
                quotes.TryGetValue(it.Code, out q);
                Row r = Build(it, q, periods, bars, eng);
                rows.Add(r);
                Notify(r);
            }
            return rows;
        }

        /// <summary>一只持仓的一行：periods 从小到大，bars 是各周期的 K 线（缺的周期那一格为空）。</summary>
        private static Row Build(Holdings.Item h, Quote q, List<Period> periods, Dictionary<Period, List<Bar>> bars, ChanEngine eng)
        {
            Row r = new Row { Hold = h, Code = h.Code, Name = h.Name, Cost = h.Cost, Qty = h.Qty, StopPrice = h.StopPrice,
                              Target1 = h.Target1, Target2 = h.Target2, HoldNote = h.Note, Periods = periods };
            if (q != null && q.Valid)
            {
                r.HasQuote = true; r.Price = q.Price; r.ChangePct = q.ChangePct;
                if (string.IsNullOrEmpty(h.Name)) r.Name = h.Name = q.Name;
            }
            if (r.Cost > 0 && r.HasQuote) { r.ProfitPct = (r.Price - r.Cost) / r.Cost * 100.0; r.ProfitAmt = (r.Price - r.Cost) * r.Qty; }

            ChanResult big = null; List<Bar> bigBars = null; string bigName = "";
            foreach (Period p in periods)
            {
                List<Bar> b;
                bars.TryGetValue(p, out b);
                ChanResult cr = b != null && b.Count > 0 ? eng.Compute(b, h.Code, Periods.Name(p)) : null;
                double px = r.HasQuote ? r.Price : cr != null ? b[b.Count - 1].Close : 0;
                r.Cells.Add(BuildCell(p, cr, px));
                if (cr != null) { big = cr; bigBars = b; bigName = Periods.Name(p); }   // 从小到大，最后一个有数据的就是最大周期
            }

            HoldAdvice a = HoldAdvice.Build(big, bigBars, bigName);
            r.AdvicePeriod = bigName; r.AdviceTitle = a.Title; r.AdviceOneLine = a.OneLine; r.AdviceAction = a.Action;
            r.AdviceStage = a.Stage; r.AdviceLevel = r.StructureAdviceLevel = a.Level;
            r.AdviceSupport = a.Support; r.AdviceResist = a.Resist;
            if (a.Support > 0 || a.Resist > 0)
                r.AdviceTriggers = (a.Support > 0 ? "收盘跌破 " + a.Support.ToString("F3") + " 转弱" : "")
                                 + (a.Support > 0 && a.Resist > 0 ? "；" : "")
                                 + (a.Resist > 0 ? "站上 " + a.Resist.ToString("F3") + " 转强" : "");
            Judge(r);
            Tips(r, big);
            return r;
        }

        // 一个周期一格：显示最近一个买卖点（一二三买卖、类二）；它之后又出的背驰记为更新信号。
        // 没有买卖点时显示最近的信号。信号离现在超过 20 根 K 线（持仓建议也不再计分），
        // 或现价已经破了信号价（买点跌破、卖点涨过），算失效，不再给方向。
        private static Cell BuildCell(Period p, ChanResult r, double price)
        {
            Cell c = new Cell { PeriodName = Periods.Name(p) };
            if (r == null) { c.Text = "无数据"; return c; }
            Signal main = null, newer = null;
            for (int i = r.Signals.Count - 1; i >= 0 && main == null; i--)
            {
                Signal s = r.Signals[i];
                if (s.Kind == SignalKind.BottomDiv || s.Kind == SignalKind.TopDiv) { if (newer == null) newer = s; }
                else main = s;
            }
            if (main == null) { main = newer; newer = null; }
            if (main == null) return c;
            bool buy = Signal.IsBuy(main.Kind);
            c.Text = Mark(main);
            c.SigTime = main.Time; c.SigPrice = main.Price;
            c.PowerText = BuildPowerText(main);
            if (newer != null) c.NewerText = Mark(newer) + " " + newer.Time.ToString("MM-dd HH:mm");
            int ix = r.IndexOfBar(main.Time);
            c.BarsAgo = ix < 0 ? int.MaxValue : r.Bars.Count - 1 - ix;
            c.Stale = c.BarsAgo > 20 || (buy ? price < main.Price : price > main.Price);
            c.Dir = c.Stale ? 0 : buy ? 1 : -1;
            return c;
        }

        private static string Mark(Signal s) { return (Signal.IsBuy(s.Kind) ? "▲" : "▼") + Signal.KindName(s.Kind); }

        /// <summary>信号的力度一句话：出信号这一波是上一波同向的百分之几；没有力度比时为空。</summary>
        public static string BuildPowerText(Signal s)
        {
            if (s == null || s.PowerRatio < 0) return "";
            if (!ChanResult.PowerRatioSane(s.PowerRatio)) return "力度比失真，不参考";
            return string.Format(s.PowerRatio < 1 ? "力度只剩上一波的 {0:F0}%" : "力度是上一波的 {0:F0}%", s.PowerRatio * 100)
                 + (s.PowerRatio < 0.4 ? "（衰竭明显）" : "");
        }

        // 共振：最大两个周期同向 = 强；否则最大的那个有方向的周期 = 中；都没有 = 无方向。
        private static void Judge(Row r)
        {
            int n = r.Cells.Count;
            Cell b = n >= 1 ? r.Cells[n - 1] : null, a = n >= 2 ? r.Cells[n - 2] : null;
            if (b != null && b.Dir != 0 && (a == null || a.Dir == b.Dir))
            {
                string names = a == null ? b.PeriodName : b.PeriodName + "+" + a.PeriodName;
                r.SignalDir = b.Dir; r.SignalStrong = true;
                r.Verdict = names + (a == null ? "" : " 同时") + (b.Dir > 0 ? "出买点" : "出卖点");
                r.Action = (b.Dir > 0 ? "上行结构" : "下行结构") + "（" + names + (a == null ? "" : " 共振") + "）";
                return;
            }
            for (int i = n - 1; i >= 0; i--)
            {
                Cell c = r.Cells[i];
                if (c.Dir == 0) continue;
                r.SignalDir = c.Dir;
                r.Verdict = c.PeriodName + (c.Dir > 0 ? " 出买点" : " 出卖点");
                r.Action = (c.Dir > 0 ? "上行结构" : "下行结构") + "（只有 " + c.PeriodName + "，大周期未共振）";
                return;
            }
            r.Action = "各周期暂无有效买卖点";
        }

        private static void Tips(Row r, ChanResult big)
        {
            StringBuilder sell = new StringBuilder(), stale = new StringBuilder(), newer = new StringBuilder();
            foreach (Cell c in r.Cells)
            {
                if (c.Dir < 0) Append(sell, c.PeriodName + " " + c.Text + "（" + c.SigTime.ToString("MM-dd HH:mm") + "，信号价 " + c.SigPrice.ToString("F3") + "，重新站上即失效）");
                if (c.Stale) Append(stale, c.PeriodName + " " + c.Text + " 已失效（" + (c.BarsAgo > 20 ? "已过 " + c.BarsAgo + " 根K线" : "现价破了信号价 " + c.SigPrice.ToString("F3")) + "）");
                if (!string.IsNullOrEmpty(c.NewerText)) Append(newer, c.PeriodName + " 在 " + c.Text + " 之后又出了 " + c.NewerText);
            }
            r.SellTip = sell.ToString(); r.StaleTip = stale.ToString(); r.NewerTip = newer.ToString();
            if (big == null) return;
            int buys = 0, sells = 0;
            StringBuilder hist = new StringBuilder();
            for (int i = 0; i < big.Signals.Count; i++)
            {
                Signal s = big.Signals[i];
                if (Signal.IsBuy(s.Kind)) buys++; else sells++;
                if (i >= big.Signals.Count - 6) Append(hist, Mark(s) + " " + s.Time.ToString("yyyy-MM-dd HH:mm") + " " + s.Price.ToString("F3"));
            }
            r.HistShort = string.Format("{0} 共 {1} 个买点、{2} 个卖点", r.AdvicePeriod, buys, sells);
            r.HistTip = hist.Length == 0 ? "" : r.HistShort + "；最近：" + hist;
        }

        private static void Append(StringBuilder sb, string s) { if (sb.Length > 0) sb.Append("；"); sb.Append(s); }

        /// <summary>
        /// 跟这只票上一轮的行比：建议档位变了、或（按最低级别算的）买卖点状态变了，才推。
        /// 没开提醒、这只设了不推手机、第一次看到这只，都只记下不推。
        /// </summary>
        public void Notify(Row r)
        {
            Row old;
            bool seen = _last.TryGetValue(r.Code, out old);
            _last[r.Code] = r;
            if (!seen || !_cfg.BandPushEnabled || PushSink == null || (r.Hold != null && !r.Hold.PushPhone)) return;
            StringBuilder what = new StringBuilder();
            int dir = PushDir(r), oldDir = PushDir(old);
            if (dir != oldDir && (dir > 0 && _cfg.BandPushBuy || dir < 0 && _cfg.BandPushSell))
                what.Append("【").Append(r.Verdict).Append("】  ").Append(r.Action).Append("\r\n");
            if (r.AdviceLevel != old.AdviceLevel && r.AdviceLevel >= 0 && old.AdviceLevel >= 0)
                what.Append("持仓建议（").Append(r.AdvicePeriod).Append("）：").Append(old.AdviceTitle).Append(" → ").Append(r.AdviceTitle)
                    .Append("\r\n").Append(r.AdviceAction).Append("\r\n");
            if (what.Length == 0) return;
            StringBuilder sb = new StringBuilder();
            sb.Append(r.Name).Append("  ").Append(r.Code).Append("\r\n");
            if (r.HasQuote) sb.AppendFormat("现价 {0:F2}   {1}{2:F2}%\r\n", r.Price, r.ChangePct >= 0 ? "+" : "", r.ChangePct);
            sb.Append("\r\n");
            foreach (Cell c in r.Cells)
                if (c.SigTime != DateTime.MinValue) sb.Append(c.PeriodName).Append("  ").Append(c.Text).Append("  ").Append(c.SigTime.ToString("MM-dd HH:mm")).Append(c.Stale ? "（已失效）" : "").Append("\r\n");
            sb.Append("\r\n").Append(what).Append("\r\n（缠论结构提示，会钝化，不构成买卖建议）");
            try { PushSink("持仓盯盘 · " + r.Name + " " + (r.Verdict.Length > 0 ? r.Verdict : r.AdviceTitle), sb.ToString()); }
            catch (Exception ex) { ErrLog.Note("BandAlert.Notify", ex); }
        }

        // 按最低级别算的买卖点方向：「强」只认最大两个周期共振，「中」任一周期明确就算。
        private int PushDir(Row r) { return _cfg.BandPushLevel == "中" || r.SignalStrong ? r.SignalDir : 0; }

        /// <summary>一个周期一格。</summary>
        public class Cell
        {
            public string PeriodName = "";
            public string Text = "";                     // ▲二买 / ▼顶背驰…，没有信号为空
            public DateTime SigTime = DateTime.MinValue;
            public double SigPrice;
            public int BarsAgo;
            public int Dir;                              // 1 买方结构 · -1 卖方结构 · 0 无有效方向（含失效）
            public bool Stale;
            public string PowerText = "";
            public string NewerText = "";                // 这个信号之后又出的背驰
        }

        /// <summary>一只持仓一行。</summary>
        public class Row
        {
            public Holdings.Item Hold;
            public string Code = "", Name = "", HoldNote = "";
            public double Cost, StopPrice, Target1, Target2, ProfitPct, ProfitAmt;
            public int Qty;
            public bool HasQuote;
            public double Price, ChangePct;
            public List<Period> Periods = new List<Period>();
            public List<Cell> Cells = new List<Cell>();

            // 所选最大周期的持仓建议（HoldAdvice），档位 0 继续持有 · 1 持有观察 · 2 减仓防守 · 3 逢高离场，-1 数据不足
            public int AdviceLevel = -1, StructureAdviceLevel = -1;
            public string AdvicePeriod = "", AdviceTitle = "", AdviceOneLine = "", AdviceAction = "", AdviceStage = "", AdviceTriggers = "";
            public double AdviceSupport, AdviceResist;

            // 各周期共振
            public int SignalDir;
            public bool SignalStrong;
            public string Verdict = "", Action = "";
            public string HistShort = "", HistTip = "", SellTip = "", StaleTip = "", NewerTip = "";

            // 缠论结构之外的依据（筹码、双底、均线、资金、承接、综合判断）：盯盘引擎不算，留空
            public string ChipText = "", ChipTip = "", DbText = "", DbTip = "", MaAdvice = "", MaFlowTip = "", TrueSupportText = "";
            public bool HasHolisticDecision, DecisionFundOut;
            public double DecisionGuardPrice;
            public string DecisionGuardReason = "", DecisionStructure = "", DecisionFund = "", DecisionVolume = "", DecisionMarket = "", DecisionSupport = "";
        }
    }
}
