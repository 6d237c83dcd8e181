// 替身：证券名录 —— 代替交易所的证券列表（沪深京 A 股、指数、ETF、国内期货主连、外盘期货、外汇、美股）及其行业/概念归属。
// 代码和名称取真实的常见品种；行业用申万一级名称，概念取程序板块看板认得的概念名。
using System;
using System.Collections.Generic;

namespace StandIn
{
    public enum Kind { Stock, Index, Etf, Futures, Us }

    /// <summary>一个品种。Code 是行情代码（sh600000 / gb_aapl / nf_RB0 / hf_GC / fx_susdcny），Pure 是纯代码（600000 / AAPL / RB0 / GC / susdcny）。</summary>
    public class Security
    {
        public string Code = "", Pure = "", Name = "", Exchange = "", Industry = "";
        public Kind Kind;
        public double LimitPct;                  // 涨跌停幅度：0.10 主板 / 0.20 创业板科创板 / 0.30 北交所 / 0.05 ST；指数、美股、期货 0
        public string[] Concepts = new string[0];
        public double FloatShares, TotalShares;  // 股（指数：全市场折算股本）
        public int Decimals = 2;                 // ETF 3 位小数，外汇 3~4 位
        public int IndustryNo;                   // 行业序号（从 1 起），写 tdxhy.cfg 用
        internal ulong Seed;
        internal double Base, Beta, Sigma, Turn;
        public double Tick { get { return Decimals == 4 ? 0.0001 : Decimals == 3 ? 0.001 : 0.01; } }
        public bool IsA { get { return Kind == Kind.Stock; } }
    }

