// 替身：行情本身 —— 代替交易所撮合出来的真实走势。一个按种子确定的合成市场，跟着时钟走：
//   日线从 Epoch 起逐日推演（大盘因子 + 行业因子 + 趋势/震荡段 + 涨停/连板/炸板/跌停事件），两年前以前的只用来定价位；
//   每天的 1 分钟线按当天 OHLC 铺开（A 股 9:30–11:30、13:00–15:00 共 240 根，美股北京时间 21:30 起 390 根），
//   当天只露出时钟之前的部分：日线最后一根、分钟线、报价、涨停池都随时钟变化。节假日不排除（只跳周末）。
// 同一种子、同一天，答案永远一样；过去的日子不会因为"今天"变了而变。
using System;
using System.Collections.Generic;

namespace StandIn
{
    /// <summary>K 线。Volume 单位：股（期货为手、美股为股），Amount 单位：元（美股：美元）。Time：日线为日期，分钟线为该分钟结束时刻。</summary>
    public class Bar
    {
        public DateTime Time;
        public double Open, High, Low, Close, Volume, Amount;
        public Bar Copy() { return (Bar)MemberwiseClone(); }
    }

    /// <summary>时钟那一刻的报价。Volume/InVol/OutVol/Bid1Vol/Ask1Vol 单位：手（A 股、指数、ETF；美股为股，期货为手），Amount 单位：元。</summary>
    public class Quote
    {
        public Security Sec;
        public DateTime Day, Time;
        public double Price, PreClose, Open, High, Low, Volume, Amount, Turnover;
        public double Bid1, Ask1, Bid1Vol, Ask1Vol, InVol, OutVol;
        public double LimitUp, LimitDown;   // 无涨跌停的品种为 0
        public double Change { get { return Price - PreClose; } }
        public double ChangePct { get { return PreClose > 0 ? (Price - PreClose) / PreClose * 100 : 0; } }
        public double FloatCap { get { return Price * Sec.FloatShares; } }
        public double TotalCap { get { return Price * Sec.TotalShares; } }
    }

    /// <summary>某只股票某天（今天：到时钟为止）的涨停情况。</summary>
    public class LimitInfo
    {
        public Security Sec;
        public DateTime Day;
        public double Price, PreClose, LimitUp, High, Low, Amount, Volume;
        public bool Sealed;        // 此刻（过去的日子：收盘）封在涨停
        public bool Touched;       // 盘中摸到过涨停
        public bool Broken { get { return Touched && !Sealed; } }   // 炸板
        public bool OneWord;       // 一字板
        public int Boards;         // 连板数（含当天；没封住则为之前的连板数）
        public int Opens;          // 封板后打开次数
        public DateTime FirstSeal = DateTime.MinValue, LastSeal = DateTime.MinValue;
        public double SealLots;    // 封单（手）
        public double ChangePct { get { return PreClose > 0 ? (Price - PreClose) / PreClose * 100 : 0; } }
        public double Turnover { get { return Sec.FloatShares > 0 ? Volume / Sec.FloatShares * 100 : 0; } }
    }

    /// <summary>一笔成交（分笔）。</summary>
    public class Trade
    {
        public int Seq;
        public DateTime Time;
        public double Price, Change;
        public int Lots;
        public double Amount;
        public char Side;   // B 主买 / S 主卖 / M 中性
    }

    public class Market
    {
        public static Market Shared = new Market(20240601);
        /// <summary>市场时钟（默认本机时间）。测试可以换成固定时刻。</summary>
        public static Func<DateTime> Clock = () => DateTime.Now;
        public static readonly DateTime Epoch = new DateTime(2020, 1, 1);

        public readonly int Seed;
        public readonly List<Security> All;
        readonly Dictionary<string, Security> _byKey = new Dictionary<string, Security>();
        readonly object _lk = new object();
        readonly Dictionary<string, Series> _series = new Dictionary<string, Series>();
        readonly Dictionary<string, Bar[]> _intra = new Dictionary<string, Bar[]>();
        readonly Dictionary<string, double[]> _factor = new Dictionary<string, double[]>();

        class Series { public DateTime Last; public DateTime[] Day; public double[] O, H, L, C, V, A; public byte[] Ev; }
        const byte EvNone = 0, EvSeal = 1, EvBroken = 2, EvOneWord = 3, EvDown = 4;

