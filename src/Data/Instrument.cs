using System;
using System.Collections.Generic;

namespace ChanAlert.Data
{
    /// <summary>
    /// 品种识别 + 品种库。
    /// 代码约定：A股 sh/sz/bj+6位；国内期货 nf_RB0（主力）/ nf_EG2701；外盘期货 hf_GC；
    /// 外汇 fx_seurusd；上金所 gds_AUTD；美股 gb_aapl；期权 CON_OP_xxx。
    /// </summary>
    public static class Instrument
    {
        public class Item
        {
            public string Code = "";
            public string Name = "";
            public string Group = "";
            public override string ToString() { return Name + "  " + Code; }
        }

        public static MarketKind KindOf(string code)
        {
            if (string.IsNullOrEmpty(code)) return MarketKind.Unknown;
            string lo = code.Trim().ToLowerInvariant();
            if (lo.Length == 8 && (lo.StartsWith("sh") || lo.StartsWith("sz") || lo.StartsWith("bj")) && IsDigits(lo.Substring(2)))
                return MarketKind.AShare;
            if (lo.StartsWith("nf_")) return MarketKind.CnFutures;
            if (lo.StartsWith("hf_")) return MarketKind.GlobalFutures;
            if (lo.StartsWith("fx_")) return MarketKind.Forex;
            if (lo.StartsWith("gds_")) return MarketKind.GoldTD;
            if (lo.StartsWith("gb_") || lo.StartsWith("us_") || lo.StartsWith("us.")) return MarketKind.USStock;
            if (lo.StartsWith("con_op_")) return MarketKind.Option;
            return MarketKind.Unknown;
        }

        /// <summary>列表/简报里显示的名字：有名字用名字，美股没名字时用 ticker。</summary>
        public static string DisplayName(string code, string name)
        {
            if (!string.IsNullOrEmpty(name) && name != code) return name;
            if (KindOf(code) == MarketKind.USStock) return UsQuote.TickerOf(code);
            return code ?? "";
        }

        static bool IsDigits(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }

        static readonly string[,] _catalog = {
            { "国内期货", "nf_AU0", "沪金主力" }, { "国内期货", "nf_AG0", "沪银主力" }, { "国内期货", "nf_CU0", "沪铜主力" },
            { "国内期货", "nf_RB0", "螺纹钢主力" }, { "国内期货", "nf_I0", "铁矿石主力" }, { "国内期货", "nf_SC0", "原油主力" },
            { "国内期货", "nf_M0", "豆粕主力" }, { "国内期货", "nf_MA0", "甲醇主力" }, { "国内期货", "nf_EG0", "乙二醇主力" },
            { "国内期货", "nf_TA0", "PTA主力" }, { "国内期货", "nf_IF0", "沪深300股指主力" }, { "国内期货", "nf_IC0", "中证500股指主力" },
            { "外盘期货", "hf_GC", "纽约黄金" }, { "外盘期货", "hf_SI", "纽约白银" }, { "外盘期货", "hf_CL", "纽约原油" },
            { "外盘期货", "hf_ES", "标普500指数期货" }, { "外盘期货", "hf_NQ", "纳斯达克指数期货" }, { "外盘期货", "hf_YM", "道琼斯指数期货" },
            { "外汇", "fx_susdcny", "美元人民币" }, { "外汇", "fx_seurusd", "欧元美元" }, { "外汇", "fx_susdjpy", "美元日元" },
            { "外汇", "fx_sgbpusd", "英镑美元" },
        };

        /// <summary>品种库（CatalogForm 勾选添加），按分组排好。</summary>
        public static List<Item> Catalog()
        {
            var list = new List<Item>();
            for (int i = 0; i < _catalog.GetLength(0); i++)
                list.Add(new Item { Group = _catalog[i, 0], Code = _catalog[i, 1], Name = _catalog[i, 2] });
            return list;
        }
    }
}
