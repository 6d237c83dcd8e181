/*
 * Helpers for WinForms list views and tool strips. DoubleBuffer turns on double-buffered painting.
 * The Set* methods write a sub-item's text, colour or font only when the value differs, passing
 * colours through Theme first. EnableTips walks a control tree and switches on item tooltips, and
 * the helpers that use try blocks swallow any failure.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ChanAlert.App
{
    public static class Ui
    {
        private const int LVM_FIRST = 0x1000;
        private const int LVM_SETEXTENDEDLISTVIEWSTYLE = LVM_FIRST + 54;
        private const int LVS_EX_DOUBLEBUFFER = 0x00010000;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static void DoubleBuffer(ListView lv)
        {
            if (lv == null) return;
            try
            {
                // The native extended-style message is skipped when the Mono runtime type is
                // present, but the reflective SetStyle call below still runs there.
                if (Type.GetType("Mono.Runtime") == null)   // Mono 下先取 Handle 再挂到页上，整页画不出来
                    SendMessage(lv.Handle, LVM_SETEXTENDEDLISTVIEWSTYLE, (IntPtr)LVS_EX_DOUBLEBUFFER, (IntPtr)LVS_EX_DOUBLEBUFFER);
                // SetStyle is protected on Control, so it is reached through reflection; an
                // exception from this call or from the message is dropped by the empty catch.
                typeof(Control).GetMethod("SetStyle", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(lv, new object[] { ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true });
            }
            catch { }
        }

        public static void SetText(ListViewItem.ListViewSubItem si, string v)
        {
            if (si == null) return;
            // The sub-item is written only on change, so repeated calls with the same text leave
            // it untouched.
            if (si.Text != v) si.Text = v;
        }

        public static void SetFore(ListViewItem.ListViewSubItem si, Color c)
        {
            if (si == null) return;
            // The comparison is against the colour after Theme.FixFg adjusts it, so the stored
            // colour is always the adjusted one.
            Color fixedc = Theme.FixFg(c);
            if (si.ForeColor != fixedc) si.ForeColor = fixedc;
        }

        public static void SetBack(ListViewItem.ListViewSubItem si, Color c)
        {
            if (si == null) return;
            Color fixedc = Theme.FixBack(c);
            if (si.BackColor != fixedc) si.BackColor = fixedc;
        }

        public static void SetFont(ListViewItem.ListViewSubItem si, Font f)
        {
            if (si == null || f == null) return;
            // The check compares references, so an equal but distinct Font instance is still
            // assigned.
            if (!object.ReferenceEquals(si.Font, f)) si.Font = f;
        }

        // hover tooltips for list views and tool strip items, recursing through all child controls
        public static void EnableTips(Control root)
        {
            if (root == null) return;
            try
            {
                ListView lv = root as ListView;
                if (lv != null) lv.ShowItemToolTips = true;
                ToolStrip ts = root as ToolStrip;
                if (ts != null)
                {
                    ts.ShowItemToolTips = true;
                    foreach (ToolStripItem ti in ts.Items) TipItem(ti);
                }
                // Recursion reaches nested containers; an exception at one level ends that level's
                // walk without being reported.
                foreach (Control c in root.Controls) EnableTips(c);
            }
            catch { }
        }

        private static void TipItem(ToolStripItem ti)
        {
            if (ti == null) return;
            try
            {
                ti.AutoToolTip = true;
                ToolStripDropDownItem dd = ti as ToolStripDropDownItem;
                // Descends into drop-down items so nested menu entries also get automatic
                // tooltips.
                if (dd != null) foreach (ToolStripItem child in dd.DropDownItems) TipItem(child);
            }
            catch { }
        }
    }
}
