using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    // 选股面板的小工具：日程判断、排序、单元格文字、缠论选股的行与实时盯盘。
    public partial class ScanPanel : UserControl
    {
        // ================= 日程 =================

        /// <summary>"HH:mm" → 当天第几秒；写错了按 09:35。</summary>
        private static int ChanPickTimeSeconds(string hhmm)
        {
            DateTime t;
            if (!string.IsNullOrEmpty(hhmm) && DateTime.TryParseExact(hhmm.Trim(), "HH:mm", null, System.Globalization.DateTimeStyles.None, out t))
                return t.Hour * 3600 + t.Minute * 60;
            return 9 * 3600 + 35 * 60;
        }

        /// <summary>每日全市场缠论选股：已授权、开着、今天没跑过、到了设定时刻（晚开软件也补跑）。</summary>
        private bool ShouldAutoChanPick(int secOfDay, string time, bool auto, bool doneToday)
        {
            return Unlocked && auto && !doneToday && secOfDay >= ChanPickTimeSeconds(time);
        }

        /// <summary>14:50 尾盘判定：已授权、开着、今天没判过、在 14:50~15:30 之间。</summary>
        private bool ShouldAutoTail(int secOfDay, bool auto, bool doneToday)
        {
            int m1450 = TailHour * 3600 + TailMinute * 60;
            return Unlocked && auto && !doneToday && secOfDay >= m1450 && secOfDay < 15 * 3600 + 30 * 60;
        }

        private static string NowHHmm() { return DateTime.Now.ToString("HH:mm"); }

        /// <summary>在 UI 线程上改控件（后台线程调也行）。</summary>
        private void SafeMutate(Action a)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(a); else a();
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.SafeMutate", ex); }
        }

        // ================= 1进2 / 2进3 的排序档 =================

        /// <summary>按排序档重排：0 结构分；1 换手小的在前（&lt;5% 最前）；2 只留换手 &lt;5%。</summary>
        private List<Pick> RankPicks(List<Pick> picks)
        {
            if (picks == null || _pickSortMode == 0) return picks;
            var list = new List<Pick>();
            foreach (var p in picks) if (p != null && (_pickSortMode != 2 || p.TurnoverRate < 5)) list.Add(p);
            StableSort(list, (a, b) => a.TurnoverRate.CompareTo(b.TurnoverRate));
            return list;
        }

        /// <summary>回看的历史行按同一排序档重排；换手从「选中理由」里的「换手x%」读。</summary>
        private List<string[]> RankHistRows(List<string[]> rows)
        {
            if (rows == null) return new List<string[]>();
            if (_pickSortMode == 0) return rows;
            var list = new List<string[]>();
            foreach (var r in rows) if (r != null && (_pickSortMode != 2 || RowTurnover(r) < 5)) list.Add(r);
            StableSort(list, (a, b) => RowTurnover(a).CompareTo(RowTurnover(b)));
            return list;
        }

        /// <summary>行里「换手x%」的 x；没有就当很大（排到最后）。</summary>
        private static double RowTurnover(string[] r)
        {
            string s = r.Length > 0 ? r[r.Length - 1] ?? "" : "";
            int i = s.IndexOf("换手");
            return i < 0 ? 999 : FirstNum(s.Substring(i + 2));
        }

        private static void StableSort<T>(List<T> list, Comparison<T> cmp)
        {
            var idx = new Dictionary<T, int>();
            for (int i = 0; i < list.Count; i++) if (!idx.ContainsKey(list[i])) idx[list[i]] = i;
            list.Sort((a, b) => { int c = cmp(a, b); return c != 0 ? c : idx[a].CompareTo(idx[b]); });
        }

        /// <summary>排序档一变：实时名单或回看的那一天按新档位重填两张表。</summary>
        private void RerankPickTables()
        {
            if (_reviewing)
            {
                Color fg = Color.FromArgb(70, 80, 120);
                var d12 = RankHistRows(_lastRev12); var d23 = RankHistRows(_lastRev23);
                FillRows(_lv12, d12, fg, true);
                FillRows(_lv23, d23, fg, true);
                SetTabTitle(_lv12, "1进2候选 (" + d12.Count + ") [" + _lastRevDay + "]" + (_pickSortMode == 2 ? " 只惜售" : ""));
                SetTabTitle(_lv23, "2进3候选 (" + d23.Count + ") [" + _lastRevDay + "]" + (_pickSortMode == 2 ? " 只惜售" : ""));
                return;
            }
            if (_lastP12 == null && _lastP23 == null) return;
            FillLianban(_lv12, _lastP12);
            FillLianban(_lv23, _lastP23);
            SetTabTitle(_lv12, "1进2候选 (" + _lv12.Items.Count + ")" + (_pickSortMode == 2 ? " 只惜售" : ""));
            SetTabTitle(_lv23, "2进3候选 (" + _lv23.Items.Count + ")" + (_pickSortMode == 2 ? " 只惜售" : ""));
        }

        // ================= 资金 / 量能单元格 =================

        /// <summary>主力资金列：没取到「-」，500 万以内「持平」，其余带正负号的金额。</summary>
        private static string FundCell(Pick p)
        {
            if (p == null || !p.HasFund) return "-";
            double abs = Math.Abs(p.MainNetIn);
            if (abs < 500 * 10000.0) return "持平";
            return (p.MainNetIn >= 0 ? "+" : "-") + FundFlow.Money(abs).TrimStart('+');
        }

        private static Color FundCellColor(Pick p)
        {
            if (p == null || !p.HasFund || Math.Abs(p.MainNetIn) < 500 * 10000.0) return Color.DimGray;
            return p.MainNetIn > 0 ? BuyColor : SellColor;
        }

        /// <summary>尾盘表的主力资金列：金额 + 净占比；净占比 ≥8% 标 φ，≤-8% 标 ⚠。</summary>
        private static string FundText(Pick p)
        {
            string cell = FundCell(p);
            if (cell == "-") return cell;
            string mark = p.MainNetPct >= 8 ? "φ " : (p.MainNetPct <= -8 ? "⚠ " : "");
            return mark + cell + " (" + (p.MainNetPct >= 0 ? "+" : "") + p.MainNetPct.ToString("F1") + "%)";
        }

        /// <summary>今日量能：量比 &lt;0.8 说「只有平时N%」，&gt;1.2 说「是平时N倍」，其余「和平时差不多」。</summary>
        private static string VolText(Pick p)
        {
            if (p == null || p.ShrinkRatio <= 0) return "-";
            double r = p.ShrinkRatio;
            if (r < 0.8) return "只有平时" + (r * 100).ToString("F0") + "%";
            if (r > 1.2) return "是平时" + r.ToString("F1") + "倍";
            return "和平时差不多";
        }

        /// <summary>后台给尾盘观察池补主力资金（东财主力净流入）。</summary>
        private void FetchTailFund(List<Pick> picks)
        {
            try
            {
                if (picks == null || picks.Count == 0) return;
                var codes = new List<string>();
                foreach (var p in picks) if (p != null && !string.IsNullOrEmpty(p.Code) && !codes.Contains(p.Code)) codes.Add(p.Code);
                string note;
                var flow = FundFlow.Fetch(codes, out note);
                if (flow == null) return;
                foreach (var p in picks)
                {
                    FundFlow.Flow f;
                    if (p == null || !flow.TryGetValue(p.Code, out f)) continue;
                    p.MainNetIn = f.MainNet; p.MainNetPct = f.MainPct; p.HasFund = true;
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.FetchTailFund", ex); }
        }

        // ================= 尾盘表 =================

        private static string VerdictMark(string verdict)
        {
            if (verdict == "高分") return "✔ 高分";
            if (verdict == "中等") return "△ 中等";
            if (string.IsNullOrEmpty(verdict)) return "待判定";
            return "✘ " + verdict;
        }

        /// <summary>判过的按 高分→中等→低分、同档按结构分；没判的按形态分。</summary>
        private static List<Pick> SortFilterTail(List<Pick> picks)
        {
            var list = new List<Pick>();
            if (picks == null) return list;
            foreach (var p in picks) if (p != null) list.Add(p);
            StableSort(list, (a, b) =>
            {
                if (a.VerdictLevel != b.VerdictLevel) return b.VerdictLevel.CompareTo(a.VerdictLevel);
                double sa = a.HasTail ? a.BuyScore : a.Score, sb = b.HasTail ? b.BuyScore : b.Score;
                return sb.CompareTo(sa);
            });
            return list;
        }

        private static string TailTabTitle(List<Pick> watch)
        {
            int n = watch == null ? 0 : watch.Count;
            if (n == 0 || !watch[0].HasTail) return "N字股尾盘低吸 (" + n + ")";
            int hi = 0, mid = 0;
            foreach (var p in watch) { if (p.BuyVerdict == "高分") hi++; else if (p.BuyVerdict == "中等") mid++; }
            return "N字股尾盘低吸 (" + n + ") 高分" + hi + " 中等" + mid;
        }

        private void RefreshTailTab()
        {
            SetTabTitle(_lvTail, TailTabTitle(_tailWatch));
        }

        /// <summary>筛选藏掉了几只，写在尾盘页标题上。</summary>
        private void UpdateTailHiddenHint()
        {
            if (_lvTail == null || _tailWatch == null) return;
            int hidden = _tailWatch.Count - _lvTail.Items.Count;
            SetTabTitle(_lvTail, TailTabTitle(_tailWatch) + (hidden > 0 ? " · 筛掉" + hidden : ""));
        }

        // ================= 筹码集中选股 =================

        /// <summary>当前排序是不是按形态分一类（复合强度 / 次日涨停率 / 评分），而不是按触发日。</summary>
        private bool SortIsContact()
        {
            int i = _cbSuSort == null ? 0 : _cbSuSort.SelectedIndex;
            return i >= 1 && i <= 3;
        }

        // ================= 弱转强存档行 =================

        /// <summary>弱转强命中 + 最近一笔行情 → 一行存档（类型 / 高开 / 开盘 / 现价 / 今日% / 弱在哪）。</summary>
        private static string[] HistRow(WeakStrongScan.Hit h, Quote q)
        {
            return new[] {
                h.Kind ?? "", (h.GapPct >= 0 ? "+" : "") + h.GapPct.ToString("F2"),
                h.Open.ToString("F2"), q.Price.ToString("F2"),
                (q.ChangePct >= 0 ? "+" : "") + q.ChangePct.ToString("F2"), h.WeakReason ?? ""
            };
        }

        // ================= 5+108 =================

        /// <summary>把这一轮 5+108 的结果写成一段播报文字（ma108_voice.txt），给语音 / 外部读。</summary>
        private void SaveMa108Voice()
        {
            try
            {
                var all = _ma108All ?? new List<Ma108Scan.Hit>();
                int rush = 0, rec = 0;
                var names = new List<string>();
                foreach (var h in all)
                {
                    if (h.KindText == "直接上攻") rush++;
                    if (Ma108RecGroup(h) != "") { rec++; if (names.Count < 5) names.Add(h.Name); }
                }
                string text = DateTime.Now.ToString("HH:mm") + " 五加一百零八扫描完成，命中 " + all.Count + " 只，直接上攻 " + rush + " 只，推荐档 " + rec + " 只"
                    + (names.Count > 0 ? "：" + string.Join("、", names.ToArray()) : "") + "。";
                System.IO.File.WriteAllText(System.IO.Path.Combine(AppConfig.BaseDir(), "ma108_voice.txt"), text, new UTF8Encoding(true));
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.SaveMa108Voice", ex); }
        }

        // ================= 缠论选股：表格行 =================

        private static string CpKey(ChanPickScan.Hit p)
        {
            return "CP_" + p.Kind + "_" + p.Code + "_" + p.SignalTime;
        }

        private void StopChanPickScan()
        {
            if (!_cpBusy) return;
            if (_cpStop != null) _cpStop.Stop();
            if (_btnCpStop != null) _btnCpStop.Enabled = false;
            if (_lblCpStat != null) _lblCpStat.Text = "正在停止 ... 已经判了 " + _cpDone + "/" + _cpTotal + " 只（扫出来的照样显示）";
        }

        private void ApplyCpLiveState()
        {
            _cpLive = _chkCpLive != null && _chkCpLive.Checked;
            if (!_cpLive) PostCp("实时盯盘已关。");
        }

        private void PostCp(string msg)
        {
            try
            {
                if (InvokeRequired) { BeginInvoke(new Action<string>(PostCp), msg); return; }
                if (_lblCpStat != null) _lblCpStat.Text = msg;
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.PostCp", ex); }
        }

        private void ClearReactiveItems() { reactiveItems.Clear(); }

        /// <summary>同一个买点已经在表里：刷新那一行并返回 true（不再另起一行）。</summary>
        private bool TryProcessReactive(ChanPickScan.Hit p, string key, string label, bool inWatch)
        {
            ListViewItem it;
            if (!reactiveItems.TryGetValue(key, out it)) return false;
            Ui.SetText(it.SubItems[4], p.Price.ToString("F2"));
            Ui.SetText(it.SubItems[5], p.ChangePct.ToString("F2"));
            it.ToolTipText = label + (inWatch ? "（已在自选）" : "") + "\r\n" + p.Tip;
            return true;
        }

        /// <summary>缠论选股表的一行：买点 / 代码 / 名称 / 行业 / 现价 / 今日% / 信号日 / 距今 / 信号价 / 信号后% / 力度 / MACD柱 / 范围。</summary>
        private ListViewItem PushChanPick(ChanPickScan.Hit p)
        {
            return PushChanPick(p, false);
        }

        private ListViewItem PushChanPick(ChanPickScan.Hit p, bool atTop)
        {
            if (_lvCp == null || p == null) return null;
            double after = p.SignalPrice > 0 ? (p.Price - p.SignalPrice) / p.SignalPrice * 100 : 0;
            var it = new ListViewItem((atTop ? "新 " : "") + p.KindText);
            it.SubItems.Add(p.Code);
            it.SubItems.Add(p.Name);
            it.SubItems.Add(IndustryMap.Text(p.Code));
            it.SubItems.Add(p.Price.ToString("F2"));
            it.SubItems.Add(p.ChangePct.ToString("F2"));
            it.SubItems.Add(p.SignalTime.ToString("yyyy-MM-dd"));
            it.SubItems.Add(p.BarsAgo + "根");
            it.SubItems.Add(p.SignalPrice.ToString("F2"));
            it.SubItems.Add((after >= 0 ? "+" : "") + after.ToString("F2"));
            it.SubItems.Add(string.IsNullOrEmpty(p.PowerText) ? "-" : p.PowerText);
            it.SubItems.Add(p.MacdNow.ToString("F3"));
            it.SubItems.Add(p.From);
            it.Tag = p.Code;
            it.ToolTipText = p.Tip;
            it.UseItemStyleForSubItems = false;
            it.SubItems[0].ForeColor = Signal.IsBuy(p.Kind) ? BuyColor : Color.FromArgb(150, 40, 150);
            it.SubItems[0].Font = _fBoldHist;
            it.SubItems[5].ForeColor = p.ChangePct > 0 ? BuyColor : (p.ChangePct < 0 ? SellColor : Color.DimGray);
            it.SubItems[9].ForeColor = after >= 0 ? BuyColor : SellColor;
            if (atTop) { it.BackColor = Color.FromArgb(255, 246, 230); _lvCp.Items.Insert(0, it); }
            else _lvCp.Items.Add(it);
            reactiveItems[CpKey(p)] = it;
            return it;
        }

        /// <summary>实时盯盘 / 持续选股的行高随新买点的多少放高一点（有新买点时 24，平时 20）。</summary>
        private void UpdateReactiveHeight()
        {
            if (_lblCpStat == null) return;
            int fresh = 0;
            foreach (var it in reactiveItems.Values) if (it.Text.StartsWith("新")) fresh++;
            _lblCpStat.Height = fresh > 0 ? 24 : 20;
        }

        /// <summary>ChanPickJob 扫完：整表换成这批命中。</summary>
        private void FillChanPick(List<ChanPickScan.Hit> hits, bool stopped, string scopeText,
                                  bool b1, bool b2, bool b3, bool bLei, bool bDiv, bool daily)
        {
            if (_lvCp == null) return;
            _lvCp.BeginUpdate();
            try
            {
                _lvCp.Items.Clear();
                ClearReactiveItems();
                if (hits != null) foreach (var h in hits) PushChanPick(h);
            }
            finally { _lvCp.EndUpdate(); ListSort.Reapply(_lvCp); }
            var kinds = new List<string>();
            if (b1) kinds.Add("一买"); if (b2) kinds.Add("二买"); if (b3) kinds.Add("三买");
            if (bLei) kinds.Add("类二买"); if (bDiv) kinds.Add("底背驰");
            int n = hits == null ? 0 : hits.Count;
            _cpLastSummary = (stopped ? "已停止 · " : "完成 · ") + (daily ? "每日全市场 · " : "") + scopeText
                + " · " + string.Join("/", kinds.ToArray()) + " 命中 " + n + " 只";
            if (_lblCpStat != null) _lblCpStat.Text = _cpLastSummary;
            SetTabTitle(_lvCp, "缠论选股 (" + n + ")");
            RefreshChartPageButtons();
        }

        /// <summary>每日全市场缠论选股推送的正文。</summary>
        private static string BuildDailyChanPickSummary(List<ChanPickScan.Hit> hits)
        {
            var sb = new StringBuilder();
            int n = hits == null ? 0 : hits.Count;
            var count = new Dictionary<string, int>();
            if (hits != null) foreach (var h in hits) { int c; count.TryGetValue(h.KindText, out c); count[h.KindText] = c + 1; }
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd")).Append(" 全市场日线缠论选股：命中 ").Append(n).Append(" 只");
            foreach (var kv in count) sb.Append("  ").Append(kv.Key).Append(kv.Value);
            sb.AppendLine();
            for (int i = 0; hits != null && i < hits.Count && i < 30; i++)
            {
                var h = hits[i];
                sb.Append(h.Name).Append("（").Append(h.Code).Append("） ").Append(h.KindText)
                  .Append(" · ").Append(h.SignalTime.ToString("MM-dd")).Append(" · 信号价 ").Append(h.SignalPrice.ToString("F2")).AppendLine();
            }
            if (n > 30) sb.Append("…… 共 ").Append(n).Append(" 只，完整名单见【缠论选股】页").AppendLine();
            sb.Append("只描述结构，不构成买卖建议。");
            return sb.ToString();
        }

        /// <summary>缠论选股页上跟表格内容有关的按钮：表里有票才能点。</summary>
        private void RefreshChartPageButtons()
        {
            bool any = _lvCp != null && _lvCp.Items.Count > 0;
            if (_btnCpAddAll != null) _btnCpAddAll.Enabled = any;
            if (_btnCpAddTdx != null) _btnCpAddTdx.Enabled = any;
            if (_lvCp != null && _lvCp.ContextMenuStrip != null)
                foreach (ToolStripItem ti in _lvCp.ContextMenuStrip.Items) ti.Enabled = any;
        }

        /// <summary>表格的右键菜单：加入自选 / 看K线（只建一次）。</summary>
        private void EnsureMenu(ListView lv, EventHandler onAdd, EventHandler onChart)
        {
            if (lv == null || lv.ContextMenuStrip != null) return;
            var m = new ContextMenuStrip();
            m.Items.Add("把选中的加入自选股", null, onAdd);
            m.Items.Add("打开K线图", null, onChart);
            lv.ContextMenuStrip = m;
        }

        /// <summary>右键菜单补上 复制代码 / 联通通达信；只在选中了行时弹出。</summary>
        private void EnsureContextMenu(ListView lv)
        {
            if (lv == null || lv.ContextMenuStrip == null || lv.ContextMenuStrip.Items.Count > 2) return;
            var m = lv.ContextMenuStrip;
            m.Items.Add("联通通达信（自动输入当前股票）", null, delegate { TdxJumpFromItem(lv); });
            m.Items.Add("复制代码", null, delegate
            {
                var codes = new List<string>();
                foreach (ListViewItem it in lv.SelectedItems) codes.Add(it.Tag as string);
                try { Clipboard.SetText(string.Join("\r\n", codes.ToArray())); } catch { }
            });
            m.Opening += (s, e) => { if (lv.SelectedItems.Count == 0) e.Cancel = true; };
        }

        /// <summary>列宽放到能看全内容（只放宽、不收窄）。</summary>
        private static void Sizable(ListView lv)
        {
            if (lv == null || lv.Items.Count == 0) return;
            for (int c = 0; c < lv.Columns.Count; c++)
            {
                int w = lv.Columns[c].Width;
                for (int i = 0; i < lv.Items.Count && i < 200; i++)
                {
                    var it = lv.Items[i];
                    if (c >= it.SubItems.Count) continue;
                    int need = TextRenderer.MeasureText(it.SubItems[c].Text ?? "", it.SubItems[c].Font ?? lv.Font).Width + 12;
                    if (need > w) w = Math.Min(need, 600);
                }
                if (w > lv.Columns[c].Width) lv.Columns[c].Width = w;
            }
        }

        /// <summary>行高统一成 22 像素（ListView 的行高跟着小图标列表走）。</summary>
        private static void UnifyRowHeight(ListView lv)
        {
            if (lv == null || lv.SmallImageList != null) return;
            lv.SmallImageList = new ImageList { ImageSize = new Size(1, 22) };
        }

        // ================= 缠论选股：实时盯盘 =================

        /// <summary>盯盘池里每只重算一遍日线缠论，没见过的买点插到表格最上面；返回新增几个。</summary>
        private int CpLiveRound(List<string> pool)
        {
            bool b1 = _chkCpBuy1 == null || _chkCpBuy1.Checked, b2 = _chkCpBuy2 == null || _chkCpBuy2.Checked;
            bool b3 = _chkCpBuy3 == null || _chkCpBuy3.Checked, bDiv = _chkCpDiv != null && _chkCpDiv.Checked;
            bool bLei = _chkCpLei2 != null && _chkCpLei2.Checked;
            int within = _nCpWithin == null ? 10 : (int)_nCpWithin.Value;
            var eng = new ChanEngine();
            var fresh = new List<ChanPickScan.Hit>();
            foreach (string code in pool)
            {
                if (!_cpLive) break;
                ChanPickScan.Hit h = null;
                try { h = ChanPickScan.One(code, eng, b1, b2, b3, bDiv, bLei, within, "实时盯盘", null); }
                catch (Exception ex) { ErrLog.Note("ScanPanel.CpLiveRound", ex); }
                if (h == null) continue;
                string seen = h.Code + "|" + (int)h.Kind + "|" + h.SignalTime.ToString("yyyyMMddHHmm");
                lock (_cpLock) { if (!_cpSeen.Add(seen)) continue; }
                fresh.Add(h);
            }
            if (fresh.Count > 0)
                SafeMutate(delegate
                {
                    foreach (var h in fresh) if (!reactiveItems.ContainsKey(CpKey(h))) PushChanPick(h, true);
                    UpdateReactiveHeight();
                    RefreshChartPageButtons();
                });
            return fresh.Count;
        }

        /// <summary>后台给缠论选股表里的每只票攒一遍信号应验统计（有缓存，统计过的不重算）。</summary>
        private void RunSignalStatsInBackground(bool quiet)
        {
            if (_lvCp == null || _statsBusy) return;
            var codes = new List<string>();
            CollectCodes(_lvCp, codes);
            if (codes.Count == 0) return;
            _statsBusy = true;
            new Thread(delegate()
            {
                int n = 0;
                try
                {
                    foreach (string code in codes)
                    {
                        var bars = MarketData.GetKline(code, Period.Day, Periods.DefaultLimit(Period.Day));
                        if (bars == null) continue;
                        foreach (var k in SignalPerformance.Kinds) SignalStats.Calc(code, Period.Day, bars, k);
                        n++;
                    }
                    if (!quiet) PostCp("信号统计已更新 " + n + " 只。");
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunSignalStatsInBackground", ex); }
                finally { _statsBusy = false; }
            }) { IsBackground = true, Name = "CpSignalStats" }.Start();
        }
        private volatile bool _statsBusy;

        private sealed partial class Ma108Job
        {
            internal sealed partial class Ma108Result
            {
                /// <summary>5+108 扫完（UI 线程）：换上这批命中、重填表格、按钮放开。</summary>
                public void ShowHits()
                {
                    ScanPanel o = job.owner;
                    o._ma108All = hits ?? new List<Ma108Scan.Hit>();
                    o._ma108At = DateTime.Now;
                    o.RefillMa108();
                    o._ma108Busy = false;
                    if (o._btnMa108Scan != null) o._btnMa108Scan.Enabled = true;
                }
            }
        }
    }
}
