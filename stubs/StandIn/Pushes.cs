// 替身：手机推送渠道 —— WxPusher、PushPlus、Server酱（sctapi.ftqq.com）、Bark（api.day.app）、钉钉/企业微信/飞书群机器人 Webhook。
// 每条消息记到标准输出和 push.log（在环境变量 STANDIN_DIR 指的目录，没设就是当前目录），按各家自己的成功格式回答；
// 令牌/Webhook 缺了按各家的失败格式回答。WxPusher 的绑定二维码图片也由这里画出来。
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;

namespace StandIn
{
    public static class Pushes
    {
        static int _seq;
        static readonly object Lk = new object();

        public static void Register()
        {
            Http.Route("wxpusher.zjiecode.com", "/api/send/message", WxPusher);
            Http.Route("wxpusher.zjiecode.com", "/api/qrcode/", Qr);
            Http.Route("www.pushplus.plus", "/send", PushPlus);
            Http.Route("sctapi.ftqq.com", "/", ServerChan);
            Http.Route("api.day.app", "/", Bark);
            Http.Route("oapi.dingtalk.com", "/robot/send", r => Robot(r, "dingtalk", "access_token"));
            Http.Route("qyapi.weixin.qq.com", "/cgi-bin/webhook/send", r => Robot(r, "wecom", "key"));
            Http.Route("open.feishu.cn", "/open-apis/bot/v2/hook/", Feishu);
        }

        public static string LogPath()
        {
            string dir = Environment.GetEnvironmentVariable("STANDIN_DIR");
            return Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, "push.log");
        }

        /// <summary>记一条推送：时间、渠道、标题、正文（换行写成 \n，一条一行）。</summary>
        static int Note(string channel, string title, string body)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + channel + "\t" + (title ?? "").Replace("\n", "\\n") + "\t" + (body ?? "").Replace("\r", "").Replace("\n", "\\n");
            Console.WriteLine("  push " + line);
            lock (Lk) File.AppendAllText(LogPath(), line + "\n");
            return Interlocked.Increment(ref _seq);
        }

        static object Body(Req r) { try { return Json.Parse(r.Body); } catch { return null; } }

        static void WxPusher(Req r)
        {
            var b = Body(r);
            string spt = b != null ? Json.Str(b, "spt") : r.Q("spt"), content = b != null ? Json.Str(b, "content") : r.Q("content");
            bool viaAppToken = r.Q("appToken").Length > 0;   // 完整地址 GET /api/send/message/?appToken=..&content=..&uid=..
            if (!viaAppToken && !spt.StartsWith("SPT_", StringComparison.OrdinalIgnoreCase))
            { r.Json(Json.Obj("code", 1001, "msg", "spt不正确", "data", null, "success", false)); return; }
            int id = Note("wxpusher", b != null ? Json.Str(b, "summary") : r.Q("summary"), content);
            r.Json(Json.Obj("code", 1000, "msg", "处理成功", "data", new Json.Raw("[" + Json.Obj("uid", null, "topicId", null, "messageId", id,
                "messageContentId", id, "sendRecordId", id, "code", 1000, "status", "创建发送任务成功") + "]"), "success", true));
        }

        static void PushPlus(Req r)
        {
            var b = Body(r);
            if (b == null || Json.Str(b, "token").Length == 0) { r.Json(Json.Obj("code", 903, "msg", "无效的用户token", "data", null, "count", null)); return; }
            int id = Note("pushplus", Json.Str(b, "title"), Json.Str(b, "content"));
            r.Json(Json.Obj("code", 200, "msg", "请求成功", "data", "standin" + id.ToString("D8"), "count", null));
        }

        static void ServerChan(Req r)
        {
            // POST /{SendKey}.send，表单 title=..&desp=..
            string key = r.Path.Trim('/');
            if (!key.EndsWith(".send") || key.Length <= 5) { r.Json(Json.Obj("code", 40001, "message", "bad pushkey", "data", null)); return; }
            var form = Req.ParseQuery(r.Body);
            foreach (var kv in r.Query) if (!form.ContainsKey(kv.Key)) form[kv.Key] = kv.Value;
            string title, desp;
            form.TryGetValue("title", out title); form.TryGetValue("desp", out desp);
            int id = Note("serverchan", title, desp);
            r.Json(Json.Obj("code", 0, "message", "", "data", new Json.Raw(Json.Obj("pushid", id.ToString(), "readkey", "sk" + id.ToString("x6"), "error", "SUCCESS", "errno", 0))));
        }

        static void Bark(Req r)
        {
            // GET /{key}/{title}/{body} 或 /{key}/{body}
            var p = r.Path.Trim('/').Split('/');
            if (p.Length < 2 || p[0].Length == 0) { r.Json(Json.Obj("code", 400, "message", "failed to get device token", "timestamp", Unix()), 400); return; }
            string title = p.Length > 2 ? Uri.UnescapeDataString(p[1]) : "", body = Uri.UnescapeDataString(p[p.Length - 1]);
            Note("bark", title, body);
            r.Json(Json.Obj("code", 200, "message", "success", "timestamp", Unix()));
        }

        static long Unix() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }

        /// <summary>钉钉 / 企业微信群机器人：{"msgtype":"text","text":{"content":".."}}，成功 {"errcode":0,"errmsg":"ok"}。</summary>
        static void Robot(Req r, string channel, string tokenParam)
        {
            if (r.Q(tokenParam).Length == 0)
            {
                r.Json(channel == "dingtalk" ? Json.Obj("errcode", 300001, "errmsg", "token is not exist") : Json.Obj("errcode", 93000, "errmsg", "invalid webhook url"));
                return;
            }
            var b = Body(r);
            if (b == null) { r.Json(Json.Obj("errcode", 40035, "errmsg", "缺少参数 json")); return; }
            Note(channel, "", Json.Str(b, "text.content"));
            r.Json(Json.Obj("errcode", 0, "errmsg", "ok"));
        }

        /// <summary>飞书群机器人：{"msg_type":"text","content":{"text":".."}}。</summary>
        static void Feishu(Req r)
        {
            var b = Body(r);
            if (b == null || r.Path.Length <= "/open-apis/bot/v2/hook/".Length) { r.Json(Json.Obj("code", 19001, "msg", "param invalid: incoming webhook access token invalid", "data", new Json.Raw("{}"))); return; }
            Note("feishu", "", Json.Str(b, "content.text"));
            r.Json(Json.Obj("StatusCode", 0, "StatusMessage", "success", "code", 0, "data", new Json.Raw("{}"), "msg", "success"));
        }

        /// <summary>WxPusher 的绑定二维码：按地址画一张确定的方块码（JPEG）——程序只是把它显示出来。</summary>
        static void Qr(Req r)
        {
            const int n = 25, cell = 8, pad = 16;
            var g0 = new Rng(Rng.Hash(0, r.Path), 0, 0);
            using (var bmp = new Bitmap(n * cell + 2 * pad, n * cell + 2 * pad))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        bool finder = (x < 7 || x >= n - 7) && y < 7 || x < 7 && y >= n - 7;
                        bool on = finder ? (Math.Max(Math.Abs(x % (n - 7) - 3), Math.Abs(y % (n - 7) - 3)) != 2) : g0.U() < 0.5;
                        if (on) g.FillRectangle(Brushes.Black, pad + x * cell, pad + y * cell, cell, cell);
                    }
                using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Jpeg); r.Send(200, "image/jpeg", ms.ToArray()); }
            }
        }
    }
}
