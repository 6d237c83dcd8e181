using System;

namespace ChanAlert.Data
{
    /// <summary>
    /// 东财口径的代码换算：
    ///   Normalize  任意写法 → sh600000 / sz000001 / bj830799（行情代码）
    ///   Num        → 600000（6 位纯数字）
    ///   Secid      → 1.600000 / 0.000001（东财接口的 secid：沪=1，深/京=0）
    /// </summary>
    public static class EmCode
    {
        public static string Normalize(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string c = code.Trim();
            // 东财 secid 写法 1.600000 / 0.000001
            int dot = c.IndexOf('.');
            if (dot == 1 && c.Length == 8)
            {
                string num = c.Substring(2);
                return c[0] == '1' ? "sh" + num : MarketData.Normalize(num);
            }
            return MarketData.Normalize(c);
        }

        public static string Num(string code)
        {
            string n = Normalize(code);
            if (n.Length == 8 && (n.StartsWith("sh") || n.StartsWith("sz") || n.StartsWith("bj"))) return n.Substring(2);
            return n;
        }

        public static string Secid(string code)
        {
            string n = Normalize(code);
            if (n.Length != 8) return "";
            return (n.StartsWith("sh") ? "1." : "0.") + n.Substring(2);
        }
    }
}
