// 替身内部用的 JSON 小工具（拼 JSON、读请求体）—— 不代替任何外部服务，只给各端点文件用。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace StandIn
{
    public static class Json
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>字符串字面量（带引号）。ascii=true 时非 ASCII 字符写成 \uXXXX（新浪的写法）。</summary>
        public static string S(string s, bool ascii = false)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20 || (ascii && c > 0x7e)) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>数字（不带引号，最多 dec 位小数）。</summary>
        public static string N(double v, int dec = 2) { return Math.Round(v, dec).ToString("0.########", Inv); }
        public static string F(double v, int dec) { return v.ToString("F" + dec, Inv); }

        /// <summary>按键值对拼一个对象：Obj("a", 1, "b", "x") 里字符串值自动加引号，已是 JSON 的值用 Raw 包一下。</summary>
        public static string Obj(params object[] kv)
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                if (i > 0) sb.Append(',');
                sb.Append(S((string)kv[i])).Append(':').Append(Val(kv[i + 1]));
            }
            return sb.Append('}').ToString();
        }
        public static string Arr(IEnumerable<string> items) { return "[" + string.Join(",", items) + "]"; }
        public class Raw { public string Text; public Raw(string t) { Text = t; } }
        static string Val(object v)
        {
            if (v == null) return "null";
            if (v is Raw) return ((Raw)v).Text;
            if (v is string) return S((string)v);
            if (v is bool) return (bool)v ? "true" : "false";
            if (v is int || v is long) return Convert.ToString(v, Inv);
            return N(Convert.ToDouble(v, Inv), 4);
        }

        /// <summary>读 JSON：对象 → Dictionary&lt;string,object&gt;，数组 → List&lt;object&gt;，数 → double，其余照常。坏 JSON 抛异常。</summary>
        public static object Parse(string s) { int i = 0; var v = Read(s, ref i); return v; }

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Read(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON 不完整");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>(); i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i); string k = (string)Read(s, ref i); Ws(s, ref i);
                    if (s[i++] != ':') throw new FormatException("缺冒号");
                    d[k] = Read(s, ref i); Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] == '}') return d;
                    throw new FormatException("对象没闭合");
                }
            }
            if (c == '[')
            {
                var l = new List<object>(); i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Read(s, ref i)); Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] == ']') return l;
                    throw new FormatException("数组没闭合");
                }
            }
            if (c == '"')
            {
                var sb = new StringBuilder(); i++;
                while (s[i] != '"')
                {
                    if (s[i] == '\\')
                    {
                        char e = s[++i];
                        if (e == 'u') { sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; }
                        else sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e == 'b' ? '\b' : e == 'f' ? '\f' : e);
                    }
                    else sb.Append(s[i]);
                    i++;
                }
                i++;
                return sb.ToString();
            }
            if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == st) throw new FormatException("认不出的 JSON 值");
            return double.Parse(s.Substring(st, i - st), Inv);
        }

        /// <summary>按路径取字符串："text.content"、"messages"…；取不到返回 ""。</summary>
        public static string Str(object root, string path)
        {
            object cur = root;
            foreach (var k in path.Split('.'))
            {
                var d = cur as Dictionary<string, object>;
                if (d == null || !d.TryGetValue(k, out cur)) return "";
            }
            return cur == null ? "" : cur is double ? ((double)cur).ToString(Inv) : cur.ToString();
        }
    }
}
