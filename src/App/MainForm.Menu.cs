using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    // 菜单：自选股 / 设置 / 行情工具 / 帮助
    public partial class MainForm
    {
        MenuStrip BuildMenu()
        {
            var ms = new MenuStrip();
            var w = Menu(ms, "自选股(&W)");
            w.DropDownItems.Add("添加股票…", null, delegate { AddStock(); });
            w.DropDownItems.Add("删除选中", null, delegate { RemoveSelected(); });
            w.DropDownItems.Add(new ToolStripSeparator());
            w.DropDownItems.Add("从品种目录添加…", null, delegate { AddFrom(new CatalogForm(_cfg), f => ((CatalogForm)f).Selected); });
            w.DropDownItems.Add("从通达信 / 同花顺导入…", null, delegate { AddFrom(new ImportForm(_cfg), f => ((ImportForm)f).Selected); });
            w.DropDownItems.Add("自选股备份 / 恢复…", null, delegate { Backup(); });
            w.DropDownItems.Add(new ToolStripSeparator());
            w.DropDownItems.Add("立即刷新", null, delegate { _mon.RefreshNow(); });
            w.DropDownItems.Add("退出", null, delegate { ExitApp(); });

            var s = Menu(ms, "设置(&S)");
            s.DropDownItems.Add("监控设置…", null, delegate
            {
                if (Dialog(new SettingsForm(_cfg)) != DialogResult.OK) return;
                _cfg.Save(); ApplyAlertSettings(); _mon.RefreshNow();
            });
            s.DropDownItems.Add("显示筛选…", null, delegate
            {
                if (Dialog(new FilterForm(_cfg)) != DialogResult.OK) return;
                _cfg.Save(); RebuildFilterBar(); BuildColumns(); _mon.RefreshNow();
            });
            s.DropDownItems.Add("手机推送…", null, delegate { Dialog(new PushForm(_cfg)); });
            s.DropDownItems.Add("通达信联动…", null, delegate { Dialog(new TdxLinkForm(_cfg, _mon)); });
            s.DropDownItems.Add("数据源管理…", null, delegate { Dialog(new DataSourcePanel()); });
            s.DropDownItems.Add(new ToolStripSeparator());
            var dark = new ToolStripMenuItem("深色主题") { Checked = Theme.Dark };
            dark.Click += delegate { ToggleTheme(dark); };
            s.DropDownItems.Add(dark);

            var t = Menu(ms, "行情工具(&T)");
            t.DropDownItems.Add("板块强弱…", null, delegate { new BoardForm(_cfg).Show(this); });
            t.DropDownItems.Add("资金流向…", null, delegate { new FundForm().Show(this); });
            t.DropDownItems.Add("涨停复盘…", null, delegate { new ReviewForm().Show(this); });
            t.DropDownItems.Add("富途 / 美股 K 线…", null, delegate { new FutuForm(_cfg).Show(this); });

            var h = Menu(ms, "帮助(&H)");
            h.DropDownItems.Add("我的使用数据…", null, delegate { Dialog(new UsageForm(_alerts.LogPath, _cfg.Items.Count)); });
            h.DropDownItems.Add("卖了之后它继续涨怎么办？", null, delegate { Dialog(new SellHelpForm()); });
            h.DropDownItems.Add("公告…", null, delegate { Notice.Pop(this, true); });
            return ms;
        }

        static ToolStripMenuItem Menu(MenuStrip ms, string text)
        {
            var m = new ToolStripMenuItem(text);
            ms.Items.Add(m);
            return m;
        }

        DialogResult Dialog(Form f)
        {
            using (f) return f.ShowDialog(this);
        }

        // 品种目录 / 导入窗口选好的票加进自选股
        void AddFrom(Form f, Func<Form, List<WatchItem>> selected)
        {
            using (f)
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                int n = AddItems(selected(f));
                SetStatus("加入自选股 " + n + " 只");
            }
        }

        void RebuildFilterBar()
        {
            Control page = _filter.Parent;
            page.Controls.Remove(_filter);
            _filter.Dispose();
            _filter = new FilterBar(_cfg, delegate { _cfg.Save(); BuildColumns(); _mon.RefreshNow(); }, delegate { _cfg.Save(); FillGrid(); });
            page.Controls.Add(_filter);
        }

        void ToggleTheme(ToolStripMenuItem item)
        {
            Theme.Dark = !Theme.Dark;
            item.Checked = Theme.Dark;
            _cfg.DarkTheme = Theme.Dark;
            _cfg.Save();
            BackColor = Theme.FormBg;
            ThemeApplier.Apply(this);
            ThemeApplier.RefreshListRows(_lv);
            ThemeApplier.EndApply();
            FillGrid();
        }

        // 自选股备份：导出成「代码=名称」一行一只的文本；导入时追加，已有的跳过
        void Backup()
        {
            WatchBackupForm.Choice c;
            using (var f = new WatchBackupForm(_cfg.Items.Count)) { f.ShowDialog(this); c = f.Picked; }
            if (c == WatchBackupForm.Choice.Export)
            {
                using (var d = new SaveFileDialog { Filter = "文本文件|*.txt", FileName = "天枢自选股_" + DateTime.Now.ToString("yyyyMMdd") + ".txt" })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    var sb = new StringBuilder();
                    lock (_cfg) foreach (var it in _cfg.Items) sb.Append(it.Code).Append('=').Append(it.Name).Append("\r\n");
                    try { File.WriteAllText(d.FileName, sb.ToString(), new UTF8Encoding(true)); SetStatus("已导出 " + _cfg.Items.Count + " 只到 " + d.FileName); }
                    catch (Exception ex) { MessageBox.Show(this, "导出失败：" + ex.Message, "自选股备份"); }
                }
            }
            else if (c == WatchBackupForm.Choice.Import)
            {
                using (var d = new OpenFileDialog { Filter = "文本文件|*.txt|所有文件|*.*" })
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    var list = new List<WatchItem>();
                    try
                    {
                        foreach (string line in File.ReadAllLines(d.FileName, Encoding.UTF8))
                        {
                            string[] kv = line.Split(new[] { '=' }, 2);
                            string code = Data.MarketData.Normalize(kv[0]);
                            if (code.Length > 0) list.Add(new WatchItem { Code = code, Name = kv.Length > 1 ? kv[1].Trim() : "" });
                        }
                    }
                    catch (Exception ex) { MessageBox.Show(this, "读不了这个文件：" + ex.Message, "自选股备份"); return; }
                    int n = AddItems(list);
                    MessageBox.Show(this, "文件里 " + list.Count + " 只，新加入 " + n + " 只（已有的跳过）。", "自选股备份");
                }
            }
        }
    }
}
