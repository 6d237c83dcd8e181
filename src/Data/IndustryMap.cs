using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 个股 → 所属行业（通达信行业）。数据取自通达信目录 T0002\hq_cache：
    ///   tdxhy.cfg  每行 市场|代码|行业代码(T…)|…   （市场 0=深 1=沪 2=京）
    ///   tdxzs.cfg  每行 名称|板块指数代码|类型|…|行业代码
    /// 细分行业代码找不到名称时，逐级截短到上一级行业（T1001 → T10）。
    /// </summary>
    public static class IndustryMap
    {
        static readonly object _lk = new object();
        static Dictionary<string, string> _map;   // sh600000 → 行业名
        static string _root;

        /// <summary>行业名；不认识的代码给空串。</summary>
        public static string Text(string code)
        {
            var m = Map();
            string name;
            return m != null && !string.IsNullOrEmpty(code) && m.TryGetValue(MarketData.Normalize(code), out name) ? name : "";
        }

        /// <summary>有行业归属的股票只数。</summary>
        public static int Count { get { var m = Map(); return m == null ? 0 : m.Count; } }

        /// <summary>后台先读一遍，免得第一次用时卡界面。</summary>
        public static void Warmup()
        {
            new Thread(delegate () { try { Map(); } catch (Exception ex) { ErrLog.Note("IndustryMap.Warmup", ex); } })
            { IsBackground = true, Name = "IndustryMap" }.Start();
        }

        static Dictionary<string, string> Map()
        {
            string root = TdxLocalSource.FindRoot();
            lock (_lk)
            {
                if (_map != null && root == _root) return _map;
                if (root == null) return _map;
                try { _map = Load(Path.Combine(root, "T0002", "hq_cache")); }
                catch (Exception ex) { ErrLog.Note("IndustryMap.Load", ex); _map = new Dictionary<string, string>(); }
                _root = root;
                return _map;
            }
        }

        static Dictionary<string, string> Load(string dir)
        {
            var map = new Dictionary<string, string>();
            string hy = Path.Combine(dir, "tdxhy.cfg"), zs = Path.Combine(dir, "tdxzs.cfg");
            if (!File.Exists(hy) || !File.Exists(zs)) return map;
            var names = new Dictionary<string, string>();
            foreach (string ln in File.ReadAllLines(zs, TdxImport.Gbk))
            {
                string[] f = ln.Split('|');
                if (f.Length >= 6 && f[5].Length > 0 && !names.ContainsKey(f[5])) names[f[5]] = f[0].Trim();
            }
            foreach (string ln in File.ReadAllLines(hy, TdxImport.Gbk))
            {
                string[] f = ln.Split('|');
                if (f.Length < 3 || f[1].Length != 6) continue;
                string pre = f[0] == "1" ? "sh" : f[0] == "2" ? "bj" : f[0] == "0" ? "sz" : null;
                if (pre == null) continue;
                for (string t = f[2].Trim(); t.Length > 1; t = t.Substring(0, t.Length - 2))
                {
                    string name;
                    if (names.TryGetValue(t, out name)) { map[pre + f[1]] = name; break; }
                }
            }
            return map;
        }
    }
}
