/*
 * Shows a dialog that fetches fresh K-line bars for one symbol and period, runs the chan engine on
 * them and presents the narrated result: a colored advice line, a headline and stamp, a
 * key/value/note table and paragraph text. Analyze does the fetch and computation on a background
 * thread and marshals the outcome back with BeginInvoke. On the UI thread, Fill or the failure
 * branch then updates the controls. Fill also stores the full text plus a disclaimer in _fullText,
 * which CopyAll and AskAi read; while it is empty, both do nothing. AskAi sends that text to the
 * configured chat endpoint on another thread and appends the reply to the body.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App {
    public class AiForm : System.Windows.Forms.Form {
        private const string ShortDisclaimer = "结论由程序按固定缠论规则算出，仅供技术研究参考，不构成投资建议；决策与下单请自行判断。";
        private readonly string _code;
        private readonly string _name;
        private readonly AppConfig _cfg;
        private Period _period;
        private Label _advice; private Label _head; private Label _stamp;
        private ListView _grid; private TextBox _body;
        private Button _btnRe, _btnCopy, _btnClose, _btnAi;
        /// <summary>
        /// Set by Analyze before its worker starts and cleared only in the UI-thread callback, so
        /// repeated clicks or calls while a fetch is running return immediately.
        /// </summary>
        private volatile bool _busy;

        /// <summary>
        /// Maps the narration's advice level to the advice label color, from green at 0 through red
        /// at 3; any other level gets the same gray used for placeholder and failure text.
        /// </summary>
        private static Color AdviceColor(int level) {
            switch (level) {
                case 0: return Color.FromArgb(0, 128, 58);
                case 1: return Color.FromArgb(72, 128, 18);
                case 2: return Color.FromArgb(202, 108, 0);
                case 3: return Color.FromArgb(196, 34, 34);
                default: return Color.FromArgb(0x6c, 0x6c, 0x72);
            }
        }

        /// <summary>
        /// Narration text plus disclaimer from the last successful analysis; the failure branch
        /// resets it to empty, which turns copying and asking AI into no-ops.
        /// </summary>
        private string _fullText = "";

        /// <summary>
        /// Builds the controls and starts the first analysis right away, so the window opens
        /// already showing its analyzing state.
        /// </summary>
        public AiForm(string code, string name, AppConfig cfg, Period p) {
            _code = code; _name = name; _cfg = cfg; _period = p;
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            Text = "一键 AI 缠论分析";
            Width = 780; Height = 700;
            MinimumSize = new Size(600, 460);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();
            BackColor = Color.White;
            BuildUI();
            Analyze();
        }

        public Period CurrentPeriod { get { return _period; } }
        /// <summary>
        /// Only stores the period; nothing is fetched until the next Analyze, from the button or an
        /// outside call.
        /// </summary>
        public void SetPeriod(Period p) { _period = p; }

        private void BuildUI() {
            Panel top = new Panel();
            top.Dock = DockStyle.Top; top.Height = 108; top.BackColor = Color.FromArgb(246, 249, 253);
            top.Padding = new Padding(12, 8, 12, 6);

            // Label widths come from the form Width already set to 780, giving 740, and Right
            // anchoring stretches them as the form resizes.
            _advice = new Label(); _advice.Location = new Point(12, 6); _advice.Size = new Size(Width - 40, 32);
            _advice.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _advice.Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            _advice.ForeColor = Color.FromArgb(0x6c, 0x6c, 0x72); _advice.Text = "持仓建议：正在分析...";
            _head = new Label(); _head.Location = new Point(12, 42); _head.Size = new Size(Width - 40, 38);
            _head.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _head.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold); _head.ForeColor = Color.FromArgb(24, 44, 78);
            _head.Text = "";
            _stamp = new Label(); _stamp.Location = new Point(12, 82); _stamp.AutoSize = true;
            _stamp.Font = new Font("Microsoft YaHei UI", 8f); _stamp.ForeColor = Color.FromArgb(120, 124, 132);
            _stamp.Text = "";
            top.Controls.Add(_advice); top.Controls.Add(_head); top.Controls.Add(_stamp);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom; bottom.Height = 68; bottom.BackColor = Color.FromArgb(250, 250, 252);
            _btnRe = new Button(); _btnRe.Text = "重新分析"; _btnRe.Size = new Size(96, 30);
            _btnRe.Location = new Point(12, 10); _btnRe.FlatStyle = FlatStyle.System;
            _btnRe.Click += delegate { Analyze(); };
            _btnCopy = new Button(); _btnCopy.Text = "复制全部文字"; _btnCopy.Size = new Size(110, 30);
            _btnCopy.Location = new Point(116, 10); _btnCopy.FlatStyle = FlatStyle.System;
            _btnCopy.Click += delegate { CopyAll(); };
            _btnClose = new Button(); _btnClose.Text = "关闭"; _btnClose.Size = new Size(88, 30);
            _btnClose.Location = new Point(234, 10); _btnClose.FlatStyle = FlatStyle.System;
            // Besides closing on click, this makes OK the result reported when the form is shown
            // modally.
            _btnClose.DialogResult = DialogResult.OK;
            _btnClose.Click += delegate { Close(); };
            _btnAi = new Button(); _btnAi.Text = "问 AI"; _btnAi.Size = new Size(88, 30);
            _btnAi.Location = new Point(330, 10); _btnAi.FlatStyle = FlatStyle.System;
            _btnAi.Click += delegate { AskAi(); };
            bottom.Controls.Add(_btnAi);
            Label note = new Label(); note.Text = ShortDisclaimer; note.Location = new Point(12, 44);
            note.AutoSize = true; note.Font = new Font("Microsoft YaHei UI", 8f);
            note.ForeColor = Color.FromArgb(0x96, 0x96, 0x9b);
            bottom.Controls.Add(_btnRe); bottom.Controls.Add(_btnCopy); bottom.Controls.Add(_btnClose);
            bottom.Controls.Add(note);

            SplitContainer sp = new SplitContainer();
            sp.Dock = DockStyle.Fill; sp.Orientation = Orientation.Horizontal;
            sp.BorderStyle = BorderStyle.FixedSingle;

            _grid = new ListView();
            _grid.Dock = DockStyle.Fill; _grid.View = View.Details;
            _grid.FullRowSelect = true; _grid.GridLines = false;
            _grid.HeaderStyle = ColumnHeaderStyle.Nonclickable; _grid.MultiSelect = false;
            _grid.HideSelection = false;
            _grid.Font = new Font("Microsoft YaHei UI", 9f);
            _grid.Columns.Add("项目", 150); _grid.Columns.Add("数值", 260); _grid.Columns.Add("说明", 300);

            _body = new TextBox();
            _body.Dock = DockStyle.Fill; _body.Multiline = true; _body.ReadOnly = true;
            _body.ScrollBars = ScrollBars.Vertical; _body.WordWrap = true;
            _body.BackColor = Color.White; _body.BorderStyle = BorderStyle.None;
            _body.Font = new Font("Microsoft YaHei UI", 9.5f); _body.Text = "";

            sp.Panel1.Controls.Add(_grid);
            sp.Panel2.Controls.Add(_body);
            // Setting SplitterDistance throws if the value does not fit the container's current
            // size; on failure the default split is kept.
            try { sp.SplitterDistance = 268; } catch { }

            // WinForms docks controls in reverse add order, so adding the Fill container first
            // lets the top and bottom panels claim their edges before the split container takes
            // the remainder.
            Controls.Add(sp);
            Controls.Add(bottom);
            Controls.Add(top);
        }

        public void Analyze() {
            if (_busy) return;
            _busy = true; _btnRe.Enabled = false;
            _advice.Text = "持仓建议：正在分析 " + Periods.Name(_period) + " ...";
            _advice.ForeColor = Color.FromArgb(0x6c, 0x6c, 0x72);
            _head.Text = "正在重新取数并重算 " + Periods.Name(_period) + " ...";
            _stamp.Text = "每次分析都会重新拉一次最新K线，所以这里要等一下（一般 1~3 秒）";
            _body.Text = "";
            _grid.Items.Clear();
            // Copies the fields into locals so the worker captures the values at start; a later
            // SetPeriod does not change a run already in progress.
            string code = _code, name = _name; Period p = _period; AppConfig cfg = _cfg;
            System.Threading.Thread th = new System.Threading.Thread(delegate() {
                Narration nar = null; string err = "";
                try {
                    // Clears the market data cache so each run downloads the latest bars, as the
                    // stamp text tells the user.
                    MarketData.ClearCache();
                    List<Bar> bars = MarketData.GetKline(code, p, Periods.DefaultLimit(p));
                    // Fewer than 20 bars counts as failure; the message prefers
                    // MarketData.LastError and falls back to a generic one when it is empty.
                    if (bars == null || bars.Count < 20) {
                        err = string.IsNullOrEmpty(MarketData.LastError) ? "取不到这个周期的K线数据" : MarketData.LastError;
                    } else {
                        ChanEngine eng = new ChanEngine();
                        eng.Cfg = cfg.ToChanConfig();
                        ChanResult res = eng.Compute(bars, code, Periods.Name(p));
                        nar = ChanNarrator.Build(res, bars, code, name, Periods.Name(p), MarketData.LastSource);
                    }
                } catch (Exception e) { err = e.Message; ErrLog.Note("AiForm.Analyze", e); }
                // Runs on the UI thread: re-enables the button, then either shows the failure text
                // and clears _fullText, or hands the narration to Fill.
                Action fill = delegate() {
                    _busy = false; _btnRe.Enabled = true;
                    if (nar == null) {
                        _advice.Text = "持仓建议：—"; _advice.ForeColor = Color.FromArgb(0x6c, 0x6c, 0x72);
                        _head.Text = "这次没算出来"; _stamp.Text = err;
                        _body.Text =
                            "取不到数据，没法分析。\r\n\r\n原因：" + err + "\r\n\r\n可以先点图上的【重新加载】，确认这个周期本身有K线；\r\n如果图上是空的，那就是数据源这个周期没给数据。";
                        _fullText = "";
                        return;
                    }
                    Fill(nar);
                };
                // BeginInvoke throws once the form's handle is gone, for example after closing;
                // swallowing it lets the worker end quietly.
                try { BeginInvoke(fill); } catch { }
            });
            // A background thread does not keep the process alive if the window or app exits
            // mid-fetch.
            th.IsBackground = true; th.Start();
        }

        private void Fill(Narration nar) {
            if (nar.AdviceTitle != null && nar.AdviceTitle.Length > 0) {
                _advice.Text = "持仓建议：" + nar.AdviceTitle; _advice.ForeColor = AdviceColor(nar.AdviceLevel);
            } else {
                _advice.Text = "持仓建议：—"; _advice.ForeColor = Color.FromArgb(0x6c, 0x6c, 0x72);
            }
            _head.Text = nar.Headline; _stamp.Text = nar.Stamp;
            // BeginUpdate and EndUpdate suspend repainting while rows are rebuilt; the finally
            // makes painting resume even if adding a row throws.
            _grid.BeginUpdate();
            try {
                _grid.Items.Clear();
                for (int i = 0; i < nar.Rows.Count; i++) {
                    NarRow gr = nar.Rows[i];
                    ListViewItem item = new ListViewItem(gr.Key);
                    item.SubItems.Add(gr.Val); item.SubItems.Add(gr.Note);
                    _grid.Items.Add(item);
                }
            } finally { _grid.EndUpdate(); }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < nar.Paragraphs.Count; i++) {
                // Paragraphs are joined with CRLF between them, with none before the first.
                if (i > 0) sb.Append("\r\n");
                sb.Append(nar.Paragraphs[i]);
            }
            _body.Text = sb.ToString();
            // Puts the caret at the start with nothing selected.
            _body.SelectionStart = 0; _body.SelectionLength = 0;
            // The copy and AI text comes from FullText plus a fixed disclaimer, not from the
            // paragraphs shown in the text box.
            _fullText = nar.FullText()
                + "\r\n────────────────\r\n本消息由程序按固定规则自动生成，是对已发生行情的客观统计，\r\n不含任何人工荐股或投资顾问服务，不构成买卖建议。\r\n证券交易有风险，决策与下单请自行判断。";
            // With name empty or equal to the code only the code is shown; name "X" and code
            // "600000" give "X 600000".
            string full = (string.IsNullOrEmpty(_name) || _name == _code) ? _code : _name + " " + _code;
            Text = "一键 AI 缠论分析 · " + full + " · " + Periods.Name(_period);
        }

        // 把这份讲解发给设置里填的大模型（AiClient），回答接在正文后面
        private void AskAi() {
            // Needs a successful analysis; the button stays disabled until the reply or error is
            // appended, so requests cannot overlap.
            if (_fullText.Length == 0) return;
            _btnAi.Enabled = false;
            _body.AppendText("\r\n\r\n【AI 解读】正在等接口回答 ...");
            string text = _fullText; AppConfig cfg = _cfg;
            System.Threading.Thread th = new System.Threading.Thread(delegate() {
                string err;
                string ans = AiClient.Chat(cfg.AiBaseUrl, cfg.AiKey, cfg.AiModel,
                    "你是缠论技术分析助手。下面是程序按固定缠论规则算出的结构和讲解，请用简短的中文解读要点，不构成投资建议。",
                    text, 60, out err);
                Action show = delegate() {
                    _btnAi.Enabled = true;
                    // A null answer means failure, so the error from the out parameter is shown
                    // with a hint about the settings. The reply only goes into the text box, not
                    // into _fullText, so copying leaves it out.
                    _body.AppendText("\r\n" + (ans ?? "没拿到回答：" + err + "（在【设置】的「AI 辅助」里填接口地址、Key、模型名）"));
                };
                try { BeginInvoke(show); } catch { }
            });
            th.IsBackground = true; th.Start();
        }

        private void CopyAll() {
            try {
                if (_fullText.Length == 0) return;
                // Clipboard access can throw, for example when another process holds the
                // clipboard; the exception is logged and the stamp is left unchanged.
                Clipboard.SetText(_fullText);
                _stamp.Text = "已经复制到剪贴板（" + _fullText.Length + " 个字符）";
            } catch (Exception e) { ErrLog.Note("AiForm.CopyAll", e); }
        }
    }
}
