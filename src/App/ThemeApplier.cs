/*
 * Recolors a WinForms control tree and ListView rows for the current Theme.Dark value. A dark
 * Apply first records the colors of every descendant in two memo tables, then restyles them; a
 * light Apply gives each memoized control its recorded colors back and re-derives only the rest
 * from Theme. RefreshListRows does the same for rows and subitems, which Apply never visits.
 * EndApply empties the memos and belongs after the light passes, since clearing first leaves
 * nothing to restore.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace ChanAlert.App
{
    /// <summary>
    /// Walks a control tree and swaps backgrounds/foregrounds for the current Theme.
    ///  - memoizes every original BackColor/ForeColor + every ListViewItem/SubItem
    ///    swatch the first time a *dark* pass touches them, so switching back to light
    ///    restores the exact original colours instead of baking the dark palette in.
    ///  - StyleOne swaps light surfaces for the dark surface in dark mode.
    ///  - RefreshListRows repaints row/subitem backgrounds.
    /// </summary>
    public static class ThemeApplier
    {
        /// <summary>memo of original colors so a light<->dark round-trip restores exactly</summary>
        private static readonly System.Collections.Generic.Dictionary<System.Object, System.Drawing.Color> _memoBack =
            new System.Collections.Generic.Dictionary<System.Object, System.Drawing.Color>();
        /// <summary>
        /// Keys are the control, ListViewItem or subitem objects themselves; entries keep those
        /// objects referenced until EndApply clears them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.Object, System.Drawing.Color> _memoFore =
            new System.Collections.Generic.Dictionary<System.Object, System.Drawing.Color>();

        /// <summary>
        /// Records only in dark mode and only the first time per key, so later dark passes cannot
        /// overwrite the pre-dark colors with dark ones.
        /// </summary>
        private static void MemoSave(System.Object key, System.Drawing.Color back, System.Drawing.Color fore)
        {
            if (key == null) return;
            if (!Theme.Dark) return;
            if (!_memoBack.ContainsKey(key)) _memoBack[key] = back;
            if (!_memoFore.ContainsKey(key)) _memoFore[key] = fore;
        }

        /// <summary>
        /// Light mode only; returns true whenever a memo exists, even if the setter throws. A
        /// missing half is passed as Color.Empty, whose alpha 0 the setters treat as leave
        /// unchanged.
        /// </summary>
        private static bool MemoRestore(System.Object key,
            System.Action<System.Drawing.Color, System.Drawing.Color> setter)
        {
            if (key == null) return false;
            if (Theme.Dark) return false;
            System.Drawing.Color b, f;
            bool hb = _memoBack.TryGetValue(key, out b);
            bool hf = _memoFore.TryGetValue(key, out f);
            if (!hb && !hf) return false;
            try { setter(hb ? b : System.Drawing.Color.Empty, hf ? f : System.Drawing.Color.Empty); }
            catch { }
            return true;
        }

        /// <summary>In light mode: drop memoized colors.</summary>
        public static void EndApply()
        {
            if (Theme.Dark) return;
            _memoBack.Clear();
            _memoFore.Clear();
        }

        private static bool IsLightSurface(System.Drawing.Color c)
        {
            // Opaque and every channel at least 235: (240, 240, 244) qualifies, (230, 230, 230)
            // does not.
            return c.A == 255 && c.R >= 235 && c.G >= 235 && c.B >= 235;
        }

        public static void Apply(Control root)
        {
            if (root == null) return;
            try
            {
                // Both walks start at root.Controls, so the root's own colors are never memoized
                // or changed; the full memo walk runs first so every control's colors are captured
                // before any is altered.
                if (Theme.Dark) MemoWalk(root);
                PaintWalk(root);
            }
            catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ThemeApplier.Apply", ex); }
        }

        private static void MemoWalk(Control root)
        {
            foreach (Control c in root.Controls)
            {
                MemoSave(c, c.BackColor, c.ForeColor);
                MemoWalk(c);
            }
        }

        private static void PaintWalk(Control root)
        {
            foreach (Control c in root.Controls)
            {
                // A failing control is logged and skipped; its children are still visited.
                try { StyleOne(c); }
                catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ThemeApplier.StyleOne", ex); }
                PaintWalk(c);
            }
        }

        private static void StyleOne(Control c)
        {
            if (c == null) return;

            // restore this control's own memoized baseline before re-deriving
            bool restored = MemoRestore(c, delegate(System.Drawing.Color b, System.Drawing.Color f)
            {
                if (b.A != 0) c.BackColor = b;
                if (f.A != 0) c.ForeColor = f;
            });

            // Returns before touching rows: items and subitems are only recolored by
            // RefreshListRows.
            ListView lv = c as ListView;
            if (lv != null)
            {
                if (!restored)
                {
                    lv.BackColor = Theme.ListBg;
                    lv.ForeColor = Theme.ListFg;
                }
                return;
            }
            TabControl tabs = c as TabControl;
            if (tabs != null)
            {
                if (!restored)
                {
                    tabs.BackColor = Theme.FormBg;
                    tabs.ForeColor = Theme.ListFg;
                }
                return;
            }
            // StatusStrip derives from ToolStrip, so it must be tested first to get its own
            // background.
            StatusStrip ss = c as StatusStrip;
            if (ss != null)
            {
                if (!restored)
                {
                    ss.BackColor = Theme.Dark ? Theme.DarkPanel : System.Drawing.Color.FromArgb(240, 240, 244);
                    ss.ForeColor = Theme.ListFg;
                }
                // Strip items are not memoized, so they are re-derived on every pass, light ones
                // included.
                foreach (ToolStripItem tsi in ss.Items) StyleStripItem(tsi);
                return;
            }
            ToolStrip ts = c as ToolStrip;
            if (ts != null)
            {
                if (!restored)
                {
                    ts.BackColor = Theme.Dark ? Theme.DarkPanel : ChanAlert.App.Theme.LightPanel;
                    ts.ForeColor = Theme.ListFg;
                }
                foreach (ToolStripItem tsi in ts.Items) StyleStripItem(tsi);
                return;
            }
            if (c is TextBox || c is ComboBox || c is ListBox || c is RichTextBox)
            {
                if (!restored)
                {
                    c.BackColor = Theme.ListBg;
                    c.ForeColor = Theme.ListFg;
                }
                return;
            }
            // Generic controls: in dark mode only near-white surfaces become DarkBg; in light mode
            // without a memo the background is left alone and FixFg only turns DarkFg text back to
            // black.
            if (!restored)
            {
                if (Theme.Dark)
                {
                    if (IsLightSurface(c.BackColor)) c.BackColor = Theme.DarkBg;
                    else if (c.BackColor == System.Drawing.Color.White) c.BackColor = Theme.DarkBg;
                }
                c.ForeColor = Theme.FixFg(c.ForeColor);
            }
        }

        /// <summary>
        /// Every item gets the list text color, but only ToolStripButton backgrounds are set, to
        /// DarkPanel in dark mode and Transparent in light; exceptions are swallowed per item.
        /// </summary>
        private static void StyleStripItem(ToolStripItem it)
        {
            try
            {
                if (it == null) return;
                it.ForeColor = Theme.ListFg;
                ToolStripButton tb = it as ToolStripButton;
                if (tb != null)
                    tb.BackColor = Theme.Dark ? Theme.DarkPanel : System.Drawing.Color.Transparent;
            }
            catch { }
        }

        /// <summary>
        /// Re-applies the listview root colors and every row+subitem swatch after a
        /// theme change.
        /// </summary>
        public static void RefreshListRows(ListView lv)
        {
            if (lv == null) return;
            try
            {
                // Only the background is restored here, and when a memo exists both default
                // assignments below are skipped.
                bool restRoot = MemoRestore(lv, delegate(System.Drawing.Color b, System.Drawing.Color f)
                {
                    if (b.A != 0) lv.BackColor = b;
                });
                // Save follows restore: in dark mode restore does nothing and this records the
                // pre-dark colors; in light mode the save does nothing.
                MemoSave(lv, lv.BackColor, lv.ForeColor);
                if (!restRoot)
                {
                    lv.BackColor = Theme.ListBg;
                    lv.ForeColor = Theme.ListFg;
                }
                foreach (ListViewItem it in lv.Items)
                {
                    MemoRestore(it, delegate(System.Drawing.Color b, System.Drawing.Color f)
                    {
                        if (b.A != 0) it.BackColor = b;
                        if (f.A != 0) it.ForeColor = f;
                    });
                    MemoSave(it, it.BackColor, it.ForeColor);
                    // Unlike StyleOne, rows are re-derived even after a restore. Empty or White
                    // backgrounds take ListBg, which is White again in light mode; other row
                    // colors are kept.
                    if (it.BackColor == System.Drawing.Color.Empty ||
                        it.BackColor == System.Drawing.Color.White)
                        it.BackColor = Theme.ListBg;
                    it.ForeColor = Theme.FixFg(it.ForeColor);
                    foreach (ListViewItem.ListViewSubItem si in it.SubItems)
                    {
                        MemoRestore(si, delegate(System.Drawing.Color b, System.Drawing.Color f)
                        {
                            if (b.A != 0) si.BackColor = b;
                            if (f.A != 0) si.ForeColor = f;
                        });
                        MemoSave(si, si.BackColor, si.ForeColor);
                        // Near-white subitem backgrounds go through FixBack: in dark mode (255,
                        // 235, 235) becomes DarkBuyBack, while a near-white color absent from the
                        // map, such as (238, 238, 238), stays as is. In light mode a leftover
                        // DarkBg with no memo is turned back to White.
                        if (si.BackColor == System.Drawing.Color.White || IsLightSurface(si.BackColor))
                            si.BackColor = Theme.FixBack(si.BackColor);
                        else if (!Theme.Dark && si.BackColor == Theme.DarkBg)
                            si.BackColor = System.Drawing.Color.White;
                        si.ForeColor = Theme.FixFg(si.ForeColor);
                    }
                }
            }
            catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ThemeApplier.RefreshListRows", ex); }
        }
    }
}
