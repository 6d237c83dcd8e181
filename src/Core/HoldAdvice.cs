using System;
using System.Collections.Generic;
using System.Text;

namespace ChanAlert.Core
{
    /// <summary>
    /// 持仓建议：把一个周期的缠论结构翻译成「手里有这只票的人该怎么做」。
    /// 五项打分（最近信号 3、中枢位置 2、段方向 2、当前笔 1.5、MACD 1.5），
    /// 归一化后分四档：0 继续持有 · 1 持有观察 · 2 减仓防守 · 3 逢高离场。
    /// </summary>
    public class HoldAdvice
    {
        public string Title = "";
        public string OneLine = "";
        public int Level = -1;
        public double Score, MaxScore, Norm;
        public string Stage = "";
        public double Resist, Support;      // 现价上方最近的压力 / 下方最近的支撑，0 = 没有
        public string Action = "";
        private readonly List<string> _why = new List<string>();

        private static readonly string[] Titles = { "继续持有", "持有观察", "减仓防守", "逢高离场" };

        public static HoldAdvice Build(ChanResult r, List<Bar> bars, string periodName)
        {
            HoldAdvice a = new HoldAdvice();
            if (r == null || bars == null || bars.Count == 0)
            {
                a.Title = "数据不足"; a.OneLine = "没有 K 线，给不出建议。";
                return a;
            }
            double price = bars[bars.Count - 1].Close;

            Signal s = r.LastSignal();
            a.MaxScore += 3;
            if (s != null)
            {
                int i = r.IndexOfBar(s.Time);
                int ago = i < 0 ? int.MaxValue : r.Bars.Count - 1 - i;
                double w = ago <= 5 ? 1 : ago <= 20 ? 0.5 : 0;
                double v = (Signal.IsBuy(s.Kind) ? 3 : -3) * w;
                a.Add(v, string.Format("最近信号 {0}（{1} 根K线前）{2}", Signal.KindName(s.Kind),
                    ago, w == 0 ? "，已经太老，不计分" : ""));
            }
            else a._why.Add("最近没有买卖点信号");

            ZhongShu z = r.LastZhongShu();
            a.MaxScore += 2;
            string pos = "还没有中枢";
            if (z != null)
            {
                if (price > z.ZG) { pos = "中枢上方"; a.Add(2, string.Format("现价在中枢上沿 {0:F3} 之上", z.ZG)); }
                else if (price < z.ZD) { pos = "跌破中枢"; a.Add(-2, string.Format("现价在中枢下沿 {0:F3} 之下", z.ZD)); }
                else
                {
                    bool upper = price >= (z.ZG + z.ZD) / 2;
                    pos = "中枢内震荡";
                    a.Add(upper ? 0.5 : -0.5, "现价在中枢区间的" + (upper ? "上半部" : "下半部"));
                }
            }

            Bi d = r.LastDuan();
            a.MaxScore += 2;
            if (d != null) a.Add(d.Dir > 0 ? 2 : -2, "最后一段" + (d.Dir > 0 ? "向上" : "向下") + (d.Finished ? "（已走完）" : "（还在走）"));

            Bi b = r.Bis.Count > 0 ? r.Bis[r.Bis.Count - 1] : null;
            a.MaxScore += 1.5;
            if (b != null) a.Add(b.Dir > 0 ? 1.5 : -1.5, "当前笔" + (b.Dir > 0 ? "向上" : "向下"));

            int n = r.Dif.Length;
            a.MaxScore += 1.5;
            if (n > 0)
            {
                double dif = r.Dif[n - 1], dea = r.Dea[n - 1];
                a.Add((dif > dea ? 0.75 : -0.75) + (dif > 0 ? 0.75 : -0.75),
                    "MACD " + (dif > dea ? "DIF 在 DEA 上方" : "DIF 在 DEA 下方") + (dif > 0 ? "、零轴上" : "、零轴下"));
            }

            a.Norm = a.Score / a.MaxScore;
            a.Level = a.Norm >= 0.4 ? 0 : a.Norm >= 0 ? 1 : a.Norm >= -0.4 ? 2 : 3;
            a.Title = Titles[a.Level];
            a.Stage = (d == null ? "" : (d.Dir > 0 ? "向上段" : "向下段") + " · ") + pos
                    + (b == null ? "" : " · " + (b.Dir > 0 ? "向上笔" : "向下笔") + (b.Finished ? "" : "进行中"));
            a.FindLevels(r, price);
            string sup = a.Support > 0 ? a.Support.ToString("F3") : "最近的笔低点";
            string res = a.Resist > 0 ? a.Resist.ToString("F3") : "最近的笔高点";
            switch (a.Level)
            {
                case 0: a.Action = "拿着不动；收盘跌破 " + sup + " 再考虑减仓。"; break;
                case 1: a.Action = "持有观察，先不加仓；收盘跌破 " + sup + " 先减 1/3。"; break;
                case 2: a.Action = "先减 1/3；重新站上 " + res + " 再把减掉的接回来。"; break;
                default: a.Action = "反抽到 " + res + " 附近逢高退出，只留观察仓。"; break;
            }
            a.OneLine = string.Format("{0}，{1}打分 {2:+0.0;-0.0;0} / {3:F1}", a.Stage, periodName, a.Score, a.MaxScore);
            return a;
        }

        private void Add(double v, string why)
        {
            Score += v;
            _why.Add(why + (v == 0 ? "" : string.Format("（{0:+0.0;-0.0}）", v)));
        }

        // 压力 / 支撑：最近笔中枢和段中枢的边、最近几笔的端点里，离现价最近的上下两个价
        private void FindLevels(ChanResult r, double price)
        {
            List<double> lv = new List<double>();
            ZhongShu z = r.LastZhongShu();
            if (z != null) lv.AddRange(new double[] { z.ZG, z.ZD, z.GG, z.DD });
            ZhongShu dz = r.LastDuanZhongShu();
            if (dz != null) lv.AddRange(new double[] { dz.ZG, dz.ZD });
            for (int i = Math.Max(0, r.Bis.Count - 4); i < r.Bis.Count; i++)
                if (r.Bis[i].Finished) lv.Add(r.Bis[i].EndPrice);
            foreach (double p in lv)
            {
                if (p > price && (Resist <= 0 || p < Resist)) Resist = p;
                if (p < price && p > Support) Support = p;
            }
        }

        public string FullText(string periodName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("【持仓建议 · {0}】\r\n", periodName);
            sb.AppendFormat("  结论：{0} —— {1}\r\n", Title, OneLine);
            if (Level < 0) return sb.ToString();
            sb.AppendFormat("  上方压力 {0} / 下方支撑 {1}\r\n",
                Resist > 0 ? Resist.ToString("F3") : "—", Support > 0 ? Support.ToString("F3") : "—");
            sb.AppendFormat("  怎么做：{0}\r\n", Action);
            sb.Append("  打分依据：\r\n");
            foreach (string w in _why) sb.Append("    · ").Append(w).Append("\r\n");
            sb.Append("  （只按这一个周期的缠论结构打分，换个周期结论可能不同；不预测涨跌。）");
            return sb.ToString();
        }
    }
}
