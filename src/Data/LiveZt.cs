/*
 * Holds one live limit-up stock entry and formats it as code, month-day, percent with two
 * decimals, and board count.
 */
using System;

namespace ChanAlert.Data
{
    // 实盘涨停池的一条记录
    public class LiveZt
    {
        public string Code = "";
        public DateTime Date;
        public double Close;
        public double Pct;
        public int Boards = 1;
        public override string ToString()
        {
            return string.Format("{0} {1:MM-dd} {2:F2}% {3}板", Code, Date, Pct, Boards);
        }
    }
}
