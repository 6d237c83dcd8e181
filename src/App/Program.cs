/*
 * Starts the desktop app: it refuses a second instance, sets process-wide network defaults, runs
 * the online check, then optional update and notice dialogs, and finally the main window. Each
 * gate must pass in order: a failed or throwing check exits before the main window exists, and an
 * update dialog that returns OK ends the process. The single-instance mutex is held for the whole
 * run and kept reachable until the main window's loop returns.
 */
using System;
using System.Windows.Forms;

namespace ChanAlert.App
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // The named mutex is created already owned; createdNew comes back false when another
            // process already holds that name, which ends this launch with a message.
            var mutex = new System.Threading.Mutex(true, "ChanAlert_SingleInstance_v1", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("天枢量化 已经在运行中了（在右下角托盘里，双击图标可打开窗口）。",
                    "天枢量化", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // —— 在 Application.Run 之前设 TLS ——
            // 设在最前面，进程内所有请求一律使用。
            try
            {
                // These ServicePointManager values apply to every later web request in the
                // process, so they are set before any network call runs.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 32;
                System.Net.ServicePointManager.Expect100Continue = false;
            }
            catch { }
            // Visual styles and text rendering must be set before any window is created, which is
            // why this precedes every dialog below.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // 联网验证（在主窗体之前）。验证失败则整个程序不启动。
            try { Notice.StartBackground(null); }
            catch (Exception ex)
            {
                MessageBox.Show("联网验证出错：\n\n" + ex, "天枢量化", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // A false result from Ensure ends startup without a message; only an exception shows
            // the error box.
            try { if (!NetAuth.Ensure()) return; }
            catch (Exception ex)
            {
                MessageBox.Show("联网验证出错：\n\n" + ex, "天枢量化", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            CrashGuard.Install();
            // 清掉上一次更新可能留下的备份
            try { Updater.CleanupLeftovers(); } catch { }
            // 先检查更新。更新窗口返回 OK 时不启动主窗口，直接退出当前进程。
            try
            {
                // The update check only runs when Updater.Enabled is set; any exception from it or
                // the dialog is swallowed and startup goes on normally.
                var up = Updater.Enabled ? Updater.CheckStartup(8000) : null;
                if (up != null)
                {
                    using (var form = new UpdateForm(up))
                    {
                        if (form.ShowDialog() == DialogResult.OK) return;
                    }
                }
            }
            catch { }
            // 启动时弹一次公告；若已显示过登录窗口则跳过。
            try { if (!NetAuth.LoginShown) Notice.Pop(null, false); } catch { }
            try
            {
                try
                {
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    MessageBox.Show("程序异常退出：\n\n" + ex.ToString(), "天枢量化 错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Keeping the mutex reachable until Run returns stops it from being collected and
                // finalized early, which would release the name and let a second instance start.
                GC.KeepAlive(mutex);
            }
        }
    }
}