    public static class Universe
    {
        // 行业|该行业常见概念|股票（6 位代码紧跟名称，空格分隔）
        static readonly string[] Table = {
            "银行|银行|600000浦发银行 600036招商银行 601398工商银行 601288农业银行 601988中国银行 601939建设银行 600016民生银行 601166兴业银行 000001平安银行 002142宁波银行 601328交通银行 600919江苏银行",
            "非银金融|证券,券商,保险|600030中信证券 601318中国平安 601628中国人寿 300059东方财富 600837海通证券 601688华泰证券 000776广发证券 601211国泰君安 600999招商证券 601601中国太保 601995中金公司 300803指南针",
            "食品饮料|白酒,食品饮料,消费|600519贵州茅台 000858五粮液 000568泸州老窖 600809山西汾酒 002304洋河股份 600887伊利股份 603288海天味业 000895双汇发展 600600青岛啤酒 603369今世缘 300999金龙鱼 605499东鹏饮料",
            "家用电器|家电,消费|000333美的集团 000651格力电器 600690海尔智家 002050三花智控 002032苏泊尔 603486科沃斯 688169石头科技 000921海信家电 002508老板电器",
            "电力设备|光伏,锂电池,储能,新能源车|300750宁德时代 601012隆基绿能 300274阳光电源 002812恩捷股份 300014亿纬锂能 600438通威股份 688599天合光能 300763锦浪科技 002129TCL中环 601877正泰电器 603659璞泰来 688223晶科能源 300073当升科技",
            "医药生物|医药,医疗,创新药,中药|600276恒瑞医药 300760迈瑞医疗 603259药明康德 000538云南白药 300015爱尔眼科 600436片仔癀 300122智飞生物 002007华兰生物 688180君实生物 300347泰格医药 000661长春高新 600196复星医药 688235百济神州 600085同仁堂",
            "电子|半导体,芯片,人工智能|002475立讯精密 603501韦尔股份 688981中芯国际 600584长电科技 002371北方华创 688012中微公司 000725京东方A 002049紫光国微 300782卓胜微 603986兆易创新 600745闻泰科技 002241歌尔股份 688041海光信息 300661圣邦股份 688256寒武纪",
            "房地产|房地产|000002万科A 600048保利发展 001979招商蛇口 600383金地集团 000069华侨城A 600606绿地控股 002244滨江集团 600325华发股份",
            "建筑装饰|基建|601668中国建筑 601390中国中铁 601186中国铁建 601800中国交建 601669中国电建 600170上海建工 601117中国化学 002062宏润建设",
            "建筑材料|建材,基建|600585海螺水泥 002271东方雨虹 000786北新建材 600801华新水泥 000877天山股份 002372伟星新材",
            "机械设备|机器人,人工智能|600031三一重工 000157中联重科 601100恒立液压 300124汇川技术 002008大族激光 688187时代电气 603338浙江鼎力 300450先导智能 002097山河智能 002747埃斯顿 300024机器人",
            "汽车|汽车,新能源车|002594比亚迪 600104上汽集团 601633长城汽车 000625长安汽车 601238广汽集团 600660福耀玻璃 601689拓普集团 002920德赛西威 600733北汽蓝谷 601127赛力斯",
            "有色金属|有色金属,稀土,黄金,锂电池|601899紫金矿业 603993洛阳钼业 002460赣锋锂业 002466天齐锂业 600111北方稀土 600547山东黄金 601600中国铝业 000878云南铜业 600489中金黄金 000630铜陵有色",
            "钢铁|钢铁|600019宝钢股份 000898鞍钢股份 600010包钢股份 000709河钢股份 600808马钢股份 002110三钢闽光",
            "煤炭|煤炭|601088中国神华 601225陕西煤业 600188兖矿能源 601898中煤能源 600985淮北矿业 000983山西焦煤 601699潞安环能",
            "石油石化|化工|601857中国石油 600028中国石化 600346恒力石化 002493荣盛石化 600938中国海油 601233桐昆股份",
            "基础化工|化工|600309万华化学 002601龙佰集团 600426华鲁恒升 000792盐湖股份 600160巨化股份 002064华峰化学 600486扬农化工 600543*ST莫高",
            "农林牧渔|农业,养殖|002714牧原股份 300498温氏股份 000876新希望 002311海大集团 600598北大荒 000998隆平高科 002385大北农",
            "社会服务|旅游,消费|601888中国中免 600754锦江酒店 300144宋城演艺 002607中公教育 600258首旅酒店",
            "传媒|传媒,游戏,影视|002027分众传媒 300413芒果超媒 002555三七互娱 002624完美世界 603444吉比特 300418昆仑万维 600637东方明珠 300251光线传媒",
            "计算机|软件,计算机,人工智能|002415海康威视 600588用友网络 002230科大讯飞 300033同花顺 688111金山办公 600570恒生电子 000977浪潮信息 300496中科创达 002410广联达 603019中科曙光 300454深信服 600289ST信通",
            "通信|通信,5G|600941中国移动 601728中国电信 600050中国联通 000063中兴通讯 300308中际旭创 300502新易盛 600498烽火通信 002281光迅科技",
            "国防军工|军工|600760中航沈飞 600893航发动力 000768中航西飞 002179中航光电 600150中国船舶 600118中国卫星 002025航天电器 600372中航机载",
            "公用事业|电力,碳中和|600900长江电力 600011华能国际 601985中国核电 600886国投电力 003816中国广核 600795国电电力 000883湖北能源",
            "交通运输|物流,航运|601006大秦铁路 601111中国国航 600029南方航空 601919中远海控 002352顺丰控股 600009上海机场 601816京沪高铁",
            "环保|环保,碳中和|300070碧水源 603568伟明环保 000544中原环保 600323瀚蓝环境 300172中电环保",
            "美容护理|消费,医美|300957贝泰妮 600315上海家化 688363华熙生物",
            "纺织服饰|消费|002563森马服饰 600398海澜之家 603877太平鸟",
            "商贸零售|消费|600729重庆百货 601933永辉超市 002024ST易购",
            "轻工制造|消费,家居|603833欧派家居 002078太阳纸业 600337美克家居",
            // 北交所
            "机械设备|机器人|430139华岭股份 873223荣亿精密 836263中航泰达",
            "计算机|软件,人工智能|830799艾融软件 837092汉鑫科技 839493并行科技 872808曙光数创",
            "医药生物|医药,创新药|430047诺思兰德 833819颖泰生物",
            "电力设备|锂电池,储能|835185贝特瑞 870299灿能电力",
            "电子|半导体|871981晶赛科技 838924广脉科技",
        };