        public Market(int seed)
        {
            Seed = seed;
            All = Universe.Build(seed);
            foreach (var s in All)
            {
                _byKey[s.Code.ToLowerInvariant()] = s;
                if (s.Kind == Kind.Us) { _byKey[s.Pure.ToLowerInvariant()] = s; _byKey["us" + s.Pure.ToLowerInvariant()] = s; }
                if (s.Kind == Kind.Futures) _byKey[s.Pure.ToLowerInvariant()] = s;
            }
            foreach (var s in All) if (s.Kind == Kind.Stock || s.Kind == Kind.Etf) _byKey[s.Pure] = s;   // 纯代码优先给股票（000001 = 平安银行）
        }

        public IEnumerable<Security> Stocks() { foreach (var s in All) if (s.Kind == Kind.Stock) yield return s; }

        /// <summary>认 sh600000 / 600000 / SH600000 / 600000.SH / 1.600000、105.AAPL（东财 secid）/ gb_aapl / usAAPL / AAPL / AAPL.OQ / nf_RB0。找不到返回 null。</summary>
        public Security Find(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            string k = code.Trim().ToLowerInvariant();
            Security s;
            if (_byKey.TryGetValue(k, out s)) return s;
            int dot = k.IndexOf('.');
            if (dot > 0)
            {
                string a = k.Substring(0, dot), b = k.Substring(dot + 1);
                if (a == "1" || a == "0") { if (_byKey.TryGetValue((a == "1" ? "sh" : "sz") + b, out s)) return s; return a == "0" ? Find("bj" + b) : null; }
                if (a.Length > 0 && a.Trim("0123456789".ToCharArray()).Length == 0) return Find(b);   // 东财 105.AAPL / 113.RB0
                if (b == "sh" || b == "sz" || b == "bj") return Find(b + a);
                if (a == "us") return Find(b);
                return Find(a);
            }
            return null;
        }

        // ============ 交易日与时段 ============

        static bool Weekday(DateTime d) { return d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday; }
        /// <summary>
        /// US sessions always open at 21:30 Beijing time here, unlike the real US market, whose
        /// open moves to 22:30 Beijing time outside daylight saving time; futures also get the
        /// 09:30 A-share open, whereas Chinese commodity futures day sessions start at 09:00.
        /// </summary>
        static TimeSpan OpenAt(Kind k) { return k == Kind.Us ? new TimeSpan(21, 30, 0) : new TimeSpan(9, 30, 0); }
        /// <summary>
        /// Every kind except Us gets the 240-minute A-share grid, including futures, which in the
        /// real Chinese commodity markets pause from 10:15 to 10:30 and also trade in night
        /// sessions.
        /// </summary>
        public static int GridCount(Kind k) { return k == Kind.Us ? 390 : 240; }

        /// <summary>第 k 根分钟线的结束时刻（A 股 09:31…11:30、13:01…15:00；美股北京时间 21:31 起，跨午夜）。</summary>
        public static DateTime MinuteEnd(Kind kind, DateTime day, int k)
        {
            if (kind == Kind.Us) return day.Date.AddHours(21).AddMinutes(31 + k);
            return day.Date.AddMinutes(k < 120 ? 9 * 60 + 31 + k : 13 * 60 + 1 + (k - 120));
        }

        /// <summary>此刻能看到的最近一个交易日（当天 9:30 前看到的是上一交易日）。</summary>
        public DateTime LatestDay(Kind kind)
        {
            var d = (Clock() - OpenAt(kind)).Date;
            while (!Weekday(d)) d = d.AddDays(-1);
            return d;
        }

        /// <summary>这只票在 day 那天到时钟为止走完了几根分钟线（过去的日子全走完）。</summary>
        public int VisibleMinutes(Security s, DateTime day)
        {
            int n = GridCount(s.Kind);
            var now = Clock();
            if (MinuteEnd(s.Kind, day, n - 1) <= now) return n;
            int c = 0;
            while (c < n && MinuteEnd(s.Kind, day, c).AddMinutes(-1) <= now) c++;
            return c;
        }

        /// <summary>从 from 到 to（含）的交易日。</summary>
        public static List<DateTime> TradingDays(DateTime from, DateTime to)
        {
            var l = new List<DateTime>();
            for (var d = from.Date; d <= to.Date; d = d.AddDays(1)) if (Weekday(d)) l.Add(d);
            return l;
        }

