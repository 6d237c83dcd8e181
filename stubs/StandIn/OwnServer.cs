// 替身：程序自家服务器（CHANALERT_SERVER=BASE/own）的授权、公告、更新三个接口。
//   POST own/auth          卡号验证：一律拒绝（替身不发放授权），回 {"ok":false,"msg":…}
//   GET  own/notice        公告：notice.txt 第一行是标题，其余是正文；文件改了 id 就变
//   GET  own/update        更新：version.txt 第一行是最新版本号，其余是更新说明
//   GET  own/update/file   新版本文件：update.exe
// 这些文件都在环境变量 STANDIN_DIR 指的目录（没设就是当前目录）；文件不在时回 {}（没有公告/没有更新）。
using System;
using System.IO;
using System.Text;

namespace StandIn
{
    public static class OwnServer
    {
        public static void Register()
        {
            Http.Route("own", "/auth", Auth);
            Http.Route("own", "/notice", Notice);
            Http.Route("own", "/update", Update);
            Http.Route("own", "/update/file", UpdateFile);
        }

        public static string FilePath(string name)
        {
            string dir = Environment.GetEnvironmentVariable("STANDIN_DIR");
            return Path.Combine(string.IsNullOrEmpty(dir) ? Directory.GetCurrentDirectory() : dir, name);
        }

        static void Auth(Req r)
        {
            string card;
            Req.ParseQuery(r.Body).TryGetValue("card", out card);
            card = (card ?? "").Trim();
            string msg = card.Length == 0 ? "卡号为空" : "卡号 " + card + " 无效或已过期（替身服务器不发放授权）";
            r.Json(Json.Obj("ok", false, "msg", msg, "expire", ""));
        }

        static void Notice(Req r)
        {
            string p = FilePath("notice.txt");
            if (!File.Exists(p)) { r.Json("{}"); return; }
            string[] lines = File.ReadAllText(p, Encoding.UTF8).Replace("\r", "").Split('\n');
            DateTime t = File.GetLastWriteTime(p);
            r.Json(Json.Obj("id", "n" + t.ToString("yyyyMMddHHmmss"), "title", lines[0].Trim(),
                "body", string.Join("\n", lines, 1, lines.Length - 1).Trim(), "updated", t.ToString("yyyy-MM-dd HH:mm")));
        }

        static void Update(Req r)
        {
            string p = FilePath("version.txt");
            if (!File.Exists(p)) { r.Json("{}"); return; }
            string[] lines = File.ReadAllText(p, Encoding.UTF8).Replace("\r", "").Split('\n');
            r.Json(Json.Obj("version", lines[0].Trim(), "url", "update/file",
                "notes", string.Join("\n", lines, 1, lines.Length - 1).Trim()));
        }

        static void UpdateFile(Req r)
        {
            string p = FilePath("update.exe");
            if (!File.Exists(p)) { r.Text("no update.exe", "text/plain; charset=utf-8", 404); return; }
            r.Send(200, "application/octet-stream", File.ReadAllBytes(p));
        }
    }
}
