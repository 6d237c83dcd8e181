/*
 * Lets the user pick stock-list sources found on this machine and reads them into a list of watch
 * items that the caller collects after the dialog closes. On load, StartSearch scans for "TDX"
 * directories and "THS" files on a background thread and fills two parallel lists: _items holds
 * the SourceItem objects and _list shows their labels, matched by index. ManualPick appends to
 * both lists from a folder the user chooses. DoImport reads the checked sources on another thread,
 * tries to fill in missing names from quotes, then stores Selected and Report and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ChanAlert.Data;

namespace ChanAlert.App
{
    // 一键导入: 自动搜索本机通达信/同花顺, 勾选后导入自选股
    public class ImportForm : Form
    {
        /// <summary>
        /// Shared config; DoImport may write its TdxDir during import.
        /// </summary>
        private AppConfig _cfg;
        private CheckedListBox _list;
        private Label _status;
        private Button _btnImport;
        private Button _btnSearch;
        private Button _btnManual;
        /// <summary>
        /// Parallel to _list.Items: entry i is the source behind row i. Every add and clear is done
        /// to both lists so the indexes stay aligned.
        /// </summary>
        private List<SourceItem> _items = new List<SourceItem>();
        /// <summary>
        /// True while a background search runs; blocks a second search and keeps UpdatePickCount
        /// from overwriting the search status text.
        /// </summary>
        private bool _searching;
        /// <summary>
        /// True from the start of an import until the worker hands back its results; blocks a
        /// second import.
        /// </summary>
        private bool _importing;
        /// <summary>
        /// Counts the checked rows, puts the count on the import button, and picks a status hint
        /// for empty, nothing checked or some checked. For example, 3 found and 2 checked gives the
        /// button text "导入（已勾 2 项）". Any exception is swallowed because this also runs from
        /// deferred UI callbacks.
        /// </summary>
        private void UpdatePickCount()
        {
            try
            {
                int n = 0;
                for (int i = 0; i < _list.Items.Count; i++) if (_list.GetItemChecked(i)) n++;
                if (_btnImport != null)
                    _btnImport.Text = n > 0 ? "导入（已勾 " + n + " 项）" : "导入";
                // The status text is left alone during a search or an import, so their progress
                // messages stay visible.
                if (_status != null && !_importing && !_searching)
                {
                    if (_list.Items.Count == 0) _status.Text = "正在搜索本机的通达信 / 同花顺 ...";
                    else if (n == 0) _status.Text = "已找到 " + _list.Items.Count + " 个来源。★ 勾选要导入的项（点一下那一行就是勾上）—— 勾几个导几个。";
                    else _status.Text = "已找到 " + _list.Items.Count + " 个来源，已勾选 " + n + " 项 —— 点【导入】只导入这 " + n + " 项。";
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the layout in code: a tip label on top, the checkable list filling the middle,
        /// and a bottom panel with the status line and buttons.
        /// </summary>
        public ImportForm(AppConfig cfg)
        {
            UiKit.EscClose(this); UiKit.ClampToScreen(this);
            _cfg = cfg;
            Text = "导入自选股";
            Width = 760; Height = 560;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();

            var tip = new Label
            {
                Dock = DockStyle.Top, Height = 46,
                Padding = new Padding(10, 8, 10, 0),
                Text = "已自动搜索本机的行情软件。勾选要导入的自选股或板块，然后点【导入】。\r\n导入只是复制一份到本软件，不会修改原软件的任何数据。",
                ForeColor = Color.FromArgb(60, 60, 60)
            };

            _list = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                Font = new Font("Microsoft YaHei UI", 9f)
            };
            // ItemCheck fires before the row's checked state changes, so the recount is posted
            // with BeginInvoke to run after the new state is applied.
            _list.ItemCheck += delegate { try { BeginInvoke(new Action(UpdatePickCount)); } catch { } };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 74 };
            _status = new Label { Left = 12, Top = 8, Width = 600, Height = 22, ForeColor = Color.Gray };
            _btnSearch = new Button { Text = "重新搜索", Left = 400, Top = 36, Width = 90, Height = 28 };
            _btnSearch.Click += delegate { StartSearch(); };

            var btnAll = new Button { Text = "全选", Left = 496, Top = 36, Width = 58, Height = 28 };
            btnAll.Click += delegate { for (int i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, true); UpdatePickCount(); };
            var btnNone = new Button { Text = "全不选", Left = 560, Top = 36, Width = 62, Height = 28 };
            btnNone.Click += delegate { for (int i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, false); UpdatePickCount(); };

            var btnManual = new Button { Text = "手动指定目录...", Left = 284, Top = 36, Width = 110, Height = 28 };
            btnManual.Visible = true;
            btnManual.Click += delegate { ManualPick(btnManual); };

            _btnImport = new Button { Text = "导入", Left = 628, Top = 36, Width = 110, Height = 28 };
            _btnImport.Click += delegate { DoImport(); };
            // Disabled until a search or a manual pick has produced at least one source.
            _btnImport.Enabled = false;

            _btnManual = btnManual;
            bottom.Controls.Add(_status);
            bottom.Controls.Add(btnManual);
            bottom.Controls.Add(_btnSearch);
            bottom.Controls.Add(btnAll);
            bottom.Controls.Add(btnNone);
            bottom.Controls.Add(_btnImport);

            // The Fill list is added before the docked bottom panel and tip, so it only gets the
            // space they leave.
            Controls.Add(_list);
            Controls.Add(bottom);
            Controls.Add(tip);

            // The search starts in Load rather than in the constructor, because the worker reports
            // back through BeginInvoke, which needs the form's window handle to exist.
            Load += delegate { StartSearch(); };
        }

        /// <summary>
        /// Adds sources from a folder the user picks. If that folder is neither kind, its
        /// subfolders are searched two levels deep and the first match is used. Found sources are
        /// appended to the current list already checked, and the import button is enabled.
        /// </summary>
        private void ManualPick(Button self)
        {
            var dlg = new FolderBrowserDialog();
            dlg.Description = "请选择【通达信】或【同花顺】的安装目录\r\n（就是里面能看到 T0002 这个文件夹的那一层）";
            dlg.ShowNewFolderButton = false;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            string dir = dlg.SelectedPath;
            bool isT = ChanAlert.Data.TdxImport.IsTdxDir(dir);
            bool isH = ChanAlert.Data.TdxImport.IsThsDir(dir);

            // The folder may be one level too high, such as a drive root, so its children and
            // grandchildren are tried.
            if (!isT && !isH)
            {
                // 可能选到大一级的盘符/文件夹, 往下再扫两层看有没有
                string sub = null;
                try
                {
                    // Folders that cannot be listed are skipped, both here and in the inner loop,
                    // so one denied folder does not stop the scan.
                    foreach (string sd in Directory.GetDirectories(dir))
                    {
                        if (ChanAlert.Data.TdxImport.IsTdxDir(sd) || ChanAlert.Data.TdxImport.IsThsDir(sd)) { sub = sd; break; }
                        try
                        {
                            foreach (string ssd in Directory.GetDirectories(sd))
                                if (ChanAlert.Data.TdxImport.IsTdxDir(ssd) || ChanAlert.Data.TdxImport.IsThsDir(ssd)) { sub = ssd; break; }
                        }
                        catch { }
                        if (sub != null) break;
                    }
                }
                catch { }

                // The matched subfolder replaces the chosen path; the warning below still quotes
                // the original choice.
                if (sub != null) { dir = sub; }
                else
                {
                    MessageBox.Show(this,
                        "这个目录里没找到通达信/同花顺的数据目录。\r\n\r\n"
                        + "正确的位置应该是【里面能看到 T0002 文件夹】的那一层，例如：\r\n"
                        + "    D:\\new_tdx\r\n    C:\\通达信\r\n\r\n"
                        + "你选的是：" + dlg.SelectedPath,
                        "目录不对", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Both checks run, so a folder that qualifies as both kinds contributes both kinds of
            // rows.
            int added = 0;
            try
            {
                // Each block with a missing or nonexistent file is skipped. The file named "zxg"
                // gets the star label, and any other block shows its name, or its file key when
                // the name is empty.
                if (ChanAlert.Data.TdxImport.IsTdxDir(dir))
                {
                    foreach (ChanAlert.Data.BlockInfo b in ChanAlert.Data.TdxImport.ListBlocks(dir))
                    {
                        if (string.IsNullOrEmpty(b.FullPath) || !File.Exists(b.FullPath)) continue;
                        var si = new SourceItem();
                        si.Kind = "TDX";
                        si.TdxDir = dir;
                        si.Path = b.FullPath;
                        si.FileKey = b.File;
                        si.Count = b.Count;
                        string nm = string.IsNullOrEmpty(b.Name) ? b.File : b.Name;
                        bool zxg = b.File.Equals("zxg", StringComparison.OrdinalIgnoreCase);
                        si.Label = zxg
                            ? string.Format("[通达信·手动] {0}  ·  ★自选股 ({1}只)", Shorten(dir), b.Count)
                            : string.Format("[通达信·手动] {0}  ·  板块「{1}」 ({2}只)", Shorten(dir), nm, b.Count);
                        _items.Add(si);
                        // Added checked, unlike search results, since the user chose this folder
                        // on purpose.
                        _list.Items.Add(si.Label, true);
                        added++;
                    }
                }
                // The call passes 0 and the chosen folder, so only files from that folder are
                // listed.
                if (ChanAlert.Data.TdxImport.IsThsDir(dir))
                {
                    foreach (string f in ChanAlert.Data.TdxImport.FindThsFiles(0, dir))
                    {
                        var si = new SourceItem();
                        si.Kind = "THS";
                        si.Path = f;
                        si.Label = string.Format("[同花顺·手动] {0}      {1}", Shorten(f), Path.GetFileName(f));
                        _items.Add(si);
                        _list.Items.Add(si.Label, true);
                        added++;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "读取失败: " + ex.Message, "手动指定");
                return;
            }

            // A valid folder with no usable files is reported separately from a wrong folder.
            if (added == 0)
            {
                MessageBox.Show(this, "目录是对的，但里面没有任何自选股/板块文件。\r\n\r\n请先在通达信里建一个自选股或自定义板块，再回来导入。",
                    "没有可导入的内容", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _status.Text = string.Format("已从手动指定的目录加入 {0} 项。勾选后点【导入】。", added);
            _btnImport.Enabled = true;
        }

        /// <summary>
        /// Clears both lists and disables the buttons, then scans on a background thread. Results
        /// go into a local list and are handed back to the UI thread in one BeginInvoke, so the
        /// controls are only touched on their own thread.
        /// </summary>
        private void StartSearch()
        {
            if (_searching) return;
            _searching = true;
            _list.Items.Clear();
            _items.Clear();
            _btnImport.Enabled = false;
            _btnSearch.Enabled = false;
            _status.Text = "正在搜索本机的通达信 / 同花顺 ...";

            var th = new System.Threading.Thread(delegate()
            {
                var found = new List<SourceItem>();
                string err = "";
                try
                {
                    // A failure in one directory's block listing is swallowed, so the other
                    // directories still load. Only a failure in the search itself is kept in err.
                    List<string> dirs = ChanAlert.Data.TdxImport.FindTdxDirs(25);
                    foreach (string dir in dirs)
                    {
                        try
                        {
                            List<BlockInfo> blocks = ChanAlert.Data.TdxImport.ListBlocks(dir);
                            foreach (BlockInfo b in blocks)
                            {
                                if (string.IsNullOrEmpty(b.FullPath) || !File.Exists(b.FullPath)) continue;
                                var si = new SourceItem();
                                si.Kind = "TDX";
                                si.TdxDir = dir;
                                si.Path = b.FullPath;
                                si.FileKey = b.File;
                                si.Count = b.Count;
                                string nm = string.IsNullOrEmpty(b.Name) ? b.File : b.Name;
                                bool zxg = b.File.Equals("zxg", StringComparison.OrdinalIgnoreCase);
                                si.Label = string.Format("[通达信] {0}  ·  {1}{2}  ({3}只)      {4}",
                                    Shorten(dir), zxg ? "★自选股" : "板块 " + nm, zxg ? "" : "", b.Count, "");
                                // 用友好标签覆盖一下
                                if (zxg) si.Label = string.Format("[通达信] {0}  ·  ★自选股 ({1}只)", Shorten(dir), b.Count);
                                else si.Label = string.Format("[通达信] {0}  ·  板块「{1}」 ({2}只)", Shorten(dir), nm, b.Count);
                                // The same skip and label rules as ManualPick, but labelled
                                // without the manual tag.
                                found.Add(si);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex) { err = ex.Message; }

                // File search errors are ignored; the status only reports the directory error.
                try
                {
                    List<string> thsFiles = ChanAlert.Data.TdxImport.FindThsFiles(12);
                    foreach (string f in thsFiles)
                    {
                        var si = new SourceItem();
                        si.Kind = "THS";
                        si.Path = f;
                        si.Label = string.Format("[同花顺] {0}      {1}", Shorten(f), Path.GetFileName(f));
                        found.Add(si);
                    }
                }
                catch { }

                // If the form is already closed, BeginInvoke throws and the results are dropped.
                try
                {
                    BeginInvoke(new Action(delegate()
                    {
                        _searching = false;
                        _items.AddRange(found);
                        // Added unchecked, so nothing is imported until the user ticks rows;
                        // AddRange and this loop keep _items and the rows aligned.
                        foreach (SourceItem si in found) _list.Items.Add(si.ToString(), false);
                        UpdatePickCount();
                        // The error detail is shown only when nothing was found.
                        _status.Text = found.Count == 0
                            ? ("没搜到。请点左边的【手动指定目录...】自己选通达信安装目录。" + (err.Length > 0 ? " (" + err + ")" : ""))
                            : string.Format("找到 {0} 个可导入的来源。", found.Count);
                        _btnSearch.Enabled = true;
                        _btnImport.Enabled = found.Count > 0;
                        if (_btnManual != null) _btnManual.Visible = true;
                    }));
                }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Keeps a path to at most 42 characters: the first 18, "...", and the last 21. A
        /// 50-character path becomes 18 + 3 + 21 = 42 characters, and a 42-character path is left
        /// unchanged.
        /// </summary>
        private static string Shorten(string p)
        {
            if (p.Length <= 42) return p;
            return p.Substring(0, 18) + "..." + p.Substring(p.Length - 21);
        }

        /// <summary>
        /// Collects the checked sources, locks the form, and imports them one by one on a
        /// background thread. It then fills in missing names from quotes, stores the results in
        /// Selected and Report, and closes with OK.
        /// </summary>
        private void DoImport()
        {
            if (_importing) return;
            // Clears results from an earlier call so that Selected only holds this import's items.
            Selected.Clear();

            int ncheck = 0;
            for (int i = 0; i < _list.Items.Count; i++) if (_list.GetItemChecked(i)) ncheck++;
            // Nothing checked gives an explanation instead of an empty import. The message depends
            // on whether the list has any rows.
            if (ncheck == 0)
            {
                string why = _list.Items.Count == 0
                    ? "列表是空的 —— 先点上面的【开始搜索】或【手动指定目录】。"
                    : "你还没有勾选任何一项。\r\n\r\n"
                        + "★ 注意: 【点中一行】只会让它变蓝，不等于打勾 ——\r\n"
                        + "  要打勾请点最左边的小方框，或者按【全选】。";
                MessageBox.Show(this, why, "没有勾选要导入的内容",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var picks = new List<SourceItem>();
            for (int i = 0; i < _list.Items.Count; i++)
            {
                if (_list.GetItemChecked(i))
                {
                    // The row index is mapped to _items. If the row text does not match that
                    // item's label, the source with the matching label is used instead.
                    SourceItem si = i < _items.Count ? _items[i] : null;
                    if (si != null)
                    {
                        string label = _list.GetItemText(_list.Items[i]);
                        if (!string.IsNullOrEmpty(si.Label) && !string.IsNullOrEmpty(label) && label != si.ToString())
                        {
                            foreach (SourceItem cand in _items) if (cand != null && cand.ToString() == label) { si = cand; break; }
                        }
                        picks.Add(si);
                    }
                }
            }
            // Returns quietly if no checked row maps to a source.
            if (picks.Count == 0) return;

            // The buttons stay disabled after this, because a successful run closes the form.
            _importing = true;
            _btnImport.Enabled = false;
            _btnSearch.Enabled = false;
            if (_btnManual != null) _btnManual.Enabled = false;
            _status.Text = string.Format("正在导入 {0} 项 ...", picks.Count);

            var th = new System.Threading.Thread(delegate()
            {
                var sel = new List<WatchItem>();
                var rep = new System.Text.StringBuilder();
                int got = 0;
                // Ensures TdxDir is set at most once per import: from the first "TDX" source that
                // yields codes, and only if the config has none yet.
                bool usedTdxDir = true;
                for (int i = 0; i < picks.Count; i++)
                {
                    SourceItem p = picks[i];
                    int done = i + 1;
                    { Action _u = delegate() { _status.Text = string.Format("正在导入 {0}/{1} ...", done, picks.Count); }; try { BeginInvoke(_u); } catch { } }
                    try
                    {
                        ImportResult r = null;
                        if (p.Kind == "TDX")
                        {
                            r = ChanAlert.Data.TdxImport.ImportBlkFile(p.Path, "通达信 " + p.FileKey, null);
                            if (usedTdxDir && r.Codes.Count > 0 && string.IsNullOrEmpty(_cfg.TdxDir))
                            {
                                _cfg.TdxDir = p.TdxDir;
                                usedTdxDir = false;
                            }
                        }
                        else
                        {
                            r = ChanAlert.Data.TdxImport.ImportThsFile(p.Path);
                        }

                        // Codes and names are paired by index; a code with no name at the same
                        // index gets an empty name, which the name pass below can fill.
                        for (int k = 0; k < r.Codes.Count; k++)
                        {
                            var wi = new WatchItem();
                            wi.Code = r.Codes[k];
                            wi.Name = (k < r.Names.Count) ? r.Names[k] : "";
                            sel.Add(wi);
                            got++;
                        }
                        rep.AppendLine("· " + p.Label);
                        rep.AppendLine("    " + r.Message);
                        // At most 8 unresolved entries are listed, followed by "..." when there
                        // are more; for example, 11 unresolved shows the first 8 and "...".
                        if (r.Unresolved.Count > 0)
                        {
                            int show = Math.Min(r.Unresolved.Count, 8);
                            rep.AppendLine("    未能识别(" + r.Unresolved.Count + "条): " +
                                string.Join(" ", r.Unresolved.GetRange(0, show).ToArray()) +
                                (r.Unresolved.Count > show ? " ..." : ""));
                        }
                    }
                    catch (Exception ex)
                    {
                        rep.AppendLine("· " + p.Label + "  导入失败: " + ex.Message);
                    }
                }

                // 尽量补名字
                { Action _u = delegate() { _status.Text = "正在补名字 ..."; }; try { BeginInvoke(_u); } catch { } }
                // Codes still missing a name are collected once each and looked up in one quote
                // request. Only valid quotes set a name, and any failure leaves the names empty.
                try
                {
                    var need = new List<string>();
                    foreach (WatchItem w in sel)
                        if (string.IsNullOrEmpty(w.Name) && !string.IsNullOrEmpty(w.Code) && !need.Contains(w.Code)) need.Add(w.Code);
                    if (need.Count > 0)
                    {
                        Dictionary<string, Quote> qs = ChanAlert.Data.MarketData.GetQuotes(need);
                        if (qs != null)
                            foreach (WatchItem w in sel)
                            {
                                Quote q;
                                if (string.IsNullOrEmpty(w.Name) && qs.TryGetValue(w.Code, out q) && q != null && q.Valid)
                                    w.Name = q.Name;
                            }
                    }
                }
                catch { }

                rep.AppendLine();
                // got counts every code read, including duplicates across sources; sel is not
                // deduplicated here.
                rep.AppendLine("合计读取 " + got + " 只（重复的会自动去重）。");

                try
                {
                    // Results are published on the UI thread; setting DialogResult before Close
                    // lets the caller see OK.
                    BeginInvoke(new Action(delegate()
                    {
                        Selected = sel;
                        Report = rep.ToString();
                        _importing = false;
                        DialogResult = DialogResult.OK;
                        Close();
                    }));
                }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Read by the caller after the dialog closes with OK; Report holds the per-source summary
        /// text.
        /// </summary>
        public List<WatchItem> Selected = new List<WatchItem>();
        public string Report = "";

        /// <summary>
        /// One importable source: Kind is "TDX" or "THS". Path is the file to read, and for "TDX"
        /// sources TdxDir and FileKey are also set.
        /// </summary>
        private class SourceItem
        {
            public string Kind = "";
            public string Path = "";
            public string FileKey = "";
            public string Label = "";
            public string TdxDir = "";
            public int Count;
            /// <summary>
            /// The list shows this text, and DoImport compares row text against it to match rows to
            /// sources.
            /// </summary>
            public override string ToString() { return Label; }
        }
    }
}