        // 基准价（其余按代码散列取 3~120 元）
        static readonly Dictionary<string, double> BasePrice = new Dictionary<string, double> {
            { "600519", 1600 }, { "000858", 140 }, { "300750", 200 }, { "601398", 6 }, { "601288", 4.5 }, { "601988", 4.8 },
            { "601939", 7.5 }, { "601857", 8 }, { "600028", 6 }, { "600941", 100 }, { "688981", 80 }, { "600036", 35 },
            { "000001", 11 }, { "600000", 9 }, { "601318", 48 }, { "688256", 500 }, { "300308", 130 },
        };

        static readonly string[] Others = {
            // 代码|名称|基准
            "I|sh000001|上证指数|3200", "I|sz399001|深证成指|10200", "I|sz399006|创业板指|2100", "I|sh000300|沪深300|3800",
            "E|sh510300|沪深300ETF|3.9|", "E|sh510500|中证500ETF|5.8|", "E|sz159915|创业板ETF|2.1|", "E|sh588000|科创50ETF|0.95|",
            "E|sh512480|半导体ETF|1.1|电子", "E|sh512880|证券ETF|0.95|非银金融", "E|sh512800|银行ETF|1.2|银行",
            "E|sh512010|医药ETF|0.45|医药生物", "E|sz159928|消费ETF|0.85|食品饮料", "E|sh512660|军工ETF|1.05|国防军工",
            // 期货、外汇：代码|名称|基准|交易所|日波动（默认 0.011）|小数位（默认 2）。外盘期货、外汇也按期货算（量以手计，无涨跌停）
            "F|nf_RB0|螺纹钢连续|3500|SHFE", "F|nf_AU0|黄金连续|560|SHFE", "F|nf_AG0|白银连续|7800|SHFE|0.016", "F|nf_CU0|沪铜连续|76000|SHFE",
            "F|nf_I0|铁矿石连续|780|DCE|0.016", "F|nf_SC0|原油连续|540|INE|0.018", "F|nf_M0|豆粕连续|2950|DCE", "F|nf_MA0|甲醇连续|2450|CZCE|0.013",
            "F|nf_EG0|乙二醇连续|4450|DCE", "F|nf_TA0|PTA连续|4900|CZCE|0.012", "F|nf_IF0|沪深300指数期货连续|3850|CFFEX|0.012",
            "F|nf_IC0|中证500指数期货连续|5700|CFFEX|0.015",
            "F|hf_GC|纽约黄金|2400|COMEX", "F|hf_SI|纽约白银|29|COMEX|0.018|3", "F|hf_CL|纽约原油|78|NYMEX|0.02", "F|hf_ES|标普500指数期货|5500|CME|0.009",
            "F|hf_NQ|纳斯达克指数期货|19500|CME|0.012", "F|hf_YM|道琼斯指数期货|40000|CBOT|0.008",
            "F|fx_susdcny|美元人民币|7.18|FX|0.002|4", "F|fx_seurusd|欧元美元|1.09|FX|0.004|4", "F|fx_susdjpy|美元日元|150|FX|0.005|3",
            "F|fx_sgbpusd|英镑美元|1.27|FX|0.004|4",
            "U|AAPL|苹果|190|NASDAQ", "U|MSFT|微软|410|NASDAQ", "U|NVDA|英伟达|120|NASDAQ", "U|TSLA|特斯拉|230|NASDAQ",
            "U|AMZN|亚马逊|180|NASDAQ", "U|GOOGL|谷歌A|165|NASDAQ", "U|META|Meta Platforms|500|NASDAQ", "U|AMD|超威半导体|150|NASDAQ",
            "U|NFLX|奈飞|620|NASDAQ", "U|BABA|阿里巴巴|85|NYSE", "U|PDD|拼多多|130|NASDAQ", "U|JD|京东|32|NASDAQ",
            "U|NIO|蔚来|5.5|NYSE", "U|INTC|英特尔|30|NASDAQ", "U|PLTR|Palantir|40|NYSE", "U|COIN|Coinbase|220|NASDAQ",
            "U|QQQ|纳指100ETF|470|NASDAQ", "U|SPY|标普500ETF|540|NYSE", "U|TQQQ|三倍做多纳指ETF|65|NASDAQ",
        };