        static long DayNo(DateTime d) { return (long)(d.Date - new DateTime(2000, 1, 1)).TotalDays; }

        // ============ 日线推演 ============

        double Rnd(Security s, double p) { return Math.Round(p, s.Decimals, MidpointRounding.AwayFromZero); }
        public double LimitPrice(Security s, double prev, int dir)
        {
            return s.LimitPct <= 0 ? 0 : Rnd(s, prev * (1 + dir * s.LimitPct));
        }

        // 大盘因子：一串趋势/震荡段的日收益
        double[] Factor(string name, DateTime[] days)
        {
            string key = name + days[days.Length - 1].ToString("yyyyMMdd");
            lock (_lk) { double[] got; if (_factor.TryGetValue(key, out got)) return got; }
            var f = new double[days.Length];
            ulong seed = Rng.Hash(Seed, "factor:" + name);
            int left = 0; double drift = 0, level = 0;
            for (int i = 0; i < days.Length; i++)
            {
                var r = new Rng(seed, DayNo(days[i]), 1);
                if (left <= 0) { left = 10 + r.Int(0, 30); double u = r.U(); drift = (u < 0.4 ? 1 : u < 0.75 ? -1 : 0) * (0.001 + 0.002 * r.U()); }
                left--;
                f[i] = drift + 0.009 * r.N() - 0.01 * level;
                level += f[i];
            }
            lock (_lk) _factor[key] = f;
            return f;
        }

        // 行业因子：当天的行业轮动 + 20 日一换的行业方向
        double IndustryFactor(string ind, DateTime day)
        {
            if (string.IsNullOrEmpty(ind)) return 0;
            ulong seed = Rng.Hash(Seed, "ind:" + ind);
            long dn = DayNo(day);
            return 0.007 * new Rng(seed, dn, 3).N() + 0.002 * new Rng(seed, dn / 20, 4).N();
        }

