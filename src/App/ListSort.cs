/*
 * Adds click-to-sort to WinForms ListView controls, keeping per-list state in static dictionaries
 * keyed by the ListView: the sorted header, its direction, a header-to-sub-item map and a cached
 * compare mode per header. Attach subscribes to column clicks and disposal. Each click or SortBy
 * goes through Apply, which sorts rows by number, date or culture-aware text, marks the header
 * with an arrow and records the resulting row order by item Tag. After live data updates, Reapply
 * either re-sorts (AutoFollow on) or puts rows back into that recorded order. Disposal removes the
 * list's state.
 */
namespace ChanAlert.App
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Windows.Forms;

    internal static class ListSort
    {
        /// <summary>
        /// Sort state for one ListView. Hdr is the sorted column, and null means unsorted. Asc is
        /// its direction. Sub maps each header to its sub-item index. Mode caches the compare mode
        /// per header, where 0 means not yet decided.
        /// </summary>
        private sealed class St
        {
            public ColumnHeader Hdr;
            public bool Asc = true;
            public Dictionary<ColumnHeader, int> Sub = new Dictionary<ColumnHeader, int>();
            public Dictionary<ColumnHeader, int> Mode =
                new Dictionary<ColumnHeader, int>();
        }

        /// <summary>
        /// These static collections hold strong references to each list until its Disposed handler
        /// removes the entries.
        /// </summary>
        static readonly Dictionary<ListView, St> _map =
            new Dictionary<ListView, St>();

        /// <summary>Live auto-sort toggle; when off (default) keep manual column-click order.</summary>
        public static bool AutoFollow = false;

        /// <summary>
        /// Records lists whose ColumnClick and Disposed handlers are already subscribed, so
        /// repeated Attach calls do not subscribe them twice.
        /// </summary>
        static readonly List<ListView> _hooked = new List<ListView>();

        /// <summary>Captured display order (per item Tag) for restore-on-stop.</summary>
        static readonly Dictionary<ListView, List<string>> _order =
            new Dictionary<ListView, List<string>>();

        /// <summary>
        /// Returns the state for a list, creating and storing an empty one on first use, so every
        /// caller shares one St per ListView.
        /// </summary>
        private static St Get(ListView lv)
        {
            St s;
            if (!_map.TryGetValue(lv, out s))
            {
                s = new St();
                _map[lv] = s;
            }
            return s;
        }

        /// <summary>
        /// Attaches without an initial sort, because -1 fails the column range check in the
        /// overload.
        /// </summary>
        public static void Attach(ListView lv)
        {
            Attach(lv, -1, true);
        }

        /// <summary>
        /// Safe to repeat on the same list: columns are re-indexed each time but handlers are added
        /// only once. A valid col sorts the list immediately; an out-of-range col leaves the
        /// current sort state untouched.
        /// </summary>
        public static void Attach(ListView lv, int col, bool asc)
        {
            if (lv == null) return;
            try
            {
                St s = Get(lv);
                // Overwrites each header's Tag with its sub-item index, so from here on the column
                // Tags belong to this class.
                RememberColumns(lv, s);
                // Column dragging is allowed because sorting reads the sub-item index from Tag,
                // not from the header's current position.
                lv.AllowColumnReorder = true;
                if (!_hooked.Contains(lv))
                {
                    lv.ColumnClick += OnClick;
                    lv.Disposed += OnDisposed;
                    _hooked.Add(lv);
                }
                // A sortable table can grow big and live-update; enable flicker-free double
                // buffering up front so later refreshes don't blink.
                try
                {
                    Ui.DoubleBuffer(lv);
                }
                catch { }
                if (col >= 0 && col < lv.Columns.Count)
                {
                    s.Hdr = lv.Columns[col];
                    s.Asc = asc;
                    Apply(lv, s);
                }
            }
            catch (Exception ex) { Core.ErrLog.Note("ListSort.Attach", ex); }
        }

        /// <summary>
        /// Unsubscribes both handlers and drops the list's entries from all three static
        /// collections, so a disposed list is no longer referenced here.
        /// </summary>
        private static void OnDisposed(object sender, EventArgs e)
        {
            ListView lv = sender as ListView;
            if (lv == null) return;
            lv.ColumnClick -= OnClick;
            lv.Disposed -= OnDisposed;
            _hooked.Remove(lv);
            _map.Remove(lv);
            _order.Remove(lv);
        }

        /// <summary>
        /// Records each header's position in Columns as its sub-item index, both in Sub and in the
        /// header Tag. OnClick and SortBy call it again whenever the column count changed or a
        /// header lacks an int Tag.
        /// </summary>
        static void RememberColumns(ListView lv, St s)
        {
            s.Sub.Clear();
            for (int i = 0; i < lv.Columns.Count; i++)
            {
                ColumnHeader h = lv.Columns[i];
                s.Sub[h] = i;
                h.Tag = i;
            }
        }

        /// <summary>
        /// Clicking the sorted header flips its direction; clicking another header sorts that one
        /// ascending. Example: click column 2 for ascending, click it again for descending, then
        /// click column 3 for ascending on 3.
        /// </summary>
        private static void OnClick(object sender, ColumnClickEventArgs e)
        {
            ListView lv = sender as ListView;
            if (lv == null) return;
            try
            {
                St s = Get(lv);
                ColumnHeader hdr = e.Column >= 0 && e.Column < lv.Columns.Count ? lv.Columns[e.Column] : null;
                if (hdr == null) return;
                // Re-indexes when the column count changed or this header has no int Tag, as
                // happens with columns added after Attach.
                if (s.Sub.Count != lv.Columns.Count || !(hdr.Tag is int))
                    RememberColumns(lv, s);
                if (s.Hdr == hdr) s.Asc = !s.Asc;
                else { s.Hdr = hdr; s.Asc = true; }
                Apply(lv, s);
            }
            catch (Exception ex) { Core.ErrLog.Note("ListSort.OnClick", ex); }
        }

        /// <summary>
        /// True only when the list has state here and a column is currently sorted.
        /// </summary>
        public static bool HasSort(ListView lv)
        {
            St s;
            return lv != null && _map.TryGetValue(lv, out s) && s.Hdr != null;
        }

        /// <summary>Re-apply current manual sort after rows update (list frozen against jitter).</summary>
        public static void Reapply(ListView lv)
        {
            if (lv == null) return;
            try
            {
                St s;
                // Does nothing without a sorted column. With AutoFollow on the rows are fully
                // re-sorted. With it off, rows go back to the order captured after the last sort,
                // and RestoreOrder itself falls back to a sort when that order no longer fits.
                if (!_map.TryGetValue(lv, out s) || s.Hdr == null) return;
                if (AutoFollow) Apply(lv, s);
                else RestoreOrder(lv, s);
            }
            catch (Exception ex) { Core.ErrLog.Note("ListSort.Reapply", ex); }
        }

        /// <summary>Call right after a live data update; re-sorts only when AutoFollow is on.</summary>
        public static void LiveTouch(ListView lv)
        {
            if (lv == null) return;
            if (!AutoFollow)
            {
                // Manual mode: do not reorder; do NOT restore saved order here — the
                // caller may have just added a new row on top of a user column sort.
                return;
            }
            // AutoFollow is on here, so Reapply takes its full re-sort branch.
            Reapply(lv);
        }

        /// <summary>
        /// Same as a header click but with an explicit direction. An out-of-range col is ignored
        /// and the state is left unchanged.
        /// </summary>
        public static void SortBy(ListView lv, int col, bool asc)
        {
            if (lv == null || col < 0 || col >= lv.Columns.Count) return;
            try
            {
                St s = Get(lv);
                if (s.Sub.Count != lv.Columns.Count || !(lv.Columns[col].Tag is int))
                    RememberColumns(lv, s);
                s.Hdr = lv.Columns[col];
                s.Asc = asc;
                Apply(lv, s);
            }
            catch (Exception ex) { Core.ErrLog.Note("ListSort.SortBy", ex); }
        }

        /// <summary>
        /// Forgets the sorted column, the cached modes and the header map, and strips arrows from
        /// all headers. Rows are not reordered, and the captured order and header Tags are kept.
        /// </summary>
        public static void Reset(ListView lv)
        {
            if (lv == null) return;
            St s;
            if (_map.TryGetValue(lv, out s))
            {
                s.Hdr = null; s.Mode.Clear(); s.Sub.Clear();
            }
            try { Mark(lv, null); }
            catch { }
        }

        // -- Live-updating tables -------------------------------------------------------
        // While a column is sorted, a new row is appended and the table re-sorted so it
        // lands at its sorted spot; with no sort active the newest row goes on top.
        public static void Insert(ListView lv, ListViewItem it)
        {
            if (lv == null || it == null) return;
            St s;
            if (!_map.TryGetValue(lv, out s) || s.Hdr == null)
            {
                lv.Items.Insert(0, it);            // no sort active: newest on top
                return;
            }
            try
            {
                // Appending and then re-sorting places the row by the active column even when
                // AutoFollow is off, and it records the new order.
                lv.Items.Add(it);
                Apply(lv, s);
            }
            catch (Exception ex) { Core.ErrLog.Note("ListSort.Insert", ex); }
        }

        // -- Captured display order (frozen against new rows; AutoFollow off) -----------
        static void SaveOrder(ListView lv)
        {
            try
            {
                // Stores one id per row in display order, taken from the item Tag. A row without a
                // Tag is stored as "#" plus its position, so the third row would be "#2".
                List<string> ids = new List<string>(lv.Items.Count);
                for (int i = 0; i < lv.Items.Count; i++)
                {
                    object t = lv.Items[i].Tag;
                    ids.Add(t == null ? ("#" + i) : t.ToString());
                }
                _order[lv] = ids;
            }
            catch { }
        }

        /// <summary>Put rows back into the captured order after a refresh.</summary>
        static void RestoreOrder(ListView lv, St s)
        {
            List<string> orig;
            // With no captured order there is nothing to restore, so the column sort is applied
            // instead.
            if (!_order.TryGetValue(lv, out orig) || orig.Count == 0)
            {
                Apply(lv, s);
                return;
            }
            // Map Tag id -> index in the saved order
            Dictionary<string, int> rank = new Dictionary<string, int>();
            // When Tag ids are duplicated, the id keeps the rank of its first occurrence.
            for (int i = 0; i < orig.Count; i++)
                if (!rank.ContainsKey(orig[i])) rank[orig[i]] = i;

            // If most current rows were not in the saved order the list was re-filled
            // (new source / reset) — fall back to a normal header sort instead of
            // forcing thousands of unknowns to the bottom.
            int matched = 0;
            for (int i = 0; i < lv.Items.Count; i++)
            {
                object ti = lv.Items[i].Tag;
                if (ti != null && rank.ContainsKey(ti.ToString())) matched++;
            }
            // Example: with 10 rows and 4 known ids, 8 < 10, so the list is simply sorted by
            // column. With 5 known ids, 10 is not < 10, so the saved order is restored. An empty
            // list also takes the plain sort path.
            if (lv.Items.Count == 0 || matched * 2 < lv.Items.Count)
            {
                Apply(lv, s);
                return;
            }

            // Apply the active column sort first so typed columns compare semantically;
            // that sort is deterministic (ListSort.Tie), so the pre-sort order is irrelevant.
            Apply(lv, s);

            // rank was built from the order captured before the Apply above, which has already
            // replaced _order with the fresh column order. The loop below reads the rows in their
            // column-sorted positions.
            int n = lv.Items.Count;
            ListViewItem[] items = new ListViewItem[n];
            int[] rankv = new int[n];          // saved rank per row; unknown keys -> MaxValue (bottom)
            for (int i = 0; i < n; i++)
            {
                items[i] = lv.Items[i];
                object t = items[i].Tag;
                int r;
                // Known rows get their saved position. Rows whose Tag is null or new get
                // int.MaxValue and sink to the bottom.
                rankv[i] = (t != null && rank.TryGetValue(t.ToString(), out r)) ? r : int.MaxValue;
            }

            int[] perm = new int[n];
            for (int i = 0; i < n; i++) perm[i] = i;
            // Sorts a permutation by saved rank, using the current position as a tie-break, so new
            // rows stay in column order beneath the known ones. Example: ranks [3, MaxValue, 0]
            // give the permutation [2, 0, 1].
            Array.Sort<int>(perm, delegate(int a, int b)
            {
                return rankv[a] == rankv[b] ? a.CompareTo(b) : rankv[a].CompareTo(rankv[b]);
            });

            // Remember the topmost visible row + scroll position so the reorder
            // does not clear/scroll the user's place.
            ListViewItem topIt = null;
            try { topIt = lv.TopItem; } catch { }
            int topIdx = -1;
            try { if (topIt != null) topIdx = topIt.Index; } catch { }

            // When the column sort already matches the saved order, the list is left alone, which
            // avoids a clear, a refill and the scroll jump that comes with them.
            bool identity = true;
            for (int i = 0; i < n; i++) if (perm[i] != i) { identity = false; break; }
            if (!identity)
            {
                lv.BeginUpdate();
                try
                {
                    ListViewItem[] ordered = new ListViewItem[n];
                    for (int i = 0; i < n; i++) ordered[i] = items[perm[i]];
                    lv.Items.Clear();
                    lv.Items.AddRange(ordered);
                }
                finally { lv.EndUpdate(); }
                // Restore the user's scroll position (Clear/Add sends us to the top).
                RestoreTop(lv, topIt, topIdx);
            }

            // Records the restored order as the new baseline and re-marks the header arrow.
            SaveOrder(lv);
            Mark(lv, s.Hdr, s.Asc);
        }

        /// <summary>
        /// Scrolls back to the previous top row if that same item is still in this list. Otherwise
        /// it scrolls to the row now at the old top index, if that row exists.
        /// </summary>
        static void RestoreTop(ListView lv, ListViewItem topIt, int topIdx)
        {
            if (lv == null) return;
            if (topIt != null)
            {
                try { if (topIt.ListView == lv) { lv.TopItem = topIt; return; } }
                catch { }
            }
            if (topIdx >= 0 && topIdx < lv.Items.Count)
            {
                try { lv.TopItem = lv.Items[topIdx]; } catch { }
            }
        }

        /// <summary>
        /// Sub-item index for a clicked header.  The original item sub-index is stashed in
        /// ColumnHeader.Tag when attaching, so dragging columns around does not change it.
        /// If Tag is missing, match by the remembered header object, else use the fallback.
        /// </summary>
        static int SubIndexOf(ListView lv, St s, ColumnHeader hdr, int fallback)
        {
            if (hdr != null && hdr.Tag is int) return (int)hdr.Tag;
            int idx;
            if (hdr != null && s.Sub.TryGetValue(hdr, out idx)) return idx;
            return fallback;
        }

        /// <summary>
        /// The fallback is the header's position in Columns, used only when neither Tag nor Sub
        /// knows the header. Lists with zero or one row are not sorted but still get the arrow and
        /// a captured order.
        /// </summary>
        static void Apply(ListView lv, St s)
        {
            if (s == null || s.Hdr == null) return;
            int sub = SubIndexOf(lv, s, s.Hdr, s.Hdr.Index);
            if (sub < 0) return;
            if (lv.Items.Count > 1) SortItems(lv, s, s.Hdr, sub, s.Asc);
            Mark(lv, s.Hdr, s.Asc);
            SaveOrder(lv);
        }

        /// <summary>
        /// Reads each row's cell text and Tag key once into arrays, then sorts an index
        /// permutation. Parsing therefore happens once per row rather than once per comparison; the
        /// rows are then rebuilt in the sorted order.
        /// </summary>
        private static void SortItems(ListView lv, St s, ColumnHeader hdr, int sub, bool asc)
        {
            int n = lv.Items.Count;
            if (n < 2) return;
            ListViewItem[] items = new ListViewItem[n];
            string[] txt = new string[n];
            string[] key = new string[n];
            for (int i = 0; i < n; i++)
            {
                items[i] = lv.Items[i];
                // Rows with fewer sub-items than the column sort as empty text.
                txt[i] = sub < items[i].SubItems.Count ? items[i].SubItems[sub].Text : "";
                object t = items[i].Tag;
                key[i] = t == null ? "" : (t.ToString() ?? "");
            }
            int mode;
            // Mode 0 counts as not cached, so text columns are classified again on every sort.
            // Numeric and date columns keep their first classification until Reset.
            if (s == null || hdr == null || !s.Mode.TryGetValue(hdr, out mode) || mode == 0)
            {
                mode = CalcMode(hdr, txt, n);
                if (s != null && hdr != null) s.Mode[hdr] = mode;
            }
            double[] num = new double[n];
            bool[] okNum = new bool[n];
            // The parse result is kept per row, so the comparers can place unparsable cells apart
            // from parsed ones.
            if (mode == 1)
                for (int i = 0; i < n; i++) okNum[i] = TryNum(txt[i], out num[i]);
            DateTime[] dt = new DateTime[n];
            bool[] okDt = new bool[n];
            if (mode == 2)
                for (int i = 0; i < n; i++) okDt[i] = TryDate(txt[i], out dt[i]);
            int[] idx = new int[n];
            for (int i = 0; i < n; i++) idx[i] = i;

            // In numeric and date modes, parsed rows come before unparsed ones in both directions.
            // Unparsed rows and equal values are ordered by Tie, which ignores asc, so tied rows
            // keep the same relative order when the direction flips.
            if (mode == 1)
                Array.Sort<int>(idx, delegate(int a, int b)
                {
                    if (okNum[a] != okNum[b]) return okNum[a] ? -1 : 1;
                    if (!okNum[a]) return Tie(a, b, key);
                    int r = num[a].CompareTo(num[b]);
                    if (r == 0) return Tie(a, b, key);
                    return asc ? r : -r;
                });
            else if (mode == 2)
                Array.Sort<int>(idx, delegate(int a, int b)
                {
                    if (okDt[a] != okDt[b]) return okDt[a] ? -1 : 1;
                    if (!okDt[a]) return Tie(a, b, key);
                    int r = dt[a].CompareTo(dt[b]);
                    if (r == 0) return Tie(a, b, key);
                    return asc ? r : -r;
                });
            else
            {
                // Text mode compares using the zh-CN culture's rules. Equal text falls back to
                // Tie, as in the other modes.
                CompareInfo ci = CultureInfo.GetCultureInfo("zh-CN").CompareInfo;
                Array.Sort<int>(idx, delegate(int a, int b)
                {
                    int r = ci.Compare(txt[a], txt[b], CompareOptions.None);
                    if (r == 0) return Tie(a, b, key);
                    return asc ? r : -r;
                });
            }

            // Selection, focus and the top row are captured as item objects before the list is
            // cleared, then set again on the same objects after the rebuild.
            List<ListViewItem> selection = new List<ListViewItem>();
            for (int i = 0; i < lv.SelectedItems.Count; i++) selection.Add(lv.SelectedItems[i]);
            ListViewItem focused = lv.FocusedItem;

            ListViewItem topIt = null;
            try { topIt = lv.TopItem; } catch { }
            int topIdx = -1;
            try { if (topIt != null) topIdx = topIt.Index; } catch { }

            lv.BeginUpdate();
            try
            {
                ListViewItem[] ordered = new ListViewItem[n];
                for (int i = 0; i < n; i++) ordered[i] = items[idx[i]];
                lv.Items.Clear();
                lv.Items.AddRange(ordered);
            }
            finally { lv.EndUpdate(); }

            RestoreTop(lv, topIt, topIdx);

            for (int i = 0; i < selection.Count; i++) { try { selection[i].Selected = true; } catch { } }
            if (focused != null) { try { focused.Focused = true; } catch { } }
        }

        /// <summary>
        /// Deterministic tie-break when values are equal (.NET's own introsort can
        /// flip equal rows between runs): the Tag id compared ordinally, then the
        /// original index.
        /// </summary>
        static int Tie(int a, int b, string[] key)
        {
            // Example: the keys "A7" and "A10" compare ordinally, so "A10" comes first because '1'
            // is less than '7'.
            int c = string.CompareOrdinal(key[a], key[b]);
            if (c != 0) return c;
            return a.CompareTo(b);
        }

        /// <summary>2 = datetime, 1 = numeric, 0 = text.</summary>
        private static int CalcMode(ColumnHeader hdr, string[] txt, int n)
        {
            if (n <= 0) return 0;
            string h = hdr != null ? (hdr.Text ?? "") : "";
            bool dmain = IsDateHeader(h);
            // Blank and placeholder cells are excluded from the counts. Date mode needs a matching
            // header and at least two thirds of the counted cells parsing as dates; numeric mode
            // needs two thirds parsing as numbers. Example: 9 counted cells with 6 numbers gives
            // 18 ≥ 18, so numeric; with 5 numbers, 15 < 18, so text.
            int nv = 0, nn = 0, nd = 0;
            for (int i = 0; i < n; i++)
            {
                if (IsBlank(txt[i])) continue;
                nv++;
                double d; if (TryNum(txt[i], out d)) nn++;
                DateTime dd; if (dmain && TryDate(txt[i], out dd)) nd++;
            }
            if (nv == 0) return 0;
            // Dates are tested first, so on a date-like header whose cells also parse as numbers,
            // date mode wins when both reach the threshold.
            if (dmain && nd * 3 >= nv * 2) return 2;
            if (nn * 3 >= nv * 2 && nn > 0) return 1;
            return 0;
        }

        /// <summary>
        /// Treats null, whitespace-only text, dashes, ellipses, a question mark and the listed
        /// placeholder word as blank, so these cells do not count toward CalcMode's thresholds.
        /// </summary>
        private static bool IsBlank(string t)
        {
            if (t == null) return true;
            string v = t.Trim();
            if (v.Length == 0) return true;
            return v == "-" || v == "—" || v == "–" || v == "…" || v == "..." || v == "?" || v == "待取" || v == "—";
        }

        /// <summary>
        /// Overload that marks ascending; Reset passes null to clear every arrow.
        /// </summary>
        private static void Mark(ListView lv, ColumnHeader sortHdr)
        {
            Mark(lv, sortHdr, true);
        }

        /// <summary>
        /// Strips an existing two-character arrow suffix from every header before appending one to
        /// the sorted header, so repeated calls do not add a second arrow. Header text is only
        /// assigned when it actually changed.
        /// </summary>
        private static void Mark(ListView lv, ColumnHeader sortHdr, bool asc)
        {
            if (lv == null) return;
            for (int i = 0; i < lv.Columns.Count; i++)
            {
                string t = lv.Columns[i].Text ?? "";
                if (t.EndsWith(" ↑") || t.EndsWith(" ↓")) t = t.Substring(0, t.Length - 2);
                if (sortHdr != null && lv.Columns[i] == sortHdr)
                    t += asc ? " ↑" : " ↓";
                if (lv.Columns[i].Text != t) lv.Columns[i].Text = t;
            }
        }

        /// <summary>Value under the header starting with <paramref name="keyword"/>.</summary>
        public static string CellByHeader(ListView lv, ListViewItem it, string keyword)
        {
            if (lv == null || it == null || string.IsNullOrEmpty(keyword)) return "";
            for (int i = 0; i < lv.Columns.Count; i++)
            {
                string t = lv.Columns[i].Text;
                // A prefix match still finds a header after Mark appends its arrow. The first
                // matching column whose sub-item exists wins; a match beyond the row's sub-items
                // moves on to the next matching column.
                if (t == null || !t.StartsWith(keyword)) continue;
                int sub = i;
                object tag = lv.Columns[i].Tag;
                // The Tag index keeps the lookup correct after columns have been dragged.
                if (tag is int) sub = (int)tag;
                if (sub >= 0 && sub < it.SubItems.Count) return it.SubItems[sub].Text;
            }
            return "";
        }

        /// <summary>
        /// Header text containing any of the listed substrings makes the column eligible for date
        /// mode in CalcMode.
        /// </summary>
        private static bool IsDateHeader(string h)
        {
            if (string.IsNullOrEmpty(h)) return false;
            return h.IndexOf("日") >= 0 ||
                   h.IndexOf("日期") >= 0 ||
                   h.IndexOf("时间") >= 0;
        }

        /// <summary>
        /// Removes percent signs, commas, spaces and the listed unit characters, and allows one
        /// leading plus sign. A trailing 亿 scales by 1e8, a trailing 万 scales by 1e4, and a
        /// trailing 元 is dropped. Example: "+1,234.5万" becomes "1234.5万", which gives 1234.5 × 1e4
        /// = 12345000. "1+2" is rejected because a plus sign remains.
        /// </summary>
        private static bool TryNum(string t, out double v)
        {
            v = 0; if (t == null) return false;
            string s = t.Trim();
            if (s.Length == 0) return false;
            if (s == "-" || s == "—" || s == "–" || s == "…" || s == "...") return false;
            s = s.Replace("%", "").Replace(",", "").Replace(" ", "")
                 .Replace("根", "").Replace("倍", "").Replace("手", "");
            if (s.Length == 0) return false;
            if (s[0] == '+') s = s.Substring(1);
            if (s.IndexOf('+') >= 0) return false;
            double mult = 1;
            // Suffix handling needs at least two characters, so a lone 万 stays as it is and then
            // fails to parse.
            if (s.Length > 1)
            {
                char z = s[s.Length - 1];
                if (z == '亿') { mult = 1e8; s = s.Substring(0, s.Length - 1); }
                else if (z == '万') { mult = 1e4; s = s.Substring(0, s.Length - 1); }
                else if (z == '元') { s = s.Substring(0, s.Length - 1); }
            }
            if (s.Length == 0) return false;
            double r;
            // Invariant culture fixes the decimal point as '.' whatever the user's locale.
            // NumberStyles.Float allows a leading sign and exponents, but not group separators,
            // which were removed above.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                return false;
            v = r * mult; return true;
        }

        /// <summary>Parses a date cell with the invariant culture.</summary>
        private static bool TryDate(string t, out DateTime v)
        {
            v = DateTime.MinValue;
            if (t == null) return false;
            string s = t.Trim();
            if (s.Length == 0 || s == "-" || s == "—" || s == "…") return false;
            // Invariant-culture parsing means the day and month order does not follow the user's
            // locale.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out v);
        }
    }
}
