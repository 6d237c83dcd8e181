// 替身：程序自家服务器（CHANALERT_SERVER=BASE/own）的「弱转强推送到手机」登记接口。
//   POST own/wspush   表单 on=1|0&channel=&token=&webhook=：开 = 登记这个推送通道，关 = 撤掉；回 {"ok":true}
//   GET  own/wspush   现在登记着的通道（没有为 {}）
// 登记存在环境变量 STANDIN_DIR 指的目录下的 wspush.txt（没设就是当前目录），一行一条：channel TAB token TAB webhook。
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace StandIn
{
    public static class WsPushEndpoint
    {
        static readonly object _lk = new object();

        public static void Register()
        {
            Http.Route("own", "/wspush", WsPush);
        }

        static void WsPush(Req r)
        {
            string path = OwnServer.FilePath("wspush.txt");
            lock (_lk)
            {
                var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : new string[0]);
                if (r.Method != "POST")
                {
                    if (lines.Count == 0) { r.Json("{}"); return; }
                    string[] f = lines[lines.Count - 1].Split('\t');
                    r.Json(Json.Obj("channel", f[0], "token", f.Length > 1 ? f[1] : "", "webhook", f.Length > 2 ? f[2] : ""));
                    return;
                }
                var q = Req.ParseQuery(r.Body);
                string v, channel = q.TryGetValue("channel", out v) ? v : "";
                string token = q.TryGetValue("token", out v) ? v : "", hook = q.TryGetValue("webhook", out v) ? v : "";
                bool on = q.TryGetValue("on", out v) && v == "1";
                if (on && channel.Length == 0) { r.Json(Json.Obj("ok", false, "msg", "没有推送通道")); return; }
                string line = channel + "\t" + token + "\t" + hook;
                lines.RemoveAll(l => l.Split('\t')[0] == channel);
                if (on) lines.Add(line);
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            }
            r.Json(Json.Obj("ok", true, "msg", ""));
        }
    }
}