        Series Get(Security s)
        {
            var last = LatestDay(s.Kind);
            lock (_lk) { Series got; if (_series.TryGetValue(s.Code, out got) && got.Last == last) return got; }
            var days = TradingDays(Epoch, last).ToArray();
            int n = days.Length;
            var f = Factor(s.Kind == Kind.Us ? "us" : s.Kind == Kind.Futures ? "nf" : "cn", days);
            var z = new Series { Last = last, Day = days, O = new double[n], H = new double[n], L = new double[n], C = new double[n], V = new double[n], A = new double[n], Ev = new byte[n] };
            double p = s.Base, sg = s.Sigma; int left = 0, boards = 0; double drift = 0;
            for (int i = 0; i < n; i++)
            {
                var r = new Rng(s.Seed, DayNo(days[i]), 1);
                if (left <= 0) { left = 5 + r.Int(0, 25); double u = r.U(); drift = (u < 0.4 ? 1 : u < 0.75 ? -1 : 0) * sg * (0.15 + 0.25 * r.U()); }
                left--;
                double prev = p;
                double ret = s.Beta * f[i] + IndustryFactor(s.Industry, days[i]) + drift + sg * r.N() - 0.03 * Math.Log(prev / s.Base);
                if (s.Kind == Kind.Index || s.Kind == Kind.Etf) ret = s.Beta * f[i] + (s.Kind == Kind.Etf ? IndustryFactor(s.Industry, days[i]) : 0) + sg * r.N() - 0.01 * Math.Log(prev / s.Base);
                byte ev = EvNone;
                double o, h, l, c;
                if (s.Kind == Kind.Stock)
                {
                    double up = LimitPrice(s, prev, 1), dn = LimitPrice(s, prev, -1), t = s.Tick, L = s.LimitPct;
                    double att = boards == 0 ? 0.022 + (drift > 0 ? 0.012 : 0) : boards == 1 ? 0.5 : boards == 2 ? 0.42 : boards == 3 ? 0.3 : 0.12;
                    double u1 = r.U();
                    if (u1 < att) ev = r.U() < (boards > 0 ? 0.75 : 0.68) ? EvSeal : EvBroken;
                    else if (u1 > 0.994) ev = EvDown;
                    else if (boards > 0) ret -= sg * 0.6;   // 断板后多半回落
                    if (ev == EvSeal && boards >= 1 && r.U() < 0.3) ev = EvOneWord;
                    switch (ev)
                    {
                        case EvOneWord: o = h = l = c = up; break;
                        case EvSeal:
                            c = h = up; o = Rnd(s, prev * (1 + L * (0.7 * r.U() - 0.1)));
                            l = Math.Min(o, Rnd(s, o * (1 - sg * 0.6 * r.U()))); break;
                        case EvBroken:
                            h = up; c = Rnd(s, prev * (1 + L * (0.1 + 0.75 * r.U())));
                            o = Rnd(s, prev * (1 + L * (0.5 * r.U() - 0.1)));
                            l = Math.Min(Math.Min(o, c), Rnd(s, Math.Min(o, c) * (1 - sg * 0.5 * r.U()))); break;
                        case EvDown:
                            c = l = dn; o = Rnd(s, prev * (1 - L * 0.6 * r.U()));
                            h = Math.Max(o, Rnd(s, o * (1 + sg * 0.5 * r.U()))); break;
                        default:
                            c = Clamp(Rnd(s, prev * (1 + ret)), dn + t, up - t);
                            o = Clamp(Rnd(s, prev * (1 + 0.3 * ret + 0.3 * sg * r.N())), dn + t, up - t);
                            h = Clamp(Rnd(s, Math.Max(o, c) * (1 + Math.Abs(r.N()) * sg * 0.35)), Math.Max(o, c), up - t);
                            l = Clamp(Rnd(s, Math.Min(o, c) * (1 - Math.Abs(r.N()) * sg * 0.35)), dn + t, Math.Min(o, c)); break;
                    }
                    l = Math.Max(l, dn); h = Math.Min(h, up);
                    boards = ev == EvSeal || ev == EvOneWord ? boards + 1 : 0;
                }
                else
                {
                    c = Rnd(s, prev * (1 + ret));
                    o = Rnd(s, prev * (1 + 0.3 * ret + 0.3 * (sg + 0.002) * r.N()));
                    h = Rnd(s, Math.Max(o, c) * (1 + Math.Abs(r.N()) * (sg + 0.003) * 0.35));
                    l = Rnd(s, Math.Min(o, c) * (1 - Math.Abs(r.N()) * (sg + 0.003) * 0.35));
                }
                double mult = ev == EvSeal ? 3.0 : ev == EvBroken ? 4.0 : ev == EvOneWord ? 0.15 : ev == EvDown ? 1.5 : 0.5 + 0.8 * Math.Abs(ret) / (sg + (s.Kind == Kind.Index || s.Kind == Kind.Etf ? 0.008 : 0));
                mult = Math.Min(mult, 5) * (0.7 + 0.6 * r.U());   // 涨停、炸板那天放量到平时的 2~4 倍
                double unit = Unit(s);
                double vol = Math.Max(1, Math.Round(s.FloatShares * s.Turn * mult / unit)) * unit;
                z.O[i] = o; z.H[i] = h; z.L[i] = l; z.C[i] = c; z.V[i] = vol; z.Ev[i] = ev;
                z.A[i] = Math.Round(vol * (s.Kind == Kind.Index ? 11 : (o + h + l + c) / 4));
                p = c;
            }
            lock (_lk) _series[s.Code] = z;
            return z;
        }

        static double Clamp(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }
        /// <summary>成交量最小单位：A 股、指数、ETF 一手 100 股；期货、美股 1。</summary>
        public static double Unit(Security s) { return s.Kind == Kind.Futures || s.Kind == Kind.Us ? 1 : 100; }

        // ============ 日内铺开 ============

