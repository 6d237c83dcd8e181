// 替身：通达信（TDX）客户端的安装目录 —— 由同一个合成市场写出程序读的那些盘后文件：
//   vipdoc/{sh,sz,bj}/lday/{code}.day      日线，32 字节/条：日期 int、开高低收 int(×100)、成交额 float、成交量 int(股；指数为手)、保留
//   vipdoc/*/fzline/{code}.lc5             5 分钟线，32 字节/条：日期 ushort((年-2004)×2048+月×100+日)、分钟 ushort(时×60+分)、开高低收 float、额 float、量 int、保留
//   vipdoc/*/minline/{code}.lc1            1 分钟线（通达信自己的位置），fzline/{code}.lc1 再放一份（TdxLocalSource 在 fzline 里找 .lc1）
//   国内期货按交易所 vipdoc/{sq,ds,cz,zf}/lday/RB0.day（上期所/能源中心、大商所、郑商所、中金所；外盘期货、外汇不写）、美股 vipdoc/ds/lday/74#AAPL.day（扩展市场）
//   T0002/blocknew/zxg.blk、blocknew.cfg 和登记的自定义板块 .blk（GBK，代码行 1600000 / 0000001 / 2835185）
//   T0002/hq_cache/tdxhy.cfg（每只股票的行业：市场|代码|T行业|||X行业）、tdxzs.cfg（行业名|指数代码|类型|1|级别|行业代码）
// 和真通达信一样只写已收盘的日子（盘中写出的目录没有今天）。
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace StandIn
{
    public static class TdxFolder
    {
        static Market M { get { return Market.Shared; } }
        static readonly Encoding Gbk = Encoding.GetEncoding("GBK");

        /// <summary>在 dir 下写出整个通达信目录，返回写了几个品种。</summary>
        public static int Write(string dir)
        {
            int n = 0;
            foreach (var s in M.All)
            {
                if (s.Kind == Kind.Futures && !s.Code.StartsWith("nf_")) continue;
                string mkt = s.Kind == Kind.Futures ? (s.Exchange == "DCE" ? "ds" : s.Exchange == "CZCE" ? "cz" : s.Exchange == "CFFEX" ? "zf" : "sq") : s.Kind == Kind.Us ? "ds" : s.Exchange;
                string file = s.Kind == Kind.Futures ? s.Pure : s.Kind == Kind.Us ? "74#" + s.Pure : s.Code;
                var day = M.Daily(s.Code);
                var mins = M.Minutes(s.Code, 11);
                int grid = Market.GridCount(s.Kind);
                var today = day[day.Count - 1].Time;
                if (M.VisibleMinutes(s, today) < grid)   // 今天还没收盘：盘后文件里没有今天
                {
                    day.RemoveAt(day.Count - 1);
                    mins.RemoveAll(b => (s.Kind == Kind.Us ? b.Time.AddMinutes(-21 * 60 - 31).Date : b.Time.Date) == today);
                }
                string baseDir = Path.Combine(dir, "vipdoc", mkt);
                WriteDay(Path.Combine(baseDir, "lday", file + ".day"), day, s.Kind == Kind.Index ? 100 : 1);
                var m5 = Market.Aggregate(mins, s.Kind, 5);
                WriteMin(Path.Combine(baseDir, "fzline", file + ".lc5"), m5);
                int from = Math.Max(0, mins.Count - 5 * grid);
                var m1 = mins.GetRange(from, mins.Count - from);
                WriteMin(Path.Combine(baseDir, "minline", file + ".lc1"), m1);
                WriteMin(Path.Combine(baseDir, "fzline", file + ".lc1"), m1);
                n++;
            }
            WriteBlocks(Path.Combine(dir, "T0002", "blocknew"));
            WriteIndustries(Path.Combine(dir, "T0002", "hq_cache"));
            return n;
        }

        static BinaryWriter Open(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new BinaryWriter(File.Create(path));
        }

        static void WriteDay(string path, List<Bar> bars, double volDiv)
        {
            using (var w = Open(path))
                foreach (var b in bars)
                {
                    w.Write(b.Time.Year * 10000 + b.Time.Month * 100 + b.Time.Day);
                    w.Write((int)Math.Round(b.Open * 100)); w.Write((int)Math.Round(b.High * 100));
                    w.Write((int)Math.Round(b.Low * 100)); w.Write((int)Math.Round(b.Close * 100));
                    w.Write((float)b.Amount); w.Write((int)Math.Min(int.MaxValue, b.Volume / volDiv)); w.Write(0);
                }
        }

        static void WriteMin(string path, List<Bar> bars)
        {
            using (var w = Open(path))
                foreach (var b in bars)
                {
                    var t = b.Time;
                    w.Write((ushort)((t.Year - 2004) * 2048 + t.Month * 100 + t.Day));
                    w.Write((ushort)(t.Hour * 60 + t.Minute));
                    w.Write((float)b.Open); w.Write((float)b.High); w.Write((float)b.Low); w.Write((float)b.Close);
                    w.Write((float)b.Amount); w.Write((int)Math.Min(int.MaxValue, b.Volume)); w.Write(0);
                }
        }

        static string BlkCode(Security s) { return (s.Exchange == "sh" ? "1" : s.Exchange == "bj" ? "2" : "0") + s.Pure; }

        /// <summary>自选股 zxg.blk（每隔 25 只取一只）和一个登记在 blocknew.cfg 里的自定义板块「缠论观察」(CLGC.blk)。
        /// blocknew.cfg 每条 120 字节：板块名 50 字节 + 文件名键 70 字节，GBK，0 填充。</summary>
        static void WriteBlocks(string dir)
        {
            Directory.CreateDirectory(dir);
            var stocks = new List<Security>(M.Stocks());
            var zxg = new StringBuilder(); var mine = new StringBuilder();
            for (int i = 0; i < stocks.Count; i += 25) zxg.Append(BlkCode(stocks[i])).Append("\r\n");
            for (int i = 7; i < stocks.Count; i += 40) mine.Append(BlkCode(stocks[i])).Append("\r\n");
            File.WriteAllText(Path.Combine(dir, "zxg.blk"), zxg.ToString(), Gbk);
            File.WriteAllText(Path.Combine(dir, "CLGC.blk"), mine.ToString(), Gbk);
            var rec = new byte[120];
            var name = Gbk.GetBytes("缠论观察"); var key = Gbk.GetBytes("CLGC");
            Array.Copy(name, 0, rec, 0, name.Length); Array.Copy(key, 0, rec, 50, key.Length);
            File.WriteAllBytes(Path.Combine(dir, "blocknew.cfg"), rec);
        }

        /// <summary>tdxhy.cfg：市场(0 深 1 沪 2 北)|代码|T行业码|||X行业码；tdxzs.cfg：名称|指数代码|2(通达信行业)/12(研究行业)|1|级别|行业码。</summary>
        static void WriteIndustries(string dir)
        {
            Directory.CreateDirectory(dir);
            var hy = new StringBuilder();
            foreach (var s in M.Stocks())
                hy.Append(s.Exchange == "sh" ? "1" : s.Exchange == "bj" ? "2" : "0").Append('|').Append(s.Pure)
                  .Append("|T").Append(s.IndustryNo.ToString("00")).Append("01|||X").Append(s.IndustryNo.ToString("00")).Append("0101\r\n");
            var zs = new StringBuilder();
            for (int i = 0; i < Universe.Industries.Length; i++)
            {
                string nm = Universe.Industries[i], no = (i + 1).ToString("00");
                zs.Append(nm).Append('|').Append(880300 + 2 * (i + 1)).Append("|2|1|0|T").Append(no).Append("\r\n");
                zs.Append(nm).Append('|').Append(880301 + 2 * (i + 1)).Append("|2|1|1|T").Append(no).Append("01\r\n");
            }
            for (int i = 0; i < Universe.Industries.Length; i++)
            {
                string nm = Universe.Industries[i], no = (i + 1).ToString("00");
                zs.Append(nm).Append('|').Append(881000 + 3 * (i + 1)).Append("|12|1|0|X").Append(no).Append("\r\n");
                zs.Append(nm).Append('|').Append(881001 + 3 * (i + 1)).Append("|12|1|1|X").Append(no).Append("01\r\n");
                zs.Append(nm).Append('|').Append(881002 + 3 * (i + 1)).Append("|12|1|2|X").Append(no).Append("0101\r\n");
            }
            File.WriteAllText(Path.Combine(dir, "tdxhy.cfg"), hy.ToString(), Gbk);
            File.WriteAllText(Path.Combine(dir, "tdxzs.cfg"), zs.ToString(), Gbk);
        }
    }
}
