// 替身：通达信行情主站（7709 端口的二进制行情协议）—— 代替程序 Data/Tdx7709.cs 连的真实主站。
//   只听 127.0.0.1；答 Tdx7709 发的命令：握手 0x000d / 0x0fdb、K 线 0x052d、全市场行情列表 0x054B、当日逐笔 0x0FC5，
//   数据都从同一个合成市场（Market.Shared）算出来；应答包体超过 100 字节就 zlib 压缩，和真主站一样。
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn
{
    public static class TdxServer
    {
        /// <summary>在 127.0.0.1:port 上开始听，每条连接一个线程。</summary>
        public static void Start(int port)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            var t = new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = l.AcceptTcpClient(); } catch { return; }
                    var w = new Thread(() => Serve(c)) { IsBackground = true };
                    w.Start();
                }
            }) { IsBackground = true };
            t.Start();
        }

        // 请求：0x0c | 序号 4 | 0x01 | 长度 2 | 长度 2 | 命令 2 | 包体（长度 - 2）
        // 应答：b1 cb 74 00 | 0x0c | 序号 4 | 0x00 | 命令 2 | 压缩长 2 | 原长 2 | 包体
        static void Serve(TcpClient c)
        {
            using (c)
            {
                var ns = c.GetStream();
                try
                {
                    while (true)
                    {
                        byte[] h = Read(ns, 12);
                        if (h == null || h[0] != 0x0c) return;
                        ushort cmd = BitConverter.ToUInt16(h, 10);
                        byte[] body = Read(ns, BitConverter.ToUInt16(h, 6) - 2);
                        if (body == null) return;
                        byte[] raw = Answer(cmd, body), data = raw.Length > 100 ? Zlib(raw) : raw;
                        var o = new BinaryWriter(new MemoryStream());
                        o.Write(0x0074cbb1u); o.Write((byte)0x0c); o.Write(h, 1, 4); o.Write((byte)0);
                        o.Write(cmd); o.Write((ushort)data.Length); o.Write((ushort)raw.Length); o.Write(data);
                        byte[] rep = ((MemoryStream)o.BaseStream).ToArray();
                        ns.Write(rep, 0, rep.Length);
                    }
                }
                catch (IOException) { }
            }
        }

        static byte[] Read(NetworkStream ns, int n)
        {
            var b = new byte[n];
            for (int got = 0; got < n; )
            {
                int k = ns.Read(b, got, n - got);
                if (k <= 0) return null;
                got += k;
            }
            return b;
        }

        static byte[] Answer(ushort cmd, byte[] q)
        {
            var w = new BinaryWriter(new MemoryStream());
            var now = Market.Clock();
            switch (cmd)
            {
                case 0x000d:   // 握手：回主站日期和时刻
                    w.Write((uint)(now.Year * 10000 + now.Month * 100 + now.Day));
                    w.Write((uint)(now.Hour * 10000 + now.Minute * 100 + now.Second));
                    break;
                case 0x0fdb:
                    w.Write(Encoding.ASCII.GetBytes("StandIn 7709"));
                    break;
                case 0x052d: Kline(w, q); break;
                case 0x054B: List(w, q); break;
                case 0x0FC5: Ticks(w, q); break;
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        static Security Find(int market, byte[] q, int at)
        {
            string code = Encoding.ASCII.GetString(q, at, 6);
            return Market.Shared.Find((market == 1 ? "sh" : market == 2 ? "bj" : "sz") + code);
        }

        // 取最新往回数第 start 根起的 count 根（时间正序）
        static List<T> Window<T>(List<T> all, int start, int count)
        {
            int end = Math.Max(0, all.Count - start), from = Math.Max(0, end - count);
            return all.GetRange(from, end - from);
        }

        // 0x052d：市场 2 | 代码 6 | 分类 2 | 1 | start 2 | count 2 | 0×10。分类 0/1/2/3 = 5/15/30/60 分，4 日，5 周，8 = 1 分
        static void Kline(BinaryWriter w, byte[] q)
        {
            int mk = BitConverter.ToUInt16(q, 0), cat = BitConverter.ToUInt16(q, 8);
            int start = BitConverter.ToUInt16(q, 12), count = Math.Min(800, (int)BitConverter.ToUInt16(q, 14));
            Security s = Find(mk, q, 2);
            var bars = new List<Bar>();
            int[] mins = { 5, 15, 30, 60 };
            if (s != null)
            {
                if (cat == 4 || cat == 5) bars = Market.Shared.Daily(s.Code);
                if (cat == 5) bars = Weeks(bars);
                if (cat == 8 || cat < 4)
                {
                    int k = cat == 8 ? 1 : mins[cat];
                    bars = Market.Aggregate(Market.Shared.Minutes(s.Code, (start + count) * k / 240 + 2), s.Kind, k);
                }
            }
            bars = Window(bars, start, count);
            bool minute = cat < 4 || cat == 8;
            w.Write((ushort)bars.Count);
            int prev = 0;
            foreach (Bar b in bars)
            {
                if (minute) { w.Write((ushort)(((b.Time.Year - 2004) << 11) + b.Time.Month * 100 + b.Time.Day)); w.Write((ushort)(b.Time.Hour * 60 + b.Time.Minute)); }
                else w.Write(b.Time.Year * 10000 + b.Time.Month * 100 + b.Time.Day);
                int o = Milli(b.Open), c = Milli(b.Close);
                Num(w, o - prev); Num(w, c - o); Num(w, Milli(b.High) - o); Num(w, Milli(b.Low) - o);
                prev = c;
                w.Write((float)(b.Volume / Market.Unit(s)));
                w.Write((float)b.Amount);
                if (s.Kind == Kind.Index) { w.Write((ushort)0); w.Write((ushort)0); }   // 上涨/下跌家数：替身不统计
            }
        }

        static int Milli(double p) { return (int)Math.Round(p * 1000); }
        static int Cent(double p) { return (int)Math.Round(p * 100); }

        // 日线并成周线：一周一根，时间取这周最后一个交易日
        static List<Bar> Weeks(List<Bar> days)
        {
            var l = new List<Bar>();
            foreach (Bar d in days)
            {
                Bar last = l.Count > 0 ? l[l.Count - 1] : null;
                if (last != null && d.Time.AddDays(-(((int)d.Time.DayOfWeek + 6) % 7)) <= last.Time)
                {
                    last.Time = d.Time; last.Close = d.Close;
                    last.High = Math.Max(last.High, d.High); last.Low = Math.Min(last.Low, d.Low);
                    last.Volume += d.Volume; last.Amount += d.Amount;
                }
                else l.Add(d.Copy());
            }
            return l;
        }

        // 0x054B：市场 2 | 排序 2 | start 2 | count 2 | 0 2。按代码排，一页最多 80 只（股票、指数、ETF）
        static void List(BinaryWriter w, byte[] q)
        {
            int mk = BitConverter.ToUInt16(q, 0), start = BitConverter.ToUInt16(q, 4), count = Math.Min(80, (int)BitConverter.ToUInt16(q, 6));
            string ex = mk == 1 ? "sh" : mk == 2 ? "bj" : "sz";
            var secs = new List<Security>();
            foreach (var s in Market.Shared.All)
                if (s.Exchange == ex && (s.Kind == Kind.Stock || s.Kind == Kind.Index || s.Kind == Kind.Etf)) secs.Add(s);
            secs.Sort((a, b) => string.CompareOrdinal(a.Pure, b.Pure));
            var page = start < secs.Count ? secs.GetRange(start, Math.Min(count, secs.Count - start)) : new List<Security>();
            w.Write((ushort)0); w.Write((ushort)page.Count);
            foreach (var s in page)
            {
                Quote x = Market.Shared.Quote(s.Code);
                int px = Cent(x.Price);
                w.Write((byte)mk); w.Write(Encoding.ASCII.GetBytes(s.Pure)); w.Write((ushort)0);
                Num(w, px); Num(w, Cent(x.PreClose) - px); Num(w, Cent(x.Open) - px); Num(w, Cent(x.High) - px); Num(w, Cent(x.Low) - px);
                Num(w, 0); Num(w, 0);
                Num(w, (int)x.Volume); Num(w, 0);
                w.Write((float)x.Amount);
                Num(w, (int)x.InVol); Num(w, (int)x.OutVol); Num(w, 0); Num(w, 0);
                // 五档：替身只有一档
                Num(w, Cent(x.Bid1) - px); Num(w, Cent(x.Ask1) - px); Num(w, (int)x.Bid1Vol); Num(w, (int)x.Ask1Vol);
                for (int i = 0; i < 16; i++) Num(w, 0);
                w.Write((ushort)0);
                for (int i = 0; i < 4; i++) Num(w, 0);
                w.Write((short)0); w.Write((ushort)0);
            }
        }

        // 0x0FC5：市场 2 | 代码 6 | start 2 | count 2。每笔：分钟 2 | 价差 | 量(手) | 笔数 | 买卖 0/1/2 | 0
        static void Ticks(BinaryWriter w, byte[] q)
        {
            int mk = BitConverter.ToUInt16(q, 0), start = BitConverter.ToUInt16(q, 8), count = Math.Min(2000, (int)BitConverter.ToUInt16(q, 10));
            Security s = Find(mk, q, 2);
            var ts = Window(s == null ? new List<Trade>() : Market.Shared.Trades(s.Code), start, count);
            w.Write((ushort)ts.Count);
            int prev = 0;
            foreach (var t in ts)
            {
                w.Write((ushort)(t.Time.Hour * 60 + t.Time.Minute));
                Num(w, Cent(t.Price) - prev); prev = Cent(t.Price);
                // The trade count is always written as 1 here, while the real station sends how
                // many trades each record merges.
                Num(w, t.Lots); Num(w, 1); Num(w, t.Side == 'B' ? 0 : t.Side == 'S' ? 1 : 2); Num(w, 0);
            }
        }

        // 变长整数：首字节 bit7 续、bit6 负、低 6 位；后续字节各 7 位
        static void Num(BinaryWriter w, int v)
        {
            uint a = (uint)Math.Abs(v);
            byte b = (byte)((a & 0x3f) | (v < 0 ? 0x40u : 0));
            for (a >>= 6; a != 0; a >>= 7) { w.Write((byte)(b | 0x80)); b = (byte)(a & 0x7f); }
            w.Write(b);
        }

        static byte[] Zlib(byte[] raw)
        {
            var m = new MemoryStream();
            m.WriteByte(0x78); m.WriteByte(0x9c);
            using (var z = new DeflateStream(m, CompressionMode.Compress, true)) z.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint ad = (b << 16) | a;
            m.WriteByte((byte)(ad >> 24)); m.WriteByte((byte)(ad >> 16)); m.WriteByte((byte)(ad >> 8)); m.WriteByte((byte)ad);
            return m.ToArray();
        }
    }
}
