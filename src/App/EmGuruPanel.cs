using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    /// <summary>
    /// 东财大神组合：东方财富组合收益榜前 50 的实盘组合。双击一行 → 取它的概况、持仓、调仓明细、收益曲线，
    /// 打开 GuruHoldForm；按股数的持仓取不到时退回只看概况里的持仓。
    /// </summary>
    public class EmGuruPanel : UserControl
    {
        const int TopN = 50;

        ListView _lv;
        Label _status;
        volatile bool _busy;

        public EmGuruPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);

            var top = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.FromArgb(248, 248, 250) };
            top.Controls.Add(new Label
            {
                Left = 10, Top = 10, Width = 330, Height = 20,
                Font = new Font(Font, FontStyle.Bold), ForeColor = Color.FromArgb(40, 60, 110),
                Text = "东财大神组合 —— 总收益榜前 " + TopN + "（双击看持仓）"
            });
            var btn = UiKit.Button("刷新", 346, 6, 64, 26);
            btn.Click += delegate { Reload(); };
            top.Controls.Add(btn);
            _status = new Label { Left = 420, Top = 11, Width = 640, Height = 20, ForeColor = Color.Gray };
            top.Controls.Add(_status);

            _lv = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                GridLines = true, HideSelection = false, MultiSelect = false
            };
            _lv.Columns.Add("排名", 48, HorizontalAlignment.Center);
            _lv.Columns.Add("组合", 170);
            _lv.Columns.Add("作者", 120);
            _lv.Columns.Add("总收益%", 80, HorizontalAlignment.Right);
            _lv.Columns.Add("日收益%", 72, HorizontalAlignment.Right);
            _lv.Columns.Add("20日%", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("60日%", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("最大回撤%", 80, HorizontalAlignment.Right);
            _lv.Columns.Add("胜率%", 64, HorizontalAlignment.Right);
            _lv.Columns.Add("运行天数", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("组合账号", 120);
            _lv.DoubleClick += delegate { OpenSelected(); };
            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);

            var foot = new Label
            {
                Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(10, 5, 10, 0),
                ForeColor = Color.FromArgb(120, 120, 125),
                Text = "数据来自东方财富公开接口（组合收益榜），20日 / 60日为榜单口径。只是别人的持仓，不代表任何买卖建议。"
            };
            Controls.Add(_lv);
            Controls.Add(foot);
            Controls.Add(top);
        }

        /// <summary>金额的口语写法：1.23亿 / 4567.8万 / 860元。</summary>
        public static string FmtMoney(double v)
        {
            double a = Math.Abs(v);
            if (a >= 1e8) return (v / 1e8).ToString("F2") + "亿";
            if (a >= 1e4) return (v / 1e4).ToString("F1") + "万";
            return v.ToString("F0") + "元";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Reload();
        }

        void Reload()
        {
            if (_busy) return;
            _busy = true;
            _status.Text = "正在取组合收益榜 ...";
            new Thread(delegate()
            {
                List<EmComboFeed.Detail> rows = null;
                string err = "";
                try { rows = EmComboFeed.Rank(TopN); }
                catch (Exception ex) { err = ex.Message; ErrLog.Note("EmGuruPanel.Reload", ex); }
                Post(delegate
                {
                    _busy = false;
                    if (rows == null) { _status.Text = "取不到收益榜：" + err; return; }
                    Fill(rows);
                    _status.Text = "共 " + rows.Count + " 个组合   " + DateTime.Now.ToString("HH:mm:ss");
                });
            }) { IsBackground = true }.Start();
        }

        void Fill(List<EmComboFeed.Detail> rows)
        {
            Color up = Color.FromArgb(200, 30, 30), dn = Color.FromArgb(0, 130, 60);
            _lv.BeginUpdate();
            _lv.Items.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                var d = rows[i];
                var it = new ListViewItem((i + 1).ToString());
                it.SubItems.Add(d.Name);
                it.SubItems.Add(d.Nick ?? "");
                it.SubItems.Add(d.Rate.ToString("F2"));
                it.SubItems.Add(d.RateDay.ToString("F2"));
                it.SubItems.Add(d.Rate20Day.ToString("F2"));
                it.SubItems.Add(d.Rate60Day.ToString("F2"));
                it.SubItems.Add(d.MaxDD.ToString("F2"));
                it.SubItems.Add(d.WinRate.ToString("F2"));
                it.SubItems.Add(d.Days.ToString());
                it.SubItems.Add(d.Zjzh);
                it.Tag = d;
                it.UseItemStyleForSubItems = false;
                double[] vs = { d.Rate, d.RateDay, d.Rate20Day, d.Rate60Day };
                for (int c = 0; c < vs.Length; c++)
                    it.SubItems[3 + c].ForeColor = vs[c] > 0 ? up : (vs[c] < 0 ? dn : Color.DimGray);
                _lv.Items.Add(it);
            }
            _lv.EndUpdate();
            ListSort.Reapply(_lv);
        }

        void OpenSelected()
        {
            if (_lv.SelectedItems.Count == 0) return;
            var row = _lv.SelectedItems[0].Tag as EmComboFeed.Detail;
            if (row == null) return;
            _status.Text = "正在取 " + row.Name + " 的持仓和调仓 ...";
            new Thread(delegate()
            {
                List<EmComboFeed.CurvePoint> curve = null;
                EmComboFeed.Detail det = null;
                EmComboFeed.AssetInfo assets = null;
                List<EmComboFeed.Change> chg = null;
                string err = "";
                try { curve = EmComboFeed.GetCurve(row.Zjzh); } catch (Exception ex) { ErrLog.Note("EmGuruPanel.Curve", ex); }
                try { det = EmComboFeed.GetDetail(row.Zjzh, curve); } catch (Exception ex) { err = ex.Message; ErrLog.Note("EmGuruPanel.Detail", ex); }
                try { assets = EmComboFeed.GetAssets(row.Zjzh); } catch (Exception ex) { err = ex.Message; ErrLog.Note("EmGuruPanel.Assets", ex); }
                if (assets != null)
                    try { chg = EmComboFeed.GetChanges(row.Zjzh, 100, assets.TotalAssets); } catch (Exception ex) { ErrLog.Note("EmGuruPanel.Changes", ex); }
                Post(delegate
                {
                    Form f;
                    if (assets != null)
                        f = new GuruHoldForm(assets, row.Name + (row.Nick != null ? "  (" + row.Nick + ")" : ""),
                            chg == null ? null : EmComboFeed.BuyDates(chg), det, curve, chg);
                    else if (det != null) f = new GuruHoldForm(det);
                    else { _status.Text = "取不到 " + row.Name + " 的持仓：" + err; return; }
                    _status.Text = "";
                    f.Show(FindForm());
                });
            }) { IsBackground = true }.Start();
        }

        void Post(Action a)
        {
            try { if (!IsDisposed) BeginInvoke(a); }
            catch (Exception ex) { ErrLog.Note("EmGuruPanel.Post", ex); }
        }
    }
}
