using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 填写 / 修改一条持仓记录：代码、名称、成本、数量、止损、目标1/2、买入日期、备注、推不推手机。
    /// 点【保存】后 Result 是填好的记录；OrigCode 是打开时那条记录的代码（新加的为空），
    /// 调用方换了代码时靠它把原来那条摘掉。持仓表本身由调用方存（Holdings.Save）。
    /// </summary>
    public class HoldEditForm : Form
    {
        public Holdings.Item Result;
        public string OrigCode = "";

        readonly Holdings.Item _src;
        readonly AppConfig _cfg;
        readonly List<Holdings.Item> _all;
        TextBox _tbCode, _tbName, _tbCost, _tbQty, _tbStop, _tbT1, _tbT2, _tbNote;
        DateTimePicker _dtBuy;
        CheckBox _cbPush;

        public HoldEditForm(Holdings.Item it, AppConfig cfg, List<Holdings.Item> all)
        {
            _src = it; _cfg = cfg; _all = all ?? new List<Holdings.Item>();
            if (it != null) OrigCode = it.Code ?? "";
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            UiKit.SetupForm(this, it == null ? "添加持仓" : "填写持仓 · " + it.Name + "（" + it.Code + "）", 400, 392);

            int y = 16;
            _tbCode = Field("代码：", it == null ? "" : it.Code, ref y);
            _tbCode.Leave += delegate { FillName(); };
            _tbName = Field("名称：", it == null ? "" : it.Name, ref y);
            _tbCost = Field("成本价：", it == null || it.Cost <= 0 ? "" : it.Cost.ToString("0.###"), ref y);
            _tbQty = Field("数量（股）：", it == null || it.Qty <= 0 ? "" : it.Qty.ToString(), ref y);
            _tbStop = Field("止损价：", it == null || it.StopPrice <= 0 ? "" : it.StopPrice.ToString("0.###"), ref y);
            _tbT1 = Field("目标价1：", it == null || it.Target1 <= 0 ? "" : it.Target1.ToString("0.###"), ref y);
            _tbT2 = Field("目标价2：", it == null || it.Target2 <= 0 ? "" : it.Target2.ToString("0.###"), ref y);

            Controls.Add(UiKit.Label("买入日期：", 16, y + 3, 96));
            _dtBuy = new DateTimePicker();
            _dtBuy.Left = 112; _dtBuy.Top = y; _dtBuy.Width = 150;
            _dtBuy.Format = DateTimePickerFormat.Short;
            _dtBuy.ShowCheckBox = true;
            _dtBuy.Value = it != null && it.BuyDate > DateTime.MinValue ? it.BuyDate : DateTime.Today;
            _dtBuy.Checked = it == null || it.BuyDate > DateTime.MinValue;
            Controls.Add(_dtBuy);
            y += 32;
            _tbNote = Field("备注：", it == null ? "" : it.Note, ref y);

            _cbPush = new CheckBox();
            _cbPush.Text = "波段提示推到手机";
            _cbPush.Left = 112; _cbPush.Top = y; _cbPush.Width = 280; _cbPush.Height = 22;
            _cbPush.Checked = it == null || it.PushPhone;
            Controls.Add(_cbPush);
            y += 30;

            var btnSug = UiKit.Button("按成本填止损/目标", 16, y, 140, 28);
            btnSug.Click += delegate { Suggest(); };
            Controls.Add(btnSug);
            var btnOk = UiKit.Button("保存", 210, y, 84, 28);
            btnOk.Click += delegate { Ok(); };
            Controls.Add(btnOk);
            var btnCancel = UiKit.Button("取消", 300, y, 84, 28);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);
            AcceptButton = btnOk; CancelButton = btnCancel;

            var tt = new ToolTip();
            tt.SetToolTip(_cbPush, "不勾 = 这只照旧波段提示、响铃、进流水，只是不推手机");
            tt.SetToolTip(btnSug, string.Format("止损 = 成本 × (1 - {0}%)，目标1 = 成本 × (1 + {1}%)，目标2 = 成本 × (1 + {2}%)",
                _cfg.StopLossPct, _cfg.Target1Pct, _cfg.Target2Pct));
        }

        TextBox Field(string label, string val, ref int y)
        {
            Controls.Add(UiKit.Label(label, 16, y + 3, 96));
            var tb = new TextBox();
            tb.Left = 112; tb.Top = y; tb.Width = 270;
            tb.Text = val ?? "";
            Controls.Add(tb);
            y += 32;
            return tb;
        }

        /// <summary>名称空着时按代码从自选股 / 已有持仓里找一个名字填上。</summary>
        void FillName()
        {
            if (_tbName.Text.Trim().Length > 0) return;
            string code = MarketData.Normalize(_tbCode.Text);
            if (code.Length == 0) return;
            foreach (WatchItem w in _cfg.Items) if (w.Code == code && !string.IsNullOrEmpty(w.Name)) { _tbName.Text = w.Name; return; }
            foreach (Holdings.Item h in _all) if (h.Code == code && !string.IsNullOrEmpty(h.Name)) { _tbName.Text = h.Name; return; }
        }

        void Suggest()
        {
            double cost = Num(_tbCost);
            if (cost <= 0) { Warn("先填成本价。"); return; }
            _tbStop.Text = Holdings.SuggestStop(cost, _cfg.StopLossPct).ToString("0.###");
            _tbT1.Text = Math.Round(cost * (1 + _cfg.Target1Pct / 100.0), 3).ToString("0.###");
            _tbT2.Text = Math.Round(cost * (1 + _cfg.Target2Pct / 100.0), 3).ToString("0.###");
        }

        void Ok()
        {
            string code = MarketData.Normalize(_tbCode.Text);
            if (code.Length == 0) { Warn("代码没填。"); return; }
            foreach (TextBox tb in new[] { _tbCost, _tbQty, _tbStop, _tbT1, _tbT2 })
                if (tb.Text.Trim().Length > 0 && Num(tb) < 0) { Warn("“" + tb.Text + "” 不是一个有效的数。"); tb.Focus(); return; }
            if (code != OrigCode)
                foreach (Holdings.Item h in _all)
                    if (h.Code == code)
                    {
                        if (MessageBox.Show(this, code + " 已经有一条持仓记录，保存会替换掉它。继续？", "持仓",
                            MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                        break;
                    }
            FillName();

            var r = new Holdings.Item();
            if (_src != null)
            {
                // 当天已提示过的标记、行情快照原样带上
                r.FiredDay = _src.FiredDay; r.FiredFlags = _src.FiredFlags;
                r.Price = _src.Price; r.PreClose = _src.PreClose; r.ChangePct = _src.ChangePct; r.HasQuote = _src.HasQuote;
            }
            r.Code = code;
            r.Name = _tbName.Text.Trim();
            r.Cost = Num(_tbCost);
            r.Qty = (int)Num(_tbQty);
            r.StopPrice = Num(_tbStop);
            r.Target1 = Num(_tbT1);
            r.Target2 = Num(_tbT2);
            r.BuyDate = _dtBuy.Checked ? _dtBuy.Value.Date : DateTime.MinValue;
            r.Note = _tbNote.Text.Trim().Replace("\r", " ").Replace("\n", " ");
            r.PushPhone = _cbPush.Checked;
            Result = r;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>空 = 0；填了但不是数 = -1。</summary>
        static double Num(TextBox tb)
        {
            string t = tb.Text.Trim();
            if (t.Length == 0) return 0;
            double d;
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && d >= 0 ? d : -1;
        }

        void Warn(string s)
        {
            MessageBox.Show(this, s, "持仓", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