        public static readonly string[] Industries;

        static Universe()
        {
            var ind = new List<string>();
            foreach (var row in Table) { var n = row.Split('|')[0]; if (!ind.Contains(n)) ind.Add(n); }
            Industries = ind.ToArray();
        }

        const int Fillers = 880;
        const string Syll = "华信达通瑞康泰宏盛恒安新天远金海东鑫隆力锦正博凯中光辰立德源永嘉合润";
        static readonly string[] Tail = { "科技", "股份", "智能", "电子", "材料", "控股", "实业", "精工" };

        static Security Stock(int seed, string pure, string name, string industry, string[] hints, bool leader)
        {
            char c0 = pure[0];
            string ex = c0 == '6' ? "sh" : (c0 == '4' || c0 == '8') ? "bj" : "sz";
            var s = new Security { Code = ex + pure, Pure = pure, Name = name, Exchange = ex, Kind = Kind.Stock, Industry = industry };
            s.IndustryNo = Array.IndexOf(Industries, industry) + 1;
            s.Seed = Rng.Hash(seed, s.Code);
            var r = new Rng(s.Seed, 0, 0);
            s.LimitPct = name.Contains("ST") ? 0.05 : ex == "bj" ? 0.30
                : (pure.StartsWith("300") || pure.StartsWith("301") || pure.StartsWith("688") || pure.StartsWith("689")) ? 0.20 : 0.10;
            double bp;
            s.Base = BasePrice.TryGetValue(pure, out bp) ? bp : Math.Round(Math.Exp(Math.Log(3) + r.U() * Math.Log(40)), 2);
            double cap = BasePrice.ContainsKey(pure) ? 3e11 * (1 + 2 * r.U())                          // 大盘股 3000 亿 ~ 9000 亿
                : Math.Exp(Math.Log(2e9) + r.U() * Math.Log(100)) * (leader ? 3 : 1);                         // 其余 20 亿 ~ 2000 亿，行业龙头放大
            s.FloatShares = Math.Round(cap / s.Base / 1e4) * 1e4;
            s.TotalShares = Math.Round(s.FloatShares * (1.05 + 0.5 * r.U()) / 1e4) * 1e4;
            s.Sigma = (0.016 + 0.014 * r.U()) * (s.LimitPct >= 0.3 ? 1.4 : s.LimitPct >= 0.2 ? 1.2 : 1);
            s.Beta = 0.6 + 0.8 * r.U();
            s.Turn = (0.004 + 0.03 * r.U() * r.U()) * (s.LimitPct >= 0.2 ? 1.8 : 1) * Math.Min(1, 2e9 / s.FloatShares);   // 盘子越大换手越低
            var cs = new List<string> { hints[(int)(r.U() * hints.Length)] };
            if (hints.Length > 1 && r.U() < 0.5) { var h2 = hints[(int)(r.U() * hints.Length)]; if (!cs.Contains(h2)) cs.Add(h2); }
            if (r.U() < 0.2) { var hot = r.U() < 0.5 ? "人工智能" : "机器人"; if (!cs.Contains(hot)) cs.Add(hot); }
            s.Concepts = cs.ToArray();
            return s;
        }

