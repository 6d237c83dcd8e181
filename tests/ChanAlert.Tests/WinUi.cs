/*
 * Helpers for driving WinForms windows in tests. All walks the control tree, and Click and
 * DoubleClick press controls without a mouse. Pump spins the message loop until a condition holds
 * or time runs out. WhenOpen arms a UI-thread timer that hands the next visible form of a type to
 * a callback, which lets a test reach a modal dialog while ShowDialog blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ChanAlert.Tests
{
    /// <summary>测窗口用的几样：找控件、转消息循环等结果、按按钮、等弹窗。</summary>
    static class WinUi
    {
        public static IEnumerable<Control> All(Control c)
        {
            // Depth-first, with each control yielded before its children.
            foreach (Control x in c.Controls) { yield return x; foreach (var y in All(x)) yield return y; }
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control { return All(root).OfType<T>(); }

        public static bool Pump(Func<bool> done, int sec = 90)
        {
            // sec caps the wait, 90 seconds by default.
            var end = DateTime.Now.AddSeconds(sec);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            // The last check counts: a condition met at the deadline still returns true.
            return done();
        }

        /// <summary>
        /// First throws if no button has exactly this text.
        /// </summary>
        public static void Click(Control root, string text) { All<Button>(root).First(b => b.Text == text).PerformClick(); }

        public static void DoubleClick(ListView lv)
        {
            // OnDoubleClick is protected, so reflection calls it to raise DoubleClick on the list.
            typeof(Control).GetMethod("OnDoubleClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(lv, new object[] { EventArgs.Empty });
        }

        /// <summary>下一个弹出的 T 窗口（模态也行）一出现就交给 act。</summary>
        public static void WhenOpen<T>(Action<T> act) where T : Form
        {
            // A WinForms timer ticks on the UI thread inside whatever message loop is running,
            // including a modal dialog's own loop.
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // Stopped before act, so only the first visible form found is handled, and only
                // once.
                t.Stop();
                act(f);
            };
            t.Start();
        }
    }
}