        Bar[] Intraday(Security s, Series z, int i)
        {
            string key = s.Code + "@" + z.Day[i].ToString("yyyyMMdd");
            lock (_lk) { Bar[] got; if (_intra.TryGetValue(key, out got)) return got; }
            int n = GridCount(s.Kind);
            var r = new Rng(s.Seed, DayNo(z.Day[i]), 2);
            double o = z.O[i], h = z.H[i], l = z.L[i], c = z.C[i], prev = i > 0 ? z.C[i - 1] : o, t = s.Tick;
            byte ev = z.Ev[i];
            double up = LimitPrice(s, prev, 1), dn = LimitPrice(s, prev, -1);
            var px = new double[n];
            var hold = new bool[n];
            var am = new List<int>(); var ap = new List<double>();
            Action<int, double> A = (m, v) => { am.Add(m); ap.Add(v); };
            double hiC = s.LimitPct > 0 && h >= up ? up - t : h, loC = s.LimitPct > 0 && l <= dn ? dn + t : l;
            if (ev == EvOneWord) { for (int k = 0; k < n; k++) { px[k] = up; hold[k] = true; } }
            else
            {
                if (ev == EvSeal || ev == EvDown)
                {
                    double lim = ev == EvSeal ? up : dn, other = ev == EvSeal ? l : h;
                    int seal = 3 + (int)(r.U() * r.U() * (n - 20));
                    A(0, o); if (other != o && seal > 2) A(r.Int(1, seal - 1), other); A(seal, lim);
                    int opens = r.U() < 0.6 ? 0 : r.U() < 0.6 ? 1 : 2, at = seal;
                    for (int k = 0; k < opens && at < n - 25; k++)
                    {
                        int a = r.Int(at + 1, Math.Min(n - 20, at + 60)), b = r.Int(3, 15);
                        double dip = Rnd(s, lim * (1 - Math.Sign(lim - prev) * (0.008 + 0.025 * r.U())));
                        dip = ev == EvSeal ? Math.Max(dip, l) : Math.Min(dip, h);
                        A(a, lim); A(a + b / 2, dip); A(a + b, lim); at = a + b;
                    }
                    A(n - 1, lim);
                }
                else if (ev == EvBroken)
                {
                    int touch = 2 + (int)(r.U() * (n - 60)), keep = r.Int(1, 30);
                    bool lowFirst = r.U() < 0.4 && touch > 3;
                    A(0, o);
                    if (lowFirst && l < Math.Min(o, c)) A(r.Int(1, touch - 1), l);
                    A(touch, up); A(touch + keep, up);
                    if (!lowFirst && l < Math.Min(o, c)) A(r.Int(touch + keep + 1, n - 2), l);
                    A(n - 1, c);
                }
                else
                {
                    int tH = r.Int(1, n - 1), tL = r.Int(1, n - 1);
                    if (tL == tH) tL = tH > 1 ? tH - 1 : tH + 1;
                    if (c < o && tH > tL) { int x = tH; tH = tL; tL = x; }   // 收阴多半先高后低
                    A(0, o); A(tH, h); A(tL, l); A(n - 1, c);
                }
                // 按时间排好锚点，锚点之间走布朗桥；两端都在停板价的段就是封住
                var idx = new List<int>(); for (int k = 0; k < am.Count; k++) idx.Add(k);
                idx.Sort((x, y) => am[x] != am[y] ? am[x].CompareTo(am[y]) : x.CompareTo(y));
                double sm = s.Sigma / Math.Sqrt(n) * 1.6;
                for (int q = 0; q + 1 < idx.Count; q++)
                {
                    int m0 = am[idx[q]], m1 = am[idx[q + 1]]; double p0 = ap[idx[q]], p1 = ap[idx[q + 1]];
                    px[m0] = p0; px[m1] = p1;
                    if (m1 <= m0) continue;
                    bool isHold = s.LimitPct > 0 && p0 == p1 && (p0 == up || p0 == dn);
                    if (isHold) { for (int k = m0; k <= m1; k++) { px[k] = p0; hold[k] = true; } continue; }
                    var w = new double[m1 - m0 + 1];
                    for (int k = 1; k < w.Length; k++) w[k] = w[k - 1] + r.N() * sm;
                    for (int k = 1; k < w.Length - 1; k++)
                    {
                        double fr = (double)k / (w.Length - 1);
                        double v = p0 + (p1 - p0) * fr + (w[k] - w[w.Length - 1] * fr) * p0;
                        px[m0 + k] = Clamp(Rnd(s, v), loC, hiC);
                    }
                }
            }
            // 分钟量：开盘、收盘放量的 U 形，封板时缩量
            var bars = new Bar[n];
            var wt = new double[n]; double sw = 0;
            for (int k = 0; k < n; k++)
            {
                wt[k] = (1 + 1.5 * Math.Exp(-k / 12.0) + 0.7 * Math.Exp(-(n - 1 - k) / 15.0)) * (0.5 + r.U()) * (hold[k] ? 0.12 : 1);
                sw += wt[k];
            }
            double unit = Unit(s), lots = z.V[i] / unit, left = lots, amt = 0;
            for (int k = 0; k < n; k++)
            {
                double op = k == 0 ? o : px[k - 1], cl = px[k];
                double wig = Math.Abs(r.N()) * s.Sigma / Math.Sqrt(n) * cl;
                double hi = hold[k] || Math.Max(op, cl) >= hiC ? Math.Max(op, cl) : Math.Min(hiC, Rnd(s, Math.Max(op, cl) + wig));
                double lo = hold[k] || Math.Min(op, cl) <= loC ? Math.Min(op, cl) : Math.Max(loC, Rnd(s, Math.Min(op, cl) - wig));
                double v = k == n - 1 ? left : Math.Min(left, Math.Floor(lots * wt[k] / sw));
                left -= v;
                bars[k] = new Bar { Time = MinuteEnd(s.Kind, z.Day[i], k), Open = op, High = hi, Low = lo, Close = cl, Volume = v * unit };
                bars[k].Amount = bars[k].Volume * (op + hi + lo + cl) / 4;
                amt += bars[k].Amount;
            }
            double scale = amt > 0 ? z.A[i] / amt : 0;
            foreach (var b in bars) b.Amount = Math.Round(b.Amount * scale, 2);
            lock (_lk) { if (_intra.Count > 20000) _intra.Clear(); _intra[key] = bars; }
            return bars;
        }