        public static List<Security> Build(int seed)
        {
            var all = new List<Security>();
            foreach (var row in Table)
            {
                var p = row.Split('|');
                var hints = p[1].Split(',');
                var items = p[2].Split(' ');
                for (int i = 0; i < items.Length; i++)
                    all.Add(Stock(seed, items[i].Substring(0, 6), items[i].Substring(6), p[0], hints, i < 2));
            }
            // 名录之外再按行业补一批（代码避开上面的真名，名字由字拼成），凑够全市场的规模（>1000 只，ChanDipScan 要全市场快照）
            var used = new HashSet<string>();
            foreach (var x in all) used.Add(x.Pure);
            string[] pre = { "600", "601", "603", "605", "000", "002", "300", "688" };
            int n = 0;
            for (int k = 0; n < Fillers; k++)
            {
                var row = Table[k % Table.Length].Split('|');
                string pure = pre[k % pre.Length] + (100 + (k * 37) % 900).ToString("000");
                if (used.Contains(pure)) continue;
                used.Add(pure);
                string name = Syll[(k * 7) % Syll.Length].ToString() + Syll[(k * 13 + 5) % Syll.Length] + Tail[k % Tail.Length];
                all.Add(Stock(seed, pure, name, row[0], row[1].Split(','), false));
                n++;
            }
            foreach (var row in Others)
            {
                var p = row.Split('|');
                var s = new Security { Name = p[2], Base = double.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture) };
                s.Kind = p[0] == "I" ? Kind.Index : p[0] == "E" ? Kind.Etf : p[0] == "F" ? Kind.Futures : Kind.Us;
                if (s.Kind == Kind.Us) { s.Pure = p[1]; s.Code = "gb_" + p[1].ToLowerInvariant(); s.Exchange = p[4]; }
                else if (s.Kind == Kind.Futures) { s.Code = p[1]; s.Pure = p[1].Substring(3); s.Exchange = p[4]; }
                else { s.Code = p[1]; s.Pure = p[1].Substring(2); s.Exchange = p[1].Substring(0, 2); }
                s.Seed = Rng.Hash(seed, s.Code);
                var r = new Rng(s.Seed, 0, 0);
                switch (s.Kind)
                {
                    case Kind.Index: s.Beta = s.Code == "sz399006" ? 1.3 : s.Code == "sz399001" ? 1.1 : 1; s.Sigma = 0.002; s.FloatShares = 3e12; s.Turn = 0.012; break;
                    case Kind.Etf:
                        s.Beta = 1; s.Sigma = 0.004; s.Decimals = 3; s.LimitPct = 0.10; s.FloatShares = 2e10 * (0.3 + r.U()); s.Turn = 0.03;
                        if (p.Length > 4 && p[4].Length > 0) { s.Industry = p[4]; s.IndustryNo = Array.IndexOf(Industries, p[4]) + 1; }
                        break;
                    case Kind.Futures:
                        s.Sigma = p.Length > 5 ? double.Parse(p[5], System.Globalization.CultureInfo.InvariantCulture) : 0.011;
                        s.Beta = 0.3 * s.Sigma / 0.011; s.FloatShares = 2e6; s.Turn = 0.6;
                        if (p.Length > 6) s.Decimals = int.Parse(p[6]);
                        break;
                    default: s.Beta = 0.8 + 0.6 * r.U(); s.Sigma = 0.015 + 0.015 * r.U(); s.FloatShares = 3e11 / s.Base * (0.2 + r.U()); s.Turn = 0.008 + 0.01 * r.U(); break;
                }
                s.FloatShares = Math.Round(s.FloatShares / 100) * 100;
                if (s.Kind != Kind.Index) s.Turn *= Math.Min(1, 2e9 / s.FloatShares);
                s.TotalShares = s.FloatShares;
                all.Add(s);
            }
            return all;
        }
    }

    /// <summary>确定性随机数（SplitMix64）：同一 (种子, 日, 用途) 永远给出同一串数。</summary>
    public struct Rng
    {
        ulong _s;
        public Rng(ulong seed, long day, int salt) { _s = Mix(seed ^ Mix((ulong)day * 0x9E3779B97F4A7C15UL + (ulong)salt)); }
        static ulong Mix(ulong z)
        {
            z += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
        public static ulong Hash(int seed, string s)
        {
            ulong h = 14695981039346656037UL ^ (ulong)seed;
            foreach (char c in s) { h ^= c; h *= 1099511628211UL; }
            return Mix(h);
        }
        public ulong Next() { _s += 0x9E3779B97F4A7C15UL; return Mix(_s); }
        /// <summary>(0,1) 均匀。</summary>
        public double U() { return ((Next() >> 11) + 0.5) / 9007199254740992.0; }
        /// <summary>标准正态。</summary>
        public double N() { return Math.Sqrt(-2 * Math.Log(U())) * Math.Cos(2 * Math.PI * U()); }
        public int Int(int lo, int hi) { return hi <= lo ? lo : lo + (int)(U() * (hi - lo)); }
    }
}
