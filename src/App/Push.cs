/*
 * Sends a signal message to a phone through one of several HTTP push channels, and batches signals
 * so a burst goes out as one message. Channels describes every channel for a settings UI, Find
 * looks one up by key, and Send routes to a per-channel sender chosen by cfg.PushChannel. Each
 * sender builds its payload (JSON through J, a form body or a URL), calls Post or Get, and judges
 * the reply with OkJson, so failures surface as false plus a text in err. PushQueue buffers lines
 * under a lock and, on each Tick, hands a ready batch to one background thread that calls
 * Push.Send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ChanAlert.App
{
    /// <summary>
    /// 推送到手机（微信）的多渠道发送器。
    ///
    /// 所有渠道都是：一次 HTTPS POST/GET，十几行 JSON，零依赖、零 SDK。
    /// 为什么不用微信机器人/公众号模板消息：需要绑公众号、模板审核、个微号风控，
    /// 散户根本搞不定；而 PushPlus / Server酱 / Bark / 钉钉 / 企业微信 / 飞书
    /// 都是"填一个令牌或 Webhook 就能用"，门槛最低。
    /// </summary>
    public static class Push
    {
        /// <summary>
        /// Describes one channel for the settings UI; Key must match the case labels in Send, and
        /// the two Need flags say which config field (PushToken or PushWebhook) that sender reads.
        /// </summary>
        public class ChannelInfo
        {
            public string Key;          // 存到 config 里的值
            public string Name;         // 下拉框显示
            public string TokenLabel;   // 输入框标签；为空表示不需要
            public string BindUrl;       // 点【绑定/登录】后用浏览器打开的地址
            public string QrImageUrl;    // 可选：绑定二维码图片地址（点【显示二维码】后内嵌显示）
            public string QrHint;        // 二维码下方的小字提示
            public bool NeedToken;       // 需要填令牌
            public bool NeedWebhook;     // 需要填 Webhook
            public string Help;          // 一段说明
        }

        /// <summary>
        /// A fresh list is built on every call, so callers may change their copy without affecting
        /// later calls.
        /// </summary>
        public static List<ChannelInfo> Channels()
        {
            return new List<ChannelInfo>()
            {
                new ChannelInfo
                {
                    // The "off" entry is first on purpose: Find falls back to index 0 for any
                    // unknown key.
                    Key = "off", Name = "不推送", NeedToken = false, NeedWebhook = false,
                    Help = "关闭推送。信号只在本地响铃 + 记入 signals.csv。",
                },
                new ChannelInfo
                {
                    Key = "wxpusher", Name = "WxPusher (推荐·微信)",
                    TokenLabel = "SPT 令牌",
                    BindUrl = "https://wxpusher.zjiecode.com/docs/spt.html",
                    QrImageUrl = "https://wxpusher.zjiecode.com/api/qrcode/RwjGLMOPTYp35zSYQr0HxbCPrV9eU0wKVBXU1D5VVtya0cQXEJWPjqBdW3gKLifS.jpg",
                    QrHint = "扫码 → 按页面提示获取以 SPT_ 开头的令牌 → 粘到下面",
                    NeedToken = true, NeedWebhook = false,
                    Help = "点【显示二维码】→ 微信扫码 → 按提示拿到 SPT_ 开头的令牌, 粘到下面。\r\n"
                         + "永久免费, 单个微信号每天可收 2000 条(PushPlus 的 10 倍)。\r\n"
                         + "额度算在你自己头上, 与其他人互不影响。\r\n"
                         + "【收不到消息时】手机需装 WxPusher App, 或在公众号 我的-我的订阅 里\r\n"
                         + "把「WxPusher官方-极简推送」打开。详见 wxpusher.zjiecode.com/download",
                },
                new ChannelInfo
                {
                    Key = "pushplus", Name = "PushPlus (微信)",
                    TokenLabel = "Token",
                    BindUrl = "https://www.pushplus.plus/",
                    QrHint = "扫码登录 → 复制页面上的 token → 粘到下面",
                    NeedToken = true, NeedWebhook = false,
                    Help = "点【显示二维码】扫码, 或点【打开绑定页面】。\r\n"
                         + "登录后复制 token 粘到下面。免费版每天 200 条(注意 1 分钟最多 5 次)。",
                },
                new ChannelInfo
                {
                    Key = "serverchan", Name = "Server酱 (微信)",
                    TokenLabel = "SendKey",
                    BindUrl = "https://sct.ftqq.com/",
                    QrHint = "扫码登录 → 复制 SendKey → 粘到下面",
                    NeedToken = true, NeedWebhook = false,
                    Help = "扫码登录后复制 SendKey。注意: 免费版每天仅 5 条, 只适合当备用。",
                },
                new ChannelInfo
                {
                    Key = "dingtalk", Name = "钉钉群机器人",
                    TokenLabel = "",
                    BindUrl = "https://open.dingtalk.com/",
                    NeedToken = false, NeedWebhook = true,
                    Help = "钉钉建个群(只有自己也行) → 群设置 → 智能群助手 → 添加机器人\r\n"
                         + "→ 自定义 → 复制 Webhook 地址粘到下面。\r\n"
                         + "完全免费, 无每日条数限制(20条/分钟)。",
                },
                new ChannelInfo
                {
                    Key = "wecom", Name = "企业微信群机器人",
                    TokenLabel = "",
                    BindUrl = "https://work.weixin.qq.com/",
                    NeedToken = false, NeedWebhook = true,
                    Help = "企业微信建群 → 群设置 → 群机器人 → 添加 → 复制 Webhook 地址。\r\n"
                         + "完全免费, 无每日条数限制。",
                },
                new ChannelInfo
                {
                    Key = "feishu", Name = "飞书群机器人",
                    TokenLabel = "",
                    BindUrl = "https://www.feishu.cn/",
                    NeedToken = false, NeedWebhook = true,
                    Help = "飞书建群 → 设置 → 群机器人 → 添加 → 自定义机器人 → 复制 Webhook。",
                },
                new ChannelInfo
                {
                    Key = "bark", Name = "Bark (仅 iPhone)",
                    TokenLabel = "Key 或完整地址",
                    BindUrl = "https://bark.day.app/",
                    NeedToken = true, NeedWebhook = false,
                    Help = "iPhone 装 Bark App, 打开后复制那串 Key。完全免费无限制。",
                },
            };
        }

        public static ChannelInfo Find(string key)
        {
            // The comparison is exact and case-sensitive, unlike Send, which trims and lowercases
            // the configured key; a null key matches nothing and falls through.
            foreach (var c in Channels()) if (c.Key == key) return c;
            // Unknown or null keys resolve to the first entry, the "off" channel.
            return Channels()[0];
        }

        /// <summary>发一条消息；正常返回 true，否则 err 里是原因。</summary>
        public static bool Send(AppConfig cfg, string title, string body, out string err)
        {
            err = "";
            // A null channel counts as "off"; trimming and lowercasing lets " WeCom " still reach
            // the "wecom" case.
            string ch = (cfg.PushChannel ?? "off").Trim().ToLower();
            if (ch.Length == 0 || ch == "off") { err = "推送未开启"; return false; }
            // Network errors that escape a sender, such as a WebException rethrown by ReadResp,
            // are caught here and turned into a shortened err instead of an exception.
            try
            {
                switch (ch)
                {
                    case "wxpusher":   return SendWxPusher(cfg.PushToken, title, body, out err);
                    case "pushplus":   return SendPushPlus(cfg.PushToken, title, body, out err);
                    case "serverchan": return SendServerChan(cfg.PushToken, title, body, out err);
                    case "bark":       return SendBark(cfg.PushToken, title, body, out err);
                    case "dingtalk":   return SendDingTalk(cfg.PushWebhook, title, body, out err);
                    case "wecom":      return SendWeCom(cfg.PushWebhook, title, body, out err);
                    case "feishu":     return SendFeishu(cfg.PushWebhook, title, body, out err);
                    default: err = "未知渠道: " + ch; return false;
                }
            }
            catch (Exception e) { err = Short(e.Message); return false; }
        }

        /// <summary>
        /// Token-based channels read cfg.PushToken; the webhook-based ones read cfg.PushWebhook.
        /// </summary>
        private static bool SendWxPusher(string spt, string title, string body, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(spt)) { err = "没填 SPT 令牌"; return false; }
            spt = spt.Trim();

            // 正常情况: SPT 令牌(以 SPT_ 开头)。纯推送接口, 不需要填 appToken。
            if (spt.StartsWith("SPT_", StringComparison.OrdinalIgnoreCase))
            {
                string json = "{\"spt\":" + J(spt)
                    + ",\"summary\":" + J(title)
                    + ",\"content\":" + J(body)
                    + ",\"contentType\":1}";
                string resp = Post("https://wxpusher.zjiecode.com/api/send/message/simple-push",
                                   json, "application/json");
                return OkJson(resp, out err);
            }

            // 填的是 http 开头的地址时, 直接 GET 该地址, 按返回内容判断成败。
            if (spt.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // A full http or https address is fetched as-is and its reply judged by OkJson, so
                // the address itself must carry whatever the service needs.
                string resp = Get(spt);
                return OkJson(resp, out err);
            }

            err = "SPT 令牌应以 SPT_ 开头"; return false;
        }

        private static bool SendPushPlus(string token, string title, string body, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(token)) { err = "没填 Token"; return false; }
            // Title and body go through J so quotes, backslashes and line breaks can't break the
            // JSON.
            string json = "{\"token\":" + J(token.Trim())
                + ",\"title\":" + J(title)
                + ",\"content\":" + J(body)
                + ",\"template\":\"txt\"}";
            string resp = Post("https://www.pushplus.plus/send", json, "application/json");
            return OkJson(resp, out err);
        }

        private static bool SendServerChan(string key, string title, string body, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(key)) { err = "没填 SendKey"; return false; }
            // The SendKey is placed in the URL path, so a key is sent as typed apart from
            // trimming.
            string url = "https://sctapi.ftqq.com/" + key.Trim() + ".send";
            // Form fields are percent-encoded, e.g. a space becomes %20 and a CJK character its
            // UTF-8 bytes in %XX form.
            string form = "title=" + Uri.EscapeDataString(title)
                        + "&desp=" + Uri.EscapeDataString(body);
            string resp = Post(url, form, "application/x-www-form-urlencoded");
            return OkJson(resp, out err);
        }

        private static bool SendBark(string key, string title, string body, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(key)) { err = "没填 Bark Key"; return false; }
            // key 可以是一整串 key, 也可以是完整的推送接口地址(带 /key)。
            key = key.Trim().TrimEnd('/');
            string url;
            // A value starting with http is used as the base address; otherwise it is taken as a
            // bare key on the public Bark server.
            if (key.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = key + "/" + Uri.EscapeDataString(title) + "/" + Uri.EscapeDataString(body);
            else
                url = "https://api.day.app/" + key + "/" + Uri.EscapeDataString(title)
                    + "/" + Uri.EscapeDataString(body);
            // Title and body travel as escaped URL path segments, so very long bodies make very
            // long URLs.
            string resp = Get(url);
            // Bark 成功返回 {"code":200,...}
            return resp != null && resp.IndexOf("\"code\":200") >= 0;
        }

        private static bool SendDingTalk(string hook, string title, string body, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(hook)) { err = "没填 Webhook"; return false; }
            // The text-message payload has no separate title field, so title and body are joined
            // with a line break into one content string.
            string json = "{\"msgtype\":\"text\",\"text\":{\"content\":" + J(title + "\n" + body) + "}}";
            string resp = Post(hook.Trim(), json, "application/json");
            return OkJson(resp, out err);
        }

        private static bool SendWeCom(string hook, string title, string body, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(hook)) { err = "没填 Webhook"; return false; }
            string json = "{\"msgtype\":\"text\",\"text\":{\"content\":" + J(title + "\n" + body) + "}}";
            string resp = Post(hook.Trim(), json, "application/json");
            return OkJson(resp, out err);
        }

        private static bool SendFeishu(string hook, string title, string body, out string err)
        {
            err = "";
            if (string.IsNullOrEmpty(hook)) { err = "没填 Webhook"; return false; }
            // This webhook uses msg_type and a content object with a text field, unlike the other
            // two webhook payloads.
            string json = "{\"msg_type\":\"text\",\"content\":{\"text\":" + J(title + "\n" + body) + "}}";
            string resp = Post(hook.Trim(), json, "application/json");
            return OkJson(resp, out err);
        }

        /// <summary>判断返回的 JSON 是不是成功。各家成功码不一样, 这里做宽松判断。</summary>
        private static bool OkJson(string resp, out string err)
        {
            // Replies are never parsed; success is a literal substring match, so the exact spacing
            // and quoting of the reply decide the outcome.
            err = "";
            if (string.IsNullOrEmpty(resp)) { err = "对方没有返回内容"; return false; }
            // 认作成功: {"code":1000} / {"code":200} / {"errcode":0} / {"StatusCode":0} / {"success":true}
            if (resp.IndexOf("\"code\":1000") >= 0
                || resp.IndexOf("\"code\":200") >= 0
                || resp.IndexOf("code\":0") >= 0
                || resp.IndexOf("\"StatusCode\":0") >= 0
                || resp.IndexOf("\"success\":true") >= 0)
                return true;
            // Any other reply, including a failure body read back by ReadResp, becomes the error
            // text after shortening.
            err = Short(resp);
            return false;
        }

        private static string Short(string s)
        {
            // Line breaks become spaces so the text fits on one log line, and anything longer than
            // 200 characters is cut: a 250-character message keeps its first 200 plus "...".
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > 200 ? s.Substring(0, 200) + "..." : s;
        }

        // ---------------- HTTP ----------------

        public static int TimeoutMs = 12000;

        private static string Post(string url, string body, string contentType)
        {
            // This assigns the process-wide protocol setting on every call, not just for this
            // request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // 老框架默认 TLS1.0, 部分站会拒绝

            // The URL goes through Data.MarketData.Redirect before the request is created, so the
            // address actually contacted is whatever that returns.
            var req = (HttpWebRequest)WebRequest.Create(Data.MarketData.Redirect(url));
            req.Method = "POST";
            req.ContentType = contentType;
            // Timeout covers getting the response, ReadWriteTimeout covers the stream reads and
            // writes, and both use the shared TimeoutMs (12 seconds by default).
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            byte[] buf = Encoding.UTF8.GetBytes(body);
            // ContentLength is the UTF-8 byte count, not the character count: "公告" is 2 characters
            // but 6 bytes.
            req.ContentLength = buf.Length;
            using (Stream s = req.GetRequestStream()) s.Write(buf, 0, buf.Length);
            return ReadResp(req);
        }

        private static string Get(string url)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(Data.MarketData.Redirect(url));
            req.Method = "GET";
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            return ReadResp(req);
        }

        /// <summary>
        /// Returns the body of a successful reply, or the body of an error reply, so callers can
        /// show what the server said.
        /// </summary>
        private static string ReadResp(HttpWebRequest req)
        {
            try
            {
                // Disposing the response, stream and reader in nested using blocks releases the
                // connection even if reading fails.
                using (var resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (var sr = new StreamReader(s, Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException we)
            {
                // 各家失败(比如 token 填错)也会回一段 JSON, 把它读出来给用户看
                if (we.Response != null)
                {
                    try
                    {
                        using (Stream s = we.Response.GetResponseStream())
                        using (var sr = new StreamReader(s, Encoding.UTF8))
                            return sr.ReadToEnd();
                    }
                    catch { }
                }
                // With no readable error body (timeout, DNS or TLS failure), the original
                // exception is rethrown with its stack intact for Send to catch.
                throw;
            }
        }

        /// <summary>把字符串转成 JSON 字符串字面量(带引号, 转义)。</summary>
        public static string J(string s)
        {
            // Null becomes an empty JSON string literal rather than null, so every payload field
            // stays a string.
            if (s == null) return "\"\"";
            var sb = new StringBuilder("\"");
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 32) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }

    /// <summary>
    /// 推送队列：把短时间内多个品种的信号合并成【一条】消息发出去。
    /// 扫描一轮同时点亮多个品种时不会刷屏；按设定的合并秒数缓冲后一次发完。
    /// </summary>
    public class PushQueue
    {
        /// <summary>
        /// _lock guards all four fields below; _busy marks that a send thread is running, so at
        /// most one batch is in flight.
        /// </summary>
        private readonly object _lock = new object();
        private List<string> _lines = new List<string>();
        /// <summary>
        /// _firstAt and _title are set only when a line enters an empty buffer, so the merge window
        /// runs from the oldest waiting line and a single-line batch uses that first line's title.
        /// </summary>
        private DateTime _firstAt = DateTime.MinValue;
        private bool _busy = false;
        private string _title = "";

        /// <summary>登记一条信号。title/line 都是已经拼好的纯文本。</summary>
        public void Enqueue(string title, string line)
        {
            // Enqueue only records the line; sending happens later from Tick.
            lock (_lock)
            {
                _lines.Add(line);
                if (_lines.Count == 1) { _firstAt = DateTime.Now; _title = title; }
            }
        }

        public int Pending
        {
            get { lock (_lock) return _lines.Count; }
        }

        /// <summary>每秒调一次。到时间才合并发送，绝不阻塞调用线程。</summary>
        public void Tick(AppConfig cfg, Action<string> log)
        {
            // The ready batch is copied and the buffer reset while holding the lock, then sent
            // outside it, so Enqueue is never blocked by network time.
            List<string> send = null;
            string title = null;
            lock (_lock)
            {
                // While a batch is sending, new lines keep piling up and are checked again after
                // the thread clears _busy.
                if (_busy) return;
                if (_lines.Count == 0) return;
                double wait = (DateTime.Now - _firstAt).TotalSeconds;
                // Merge windows below 5 seconds are raised to 5. Example: PushMergeSec = 3 and a
                // first line at t = 0 gives no send at t = 4 and a send at the first tick from t =
                // 5, unless 25 lines arrive sooner.
                int merge = cfg.PushMergeSec < 5 ? 5 : cfg.PushMergeSec;
                if (wait < merge && _lines.Count < 25) return; // 还没到窗口，继续攒

                send = new List<string>(_lines);
                title = _title;
                _lines.Clear();
                _firstAt = DateTime.MinValue;
                _busy = true;
            }
            try
            {
                // A batch of several lines gets a count title such as "天枢量化 3 条信号"; a single line
                // keeps the title it was enqueued with.
                string t = send.Count > 1 ? string.Format("{0} {1} 条信号", "天枢量化", send.Count) : title;
                // A background thread does the HTTP work so Tick returns at once and the thread
                // can't keep the process alive on exit.
                new Thread(delegate()
                {
                    try
                    {
                        string body = BuildBatchBody(send);
                        string err;
                        bool ok = Push.Send(cfg, t, body, out err);
                        if (log != null) log(ok ? ("推送成功 " + send.Count + " 条") : ("推送失败: " + err));
                    }
                    catch { }
                    finally { lock (_lock) { _busy = false; } }
                }) { IsBackground = true }.Start();
            }
            catch { lock (_lock) { _busy = false; } }
        }

        public void Clear()
        {
            // Clearing resets the merge window as well, and it doesn't affect a batch that is
            // already sending.
            lock (_lock) { _lines.Clear(); _firstAt = DateTime.MinValue; }
        }

        /// <summary>把一批信号拼成一条消息（微信/钉钉里每条一行，手机上一目了然）。</summary>
        public static string BuildBatchBody(List<string> lines)
        {
            var sb = new System.Text.StringBuilder();
            // An empty or null list gives an empty string with no disclaimer line.
            if (lines == null || lines.Count == 0) return "";
            // At most 40 lines are listed; with 45 lines the first 40 appear, then "... 还有 5 条".
            int show = lines.Count > 40 ? 40 : lines.Count;
            for (int i = 0; i < show; i++) sb.Append(lines[i]).Append('\n');
            if (lines.Count > show) sb.Append("... 还有 ").Append(lines.Count - show).Append(" 条\n");
            sb.Append('\n');
            // The disclaimer follows a blank line after the listed lines in every non-empty body.
            sb.Append("（程序按固定规则自动计算，仅供技术研究参考，不构成投资建议）");
            return sb.ToString().TrimEnd('\n');
        }
    }
}
