// 替身：OpenAI 兼容的大模型接口 POST …/chat/completions（豆包、智谱、DeepSeek、通义…任意主机）。
// 没带 Bearer Key 按 OpenAI 的 401 错误格式回答；否则读最后一条 user 消息，从里面的代码、涨跌幅和数字写一段简短分析，
// 按 chat.completion 的格式回答。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIn
{
    public static class AiChat
    {
        static int _seq;

        public static void Register() { Http.Route("*", "*/chat/completions", Chat); }

        static void Chat(Req r)
        {
            string auth = r.Header("Authorization") ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
            {
                r.Json(Json.Obj("error", new Json.Raw(Json.Obj("message", "Incorrect API key provided.", "type", "invalid_request_error", "param", null, "code", "invalid_api_key"))), 401);
                return;
            }
            object body;
            try { body = Json.Parse(r.Body); }
            catch (Exception e) { r.Json(Json.Obj("error", new Json.Raw(Json.Obj("message", "请求体不是合法 JSON: " + e.Message, "type", "invalid_request_error"))), 400); return; }
            var d = body as Dictionary<string, object>;
            object msgs = null;
            if (d != null) d.TryGetValue("messages", out msgs);
            string user = "";
            var list = msgs as List<object>;
            if (list != null)
                foreach (var m in list) if (Json.Str(m, "role") == "user") user = Json.Str(m, "content");
            if (user.Length == 0) { r.Json(Json.Obj("error", new Json.Raw(Json.Obj("message", "messages 里没有 user 消息", "type", "invalid_request_error"))), 400); return; }
            string text = Analyze(user);
            int id = Interlocked.Increment(ref _seq);
            r.Json(Json.Obj("id", "chatcmpl-standin-" + id, "object", "chat.completion", "created", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds,
                "model", d == null ? "" : Json.Str(d, "model"),
                "choices", new Json.Raw("[" + Json.Obj("index", 0, "message", new Json.Raw(Json.Obj("role", "assistant", "content", text)), "finish_reason", "stop") + "]"),
                "usage", new Json.Raw(Json.Obj("prompt_tokens", user.Length, "completion_tokens", text.Length, "total_tokens", user.Length + text.Length))));
        }

        /// <summary>从提示里抽出代码、百分数和其余数字，写几句结论。</summary>
        public static string Analyze(string prompt)
        {
            var inv = CultureInfo.InvariantCulture;
            var codes = Regex.Matches(prompt, @"(?<![0-9A-Za-z])(?:sh|sz|bj)?[0-9]{6}(?![0-9])").Cast<Match>().Select(m => m.Value).Distinct().ToList();
            var pcts = Regex.Matches(prompt, @"[-+]?[0-9]+(?:\.[0-9]+)?(?=\s*%)").Cast<Match>().Select(m => double.Parse(m.Value, inv)).ToList();
            var nums = Regex.Matches(Regex.Replace(prompt, @"(?:sh|sz|bj)?[0-9]{6}(?![0-9])|[-+]?[0-9]+(?:\.[0-9]+)?\s*%", " "), @"[-+]?[0-9]+(?:\.[0-9]+)?")
                .Cast<Match>().Select(m => double.Parse(m.Value, inv)).ToList();
            var sb = new StringBuilder();
            sb.Append("【简要分析】");
            if (codes.Count > 0) sb.Append("涉及 ").Append(codes.Count).Append(" 个代码（").Append(string.Join("、", codes.Take(5))).Append(codes.Count > 5 ? " 等" : "").Append("）。");
            if (pcts.Count > 0)
            {
                double avg = pcts.Average(), up = pcts.Count(x => x > 0), down = pcts.Count(x => x < 0);
                sb.Append("给出的 ").Append(pcts.Count).Append(" 个百分比里最高 ").Append(pcts.Max().ToString("+0.##;-0.##;0", inv)).Append("%，最低 ")
                  .Append(pcts.Min().ToString("+0.##;-0.##;0", inv)).Append("%，平均 ").Append(avg.ToString("+0.##;-0.##;0", inv)).Append("%，正 ")
                  .Append(up).Append(" 负 ").Append(down).Append("。");
                sb.Append(avg >= 2 ? "整体偏强，注意追高风险，等回踩确认再考虑。" : avg <= -2 ? "整体偏弱，先看止跌信号，不宜抄底。" : "整体震荡，方向未明，控制仓位。");
            }
            if (nums.Count > 0)
                sb.Append("其余数字 ").Append(nums.Count).Append(" 个，范围 ").Append(nums.Min().ToString("0.##", inv)).Append(" ~ ").Append(nums.Max().ToString("0.##", inv)).Append("。");
            if (codes.Count == 0 && pcts.Count == 0 && nums.Count == 0) sb.Append("提示里没有可用的数据，无法给出结论。");
            sb.Append("\n以上仅据所给数据归纳，不构成投资建议。");
            return sb.ToString();
        }
    }
}
