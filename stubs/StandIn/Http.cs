// 替身：HTTP 服务 —— 代替程序访问的各个网站（行情、推送、AI）和程序自家的服务器。
// 程序设了 CHANALERT_HTTP_BASE=http://127.0.0.1:PORT 后把 https://HOST/PATH?Q 改发到 BASE/HOST/PATH?Q，
// 所以这里路径的第一段就是原来的主机名；自家服务器 CHANALERT_SERVER=BASE/own 的第一段是 own。
// 各端点在自己的文件里用 Http.Route(主机, 路径前缀, 处理) 挂上来。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIn
{
    /// <summary>一次请求：Host 是第一段（原主机名或 own），Path 是其后的路径（以 / 开头，不含 ?），Query 是解开的参数。</summary>
    public class Req
    {
        public string Method = "GET", Host = "", Path = "/", RawQuery = "", Body = "";
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public HttpListenerContext Ctx;
        public int Status;
        public long Bytes;

        public string Q(string key, string def = "") { string v; return Query.TryGetValue(key, out v) ? v : def; }
        /// <summary>逗号分隔的代码表：取 ?key=a,b，或写在路径里的 /key=a,b（腾讯 q=、新浪 list= 就这么写）。</summary>
        public List<string> Codes(string key)
        {
            string v = Q(key);
            if (v.Length == 0 && Path.StartsWith("/" + key + "=")) v = Unescape(Path.Substring(key.Length + 2));
            var l = new List<string>();
            foreach (var c in v.Split(',')) if (c.Trim().Length > 0) l.Add(c.Trim());
            return l;
        }
        public string Header(string name) { return Ctx == null ? null : Ctx.Request.Headers[name]; }

        public void Send(int status, string contentType, byte[] data)
        {
            Status = status; Bytes = data.Length;
            var r = Ctx.Response;
            r.StatusCode = status;
            r.ContentType = contentType;
            r.ContentLength64 = data.Length;
            r.OutputStream.Write(data, 0, data.Length);
            r.OutputStream.Close();
        }
        public void Text(string s, string contentType = "text/plain; charset=utf-8", int status = 200) { Send(status, contentType, Encoding.UTF8.GetBytes(s)); }
        public void Json(string s, int status = 200) { Text(s, "application/json; charset=utf-8", status); }
        /// <summary>GBK 编码的文本（腾讯、新浪的行情串就是 GBK）。</summary>
        public void Gbk(string s, string contentType = "text/html; charset=GBK") { Send(200, contentType, Encoding.GetEncoding("GBK").GetBytes(s)); }

        /// <summary>解 a=1&amp;b=2 这种串（+ 当空格）。</summary>
        public static Dictionary<string, string> ParseQuery(string q)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (q ?? "").Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq), v = eq < 0 ? "" : part.Substring(eq + 1);
                d[Unescape(k)] = Unescape(v);
            }
            return d;
        }
        public static string Unescape(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
    }

    public static class Http
    {
        class RouteEntry { public string Host, Path; public Action<Req> Handler; }
        static readonly List<RouteEntry> Routes = new List<RouteEntry>();
        static HttpListener _listener;
        public static Action<string> Log = s => Console.WriteLine(s);

        /// <summary>挂一个端点。host 为原主机名（如 qt.gtimg.cn）、own 或 *（任意）；
        /// path 按前缀匹配；以 * 开头时拿整条路径（含第一段）按后缀匹配（如 "*/chat/completions"）。同一请求取主机最具体、路径最长的那条。</summary>
        public static void Route(string host, string path, Action<Req> handler)
        {
            lock (Routes) Routes.Add(new RouteEntry { Host = host.ToLowerInvariant(), Path = path, Handler = handler });
        }

        static RouteEntry Match(string host, string path)
        {
            RouteEntry best = null; int bestScore = -1;
            lock (Routes)
                foreach (var r in Routes)
                {
                    if (r.Host != "*" && r.Host != host) continue;
                    bool ok = r.Path.StartsWith("*") ? ("/" + host + path).EndsWith(r.Path.Substring(1), StringComparison.Ordinal) : path.StartsWith(r.Path, StringComparison.Ordinal);
                    if (!ok) continue;
                    int score = (r.Host == "*" ? 0 : 10000) + r.Path.Length;
                    if (score > bestScore) { best = r; bestScore = score; }
                }
            return best;
        }

        public static void Start(int port)
        {
            Stop();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            _listener = l;
            var t = new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = l.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public static void Stop()
        {
            var l = _listener; _listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch { }
        }

        static void Serve(HttpListenerContext ctx)
        {
            var req = new Req { Ctx = ctx, Method = ctx.Request.HttpMethod };
            string raw = ctx.Request.RawUrl ?? "/";
            try
            {
                int qm = raw.IndexOf('?');
                string path = qm < 0 ? raw : raw.Substring(0, qm);
                req.RawQuery = qm < 0 ? "" : raw.Substring(qm + 1);
                req.Query = Req.ParseQuery(req.RawQuery);
                path = path.TrimStart('/');
                int sl = path.IndexOf('/');
                req.Host = (sl < 0 ? path : path.Substring(0, sl)).ToLowerInvariant();
                req.Path = sl < 0 ? "/" : path.Substring(sl);
                if (ctx.Request.HasEntityBody)
                    using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) req.Body = sr.ReadToEnd();
                var route = Match(req.Host, req.Path);
                if (route == null) req.Text("no stand-in route for " + req.Host + req.Path, "text/plain; charset=utf-8", 404);
                else route.Handler(req);
            }
            catch (Exception ex)
            {
                try { req.Text("stand-in error: " + ex.Message, "text/plain; charset=utf-8", 500); } catch { }
                Log("  ! " + ex);
            }
            finally
            {
                Log(DateTime.Now.ToString("HH:mm:ss.fff") + " " + req.Method + " " + raw + " -> " + req.Status + " (" + req.Bytes + " B)");
                try { ctx.Response.Close(); } catch { }
            }
        }
    }
}
