/*
 * Sends one system/user prompt pair to an OpenAI-compatible chat completions endpoint and returns
 * the reply text, or null with a readable reason in err. Chat checks its inputs and normalises the
 * URL, then builds the JSON through BuildBody and Esc. It posts the body with Post and reads the
 * first choice out of the Js-parsed reply. Post turns HTTP error responses into exceptions that
 * carry the status code and a shortened error body, and Chat catches these into err. The only
 * state touched outside a call is the process-wide ServicePointManager.SecurityProtocol.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using ChanAlert.Core;
namespace ChanAlert.Data {
    /// <summary>
    /// AI 辅助。
    ///
    /// 直接走 OpenAI 兼容接口（/chat/completions），豆包、智谱 GLM、DeepSeek、
    /// 通义千问、Moonshot、零一万物……都支持这套，所以只填「接口地址 + Key + 模型名」
    /// 就通用了，不用逐家接 SDK。
    ///
    /// 纯 HTTPS，不依赖任何框架；返回体是 JSON，复用 Js.Parse 取值。
    /// </summary>
    public static class AiClient
    {
        // ===== 常用预设 =====
        public static readonly Preset[] Presets = new[] {
            new Preset("豆包（火山方舟）", "https://ark.cn-beijing.volces.com/api/v3", "doubao-seed-1-6-250615"),
            new Preset("智谱 GLM（有免费模型）", "https://open.bigmodel.cn/api/paas/v4", "glm-4-flash"),
            new Preset("DeepSeek", "https://api.deepseek.com/v1", "deepseek-chat"),
            new Preset("通义千问（阿里云）", "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-turbo"),
        };
        /// <summary>
        /// Plain name, base URL and model triple; Presets only lists them for the caller to pick
        /// from.
        /// </summary>
        public class Preset
        {
            public string Name, BaseUrl, Model;
            public Preset(string n, string u, string m) { Name = n; BaseUrl = u; Model = m; }
        }

        /// <summary>
        /// 发一次 chat completions。失败返回 null，原因写进 err。
        /// baseUrl 可以带不带 /v1、/chat/completions 后缀，都兼容。
        /// </summary>
        public static string Chat(string baseUrl, string apiKey, string model,
                                  string systemPrompt, string userPrompt,
                                  int timeoutSec, out string err)
        {
            // Every failure path overwrites err and returns null, so success leaves err empty.
            err = "";
            if (string.IsNullOrEmpty(baseUrl)) { err = "还没填接口地址"; return null; }
            if (string.IsNullOrEmpty(apiKey))  { err = "还没填 API Key"; return null; }
            if (string.IsNullOrEmpty(model))   { err = "还没填模型名"; return null; }

            string url = baseUrl.Trim();
            while (url.EndsWith("/")) url = url.Substring(0, url.Length - 1);
            if (url.IndexOf("/chat/completions") < 0) url += "/chat/completions";

            string body = BuildBody(model, systemPrompt, userPrompt);
            string resp;
            // Post throws for transport failures and for HTTP error statuses alike; both end up
            // here as one err message.
            try { resp = Post(url, apiKey, body, timeoutSec); }
            catch (Exception e) {
                err = "请求失败: " + e.Message;
                ErrLog.Note("AiClient.Chat", e);
                return null;
            }

            try {
                // 先看是不是接口返回的错误信息
                if (resp.IndexOf("\"choices\"") < 0 && resp.IndexOf("\"error\"") >= 0) {
                    err = "接口报错: " + Cut(resp, 300);
                    return null;
                }
                Js r = Js.Parse(resp);
                Js choices = r["choices"];
                if (!choices.IsArr || choices.Count == 0) {
                    err = "返回里没有 choices: " + Cut(resp, 300);
                    return null;
                }
                // Only the first choice is used.
                string txt = choices[0]["message"]["content"].AsString();
                // 有些推理模型把正文放在 reasoning_content，content 为空
                if (string.IsNullOrEmpty(txt)) txt = choices[0]["message"]["reasoning_content"].AsString();
                if (string.IsNullOrEmpty(txt)) { err = "返回内容为空: " + Cut(resp, 300); return null; }
                // Leading and trailing whitespace is trimmed from the returned text.
                return txt.Trim();
            } catch (Exception e) {
                // Any exception thrown while walking the parsed Js tree lands here, with the raw
                // reply attached for diagnosis.
                err = "解析返回失败: " + e.Message + "  原文: " + Cut(resp, 300);
                ErrLog.Note("AiClient.Parse", e);
                return null;
            }
        }

        // ===== 底层 HTTP =====
        private static string Post(string url, string apiKey, string body, int timeoutSec)
        {
            // 显式 TLS1.2（.NET 4.0/4.5 默认 TLS1.0，http 接口不受影响，
            // 现在大多数 AI 大模型接口都是 https 了）
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            // The URL passes through MarketData.Redirect before the request is created.
            var req = (HttpWebRequest)WebRequest.Create(MarketData.Redirect(url));
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.Headers.Add("Authorization", "Bearer " + apiKey);
            req.UserAgent = "FenlaTix";
            // The timeout has a floor of 5 seconds: 0 or a negative value gives 5000 ms, and 30
            // gives 30000 ms, for both the response wait and stream reads.
            int ms = Math.Max(5, timeoutSec) * 1000;
            req.Timeout = ms;
            req.ReadWriteTimeout = ms;
            // A null Proxy makes the request skip the system default proxy.
            try { req.Proxy = null; } catch { }

            // ContentLength is the UTF-8 byte count, not the character count, and it must be set
            // before the request stream is opened.
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream st = req.GetRequestStream()) st.Write(data, 0, data.Length);

            try {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (Stream st = resp.GetResponseStream())
                using (var sr = new StreamReader(st, Encoding.UTF8))
                    return sr.ReadToEnd();
            } catch (WebException we) {
                // HTTP 4xx/5xx 时把接口返回的错误体取出来给用户看（验 Key / 余额不足等都在里面）
                if (we.Response != null) {
                    // Reading the error body is best effort; if it fails, detail stays empty and
                    // only the status code is reported.
                    string detail = "";
                    try {
                        using (Stream es = we.Response.GetResponseStream())
                        using (var sr = new StreamReader(es, Encoding.UTF8))
                            detail = sr.ReadToEnd();
                    } catch { }
                    var hr = we.Response as HttpWebResponse;
                    string code = (hr != null) ? ((int)hr.StatusCode).ToString() : "?";
                    // The resulting message looks like "HTTP 401  {...}", with the body cut to 300
                    // characters.
                    throw new Exception("HTTP " + code + "  " + Cut(detail, 300));
                }
                // Failures with no response, such as timeouts or name resolution errors, are
                // rethrown unchanged.
                throw;
            }
        }

        /// <summary>
        /// Builds the JSON by hand. The system message is added only when sys is non-empty. The
        /// user message is always present, and a null user becomes an empty content string through
        /// Esc.
        /// </summary>
        private static string BuildBody(string model, string sys, string user)
        {
            var sb = new StringBuilder();
            sb.Append("{\"model\":\"").Append(Esc(model)).Append("\",");
            sb.Append("\"messages\":[");
            if (!string.IsNullOrEmpty(sys))
                sb.Append("{\"role\":\"system\",\"content\":\"").Append(Esc(sys)).Append("\"},");
            sb.Append("{\"role\":\"user\",\"content\":\"").Append(Esc(user)).Append("\"}],");
            // 低温度、关流式：分析要稳、等一次性返回
            sb.Append("\"temperature\":0.3,\"stream\":false}");
            return sb.ToString();
        }

        public static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 32);
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                switch (c) {
                    case '\"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Shortens text for error messages. Null becomes "", line breaks become spaces so the
        /// message stays on one line, and "..." is appended only when the text is longer than n.
        /// </summary>
        private static string Cut(string s, int n)
        {
            if (s == null) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > n ? s.Substring(0, n) + "..." : s;
        }
    }
}
