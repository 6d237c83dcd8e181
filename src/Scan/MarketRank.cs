/*
 * Fetches A-share quote pages from a public quote service and turns the JSON into MktRow objects.
 * It also condenses a full market list into breadth counts and a 0–100 mood score. FetchAll and
 * FetchTopByChange call FetchPage page by page, sorted by percent change descending, and stop at
 * the first empty page. ComputeMood reads the rows, and MktRow.LimitPct supplies the price-limit
 * percentage it uses to count limit-up and limit-down stocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 全市场行情中的一行（新浪 HQNodeData 全 A），每批 100 只。
    /// </summary>
    public class MktRow
    {
        public string Code = "";
        public string Name = "";
        public double Price, PreClose, ChangePct;
        public double Volume, Amount, Turnover;
        public double FloatCap, TotalCap;
        public double High, Low, Open;
        public DateTime Time;

        /// <summary>
        /// A row counts as limit-up when its change is within 0.15 points of its limit; for example
        /// 19.7 on a 19.8 board reaches 19.65.
        /// </summary>
        public bool IsLimitUp
        {
            get
            {
                double pct = LimitPct(Code, Name);
                return ChangePct >= pct - 0.15; // 贴近涨停板
            }
        }

        public static double LimitPct(string code, string name)
        {
            // The ST check comes first, so an ST name gets 4.9 whatever its board.
            if (!string.IsNullOrEmpty(name) && name.IndexOf("ST", StringComparison.OrdinalIgnoreCase) >= 0) return 4.9;
            // Drops a two-letter market prefix from 8-character codes, so sz300750 is matched as
            // 300750 and returns 19.8.
            string p = code.Length >= 8 ? code.Substring(2) : code;
            if (code.StartsWith("bj")) return 29.5;
            if (p.StartsWith("300") || p.StartsWith("301") || p.StartsWith("688") || p.StartsWith("689")) return 19.8;
            return 9.8;
        }
    }

    public class MarketMood
    {
        public int Total, Up, Down, Flat, LimitUp, LimitDown;
        public int Up5, Down5; // 涨跌5%以上家数
        public double AvgChange;
        public double TotalAmount; // 亿元
        public DateTime Date = DateTime.MinValue;

        /// <summary>
        /// 市场情绪分: 综合涨家占比 + 涨停/跌停数 + 涨跌5%以上家数, 0~100。
        /// </summary>
        public double Score
        {
            get
            {
                // An empty market scores a neutral 50.
                if (Total == 0) return 50;
                double s = 0;
                // Example: 5000 stocks with 3000 up gives 24; 50 limit-ups add 30 (capped); 5
                // limit-downs take off 10; 200 stocks up 5% add 15 (capped); 20 stocks down 5%
                // take off 5. The total is 54, which is neutral.
                s += 40.0 * Up / Total;           // 涨家占比 40 分
                s += Math.Min(30, LimitUp * 1.2);  // 涨停家数 30 分(25家=30)
                s -= Math.Min(25, LimitDown * 2);  // 跌停扣 25 分
                s += Math.Min(15, Up5 * 0.25);    // 赚钱效应 15 分
                s -= Math.Min(15, Down5 * 0.25);  // 亏钱效应扣 15 分
                if (s < 0) s = 0; if (s > 100) s = 100;
                return s;
            }
        }

        public string MoodText
        {
            get
            {
                double s = Score;
                if (s >= 75) return "强势(情绪高潮)";
                if (s >= 60) return "偏强";
                if (s >= 45) return "中性";
                if (s >= 30) return "偏弱";
                return "冰点(情绪低点)";
            }
        }
    }

    public static class MarketRank
    {
        public const int TotalStocks = 5561;

        /// <summary>拉一页 HQNodeData (新浪), 返回解析过的行。</summary>
        public static List<MktRow> FetchPage(int page, int num, string sort, bool asc)
        {
            // Query string sets page, page size, sort field and direction; the rest of the address
            // is fixed.
            string url = "https://vip.stock.finance.sina.com.cn/quotes_service/api/json_v2.php/Market_Center.getHQNodeData?page=" + page
                + "&num=" + num + "&sort=" + sort + "&asc=" + (asc ? "1" : "0") + "&node=hs_a&symbol=&_s_r_a=page";
            string json = MarketData.HttpGet(url, "https://finance.sina.com.cn/");
            Js arr = Js.Parse(json);
            List<MktRow> rows = new List<MktRow>();
            // A response that is not a JSON array gives an empty list, which callers treat as the
            // end of the data.
            if (!arr.IsArr) return rows;

            for (int i = 0; i < arr.Count; i++)
            {
                Js item = arr[i];
                MktRow r = new MktRow();
                string raw = item["symbol"].AsString();
                // Prefers the symbol field and falls back to the code field; rows whose normalized
                // code is shorter than 8 characters are skipped.
                r.Code = MarketData.Normalize(raw.Length > 0 ? raw : item["code"].AsString());
                if (r.Code.Length < 8) continue;
                r.Name = item["name"].AsString();
                r.Price = item["trade"].AsDouble();
                r.PreClose = item["settlement"].AsDouble();
                r.ChangePct = item["changepercent"].AsDouble();
                r.Open = item["open"].AsDouble();
                r.High = item["high"].AsDouble();
                r.Low = item["low"].AsDouble();
                r.Volume = item["volume"].AsDouble();
                r.Amount = item["amount"].AsDouble();
                r.Turnover = item["turnoverratio"].AsDouble();
                r.FloatCap = item["nmc"].AsDouble() * 10000;  // 新浪: 万元 -> 元
                r.TotalCap = item["mktcap"].AsDouble() * 10000;
                rows.Add(r);
            }
            return rows;
        }

        /// <summary>全市场拉涨跌幅排名头 n 只。</summary>
        public static List<MktRow> FetchTopByChange(int n)
        {
            List<MktRow> all = new List<MktRow>();
            // Rounds up to whole pages of 100; for example n = 250 needs 3 pages.
            int pages = (n + 99) / 100;
            for (int p = 1; p <= pages; p++)
            {
                // Unlike FetchAll, a fetch exception here is not caught and goes to the caller.
                List<MktRow> rows = FetchPage(p, 100, "changepercent", false);
                if (rows.Count == 0) break;
                all.AddRange(rows);
            }
            return all;
        }

        /// <summary>全市场按页全拉 (默认 56 页, 每页 100 只); 用于情绪 + 涨跌排名。失败会停在已拿到的。</summary>
        public static List<MktRow> FetchAll(int pages, Action<int> progress)
        {
            List<MktRow> all = new List<MktRow>();
            // A page count of 0 or less means 56 pages.
            int P = pages > 0 ? pages : 56;
            for (int p = 1; p <= P; p++)
            {
                // Reports the 1-based page number before that page is requested.
                if (progress != null) progress(p);
                List<MktRow> rows;
                try { rows = FetchPage(p, 100, "changepercent", false); }
                catch { break; } // 限流/网络瞬断: 保留已拿到的
                if (rows.Count == 0) break;
                all.AddRange(rows);
            }
            return all;
        }

        /// <summary>
        /// 计算全市场情绪 (涨跌家数 + 涨跌停数 + 平均涨跌幅 + 成交额)。
        /// all = 全市场已拿到的行。
        /// </summary>
        public static MarketMood ComputeMood(List<MktRow> all)
        {
            MarketMood mood = new MarketMood();
            mood.Total = all.Count;
            double sum = 0;
            foreach (MktRow r in all)
            {
                sum += r.ChangePct;
                // Changes within ±0.01 count as flat.
                if (r.ChangePct > 0.01) mood.Up++;
                else if (r.ChangePct < -0.01) mood.Down++;
                else mood.Flat++;
                if (r.IsLimitUp) mood.LimitUp++;
                double limit = LimitPctLimit(r);
                // Limit-down uses the same limit mirrored: on a 9.8 board any change at or below
                // −9.65 counts.
                if (r.ChangePct <= -limit + 0.15) mood.LimitDown++;
                if (r.ChangePct >= 5) mood.Up5++;
                if (r.ChangePct <= -5) mood.Down5++;
                mood.TotalAmount += r.Amount;
            }
            if (all.Count > 0) mood.AvgChange = sum / all.Count;
            // Converts the summed amount into units of 100 million, the unit noted on TotalAmount.
            mood.TotalAmount = mood.TotalAmount / 100000000.0;
            mood.Date = DateTime.Now;
            return mood;
        }
        private static double LimitPctLimit(MktRow r)
        {
            return MktRow.LimitPct(r.Code, r.Name);
        }
    }
}
