using System;
using System.Drawing;
using System.Windows.Forms;

namespace ChanAlert.App
{
    /// <summary>
    /// 列表里按住一行拖到别处放下 = 换位置。
    /// 放下时调 move(拖的那一行, 落点的行号)：落在某行上半截 = 插到它前面，下半截 = 插到它后面，
    /// 落在最后一行以下 = 放到末尾（行号 = Items.Count）。真正怎么搬、存不存顺序由调用方决定。
    /// state(true/false) 在拖动开始 / 结束时各调一次，调用方借此在拖动期间别去重建列表。
    /// </summary>
    public static class ListDrag
    {
        public static void Attach(ListView lv, Action<ListViewItem, int> move, Action<bool> state)
        {
            lv.AllowDrop = true;
            lv.ItemDrag += delegate(object s, ItemDragEventArgs e)
            {
                var item = e.Item as ListViewItem;
                if (item == null || e.Button != MouseButtons.Left) return;
                if (state != null) state(true);
                try { lv.DoDragDrop(item, DragDropEffects.Move); }
                catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ListDrag.DoDragDrop", ex); }
                finally
                {
                    try { lv.InsertionMark.Index = -1; } catch { }
                    if (state != null) state(false);
                }
            };
            lv.DragOver += delegate(object s, DragEventArgs e)
            {
                var item = e.Data.GetData(typeof(ListViewItem)) as ListViewItem;
                if (item == null || item.ListView != lv) { e.Effect = DragDropEffects.None; return; }
                e.Effect = DragDropEffects.Move;
                bool after;
                int idx = Target(lv, lv.PointToClient(new Point(e.X, e.Y)), out after);
                try
                {
                    if (idx >= lv.Items.Count) { lv.InsertionMark.AppearsAfterItem = true; lv.InsertionMark.Index = lv.Items.Count - 1; }
                    else { lv.InsertionMark.AppearsAfterItem = after; lv.InsertionMark.Index = idx; }
                }
                catch { }
            };
            lv.DragLeave += delegate { try { lv.InsertionMark.Index = -1; } catch { } };
            lv.DragDrop += delegate(object s, DragEventArgs e)
            {
                var item = e.Data.GetData(typeof(ListViewItem)) as ListViewItem;
                if (item == null || item.ListView != lv) return;
                bool after;
                int idx = Target(lv, lv.PointToClient(new Point(e.X, e.Y)), out after);
                if (after && idx < lv.Items.Count) idx++;
                if (idx == item.Index || idx == item.Index + 1) return;   // 放回原处
                try { move(item, idx); }
                catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ListDrag.Move", ex); }
            };
        }

        /// <summary>鼠标点下面是第几行、落在它的下半截没有；最后一行以下返回 Items.Count。</summary>
        static int Target(ListView lv, Point p, out bool after)
        {
            after = false;
            ListViewItem over = lv.GetItemAt(4, p.Y);
            if (over == null) return lv.Items.Count;
            Rectangle b = over.Bounds;
            after = p.Y > b.Top + b.Height / 2;
            return over.Index;
        }
    }
}