        // ============ 对外 ============

        Series Must(string code, out Security s)
        {
            s = Find(code);
            if (s == null) throw new ArgumentException("未知代码 " + code);
            return Get(s);
        }

        static Bar Sum(IList<Bar> m, int n, DateTime time)
        {
            var b = new Bar { Time = time, Open = m[0].Open, High = m[0].High, Low = m[0].Low, Close = m[n - 1].Close };
            for (int k = 0; k < n; k++) { b.High = Math.Max(b.High, m[k].High); b.Low = Math.Min(b.Low, m[k].Low); b.Volume += m[k].Volume; b.Amount += m[k].Amount; }
            return b;
        }

        /// <summary>日线：两年前到今天；今天在盘中时最后一根是到时钟为止的半根。</summary>
        public List<Bar> Daily(string code, int years = 2)
        {
            Security s; var z = Must(code, out s);
            int n = z.Day.Length, from = Array.BinarySearch(z.Day, z.Day[n - 1].AddYears(-years));
            if (from < 0) from = ~from;
            var l = new List<Bar>(n - from);
            for (int i = from; i < n - 1; i++) l.Add(new Bar { Time = z.Day[i], Open = z.O[i], High = z.H[i], Low = z.L[i], Close = z.C[i], Volume = z.V[i], Amount = z.A[i] });
            int vis = VisibleMinutes(s, z.Day[n - 1]);
            l.Add(Sum(Intraday(s, z, n - 1), vis, z.Day[n - 1]));
            return l;
        }

        /// <summary>1 分钟线：最近 days 个交易日，最后一天到时钟为止。</summary>
        public List<Bar> Minutes(string code, int days)
        {
            Security s; var z = Must(code, out s);
            int n = z.Day.Length; var l = new List<Bar>();
            for (int i = Math.Max(0, n - days); i < n; i++)
            {
                var m = Intraday(s, z, i);
                int vis = i == n - 1 ? VisibleMinutes(s, z.Day[i]) : m.Length;
                for (int k = 0; k < vis; k++) l.Add(m[k].Copy());
            }
            return l;
        }

        /// <summary>把 1 分钟线合成 k 分钟线（按分钟序号分桶，桶时间取桶的结束时刻：09:35、10:30、11:30、14:00、15:00…）。</summary>
        public static List<Bar> Aggregate(List<Bar> mins, Kind kind, int k)
        {
            var l = new List<Bar>();
            if (k <= 1) return mins;
            var cur = new List<Bar>(); DateTime day = DateTime.MinValue; int bucket = -1;
            Action flush = () => { if (cur.Count > 0) l.Add(Sum(cur, cur.Count, MinuteEnd(kind, day, Math.Min(GridCount(kind) - 1, bucket * k + k - 1)))); cur.Clear(); };
            foreach (var b in mins)
            {
                DateTime d = kind == Kind.Us ? b.Time.AddMinutes(-21 * 60 - 31).Date : b.Time.Date;
                int idx = kind == Kind.Us ? (int)(b.Time - d.AddHours(21).AddMinutes(31)).TotalMinutes
                    : b.Time.Hour * 60 + b.Time.Minute <= 690 ? b.Time.Hour * 60 + b.Time.Minute - 571 : 120 + b.Time.Hour * 60 + b.Time.Minute - 781;
                if (d != day || idx / k != bucket) { flush(); day = d; bucket = idx / k; }
                cur.Add(b);
            }
            flush();
            return l;
        }

