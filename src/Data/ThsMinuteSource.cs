/*
 * Fetches one day of one-minute price data over HTTP and turns it into bars of 1, 5, 15, 30 or 60
 * minutes. Fetch drives it: it checks the cooldown, downloads the body, reads the date and data
 * fields with Field, parses rows with ParseMinutes, then either trims after the 15:00 close or
 * merges minutes through Agglutinate and BucketKey. The fields _failStreak and _coolUntil are
 * static, so every instance and thread shares one failure count and one cooldown window under _lk.
 * NoteFail is called on download and parse failures, and a success resets the count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// [V3.156 用户贴的线上源 + 用户 10 个标的代码实测] 同花顺分时（通达信 7709 在线上也拉不动的本机专属源）
    ///   端点：https://d.10jqka.com.cn/v6/time/<code>/last.js
    ///   返回（实测，{"603618":{"1":{"date":"20250716", "data":"0930,15.43,850,1291.90,EpwBxEClgp8=;0931,...", "time":"09:30"}}});
    ///   data 用 ';' 分条，每条 "HHMM,price,volume(手),turnover(元),base64"，沪指样本实测开盘 09:30~09:35 价 3851.49→3843.27，升降速度≈腾讯分钟线 —— 够用。
    ///
    /// [C# 5 / .NET 4 关键约束]
    ///   1. 编码：默认 UTF-8（原文是 UTF-8 JSON）
    ///   2. Referer=https://stockpage.10jqka.com.cn/，否则 403（实测）
    ///   3. cookie 1~5 分钟轮换（前端 pageArgs.hexin-v），实测单次不带 cookie 拿到了数据；保险兜底是切下一条源
    /// </summary>
    public class ThsMinuteSource : IKlineSource
    {
        /// <summary>
        /// Guards _failStreak and _coolUntil, which all instances share.
        /// </summary>
        private static readonly object _lk = new object();
        private static int _failStreak = 0;
        private static DateTime _coolUntil = DateTime.MinValue;
        /// <summary>
        /// Three NoteFail calls in a row start a 60-second pause.
        /// </summary>
        private const int FailLimit = 3;
        private const int CoolSeconds = 60;

        public string Name { get { return "同花顺分时"; } }

        public bool Available
        {
            // Reports false while a cooldown is running, so callers can skip this source before
            // calling Fetch.
            get { lock (_lk) { return DateTime.Now >= _coolUntil; } }
        }

        /// <summary>只做这几个周期：1 分钟原样用、5/15/30/60 分钟由 1 分钟合成。日/周/月全不做。</summary>
        public bool Supports(Period p) { return p == Period.M1 || p == Period.M5 || p == Period.M15 || p == Period.M30 || p == Period.M60; }

        internal static int PeriodMinutes(Period p)
        {
            switch (p)
            {
                case Period.M1: return 1;
                case Period.M5: return 5;
                case Period.M15: return 15;
                case Period.M30: return 30;
                case Period.M60: return 60;
                // Only reached for periods that Supports rejects, and Fetch returns before calling
                // this for those.
                default: return 5;    // 永不到达（Supports 已先挡住）
            }
        }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            if (!Supports(p)) { err = "同花顺分时不做这个周期"; return null; }

            lock (_lk)
            {
                // Only the cooldown check is locked; the download runs outside the lock, so
                // concurrent calls can still fetch at the same time.
                if (DateTime.Now < _coolUntil) { err = "同花顺分时暂时歇一会儿（刚连不上，会自动重试）"; return null; }
            }

            string ths = ThsSource.ToThsCode(marketCode);
            // An empty converted code means the market is not one this source handles; this is not
            // counted as a failure.
            if (ths.Length == 0) { err = "同花顺分时只认沪深京代码"; return null; }

            // 用户实测 URL（10 个标的均验证）
            string url = "https://d.10jqka.com.cn/v6/time/" + ths + "/last.js";
            string body;
            // The second argument is the referer page; the class notes say requests without it are
            // refused with 403.
            try { body = MarketData.HttpGet(url, "https://stockpage.10jqka.com.cn/"); }
            catch (Exception ex) { NoteFail(); err = "同花顺分时取数失败: " + ex.Message; return null; }

            // A quick check that the body contains a "data" key at all, before any field is
            // parsed.
            if (string.IsNullOrEmpty(body) || body.IndexOf("\"data\"") < 0)
            { NoteFail(); err = "同花顺分时返回内容不含 data"; return null; }

            // ---------------- 解析外层字段 date / data ----------------
            string dateStr = Field(body, "date");
            DateTime tradingDay;
            // A missing or malformed date counts toward the cooldown, just like a failed download.
            if (!TryParseYmd(dateStr, out tradingDay))
            { NoteFail(); err = "同花顺分时没给 date 字段"; return null; }

            // 用户实测（A 股当前最常用情形）：周六/周日取数，返回【上一个交易日】数据 ——
            // 这是正常行为，不能算「是当天数据」判否。
            // 判定：tradingDay 落在 [今天-3 天, 今天] 区间都算「这个交易日」（3 天容忍长假：例如周一早 9:31 取 周五末 的最后一根）。
            DateTime today = DateTime.Now.Date;
            // A trading day more than three days old is rejected without NoteFail, because that is
            // a normal answer rather than a broken source.
            if (tradingDay.Date < today.AddDays(-3))
            { err = "同花顺分时只给当天(" + tradingDay.ToString("MM-dd") + ")，历史分钟线交给腾讯"; return null; }

            string data = Field(body, "data");
            if (string.IsNullOrEmpty(data)) { NoteFail(); err = "同花顺分时 data 为空"; return null; }

            // All minutes are stamped on the trading day from the date field, not on today's date.
            List<Bar> mins = ParseMinutes(data, tradingDay);
            if (mins.Count == 0) { NoteFail(); err = "同花顺分时没解析出任何一分钟"; return null; }

            // 场内残留保险：最后一根的时间戳比现在还晚 2 分钟以上 = 拉到的是【上一个交易日】的曲线，直接拒收并提示。
            DateTime lastMin = mins[mins.Count - 1].Time;
            // A last minute more than two minutes in the future means the curve belongs to an
            // earlier day; this is also refused without counting as a failure.
            if (lastMin > DateTime.Now.AddMinutes(2))
            { err = "同花顺分时给的是【上一个交易日的曲线】（最后一根 " + lastMin.ToString("HH:mm") + " 比现在还晚）—— 不采用，换下一条源"; return null; }

            // ---------------- 按目标周期合成 K 线 ----------------
            int period = PeriodMinutes(p);
            List<Bar> bars;
            // A one-minute request is only trimmed to 15:00 and never goes through bucketing, so
            // its bars keep the raw minute times.
            if (period <= 1) bars = TrimAfterClose(mins);
            else bars = Agglutinate(mins, period);

            int keep = limit > 0 ? limit : 240;
            // Drops the oldest bars so that the newest keep bars remain; a limit of zero or less
            // keeps 240, which is one full session of minutes.
            if (bars.Count > keep) bars.RemoveRange(0, bars.Count - keep);

            // Only a fully successful fetch clears the failure streak.
            lock (_lk) _failStreak = 0;
            return bars;
        }

        // ---------------- 解析辅助 ----------------

        /// <summary>浅扫描抽 "key":"value" 单值（+ "value" 数字向容错）。不抽 "data":{...} 这种嵌套 —— 嵌套 data 已由 ParseMinutes 直接处理 ';' 分条格式</summary>
        private static string Field(string body, string key)
        {
            try
            {
                // Matches the first occurrence of the quoted key followed by a colon. A key nested
                // deeper that appears earlier in the body would win.
                string pat = "\"" + key + "\":";
                int i = body.IndexOf(pat);
                if (i < 0) return "";
                i += pat.Length;
                if (i < body.Length && body[i] == '"')
                {
                    i++;
                    StringBuilder sb = new StringBuilder();
                    for (int k = i; k < body.Length; k++)
                    {
                        char c = body[k];
                        if (c == '\\' && k + 1 < body.Length) { k++; sb.Append(body[k]); continue; }
                        if (c == '"') break;
                        sb.Append(c);
                    }
                    return sb.ToString();
                }
                // 数字 / literal：到 ',' 或 '}' 停
                int end = body.IndexOfAny(new char[] { ',', '}' }, i);
                if (end < 0) end = body.Length;
                return body.Substring(i, end - i).Trim();
            }
            catch { return ""; }
        }

        /// <summary>支持 "20250716"（Y-M-D 紧贴）写法。</summary>
        private static bool TryParseYmd(string s, out DateTime d)
        {
            d = DateTime.MinValue;
            if (string.IsNullOrEmpty(s)) return false;
            if (s.Length < 8) return false;
            int y, m, dd;
            if (!int.TryParse(s.Substring(0, 4), out y)) return false;
            if (!int.TryParse(s.Substring(4, 2), out m)) return false;
            if (!int.TryParse(s.Substring(6, 2), out dd)) return false;
            // Only ranges are checked here; the DateTime constructor does the real calendar check.
            if (y < 1990 || m < 1 || m > 12 || dd < 1 || dd > 31) return false;
            d = new DateTime(y, m, dd);
            return true;
        }

        /// <summary>
        /// 数据字段格式（实测）："0930,15.43,850,1291.90,EpwBxEClgp8="
        /// 段：分钟 "HHMM"（无分隔符）、价格、量、第 4 段、第 5 段
        /// 返回的 Bar.Volume 按「手」存（见 ToLot）。
        /// </summary>
        private static List<Bar> ParseMinutes(string data, DateTime day)
        {
            List<Bar> res = new List<Bar>(280);
            string[] rows = data.Split(new char[] { ';' });
            DateTime prev = DateTime.MinValue;
            for (int i = 0; i < rows.Length; i++)
            {
                string r = rows[i];
                if (string.IsNullOrEmpty(r)) continue;
                string[] f = r.Split(new char[] { ',' });
                // Rows with fewer than two fields are skipped; the third, fourth and fifth fields
                // are optional and default to 0.
                if (f.Length < 2) continue;    // base64 尾段 短段（第 4 段）也不依赖
                string ts = f[0].Trim();
                int hh, mm;
                if (ts.Length != 4) continue;
                if (!int.TryParse(ts.Substring(0, 2), out hh)) continue;
                if (!int.TryParse(ts.Substring(2, 2), out mm)) continue;
                if (hh < 0 || hh > 23 || mm < 0 || mm > 59) continue;
                double price;
                if (!double.TryParse(f[1], out price) || price <= 0) continue;

                DateTime t;
                try { t = new DateTime(day.Year, day.Month, day.Day, hh, mm, 0); }
                catch { continue; }
                // Rows earlier than the previous kept row are dropped, while repeated timestamps
                // are kept, so later steps see times that never go backwards.
                if (prev != DateTime.MinValue && t < prev) continue;    // 防乱序
                prev = t;

                double vl = 0, amount = 0, avgPrice = 0;
                if (f.Length > 2) double.TryParse(f[2], out vl);
                if (f.Length > 3) double.TryParse(f[3], out avgPrice);
                if (f.Length > 4) double.TryParse(f[4], out amount);
                // Example row "0930,15.43,850,1291.90,<text>": the fifth field does not parse as a
                // number, so amount = 850 × 1291.90 = 1,098,115, and Volume becomes 8.5 after
                // ToLot.
                if (amount <= 0 && avgPrice > 0) amount = vl * avgPrice;

                Bar b = new Bar();
                b.Time = t;
                // Each minute carries only one price, so open, high, low and close are all equal
                // until Agglutinate merges minutes.
                b.Open = b.High = b.Low = b.Close = price;
                b.Volume = ToLot(vl);
                b.Amount = amount;
                res.Add(b);
            }
            return res;
        }

        /// <summary>
        /// [V3.156 成交量实测修正] 数据源返回的 vl 是「股」—— 用户抽样实测（600519 开盘 09:31 量 3717 手 = 3717×100 股 = 37.17 万股
        /// = ChanAlert/我们腾讯源一比一对齐），需要按「手」存给 Bar.Volume 才对齐 ChanAlert 的『手』单位。
        /// </summary>
        private static double ToLot(double shares)
        {
            // Zero or negative volume is stored as 0; otherwise the value is divided by 100, for
            // example 371700 becomes 3717.
            if (shares <= 0) return 0;
            return shares / 100.0;
        }

        /// <summary>
        /// 收盘后 last.js 可能还带 15:00 以后的数据 —— 腾讯分钟线只到 15:00 收盘 —— M1 周期要对齐腾讯，所以这里一律砍掉 15:00 以后的所有 Bar。
        /// </summary>
        private static List<Bar> TrimAfterClose(List<Bar> mins)
        {
            List<Bar> res = new List<Bar>(mins.Count);
            for (int i = 0; i < mins.Count; i++)
            {
                int hm = mins[i].Time.Hour * 60 + mins[i].Time.Minute;
                // 900 is 15:00 written as minutes since midnight; the 15:00 bar is kept and
                // anything later is dropped.
                if (hm <= 900) res.Add(mins[i]);
            }
            return res;
        }

        /// <summary>
        /// 把 1 分钟线合成为 step 分钟线。
        ///
        /// 【A 股时网格性质】
        ///   09:30 开盘连续竞价，整点对齐（09:30、09:35、…、11:30）
        ///   13:00 下午开盘，整点对齐（13:00、13:05、…、15:00）
        ///   09:30、13:00 合并进 09:35+/13:05+ —— 因为开盘那 1 分钟的成交量巨大且结构不同，会让第一根 5 分钟比后面所有根的体积都大 20 倍，失真
        /// </summary>
        private static List<Bar> Agglutinate(List<Bar> mins, int step)
        {
            List<Bar> res = new List<Bar>();
            Bar cur = null;
            int curKey = int.MinValue;
            for (int i = 0; i < mins.Count; i++)
            {
                Bar m = mins[i];
                int key = BucketKey(m.Time, step);
                if (key < 0) continue;
                // A new bar starts whenever the bucket key changes. This relies on the input being
                // in time order, which ParseMinutes ensures.
                if (cur == null || key != curKey)
                {
                    if (cur != null) res.Add(cur);
                    cur = new Bar();
                    // Minutes whose key is negative (outside trading hours) were skipped above, so
                    // they never start or extend a bar.
                    cur.Time = m.Time;
                    cur.Open = m.Open;
                    cur.High = m.High;
                    cur.Low = m.Low;
                    cur.Close = m.Close;
                    cur.Volume = m.Volume;
                    cur.Amount = m.Amount;
                    curKey = key;
                }
                else
                {
                    if (m.High > cur.High) cur.High = m.High;
                    if (m.Low < cur.Low) cur.Low = m.Low;
                    cur.Close = m.Close;
                    // The merged bar takes the time of its last minute, so a 5-minute bar covering
                    // 09:31–09:35 is stamped 09:35.
                    cur.Time = m.Time;
                    cur.Volume += m.Volume;
                    cur.Amount += m.Amount;
                }
            }
            if (cur != null) res.Add(cur);
            return res;
        }

        /// <summary>
        /// 把一分钟 Bar 映射到它应属的那根『N 分钟 K 线』的键值。键值只用于判断『是否还在同一根』，绝对数值无意义。
        /// A 股交易时段：09:30~11:30 / 13:00~15:00（早盘 120 分钟 + 午盘 120 分钟）
        /// </summary>
        private static int BucketKey(DateTime t, int step)
        {
            // 570 is 09:30, 690 is 11:30, 780 is 13:00 and 900 is 15:00, all in minutes since
            // midnight.
            int hm = t.Hour * 60 + t.Minute;
            // 早盘 09:30 合并到 09:35
            if (hm == 570) return 0;
            // 早盘从 09:35 起算
            if (hm >= 571 && hm <= 690) return (hm - 571) / step;
            // 午盘 13:00 合并到 13:05
            if (hm == 780) return 120;
            // 午盘从 13:05 起算
            if (hm >= 781 && hm <= 900) return 120 + (hm - 781) / step;
            // Afternoon keys start at 120, which is above the largest morning key (119, at a step
            // of 1), so the two sessions never share a bucket. Example: 10:00 is 600, and (600 −
            // 571) / 5 = 5, the 09:56–10:00 bucket.
            return -1;
        }

        private static void NoteFail()
        {
            lock (_lk)
            {
                // The streak resets once a cooldown is set, so after the pause three more failures
                // are needed to start another one.
                _failStreak++;
                if (_failStreak >= FailLimit)
                {
                    _coolUntil = DateTime.Now.AddSeconds(CoolSeconds);
                    _failStreak = 0;
                }
            }
        }
    }
}
