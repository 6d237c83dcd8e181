/*
 * Collapses a time-ordered list of daily bars into weekly or monthly bars, and offers helpers to
 * take the last n bars and repair inconsistent OHLC values. ToWeekly groups bars by the ISO week
 * and ISO year from IsoWeek, while ToMonthly groups by calendar year and month. Each group opens
 * with a fresh Bar copy that later bars in the same group fold into. Only neighbouring bars merge,
 * so the input must be sorted by time.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    /// <summary>
    /// Bar aggregation and viewing helpers.
    /// Aggregated bars are new objects; the daily bars are never mutated.
    /// </summary>
    public static class Aggregate
    {
        #region Internal: aggregation

        /// <summary>
        /// Moves back to the Monday of the week, treating Sunday as day 7, then takes the Thursday
        /// three days later, whose year is the ISO year. A Thursday on day-of-year 10 gives (10 -
        /// 1) / 7 + 1 = 2.
        /// </summary>
        private static int IsoWeek(DateTime d, out int isoYear)
        {
            int dow = (int)d.DayOfWeek;
            if (dow == 0) dow = 7;
            DateTime iso = d.AddDays(1 - dow);
            DateTime thu = iso.AddDays(3);
            isoYear = thu.Year;
            int yearDay = thu.DayOfYear;
            return (yearDay - 1) / 7 + 1;
        }

        #endregion

        #region Aggregation

        public static List<Bar> ToWeekly(List<Bar> daily)
        {
            List<Bar> outp = new List<Bar>();
            if (daily == null || daily.Count == 0) return outp;
            Bar cur = null;
            int curWk = -1, curYr = -1;
            foreach (Bar b in daily)
            {
                int wy;
                int wk = IsoWeek(b.Time, out wy);
                // The year is compared as well, because the same week number recurs every year.
                if (cur == null || wk != curWk || wy != curYr)
                {
                    if (cur != null) outp.Add(cur);
                    // Copies the first bar of the group so that later merges never change the
                    // caller's bar.
                    cur = new Bar(b.Time, b.Open, b.High, b.Low, b.Close, b.Volume, b.Amount);
                    curWk = wk; curYr = wy;
                }
                else
                {
                    if (b.High > cur.High) cur.High = b.High;
                    if (b.Low < cur.Low) cur.Low = b.Low;
                    cur.Close = b.Close;
                    cur.Volume += b.Volume;
                    cur.Amount += b.Amount;
                    // Stamps the aggregate with the date of the latest bar merged into it.
                    cur.Time = b.Time;
                }
            }
            if (cur != null) outp.Add(cur);
            return outp;
        }

        public static List<Bar> ToMonthly(List<Bar> daily)
        {
            List<Bar> outp = new List<Bar>();
            if (daily == null || daily.Count == 0) return outp;
            Bar cur = null;
            int curYr = -1, curMo = -1;
            foreach (Bar b in daily)
            {
                if (cur == null || b.Time.Year != curYr || b.Time.Month != curMo)
                {
                    if (cur != null) outp.Add(cur);
                    cur = new Bar(b.Time, b.Open, b.High, b.Low, b.Close, b.Volume, b.Amount);
                    curYr = b.Time.Year;
                    curMo = b.Time.Month;
                }
                else
                {
                    if (b.High > cur.High) cur.High = b.High;
                    if (b.Low < cur.Low) cur.Low = b.Low;
                    cur.Close = b.Close;
                    cur.Volume += b.Volume;
                    cur.Amount += b.Amount;
                    cur.Time = b.Time;
                }
            }
            if (cur != null) outp.Add(cur);
            return outp;
        }

        #endregion

        #region View helpers

        public static List<Bar> Tail(List<Bar> bars, int n)
        {
            if (bars == null) return null;
            // Returns the caller's own list instance here, not a copy.
            if (n <= 0 || bars.Count <= n) return bars;
            return bars.GetRange(bars.Count - n, n);
        }

        /// <summary>
        /// Swaps an inverted high and low, then widens them to contain open and close: O=10, C=12,
        /// H=11, L=9 becomes H=12.
        /// </summary>
        public static void FixOhlc(Bar b)
        {
            if (b == null) return;
            if (b.High < b.Low) { double t = b.High; b.High = b.Low; b.Low = t; }
            double hi = Math.Max(b.Open, b.Close);
            double lo = Math.Min(b.Open, b.Close);
            if (b.High < hi) b.High = hi;
            if (b.Low > lo) b.Low = lo;
        }

        #endregion
    }
}
