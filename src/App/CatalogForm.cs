/*
 * Shows the instrument catalog as a checklist with a header row for each group, pre-checks
 * instruments already in the config, and accepts extra typed codes. Clicking the add button runs
 * Collect, which fills Selected with new WatchItems whose codes are not already in the config and
 * writes a summary into Report. Both fields are public so the caller can read them once the dialog
 * closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Data;

namespace ChanAlert.App
{
    public class CatalogForm : Form
    {
        /// <summary>
        /// Only read here: its Items drive the pre-checking and the duplicate checks in Collect.
        /// </summary>
        private AppConfig _cfg;
        private CheckedListBox _list;
        private TextBox _custom;
        /// <summary>
        /// Rebuilt on every Collect and holds only codes absent from _cfg.Items.
        /// </summary>
        public List<WatchItem> Selected = new List<WatchItem>();
        public string Report = "";

        public CatalogForm(AppConfig cfg)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _cfg = cfg;
            this.Text = "品种库 · 添加期货 / 外盘 / 外汇";
            this.Width = 620; this.Height = 600;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei UI", 9f);
            this.Icon = AppIcon.Create();

            Label tip = new Label();
            tip.Dock = DockStyle.Top; tip.Height = 60;
            tip.Padding = new Padding(10, 8, 10, 0);
            tip.Text = "勾选要监控的品种。国内期货显示通达信代码（如 EG2701），会自动跟随主力换月。\r\n外盘股指期货（标普500 / 纳指 / 道指）只有 日线·周线·5分·15分·30分，没有 1分 和 60分。\r\n也可以在最下面直接输入代码。";
            tip.ForeColor = Color.FromArgb(60, 60, 60);

            _list = new CheckedListBox();
            _list.Dock = DockStyle.Fill;
            _list.CheckOnClick = true;
            _list.Font = new Font("Microsoft YaHei UI", 9f);

            // A header string is inserted whenever the group changes, so a group that reappears
            // after a different one gets a second header.
            string lastGroup = null;
            foreach (Instrument.Item it in Instrument.Catalog())
            {
                if (it.Group != lastGroup)
                {
                    _list.Items.Add("── " + it.Group + " ──");
                    lastGroup = it.Group;
                }
                _list.Items.Add(it);
            }
            for (int i = 0; i < _list.Items.Count; i++)
            {
                // Header rows are plain strings, so the cast yields null and they are never
                // checked.
                Instrument.Item it = _list.Items[i] as Instrument.Item;
                if (it == null) continue;
                foreach (WatchItem w in _cfg.Items)
                    if (w.Code == it.Code) { _list.SetItemChecked(i, true); break; }
            }

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom; bottom.Height = 84;
            Label l2 = new Label();
            l2.Text = "自定义代码（逗号或空格分隔）：";
            l2.Left = 12; l2.Top = 8; l2.Width = 300; l2.Height = 20;
            bottom.Controls.Add(l2);
            _custom = new TextBox();
            _custom.Left = 12; _custom.Top = 30; _custom.Width = 570; _custom.Text = "";
            bottom.Controls.Add(_custom);
            Label hint = new Label();
            hint.Text = "例：AU2612  EG2701  MA2701  hf_XAG  fx_seurusd";
            hint.Left = 12; hint.Top = 56; hint.Width = 400; hint.Height = 20;
            hint.ForeColor = Color.Gray;
            bottom.Controls.Add(hint);

            Button ok = new Button();
            ok.Text = "添加"; ok.Left = 496; ok.Top = 52; ok.Width = 86; ok.Height = 26;
            ok.DialogResult = DialogResult.OK;
            // Collect runs inside the click handler, so Selected and Report are filled before the
            // OK result closes the form.
            ok.Click += delegate { Collect(); };
            bottom.Controls.Add(ok);

            // The Fill list is added before the docked bars so it takes only the space they leave.
            this.Controls.Add(_list);
            this.Controls.Add(bottom);
            this.Controls.Add(tip);
            this.AcceptButton = ok;
        }

        private void Collect()
        {
            // Cleared first so a second click does not add the same items twice.
            Selected.Clear();
            StringBuilder rep = new StringBuilder();
            int added = 0;

            for (int i = 0; i < _list.Items.Count; i++)
            {
                Instrument.Item it = _list.Items[i] as Instrument.Item;
                if (it == null || !_list.GetItemChecked(i)) continue;
                bool exists = false;
                foreach (WatchItem w in _cfg.Items) if (w.Code == it.Code) { exists = true; break; }
                // Checking Selected too stops one code from being added twice within this run.
                foreach (WatchItem x in Selected) if (x.Code == it.Code) { exists = true; break; }
                if (exists) continue;
                WatchItem wi = new WatchItem();
                wi.Code = it.Code; wi.Name = it.Name;
                Selected.Add(wi); added++;
            }

            // Full-width comma and semicolon are also separators, so "AU2612，EG2701" splits into
            // two tokens.
            string[] toks = _custom.Text.Split(new char[] { ' ', ',', '，', ';', '；', '\t', '\r', '\n' },
                                               StringSplitOptions.RemoveEmptyEntries);
            List<string> bad = new List<string>();
            foreach (string t in toks)
            {
                string code = MarketData.Normalize(t);
                // A code under four characters after normalizing goes into the bad list under the
                // text as typed.
                if (code.Length < 4) { bad.Add(t); continue; }
                bool exists = false;
                foreach (WatchItem w in _cfg.Items) if (w.Code == code) { exists = true; break; }
                foreach (WatchItem x in Selected) if (x.Code == code) { exists = true; break; }
                if (exists) continue;
                // Each typed code costs one quote request; a valid quote confirms the code and
                // supplies the display name.
                Quote q = MarketData.GetQuote(code);
                if (q == null || !q.Valid) { bad.Add(t + "(取不到行情)"); continue; }
                WatchItem wi = new WatchItem();
                wi.Code = code; wi.Name = q.Name;
                Selected.Add(wi); added++;
            }

            // The count covers checked and typed additions; codes skipped as duplicates are
            // neither counted nor listed as unrecognized.
            rep.AppendLine(string.Format("本次添加 {0} 个品种。", added));
            if (bad.Count > 0) rep.AppendLine("未识别: " + string.Join("  ", bad.ToArray()));
            Report = rep.ToString();
        }
    }
}
