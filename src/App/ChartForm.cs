/*
 * Loads price bars for one instrument and period on a background thread and runs the Chan engine
 * on them. It then paints the result in a nested panel: candles, strokes, segments, pivots,
 * buy/sell signals, moving averages, MACD and a chip distribution. Construction calls Init, which
 * calls BuildUI, which ends in LoadPeriod. LoadPeriod bumps a ticket and starts a worker that
 * first shows a chart built from cached bars and then fetches fresh data. Each result goes through
 * QueueLoadResult, which applies it on the UI thread only if its ticket is still current. The
 * panel reads everything back through the form's public properties whenever a toolbar change
 * invalidates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public class ChartForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Instrument being charted; Init reads st.Item.Code and Name, so Item must be set before
        /// Init runs.
        /// </summary>
        private StockState _st;
        private AppConfig _cfg;
        private ChartPanel _panel;
        private System.Windows.Forms.ToolStrip _tool;
        private System.Windows.Forms.Label _info;
        /// <summary>
        /// Period most recently requested; it can differ from _dataPeriod, which is the period of
        /// the bars currently held and is meaningful only once _hasDataPeriod is true.
        /// </summary>
        private Period _period;
        private ChanResult _result;
        private List<Bar> _bars;
        /// <summary>
        /// Set on the UI thread when a load starts and cleared only when a final (non-preview)
        /// result is applied; OnPaint reads it through IsLoading to pick the placeholder text.
        /// </summary>
        private volatile bool _loading;
        /// <summary>
        /// Generation counter: every LoadPeriod and OnFormClosed increments it, and work carrying
        /// an older value is dropped by IsCurrentLoad, so only the newest load can change the
        /// chart.
        /// </summary>
        private int _loadTicket;
        private Period _dataPeriod;
        private bool _hasDataPeriod;
        /// <summary>
        /// Once true, later loads reuse _floatShares instead of asking for a quote again.
        /// </summary>
        private bool _floatSharesLoaded;
        private ToolStripCheckBox _cbBi;
        private ToolStripCheckBox _cbZs;
        private ToolStripCheckBox _cbSig;
        private ToolStripCheckBox _cbFx;
        private ToolStripCheckBox _cbMacd;
        private ToolStripCheckBox _cbDuan;
        private ToolStripCheckBox _cbDuanSig;
        private ToolStripCheckBox _cbLeiBi;
        private ToolStripCheckBox _cbLeiDuan;
        private ToolStripCheckBox _cbChip;
        private ToolStripCheckBox _cbBlack;
        /// <summary>
        /// Raised while ApplySharedChartOptions copies config values into the checkboxes, so the
        /// CheckedChanged handlers do not save again and bounce between open chart windows.
        /// </summary>
        private bool _syncingChartOptions;
        private ToolStripCheckBox _cbMa;
        /// <summary>
        /// Share count passed to ChipDist.CalcAt; it stays 0 when the instrument is not an A-share
        /// or the quote could not be used.
        /// </summary>
        private double _floatShares;
        /// <summary>
        /// Daily bars kept for the chip distribution when the chart period is not daily; GetChip
        /// prefers them over _bars when they hold at least 60 bars.
        /// </summary>
        private List<Bar> _dayBars;
        /// <summary>
        /// Results of LeiSig.Calc over strokes and their signals; recomputed on every applied load
        /// and set to null if that calculation throws.
        /// </summary>
        private List<Signal> _leiBi;
        private List<Signal> _leiDuan;
        private ToolStripCheckBox _cbUsColor;
        private System.Windows.Forms.ToolStripComboBox _cbCount;
        private AiForm _ai;
        /// <summary>
        /// Bold and regular toolbar fonts, created lazily in LoadPeriod and disposed in Dispose.
        /// </summary>
        private System.Drawing.Font _fToolBold;
        private System.Drawing.Font _fToolNorm;
        /// <summary>
        /// When positive, the number of bars to fetch instead of Periods.DefaultLimit;
        /// OnCountChanged sets it and clicking a period button resets it to 0.
        /// </summary>
        private int _limitOverride;
        /// <summary>
        /// Chip results keyed by the index into whichever list GetChip used; cleared on every
        /// applied load because indices into the old lists no longer match.
        /// </summary>
        private Dictionary<int, ChipDist.Result> _chipCache = new Dictionary<int, ChipDist.Result>();

        /// <summary>
        /// Paints the whole chart from the Owner's state on every repaint and remembers the last
        /// layout (first visible index, bar width) so mouse handlers can turn a pixel x into a bar
        /// index.
        /// </summary>
        public class ChartPanel : System.Windows.Forms.Panel
        {
            /// <summary>
            /// Plot margins in pixels: left, top, bottom (time labels) and right, where the price
            /// scale and hover price tag are drawn.
            /// </summary>
            private const int ML = 6, MT = 8, MB = 22, MR = 66;
            public ChartForm Owner;
            private int _lastStart, _lastCount;
            private float _lastBarW;
            /// <summary>
            /// _hover is the absolute bar index under the pointer or -1; _hoverY is the raw pointer
            /// y, used for the horizontal crosshair and price tag.
            /// </summary>
            private int _hover = -1, _hoverY = -1;

            public ChartPanel()
            {
                // The chart is fully repainted on each Invalidate, so buffering with all painting
                // in WM_PAINT avoids flicker; ResizeRedraw is needed because every coordinate
                // depends on ClientSize.
                DoubleBuffered = true; ResizeRedraw = true;
                BackColor = System.Drawing.Color.White;
                SetStyle(System.Windows.Forms.ControlStyles.UserPaint
                    | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
                    | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
            {
                base.OnMouseMove(e);
                int i = IndexAt(e.X);
                // Repaints when either the bar under the pointer or its y changed, since both the
                // vertical and the horizontal crosshair follow the pointer.
                if (i != _hover || e.Y != _hoverY) { _hover = i; _hoverY = e.Y; Invalidate(); }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                _hover = -1; _hoverY = -1; Invalidate();
            }

            /// <summary>
            /// Inverts the last paint's x mapping. For example, ML 6, bar width 5 and mouseX 58
            /// give rel 52, local 10 and index _lastStart+10. Returns -1 before the first paint
            /// (width 0), left of the margin, or past the last bar.
            /// </summary>
            private int IndexAt(int mouseX)
            {
                if (_lastBarW <= 0) return -1;
                float rel = mouseX - ML;
                if (rel < 0) return -1;
                int local = (int)(rel / _lastBarW);
                int abs = _lastStart + local;
                if (abs < 0 || Owner == null || Owner.Bars == null || abs >= Owner.Bars.Count) return -1;
                return abs;
            }

            protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
            {
                base.OnPaint(e);
                System.Drawing.Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // Dark-theme flag; every colour choice below branches on it.
                bool black = Owner != null && Owner.ShowBlackBackground;

                System.Collections.Generic.List<Bar> bars = Owner == null ? null : Owner.Bars;
                ChanResult r = Owner == null ? null : Owner.Result;
                // Nothing to draw yet: show a centred loading message for the requested period
                // while a load runs, otherwise a no-data message.
                if (bars == null || r == null || bars.Count == 0)
                {
                    using (System.Drawing.StringFormat f = new System.Drawing.StringFormat())
                    {
                        f.Alignment = System.Drawing.StringAlignment.Center;
                        f.LineAlignment = System.Drawing.StringAlignment.Center;
                        using (System.Drawing.SolidBrush tip = new System.Drawing.SolidBrush(black
                            ? System.Drawing.Color.FromArgb(190, 194, 202) : System.Drawing.Color.Gray))
                            g.DrawString(Owner != null && Owner.IsLoading
                                ? ("正在加载 " + Periods.Name(Owner.CurrentPeriod) + " 数据...")
                                : "暂无数据", Font, tip, ClientRectangle, f);
                    }
                    return;
                }

                // The window is the last n bars. With 800 bars and a count of 150, start is 650,
                // visEnd is 799 and count is 150. The all-bars choice returns int.MaxValue, which
                // is clamped to total so start becomes 0.
                int total = bars.Count;
                int n = Owner.VisibleCount;
                if (n > total) n = total;
                int start = total - n;
                if (start < 0) start = 0;
                int visEnd = total - 1;
                int count = total - start;
                _lastStart = start; _lastCount = count;

                // The MACD sub-chart takes 76 px from the bottom of the price area when shown.
                int macdH = Owner.ShowMacd ? 76 : 0;
                int plotW = ClientSize.Width - ML - MR;
                int plotH = ClientSize.Height - MT - MB - macdH;
                // Below 40 px in either direction nothing sensible fits, so the frame is left
                // blank.
                if (plotW < 40 || plotH < 40) return;

                // Slot width per bar as a float, e.g. plotW 1208 over 150 bars is about 8.05 px;
                // IndexAt reuses it.
                float barW = (float)plotW / count;
                _lastBarW = barW;

                // Vertical range spans the visible bars' lows and highs, then grows to include ZD
                // and GG of every stroke pivot that overlaps the window, so pivot labels are not
                // cut off.
                double lo = double.MaxValue, hi = double.MinValue;
                for (int i = start; i < total; i++)
                {
                    if (bars[i].Low < lo) lo = bars[i].Low;
                    if (bars[i].High > hi) hi = bars[i].High;
                }
                foreach (ZhongShu z in r.Zss)
                {
                    int a = BiStartIndex(r, z.StartBi), b = BiEndIndex(r, z.EndBi);
                    if (b < start || a > visEnd) continue;
                    if (z.ZD < lo) lo = z.ZD;
                    if (z.GG > hi) hi = z.GG;
                }
                // A flat range is widened by 1 to avoid dividing by zero, then 6% is added on each
                // side; e.g. 10..12 becomes 9.88..12.12.
                if (hi <= lo) hi = lo + 1;
                double pad = (hi - lo) * 0.06;
                lo -= pad; hi += pad;

                FuncX fx = new FuncX(start, barW, ML);
                FuncY fy = new FuncY(lo, hi, MT, plotH);

                // The grid goes first so every later layer draws over it.
                DrawGrid(g, fx, fy, bars, start, total, count, plotW, plotH);

                // Collects the rectangles of all signal labels from the four signal layers, so
                // each later label is moved clear of earlier ones; layer order decides who keeps
                // the preferred spot.
                System.Collections.Generic.List<System.Drawing.RectangleF> usedLabels = new System.Collections.Generic.List<System.Drawing.RectangleF>();

                // Segment pivots are drawn before stroke pivots so they sit behind them; here
                // StartBi/EndBi index into r.Duans rather than r.Bis.
                if (Owner.ShowDuan)
                {
                    foreach (ZhongShu z in r.DuanZss)
                    {
                        int a = DuanStartIndex(r, z.StartBi), b = DuanEndIndex(r, z.EndBi);
                        if (b < start || a > visEnd) continue;
                        // The box is clipped to the window; fx.X gives a bar centre, so adding
                        // barW extends the right edge half a slot past the last bar's centre, and
                        // width and height are kept at least 1 px.
                        float x1 = fx.X(System.Math.Max(a, start));
                        float x2 = fx.X(System.Math.Min(b, visEnd)) + barW;
                        float yTop = fy.Y(z.ZG), yBot = fy.Y(z.ZD);
                        System.Drawing.RectangleF rc = new System.Drawing.RectangleF(x1,
                            System.Math.Min(yTop, yBot), System.Math.Max(1, x2 - x1), System.Math.Max(1, System.Math.Abs(yBot - yTop)));
                        using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(26, 80, 90, 200)))
                            g.FillRectangle(br, rc);
                        using (System.Drawing.Pen pen = new System.Drawing.Pen(
                            z.Finished ? System.Drawing.Color.FromArgb(205, 80, 70, 195) : System.Drawing.Color.FromArgb(140, 130, 130, 210), 1.6f))
                        {
                            // Unfinished pivots get a dashed outline to show they may still
                            // extend.
                            if (!z.Finished) pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                            g.DrawRectangle(pen, rc.X, rc.Y, rc.Width, rc.Height);
                        }
                        // The price range label is drawn only when the box is wide enough to hold
                        // it.
                        if (rc.Width > 84)
                        {
                            using (System.Drawing.SolidBrush lab = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(205, 70, 55, 175)))
                            using (System.Drawing.Font ft = new System.Drawing.Font("Microsoft YaHei UI", 7.5f))
                                g.DrawString(string.Format("段中枢 {0:F2}~{1:F2}", z.ZD, z.ZG), ft, lab, rc.X + 3, rc.Y + rc.Height - 13);
                        }
                    }
                }

                // Stroke pivots use the same clipping as segment pivots, with their own colours
                // and a label along the top edge.
                if (Owner.ShowZs)
                {
                    foreach (ZhongShu z in r.Zss)
                    {
                        int a = BiStartIndex(r, z.StartBi), b = BiEndIndex(r, z.EndBi);
                        if (b < start || a > visEnd) continue;
                        float x1 = fx.X(System.Math.Max(a, start));
                        float x2 = fx.X(System.Math.Min(b, visEnd)) + barW;
                        float yTop = fy.Y(z.ZG), yBot = fy.Y(z.ZD);
                        System.Drawing.RectangleF rc = new System.Drawing.RectangleF(x1,
                            System.Math.Min(yTop, yBot), System.Math.Max(1, x2 - x1), System.Math.Max(1, System.Math.Abs(yBot - yTop)));
                        using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(38, 255, 170, 40)))
                            g.FillRectangle(br, rc);
                        using (System.Drawing.Pen pen = new System.Drawing.Pen(
                            z.Finished ? System.Drawing.Color.FromArgb(210, 140, 20) : System.Drawing.Color.FromArgb(140, 200, 120, 0), 1.2f))
                        {
                            if (!z.Finished) pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                            g.DrawRectangle(pen, rc.X, rc.Y, rc.Width, rc.Height);
                        }
                        if (rc.Width > 54)
                        {
                            using (System.Drawing.SolidBrush lab = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(190, 130, 10)))
                            using (System.Drawing.Font ft = new System.Drawing.Font("Microsoft YaHei UI", 7.5f))
                                g.DrawString(string.Format("{0:F2}~{1:F2}", z.ZD, z.ZG), ft, lab, rc.X + 3, rc.Y + 1);
                        }
                    }
                }

                // The chip distribution follows the hovered bar while it is inside the window,
                // otherwise the last visible bar.
                int cfgHover = _hover >= start && _hover <= visEnd ? _hover : visEnd;
                ChipDist.Result cfg = Owner.ShowChip ? Owner.GetChip(cfgHover) : null;
                // Chips holds a volume per price band; band i covers ChipLo + i*ChipStep up to the
                // next step.
                if (cfg != null && cfg.Valid && cfg.Chips != null && cfg.ChipStep > 0 && hi > lo)
                {
                    double peak = 0;
                    for (int i = 0; i < cfg.Chips.Length; i++) if (cfg.Chips[i] > peak) peak = cfg.Chips[i];
                    if (peak > 0)
                    {
                        // The reference price splits the colours: bands at or below it are red,
                        // bands above it are blue; the bar close is used when the result has no
                        // price of its own.
                        double chipBasePrice = cfg.AsOfPrice > 0 ? cfg.AsOfPrice : bars[cfgHover].Close;
                        float maxChipWidth = plotW * 0.27f;
                        float chipRight = ML + plotW;
                        // Band thickness in pixels is plotH * ChipStep / price range, at least
                        // 1.2; e.g. plotH 500, step 0.05 and range 2.24 give about 11.2 px.
                        float hBand = System.Math.Max(1.2f, (float)(plotH * cfg.ChipStep / (hi - lo)));
                        for (int i = 0; i < cfg.Chips.Length; i++)
                        {
                            if (cfg.Chips[i] <= 0) continue;
                            // Each band is drawn at its middle price.
                            double price = cfg.ChipLo + (i + 0.5) * cfg.ChipStep;
                            float y = fy.Y(price);
                            // Bands more than one band height outside the price area are skipped.
                            if (y < MT - hBand || y > MT + plotH + hBand) continue;
                            // Lengths are relative to the largest band, which extends 27% of the
                            // plot width leftward from the right edge; slivers under half a pixel
                            // are skipped.
                            float barLen = (float)(cfg.Chips[i] / peak) * maxChipWidth;
                            if (barLen < 0.5f) continue;
                            System.Drawing.Color chipCol = price <= chipBasePrice
                                ? System.Drawing.Color.FromArgb(112, 224, 62, 62)
                                : System.Drawing.Color.FromArgb(100, 58, 128, 224);

                            using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(chipCol))
                                g.FillRectangle(br, chipRight - barLen, y - hBand / 2f, barLen, hBand);
                        }
                    }
                }

                // A candle is "up" when close >= open. The US-colour option swaps the palette, so
                // an up candle is green when it is on and red when it is off.
                for (int i = start; i < total; i++)
                {
                    Bar b = bars[i];
                    float cx = fx.X(i);
                    float yO = fy.Y(b.Open), yC = fy.Y(b.Close);
                    float yH = fy.Y(b.High), yL = fy.Y(b.Low);
                    bool up = b.Close >= b.Open;
                    bool us = Owner != null && Owner.ShowUsColor;
                    System.Drawing.Color c = up
                        ? (us ? System.Drawing.Color.FromArgb(20, 160, 80) : System.Drawing.Color.FromArgb(220, 40, 40))
                        : (us ? System.Drawing.Color.FromArgb(220, 40, 40) : System.Drawing.Color.FromArgb(20, 160, 80));
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(c, 1f))
                    {
                        g.DrawLine(pen, cx, yH, cx, yL);
                        // Bodies take 68% of the slot, at least 1 px; up bodies are filled and
                        // down bodies outlined, and a 1 px minimum height keeps a doji visible.
                        float bw = System.Math.Max(1f, barW * 0.68f);
                        float top = System.Math.Min(yO, yC), h = System.Math.Max(1f, System.Math.Abs(yC - yO));
                        if (up) using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(c)) g.FillRectangle(br, cx - bw / 2, top, bw, h);
                        else g.DrawRectangle(pen, cx - bw / 2, top, bw, h);
                    }
                }

                // Simple moving averages of the close, computed over the whole series so values at
                // the window's left edge still include earlier bars; a period longer than the
                // series is skipped.
                if (Owner.ShowMa)
                {
                    int[] periods = { 5, 10, 20, 108 };
                    System.Drawing.Color[] cols = {
                        System.Drawing.Color.FromArgb(235, 195, 60),
                        System.Drawing.Color.FromArgb(225, 120, 225),
                        System.Drawing.Color.FromArgb(90, 200, 220),
                        System.Drawing.Color.FromArgb(190, 130, 255)
                    };
                    float dx = 14;
                    using (System.Drawing.Font maFont = new System.Drawing.Font("Microsoft YaHei UI", 8f))
                    for (int p = 0; p < periods.Length; p++)
                    {
                        int len = periods[p];
                        if (len > total) continue;
                        System.Collections.Generic.List<System.Drawing.PointF> pts =
                            new System.Collections.Generic.List<System.Drawing.PointF>();
                        double sum = 0, last = 0; bool haveLast = false;
                        for (int i = 0; i < total; i++)
                        {
                            // Rolling sum: after adding bar i it drops bar i-len, so once i >=
                            // len-1 it holds exactly the last len closes; e.g. len 5 at i=5 sums
                            // bars 1..5.
                            sum += bars[i].Close;
                            if (i >= len) sum -= bars[i - len].Close;
                            if (i >= len - 1)
                            {
                                if (i >= start) pts.Add(new System.Drawing.PointF(fx.X(i), fy.Y(sum / len)));
                                if (i == total - 1) { last = sum / len; haveLast = true; }
                            }
                        }
                        if (pts.Count >= 2)
                            using (System.Drawing.Pen pen = new System.Drawing.Pen(cols[p], 1.3f))
                                g.DrawLines(pen, pts.ToArray());
                        if (haveLast)
                        {
                            // Legend at the top-left shows each average's latest value, moving
                            // right by the measured width of the previous entry.
                            string lab = "M" + len + " " + last.ToString("F2") + "   ";
                            using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(cols[p]))
                                g.DrawString(lab, maFont, br, dx, 12);
                            dx += g.MeasureString(lab, maFont).Width;
                        }
                    }
                }

                // One polyline through every stroke that touches the window: each stroke adds its
                // start and end points, so neighbouring strokes produce the same vertex twice.
                if (Owner.ShowBi && r.Bis.Count > 0)
                {
                    System.Collections.Generic.List<System.Drawing.PointF> pts = new System.Collections.Generic.List<System.Drawing.PointF>();
                    foreach (Bi b in r.Bis)
                    {
                        if (b.SrcEnd < start || b.SrcStart > visEnd) continue;
                        pts.Add(new System.Drawing.PointF(fx.X(StartDrawIndex(r, b)), fy.Y(b.StartPrice)));
                        // An unfinished stroke with a live extreme ends at LiveSrcIndex and
                        // LivePrice instead of SrcEnd and EndPrice; a negative live index falls
                        // back to SrcEnd.
                        bool liveEnd = !b.Finished && b.HasLive;
                        int e1 = liveEnd ? (b.LiveSrcIndex >= 0 ? b.LiveSrcIndex : b.SrcEnd) : b.SrcEnd;
                        pts.Add(new System.Drawing.PointF(fx.X(e1), fy.Y(liveEnd ? b.LivePrice : b.EndPrice)));
                    }
                    if (pts.Count >= 2)
                    {
                        using (System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(190, 60, 60, 200), 1.6f))
                            g.DrawLines(pen, pts.ToArray());
                        // Vertex dots are de-duplicated by quarter-pixel position, so a shared
                        // vertex is filled once.
                        System.Collections.Generic.HashSet<long> seen = new System.Collections.Generic.HashSet<long>();
                        foreach (System.Drawing.PointF p in pts)
                        { long key = DotKey(p.X, p.Y); if (!seen.Add(key)) continue;
                          g.FillEllipse(System.Drawing.Brushes.MediumBlue, p.X - 2, p.Y - 2, 4, 4); }
                        // Dashed tail from the last stroke's live extreme to the last visible bar
                        // at LastPrice, drawn only when that extreme lies before the last visible
                        // bar.
                        Bi last0 = r.Bis[r.Bis.Count - 1];
                        if (!last0.Finished && last0.HasLive && last0.LiveSrcIndex >= 0 && last0.LiveSrcIndex < visEnd)
                            using (System.Drawing.Pen dash = new System.Drawing.Pen(System.Drawing.Color.FromArgb(170, 60, 60, 200), 1.3f))
                            { dash.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                              g.DrawLine(dash, fx.X(last0.LiveSrcIndex), fy.Y(last0.LivePrice), fx.X(visEnd), fy.Y(last0.LastPrice)); }
                    }
                }

                // Segments are separate thick lines; their vertex markers are drawn in a second
                // pass so markers sit on top of all lines.
                if (Owner.ShowDuan && r.Duans.Count > 0)
                {
                    using (System.Drawing.Pen dp = new System.Drawing.Pen(System.Drawing.Color.FromArgb(210, 70, 20, 140), 2.6f))
                    {
                        dp.StartCap = System.Drawing.Drawing2D.LineCap.Round; dp.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                        foreach (Bi d in r.Duans)
                        {
                            if (d.SrcEnd < start || d.SrcStart > visEnd) continue;
                            bool liveEnd = !d.Finished && d.HasLive;
                            int e1 = liveEnd ? d.LiveSrcIndex : d.SrcEnd;
                            double p1 = liveEnd ? d.LivePrice : d.EndPrice;
                            // A live segment with no live index falls back to its confirmed end.
                            if (e1 < 0) e1 = d.SrcEnd;
                            g.DrawLine(dp, fx.X(StartDrawIndex(r, d)), fy.Y(d.StartPrice), fx.X(e1), fy.Y(p1));
                            // As with strokes, a live segment gets a dashed extension to the last
                            // visible bar at LastPrice.
                            if (liveEnd && e1 < visEnd)
                                using (System.Drawing.Pen dash = new System.Drawing.Pen(System.Drawing.Color.FromArgb(190, 70, 20, 140), 2f))
                                { dash.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash; dash.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                                  g.DrawLine(dash, fx.X(e1), fy.Y(p1), fx.X(visEnd), fy.Y(d.LastPrice)); }
                        }
                    }
                    using (System.Drawing.SolidBrush vb = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, 70, 20, 140)))
                        foreach (Bi d in r.Duans)
                        {
                            if (d.SrcEnd < start || d.SrcStart > visEnd) continue;
                            // Start vertex is a filled square; a live end gets a hollow square
                            // plus a dot at the current price, and a finished end gets a filled
                            // square.
                            g.FillRectangle(vb, fx.X(StartDrawIndex(r, d)) - 3, fy.Y(d.StartPrice) - 3, 6, 6);
                            bool liveEnd = !d.Finished && d.HasLive;
                            if (liveEnd)
                            {
                                int e1 = d.LiveSrcIndex >= 0 ? d.LiveSrcIndex : d.SrcEnd;
                                using (System.Drawing.Pen dash2 = new System.Drawing.Pen(System.Drawing.Color.FromArgb(235, 70, 20, 140), 2f))
                                { g.FillRectangle(System.Drawing.Brushes.White, fx.X(e1) - 4, fy.Y(d.LivePrice) - 4, 8, 8);
                                  g.DrawRectangle(dash2, fx.X(e1) - 4, fy.Y(d.LivePrice) - 4, 8, 8); }
                                g.FillEllipse(vb, fx.X(visEnd) - 2.5f, fy.Y(d.LastPrice) - 2.5f, 5, 5);
                            }
                            else g.FillRectangle(vb, fx.X(d.SrcEnd) - 3, fy.Y(d.EndPrice) - 3, 6, 6);
                        }
                }

                // Fractal points are drawn as dots at their price, red for tops and green for
                // bottoms.
                if (Owner.ShowFx)
                {
                    foreach (FenXing fxi in r.Fxs)
                    {
                        if (fxi.SrcIndex < start || fxi.SrcIndex > visEnd) continue;
                        float x = fx.X(fxi.SrcIndex), yv = fy.Y(fxi.Price);
                        System.Drawing.Color col = fxi.Type == FxType.Top
                            ? System.Drawing.Color.FromArgb(180, 220, 40, 40)
                            : System.Drawing.Color.FromArgb(180, 20, 160, 80);
                        using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(col)) g.FillEllipse(br, x - 2.5f, yv - 2.5f, 5, 5);
                    }
                }

                // Stroke-level signals are placed on the last bar whose time is at or before the
                // signal time.
                if (Owner.ShowSig)
                {
                    foreach (Signal s in r.Signals)
                    {
                        int idx = BarIndexAt(bars, s.Time);
                        if (idx < start || idx > visEnd) continue;
                        float x = fx.X(idx), yv = fy.Y(s.Price);
                        bool buy = Signal.IsBuy(s.Kind);
                        string label = Signal.KindName(s.Kind);
                        // A non-negative PowerRatio is appended as a percent; e.g. 0.35 gives "
                        // 35%". Below 0.4 the marker uses a darker shade, and the dark background
                        // overrides both.
                        if (s.PowerRatio >= 0) label += " " + (s.PowerRatio * 100).ToString("F0") + "%";
                        System.Drawing.Color col = buy ? System.Drawing.Color.FromArgb(220, 20, 20)
                                                       : System.Drawing.Color.FromArgb(0, 150, 60);
                        if (s.PowerRatio >= 0 && s.PowerRatio < 0.4) col = buy ? System.Drawing.Color.FromArgb(180, 0, 0) : System.Drawing.Color.FromArgb(0, 110, 40);
                        if (black) col = buy ? System.Drawing.Color.FromArgb(255, 92, 92) : System.Drawing.Color.FromArgb(70, 218, 135);

                        // Buy markers hang below the price with the label under them; sell markers
                        // sit above with the label on top, and the triangle tip stays 3 px from
                        // the price.
                        float ty = buy ? yv + 14 : yv - 14;
                        System.Drawing.PointF[] tri = !buy
                            ? new System.Drawing.PointF[] { new System.Drawing.PointF(x, yv - 3), new System.Drawing.PointF(x - 5, ty), new System.Drawing.PointF(x + 5, ty) }
                            : new System.Drawing.PointF[] { new System.Drawing.PointF(x, yv + 3), new System.Drawing.PointF(x - 5, ty), new System.Drawing.PointF(x + 5, ty) };
                        using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(col))
                            g.FillPolygon(br, tri);
                        using (System.Drawing.Font lf = new System.Drawing.Font("Microsoft YaHei UI", 7.5f, System.Drawing.FontStyle.Bold))
                        {
                            System.Drawing.SizeF size = g.MeasureString(label, lf);
                            float lx = x - size.Width / 2, ph = buy ? ty + 1 : ty - size.Height - 1;
                            System.Drawing.RectangleF bR = new System.Drawing.RectangleF(lx - 2, ph, size.Width + 4, size.Height);
                            // The label is moved to a free vertical slot inside the plot, then
                            // recorded so later labels avoid it.
                            bR = ResolveLabel(bR, buy, usedLabels, MT, MT + plotH);
                            usedLabels.Add(bR);
                            using (System.Drawing.SolidBrush ubr = new System.Drawing.SolidBrush(black
                                ? System.Drawing.Color.FromArgb(224, 28, 31, 38) : System.Drawing.Color.FromArgb(235, 255, 255, 255)))
                                g.FillRectangle(ubr, bR.X, bR.Y, bR.Width, bR.Height);
                            using (System.Drawing.SolidBrush clr = new System.Drawing.SolidBrush(col)) g.DrawString(label, lf, clr, bR.X + 2, bR.Y);
                        }
                    }
                }

                // Lei stroke signals: only SignalKind.LeiBuy2 counts as a buy and any other kind
                // is drawn as a sell; they use outlined triangles and an 18 px offset so they
                // clear the stroke signals.
                if (Owner.ShowLeiBi && Owner.LeiBi != null && Owner.LeiBi.Count > 0)
                {
                    foreach (Signal s in Owner.LeiBi)
                    {
                        int idx = BarIndexAt(bars, s.Time);
                        if (idx < start || idx > visEnd) continue;
                        float x = fx.X(idx), yv = fy.Y(s.Price);
                        bool buy = s.Kind == SignalKind.LeiBuy2;
                        string label = Signal.KindName(s.Kind);
                        System.Drawing.Color col = buy ? System.Drawing.Color.FromArgb(215, 105, 0)
                                                       : System.Drawing.Color.FromArgb(150, 55, 160);
                        if (black) col = buy ? System.Drawing.Color.FromArgb(255, 174, 70) : System.Drawing.Color.FromArgb(224, 126, 240);
                        float ty = buy ? yv + 18 : yv - 18;
                        System.Drawing.PointF[] tri = !buy
                            ? new System.Drawing.PointF[] { new System.Drawing.PointF(x, yv - 3), new System.Drawing.PointF(x - 4.5f, ty), new System.Drawing.PointF(x + 4.5f, ty) }
                            : new System.Drawing.PointF[] { new System.Drawing.PointF(x, yv + 3), new System.Drawing.PointF(x - 4.5f, ty), new System.Drawing.PointF(x + 4.5f, ty) };
                        using (System.Drawing.Pen pen = new System.Drawing.Pen(col, 1.4f)) g.DrawPolygon(pen, tri);
                        using (System.Drawing.Font lf = new System.Drawing.Font("Microsoft YaHei UI", 7.5f, System.Drawing.FontStyle.Bold))
                        {
                            System.Drawing.SizeF size = g.MeasureString(label, lf);
                            float lx = x - size.Width / 2, ph = buy ? ty + 1 : ty - size.Height - 1;
                            System.Drawing.RectangleF bR = new System.Drawing.RectangleF(lx - 2, ph, size.Width + 4, size.Height);
                            bR = ResolveLabel(bR, buy, usedLabels, MT, MT + plotH);
                            usedLabels.Add(bR);
                            using (System.Drawing.SolidBrush bk = new System.Drawing.SolidBrush(black ? System.Drawing.Color.FromArgb(228, 38, 32, 26) : System.Drawing.Color.FromArgb(242, 255, 250, 240)))
                            using (System.Drawing.Pen bp = new System.Drawing.Pen(col, 1f))
                            using (System.Drawing.SolidBrush clr = new System.Drawing.SolidBrush(col))
                            { g.FillRectangle(bk, bR.X, bR.Y, bR.Width, bR.Height); g.DrawRectangle(bp, bR.X, bR.Y, bR.Width, bR.Height); g.DrawString(label, lf, clr, bR.X + 2, bR.Y); }
                        }
                    }
                }

                // Segment signals use a 22 px offset, with the tip 10 px from the price, and their
                // labels carry a segment prefix.
                if (Owner.ShowDuanSig && r.DuanSignals.Count > 0)
                {
                    foreach (Signal s in r.DuanSignals)
                    {
                        int idx = BarIndexAt(bars, s.Time);
                        if (idx < start || idx > visEnd) continue;
                        float x = fx.X(idx), yv = fy.Y(s.Price);
                        bool buy = Signal.IsBuy(s.Kind);
                        string label = "段" + Signal.KindName(s.Kind);
                        if (s.PowerRatio >= 0) label += " " + (s.PowerRatio * 100).ToString("F0") + "%";
                        System.Drawing.Color col = buy ? System.Drawing.Color.FromArgb(200, 40, 110, 200)
                                                       : System.Drawing.Color.FromArgb(200, 95, 30, 150);
                        if (black) col = buy ? System.Drawing.Color.FromArgb(100, 185, 255) : System.Drawing.Color.FromArgb(224, 116, 238);
                        float ty = buy ? yv + 22 : yv - 22;
                        System.Drawing.PointF[] tri = !buy
                            ? new System.Drawing.PointF[] { new System.Drawing.PointF(x, yv - 10), new System.Drawing.PointF(x - 6, ty), new System.Drawing.PointF(x + 6, ty) }
                            : new System.Drawing.PointF[] { new System.Drawing.PointF(x, yv + 10), new System.Drawing.PointF(x - 6, ty), new System.Drawing.PointF(x + 6, ty) };
                        using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(col)) g.FillPolygon(br, tri);
                        using (System.Drawing.Font lf = new System.Drawing.Font("Microsoft YaHei UI", 8f, System.Drawing.FontStyle.Bold))
                        {
                            System.Drawing.SizeF size = g.MeasureString(label, lf);
                            float lx = x - size.Width / 2;
                            float ph = buy ? ty + 1 : ty - size.Height - 1;
                            System.Drawing.RectangleF bRect = new System.Drawing.RectangleF(lx - 2, ph, size.Width + 4, size.Height);
                            bRect = ResolveLabel(bRect, buy, usedLabels, MT, MT + plotH);
                            usedLabels.Add(bRect);
                            using (System.Drawing.SolidBrush bk = new System.Drawing.SolidBrush(black ? System.Drawing.Color.FromArgb(228, 27, 33, 44) : System.Drawing.Color.FromArgb(242, 246, 242, 255)))
                            using (System.Drawing.Pen bp = new System.Drawing.Pen(col, 1f))
                            using (System.Drawing.SolidBrush clr = new System.Drawing.SolidBrush(col))
                            {
                                g.FillRectangle(bk, bRect.X, bRect.Y, bRect.Width, bRect.Height);
                                g.DrawRectangle(bp, bRect.X, bRect.Y, bRect.Width, bRect.Height);
                                g.DrawString(label, lf, clr, bRect.X + 2, bRect.Y);
                            }
                        }
                    }
                }

                // Lei segment signals use the largest offset, 28 px, with outlined triangles.
                if (Owner.ShowLeiDuan && Owner.LeiDuan != null && Owner.LeiDuan.Count > 0)
                {
                    foreach (Signal s in Owner.LeiDuan)
                    {
                        int idx = BarIndexAt(bars, s.Time);
                        if (idx < start || idx > visEnd) continue;
                        float x = fx.X(idx), yv = fy.Y(s.Price);
                        bool buy = s.Kind == SignalKind.LeiBuy2;
                        string label = "段" + Signal.KindName(s.Kind);
                        System.Drawing.Color col = buy ? System.Drawing.Color.FromArgb(200, 80, 130)
                                                       : System.Drawing.Color.FromArgb(130, 40, 150);
                        if (black) col = buy ? System.Drawing.Color.FromArgb(255, 130, 185) : System.Drawing.Color.FromArgb(214, 120, 238);
                        float ty = buy ? yv + 28 : yv - 28;
                        System.Drawing.PointF[] tri = !buy
                            ? new System.Drawing.PointF[] { new System.Drawing.PointF(x, yv - 10), new System.Drawing.PointF(x - 5, ty), new System.Drawing.PointF(x + 5, ty) }
                            : new System.Drawing.PointF[] { new System.Drawing.PointF(x, yv + 10), new System.Drawing.PointF(x - 5, ty), new System.Drawing.PointF(x + 5, ty) };
                        using (System.Drawing.Pen pen = new System.Drawing.Pen(col, 1.6f)) g.DrawPolygon(pen, tri);
                        using (System.Drawing.Font lf = new System.Drawing.Font("Microsoft YaHei UI", 8f, System.Drawing.FontStyle.Bold))
                        {
                            System.Drawing.SizeF size = g.MeasureString(label, lf);
                            float lx = x - size.Width / 2;
                            float ph = buy ? ty + 1 : ty - size.Height - 1;
                            System.Drawing.RectangleF bRect = new System.Drawing.RectangleF(lx - 2, ph, size.Width + 4, size.Height);
                            bRect = ResolveLabel(bRect, buy, usedLabels, MT, MT + plotH);
                            usedLabels.Add(bRect);
                            using (System.Drawing.SolidBrush bk = new System.Drawing.SolidBrush(black ? System.Drawing.Color.FromArgb(230, 37, 29, 43) : System.Drawing.Color.FromArgb(246, 250, 244, 255)))
                            using (System.Drawing.Pen bp = new System.Drawing.Pen(col, 1f))
                            using (System.Drawing.SolidBrush clr = new System.Drawing.SolidBrush(col))
                            {
                                g.FillRectangle(bk, bRect.X, bRect.Y, bRect.Width, bRect.Height);
                                g.DrawRectangle(bp, bRect.X, bRect.Y, bRect.Width, bRect.Height);
                                g.DrawString(label, lf, clr, bRect.X + 2, bRect.Y);
                            }
                        }
                    }
                }

                // MACD is drawn only when its array matches the bar count. Values are scaled so
                // the largest absolute value in the window fills half of hh = macdH - MB = 54 px;
                // e.g. with a maximum of 0.4, a value of 0.2 rises 13.5 px above the zero line.
                if (Owner.ShowMacd && r.Macd.Length == total && macdH > 0)
                {
                    int subTop = MT + plotH + 10, hh = macdH - MB;
                    double m = 0;
                    for (int i = start; i < total; i++) m = System.Math.Max(m, System.Math.Abs(r.Macd[i]));
                    if (m <= 0) m = 1;
                    float zero = subTop + hh / 2f;
                    using (System.Drawing.Pen p = new System.Drawing.Pen(black
                        ? System.Drawing.Color.FromArgb(75, 80, 90)
                        : System.Drawing.Color.FromArgb(220, 220, 220)))
                        g.DrawLine(p, ML, zero, ML + plotW, zero);
                    for (int i = start; i < total; i++)
                    {
                        float cx = fx.X(i);
                        float hv = (float)(r.Macd[i] / m * (hh / 2.0));
                        bool us = Owner != null && Owner.ShowUsColor;
                        System.Drawing.Color c = r.Macd[i] >= 0
                            ? (us ? System.Drawing.Color.FromArgb(20, 160, 80) : System.Drawing.Color.FromArgb(200, 40, 40))
                            : (us ? System.Drawing.Color.FromArgb(200, 40, 40) : System.Drawing.Color.FromArgb(20, 160, 80));
                        using (System.Drawing.SolidBrush br = new System.Drawing.SolidBrush(c))
                        { float bw = System.Math.Max(1f, barW * 0.6f); g.FillRectangle(br, cx - bw / 2, System.Math.Min(zero, zero - hv), bw, System.Math.Max(1f, System.Math.Abs(hv))); }
                    }
                    // DIF and DEA share the histogram's scale and zero line through the YMap
                    // lambda.
                    DrawLine(g, r.Dif, start, total, fx, new YMap(v => (float)(zero - v / m * (hh / 2.0))),
                        System.Drawing.Color.FromArgb(230, 150, 20), plotW);
                    DrawLine(g, r.Dea, start, total, fx, new YMap(v => (float)(zero - v / m * (hh / 2.0))),
                        System.Drawing.Color.FromArgb(40, 90, 200), plotW);
                    using (System.Drawing.Font f = new System.Drawing.Font("Microsoft YaHei UI", 7.5f))
                    using (System.Drawing.SolidBrush bhl = new System.Drawing.SolidBrush(black ? System.Drawing.Color.FromArgb(180, 185, 195) : System.Drawing.Color.Gray))
                        g.DrawString("MACD(12,26,9)", f, bhl, ML + 4, subTop - 2);
                }

                // Chip summary box at the top-left: one header line (date, profit ratio, average
                // cost, 90% range) followed by the lines from ChipDist.Diagnose.
                if (Owner.ShowChip && cfg != null && cfg.Valid)
                {
                    double refPrice = cfg.AsOfPrice > 0 ? cfg.AsOfPrice : bars[cfgHover].Close;
                    string[] lines = ChipDist.Diagnose(cfg, refPrice);
                    // When the result carries no date, the date of the bar it was requested for is
                    // shown.
                    DateTime cfgDate = cfg.AsOfTime > DateTime.MinValue ? cfg.AsOfTime : bars[cfgHover].Time;
                    string head = "筹码 " + cfgDate.ToString("MM-dd") + "  获利 " + (cfg.ProfitRatio * 100).ToString("F0") + "%  均本 "
                                  + ChipDist.Fx(cfg.AvgCost) + "  90% " + ChipDist.Fx(cfg.Lo90) + "~" + ChipDist.Fx(cfg.Hi90);
                    using (System.Drawing.Font f1 = new System.Drawing.Font("Microsoft YaHei UI", 8f))
                    using (System.Drawing.Font f2 = new System.Drawing.Font("Microsoft YaHei UI", 8f, System.Drawing.FontStyle.Bold))
                    {
                        float bw = g.MeasureString(head, f1).Width;
                        // The box is as wide as the widest line measured in the font it will use,
                        // since lines with the two emphasised prefixes are bold and wider.
                        foreach (string s in lines) { bool emph = s.StartsWith("位置 ") || s.StartsWith("状态 "); bw = System.Math.Max(bw, g.MeasureString(s, emph ? f2 : f1).Width); }
                        bw += 10;
                        // Height is 19 px for the header, 14 px per diagnosis line and 5 px
                        // padding, matching the 14 px step used when drawing.
                        float ph = 19 + lines.Length * 14 + 5;
                        System.Drawing.RectangleF box = new System.Drawing.RectangleF(ML + 5, MT + 5, bw, ph);
                        using (System.Drawing.SolidBrush bg = new System.Drawing.SolidBrush(black ? System.Drawing.Color.FromArgb(235, 27, 30, 36) : System.Drawing.Color.FromArgb(232, 255, 255, 255)))
                            g.FillRectangle(bg, box);
                        using (System.Drawing.Pen bp = new System.Drawing.Pen(black ? System.Drawing.Color.FromArgb(90, 98, 112) : System.Drawing.Color.FromArgb(190, 190, 190)))
                            g.DrawRectangle(bp, box.X, box.Y, box.Width, box.Height);
                        using (System.Drawing.SolidBrush tb = new System.Drawing.SolidBrush(black ? System.Drawing.Color.FromArgb(225, 228, 235) : System.Drawing.Color.FromArgb(55, 55, 55)))
                        {
                            g.DrawString(head, f1, tb, box.X + 5, box.Y + 3);
                            float ly = box.Y + 18;
                            foreach (string s in lines)
                            {
                                bool emph = s.StartsWith("位置 ") || s.StartsWith("状态 ");
                                g.DrawString(s, emph ? f2 : f1, tb, box.X + 5, ly); ly += 14;
                            }
                        }
                    }
                }

                // The horizontal crosshair appears only while the pointer is inside the price
                // area; the vertical one appears only over a visible bar.
                bool showHoverY = _hoverY >= MT && _hoverY <= MT + plotH;
                using (System.Drawing.Pen dp = new System.Drawing.Pen(black
                    ? System.Drawing.Color.FromArgb(150, 190, 195, 205)
                    : System.Drawing.Color.FromArgb(120, 90, 90, 90)))
                {
                    dp.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                    if (showHoverY) g.DrawLine(dp, ML, _hoverY, ML + plotW, _hoverY);
                    if (_hover >= start && _hover <= visEnd)
                    {
                        float hx = fx.X(_hover);
                        g.DrawLine(dp, hx, MT, hx, MT + plotH);
                    }
                }

                if (showHoverY)
                {
                    // Inverse of FuncY: with hi 12.12, lo 9.88, plotH 500 and the pointer 250 px
                    // below MT, the tag reads 11.00; prices of 100 or more drop the decimals.
                    double price = hi - (hi - lo) * (_hoverY - MT) / plotH;
                    string lab = price >= 100 ? price.ToString("F0") : price.ToString("F2");
                    using (System.Drawing.Font f = new System.Drawing.Font("Microsoft YaHei UI", 8f))
                    using (System.Drawing.SolidBrush bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(60, 60, 60)))
                    using (System.Drawing.SolidBrush tb = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                    {
                        System.Drawing.SizeF lsz = g.MeasureString(lab, f);
                        float x2 = ML + plotW + 2;
                        float y2 = _hoverY - lsz.Height / 2;
                        // The tag is clamped so it stays within the price area's top and bottom
                        // while following the pointer.
                        if (y2 < MT) y2 = MT;
                        if (y2 + lsz.Height > MT + plotH) y2 = MT + plotH - lsz.Height;
                        g.FillRectangle(bg, x2, y2, lsz.Width + 5, lsz.Height);
                        g.DrawString(lab, f, tb, x2 + 2, y2);
                    }
                }

                // The OHLC line for the hovered bar sits near the top, shifted left if needed so
                // it does not run past the right edge.
                if (_hover >= start && _hover <= visEnd)
                {
                    Bar hb = bars[_hover];
                    float hx = fx.X(_hover);
                    string lines2 = string.Format("{0:MM-dd HH:mm}  开{1:F2} 高{2:F2} 低{3:F2} 收{4:F2}",
                        hb.Time, hb.Open, hb.High, hb.Low, hb.Close);
                    using (System.Drawing.Font f = new System.Drawing.Font("Microsoft YaHei UI", 8f))
                    using (System.Drawing.SolidBrush bg = new System.Drawing.SolidBrush(black
                        ? System.Drawing.Color.FromArgb(232, 28, 31, 38) : System.Drawing.Color.FromArgb(230, 245, 245, 245)))
                    using (System.Drawing.SolidBrush fg = new System.Drawing.SolidBrush(black
                        ? System.Drawing.Color.FromArgb(230, 233, 240) : System.Drawing.Color.Black))
                    {
                        System.Drawing.SizeF s = g.MeasureString(lines2, f);
                        float tx = System.Math.Min(hx + 6, ClientSize.Width - s.Width - 8);
                        g.FillRectangle(bg, tx - 3, 10, s.Width + 6, s.Height + 2);
                        g.DrawString(lines2, f, fg, tx, 11);
                    }
                }
            }

            /// <summary>
            /// Searches for a free vertical slot. It first tries the requested position, then
            /// alternates steps of height+8 px, starting away from the price (down for buys, up for
            /// sells) and then the other way, up to 14 steps. Each try is clamped into the limits.
            /// The first candidate that clears every used label wins; otherwise the clamped
            /// original is returned even though it overlaps.
            /// </summary>
            public static System.Drawing.RectangleF ResolveLabel(System.Drawing.RectangleF want, bool buy,
                System.Collections.Generic.List<System.Drawing.RectangleF> used, float topLimit, float bottomLimit)
            {
                float step = want.Height + 8;
                float minY = topLimit;
                float maxY = bottomLimit - want.Height;
                // When the area is shorter than the label, both bounds collapse to the top limit.
                if (maxY < minY) maxY = minY;
                float[] dirs = buy ? new[] { 1f, -1f } : new[] { -1f, 1f };
                for (int k = 0; k <= 14; k++)
                {
                    for (int d = 0; d < 2; d++)
                    {
                        // Step 0 is the unmoved position, so it is tried only once.
                        if (k == 0 && d > 0) continue;
                        float yy = want.Y + dirs[d] * step * k;
                        if (yy < minY) yy = minY;
                        if (yy > maxY) yy = maxY;
                        System.Drawing.RectangleF rc = new System.Drawing.RectangleF(want.X, yy, want.Width, want.Height);
                        if (!LabelHits(rc, used)) return rc;
                    }
                }
                float fy = want.Y;
                if (fy < minY) fy = minY;
                if (fy > maxY) fy = maxY;
                return new System.Drawing.RectangleF(want.X, fy, want.Width, want.Height);
            }

            private static bool LabelHits(System.Drawing.RectangleF rc, System.Collections.Generic.List<System.Drawing.RectangleF> used)
            {
                // Both rectangles are inflated before testing, so labels keep about 20 px apart
                // horizontally and 6 px vertically.
                System.Drawing.RectangleF probe = LabelProbe(rc);
                for (int i = 0; i < used.Count; i++)
                    if (LabelProbe(used[i]).IntersectsWith(probe)) return true;
                return false;
            }

            private static System.Drawing.RectangleF LabelProbe(System.Drawing.RectangleF rc)
            {
                return new System.Drawing.RectangleF(rc.X - 10, rc.Y - 3, rc.Width + 20, rc.Height + 6);
            }

            /// <summary>
            /// Moves a rectangle inside the limits; if it is taller than the range, the bottom
            /// limit decides.
            /// </summary>
            private static System.Drawing.RectangleF ClampLabel(System.Drawing.RectangleF rc, float topLimit, float bottomLimit)
            {
                if (rc.Y < topLimit) rc.Y = topLimit;
                if (rc.Y + rc.Height > bottomLimit) rc.Y = bottomLimit - rc.Height;
                return rc;
            }

            /// <summary>
            /// Polyline over the window for a series aligned with the bars; it needs the series to
            /// cover every bar and at least two visible points, since DrawLines requires two.
            /// </summary>
            private static void DrawLine(System.Drawing.Graphics g, double[] arr, int start, int total, FuncX fx, YMap map, System.Drawing.Color c, int plotW)
            {
                if (arr == null || arr.Length < total || total - start < 2) return;
                System.Drawing.PointF[] pts = new System.Drawing.PointF[total - start];
                for (int i = start; i < total; i++) pts[i - start] = new System.Drawing.PointF(fx.X(i), map(arr[i]));
                using (System.Drawing.Pen pen = new System.Drawing.Pen(c, 1.1f)) { g.DrawLines(pen, pts); }
            }

            /// <summary>
            /// Maps a stroke index to the bar its drawing starts at; an out-of-range index yields
            /// bar 0.
            /// </summary>
            private static int BiStartIndex(ChanResult r, int biIdx)
            {
                if (biIdx < 0 || biIdx >= r.Bis.Count) return 0;
                return StartDrawIndex(r, r.Bis[biIdx]);
            }
            private static int BiEndIndex(ChanResult r, int biIdx)
            {
                if (biIdx < 0 || biIdx >= r.Bis.Count) return 0;
                return r.Bis[biIdx].SrcEnd;
            }

            /// <summary>
            /// Rounds to quarter pixels and packs x into the high 32 bits and y into the low 32;
            /// e.g. (10.1, 20.0) gives qx 40 and qy 80, so points within rounding share a key.
            /// </summary>
            private static long DotKey(float x, float y)
            {
                long qx = (long)System.Math.Round(x * 4.0), qy = (long)System.Math.Round(y * 4.0);
                return ((qx << 32) ^ (qy & 0xFFFFFFFFL));
            }

            /// <summary>
            /// A stroke or segment starts at its starting fractal's bar when StartFx is a valid
            /// index into r.Fxs, otherwise at SrcStart.
            /// </summary>
            private static int StartDrawIndex(ChanResult r, Bi b)
            {
                if (b == null) return 0;
                if (r != null && b.StartFx >= 0 && b.StartFx < r.Fxs.Count) return r.Fxs[b.StartFx].SrcIndex;
                return b.SrcStart;
            }
            private static int DuanStartIndex(ChanResult r, int duanIdx)
            {
                if (duanIdx < 0 || duanIdx >= r.Duans.Count) return 0;
                return StartDrawIndex(r, r.Duans[duanIdx]);
            }
            private static int DuanEndIndex(ChanResult r, int duanIdx)
            {
                if (duanIdx < 0 || duanIdx >= r.Duans.Count) return 0;
                return r.Duans[duanIdx].SrcEnd;
            }

            /// <summary>
            /// Binary search for the last bar whose time is at or before t, assuming bars are in
            /// ascending time order; it returns -1 when t is earlier than every bar, which the
            /// callers' window check then rejects.
            /// </summary>
            private static int BarIndexAt(System.Collections.Generic.List<Bar> bars, DateTime t)
            {
                int lo = 0, hi = bars.Count - 1, ans = -1;
                while (lo <= hi) { int mid = (lo + hi) / 2; if (bars[mid].Time <= t) { ans = mid; lo = mid + 1; } else hi = mid - 1; }
                return ans;
            }

            /// <summary>
            /// Six horizontal grid lines (k = 0..5) labelled from the top price down; prices of 100
            /// or more get two decimals, others three.
            /// </summary>
            private void DrawGrid(System.Drawing.Graphics g, FuncX fx, FuncY fy, System.Collections.Generic.List<Bar> bars, int start, int total, int n, int plotW, int plotH)
            {
                bool black = Owner != null && Owner.ShowBlackBackground;
                using (System.Drawing.Pen sgrid = new System.Drawing.Pen(black
                    ? System.Drawing.Color.FromArgb(43, 47, 56) : System.Drawing.Color.FromArgb(238, 238, 240)))
                using (System.Drawing.Pen axis = new System.Drawing.Pen(black
                    ? System.Drawing.Color.FromArgb(66, 71, 82) : System.Drawing.Color.FromArgb(215, 215, 220)))
                using (System.Drawing.Font tf = new System.Drawing.Font("Microsoft YaHei UI", 7.5f))
                using (System.Drawing.SolidBrush tb = new System.Drawing.SolidBrush(black
                    ? System.Drawing.Color.FromArgb(175, 181, 192) : System.Drawing.Color.FromArgb(110, 110, 110)))
                {
                    for (int k = 0; k <= 5; k++)
                    {
                        float y = MT + plotH * k / 5f;
                        g.DrawLine(sgrid, ML, y, ML + plotW, y);
                        double pv = fy.Max - (fy.Max - fy.Min) * k / 5.0;
                        string pl = pv >= 100 ? pv.ToString("F2") : pv.ToString("F3");
                        g.DrawString(pl, tf, tb, ML + plotW + 4, y - 7);
                    }
                    // Time ticks fall every n/8 bars, at least every bar; midnight times show a
                    // date only, other times show month-day and hour-minute.
                    int stepTick = System.Math.Max(1, n / 8);
                    for (int i = start; i < total; i += stepTick)
                    {
                        float x = fx.X(i);
                        g.DrawLine(axis, x, MT + plotH, x, MT + plotH + 4);
                        string tl = bars[i].Time.ToString(bars[i].Time.Hour == 0 && bars[i].Time.Minute == 0 ? "yy-MM-dd" : "MM-dd HH:mm");
                        System.Drawing.SizeF tsz = g.MeasureString(tl, tf);
                        g.DrawString(tl, tf, tb, x - tsz.Width / 2f, MT + plotH + 5);
                    }
                }
            }

            private delegate float YMap(double v);
        }

        /// <summary>
        /// Releases the two lazily created toolbar fonts after the base disposal and nulls them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                try { if (_fToolBold != null) { _fToolBold.Dispose(); _fToolBold = null; } } catch { }
                try { if (_fToolNorm != null) { _fToolNorm.Dispose(); _fToolNorm = null; } } catch { }
            }
        }

        /// <summary>
        /// Maps a bar index to the centre of its slot: with start 650, bar width 8 and margin 6,
        /// X(650) is 10 and X(651) is 18.
        /// </summary>
        private class FuncX
        {
            private readonly int _start; private readonly float _barW; private readonly int _ml;
            public FuncX(int start, float barW, int ml) { _start = start; _barW = barW; _ml = ml; }
            public float X(int i) { return _ml + (i - _start + 0.5f) * _barW; }
        }
        /// <summary>
        /// Maps price linearly so max lands on the top margin and min on the bottom of the plot; a
        /// flat or inverted range maps every price to the middle.
        /// </summary>
        private class FuncY
        {
            private readonly double _min, _max; private readonly int _mt, _h;
            public FuncY(double min, double max, int mt, int h) { _min = min; _max = max; _mt = mt; _h = h; }
            public double Min { get { return _min; } }
            public double Max { get { return _max; } }
            public float Y(double p)
            {
                if (_max <= _min) return _mt + _h / 2f;
                return (float)(_mt + (_max - p) / (_max - _min) * _h);
            }
        }

        /// <summary>
        /// Opens a chart for an existing watch state; force picks the initial period.
        /// </summary>
        public ChartForm(StockState st, AppConfig cfg, Period? force)
        {
            UiKit.EscClose(this); UiKit.ClampToScreen(this);
            Init(st, cfg, force);
        }
        /// <summary>
        /// Opens a chart from a bare code and name by building a minimal state whose code is
        /// normalised through MarketData.
        /// </summary>
        public ChartForm(string code, string name, AppConfig cfg, Period? force = null)
        {
            UiKit.EscClose(this); UiKit.ClampToScreen(this);
            StockState st = new StockState();
            st.Item = new WatchItem();
            st.Item.Code = MarketData.Normalize(code);
            st.Item.Name = name;
            Init(st, cfg, force);
        }

        /// <summary>
        /// The period defaults to M15 without force, and A-shares show their pure code in the
        /// title. BuildUI must run before LoadPeriod, which uses the toolbar, info label and panel.
        /// US stocks start with the US palette, which only triggers a repaint.
        /// </summary>
        private void Init(StockState st, AppConfig cfg, Period? force)
        {
            _st = st; _cfg = cfg;
            _period = force.HasValue ? force.Value : Period.M15;
            string disp = Instrument.KindOf(st.Item.Code) == MarketKind.AShare ? st.Item.PureCode : st.Item.Code;
            Text = disp + " " + st.Item.Name + " - 缠论结构图";
            Width = 1280; Height = 720;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9);
            Icon = AppIcon.Create();
            BuildUI();
            try { if (Instrument.KindOf(st.Item.Code) == MarketKind.USStock) { _cbUsColor.Checked = true; } }
            catch { }
            LoadPeriod(_period);
        }

        private void BuildUI()
        {
            // Each period button keeps its Period in Tag, which LoadPeriod uses to highlight the
            // active one; clicking drops any count-driven fetch limit before loading.
            _tool = new System.Windows.Forms.ToolStrip(); _tool.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            Period[] ps = { Period.M1, Period.M5, Period.M15, Period.M30, Period.M60, Period.Day, Period.Week };
            foreach (Period p in ps)
            {
                System.Windows.Forms.ToolStripButton b = new System.Windows.Forms.ToolStripButton(Periods.Name(p)); b.Tag = p; b.CheckOnClick = false;
                b.Click += (s, e) => { System.Windows.Forms.ToolStripButton bb = (System.Windows.Forms.ToolStripButton)s; _limitOverride = 0; LoadPeriod((Period)bb.Tag); };
                _tool.Items.Add(b);
            }
            _tool.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _cbBi = new ToolStripCheckBox("笔", true); _cbZs = new ToolStripCheckBox("中枢", true);
            _cbSig = new ToolStripCheckBox("笔买卖", true); _cbLeiBi = new ToolStripCheckBox("笔类2", true);
            _cbFx = new ToolStripCheckBox("分型", false);
            _cbMacd = new ToolStripCheckBox("MACD", true);
            _cbDuan = new ToolStripCheckBox("段", true);
            _cbDuanSig = new ToolStripCheckBox("段买卖", true);
            _cbLeiDuan = new ToolStripCheckBox("段类2", true);
            _cbDuan.ToolTipText = "段：至少 3 笔构成的走势，比笔高一级（用特征序列分型划分）";
            _cbDuanSig.ToolTipText = "段级别的 1/2/3 类买卖点与背驰 —— 和笔级别分开算";
            _cbSig.ToolTipText = "笔级别的 1/2/3 类买卖点与背驰";
            _cbLeiBi.ToolTipText = "笔级别的【类二买 / 类二卖】：一买之后每一次不破前低的回调（第 1 次算二买，第 2 次及以后才是类二买）";
            _cbLeiDuan.ToolTipText = "段级别的【类二买 / 类二卖】—— 判据同笔级，只是拿段序列来算";
            _cbUsColor = new ToolStripCheckBox("美股K线", false);
            _cbUsColor.ToolTipText = "切换美股 K 线图的显示方式：勾上 = 涨用绿、跌用红（美股习惯）。打开美股图会自动勾上";
            // Chip display and dark background start from the saved config, with chip display on
            // when there is no config.
            _cbChip = new ToolStripCheckBox("筹码", _cfg == null || _cfg.ChartShowChip);
            _cbChip.ToolTipText = "筹码分布（成本分布）：把历史成交量按价位堆起来，看所有人的持仓成本。\r\n"
                                + "鼠标十字线停在哪根K线上，就显示那一天的筹码（能看主力一步步怎么换手的）";
            _cbBlack = new ToolStripCheckBox("黑色背景", _cfg != null && _cfg.ChartBlackBackground);
            _cbBlack.ToolTipText = "切换K线画布背景。这个选择会记住，之后打开任何股票都沿用。";
            _cbMa = new ToolStripCheckBox("均线", true);
            _cbMa.ToolTipText = "均线 M5 / M10 / M20 / M108 叠在K线上。\r\nM5×M108 = 5+108选股那两条金叉线；M20 = N字股尾盘低吸看的趋势线。\r\n左上角显示每条线的最新值。勾掉 = 全部隐藏。";
            // Every overlay checkbox only repaints; chip display and dark background are also
            // saved and pushed to other chart windows.
            foreach (ToolStripCheckBox cb in new[] {
                _cbBi, _cbZs, _cbSig, _cbLeiBi, _cbFx, _cbMacd, _cbDuan, _cbDuanSig, _cbLeiDuan, _cbChip, _cbBlack, _cbUsColor, _cbMa })
            {
                cb.CheckedChanged += (s, e) => _panel.Invalidate();
                _tool.Items.Add(cb);
            }
            _cbChip.CheckedChanged += (s, e) => SaveSharedChartOptions();
            _cbBlack.CheckedChanged += (s, e) => SaveSharedChartOptions();

            // —— 显示根数：100 / 150 / 200 / 300 / 500 / 800 / 全部 ——
            _tool.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _tool.Items.Add(new System.Windows.Forms.ToolStripLabel("显示根数"));
            _cbCount = new System.Windows.Forms.ToolStripComboBox();
            _cbCount.Items.AddRange(new object[] { "100", "150", "200", "300", "500", "800", "全部" });
            // The initial 150 matches the fallback VisibleCount returns for unparsable text.
            _cbCount.Text = "150";
            _cbCount.Width = 70;
            // Selection, closing the list and each text edit all call OnCountChanged. While typing
            // 800 it runs for 8, 80 and 800, and only a count large enough for the rule there
            // starts a new fetch.
            _cbCount.SelectedIndexChanged += (s, e) => OnCountChanged();
            _cbCount.DropDownClosed += (s, e) => OnCountChanged();
            _cbCount.TextChanged += (s, e) => OnCountChanged();
            // 手打数字按回车也要生效
            _cbCount.KeyDown += (s, e) =>
            {
                if (e.KeyCode == System.Windows.Forms.Keys.Return)
                {
                    OnCountChanged();
                    // Keeps the Enter key from being passed on once it has been handled.
                    e.SuppressKeyPress = true;
                }
            };
            _cbCount.ToolTipText = "图上画多少根K线（从右往左数）。\r\n可以直接手打数字，比如 800，打完按回车。\r\n★ 要的比手上拉下来的多，会自动去多拉一次。";
            _tool.Items.Add(_cbCount);

            System.Windows.Forms.ToolStripButton rl = new System.Windows.Forms.ToolStripButton("重新加载");
            rl.Click += (s, e) => ForceReload();
            _tool.Items.Add(rl);

            _tool.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            System.Windows.Forms.ToolStripButton ask = new System.Windows.Forms.ToolStripButton("一键AI缠论分析");
            ask.Font = new System.Drawing.Font(_tool.Font, System.Drawing.FontStyle.Bold);
            ask.ForeColor = System.Drawing.Color.FromArgb(0, 88, 168);
            ask.ToolTipText = "按【当前周期】现算一遍：重新取最新K线 → 重跑缠论 → 把结构和数字讲成白话";
            ask.Click += (s, e) => OpenAi();
            _tool.Items.Add(ask);

            // The panel is brought to the front so it is docked last and fills the space left by
            // the bottom info label and the top toolbar.
            _panel = new ChartPanel(); _panel.Dock = System.Windows.Forms.DockStyle.Fill; _panel.Owner = this;
            _info = new System.Windows.Forms.Label(); _info.Dock = System.Windows.Forms.DockStyle.Bottom; _info.Height = 44;
            _info.BackColor = System.Drawing.Color.FromArgb(248, 248, 250);
            _info.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            _info.Padding = new System.Windows.Forms.Padding(6, 3, 6, 3);
            Controls.Add(_panel); Controls.Add(_info); Controls.Add(_tool);
            _panel.BringToFront();
            ApplyChartColors();
        }

        /// <summary>
        /// Writes both shared flags to the config, saves it, and pushes the values to every open
        /// chart window, including this one, which also refreshes its colours.
        /// </summary>
        private void SaveSharedChartOptions()
        {
            if (_syncingChartOptions || _cfg == null) return;
            _cfg.ChartShowChip = _cbChip != null && _cbChip.Checked;
            _cfg.ChartBlackBackground = _cbBlack != null && _cbBlack.Checked;
            _cfg.Save();
            foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
            {
                ChartForm cf = f as ChartForm;
                if (cf != null) cf.ApplySharedChartOptions();
            }
        }

        /// <summary>
        /// Copies the saved flags into this window's checkboxes under the sync guard, so the
        /// resulting CheckedChanged events do not save again, then reapplies colours.
        /// </summary>
        private void ApplySharedChartOptions()
        {
            if (_cfg == null) return;
            _syncingChartOptions = true;
            try
            {
                if (_cbChip != null) _cbChip.Checked = _cfg.ChartShowChip;
                if (_cbBlack != null) _cbBlack.Checked = _cfg.ChartBlackBackground;
            }
            finally { _syncingChartOptions = false; }
            ApplyChartColors();
        }

        /// <summary>
        /// Only the panel and info label colours change here; OnPaint picks its own palette from
        /// ShowBlackBackground.
        /// </summary>
        private void ApplyChartColors()
        {
            bool black = _cbBlack != null && _cbBlack.Checked;
            if (_panel != null)
            {
                _panel.BackColor = black ? System.Drawing.Color.FromArgb(12, 14, 18) : System.Drawing.Color.White;
                _panel.Invalidate();
            }
            if (_info != null)
            {
                _info.BackColor = black ? System.Drawing.Color.FromArgb(25, 28, 34) : System.Drawing.Color.FromArgb(248, 248, 250);
                _info.ForeColor = black ? System.Drawing.Color.FromArgb(225, 228, 234) : System.Drawing.SystemColors.ControlText;
            }
        }

        // ===== 给 AI 面板 和 实盘提醒 取当前视图数据 =====
        public Period CurrentPeriod { get { return _period; } }
        /// <summary>
        /// Result and Bars are replaced together on the UI thread, so readers there see a matching
        /// pair.
        /// </summary>
        public ChanResult Result { get { return _result; } }
        public List<Bar> Bars { get { return _bars; } }
        public bool IsLoading { get { return _loading; } }
        public bool ShowBi { get { return _cbBi.Checked; } }
        public bool ShowZs { get { return _cbZs.Checked; } }
        public bool ShowSig { get { return _cbSig.Checked; } }
        public bool ShowFx { get { return _cbFx.Checked; } }
        public bool ShowMacd { get { return _cbMacd.Checked; } }
        public bool ShowDuan { get { return _cbDuan.Checked; } }
        public bool ShowDuanSig { get { return _cbDuanSig.Checked; } }
        public bool ShowLeiBi { get { return _cbLeiBi != null && _cbLeiBi.Checked; } }
        public bool ShowLeiDuan { get { return _cbLeiDuan != null && _cbLeiDuan.Checked; } }
        public bool ShowChip { get { return _cbChip != null && _cbChip.Checked; } }
        public bool ShowBlackBackground { get { return _cbBlack != null && _cbBlack.Checked; } }
        public bool ShowMa { get { return _cbMa != null && _cbMa.Checked; } }
        public double FloatShares { get { return _floatShares; } }
        public List<Signal> LeiBi { get { return _leiBi; } }
        public List<Signal> LeiDuan { get { return _leiDuan; } }
        public bool ShowUsColor { get { return _cbUsColor.Checked; } }

        /// 当前工具条上填的显示根数。"全部" 返回 int.MaxValue
        public int VisibleCount
        {
            get
            {
                // Commas and spaces are stripped before parsing, so "1,000" gives 1000. Values
                // above 5000 are capped, and zero, negatives or text fall back to 150.
                if (_cbCount.Text == "全部") return int.MaxValue;
                int n;
                string t = _cbCount.Text == null ? "" : _cbCount.Text.Replace(",", "").Replace(" ", "").Trim();
                if (int.TryParse(t, out n) && n > 0)
                {
                    if (n > 5000) n = 5000;
                    return n;
                }
                return 150;
            }
        }

        // 显示根数变了 → 要的比手上的多时按【这个根数】重新取数据 + 重算。
        private void OnCountChanged()
        {
            try
            {
                if (_cbCount == null || _panel == null) return;
                // While a load is running the change is ignored, so a second fetch is not started
                // on top of it.
                if (_loading) return;
                int want = VisibleCount;
                int have = _bars == null ? 0 : _bars.Count;
                // A refetch needs the request to exceed both the bars held and the period's
                // default limit; e.g. with 300 held, a default of 500 and a request of 400 it only
                // repaints, while 800 reloads with a limit of 800.
                int defLim = Periods.DefaultLimit(_period);

                // 显示根数比 手上的 K 线拉下来的还多 → 必须重新去取
                if (want != int.MaxValue && want > have && want > defLim)
                {
                    _limitOverride = want;
                    LoadPeriod(_period, true);
                    return;
                }
                _panel.Invalidate();
                UpdateInfo();
            }
            catch (Exception ex) { ErrLog.Note("ChartForm.OnCountChanged", ex); }
        }

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            // Bumping the ticket makes any running worker and any queued result see itself as
            // stale.
            Interlocked.Increment(ref _loadTicket);
            try
            {
                if (_ai != null && !_ai.IsDisposed) { _ai.Close(); _ai = null; }
            }
            catch { }
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Clears the market-data cache, so the preview stage finds nothing cached, then forces a
        /// load even if one for this period is already running.
        /// </summary>
        private void ForceReload()
        {
            MarketData.ClearCache();
            LoadPeriod(_period, true);
        }

        private void OpenAi()
        {
            try
            {
                // The AI panel needs a computed chart, so it is refused until a load has
                // succeeded.
                if (_result == null || _bars == null)
                {
                    System.Windows.Forms.MessageBox.Show(this,
                        "这个周期还没加载出数据，等图出来再点。\r\n"
                        + "如果图上一直显示【加载失败】，那是数据源的问题，先点【重新加载】。",
                        "天枢量化", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }
                // The first call creates an AI form owned by this window for the current period;
                // later calls retarget the existing one and rerun its analysis.
                if (_ai == null || _ai.IsDisposed)
                {
                    // 显式带上当前周期
                    _ai = new AiForm(_st.Item.Code, _st.Item.Name, _cfg, _period);
                    _ai.Show(this);
                }
                else
                {
                    _ai.SetPeriod(_period);
                    _ai.Activate();
                    _ai.Analyze();
                }
            }
            catch (Exception ex) { ErrLog.Note("ChartForm.OpenAi", ex);
                System.Windows.Forms.MessageBox.Show(this, "打不开分析面板：" + ex.Message, "天枢量化",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); }
        }

        private bool IsCurrentLoad(int ticket)
        {
            // CompareExchange with equal values acts as an atomic read, so the worker sees the
            // latest ticket set on the UI thread.
            return ticket == Interlocked.CompareExchange(ref _loadTicket, 0, 0);
        }

        /// <summary>
        /// Returns null with a reason when there are no bars (MarketData.LastError), fewer than 3
        /// bars, or the engine throws; otherwise it runs the engine with settings from the app
        /// config.
        /// </summary>
        private ChanResult ComputeChart(List<Bar> bars, Period p, out string err)
        {
            err = "";
            if (bars == null) { err = MarketData.LastError; return null; }
            if (bars.Count < 3) { err = "只取到 " + bars.Count + " 根K线"; return null; }
            try
            {
                ChanEngine eng = new ChanEngine { Cfg = _cfg.ToChanConfig() };
                return eng.Compute(bars, _st.Item.Code, Periods.Name(p));
            }
            catch (Exception ex) { err = ex.Message; return null; }
        }

        /// <summary>
        /// Runs on the worker and builds a delegate that applies one result on the UI thread. A
        /// failed preview is ignored. A failed final load keeps the old chart if it is already for
        /// the same period, otherwise it clears it. A success replaces bars, result and daily bars,
        /// recomputes the Lei lists and refreshes the info text.
        /// </summary>
        private void QueueLoadResult(int ticket, Period p, List<Bar> bars, ChanResult r, List<Bar> dayBars,
            double floatShares, bool setFloatShares, string err, bool preview)
        {
            System.Action apply = delegate
            {
                // A stale ticket or a disposed form drops the result before it touches any state.
                if (!IsCurrentLoad(ticket) || IsDisposed || Disposing) return;
                if (r == null)
                {
                    if (preview) return;
                    _loading = false;
                    if (_hasDataPeriod && _dataPeriod == p && _bars != null && _result != null)
                        _info.Text = "实时更新失败：" + (err.Length > 0 ? err : "无数据") + "（当前继续显示本地缓存）";
                    else
                    {
                        _bars = null; _result = null; _dayBars = null;
                        _info.Text = "加载失败：" + (err.Length > 0 ? err : "无数据");
                    }
                    _panel.Invalidate();
                    return;
                }

                if (setFloatShares) { _floatShares = floatShares; _floatSharesLoaded = true; }
                _bars = bars; _result = r; _dataPeriod = p; _hasDataPeriod = true;
                // For daily charts the bars themselves serve as daily bars; otherwise newly
                // fetched daily bars replace the held ones only when non-empty.
                if (p == Period.Day) _dayBars = bars;
                else if (dayBars != null && dayBars.Count > 0) _dayBars = dayBars;
                _chipCache.Clear();
                try
                {
                    string pName = Periods.Name(p);
                    _leiBi = LeiSig.Calc(r.Bis, r.Signals, _st.Item.Code, pName, true, true);
                    _leiDuan = LeiSig.Calc(r.Duans, r.DuanSignals, _st.Item.Code, pName, true, true);
                }
                catch { _leiBi = null; _leiDuan = null; }
                // A preview leaves _loading set, because the fresh fetch is still running, and
                // notes it in the info text.
                if (!preview) _loading = false;
                UpdateInfo();
                if (preview) _info.Text += "\r\n正在后台更新最新数据...";
                _panel.Invalidate();
                // After a final load for a new period, an open AI panel is moved to that period
                // and reruns.
                if (!preview && _ai != null && !_ai.IsDisposed && _ai.CurrentPeriod != p)
                {
                    _ai.SetPeriod(p);
                    _ai.Analyze();
                }
            };
            try
            {
                // BeginInvoke needs a window handle. Init starts a load before the form is shown,
                // so without a handle the delegate runs once from a HandleCreated handler that
                // unsubscribes itself.
                if (IsHandleCreated) BeginInvoke(apply);
                else
                {
                    EventHandler h = null;
                    h = (s2, e2) =>
                    {
                        try { HandleCreated -= h; } catch { }
                        try { apply(); } catch { }
                    };
                    HandleCreated += h;
                }
            }
            catch { }
        }

        private void LoadPeriod(Period p)
        {
            LoadPeriod(p, false);
        }

        private void LoadPeriod(Period p, bool force)
        {
            // A repeat request for the period already loading is ignored unless forced.
            if (!force && _loading && p == _period) return;
            _period = p;
            foreach (System.Windows.Forms.ToolStripItem item in _tool.Items)
            {
                System.Windows.Forms.ToolStripButton b = item as System.Windows.Forms.ToolStripButton;
                if (b != null && b.Tag is Period)
                {
                    bool sel = (Period)b.Tag == p;
                    b.Checked = sel;
                    if (_fToolBold == null) _fToolBold = new System.Drawing.Font(_tool.Font, System.Drawing.FontStyle.Bold);
                    if (_fToolNorm == null) _fToolNorm = new System.Drawing.Font(_tool.Font, System.Drawing.FontStyle.Regular);
                    b.Font = sel ? _fToolBold : _fToolNorm;
                }
            }
            // The new ticket makes every earlier load stale.
            int ticket = Interlocked.Increment(ref _loadTicket);
            int lim = _limitOverride > 0 ? _limitOverride : Periods.DefaultLimit(p);
            // State the worker needs is copied here on the UI thread, since the apply delegate may
            // replace these fields while the worker runs.
            List<Bar> knownDayBars = _dayBars;
            bool floatSharesKnown = _floatSharesLoaded;
            double knownFloatShares = _floatShares;

            _loading = true;
            _info.Text = "正在加载 " + Periods.Name(p) + " 数据..."
                       + (_hasDataPeriod ? "（当前先保留 " + Periods.Name(_dataPeriod) + " 图）" : "");
            _panel.Invalidate();

            // 先用本地缓存出图，再在后台拉新数据，界面不会被挂住。
            new Thread(delegate ()
            {
                // The short pause plus the ticket check means rapid period clicks abandon earlier
                // loads before they fetch anything.
                System.Threading.Thread.Sleep(80);
                if (!IsCurrentLoad(ticket)) return;
                try
                {
                    // First stage: chart the locally cached bars as a preview so something shows
                    // quickly.
                    List<Bar> cachedBars = MarketData.GetCachedKline(_st.Item.Code, p, lim);
                    string cachedErr;
                    ChanResult cached = ComputeChart(cachedBars, p, out cachedErr);
                    if (cached != null && IsCurrentLoad(ticket))
                        QueueLoadResult(ticket, p, cachedBars, cached, knownDayBars, knownFloatShares, false, "", true);
                }
                catch (Exception ex) { ErrLog.Note("ChartForm.CachePreview", ex); }

                List<Bar> bars = null;
                List<Bar> dayBars = knownDayBars;
                ChanResult r = null;
                string err = "";
                double floatShares = knownFloatShares;
                // Float shares are reported back only when this load computed them.
                bool setFloat = !floatSharesKnown;
                try
                {
                    bars = MarketData.GetKline(_st.Item.Code, p, lim);
                    if (!IsCurrentLoad(ticket)) return;

                    if (!floatSharesKnown)
                    {
                        floatShares = 0;
                        if (Instrument.KindOf(_st.Item.Code) == MarketKind.AShare)
                        {
                            try
                            {
                                Quote q = MarketData.GetQuote(_st.Item.Code);
                                // Float shares are estimated as volume * 10000 / turnover rate,
                                // needing a turnover rate above 0.01; e.g. volume 50000 and rate
                                // 2.5 give 200,000,000.
                                if (q != null && q.Valid && q.TurnoverRate > 0.01 && q.Volume > 0)
                                    floatShares = q.Volume * 10000.0 / q.TurnoverRate;
                            }
                            catch { }
                        }
                    }
                    if (!IsCurrentLoad(ticket)) return;
                    // Daily bars for the chip distribution: a daily chart reuses its own bars, and
                    // other periods fetch 800 daily bars when fewer than 3 are held.
                    if (p == Period.Day) dayBars = bars;
                    else if (dayBars == null || dayBars.Count < 3)
                    {
                        // 非日线周期且手上没有日线时，另拉一份日线给筹码用
                        try { dayBars = MarketData.GetKline(_st.Item.Code, Period.Day, 800); }
                        catch { dayBars = null; }
                    }
                    if (!IsCurrentLoad(ticket)) return;
                    r = ComputeChart(bars, p, out err);
                }
                catch (Exception ex) { err = ex.Message; }

                // The final result is queued even on failure so the apply step can report the
                // error and clear _loading.
                if (IsCurrentLoad(ticket))
                    QueueLoadResult(ticket, p, bars, r, dayBars, floatShares, setFloat, err, false);
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns the chip distribution as of the given chart bar, after clamping the index. Daily
        /// bars are used when there are at least 60, otherwise the chart's own bars, and fewer than
        /// 60 yields null. An intraday bar is matched to the last day on or before its date.
        /// </summary>
        public ChipDist.Result GetChip(int barIdx)
        {
            if (_bars == null || _bars.Count == 0) return null;
            if (barIdx < 0) barIdx = 0;
            if (barIdx >= _bars.Count) barIdx = _bars.Count - 1;
            List<Bar> cbars = (_dayBars != null && _dayBars.Count >= 60) ? _dayBars : _bars;
            if (cbars.Count < 60) return null;
            int idx;
            if (object.ReferenceEquals(cbars, _bars))
            {
                idx = barIdx;
            }
            else
            {
                DateTime t = _bars[barIdx].Time.Date;
                int lo = 0, hi = cbars.Count - 1, pos = -1;
                while (lo <= hi) { int mid = (lo + hi) / 2; if (cbars[mid].Time.Date <= t) { pos = mid; lo = mid + 1; } else hi = mid - 1; }
                // A bar dated before the first daily bar has no chip data.
                if (pos < 0) return null;
                idx = pos;
            }
            ChipDist.Result cached;
            if (_chipCache.TryGetValue(idx, out cached)) return cached;
            ChipDist.Result r = ChipDist.CalcAt(cbars, cbars[idx].Close, _floatShares, idx);
            // Once the cache holds more than 300 entries it is emptied rather than trimmed.
            if (_chipCache.Count > 300) _chipCache.Clear();
            _chipCache[idx] = r;
            return r;
        }

        private void UpdateInfo()
        {
            // The info panel has two parts: a header with source, bar count and time range, then
            // the structure summary.
            if (_result == null || _bars == null)
            {
                _info.Text = "无数据";
                return;
            }
            ChanResult r = _result;

            ZhongShu lastZs = r.LastZhongShu();
            Bi lb = r.Bis.Count > 0 ? r.Bis[r.Bis.Count - 1] : null;
            // Takes the newest signal, or null when there are none.
            Signal ls = null; for (int si = r.Signals.Count - 1; si >= 0; si--) { ls = r.Signals[si]; break; }

            // 实际上图上画了多少根
            int shown = VisibleCount;
            // Reports how many bars are actually drawn, clamped to the bars held.
            if (shown == int.MaxValue || shown > _bars.Count) shown = _bars.Count;
            string head = string.Format("{0} {1}  [{2}]   数据源:{3}   已加载 {4} 根{7} ({5:yyyy-MM-dd HH:mm} ~ {6:yyyy-MM-dd HH:mm})\r\n",
                _st.Item.PureCode, _st.Item.Name, Periods.Name(_period), MarketData.SourceOf(_st.Item.Code, _period), _bars.Count, _bars[0].Time, _bars[_bars.Count - 1].Time,
                shown >= _bars.Count ? "" : "（图上画 " + shown + " 根）");
            // Under 15 bars a warning is added.
            if (_bars.Count < 15)
                head += "⚠ 只取到 " + _bars.Count + " 根K线：缠论至少要 15 根才画得出笔/中枢。"
                      + "外盘分钟线会随每天开盘在本机累积；也可以先切 5分 看。\r\n";
            string mid = "";
            if (lastZs != null)
                mid += string.Format("最近中枢: ZD={0:F2}  ZG={1:F2}  DD={2:F2}  GG={3:F2}  ({4}笔{5})   ",
                    lastZs.ZD, lastZs.ZG, lastZs.DD, lastZs.GG, lastZs.BiCount, lastZs.Finished ? "" : " 延伸中");
            mid += string.Format("笔 {0} 个  中枢 {1} 个  信号 {2} 条", r.Bis.Count, r.Zss.Count, r.Signals.Count);
            mid += string.Format("    段 {0} 段  段中枢 {1} 个  段信号 {2} 条", r.Duans.Count, r.DuanZss.Count, r.DuanSignals.Count);
            if (lb != null)
            {
                string power = "";
                // Compares the latest stroke's MACD area with the most recent earlier stroke in
                // the same direction; e.g. 30 against 100 gives 30%, which falls in the under-40
                // bucket. A near-zero earlier area stops the search with no comparison.
                for (int k = r.Bis.Count - 2; k >= 0; k--)
                {
                    if (r.Bis[k].Dir == lb.Dir)
                    {
                        if (r.Bis[k].MacdArea <= 1e-9) break;
                        double pr = lb.MacdArea / r.Bis[k].MacdArea * 100;
                        string dn = lb.Dir > 0 ? "涨" : "跌";
                        string vd = pr < 1 ? "几乎没劲了" : pr < 15 ? dn + "不动了" : pr < 40 ? dn + "势弱了"
                                  : pr < 70 ? dn + "势一般" : pr < 100 ? "跟上一波差不多" : "劲头反而更足";
                        power = string.Format("   这一波劲头是上一波的 {0:F0}%  →  {1}", pr, vd);
                        break;
                    }
                }
                mid += string.Format("\r\n当前笔: {0}  {1:MM-dd HH:mm} {2:F2} → {3:MM-dd HH:mm} {4:F2}  ({5:F2}%){6}{7}",
                    lb.Dir > 0 ? "向上" : "向下", lb.StartTime, lb.StartPrice, lb.EndTime, lb.EndPrice, lb.Pct,
                    lb.Finished ? "" : " 未完成", power);
            }
            if (ls != null)
                mid += string.Format("   最近信号: {0:MM-dd HH:mm} {1} @{2:F2}  {3}", ls.Time, Signal.KindName(ls.Kind), ls.Price, ls.Detail);
            // Adds a warning when fewer than half the period's default bars arrived.
            if (_bars.Count < Periods.DefaultLimit(_period) / 2)
                mid += "\r\n   ⚠ 这个周期只拿到 " + _bars.Count + " 根（该周期默认要 " + Periods.DefaultLimit(_period)
                     + " 根）—— 是数据源给的就这么少，不是显示根数没生效。 分钟线会随每天开盘在本机累积，越用越厚。";
            _info.Text = head + mid;
        }

        // ===================== 子类型 =====================

        private class ToolStripCheckBox : System.Windows.Forms.ToolStripButton
        {
            /// <summary>
            /// Toolbar button that toggles Checked on each click and shows text only, used for
            /// every overlay switch.
            /// </summary>
            public ToolStripCheckBox(string text, bool init)
            {
                Text = text; CheckOnClick = true; Checked = init;
                DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            }
        }
    }
}