        /// <summary>时钟那一刻的报价（9:30 前是上一交易日收盘时的样子）。</summary>
        public Quote Quote(string code)
        {
            Security s; var z = Must(code, out s);
            int n = z.Day.Length, i = n - 1;
            var m = Intraday(s, z, i);
            int vis = VisibleMinutes(s, z.Day[i]);
            var now = Clock();
            var last = m[vis - 1];
            var b = Sum(m, vis, z.Day[i]);
            var q = new Quote { Sec = s, Day = z.Day[i], Price = b.Close, Open = b.Open, High = b.High, Low = b.Low, Amount = b.Amount };
            q.Time = now < last.Time ? now : last.Time;
            q.PreClose = i > 0 ? z.C[i - 1] : z.O[i];
            double unit = Unit(s);
            q.Volume = b.Volume / unit;
            q.Turnover = s.Kind == Kind.Index || s.Kind == Kind.Futures ? 0 : b.Volume / s.FloatShares * 100;
            q.LimitUp = LimitPrice(s, q.PreClose, 1); q.LimitDown = LimitPrice(s, q.PreClose, -1);
            var r = new Rng(s.Seed, DayNo(z.Day[i]) * 1000 + vis, 5);
            double depth = Math.Max(1, Math.Round(s.FloatShares / unit * (0.00005 + 0.0004 * r.U())));
            q.Bid1Vol = depth; q.Ask1Vol = Math.Max(1, Math.Round(depth * (0.5 + r.U())));
            bool upTick = last.Close >= last.Open;
            q.Bid1 = upTick ? Rnd(s, q.Price - s.Tick) : q.Price; q.Ask1 = upTick ? q.Price : Rnd(s, q.Price + s.Tick);
            if (s.LimitPct > 0 && q.Price >= q.LimitUp) { q.Bid1 = q.LimitUp; q.Bid1Vol = SealLots(s, z.Day[i], z.Ev[i] == EvOneWord); q.Ask1 = 0; q.Ask1Vol = 0; }
            if (s.LimitPct > 0 && q.Price <= q.LimitDown) { q.Ask1 = q.LimitDown; q.Ask1Vol = SealLots(s, z.Day[i], false); q.Bid1 = 0; q.Bid1Vol = 0; }
            if (s.Kind == Kind.Index) { q.Bid1 = q.Ask1 = q.Bid1Vol = q.Ask1Vol = 0; }
            for (int k = 0; k < vis; k++) { double v = m[k].Volume / unit, outShare = m[k].Close >= m[k].Open ? 0.58 : 0.42; q.OutVol += Math.Round(v * outShare); }
            q.InVol = q.Volume - q.OutVol;
            return q;
        }

        public List<Quote> Quotes(IEnumerable<Security> list) { var l = new List<Quote>(); foreach (var s in list) l.Add(Quote(s.Code)); return l; }

        double SealLots(Security s, DateTime day, bool oneWord)
        {
            var r = new Rng(s.Seed, DayNo(day), 6);
            return Math.Round(s.FloatShares / 100 * (0.002 + 0.02 * r.U()) * (oneWord ? 3 : 1));
        }

