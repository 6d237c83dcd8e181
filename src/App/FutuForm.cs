/*
 * Shows US stock quotes and candlestick rows in a WinForms window, choosing at query time between
 * a built-in free source and an optional local Futu OpenD route. The constructor builds three
 * docked panels and starts a 5-second timer; that timer, the Shown event and the re-probe button
 * all call RefreshStatus, which tests the OpenD port and looks for the futu_query tool. DoQuery
 * reads the inputs on the UI thread, then a background thread tries QueryFutu and falls back to
 * QueryFree. QueryFutu runs an external tool and parses the tab-separated file it writes. Results
 * return to the UI thread through BeginInvoke into FillResult, which also clears the _busy flag
 * that blocks overlapping queries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 美股行情（菜单 ▶ 美股行情）。
    ///
    /// 【数据源两级】
    /// 1) 天枢内置（默认）：新浪 / 腾讯公开接口，不需要账号、不需要装任何东西。
    /// 2) 富途 OpenD 增强（可选）：检测到 OpenD 已开着且有 futu_query.exe/.py 时优先走它。
    /// </summary>
    public class FutuForm : Form
    {
        /// <summary>
        /// Read only by FindOpenD, for its FutuDir folder; it may be null, and FindOpenD then skips
        /// the configured location.
        /// </summary>
        private readonly AppConfig _cfg;

        /// <summary>
        /// Coloured one-line summary of which source is active, rewritten by RefreshStatus and
        /// briefly by LaunchOpenD.
        /// </summary>
        private Label    _lblStatus;
        /// <summary>
        /// Bottom hint line with two roles: RefreshStatus puts source advice in it, and FillResult
        /// replaces that with the source, symbol, period and row count of the last successful
        /// query.
        /// </summary>
        private Label    _lblHint;
        private Button   _btnLaunch;
        private Button   _btnProbe;
        private Button   _btnFutuHelp;
        private TextBox  _txtCode;
        private ComboBox _cbPeriod;
        private ComboBox _cbLimit;
        private Button   _btnQuery;
        private Label    _lblQuote;
        /// <summary>
        /// Result grid with six columns: time, open, high, low, close and the per-bar change
        /// percent; FillResult rebuilds it on every successful query.
        /// </summary>
        private ListView _lv;
        /// <summary>
        /// A Windows Forms timer, so its Tick runs on the UI thread and may touch the labels in
        /// RefreshStatus directly; it is stopped in OnFormClosed.
        /// </summary>
        private System.Windows.Forms.Timer _probeTimer;

        private const int OPEND_PORT = 11111;          // OpenD 默认端口
        /// <summary>
        /// Upper bound RunTool waits for the external query tool before killing it and reporting a
        /// timeout.
        /// </summary>
        private const int QUERY_TIMEOUT_MS = 60000;    // 取数超时

        public FutuForm(AppConfig cfg)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _cfg = cfg;

            var font = new Font("Microsoft YaHei UI", 9.5f);
            Text = "天枢量化 · 美股行情";
            ClientSize = new Size(1000, 650);
            MinimumSize = new Size(780, 480);
            StartPosition = FormStartPosition.CenterParent;
            Font = font;
            BackColor = Color.White;
            // Icon creation failures are swallowed so the window still opens with the default
            // icon.
            try { Icon = AppIcon.Create(); } catch { }

            // ---------------- ① 数据源 ----------------
            var gbSrc = new Panel();
            // Each Top panel sets a fixed height; the Fill panel added later takes whatever height
            // is left.
            gbSrc.Dock = DockStyle.Top;
            gbSrc.Height = 96;
            gbSrc.BackColor = Color.FromArgb(248, 249, 252);

            var lbSrc = new Label();
            lbSrc.Text = "① 数据源";
            lbSrc.Font = new Font("Microsoft YaHei UI", 13.0f, FontStyle.Bold);
            lbSrc.ForeColor = Color.FromArgb(30, 30, 30);
            lbSrc.AutoSize = true;
            lbSrc.Location = new Point(14, 10);
            gbSrc.Controls.Add(lbSrc);

            _lblStatus = new Label();
            _lblStatus.Text = "正在检测…";
            _lblStatus.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            _lblStatus.AutoSize = true;
            _lblStatus.Location = new Point(120, 16);
            gbSrc.Controls.Add(_lblStatus);

            _btnLaunch = new Button();
            _btnLaunch.Text = "启动富途 OpenD";
            _btnLaunch.Location = new Point(14, 44);
            _btnLaunch.Size = new Size(140, 30);
            _btnLaunch.Click += delegate { LaunchOpenD(); };
            gbSrc.Controls.Add(_btnLaunch);

            _btnProbe = new Button();
            _btnProbe.Text = "重新检测";
            _btnProbe.Location = new Point(162, 44);
            _btnProbe.Size = new Size(84, 30);
            // Manual re-probe; the same method also runs on Shown and on every timer tick.
            _btnProbe.Click += delegate { RefreshStatus(true); };
            gbSrc.Controls.Add(_btnProbe);

            _btnFutuHelp = new Button();
            _btnFutuHelp.Text = "富途是好什么？";
            _btnFutuHelp.Location = new Point(254, 44);
            _btnFutuHelp.Size = new Size(110, 30);
            _btnFutuHelp.Click += delegate
            {
                MessageBox.Show(this,
                    "【默认就够用了】\r\n\r\n" +
                    "当前用的是新浪 / 腾讯的公开美股接口:\r\n" +
                    "  · 日线能回溯到 1984 年\r\n" +
                    "  · 5 / 15 / 30 / 60 分线各 1000 多根\r\n" +
                    "  · 实时报价（最新价、涨跌、开高低、成交量、市值…）\r\n" +
                    "不要账号、不要登录、不要装任何东西。\r\n\r\n" +
                    "【富途是可选的增强】\r\n" +
                    "如果你本来就有富途牛牛账号，装了它官方的 OpenD 之后，\r\n" +
                    "这个窗口会自动优先用富途（数据更全）。\r\n" +
                    "没装也完全不影响使用。\r\n\r\n" +
                    "要装的话看天枢目录下 futu\\富途行情插件怎么用.txt。",
                    "数据源说明", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // The help text stresses that the free source works without OpenD, which matches
            // DoQuery falling back to QueryFree whenever the Futu route yields no rows.
            gbSrc.Controls.Add(_btnFutuHelp);

            var lbTip = new Label();
            lbTip.Text = "美股在北京时间【夜里】开市，所以白天查到的行情是上一个交易日的收盘价 —— 数据是对的，不是卡住了。";
            lbTip.Font = new Font("Microsoft YaHei UI", 8.5f);
            lbTip.ForeColor = Color.FromArgb(90, 90, 95);
            lbTip.Location = new Point(16, 78);
            lbTip.Size = new Size(940, 20);
            gbSrc.Controls.Add(lbTip);

            Controls.Add(gbSrc);

            // ---------------- ② 输入 ----------------
            var gbQ = new Panel();
            gbQ.Dock = DockStyle.Top;
            gbQ.Height = 62;
            gbQ.BackColor = Color.White;

            var lbQ = new Label();
            lbQ.Text = "② 查哪只票";
            lbQ.Font = new Font("Microsoft YaHei UI", 13.0f, FontStyle.Bold);
            lbQ.ForeColor = Color.FromArgb(30, 30, 30);
            lbQ.AutoSize = true;
            lbQ.Location = new Point(14, 8);
            gbQ.Controls.Add(lbQ);

            _txtCode = new TextBox();
            _txtCode.Text = "AAPL";
            _txtCode.Font = new Font("Consolas", 11.0f, FontStyle.Bold);
            _txtCode.Location = new Point(14, 34);
            _txtCode.Size = new Size(120, 26);
            // Typed letters are shown upper-case, so tickers reach UsQuote.TickerOf already in
            // capitals; Chinese names are not affected by casing.
            _txtCode.CharacterCasing = CharacterCasing.Upper;
            _txtCode.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress stops the Enter key from also reaching the single-line box, so
                // Enter just runs the query.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoQuery(); }
            };
            gbQ.Controls.Add(_txtCode);

            _cbPeriod = new ComboBox();
            _cbPeriod.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbPeriod.Location = new Point(144, 35);
            _cbPeriod.Size = new Size(80, 24);
            // The items come from PeriodNames, so a selected index also indexes the parallel
            // PeriodKeys array in DoQuery.
            _cbPeriod.Items.AddRange(PeriodNames);
            _cbPeriod.SelectedIndex = 0;
            gbQ.Controls.Add(_cbPeriod);

            _cbLimit = new ComboBox();
            _cbLimit.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbLimit.Location = new Point(232, 35);
            _cbLimit.Size = new Size(80, 24);
            // Display strings only; LimitOf turns the selected index back into 60, 120, 200, 500
            // or 1000.
            _cbLimit.Items.AddRange(new object[] { "60 根", "120 根", "200 根", "500 根", "1000 根" });
            _cbLimit.SelectedIndex = 2;   // 200 根
            gbQ.Controls.Add(_cbLimit);

            _btnQuery = new Button();
            _btnQuery.Text = "查看";
            _btnQuery.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            _btnQuery.Location = new Point(324, 33);
            _btnQuery.Size = new Size(88, 28);
            _btnQuery.Click += delegate { DoQuery(); };
            gbQ.Controls.Add(_btnQuery);

            var lbHint = new Label();
            lbHint.Text = "直接写美股代码就行：AAPL / NVDA / TSLA / SPY / BABA，中文名也能搜（回车也能查）";
            lbHint.Font = new Font("Microsoft YaHei UI", 8.5f);
            lbHint.ForeColor = Color.FromArgb(90, 90, 95);
            lbHint.AutoSize = true;
            lbHint.Location = new Point(424, 39);
            gbQ.Controls.Add(lbHint);

            Controls.Add(gbQ);

            // ---------------- ③ 结果 ----------------
            var gbR = new Panel();
            gbR.Dock = DockStyle.Fill;
            gbR.BackColor = Color.White;

            _lblQuote = new Label();
            _lblQuote.Dock = DockStyle.Top;
            _lblQuote.Height = 48;
            _lblQuote.Font = new Font("Consolas", 10.0f, FontStyle.Bold);
            _lblQuote.TextAlign = ContentAlignment.MiddleLeft;
            _lblQuote.Padding = new Padding(14, 0, 0, 0);
            _lblQuote.Text = "还没有查询结果。";
            _lblQuote.ForeColor = Color.FromArgb(120, 120, 125);
            gbR.Controls.Add(_lblQuote);

            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = true;
            _lv.HideSelection = false;
            _lv.Columns.Add("时间", 150);
            _lv.Columns.Add("开", 90, HorizontalAlignment.Right);
            _lv.Columns.Add("高", 90, HorizontalAlignment.Right);
            _lv.Columns.Add("低", 90, HorizontalAlignment.Right);
            _lv.Columns.Add("收", 90, HorizontalAlignment.Right);
            _lv.Columns.Add("涨跌%", 80, HorizontalAlignment.Right);

            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);

            gbR.Controls.Add(_lv);
            // Bringing the Fill grid to the front of the z-order makes it dock last, so it fills
            // only the space left between the quote label above and the hint label below.
            _lv.BringToFront();

            _lblHint = new Label();
            _lblHint.Dock = DockStyle.Bottom;
            _lblHint.Height = 34;
            _lblHint.Font = new Font("Microsoft YaHei UI", 8.5f);
            _lblHint.ForeColor = Color.FromArgb(110, 110, 118);
            _lblHint.TextAlign = ContentAlignment.MiddleLeft;
            _lblHint.Padding = new Padding(14, 0, 0, 0);
            _lblHint.Text = "只做展示，不构成任何投资建议。";
            gbR.Controls.Add(_lblHint);

            Controls.Add(gbR);
            // Same rule one level up: the Fill results panel is docked after the two Top panels
            // and takes the remaining client area.
            gbR.BringToFront();

            // The first probe waits until the window is shown. Selecting the default AAPL text
            // lets the first keystroke replace it.
            Shown += delegate { RefreshStatus(false); _txtCode.Focus(); _txtCode.SelectAll(); };

            _probeTimer = new System.Windows.Forms.Timer();
            _probeTimer.Interval = 5000;
            // Probing is skipped while the form is hidden; each tick can block the UI thread for
            // up to 700 ms inside PortOpen.
            _probeTimer.Tick += delegate { if (Visible) RefreshStatus(false); };
            _probeTimer.Start();
        }

        // ================= 状态检测 =================
        private void RefreshStatus(bool manual)
        {
            // Decides which of three status texts to show: port open with the tool found (Futu
            // will be used), port open but no tool, or port closed (free source). The manual
            // argument does not change the outcome.
            bool open = PortOpen();
            // FindQueryTool returns an empty string when neither futu_query.exe nor a runnable
            // futu_query.py is found.
            bool hasTool = FindQueryTool().Length > 0;

            if (open && hasTool)
            {
                _lblStatus.Text = "● 富途 OpenD 在线（自动优先用它）";
                _lblStatus.ForeColor = Color.FromArgb(0, 130, 60);
                _lblHint.Text = "正在用富途的数据。不想要也可以直接关掉 OpenD，会自动切回免费源，照样能查。";
            }
            else if (open && !hasTool)
            {
                _lblStatus.Text = "● 免费源（新浪/腾讯）· 已检测到 OpenD，但缺取数插件";
                _lblStatus.ForeColor = Color.FromArgb(200, 130, 0);
                _lblHint.Text = "免费源照常可用。想用富途的话，把 futu_query.exe 放进天枢目录下的 futu 文件夹。";
            }
            else
            {
                _lblStatus.Text = "● 免费源（新浪 / 腾讯）· 免配置，直接用";
                _lblStatus.ForeColor = Color.FromArgb(0, 130, 60);
                _lblHint.Text = "不需要装任何东西。日线可回溯到 1984 年，5/15/30/60 分线各 1000 多根，还有实时报价。";
            }
            // Launching is offered only when nothing is listening on the port yet and a
            // FutuOpenD.exe file was actually located.
            _btnLaunch.Enabled = !open && FindOpenD().Length > 0;
        }

        // 探测 OpenD 端口是否在监听
        private static bool PortOpen()
        {
            TcpClient cli = null;
            try
            {
                cli = new TcpClient();
                IAsyncResult ar = cli.BeginConnect("127.0.0.1", OPEND_PORT, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(700, false)) return false;
                cli.EndConnect(ar);
                return cli.Connected;
            }
            catch { return false; }
            finally { try { if (cli != null) cli.Close(); } catch { } }
        }

        // ================= 启动 OpenD =================
        private string FindOpenD()
        {
            // Candidates are tried in order: the configured Futu folder, then OpenD under the app
            // directory, the app directory itself, and finally a 天枢量化\OpenD folder on the desktop.
            // The first path that exists as a file wins, and an empty string means none was found.
            var cands = new List<string>();
            try
            {
                if (_cfg != null && _cfg.FutuDir != null && _cfg.FutuDir.Length > 0)
                {
                    cands.Add(Path.Combine(_cfg.FutuDir, "FutuOpenD.exe"));
                    cands.Add(_cfg.FutuDir);
                }
            }
            catch { }
            string baseDir = SafeAppDir();
            cands.Add(Path.Combine(baseDir, "OpenD", "FutuOpenD.exe"));
            cands.Add(Path.Combine(baseDir, "FutuOpenD.exe"));
            string desk;
            // Desktop lookup is wrapped so a failure there only drops that one candidate.
            try { desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); cands.Add(Path.Combine(desk, "天枢量化", "OpenD", "FutuOpenD.exe")); }
            catch { }

            foreach (string c in cands)
            {
                try { if (!string.IsNullOrEmpty(c) && File.Exists(c)) return c; } catch { }
            }
            return "";
        }

        private static string SafeAppDir()
        {
            // Falls back to the AppDomain base directory when AppConfig.BaseDir throws, so the
            // tool and OpenD searches always have a directory to start from.
            try { return AppConfig.BaseDir(); } catch { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        private void LaunchOpenD()
        {
            // An empty result means no executable was found, and the user is told the free source
            // still works.
            string exe = FindOpenD();
            if (exe.Length == 0)
            {
                MessageBox.Show(this,
                    "没找到 FutuOpenD.exe。\r\n\r\n不过【你不用装它也能用】—— 这个窗口默认走新浪/腾讯的公开美股接口。\r\n想用富途的话看天枢目录下 futu\\富途行情插件怎么用.txt。",
                    "富途 OpenD 没装", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                // The working directory is set to the executable's own folder before the launch.
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                psi.UseShellExecute = true;
                System.Diagnostics.Process.Start(psi);
                // Only the label changes here; the next timer tick or manual probe sees the port
                // open and switches the status properly.
                _lblStatus.Text = "● 正在启动 OpenD…";
                _lblStatus.ForeColor = Color.FromArgb(40, 60, 110);
            }
            catch (Exception ex)
            {
                ErrLog.Note("FutuForm.LaunchOpenD", ex);
                MessageBox.Show(this, "启动失败：" + ex.Message, "启动 OpenD", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ================= 查询 =================
        private volatile bool _busy;

        // 拿美股代码：富途后缀/前缀格式、裸代码都吃（共用 UsQuote.TickerOf）。
        private void DoQuery()
        {
            if (_busy) return;

            // Trimmed input; an empty box stops here with a prompt and no thread is started.
            string raw = _txtCode.Text == null ? "" : _txtCode.Text.Trim();
            if (raw.Length == 0) { MessageBox.Show(this, "先输个代码，比如 AAPL。", "查哪只票", MessageBoxButtons.OK, MessageBoxIcon.Information); _txtCode.Focus(); return; }

            // 写的是中文名（英伟达、三倍做多纳指…）就先用新浪 suggest 搜出代码
            string sym = UsQuote.TickerOf(System.Text.Encoding.UTF8.GetByteCount(raw) > raw.Length ? UsSearch.Resolve(raw) : raw);
            // An empty symbol from TickerOf is treated as unrecognised input and no query is made.
            if (sym.Length == 0)
            {
                MessageBox.Show(this, "认不出这个代码：" + raw + "\r\n\r\n美股直接写字母，比如 AAPL / NVDA / TSLA。", "代码不对", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _busy = true;
            _btnQuery.Enabled = false;
            // The grid and quote label are cleared at once, so stale rows from the previous symbol
            // are not shown while the new fetch runs.
            _lv.Items.Clear();
            _lblQuote.Text = "正在取数…";
            _lblQuote.ForeColor = Color.FromArgb(90, 90, 95);

            // UI 读完再交给后台线程（不在线程里碰控件）
            string periodKey  = PeriodKeys[_cbPeriod.SelectedIndex < 0 ? 0 : _cbPeriod.SelectedIndex];
            string periodName = PeriodNames[_cbPeriod.SelectedIndex < 0 ? 0 : _cbPeriod.SelectedIndex];
            int limit = LimitOf(_cbLimit.SelectedIndex);
            // The Futu route is chosen once, here, from a live port probe plus the tool lookup;
            // the worker thread never re-probes.
            bool useFutu = PortOpen() && FindQueryTool().Length > 0;
            string tool = FindQueryTool();

            // Worker thread: every value it needs was captured above, so it does not read
            // controls. It is a background thread, so it does not keep the process alive after the
            // window closes.
            new Thread(delegate()
            {
                string err = "";
                string quoteOut = "";
                var rows = new List<string[]>();   // t,o,h,l,c
                string usedSource = "";

                try
                {
                    if (useFutu)
                    {
                        // QueryFutu clears rows on any failure, so an empty list afterwards is the
                        // signal to fall back.
                        usedSource = QueryFutu(tool, sym, periodKey, limit, out err, out quoteOut, rows);
                    }
                    // 富途没开 / 取不到 → 走免费源
                    if (!useFutu || rows.Count == 0)
                    {
                        string err2;
                        usedSource = QueryFree(sym, periodKey, limit, out err2, out quoteOut, rows);
                        if (rows.Count == 0) err = (err.Length > 0 ? err + " / " : "") + err2;
                    }
                }
                catch (Exception ex)
                {
                    err = "取数出错：" + ex.Message;
                    ErrLog.Note("FutuForm.Query", ex);
                }

                // Plain local copies are captured for the marshalled delegate so FillResult
                // receives the final values of this run.
                var rc = rows;
                string ec = err, qc = quoteOut, uc = usedSource, sc = sym, pn = periodName;
                try
                {
                    // BeginInvoke hands the result to the UI thread; an exception here, for
                    // example once the window handle is gone, is swallowed.
                    BeginInvoke((Action)(delegate() { FillResult(rc, ec, qc, uc, sc, pn); }));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Maps the _cbLimit index to a bar count in the same order as its items. Index 2 gives
        /// 200, and -1 or any index past 3 gives 1000.
        /// </summary>
        private static int LimitOf(int idx)
        {
            switch (idx)
            {
                case 0: return 60;
                case 1: return 120;
                case 2: return 200;
                case 3: return 500;
                default: return 1000;
            }
        }

        // ---------------- 免费源（天枢内置） ----------------
        // 新浪美股 K + 腾讯美股报价。日线能到 1984，5/15/30/60 分线各 1000 多根。
        private string QueryFree(string sym, string periodKey, int limit, out string err, out string quoteLine, List<string[]> rows)
        {
            // Both out values start empty, so an invalid quote leaves quoteLine empty and
            // FillResult shows its "quote not fetched" text.
            err = "";
            quoteLine = "";

            // 1) 报价
            UsQuote q = UsQuote.Get(sym);
            if (q != null && q.Valid)
            {
                // Builds the same ten-field pipe-separated layout the Futu tool's QUOTE line uses,
                // so FillResult can parse either. Numbers go through Fmt to keep invariant decimal
                // points.
                quoteLine = q.Name + "|" + Fmt(q.Price) + "|" + Fmt(q.Change) + "|" + Fmt(q.ChangePct)
                          + "|" + Fmt(q.Open) + "|" + Fmt(q.High) + "|" + Fmt(q.Low) + "|" + Fmt(q.PrevClose)
                          + "|" + Fmt(q.Volume) + "|" + q.TimeText;
            }

            // 2) K 线
            Period per = PeriodOf(periodKey);
            var src = new UsSource();
            // The fetcher takes the market code from UsQuote.ToMarketCode, not the bare ticker.
            string market = UsQuote.ToMarketCode(sym);
            string ferr = "";
            List<Bar> bs = null;
            // Exceptions from Fetch are turned into the error text, so a failing fetch returns
            // normally with empty rows.
            try { bs = src.Fetch(market, per, limit, out ferr); }
            catch (Exception e) { ferr = e.Message; }
            // The source label is still returned on failure; DoQuery keys its error handling on
            // the row count, not on this label.
            if (bs == null || bs.Count == 0) { err = ferr.Length > 0 ? ferr : "没取到K线"; return "免费源"; }

            for (int i = 0; i < bs.Count; i++)
            {
                Bar b = bs[i];
                // Daily and weekly bars show the date only, and intraday bars add hours and
                // minutes, e.g. "2024-05-10" versus "2024-05-10 15:30" (illustrative values).
                string t = (per == Period.Day || per == Period.Week) ? b.Time.ToString("yyyy-MM-dd") : b.Time.ToString("yyyy-MM-dd HH:mm");
                // Each row is time, open, high, low, close as strings, the same five-field shape
                // QueryFutu reads from K lines.
                rows.Add(new string[] { t, Fmt(b.Open), Fmt(b.High), Fmt(b.Low), Fmt(b.Close) });
            }
            return "免费源（新浪K线 + 腾讯报价）";
        }

        // ---------------- 富途源 ----------------
        private string QueryFutu(string tool, string sym, string periodKey, int limit,
                                 out string err, out string quoteLine, List<string[]> rows)
        {
            err = "";
            quoteLine = "";
            // A unique temp file per query: "tsq_futu_" plus the first 10 hex digits of a new GUID
            // plus ".csv". It is deleted in the finally block whether parsing succeeds or not.
            string outFile = Path.Combine(Path.GetTempPath(), "tsq_futu_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".csv");
            // The tool receives the ticker with a "US." prefix, e.g. AAPL becomes "US.AAPL".
            string code = "US." + sym;
            try
            {
                string rc = RunTool(tool, code, periodKey, limit, outFile);
                // A non-empty text from RunTool is a launch failure or a timeout; the output file
                // is not read in that case.
                if (rc.Length > 0) { err = rc; return ""; }
                if (!File.Exists(outFile))
                {
                    err = "取数工具没写出结果。"; return "";
                }

                string status = "", errCh = "", q = "";
                // Each useful line is KEY, a tab, then a value. Blank lines and lines starting
                // with '#' are skipped, and so is any line whose first tab is missing or at
                // position 0.
                foreach (string line in File.ReadAllLines(outFile, System.Text.Encoding.UTF8))
                {
                    if (line == null || line.Length == 0 || line[0] == '#') continue;
                    int p = line.IndexOf('\t');
                    if (p <= 0) continue;
                    string key = line.Substring(0, p);
                    string val = line.Substring(p + 1);
                    if (key == "STATUS") status = val;
                    else if (key == "ERR") errCh = val;
                    else if (key == "QUOTE") q = val;
                    else if (key == "K")
                    {
                        // K values are pipe-separated; only the first five fields (time, open,
                        // high, low, close) are kept, and shorter lines are dropped.
                        string[] f = val.Split('|');
                        if (f.Length >= 5) rows.Add(new string[] { f[0], f[1], f[2], f[3], f[4] });
                    }
                }
                // Rows count only when the tool wrote STATUS with the exact value OK. Otherwise
                // its ERR text, or a generic message, is reported and any parsed rows are
                // discarded, which triggers the free-source fallback.
                if (status != "OK")
                {
                    err = errCh.Length > 0 ? errCh : "富途取数失败";
                    rows.Clear();
                    return "";
                }
                if (q.Length > 0) quoteLine = q;
                return "富途 OpenD";
            }
            catch (Exception e)
            {
                err = e.Message;
                rows.Clear();
                return "";
            }
            finally
            {
                try { if (File.Exists(outFile)) File.Delete(outFile); } catch { }
            }
        }

        // 定位 futu_query.exe（优先）或 futu_query.py
        private string FindQueryTool()
        {
            // The tool is searched for in the app directory, then its futu subfolder, then
            // tools\futu.
            string baseDir = SafeAppDir();
            string[] dirs = { baseDir, Path.Combine(baseDir, "futu"), Path.Combine(baseDir, "tools", "futu") };
            foreach (string d in dirs)
            {
                try
                {
                    string exe = Path.Combine(d, "futu_query.exe");
                    if (File.Exists(exe)) return exe;
                }
                catch { }
            }
            // Script fallback: a futu_query.py is returned only if a Python interpreter is found.
            // The result is encoded as "interpreter|script", which RunTool splits again.
            foreach (string d in dirs)
            {
                try
                {
                    string py = Path.Combine(d, "futu_query.py");
                    if (File.Exists(py))
                    {
                        string runner = FindPython();
                        if (runner.Length > 0) return runner + "|" + py;   // python + script
                    }
                }
                catch { }
            }
            return "";
        }

        private static string FindPython()
        {
            // The outer loop is over names, so python.exe anywhere on PATH is preferred over
            // python3.exe even in an earlier PATH entry, and py.exe is tried last.
            string[] canon = { "python.exe", "python3.exe", "py.exe" };
            foreach (string c in canon)
            {
                try
                {
                    string path = Environment.GetEnvironmentVariable("PATH");
                    if (string.IsNullOrEmpty(path)) continue;
                    string[] parts = path.Split(';');
                    foreach (string p in parts)
                    {
                        if (p.Trim().Length == 0) continue;
                        try
                        {
                            string full = Path.Combine(p.Trim(), c);
                            if (File.Exists(full)) return full;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return "";
        }

        private static string RunTool(string tool, string code, string period, int limit, string outFile)
        {
            // tool 可能是 "python.exe|script.py"
            ProcessStartInfo psi = new ProcessStartInfo();
            // The arguments are the quoted security code, the period key, the bar limit and the
            // quoted output path, e.g. "US.AAPL" Day 200 "C:\Temp\tsq_futu_1a2b3c4d5e.csv".
            string args = "\"" + code + "\" " + period + " " + limit + " \"" + outFile + "\"";
            // A '|' after the first character marks the interpreter|script form from
            // FindQueryTool. The script path is then quoted in front of the normal arguments, and
            // the process starts in the interpreter's folder.
            if (tool.IndexOf('|') > 0)
            {
                string[] sp = tool.Split('|');
                psi.FileName = sp[0];
                psi.Arguments = "\"" + sp[1] + "\" " + args;
                psi.WorkingDirectory = Path.GetDirectoryName(sp[0]);
            }
            else
            {
                psi.FileName = tool;
                psi.Arguments = args;
                psi.WorkingDirectory = Path.GetDirectoryName(tool);
            }
            // The tool runs with no window and no redirected streams; results come only through
            // the output file.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = false;
            psi.RedirectStandardError = false;

            var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return "起不了取数工具。";
            // Blocks this worker thread for up to QUERY_TIMEOUT_MS. On timeout the process is
            // killed and an error is returned. An empty return means the tool exited in time, and
            // its exit code is not read.
            if (!proc.WaitForExit(QUERY_TIMEOUT_MS))
            {
                try { proc.Kill(); } catch { }
                return "富途取数超时。";
            }
            return "";
        }

        // ---------------- 回填界面 ----------------
        private void FillResult(List<string[]> rows, string err, string quoteLine, string usedSource, string sym, string periodName)
        {
            // Runs on the UI thread through BeginInvoke; it re-enables querying before anything
            // else, so an early return on error still unlocks the button.
            _busy = false;
            _btnQuery.Enabled = true;

            if (rows == null || rows.Count == 0)
            {
                _lblQuote.Text = "✗ " + (err.Length > 0 ? err : "没拿到数据。");
                _lblQuote.ForeColor = Color.FromArgb(190, 60, 60);
                return;
            }

            // 最新报价行：name|last|change|change_pct|open|high|low|prev|vol|time
            string quoteTxt = "";
            Color qColor = Color.FromArgb(80, 80, 85);
            if (quoteLine.Length > 0)
            {
                string[] qf = quoteLine.Split('|');
                // Fewer than ten fields leaves quoteTxt empty, and the fallback text below shows
                // the symbol with a note that only bars are available.
                if (qf.Length >= 10)
                {
                    double last = D(qf[1]), chg = D(qf[2]), pct = D(qf[3]);
                    quoteTxt = qf[0] + "  " + sym + "    最新 " + last.ToString("F2") + "    " +
                               (chg >= 0 ? "+" : "") + chg.ToString("F2") + "  " +
                               (pct >= 0 ? "+" : "") + pct.ToString("F2") + "%";
                    // Colour follows the sign of the change percent: red for a rise, green for a
                    // fall, grey when it is exactly zero or unparseable (D returns 0).
                    qColor = pct > 0 ? Color.FromArgb(200, 30, 30) : (pct < 0 ? Color.FromArgb(0, 130, 60) : Color.FromArgb(80, 80, 85));
                    quoteTxt += "    开 " + D(qf[4]).ToString("F2") + "  高 " + D(qf[5]).ToString("F2") + "  低 " + D(qf[6]).ToString("F2") +
                                "  昨收 " + D(qf[7]).ToString("F2") + "    量 " + D(qf[8]).ToString("N0");
                    if (qf[9].Length > 0) quoteTxt += "    " + qf[9];
                }
            }
            if (quoteTxt.Length == 0) quoteTxt = sym + "    （报价没取到，只显示K线）";
            _lblQuote.Text = quoteTxt;
            _lblQuote.ForeColor = qColor;

            _lv.BeginUpdate();
            _lv.Items.Clear();
            // Rows are added from the last to the first, so the list shows the final element of
            // the source list at the top.
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                string[] r = rows[i];
                if (r.Length < 5) continue;
                double o = D(r[1]), h = D(r[2]), l = D(r[3]), c = D(r[4]);
                // The per-bar change compares close with that bar's own open, not the previous
                // close. For example, open 100 and close 102 gives +2.00%, and a zero or unparsed
                // open gives 0.
                double chg = o > 0 ? (c - o) / o * 100.0 : 0;
                var item = new ListViewItem(r[0]);
                item.SubItems.Add(o.ToString("F2"));
                item.SubItems.Add(h.ToString("F2"));
                item.SubItems.Add(l.ToString("F2"));
                item.SubItems.Add(c.ToString("F2"));
                item.SubItems.Add((chg >= 0 ? "+" : "") + chg.ToString("F2") + "%");
                Color cc = c > o ? Color.FromArgb(200, 30, 30) : (c < o ? Color.FromArgb(0, 130, 60) : Color.DimGray);
                // SubItems[0] is the time text, so indexes 4 and 5 are the close and change
                // columns, coloured by whether the bar closed above or below its open.
                item.SubItems[4].ForeColor = cc;
                item.SubItems[5].ForeColor = cc;
                _lv.Items.Add(item);
            }
            _lv.EndUpdate();
            ListSort.Reapply(_lv);

            // The count is the number of grid items, which can be lower than rows.Count when short
            // rows were skipped.
            _lblHint.Text = "数据源：" + usedSource + " · " + sym + " " + periodName + " · " + _lv.Items.Count + " 根" +
                            " · 只做展示，不构成任何投资建议。";
            _lblHint.ForeColor = Color.FromArgb(110, 110, 118);
        }

        /// <summary>
        /// Up to four decimals with trailing zeros dropped, always with a '.' separator. For
        /// example, 1.23456 gives "1.2346" and 2.5 gives "2.5".
        /// </summary>
        private static string Fmt(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        private static double D(string s)
        {
            double v;
            // Any text that does not parse as an invariant-culture number becomes 0.0, so bad
            // fields show as 0.00 instead of throwing.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0;
        }

        // ---------------- 常量表 ----------------
        // PeriodNames 的下标对应 PeriodKeys，两表顺序一致
        private static readonly string[] PeriodKeys  = { "Day", "Week", "M60", "M30", "M15", "M5" };
        private static readonly string[] PeriodNames = { "日线", "周线", "60分", "30分", "15分", "5分" };

        // 周期键 → 核心枚举
        private static Period PeriodOf(string key)
        {
            // Keys not listed, including "Day", fall through to the daily period.
            switch (key)
            {
                case "Week": return Period.Week;
                case "M60":  return Period.M60;
                case "M30":  return Period.M30;
                case "M15":  return Period.M15;
                case "M5":   return Period.M5;
                default:     return Period.Day;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the probe timer so it no longer fires RefreshStatus for the closed window.
            try { if (_probeTimer != null) _probeTimer.Stop(); } catch { }
            base.OnFormClosed(e);
        }
    }
}
