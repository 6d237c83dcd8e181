/*
 * Holds one detected signal for a code and period, with its kind, time and price. Static helpers
 * map SignalKind values to Chinese and short English labels, to buy or sell side, and to a
 * priority number. Key is built from code, period, the kind's integer value and the time to the
 * minute, so Name, Price, Detail, ZsIndex and PowerRatio do not affect it.
 */
using System;

namespace ChanAlert.Core
{
    public class Signal
    {
        public string Code = "";
        public string Name = "";
        public string Period = "";
        public SignalKind Kind;
        public DateTime Time;
        public double Price;
        public string Detail = "";
        public bool Alerted = false;
        public bool IsDuan;

        /// <summary>
        /// 可选字段：记录相关中枢的 zsList 序号，便于展示/复盘。
        /// 不影响 Key。
        /// </summary>
        public int ZsIndex = -1;

        /// <summary>
        /// 力度之比；默认 -1 表示不可用。
        /// </summary>
        public double PowerRatio = -1;

        /// <summary>
        /// 信号唯一键：同一品种+周期+种类+时间 只提醒一次
        /// </summary>
        public string Key
        {
            // The time is formatted only down to minutes, so two signals with the same code,
            // period and kind within the same minute get equal keys even if their seconds differ.
            get { return Code + "|" + Period + "|" + (int)Kind + "|" + Time.ToString("yyyyMMddHHmm"); }
        }

        public static string KindName(SignalKind k)
        {
            switch (k)
            {
                case SignalKind.Buy1: return "一买";
                case SignalKind.Buy2: return "二买";
                case SignalKind.Buy3: return "三买";
                case SignalKind.Sell1: return "一卖";
                case SignalKind.Sell2: return "二卖";
                case SignalKind.Sell3: return "三卖";
                case SignalKind.BottomDiv: return "底背驰";
                case SignalKind.TopDiv: return "顶背驰";
                case SignalKind.LeiBuy2: return "类二买";
                case SignalKind.LeiSell2: return "类二卖";
                // A kind without a case returns "-" here, but an empty string from KindNameEn.
                default: return "-";
            }
        }

        public static string KindNameEn(SignalKind k)
        {
            switch (k)
            {
                case SignalKind.Buy1: return "B1";
                case SignalKind.Buy2: return "B2";
                case SignalKind.Buy3: return "B3";
                case SignalKind.Sell1: return "S1";
                case SignalKind.Sell2: return "S2";
                case SignalKind.Sell3: return "S3";
                case SignalKind.BottomDiv: return "BD";
                case SignalKind.TopDiv: return "TD";
                case SignalKind.LeiBuy2: return "LB2";
                case SignalKind.LeiSell2: return "LS2";
                default: return "";
            }
        }

        /// <summary>
        /// IsSell and IsBuy each list five kinds; a kind in neither list makes both return false.
        /// </summary>
        public static bool IsSell(SignalKind k)
        {
            return k == SignalKind.Sell1 || k == SignalKind.Sell2 || k == SignalKind.Sell3
                || k == SignalKind.TopDiv || k == SignalKind.LeiSell2;
        }

        public static bool IsBuy(SignalKind k)
        {
            return k == SignalKind.Buy1 || k == SignalKind.Buy2 || k == SignalKind.Buy3
                || k == SignalKind.BottomDiv || k == SignalKind.LeiBuy2;
        }

        /// <summary>
        /// Returns 1 to 9 for the listed kinds, with each buy level numbered just before its
        /// matching sell level. LeiSell2 has no case, so it falls to the default 99 along with any
        /// unlisted kind.
        /// </summary>
        public static int Priority(SignalKind k)
        {
            switch (k)
            {
                case SignalKind.Buy1: return 1;
                case SignalKind.Sell1: return 2;
                case SignalKind.Buy2: return 3;
                case SignalKind.Sell2: return 4;
                case SignalKind.Buy3: return 5;
                case SignalKind.Sell3: return 6;
                case SignalKind.BottomDiv: return 7;
                case SignalKind.TopDiv: return 8;
                case SignalKind.LeiBuy2: return 9;
                default: return 99;
            }
        }
    }
}
