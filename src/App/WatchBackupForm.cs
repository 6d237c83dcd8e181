/*
 * Shows a small modal menu that only asks whether to export or import the watch list and stores
 * the answer in Picked. Each action button sets Picked, sets DialogResult to OK and closes, while
 * Cancel resets Picked to None with DialogResult.Cancel. The caller reads Picked after the dialog
 * closes and does the file choosing and the export or import itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ChanAlert.App
{
    /// <summary>
    /// 自选股备份/恢复 —— 一个【只问要干什么】的小菜单。
    ///
    /// 两个独立按钮（导出 / 导入）+ 取消。真正的选文件由调用方用标准的
    /// SaveFileDialog / OpenFileDialog 去做。
    /// </summary>
    public class WatchBackupForm : Form
    {
        /// <summary>用户点了哪个按钮 —— 调用方读这个。</summary>
        public enum Choice { None, Export, Import }

        /// <summary>结果取决于按的是【导出】还是【导入】。</summary>
        public Choice Picked = Choice.None;

        /// <summary>
        /// watchCount is only shown in the count label and affects nothing else.
        /// </summary>
        public WatchBackupForm(int watchCount)
        {
            Text = "自选股备份";
            ClientSize = new Size(470, 232);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;

            var fT = new Font("Microsoft YaHei UI", 9.5f);
            var fHead = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            var fHint = new Font("Microsoft YaHei UI", 8.5f);
            var fBtn = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            Font = fT;
            // If the icon cannot be created, the error is swallowed and the form keeps its default
            // icon.
            try { Icon = AppIcon.Create(); } catch { }

            Controls.Add(new Label
            {
                Text = "自选股备份",
                Font = fHead,
                ForeColor = Color.FromArgb(30, 30, 30),
                AutoSize = true,
                Left = 20,
                Top = 16,
            });

            Controls.Add(new Label
            {
                Text = string.Format("当前自选股 {0} 只", watchCount),
                Font = fT,
                ForeColor = Color.FromArgb(90, 90, 90),
                AutoSize = true,
                Left = 22,
                Top = 50,
            });

            // The file format and the append-and-skip-duplicates rule described here are not
            // carried out by this form; it only records which button was pressed.
            var lHint = new Label
            {
                Text = "导出的文件是纯文本，每行一个「代码=名称」，可以直接用记事本打开、修改。\r\n\r\n"
                     + "换电脑或重装系统时，把这个文件带过去，再点【从文件导入】就能搬回来。\r\n"
                     + "导入会【追加】到现有列表，已经有的自动跳过，不会重复、也不会覆盖。",
                Font = fHint,
                ForeColor = Color.FromArgb(80, 80, 80),
                Left = 22,
                Top = 76,
                Size = new Size(426, 62),
            };
            Controls.Add(lHint);

            var btnExport = new Button
            {
                Text = "导出自选股到文件…",
                Font = fBtn,
                Left = 22,
                Top = 148,
                Size = new Size(205, 38),
            };
            // Export and import both return DialogResult.OK, so callers must check Picked to tell
            // them apart.
            btnExport.Click += delegate { Picked = Choice.Export; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnExport);

            var btnImport = new Button
            {
                Text = "从文件导入自选股…",
                Font = fBtn,
                Left = 243,
                Top = 148,
                Size = new Size(205, 38),
            };
            btnImport.Click += delegate { Picked = Choice.Import; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(btnImport);

            var btnCancel = new Button
            {
                Text = "取消",
                Font = fT,
                Left = 368,
                Top = 194,
                Size = new Size(80, 28),
            };
            // Picked is reset to None so a cancelled dialog never reports an earlier choice.
            btnCancel.Click += delegate { Picked = Choice.None; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCancel);

            // Esc works like the Cancel button, and Enter works like the export button.
            CancelButton = btnCancel;
            AcceptButton = btnExport;

            // The theme is applied last so ThemeApplier sees every control already added.
            if (Theme.Dark) ThemeApplier.Apply(this);
        }
    }
}