        /// <summary>某只股票 day 那天（今天：到时钟为止）的涨停情况；day 不是交易日或还没到返回 null。</summary>
        public LimitInfo Limit(string code, DateTime day)
        {
            Security s; var z = Must(code, out s);
            if (s.LimitPct <= 0) return null;
            int i = Array.BinarySearch(z.Day, day.Date);
            if (i <= 0) return null;
            var m = Intraday(s, z, i);
            int vis = i == z.Day.Length - 1 ? VisibleMinutes(s, z.Day[i]) : m.Length;
            var b = Sum(m, vis, z.Day[i]);
            var x = new LimitInfo { Sec = s, Day = z.Day[i], Price = b.Close, PreClose = z.C[i - 1], High = b.High, Low = b.Low, Amount = b.Amount, Volume = b.Volume };
            x.LimitUp = LimitPrice(s, x.PreClose, 1);
            x.Sealed = x.Price >= x.LimitUp; x.Touched = x.High >= x.LimitUp;
            x.OneWord = z.Ev[i] == EvOneWord && x.Sealed;
            int prevBoards = 0;
            for (int j = i - 1; j > 0 && (z.Ev[j] == EvSeal || z.Ev[j] == EvOneWord); j--) prevBoards++;
            x.Boards = prevBoards + (x.Sealed ? 1 : 0);
            var r = new Rng(s.Seed, DayNo(z.Day[i]), 7);
            bool at = false;
            for (int k = 0; k < vis; k++)
            {
                bool now = m[k].Close >= x.LimitUp;
                DateTime st = m[k].Time.AddMinutes(-1).AddSeconds(r.Int(0, 59));
                if (now && !at) { if (x.FirstSeal == DateTime.MinValue) x.FirstSeal = k == 0 && x.OneWord ? z.Day[i].AddHours(9).AddMinutes(25) : st; else x.Opens++; x.LastSeal = st; }
                at = now;
            }
            if (x.Sealed) x.SealLots = SealLots(s, z.Day[i], x.OneWord);
            return x;
        }

        /// <summary>day 那天的涨停股（Sealed）或炸板股（Broken）。day 为 MinValue 时取最近交易日。</summary>
        public List<LimitInfo> LimitList(DateTime day, bool broken)
        {
            if (day == DateTime.MinValue) day = LatestDay(Kind.Stock);
            var l = new List<LimitInfo>();
            foreach (var s in Stocks())
            {
                var x = Limit(s.Code, day);
                if (x != null && (broken ? x.Broken : x.Sealed)) l.Add(x);
            }
            return l;
        }

        /// <summary>最近交易日的分笔成交（到时钟为止），由分钟线拆出：每分钟 6~20 笔，价格在该分钟高低之间。</summary>
        public List<Trade> Trades(string code)
        {
            Security s; var z = Must(code, out s);
            int i = z.Day.Length - 1;
            var m = Intraday(s, z, i);
            int vis = VisibleMinutes(s, z.Day[i]);
            var now = Clock();
            var l = new List<Trade>();
            double last = i > 0 ? z.C[i - 1] : z.O[i]; char side = 'M';
            for (int k = 0; k < vis; k++)
            {
                var b = m[k];
                var r = new Rng(s.Seed, DayNo(z.Day[i]) * 1000 + k, 8);
                int cnt = 6 + r.Int(0, 15);
                int lots = (int)(b.Volume / Unit(s));
                var sec = new SortedSet<int>(); while (sec.Count < Math.Min(cnt, 20)) sec.Add(r.Int(0, 20) * 3);
                var w = new double[sec.Count]; double sw = 0;
                for (int j = 0; j < w.Length; j++) { w[j] = Math.Exp(1.2 * r.N()); sw += w[j]; }
                int j2 = 0, used = 0;
                bool up = b.Close >= b.Open;   // 阳线先冲高再回落到低点，之后的成交多是外盘（主动买）；阴线反过来
                foreach (int ss in sec)
                {
                    var t = b.Time.AddMinutes(-1).AddSeconds(ss);
                    double p = j2 == 0 ? b.Open : j2 == w.Length - 1 ? b.Close : j2 == 1 ? (up ? b.High : b.Low) : j2 == 2 ? (up ? b.Low : b.High) : Rnd(s, b.Low + (b.High - b.Low) * r.U());
                    int v = j2 == w.Length - 1 ? lots - used : (int)(lots * w[j2] / sw);
                    used += v; j2++;
                    if (v <= 0) continue;
                    side = p > last ? 'B' : p < last ? 'S' : (r.U() < 0.3 ? 'M' : side);
                    if (t <= now) l.Add(new Trade { Seq = l.Count, Time = t, Price = p, Change = Rnd(s, p - last), Lots = v, Amount = Math.Round(p * v * Unit(s)), Side = side });
                    last = p;
                }
            }
            return l;
        }
    }
}
