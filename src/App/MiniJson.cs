using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 云端历史那种“顶层几个数组、数组里是扁平对象”的 JSON：
    /// Items 把某个数组的每个对象摊成 key→文本；Str 取顶层某个 key 的文本。
    /// 解析不了或没有这个 key 时给空，不抛异常。
    /// </summary>
    public static class MiniJson
    {
        public static List<Dictionary<string, string>> Items(string json, string path)
        {
            var list = new List<Dictionary<string, string>>();
            Js arr = Node(json, path);
            if (arr == null || !arr.IsArr) return list;
            for (int i = 0; i < arr.Count; i++)
            {
                Js o = arr[i];
                var m = new Dictionary<string, string>();
                foreach (string k in o.Keys) m[k] = o[k].AsString();
                list.Add(m);
            }
            return list;
        }

        public static string Str(string json, string key)
        {
            Js n = Node(json, key);
            return n == null ? "" : n.AsString();
        }

        static Js Node(string json, string path)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                Js n = Js.Parse(json);
                foreach (string part in path.Split('.')) n = n[part];
                return n;
            }
            catch (Exception ex) { ErrLog.Note("MiniJson.Node", ex); return null; }
        }
    }
}
