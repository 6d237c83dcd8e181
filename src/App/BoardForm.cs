/*
 * Shows a sector-rotation board. A background thread downloads a ranked list of industry or
 * concept boards as JSON and parses each entry into a Row. Rows are then scored by weighted
 * percentile rank and given ETF codes from two hand-kept name tables. The finished list goes back
 * to the UI thread, which replaces _rows and calls Fill to filter, sort and draw the list view.
 * The kind selector and refresh button go through Reload, while the ETF-only checkbox and column
 * headers only re-run Fill on rows already held. Double-clicking opens a daily chart, and the ETF
 * button scans every distinct ETF found in _rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Data;
using ChanAlert.Core;

namespace ChanAlert.App {
    /// <summary>
    /// 板块轮动看板：看"今天钱往哪个板块流"，并直接给出对应可买的 ETF 代码。
    /// 依据腾讯行情中心板块排名接口（数值口径，非 AI 生成）：
    ///   industry_rank_view / concept_rank_view
    ///   字段：name、zdf(当日%)、zdf5/zdf20/zdf60(5/20/60日涨幅%)、
    ///        lzg(领涨股 code/name/zxj/zdf)、zjl5(5日主力净流入 万元)、huanshou(换手率)、count
    /// 申万一级行业 → 中证/国证 ETF 的映射表（人工校验，仅收录在《国证同花顺ETF名录》里确凿的场内品种）
    /// 查不到就显示"—"，不猜。
    /// </summary>
    public class BoardForm : Form {

        /// <summary>
        /// Industry name → one or more "code name" entries joined by ';'. Fetch takes the text
        /// before the first space as the chart code and the text up to the next ';' as the display
        /// name. Industry lookup does no suffix stripping, so keys must equal the board name from
        /// the feed exactly.
        /// </summary>
        static Dictionary<string, string> BuildEtfMap() {
            var m = new Dictionary<string, string>();
            m["食品饮料"] = "sz159928 消费ETF;sh512690 酒ETF鹏华";
            m["家用电器"] = "sz159996 家电ETF;sh560880 家电ETF广发";
            m["电力设备"] = "sz159755 电池ETF;sh516160 新能源ETF南方";
            m["医药生物"] = "sh512010 医药ETF;sz159992 创新药";
            m["电子"] = "sh512480 半导体ETF;sh588200 科创芯片ETF嘉实";
            m["银行"] = "sh512800 银行ETF华宝;sh516310 银行ETF易方达";
            m["非银金融"] = "sh512880 证券ETF国泰;sh512070 证券保险ETF";
            m["房地产"] = "sh512200 房地产ETF南方;sz159707 地产ETF";
            m["建筑装饰"] = "sh516970 基建ETF广发;sz159635 基建50";
            m["建筑材料"] = "sz159745 建材ETF;sh516750 建材ETF富国";
            m["机械设备"] = "sh562500 机器人ETF华夏;sz159886 机械ETF";
            m["汽车"] = "sh516110 汽车ETF国泰;sh516110 汽车ETF";
            m["有色金属"] = "sh512400 有色金属ETF南方;sz159980 有色ETF";
            m["钢铁"] = "sh515210 钢铁ETF国泰";
            m["煤炭"] = "sh515220 煤炭ETF国泰";
            m["石油石化"] = "sz159930 能源ETF;sh561360 石油ETF";
            m["基础化工"] = "sz159870 化工ETF;sh516020 化工ETF华宝";
            m["农林牧渔"] = "sz159865 养殖ETF;sh516810 农业ETF华夏";
            m["社会服务"] = "sz159766 旅游ETF;sh562510 旅游ETF华夏";
            m["传媒"] = "sh512980 传媒ETF广发;sz159869 游戏ETF";
            m["计算机"] = "sz159852 软件ETF;sh515230 软件ETF国泰";
            m["通信"] = "sh515880 通信ETF国泰;sh515050 通信ETF华夏";
            m["国防军工"] = "sh512660 军工ETF国泰;sh512710 军工龙头ETF富国";
            m["公用事业"] = "sz159611 电力ETF;sh561560 电力ETF华泰柏瑞";
            m["交通运输"] = "sz159666 交通运输;sh516910 物流ETF富国";
            m["环保"] = "sh512580 环保ETF广发;sz159790 碳中和";
            return m;
        }

        /// <summary>
        /// 概念板块名称 → ETF。按名称精确匹配。
        /// 这张表不求覆盖全 500 个概念（那是另一回事），只收在《国证/中证同花顺ETF名录》里确凿存在
        /// 的场内品种；宁缺毋滥，查不到就显示"—"。
        /// </summary>
        static Dictionary<string, string> BuildGnEtfMap() {
            // Uses the same "code name;code name" format as the industry table. LookupEtf checks
            // this table first, so a key here wins over an identical industry key.
            var m = new Dictionary<string, string>();
            m["半导体"] = "sh512480 半导体ETF;sh588200 科创芯片ETF嘉实";
            m["芯片"] = "sh512480 半导体ETF;sh159995 芯片ETF";
            m["光伏"] = "sh515790 光伏ETF;sz159857 光伏ETF";
            m["新能源车"] = "sh515030 新能源车ETF华夏";
            m["锂电池"] = "sz159755 电池ETF;sh159755 锂电池ETF";
            m["储能"] = "sz159566 储能电池";
            m["军工"] = "sh512660 军工ETF国泰;sh512710 军工龙头ETF富国";
            m["证券"] = "sh512880 证券ETF国泰";
            m["银行"] = "sh512800 银行ETF华宝";
            m["保险"] = "sh512070 证券保险ETF";
            m["白酒"] = "sh512690 酒ETF鹏华";
            m["医药"] = "sh512010 医药ETF;sz159992 创新药";
            m["医疗"] = "sh512170 医疗ETF";
            m["创新药"] = "sz159992 创新药";
            m["中药"] = "sh560080 中药ETF";
            m["人工智能"] = "sh515230 软件ETF国泰;sh588760 科创人工智能ETF广发";
            m["机器人"] = "sh562500 机器人ETF华夏;sz159530 机器人E";
            m["游戏"] = "sz159869 游戏ETF";
            m["传媒"] = "sh512980 传媒ETF广发";
            m["影视"] = "sh516620 影视ETF国泰";
            m["旅游"] = "sz159766 旅游ETF";
            m["消费"] = "sz159928 消费ETF";
            m["食品饮料"] = "sz159928 消费ETF";
            m["家电"] = "sz159996 家电ETF";
            m["汽车"] = "sh516110 汽车ETF国泰";
            m["钢铁"] = "sh515210 钢铁ETF国泰";
            m["煤炭"] = "sh515220 煤炭ETF国泰";
            m["有色金属"] = "sh512400 有色金属ETF南方";
            m["稀土"] = "sh516780 稀土ETF";
            m["黄金"] = "sh517400 黄金股ETF";
            m["化工"] = "sz159870 化工ETF";
            m["建材"] = "sz159745 建材ETF";
            m["基建"] = "sh516970 基建ETF广发";
            m["房地产"] = "sh512200 房地产ETF南方";
            m["农业"] = "sh516810 农业ETF华夏;sz159825 农业ETF";
            m["养殖"] = "sz159865 养殖ETF";
            m["电力"] = "sz159611 电力ETF";
            m["环保"] = "sh512580 环保ETF广发";
            m["碳中和"] = "sz159790 碳中和";
            m["通信"] = "sh515880 通信ETF国泰";
            m["5G"] = "sh515050 通信ETF华夏";
            m["计算机"] = "sz159852 软件ETF";
            m["软件"] = "sz159852 软件ETF";
            m["券商"] = "sh512880 证券ETF国泰";
            return m;
        }

        /// <summary>
        /// Both tables are built once, when the type is first used, and are only read after that;
        /// EtfMap is internal, so other classes in the assembly see the same industry table.
        /// </summary>
        internal static readonly Dictionary<string, string> EtfMap = BuildEtfMap();
        static readonly Dictionary<string, string> GnEtfMap = BuildGnEtfMap();

        readonly AppConfig _cfg;
        readonly ListView _lv;
        readonly ComboBox _cbKind;
        readonly CheckBox _cbOnlyEtf;
        readonly Label _lblInfo;
        readonly Font _fBold;
        /// <summary>
        /// Replaced as a whole on the UI thread after each successful fetch; Fill and RunEtfScan
        /// read it directly. It starts empty, so a Fill before the first fetch draws an empty list.
        /// </summary>
        List<Row> _rows = new List<Row>();
        /// <summary>
        /// Index of the list-view column to sort by; 2 is the composite-score column, and _sortAsc
        /// starting false means the first view is highest score first.
        /// </summary>
        int _sortCol = 2;
        bool _sortAsc;
        /// <summary>
        /// Set by Reload and cleared when the fetch result reaches the UI, so a second refresh
        /// click during a download is ignored rather than starting a parallel thread.
        /// </summary>
        bool _busy;

        /// <summary>
        /// One board. D1 to D60 are percent changes as the feed reports them, Net5 is converted to
        /// units of 10^8 yuan, and Score accumulates four weighted rank fractions.
        /// </summary>
        class Row {
            public string Name = "";
            public double D1, D5, D20, D60, Net5;   // Net5 亿
            public double Turnover;
            public double Score;
            // 领涨股
            public string LeadName = "", LeadCode = "";
            public double LeadPct;
            // 对应 ETF
            public string Etf = "";       // "sz159828 xxx;..."
            public string EtfCode = "";   // 新浪用的首只：sz159828
            public string EtfName = "";
        }

        /// <summary>
        /// Builds the toolbar, list view and bottom note only; no data is requested until OnShown.
        /// </summary>
        public BoardForm(AppConfig cfg) {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _cfg = cfg;
            _fBold = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            Text = "板块轮动 —— 今天钱在往哪个板块流，能买什么";
            ClientSize = new Size(1360, 620);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = true;
            MinimumSize = new Size(900, 360);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            this.Icon = AppIcon.Create();

            Panel top = new Panel();
            top.Dock = DockStyle.Top; top.Height = 40; top.BackColor = Color.FromArgb(248, 248, 250);
            Label l1 = new Label(); l1.Text = "看：";
            l1.Location = new Point(10, 12); l1.AutoSize = true; top.Controls.Add(l1);
            _cbKind = new ComboBox(); _cbKind.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbKind.Location = new Point(44, 8); _cbKind.Width = 120;
            _cbKind.Items.Add("行业板块（31个）"); _cbKind.Items.Add("概念板块（前200）"); _cbKind.SelectedIndex = 0;
            // Changing kind needs a fresh download, because industry and concept boards come from
            // different board_type queries.
            _cbKind.SelectedIndexChanged += delegate { Reload(); };
            top.Controls.Add(_cbKind);

            // 过滤：只有"能买的"你才看得过来（概念板块 200 个，多数没有 ETF）
            _cbOnlyEtf = new CheckBox();
            _cbOnlyEtf.Text = "只看能买的（有ETF的）";
            _cbOnlyEtf.Location = new Point(178, 10); _cbOnlyEtf.AutoSize = true;
            // Only re-filters the rows already held; no network call is made.
            _cbOnlyEtf.CheckedChanged += delegate { Fill(); };
            top.Controls.Add(_cbOnlyEtf);

            Button b = new Button(); b.Text = "刷新";
            b.Location = new Point(346, 7); b.Size = new Size(64, 26);
            b.FlatStyle = FlatStyle.System;
            b.Click += delegate { Reload(); };
            top.Controls.Add(b);
            Button bt = new Button(); bt.Text = "历史胜率";
            bt.Location = new Point(418, 7); bt.Size = new Size(84, 26);
            bt.FlatStyle = FlatStyle.System;
            bt.Click += delegate {
                using (BtForm f = new BtForm(BtForm.Kind.Board, _cfg)) f.ShowDialog(this);
            };
            top.Controls.Add(bt);
            Button be = UiKit.Button("ETF缠论", 510, 7, 76, 26);
            be.Click += delegate { RunEtfScan(be); };
            top.Controls.Add(be);
            Label l2 = new Label(); l2.Text = "综合分 = 5日涨幅40% + 20日涨幅30% + 当日15% + 5日主力净流入15%（按排名归一）";
            l2.Location = new Point(594, 12); l2.AutoSize = true;
            l2.ForeColor = Color.FromArgb(120, 120, 120);
            top.Controls.Add(l2);
            _lblInfo = new Label();
            _lblInfo.Location = new Point(1120, 12); _lblInfo.AutoSize = true;
            _lblInfo.ForeColor = Color.FromArgb(110, 110, 110);
            top.Controls.Add(_lblInfo);

            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details; _lv.FullRowSelect = true; _lv.GridLines = false;
            _lv.HideSelection = false; _lv.MultiSelect = false;
            _lv.Columns.Add("排名", 48, HorizontalAlignment.Center);
            _lv.Columns.Add("板块", 110);
            _lv.Columns.Add("综合分", 64, HorizontalAlignment.Right);
            _lv.Columns.Add("当日%", 66, HorizontalAlignment.Right);
            _lv.Columns.Add("5日%", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("20日%", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("60日%", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("5日主力(亿)", 88, HorizontalAlignment.Right);
            _lv.Columns.Add("换手%", 60, HorizontalAlignment.Right);
            _lv.Columns.Add("领涨股", 170);
            _lv.Columns.Add("能买的 ETF", 300);
            Ui.DoubleBuffer(_lv);
            _lv.DoubleClick += delegate { OpenChart(); };
            _lv.ColumnClick += delegate(object s, ColumnClickEventArgs e) {
                // Clicking the current sort column flips direction; clicking a new column starts
                // it descending.
                if (_sortCol == e.Column) _sortAsc = !_sortAsc; else { _sortCol = e.Column; _sortAsc = false; }
                Fill();
            };
            Controls.Add(_lv);

            Label bottom = new Label();
            bottom.Dock = DockStyle.Bottom; bottom.Height = 44;
            bottom.Padding = new Padding(10, 6, 10, 0);
            bottom.ForeColor = Color.FromArgb(90, 90, 90);
            bottom.Text = "双击一行 → 打开这只 ETF 的缠论K线图（自动切到日线）。\r\n" +
                "【能买的 ETF】是场内可直接交易的品种，取自人工校验过的映射表；领涨股只是板块代表，不构成推荐。本页只给客观数据，不给买卖指令。";
            // The fill-docked list view was added before the two bars, so WinForms docks the bars
            // to their edges first and the list takes the space that remains.
            Controls.Add(bottom);
            Controls.Add(top);
        }

        /// <summary>
        /// Loading waits until the form is shown, so the window handle exists when the worker
        /// thread later calls BeginInvoke.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Reload();
        }

        /// <summary>
        /// The board kind is read here on the UI thread before the worker starts, so the thread
        /// never touches the combo box.
        /// </summary>
        void Reload() {
            if (_busy) return;
            _busy = true;
            _lblInfo.Text = "正在抓取板块数据 ...";
            this.Cursor = Cursors.WaitCursor;
            bool gn = _cbKind.SelectedIndex == 1;
            // The worker only fetches and parses; every control update runs inside the ui delegate
            // posted back with BeginInvoke. On failure rs is null, so _rows and the list keep
            // their previous contents and only the status text changes.
            Thread t = new Thread(delegate() {
                string err;
                List<Row> rs = Fetch(gn, out err);
                Action ui = delegate {
                    _busy = false;
                    this.Cursor = Cursors.Default;
                    if (rs == null) { _lblInfo.Text = "抓取失败：" + err; return; }
                    _rows = rs;
                    Fill();
                    _lblInfo.Text = "共 " + rs.Count + " 个板块   " + DateTime.Now.ToString("HH:mm:ss") + "   数据源：腾讯板块行情";
                };
                // BeginInvoke throws if the form's handle is gone, for example after closing
                // during a download; catching it still clears _busy.
                try { BeginInvoke(ui); } catch { _busy = false; }
            });
            t.IsBackground = true;  t.Start();
        }

        /// <summary>
        /// Returns null with err set on any failure, so the caller can tell a failed download from
        /// a real result. Concept queries ask for 200 boards and industry queries for 100, both
        /// sorted by price, descending.
        /// </summary>
        List<Row> Fetch(bool gn, out string err) {
            err = "";
            int n = gn ? 200 : 100;
            string bt = gn ? "gn" : "hy";
            string url = "https://proxy.finance.qq.com/cgi/cgi-bin/rank/pt/getRank?board_type=" + bt +
                "&sort_type=price&direct=down&offset=0&count=" + n;
            string body;
            try {
                // 不能用默认 UserAgent：proxy.finance.qq.com 会 403
                body = ChanAlert.Data.MarketData.HttpGet(url, "https://gu.qq.com/");
            } catch (Exception e) { err = "连接失败：" + e.Message; return null; }
            // A null or empty body is reported as a failure before any parsing is tried.
            if (string.IsNullOrEmpty(body)) { err = "返回为空"; return null; }
            Js root;
            try { root = Js.Parse(body); } catch (Exception e) { err = "返回结构异常（不是 JSON）：" + e.Message; return null; }
            Js data = root["data"];
            Js list = data["rank_list"];
            // A missing, non-array or empty rank_list is treated as a changed response format and
            // aborts the whole fetch.
            if (list == null || !list.IsArr || list.Count == 0) { err = "返回结构异常（接口可能变了）"; return null; }
            int n2 = list.Count;
            List<Row> rows = new List<Row>(n2);
            for (int i = 0; i < n2; i++) {
                Js o = list[i];
                Row r = new Row();
                r.Name = o["name"].AsString();
                // Entries without a name are skipped, so rows can be fewer than the list count.
                if (r.Name.Length == 0) continue;
                r.D1 = D(o, "zdf");
                r.D5 = D(o, "zdf5");
                r.D20 = D(o, "zdf20");
                r.D60 = D(o, "zdf60");
                // zjl5 comes in units of 10^4 yuan; dividing by 10000 gives 10^8 yuan, e.g. 25000
                // → 2.5.
                r.Net5 = D(o, "zjl5") / 10000.0;      // 万元 → 亿
                r.Turnover = D(o, "huanshou") / 10000.0;
                Js lz = o["lzg"];
                // Without an lzg object the lead fields stay empty and LeadPct stays 0, and Fill
                // then leaves the percentage off the lead column.
                if (lz != null) { r.LeadName = lz["name"].AsString(); r.LeadCode = lz["code"].AsString(); r.LeadPct = D(lz, "zdf"); }
                rows.Add(r);
            }
            if (rows.Count == 0) { err = "解析后没有可用板块"; return null; }
            // 综合分：各项按百分位排名打分，避免量纲问题
            ScoreBy(rows, "d5", 0.40);
            ScoreBy(rows, "d20", 0.30);
            ScoreBy(rows, "d1", 0.15);
            ScoreBy(rows, "net5", 0.15);
            // 对应 ETF
            int m = rows.Count;
            for (int i = 0; i < m; i++) {
                Row r = rows[i];
                string etf;
                // Concept boards try an exact match in the concept table, then the industry table,
                // then once more with suffixes stripped. Industry boards use only an exact match
                // in the industry table.
                if (gn) {
                    etf = LookupEtf(r.Name);
                    if (etf.Length == 0) { string s = StripSuffix(r.Name); if (s != r.Name) etf = LookupEtf(s); }
                } else {
                    etf = EtfMap.ContainsKey(r.Name) ? EtfMap[r.Name] : "";
                }
                r.Etf = etf;
                // Only the first entry is unpacked: "sh512480 半导体ETF;sh588200 …" gives EtfCode
                // "sh512480" and EtfName "半导体ETF". With no space the whole text becomes the code
                // and the name stays empty.
                if (etf.Length > 0) {
                    int sp = etf.IndexOf(' ');
                    string code = sp > 0 ? etf.Substring(0, sp) : etf;
                    string rest = sp > 0 ? etf.Substring(sp + 1) : "";
                    int semi = rest.IndexOf(';');
                    r.EtfCode = code;
                    r.EtfName = semi > 0 ? rest.Substring(0, semi) : rest;
                }
            }
            return rows;
        }

        /// <summary>
        /// 概念映射精确匹配 → 失败再查一次行业映射表。
        /// </summary>
        static string LookupEtf(string name) {
            // A null or empty name returns "" without touching either table.
            if (string.IsNullOrEmpty(name)) return "";
            if (GnEtfMap.ContainsKey(name)) return GnEtfMap[name];
            if (EtfMap.ContainsKey(name)) return EtfMap[name];
            return "";
        }

        /// <summary>口语版概念名里常带"概念/板块/指数"后缀，剥掉再查一次表。</summary>
        static string StripSuffix(string s) {
            // Each suffix is tried once, in this order, so several can come off in turn: "军工指数概念"
            // loses "概念" and then "指数", leaving "军工". "III" is checked before "II" so a trailing
            // III goes whole. The length test keeps a name that is only a suffix from becoming
            // empty.
            string[] sfx = new string[] { "概念", "板块", "指数", "产业", "主题", "Ⅱ", "III", "II" };
            string t = s;
            for (int i = 0; i < sfx.Length; i++)
                if (t.EndsWith(sfx[i]) && t.Length > sfx[i].Length) t = t.Substring(0, t.Length - sfx[i].Length);
            return t;
        }

        /// <summary>按字段排名归一化到 [0,1]，第 1 名 1 分、末名接近 0 分，乘权重累加。</summary>
        static void ScoreBy(List<Row> rows, string field, double w) {
            // Sorts a copy, so the order of the caller's list is untouched; descending, so index 0
            // holds the largest value.
            List<Row> idx = new List<Row>(rows);
            idx.Sort(delegate(Row a, Row b) { return Val(b, field).CompareTo(Val(a, field)); });
            int n = idx.Count;
            for (int k = 0; k < n; k++) {
                // Rank k out of n scores 1 − k/n: n = 4 gives 1, 0.75, 0.5, 0.25. A single row
                // gets 1. Tied values still get different fractions, depending on where the sort
                // puts them.
                double frac = n <= 1 ? 1.0 : 1.0 - (double)k / (double)n;
                if (field == "d5") idx[k].Score += w * frac;
                else if (field == "d20") idx[k].Score += w * frac;
                else if (field == "d1") idx[k].Score += w * frac;
                else idx[k].Score += w * frac;
            }
        }
        /// <summary>
        /// Any field name other than d5, d20 or d1 reads Net5.
        /// </summary>
        static double Val(Row r, string f) {
            if (f == "d5") return r.D5;
            if (f == "d20") return r.D20;
            if (f == "d1") return r.D1;
            return r.Net5;
        }

        /// <summary>从 JSON 对象按字段取数值，缺失或类型不对时返回 0（别抛，避免整批报废）。</summary>
        static double D(Js o, string key) {
            // Because failures become 0, such a row is still ranked and drawn in gray like an
            // unchanged board, not dropped.
            try { Js t = o[key]; return t == null ? 0 : t.AsDouble(); } catch { return 0; }
        }

        /// <summary>
        /// Rebuilds the whole list from _rows on each call: filter, sort, then repaint inside
        /// BeginUpdate/EndUpdate. The null checks cover calls made before the controls exist.
        /// </summary>
        void Fill() {
            if (_lv == null) return;
            Color cUp = Color.FromArgb(200, 30, 30), cDn = Color.FromArgb(0, 130, 60);
            // 先挑出要显示的行
            List<Row> shown = new List<Row>();
            // With the checkbox ticked, only rows that have a first ETF code are kept.
            for (int i = 0; i < _rows.Count; i++)
                if (_cbOnlyEtf == null || !_cbOnlyEtf.Checked || _rows[i].EtfCode.Length > 0)
                    shown.Add(_rows[i]);
            // Columns 1 and 9 compare text and return straight away, so they ignore _sortAsc and
            // are always ascending. Columns 0 and 10 fall to the default and sort by score.
            shown.Sort(delegate(Row a, Row b) {
                double va, vb;
                switch (_sortCol) {
                    case 1: return string.Compare(a.Name, b.Name);
                    case 2: va = a.Score; vb = b.Score; break;
                    case 3: va = a.D1; vb = b.D1; break;
                    case 4: va = a.D5; vb = b.D5; break;
                    case 5: va = a.D20; vb = b.D20; break;
                    case 6: va = a.D60; vb = b.D60; break;
                    case 7: va = a.Net5; vb = b.Net5; break;
                    case 8: va = a.Turnover; vb = b.Turnover; break;
                    case 9: return string.Compare(a.LeadName, b.LeadName);
                    default: va = a.Score; vb = b.Score; break;
                }
                return _sortAsc ? va.CompareTo(vb) : vb.CompareTo(va);
            });
            _lv.BeginUpdate();
            try {
                _lv.Items.Clear();
                for (int k = 0; k < shown.Count; k++) {
                    Row r = shown[k];
                    // The rank shown is the row's position in the current filtered, sorted view,
                    // not its score rank.
                    ListViewItem it = new ListViewItem((k + 1).ToString());
                    it.SubItems.Add(r.Name);
                    it.SubItems.Add(r.Score.ToString("F3"));
                    it.SubItems.Add((r.D1 >= 0 ? "+" : "") + r.D1.ToString("F2"));
                    it.SubItems.Add((r.D5 >= 0 ? "+" : "") + r.D5.ToString("F2"));
                    it.SubItems.Add((r.D20 >= 0 ? "+" : "") + r.D20.ToString("F2"));
                    it.SubItems.Add((r.D60 >= 0 ? "+" : "") + r.D60.ToString("F2"));
                    it.SubItems.Add((r.Net5 >= 0 ? "+" : "") + r.Net5.ToString("F1"));
                    it.SubItems.Add(r.Turnover.ToString("F0"));
                    it.SubItems.Add(r.LeadCode + " " + r.LeadName + (r.LeadPct != 0 ? " " + r.LeadPct.ToString("F1") + "%" : ""));
                    // "等" marks that more than one ETF is mapped; only the first one is named.
                    it.SubItems.Add(r.EtfCode.Length > 0 ? r.EtfCode + " " + r.EtfName + (r.Etf.IndexOf(';') > 0 ? " 等" : "") : "— 无对应ETF");
                    it.Tag = r;
                    // Needed so the bold score font and per-cell colors below take effect instead
                    // of the item's own style.
                    it.UseItemStyleForSubItems = false;
                    it.SubItems[2].Font = _fBold;
                    // Change columns 3 to 6 are red for a rise, green for a fall and gray for
                    // exactly zero; net flow and lead stock follow the same rule below.
                    for (int c = 3; c <= 6; c++) it.SubItems[c].ForeColor = Val6(shown[k], c) > 0 ? cUp : (Val6(shown[k], c) < 0 ? cDn : Color.DimGray);
                    it.SubItems[7].ForeColor = r.Net5 > 0 ? cUp : (r.Net5 < 0 ? cDn : Color.DimGray);
                    it.SubItems[9].ForeColor = r.LeadPct > 0 ? cUp : (r.LeadPct < 0 ? cDn : Color.DimGray);
                    if (r.EtfCode.Length > 0) it.SubItems[10].ForeColor = Color.FromArgb(20, 90, 160);
                    else it.SubItems[10].ForeColor = Color.Silver;
                    _lv.Items.Add(it);
                }
            } finally { _lv.EndUpdate(); }
        }

        /// <summary>
        /// Maps list columns 3 to 6 to D1, D5, D20 and D60; any other column returns D60.
        /// </summary>
        static double Val6(Row r, int col) {
            if (col == 3) return r.D1;
            if (col == 4) return r.D5;
            if (col == 5) return r.D20;
            return r.D60;
        }

        /// <summary>表里"能买的 ETF"逐只跑 EtfScan（30分/日线/周线缠论 + 均线趋势），结果列成一张表。</summary>
        void RunEtfScan(Button btn) {
            // Collects each distinct first-ETF code from all of _rows, whatever the filter or
            // sort, keeping the name from its first occurrence.
            var etfs = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>();
            foreach (Row r in _rows)
                if (r.EtfCode.Length > 0 && seen.Add(r.EtfCode)) etfs.Add(new KeyValuePair<string, string>(r.EtfCode, r.EtfName));
            if (etfs.Count == 0) { _lblInfo.Text = "表里还没有能买的 ETF，先刷新"; return; }
            // Each scan result becomes a 12-cell row matching the headers. A result with Err fills
            // only code, name and verdict and puts the error text in the last column.
            RowsForm.Run(btn, _lblInfo, "ETF 多级别缠论 / 趋势",
                new[] { "代码", "名称", "结论", "评分", "现价", "涨跌%", "趋势", "MACD", "缠论", "各级别", "中枢", "依据" },
                say => ChanAlert.Scan.EtfScan.Analyze(etfs, say).ConvertAll(e => e.Err.Length > 0
                    ? new[] { e.Code, e.Name, e.Verdict, "", "", "", "", "", "", "", "", e.Err }
                    : new[] { e.Code, e.Name, e.Verdict, e.Score.ToString(), e.Price.ToString("F3"), e.ChangePct.ToString("F2"), e.TrendText,
                              e.MacdText, e.ChanText, e.ChanAll, e.ZsText, e.ReasonText }));
        }

        /// <summary>打开对应 ETF 的 K线图（自动切到日线 —— 这是看板块波段的周期）。</summary>
        void OpenChart() {
            // Uses the row stored in Tag by Fill, so the selection maps back to its data without a
            // lookup.
            if (_lv.SelectedItems.Count == 0) return;
            Row r = _lv.SelectedItems[0].Tag as Row;
            if (r == null) return;
            string code = r.EtfCode, name = r.EtfName;
            // Rows without an ETF fall back to the lead stock; if that code is empty too, nothing
            // opens.
            if (code.Length == 0) { code = r.LeadCode; name = r.LeadName; }   // 没有 ETF 就看领涨股
            if (string.IsNullOrEmpty(code)) return;
            try {
                // Always opens on the daily period. Any exception from building or showing the
                // chart is logged and shown in a warning box instead of reaching the event loop.
                ChartForm f = new ChartForm(code, name, _cfg, ChanAlert.Data.Period.Day);
                f.Show(this.FindForm());
            } catch (Exception e) {
                ErrLog.Note("BoardForm.OpenChart", e);
                MessageBox.Show("打不开K线图：" + e.Message, "天枢量化", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
