using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChanAlert.Data
{
    /// <summary>
    /// 轻量 JSON 读取器（各行情接口的返回都用它解析）。
    /// 按 key / 下标取值永远不返回 null：取不到就是一个 Exists=false 的空节点，
    /// 所以 root["data"]["pool"][0]["c"].AsString() 这样一路点下去不会抛空引用。
    /// 数字写成字符串（"12.3"）时 AsDouble / AsInt 照样能转。
    /// </summary>
    public class Js
    {
        enum K { Missing, Null, Bool, Num, Str, Arr, Obj }

        K _k;
        string _s;
        double _n;
        bool _b;
        List<Js> _arr;
        Dictionary<string, Js> _obj;

        static readonly Js Missing = new Js { _k = K.Missing };

        public bool Exists { get { return _k != K.Missing; } }
        public bool IsArr { get { return _k == K.Arr; } }

        public int Count
        {
            get
            {
                if (_k == K.Arr) return _arr.Count;
                if (_k == K.Obj) return _obj.Count;
                return 0;
            }
        }

        /// <summary>对象的全部 key（不是对象时为空）。</summary>
        public IEnumerable<string> Keys
        {
            get { return _k == K.Obj ? (IEnumerable<string>)_obj.Keys : new string[0]; }
        }

        public Js this[string key]
        {
            get
            {
                Js v;
                if (_k == K.Obj && key != null && _obj.TryGetValue(key, out v)) return v;
                return Missing;
            }
        }

        public Js this[int i]
        {
            get
            {
                if (_k == K.Arr && i >= 0 && i < _arr.Count) return _arr[i];
                return Missing;
            }
        }

        public string AsString()
        {
            switch (_k)
            {
                case K.Str: return _s;
                case K.Num: return _n.ToString(CultureInfo.InvariantCulture);
                case K.Bool: return _b ? "true" : "false";
                default: return "";
            }
        }

        public double AsDouble()
        {
            switch (_k)
            {
                case K.Num: return _n;
                case K.Bool: return _b ? 1 : 0;
                case K.Str:
                    double d;
                    string t = _s.Trim().TrimEnd('%');
                    return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
                default: return 0;
            }
        }

        public int AsInt()
        {
            double d = AsDouble();
            if (d >= int.MaxValue) return int.MaxValue;
            if (d <= int.MinValue) return int.MinValue;
            return (int)d;
        }

        /// <summary>解析 JSON 文本；格式不对时抛 FormatException。</summary>
        public static Js Parse(string text)
        {
            if (text == null) throw new FormatException("JSON 为空");
            int p = 0;
            Js v = Value(text, ref p);
            Ws(text, ref p);
            if (p < text.Length) throw new FormatException("JSON 末尾有多余内容 @" + p);
            return v;
        }

        static void Ws(string t, ref int p)
        {
            while (p < t.Length && (t[p] == ' ' || t[p] == '\t' || t[p] == '\r' || t[p] == '\n' || t[p] == '\uFEFF')) p++;
        }

        static Js Value(string t, ref int p)
        {
            Ws(t, ref p);
            if (p >= t.Length) throw new FormatException("JSON 提前结束");
            char c = t[p];
            if (c == '{')
            {
                var o = new Js { _k = K.Obj, _obj = new Dictionary<string, Js>() };
                p++; Ws(t, ref p);
                if (p < t.Length && t[p] == '}') { p++; return o; }
                while (true)
                {
                    Ws(t, ref p);
                    if (p >= t.Length || t[p] != '"') throw new FormatException("JSON 对象缺 key @" + p);
                    string key = Str(t, ref p);
                    Ws(t, ref p);
                    if (p >= t.Length || t[p] != ':') throw new FormatException("JSON 缺冒号 @" + p);
                    p++;
                    o._obj[key] = Value(t, ref p);
                    Ws(t, ref p);
                    if (p < t.Length && t[p] == ',') { p++; continue; }
                    if (p < t.Length && t[p] == '}') { p++; return o; }
                    throw new FormatException("JSON 对象未闭合 @" + p);
                }
            }
            if (c == '[')
            {
                var a = new Js { _k = K.Arr, _arr = new List<Js>() };
                p++; Ws(t, ref p);
                if (p < t.Length && t[p] == ']') { p++; return a; }
                while (true)
                {
                    a._arr.Add(Value(t, ref p));
                    Ws(t, ref p);
                    if (p < t.Length && t[p] == ',') { p++; continue; }
                    if (p < t.Length && t[p] == ']') { p++; return a; }
                    throw new FormatException("JSON 数组未闭合 @" + p);
                }
            }
            if (c == '"') return new Js { _k = K.Str, _s = Str(t, ref p) };
            if (Word(t, ref p, "true")) return new Js { _k = K.Bool, _b = true };
            if (Word(t, ref p, "false")) return new Js { _k = K.Bool, _b = false };
            if (Word(t, ref p, "null")) return new Js { _k = K.Null };
            int st = p;
            while (p < t.Length && "+-0123456789.eE".IndexOf(t[p]) >= 0) p++;
            double d;
            if (p == st || !double.TryParse(t.Substring(st, p - st), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new FormatException("JSON 无法识别的值 @" + st);
            return new Js { _k = K.Num, _n = d };
        }

        static bool Word(string t, ref int p, string w)
        {
            if (string.CompareOrdinal(t, p, w, 0, w.Length) != 0) return false;
            p += w.Length;
            return true;
        }

        static string Str(string t, ref int p)
        {
            p++; // 跳过开头引号
            var sb = new StringBuilder();
            while (p < t.Length)
            {
                char c = t[p++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (p >= t.Length) break;
                char e = t[p++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (p + 4 > t.Length) throw new FormatException("JSON \\u 转义不完整");
                        sb.Append((char)int.Parse(t.Substring(p, 4), NumberStyles.HexNumber));
                        p += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("JSON 字符串未闭合");
        }
    }
}
