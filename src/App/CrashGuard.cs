using System;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    /// <summary>
    /// 全局异常兜底：界面线程和后台线程漏出来的异常都写进 error.log（ErrLog），
    /// 连同出事时程序正在干什么（SetActivity 记下的最近一件事）一起记，事后好查。
    /// 界面线程的异常记下后程序照常运行；后台线程的异常 .NET 会终止进程，这里只来得及记一笔。
    /// </summary>
    public static class CrashGuard
    {
        static volatile string _activity = "启动";
        static DateTime _since = DateTime.Now;
        static int _installed;

        public static void Install()
        {
            if (Interlocked.Exchange(ref _installed, 1) == 1) return;
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                Log("界面线程异常", e.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                Log(e.IsTerminating ? "后台线程异常（程序将退出）" : "后台线程异常", e.ExceptionObject as Exception);
            };
        }

        /// <summary>记下程序此刻在干什么（如“弱转强扫描”“空闲”）；崩溃时随异常一起写进日志。</summary>
        public static void SetActivity(string what)
        {
            _activity = what ?? "";
            _since = DateTime.Now;
        }

        static void Log(string kind, Exception ex)
        {
            ErrLog.Note("CrashGuard " + kind + "  当时在做：" + _activity + "（" + _since.ToString("HH:mm:ss") + " 起）\r\n"
                + (ex == null ? "（无异常对象）" : ex.ToString()));
        }
    }
}
