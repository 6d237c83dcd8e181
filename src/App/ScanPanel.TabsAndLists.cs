using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>选股：1进2 / 2进3 等候选名单</summary>
    public partial class ScanPanel : UserControl
    {
        #region —— 标签顺序
        /// <summary>
        /// 按「选股→关注」排一次标签顺序, 按 targets 这张表排。
        /// 按每页控件引用匹配 —— 标题文案后面改了也不影响。
        /// </summary>
        private void ReorderTabs()
        {
            try{
                if (_tabs==null || _tabs.TabPages.Count==0) return;

                // 顺序 = 选股 → 关注。加标签时直接 TabPages.Add(末尾), 所以把需要前置的先装好、再 Clear+Add。
                Control[] targets = { _lvLadder, _lvWs, _lvMa108, _lvDip, _lvCp,_lvSu, _lvPt,
                                      _lv12, _lv23, _lvPick, _lvZt, _lvTail, _lvTailHist, _lvCloud, null /* 竞价说明(TextBox) */ };
                var all=new List<TabPage>();
                for (int i=0;i<_tabs.TabPages.Count;i++) all.Add(_tabs.TabPages[i]);

                var wanted=new List<TabPage>();
                for (int k=0;k<targets.Length;k++){
                    TabPage p = (targets[k]!=null) ? FindPageByControl(all,targets[k])
                                                   : FindPageByTitle(all,"竞价说明");
                    if (p!=null && !wanted.Contains(p)) wanted.Add(p);
                }
                // 没列出来的(比如以后才加的页)放回后面, 保留它们自己的相对顺序
                for (int i=0;i<all.Count;i++) if (!wanted.Contains(all[i])) wanted.Add(all[i]);

                // 个数对不上就什么都不做, 绝不能把页丢了
                if (wanted.Count!=all.Count) return;

                _tabs.TabPages.Clear();
                for (int i=0;i<wanted.Count;i++) _tabs.TabPages.Add(wanted[i]);
            }catch(Exception e){ ErrLog.Note("ScanPanel.ReorderTabs",e); }
        }

        /// <summary>把某个控件所在的那页摘掉</summary>
        private void RemoveTabPageOf(Control marker)
        {
            try{
                if (_tabs==null || marker==null) return;
                for (int i=0;i<_tabs.TabPages.Count;i++)
                    if (_tabs.TabPages[i].Controls.Contains(marker)){
                        TabPage tp=_tabs.TabPages[i];
                        _tabs.TabPages.Remove(tp);
                        break;
                    }
            }catch(Exception e){ ErrLog.Note("ScanPanel.RemoveTabPageOf",e); }
        }

        private static TabPage FindPageByControl(List<TabPage> pages, Control marker)
        {
            for (int i=0;i<pages.Count;i++) if (pages[i].Controls.Contains(marker)) return pages[i];
            return null;
        }
        private static TabPage FindPageByTitle(List<TabPage> pages, string title)
        {
            for (int i=0;i<pages.Count;i++) if (pages[i].Text!=null && pages[i].Text.StartsWith(title)) return pages[i];
            return null;
        }

        /// <summary>竞价说明 —— 只讲定义和判断口径, 不下买卖建议</summary>
        private void AddExplainTab()
        {
            TabPage tp = new TabPage("竞价说明");

            TextBox tb = new TextBox();
            tb.Multiline  = true;
            tb.ReadOnly   = true;
            tb.ScrollBars = ScrollBars.Both;
            tb.WordWrap   = false;          // 表格感的文字要用等宽, 别让它自己折行
            tb.Dock       = DockStyle.Fill;
            tb.BackColor  = Color.FromArgb(252, 252, 250);
            tb.ForeColor  = Color.FromArgb(40, 40, 45);
            tb.Font       = new Font("Microsoft YaHei UI", 9F);
            tb.BorderStyle = BorderStyle.None;
            tb.Text       = ExplainText();
            tp.Controls.Add(tb);
            _tabs.TabPages.Add(tp);
        }

        private static string ExplainText()
        {
            System.Text.StringBuilder sb=new System.Text.StringBuilder();
            sb.AppendLine("竞价与得分 —— 怎么算出来的");
            sb.AppendLine("════════════════════════════════════════════════════════════");
            sb.AppendLine();

            sb.AppendLine("【一】竞价高开 分七档，加分最多的是 +2% ~ +6%");
            sb.AppendLine();
            sb.AppendLine("     竞价涨幅        加减分    界面上的标签");
            sb.AppendLine("     ────────────────────────────────────────────────");
            sb.AppendLine("     ≥ +9.5%          −6      竞价一字");
            sb.AppendLine("     +6% ~ +9.5%      −2      （偏高）");
            sb.AppendLine("     +2% ~ +6%       +18      （最佳）   ← 加分最多的一档");
            sb.AppendLine("     +0.5% ~ +2%     +10      竞价小高开");
            sb.AppendLine("     −1% ~ +0.5%      +2      竞价平开");
            sb.AppendLine("     −3% ~ −1%        −6      （分歧）");
            sb.AppendLine("     −6% ~ −3%       −16      （弱）");
            sb.AppendLine("     < −6%           −26      （资金出逃）");
            sb.AppendLine();
            sb.AppendLine("     ★「最佳」= 竞价这一项落在【加分最多】的那一档，");
            sb.AppendLine("        不是「这只票最好」，也不是「风险最低」。");
            sb.AppendLine("        它只管开盘位置合不合适这件事。");
            sb.AppendLine();
            sb.AppendLine("     为什么是 +2%~+6%：高开太多（接近一字板）说明便宜价抢不到了，");
            sb.AppendLine("     且容易冲高回落；低开说明资金不认。这是历史统计上的倾向，不是保证。");
            sb.AppendLine();
            sb.AppendLine("     另外两条会额外加分：");
            sb.AppendLine("       · 昨日早于 10:00 封板 + 今天高开≥2%  → +6  「早封+高开共振」");
            sb.AppendLine("       · 昨天是硬板（封单大/没开板）但今天低开 → +6  「昨硬板错杀?」");
            sb.AppendLine();

            sb.AppendLine();
            sb.AppendLine("【二】为什么满屏都是 100 分");
            sb.AppendLine();
            sb.AppendLine("     得分由【七个维度】加起来，满分是 122 分：");
            sb.AppendLine();
            sb.AppendLine("       封板时间    最高 30    开盘秒板30 / 早盘26 / 上午20 / 午后13 / 尾盘5");
            sb.AppendLine("       封单强度    最高 25    极强25 / 强19 / 尚可12 / 偏弱6");
            sb.AppendLine("       开板次数    最高 15    未开板15 / 开1次9 / 开2次4");
            sb.AppendLine("       换手率      最高 15    5~15%健康15 / 15~25%给12 / 惜售给7 ...");
            sb.AppendLine("       流通市值    最高 15    30~150亿适中15 / 150~300亿10 ...");
            sb.AppendLine("       题材        最高 10");
            sb.AppendLine("       板块效应    最高 12    同题材≥4家涨停12 / ≥2家6");
            sb.AppendLine("       一字板              −10    难买入，扣分");
            sb.AppendLine();
            sb.AppendLine("     加起来能到 122，但显示时【封顶 100】。");
            sb.AppendLine("     所以只要前几项拿满，就会出现一大片并列的 100 分。");
            sb.AppendLine();
            sb.AppendLine("     ★ 2026-09-21 修了一个连带问题：");
            sb.AppendLine("       原来【排序】也比这个封顶后的 100 分 —— 于是竞价加的 +18");
            sb.AppendLine("       在 100 分的票上完全没体现，「竞价最佳」和「竞价偏高」并列。");
            sb.AppendLine("       现在界面上显示的分数仍然封顶 100（「结构分≥60」这类筛选");
            sb.AppendLine("       阈值不变），但【排序改用未封顶的原值】—— 竞价加分恢复作用。");
            sb.AppendLine("       所以你会看到：分数一样的两行，竞价好的排在前面，这是对的。");
            sb.AppendLine();

            sb.AppendLine();
            sb.AppendLine("【三】竞价力度 —— 只看竞价涨幅是不够的");
            sb.AppendLine();
            sb.AppendLine("     同样是高开 5%，竞价成交额 200 万 和 2 个亿 完全是两回事。");
            sb.AppendLine("     所以判断「竞价有没有力度」要看三个【比值】：");
            sb.AppendLine();
            sb.AppendLine("     ① 竞价额 ÷ 昨日成交额      —— 资金参与度");
            sb.AppendLine("          经验上：1%~3% 属正常，>5% 说明今天开盘的资金关注度明显高于平时");
            sb.AppendLine();
            sb.AppendLine("     ② 竞价额 ÷ 流通市值        —— 抢筹力度");
            sb.AppendLine("          经验上：>0.3% 算明显");
            sb.AppendLine();
            sb.AppendLine("     ③ 大单净额的增速           —— 是不是「正在进」");
            sb.AppendLine("          单笔大单没意义，要看大单是不是在【持续】流入");
            sb.AppendLine();
            sb.AppendLine("     ★ 为什么用比值而不是金额：");
            sb.AppendLine("       固定金额对大盘股是噪音、对小盘股是巨款，横向没法比。");
            sb.AppendLine("       用比值，小盘股和大盘股才能放在一张表里排。");
            sb.AppendLine();

            sb.AppendLine();
            sb.AppendLine("【四】多大金额算「大单」—— 按流通市值分档");
            sb.AppendLine();
            sb.AppendLine("     流通市值          算「大单」      算「特大单」");
            sb.AppendLine("     ────────────────────────────────────────────────");
            sb.AppendLine("     < 50 亿           50 万          200 万");
            sb.AppendLine("     50 ~ 100 亿       100 万         500 万");
            sb.AppendLine("     100 ~ 300 亿      200 万         1000 万");
            sb.AppendLine("     300 ~ 1000 亿     500 万         2000 万");
            sb.AppendLine("     > 1000 亿         1000 万        5000 万");
            sb.AppendLine();
            sb.AppendLine("     为什么要分档：固定 100 万对茅台（2万亿）是噪音，");
            sb.AppendLine("     对 20 亿的小盘股是巨款 —— 同一个数字含义完全不同。");
            sb.AppendLine();
            sb.AppendLine("     逐笔大单数据只有 A股 / ETF 有；期货、美股、指数取不到。");
            sb.AppendLine();

            sb.AppendLine();
            sb.AppendLine("【五】风险是另外三件事（跟「最佳」无关）");
            sb.AppendLine();
            sb.AppendLine("     勾上筛选条上的【只看安全票】，会剔除这三类：");
            sb.AppendLine("       · 竞价高开 ≥ 6%      追高了");
            sb.AppendLine("       · 换手率 > 15%       筹码太乱");
            sb.AppendLine("       · 开板次数 ≥ 2 次     封不住");
            sb.AppendLine();
            sb.AppendLine("     「选中理由」里带 ⚠ 的（如「⚠ 换手>15%」「⚠ 竞价高开>7%」）");
            sb.AppendLine("     命中的行会整行标红 —— 那也是在提示风险。");
            sb.AppendLine();

            sb.AppendLine();
            sb.AppendLine("────────────────────────────────────────────────────────────");
            sb.AppendLine("以上全部是【历史统计口径】的说明，只讲怎么算出来的，");
            sb.AppendLine("不构成任何买卖建议。决策与下单请自行判断。");
            return sb.ToString();
        }
        #endregion




        #region —— 历史日期回看
        /// <summary>
        /// 把一个表格里的所有行抓成可复制的结构(每行一个 string[])。
        /// </summary>
        private List<string[]> CaptureRows(ListView lv)
        {
            return CaptureRows(lv, -1);
        }
        private List<string[]> CaptureRows(ListView lv, int skipCol)
        {
            var rows=new List<string[]>();
            if (lv==null) return rows;
            foreach (ListViewItem it in lv.Items){
                var cells=new List<string>();
                for (int c=0;c<it.SubItems.Count;c++)
                    if (c!=skipCol) cells.Add(it.SubItems[c].Text);
                rows.Add(cells.ToArray());
            }
            return rows;
        }
        /// <summary>把一组行灌进表格; fg 是这一组行统一的字体颜色</summary>
        private void FillRows(ListView lv, List<string[]> rows, Color fg)
        {
            FillRows(lv, rows, fg, false);
        }
        /// <summary>把一组行灌进表格。keepKeyColors=true 时会重新着色(买入色/风险标红/竞价高亮)</summary>
        private void FillRows(ListView lv, List<string[]> rows, Color fg, bool keepKeyColors)
        {
            if (lv==null) return;
            lv.BeginUpdate(); lv.Items.Clear();
            if (rows!=null){
                foreach (var cells in rows){
                    if (cells.Length==0) continue;
                    var row=cells;
                    // ★ 尾盘表低版本存下来的行列数少, 先按列数补齐空格, 免得后面的列错位。
                    if (ReferenceEquals(lv,_lvTail)){
                        var tl=new List<string>(cells);
                        if      (tl.Count<=15){ tl.Insert(11,""); tl.Insert(12,""); tl.Insert(13,""); }
                        else if (tl.Count==16){ tl.Insert(12,""); tl.Insert(13,""); }                       // 没有月线之前
                        else if (tl.Count==17){ tl.Insert(13,""); }
                        if (tl.Count==18) tl.Insert(17, "");   // -> 龙虎
                        if (tl.Count==19){ string tcd=tl.Count>2&&tl[2]!=null?tl[2]:""; tl.Insert(4, ChanAlert.Data.IndustryMap.Text(tcd)); }   // 所属行业 -> 板块行业
                        row=tl.ToArray();
                    }
                    // ★ 1进2 / 2进3 低版本写的历史行只有 12 列, 补上月线这一格。
                    if ((ReferenceEquals(lv,_lv12)||ReferenceEquals(lv,_lv23))){
                        if (cells.Length==12){
                            var hl=new List<string>(cells);
                            hl.Insert(11, "");  // 月线(显示期现算的, 低版本不存)
                            row=hl.ToArray();
                        }
                        // 更老的记录列数不够: 不硬塞占位空值, 按原样显示
                        if (cells.Length<12 && !_histColWarned){
                            _histColWarned=true;
                            ErrLog.Note("ScanPanel.FillRows", new Exception("1进2/2进3 历史记录只有 "+cells.Length+" 列（期望 12 或 13 列），按原样显示不做补位"));
                        }
                    }
                    var it=new ListViewItem(row[0]);
                    for (int c=1;c<row.Length && c<lv.Columns.Count;c++) it.SubItems.Add(row[c]);
                    while (it.SubItems.Count<lv.Columns.Count) it.SubItems.Add("");
                    it.UseItemStyleForSubItems=false;
                    for (int c=0;c<it.SubItems.Count;c++) it.SubItems[c].ForeColor=fg;
                    // 代码列: 1进2 / 2进3 在第1列, 其余表在第2列
                    int codeCol=2;
                    if (ReferenceEquals(lv,_lv12) || ReferenceEquals(lv,_lv23)) codeCol=1;
                    if (row.Length>codeCol && !string.IsNullOrEmpty(row[codeCol]))
                        it.Tag=row[codeCol].Trim();
                    if (keepKeyColors) RestyleHistoryRow(it, row);
                    lv.Items.Add(it);
                }
            }
            lv.EndUpdate(); ListSort.Reapply(lv);   // 灌完按当前排序重排一次
        }
        /// <summary>给历史名单里的行重新上色 —— 和实时名单一个颜色标准</summary>
        private void RestyleHistoryRow(ListViewItem it, string[] cells)
        {
            try{ bool tail0=it.SubItems.Count>=15; int sImp0=tail0?1:0;   // 尾盘表列多, 列号不同
            // 阶段列, 买入共振 → 买入色加粗
            double imp;
            if (sImp0<it.SubItems.Count && double.TryParse(cells[sImp0], out imp)){
                it.SubItems[sImp0].ForeColor= imp>=85 ? BuyColor : (imp>=70 ? Color.FromArgb(200,120,0) : Color.DimGray);
                it.SubItems[sImp0].Font     = imp>=85 ? _fBoldHist : _fNormHist;
            }
            // 最后一列 = 选中理由, 带 ⚠ 说明命中了风险条款 → 标红
            string reason=it.SubItems[it.SubItems.Count-1].Text;
            if (reason!=null && reason.IndexOf('⚠')>=0)
                for (int k=0;k<it.SubItems.Count;k++){ it.SubItems[k].BackColor=RiskBack; if(k>=3)it.SubItems[k].ForeColor=RiskFore; }
            // 「竞价%」列 → 有数据就恢复高亮; 名单里没存过就留空
            int sNet=tail0?7:3;
            if (sNet<it.SubItems.Count){ string av=cells[sNet], an=av.Replace("+","").Replace("%","").Trim(); double ap;
                if (an.Length>0 && double.TryParse(an,out ap)){
                    it.SubItems[sNet].BackColor=AuctionBack;
                    it.SubItems[sNet].ForeColor= ap>=2 ? BuyColor : (ap<-1 ? SellColor : Color.Black);
                    it.SubItems[sNet].Font=_fBoldHist;
                }
            }
            // 有值就加粗, 带负号的用卖出色
            int cPos = tail0 ? 13 : (it.SubItems.Count>6 ? 6 : -1);
            if (cPos>=0 && cPos<it.SubItems.Count){
                string pv=it.SubItems[cPos].Text;
                if (!string.IsNullOrEmpty(pv) && pv!="-" && pv!="—" && pv!="抓取中")
                { it.SubItems[cPos].Font=_fBoldHist; it.SubItems[cPos].ForeColor= pv.IndexOf('-')>=0 ? SellColor : BuyColor; }
            }
            }catch(Exception e){ ErrLog.Note("ScanPanel", e); }
        }

        /// <summary>
        /// 用「最新（实时）」+ 历史日期(不含今天)灌下拉框; 已经是这个名单就不动, 不让当前选择跳走。
        /// </summary>
        private void RefreshDateList()
        {
            if (_cbDate==null) return;
            _loadingDates=true;
            var list=new List<string>();
            list.Add("最新（实时）");
            string todayS=DateTime.Now.ToString("yyyy-MM-dd");
            foreach (var d in ChanAlert.Scan.ScanHistory.Dates()){ if (d==todayS) continue; list.Add(d); }   // 已经是这个名单就不动 —— 不清空 ComboBox, 不跳选中
            if (list.Count==_cbDate.Items.Count){ bool same=true; for(int i=0;i<list.Count;i++) if((string)_cbDate.Items[i]!=list[i]){same=false;break;} if(same){_loadingDates=false;return;} }

            int sel=_cbDate.SelectedIndex;
            _cbDate.BeginUpdate(); _cbDate.Items.Clear();
            foreach (var s in list) _cbDate.Items.Add(s);
            _cbDate.EndUpdate();
            if (sel>=0 && sel<_cbDate.Items.Count) _cbDate.SelectedIndex=sel; else _cbDate.SelectedIndex=0;
            _loadingDates=false;
        }
        /// <summary>程序启动时调一次: 把历史记录目录里混进来的非交易日记录清掉</summary>
        public void InitHistory()
        {
            try{
                int _removed = ChanAlert.Scan.ScanHistory.DropNonTradingDays();
                if (_removed > 0) ChanAlert.Core.ErrLog.Note("ScanPanel.InitHistory", new Exception("清掉 "+_removed+" 行非交易日的历史记录"));
            }catch{}
            RefreshDateList();
        }

        /// <summary>用户在下拉框里挑了一个日期</summary>
        private void OnDatePicked()
        {
            if (_loadingDates) return;
            if (_cbDate==null || _cbDate.SelectedIndex<0) return;
            string date=_cbDate.SelectedItem as string;
            if (string.IsNullOrEmpty(date)) return;

            if (_cbDate.SelectedIndex==0){ RestoreLive(); return; }   // 第一项 = 回到实时

            _reviewing=true;
            Color fg=Color.FromArgb(70,80,120);   // 历史数据统一用一个偏灰的蓝, 一眼能分出不是实时
            // 只取每张表自己的行 —— 不要混进文件里其他表的行
            var rev12 =ChanAlert.Scan.ScanHistory.LoadRows(date,"1进2");
            var rev23 =ChanAlert.Scan.ScanHistory.LoadRows(date,"2进3");
            var revTail =ChanAlert.Scan.ScanHistory.LoadRows(date,"龙头");
            // 记下这次回看的原始行和日期
            _lastRev12=rev12; _lastRev23=rev23; _lastRevDay=date;
            var d12 =RankHistRows(rev12);
            var d23 =RankHistRows(rev23);
            FillRows(_lv12, d12, fg, true);
            FillRows(_lv23, d23, fg, true);
            FillRows(_lvTail, revTail, fg, true);
            RecomputeTailMa5ForDate(date);
            if (_tabs!=null && _tabs.TabPages.Count>1) SetTabTitle(_lv12, "1进2候选 ("+d12.Count+") ["+date+"]"+(_pickSortMode==2?" 只惜售":""));
            if (_tabs!=null && _tabs.TabPages.Count>2) SetTabTitle(_lv23, "2进3候选 ("+d23.Count+") ["+date+"]"+(_pickSortMode==2?" 只惜售":""));
            if (_tabs!=null && _tabs.TabPages.Count>3) SetTabTitle(_lvTail, "N字股尾盘低吸 ("+revTail.Count+") ["+date+"]");
            Post("回看 "+date+" ："+
                 "1进2 "+d12.Count+" 只 · 2进3 "+d23.Count+" 只 · 龙头 "+revTail.Count+" 只"+
                 "（灰色显示 = 历史数据）。"+
                 (_pickSortMode==2?"★ 当前排序档位是【只看惜售】, 换手≥5% 的已藏起来。":(_pickSortMode==1?"★ 当前排序档位是【惜售优先】, 换手小的排前面。":""))+"★ 【现价】【今日%】是实时值(每3秒刷新)；其余列是选股时的历史快照。双击任意一行可以加入自选股。");
        }

        /// <summary>回到最新名单</summary>
        public void RestoreLive()
        {
            try{
                _reviewing=false;
                bool hasLive=(_live12!=null&&_live12.Count>0)||(_live23!=null&&_live23.Count>0)||(_liveTail!=null&&_liveTail.Count>0);
                // 内存里没有实时名单就从今天的历史记录顶一个上来
                if (!hasLive){
                    string tod=DateTime.Now.ToString("yyyy-MM-dd");
                    var t12 =ChanAlert.Scan.ScanHistory.LoadRows(tod,"1进2");
                    var t23 =ChanAlert.Scan.ScanHistory.LoadRows(tod,"2进3");
                    var tt =ChanAlert.Scan.ScanHistory.LoadRows(tod,"龙头");
                    if (t12!=null && t12.Count>0) _live12=t12;
                    if (t23!=null && t23.Count>0) _live23=t23;
                    if (tt!=null && tt.Count>0) _liveTail=tt;
                    hasLive=(_live12!=null&&_live12.Count>0)||(_live23!=null&&_live23.Count>0)||(_liveTail!=null&&_liveTail.Count>0);
                }
                FillRows(_lv12, _live12, Color.Black, true);
                FillRows(_lv23, _live23, Color.Black, true);
                FillRows(_lvTail, _liveTail, Color.Black, true);
                string pend = AuctionPending() ? " · 等9:25" : "";
                SetTabTitle(_lv12, "1进2候选 ("+(_live12==null?0:_live12.Count)+")"+pend);
                SetTabTitle(_lv23, "2进3候选 ("+(_live23==null?0:_live23.Count)+")"+pend);
                SetTabTitle(_lvTail, TailTabTitle(_tailWatch));
                if (_status!=null){
                    if (hasLive) _status.Text = "已回到【最新（实时）】—— 表格是今天选出来的名单。★ 【现价】【今日%】跟着行情每 3 秒刷新。";
                    else         _status.Text = "已回到【最新（实时）】—— 今天还没跑选股，点【开始选股】出名单。";
                }
            }catch(Exception e){ ErrLog.Note("ScanPanel.RestoreLive", e); }
        }
        #endregion





        private ListView MakeList(TabControl tabs, string title, string[] cols, int[] widths)
        {
            var tp=new TabPage(title); tp.BackColor=Color.White;
            var lv=new ListView();
            lv.Dock=DockStyle.Fill; lv.View=View.Details;
            lv.FullRowSelect=true; lv.GridLines=true; lv.MultiSelect=true; lv.HideSelection=false;
            #if !TDXPLUGIN
            Ui.DoubleBuffer(lv);
            #endif
            for (int i=0;i<cols.Length;i++) lv.Columns.Add(cols[i], widths[i]);
            ListSort.Attach(lv);   // 任一列都能点表头排序
            lv.DoubleClick += delegate { OpenChart(lv); };
            lv.MouseClick+=delegate(object s,MouseEventArgs e){ if(e.Button==MouseButtons.Right) ShowMenu(lv,e.Location); };
            tp.Controls.Add(lv); tabs.TabPages.Add(tp);
            return lv;
        }
        /// <summary>点表头排序: 数字按数字排, 其余按文本排</summary>
        private static void LvSortByColumn(ListView lv, int col, bool asc)
        {
            ListSort.SortBy(lv, col, asc);
        }

        private void ShowMenu(ListView lv, Point loc)
        {
            if (lv.SelectedItems.Count==0) return;
            var m=new ContextMenuStrip();
            m.Items.Add("打开K线图", null, delegate { OpenChart(lv); });
            m.Items.Add("个股体检（综合评分）", null, delegate { OpenCheckup(lv); });
            m.Items.Add("把选中的加入自选股", null, delegate { AddSelectedToWatch(lv); });
            m.Items.Add("★ 把本页 "+lv.Items.Count+" 只全部加入监控", null, delegate { AddAllToWatch(); });
            m.Items.Add("-");
            m.Items.Add("-", null, null);
            m.Items.Add("联通通达信（自动输入当前股票）", null, delegate { TdxJumpFromItem(lv); });
            m.Items.Add("复制代码", null, delegate {
                var codes=new List<string>();
                foreach (ListViewItem it in lv.SelectedItems) codes.Add((string)it.Tag);
                try{ Clipboard.SetText(string.Join("\r\n", codes.ToArray())); }catch{}
            });
            m.Show(lv, loc);
        }

        /// <summary>
        /// 个股体检 —— 按选中那只票的代码 + 名称打开体检窗口。
        /// </summary>
        private void OpenCheckup(ListView lv)
        {
            if (lv.SelectedItems.Count==0) return;
            ListViewItem it=lv.SelectedItems[0];
            string code=it.Tag as string;
            if (string.IsNullOrEmpty(code)) return;
            // 名称列位置随表变, 从表头按「名称」列找
            string name=NameCellOf(lv, it);
            if (string.IsNullOrEmpty(name) && it.SubItems.Count>3) name=it.SubItems[3].Text;  // 兜底: 第4列常见位置

            var f=new CheckupForm(code, name, _cfg.Items, _cfg);
            f.Show(this);
        }

        private void AddSelectedToWatch(ListView lv)
        {
            if (lv.SelectedItems.Count==0) return;

            int added=0; var skipped=new List<string>();
            foreach (ListViewItem it in lv.SelectedItems){
                string code=it.Tag as string; if (string.IsNullOrEmpty(code)) continue;

                // 已经在自选股里就别重复加
                bool exist=false;
                foreach (WatchItem wi in _cfg.Items) if (wi.Code==code){ exist=true; break; }
                if (exist){
                    string sn=ListSort.CellByHeader(lv,it,"名称");
                    if (string.IsNullOrEmpty(sn)) sn=code;
                    skipped.Add(sn+"("+code+")"); continue;
                }

                // ★ 名称优先从行情取, 取不到再用表里的名称列, 都没有就用代码。
                var q = ChanAlert.Data.MarketData.GetQuote(code);
                var w = new WatchItem();
                w.Code = code;
                string nm = (q != null && q.Valid) ? q.Name : "";
                if (string.IsNullOrEmpty(nm)) nm = NameCellOf(lv, it);
                w.Name = string.IsNullOrEmpty(nm) ? code : nm;
                _cfg.Items.Add(w); added++;
            }
            if (added>0){
                _cfg.Save();
                _mon.Rebuild();
                _mon.RefreshNow();   // 立刻抓它的行情
                string tip=string.Format("已加入自选股 {0} 只，切到【缠论监控】标签即可看到。",added)
                                +(skipped.Count>0?("（其中 "+skipped.Count+" 只本来就在里面，跳过了："+string.Join("、",skipped.ToArray())+"）"):"");
                _status.Text=tip; try{ Post(tip); }catch{}
                MessageBox.Show(this, tip, "加入自选股",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }else if (skipped.Count>0){
                string tip="这 "+skipped.Count+" 只【已经在缠论监控里】了，没有重复添加："
                           +"\n\n  "+string.Join("\n  ", skipped.ToArray())
                           +"\n\n★ 想看它们请直接切到【缠论监控】标签；要移出去那边删。";
                _status.Text="选中的都已在缠论监控里了（"+skipped.Count+" 只），没有新增。";
                try{ Post(_status.Text); }catch{}
                MessageBox.Show(this, tip, "加入自选股",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }else{
                _status.Text="没有可加入的票（选中的行里没有有效代码）。";
                MessageBox.Show(this, _status.Text, "加入自选股",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
