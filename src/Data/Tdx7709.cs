using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 通达信行情主站（7709 端口）二进制协议客户端。
    ///
    /// 请求：0x0c | 序号 uint32 | 0x01 | 长度 uint16 | 长度 uint16 | 命令 uint16 | 包体，全部小端，长度 = 2 + 包体字节数。
    /// 应答：16 字节头 b1 cb 74 00 | 0x0c | 序号 uint32 | 0x00 | 命令 uint16 | 压缩长 uint16 | 原长 uint16，
    ///       后跟包体；两个长度不等时包体是 zlib 压缩的。
    /// 连上先发握手（0x000d 两次 + 0x0fdb），之后：
    ///   0x052d K 线（按周期分类，一次最多 800 根，start 从最新往回数）
    ///   0x054B 全市场行情列表（按市场分页，一页 80 只）
    ///   0x0FC5 当日逐笔（一次最多 2000 笔）
    /// 价格差和量用变长整数：首字节 bit7 = 还有后续、bit6 = 负号、低 6 位，后续字节各 7 位。
    /// 成交额和 K 线的量是 4 字节通达信浮点（与 IEEE 单精度同位型）。
    ///
    /// 主站只从环境变量 CHANALERT_TDX_HOSTS（host:port[,host:port]）来，没设就全部失败，由调用方退回别的源。
    /// 每个主站一条长连接，一把锁；出错就断开，下次重连；刚出过错的主站排到最后。
    /// </summary>
    public static class Tdx7709
    {
        /// <summary>全市场快照里的一只。Volume 以股计，TotalHand 以手计，Amount 以元计。</summary>
        public class Snap
        {
            public string Code = "";     // sh600000
            public string Pure = "";     // 600000
            public double Price, PreClose, Open, High, Low, ChangePct;
            public double Volume, Amount, TotalHand;
            public double Bid1;          // 买一价
        }

        /// <summary>一笔逐笔成交。Volume 以手计；BuySell 0 买 / 1 卖 / 2 中性。</summary>
        public class Tick
        {
            public DateTime Time;
            public double Price, Volume;
            public int BuySell;

            public override string ToString()
            {
                return Time.ToString("HH:mm") + " " + Price.ToString("F2") + " " + Volume + "手 " + (BuySell == 0 ? "B" : BuySell == 1 ? "S" : "-");
            }
        }

        /// <summary>最近一次失败的原因。</summary>
        public static string LastError = "";

        const int ConnectMs = 1500, IoMs = 4000, FailHoldSec = 30;
        const ushort CmdKline = 0x052d, CmdList = 0x054B, CmdTicks = 0x0FC5;
        const int KlinePage = 800, ListPage = 80, TickPage = 2000;

        // 握手三包：0x000d（01 / 02）与 0x0fdb，包体照通达信客户端原样发
        static readonly ushort[] HelloCmd = { 0x000d, 0x000d, 0x0fdb };
        static readonly byte[][] HelloBody = {
            new byte[] { 0x01 },
            new byte[] { 0x02 },
            new byte[] { 0xd5, 0xd0, 0xc9, 0xcc, 0xd6, 0xa4, 0xa8, 0xaf, 0x00, 0x00, 0x00, 0x8f, 0xc2, 0x25, 0x40, 0x13,
                         0x00, 0x00, 0xd5, 0x00, 0xc9, 0xcc, 0xbd, 0xf0, 0xd7, 0xea, 0x00, 0x00, 0x00, 0x02 } };

        class Conn
        {
            public string Host; public int Port;
            public TcpClient Tcp; public NetworkStream Ns;
            public DateTime FailAt = DateTime.MinValue;
            public readonly object Lock = new object();
            public string Name { get { return Host + ":" + Port; } }
        }

        static readonly Dictionary<string, Conn> _conns = new Dictionary<string, Conn>();
        static int _seq = 0;

        // ================= 对外 =================

        /// <summary>代码 → 通达信市场号：0 深、1 沪、2 北。sh600000 / 600000 都认。</summary>
        public static int MarketOfFull(string code)
        {
            string c = MarketData.Normalize(code ?? "");
            if (c.StartsWith("sh")) return 1;
            if (c.StartsWith("bj")) return 2;
            return 0;
        }

        /// <summary>逐个主站握手测往返，每站一行；通的那行带 " ms"。</summary>
        public static List<string> ProbeHosts()
        {
            var rs = new List<string>();
            List<Conn> hosts = Hosts();
            if (hosts.Count == 0) { rs.Add(LastError); return rs; }
            foreach (Conn c in hosts)
            {
                lock (c.Lock)
                {
                    Close(c);
                    var sw = Stopwatch.StartNew();
                    try { Open(c); rs.Add(c.Name + "  " + sw.ElapsedMilliseconds + " ms"); }
                    catch (Exception ex) { Close(c); c.FailAt = DateTime.Now; rs.Add(c.Name + "  不通: " + ex.Message); }
                }
            }
            return rs;
        }

        /// <summary>
        /// K 线，时间正序。count 超过一包就往回翻页。market = -1 按代码猜；
        /// indexFlag &gt;= 0 按指数格式解（每根多带上涨/下跌家数）。失败返回 null，err 说原因。
        /// </summary>
        public static List<Bar> GetKline(string pure, Period p, int count, out string err, int market = -1, int indexFlag = -1)
        {
            err = null;
            int mk = market >= 0 ? market : MarketOfFull(pure);
            int cat = Category(p);
            var all = new List<Bar>();
            for (int start = 0; all.Count < count; )
            {
                int n = Math.Min(KlinePage, count - all.Count);
                List<Bar> page = KlinePageAt(mk, pure, cat, start, n, indexFlag >= 0, out err);
                if (page == null) break;
                all.InsertRange(0, page);
                if (page.Count < n) break;
                start += page.Count;
            }
            if (all.Count == 0) { if (err == null) err = "7709 无 " + pure + " 的K线"; return null; }
            return all;
        }

        /// <summary>某一天的 1 分钟 K 线（最多往回翻 maxBackDays 个交易日找）；取不到返回 null。</summary>
        public static List<Bar> Get1MinOnDay(string pure, DateTime day, int maxBackDays)
        {
            int mk = MarketOfFull(pure);
            var res = new List<Bar>();
            string err;
            for (int start = 0; start < 240 * (maxBackDays + 1); start += KlinePage)
            {
                List<Bar> page = KlinePageAt(mk, pure, 8, start, KlinePage, false, out err);
                if (page == null || page.Count == 0) break;
                var hit = page.FindAll(b => b.Time.Date == day.Date);
                res.InsertRange(0, hit);
                if (page[0].Time.Date < day.Date || page.Count < KlinePage) break;
            }
            return res.Count > 0 ? res : null;
        }

        /// <summary>当日最近 count 笔逐笔，时间正序；失败返回 null。</summary>
        public static List<Tick> GetTicks(string pure, int count, out string err)
        {
            err = null;
            int mk = MarketOfFull(pure);
            var all = new List<Tick>();
            for (int start = 0; all.Count < count; )
            {
                int n = Math.Min(TickPage, count - all.Count);
                var q = new MemoryStream();
                var w = new BinaryWriter(q);
                w.Write((ushort)mk); w.Write(Code6(pure)); w.Write((ushort)start); w.Write((ushort)n);
                byte[] b = Call(CmdTicks, q.ToArray(), out err);
                if (b == null) break;
                var page = new List<Tick>();
                int num = BitConverter.ToUInt16(b, 0), pos = 2, px = 0;
                for (int i = 0; i < num; i++)
                {
                    int minutes = BitConverter.ToUInt16(b, pos); pos += 2;
                    px += Num(b, ref pos);
                    var t = new Tick { Time = DateTime.Today.AddMinutes(minutes), Price = px / 100.0 };
                    t.Volume = Num(b, ref pos);
                    Num(b, ref pos);                  // 成交笔数
                    t.BuySell = Num(b, ref pos);
                    Num(b, ref pos);                  // 保留
                    page.Add(t);
                }
                all.InsertRange(0, page);
                if (num < n) break;
                start += num;
            }
            if (all.Count == 0) { if (err == null) err = "7709 无 " + pure + " 的逐笔"; return null; }
            return all;
        }

        /// <summary>沪深北全市场实时快照，键 sh600000；一只都取不到返回 null（原因在 LastError）。</summary>
        public static Dictionary<string, Snap> GetAllA()
        {
            var map = new Dictionary<string, Snap>();
            string err;
            foreach (int mk in new[] { 0, 1, 2 })
            {
                for (int start = 0; ; start += ListPage)
                {
                    var q = new MemoryStream();
                    var w = new BinaryWriter(q);
                    w.Write((ushort)mk); w.Write((ushort)0); w.Write((ushort)start); w.Write((ushort)ListPage); w.Write((ushort)0);
                    byte[] b = Call(CmdList, q.ToArray(), out err);
                    if (b == null) break;
                    int num = BitConverter.ToUInt16(b, 2), pos = 4;
                    for (int i = 0; i < num; i++)
                    {
                        Snap s = ReadQuote(b, ref pos);
                        map[s.Code] = s;
                    }
                    if (num < ListPage) break;
                }
            }
            return map.Count > 0 ? map : null;
        }

        // ================= 包体解析 =================

        static int Category(Period p)
        {
            switch (p)
            {
                case Period.M5: return 0;
                case Period.M15: return 1;
                case Period.M30: return 2;
                case Period.M60: return 3;
                case Period.Week: return 5;
                case Period.M1: return 8;
                default: return 4;    // 日线
            }
        }

        static List<Bar> KlinePageAt(int mk, string pure, int cat, int start, int n, bool index, out string err)
        {
            var q = new MemoryStream();
            var w = new BinaryWriter(q);
            w.Write((ushort)mk); w.Write(Code6(pure)); w.Write((ushort)cat); w.Write((ushort)1);
            w.Write((ushort)start); w.Write((ushort)n); w.Write(0); w.Write(0); w.Write((ushort)0);
            byte[] b = Call(CmdKline, q.ToArray(), out err);
            if (b == null) return null;
            bool minute = cat < 4 || cat == 7 || cat == 8;
            int num = BitConverter.ToUInt16(b, 0), pos = 2, baseP = 0;
            var bars = new List<Bar>(num);
            for (int i = 0; i < num; i++)
            {
                var bar = new Bar();
                if (minute)
                {
                    int zip = BitConverter.ToUInt16(b, pos), mins = BitConverter.ToUInt16(b, pos + 2);
                    bar.Time = new DateTime((zip >> 11) + 2004, (zip & 2047) / 100, (zip & 2047) % 100).AddMinutes(mins);
                }
                else
                {
                    int ymd = BitConverter.ToInt32(b, pos);
                    bar.Time = new DateTime(ymd / 10000, ymd / 100 % 100, ymd % 100);
                }
                pos += 4;
                int open = baseP + Num(b, ref pos);   // 开盘相对上一根收盘，其余相对本根开盘，单位 0.001 元
                int close = open + Num(b, ref pos), high = open + Num(b, ref pos), low = open + Num(b, ref pos);
                baseP = close;
                bar.Open = open / 1000.0; bar.Close = close / 1000.0; bar.High = high / 1000.0; bar.Low = low / 1000.0;
                bar.Volume = BitConverter.ToSingle(b, pos) * 100;   // 协议给的是手
                bar.Amount = BitConverter.ToSingle(b, pos + 4);
                pos += index ? 12 : 8;                // 指数多 上涨/下跌家数 各 2 字节
                bars.Add(bar);
            }
            return bars;
        }

        // 行情记录：市场 | 代码 6 | 活跃度 2 | 现价 | 昨收/开/高/低（相对现价）| 保留×2 | 总量 | 现量 | 金额 4
        //   | 内盘 | 外盘 | 保留×2 | 五档（买价/卖价相对现价, 买量, 卖量）| 保留 2 | 保留×4 | 保留 2 | 活跃度 2。价格单位 0.01 元
        static Snap ReadQuote(byte[] b, ref int pos)
        {
            int mk = b[pos];
            string pure = Encoding.ASCII.GetString(b, pos + 1, 6);
            pos += 9;
            int px = Num(b, ref pos);
            var s = new Snap { Pure = pure, Code = (mk == 1 ? "sh" : mk == 2 ? "bj" : "sz") + pure, Price = px / 100.0 };
            s.PreClose = (px + Num(b, ref pos)) / 100.0;
            s.Open = (px + Num(b, ref pos)) / 100.0;
            s.High = (px + Num(b, ref pos)) / 100.0;
            s.Low = (px + Num(b, ref pos)) / 100.0;
            Num(b, ref pos); Num(b, ref pos);
            s.TotalHand = Num(b, ref pos);
            s.Volume = s.TotalHand * 100;
            Num(b, ref pos);
            s.Amount = BitConverter.ToSingle(b, pos); pos += 4;
            for (int i = 0; i < 4; i++) Num(b, ref pos);
            for (int lv = 0; lv < 5; lv++)
            {
                int bid = Num(b, ref pos);
                if (lv == 0) s.Bid1 = (px + bid) / 100.0;
                Num(b, ref pos); Num(b, ref pos); Num(b, ref pos);
            }
            pos += 2;
            for (int i = 0; i < 4; i++) Num(b, ref pos);
            pos += 4;
            s.ChangePct = s.PreClose > 0 ? (s.Price - s.PreClose) / s.PreClose * 100.0 : 0;
            return s;
        }

        /// <summary>变长整数：首字节 bit7 续、bit6 负、低 6 位；后续字节各 7 位。</summary>
        static int Num(byte[] b, ref int pos)
        {
            int x = b[pos++], v = x & 0x3f, shift = 6;
            bool neg = (x & 0x40) != 0;
            while ((x & 0x80) != 0)
            {
                x = b[pos++];
                v += (x & 0x7f) << shift;
                shift += 7;
            }
            return neg ? -v : v;
        }

        static byte[] Code6(string pure)
        {
            return Encoding.ASCII.GetBytes((pure ?? "").PadRight(6).Substring(0, 6));
        }

        // ================= 连接 =================

        /// <summary>CHANALERT_TDX_HOSTS 里的主站，刚出过错的排最后。没配时 LastError 说明。</summary>
        static List<Conn> Hosts()
        {
            var ok = new List<Conn>();
            var bad = new List<Conn>();
            string env = Environment.GetEnvironmentVariable("CHANALERT_TDX_HOSTS");
            foreach (string part in (env ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = part.LastIndexOf(':');
                int port;
                if (colon <= 0 || !int.TryParse(part.Substring(colon + 1), out port)) continue;
                Conn c;
                lock (_conns)
                {
                    if (!_conns.TryGetValue(part, out c))
                        _conns[part] = c = new Conn { Host = part.Substring(0, colon), Port = port };
                }
                ((DateTime.Now - c.FailAt).TotalSeconds < FailHoldSec ? bad : ok).Add(c);
            }
            ok.AddRange(bad);
            if (ok.Count == 0) LastError = "未配置 7709 主站（环境变量 CHANALERT_TDX_HOSTS）";
            return ok;
        }

        /// <summary>依次找主站发一条命令，返回解压后的包体；全都失败返回 null。</summary>
        static byte[] Call(ushort cmd, byte[] body, out string err)
        {
            List<Conn> hosts = Hosts();
            err = LastError;
            foreach (Conn c in hosts)
            {
                lock (c.Lock)
                {
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        bool fresh = c.Tcp == null;
                        try
                        {
                            if (fresh) Open(c);
                            byte[] r = Exchange(c, cmd, body);
                            c.FailAt = DateTime.MinValue;
                            err = null;
                            return r;
                        }
                        catch (Exception ex)
                        {
                            Close(c);
                            err = LastError = c.Name + " " + ex.Message;
                            if (fresh) { c.FailAt = DateTime.Now; break; }   // 旧连接断了就重连一次
                        }
                    }
                }
            }
            return null;
        }

        static void Open(Conn c)
        {
            var tcp = new TcpClient { NoDelay = true, ReceiveTimeout = IoMs, SendTimeout = IoMs };
            IAsyncResult ar = tcp.BeginConnect(c.Host, c.Port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(ConnectMs)) { tcp.Close(); throw new TimeoutException("连接超时"); }
            tcp.EndConnect(ar);
            c.Tcp = tcp;
            c.Ns = tcp.GetStream();
            for (int i = 0; i < HelloCmd.Length; i++) Exchange(c, HelloCmd[i], HelloBody[i]);
        }

        static void Close(Conn c)
        {
            try { if (c.Tcp != null) c.Tcp.Close(); } catch { }
            c.Tcp = null; c.Ns = null;
        }

        static byte[] Exchange(Conn c, ushort cmd, byte[] body)
        {
            var q = new MemoryStream();
            var w = new BinaryWriter(q);
            w.Write((byte)0x0c); w.Write(Interlocked.Increment(ref _seq)); w.Write((byte)0x01);
            w.Write((ushort)(body.Length + 2)); w.Write((ushort)(body.Length + 2)); w.Write(cmd); w.Write(body);
            byte[] req = q.ToArray();
            c.Ns.Write(req, 0, req.Length);

            byte[] head = ReadFull(c.Ns, 16);
            if (BitConverter.ToUInt16(head, 10) != cmd) throw new IOException("应答命令不符");
            int zip = BitConverter.ToUInt16(head, 12), raw = BitConverter.ToUInt16(head, 14);
            byte[] data = ReadFull(c.Ns, zip);
            if (zip == raw) return data;
            var outp = new MemoryStream(raw);
            using (var z = new DeflateStream(new MemoryStream(data, 2, zip - 2), CompressionMode.Decompress))
                z.CopyTo(outp);
            return outp.ToArray();
        }

        static byte[] ReadFull(NetworkStream ns, int n)
        {
            var b = new byte[n];
            for (int got = 0; got < n; )
            {
                int k = ns.Read(b, got, n - got);
                if (k <= 0) throw new IOException("主站断开");
                got += k;
            }
            return b;
        }
    }
}
