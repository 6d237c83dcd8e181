using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 卡号授权：卡号交给程序自己的服务器（环境变量 CHANALERT_SERVER）验证，
    /// 服务器说通过才算通过；没配置服务器一律不通过（"服务器未配置"）。
    /// 验证过的卡号记在 BaseDir 下的 card.txt，下次启动先拿它去验，不通过再弹登录窗。
    /// </summary>
    public static class NetAuth
    {
        public class Result
        {
            public bool Ok;
            public string Message = "";
            public string ExpireTime = "";
        }

        /// <summary>本次运行是否弹过登录窗（弹过就不再单独弹公告，登录窗里已经有了）。</summary>
        public static bool LoginShown;

        /// <summary>本次运行是否有卡号被服务器验证通过。只有 Verify 通过时才置位；主窗口据此给选股面板解锁。</summary>
        public static bool Passed { get; private set; }

        static string CardFile() { return Path.Combine(AppConfig.BaseDir(), "card.txt"); }

        /// <summary>启动时调用：记住的卡号验证通过直接放行，否则弹登录窗。返回授权是否通过。</summary>
        public static bool Ensure()
        {
            string card = "";
            try { if (File.Exists(CardFile())) card = (File.ReadAllLines(CardFile(), Encoding.UTF8)[0] ?? "").Trim(); }
            catch (Exception ex) { ErrLog.Note("NetAuth.Ensure", ex); }
            string reason = null;
            if (card.Length > 0)
            {
                Result r = Verify(card);
                if (r.Ok) return true;
                reason = r.Message;
            }
            LoginShown = true;
            using (var f = new LoginForm(card, reason))
                return f.ShowDialog() == DialogResult.OK && Passed;
        }

        /// <summary>把卡号交给服务器验证。服务器没配置、连不上或拒绝都返回 Ok=false 和原因。</summary>
        public static Result Verify(string card)
        {
            var r = new Result();
            if (Server() == null) { r.Message = "服务器未配置"; return r; }
            try
            {
                Js j = Js.Parse(Call("auth", "card=" + Uri.EscapeDataString(card ?? ""), 8000));
                r.Ok = j["ok"].AsInt() == 1;
                r.Message = j["msg"].AsString();
                r.ExpireTime = j["expire"].AsString();
                if (!r.Ok && r.Message.Length == 0) r.Message = "卡号验证未通过";
            }
            catch (Exception ex)
            {
                ErrLog.Note("NetAuth.Verify", ex);
                r.Ok = false;
                r.Message = "连接服务器失败：" + ex.Message;
            }
            if (r.Ok) Passed = true;
            return r;
        }

        /// <summary>记住验证通过的卡号（第二行是到期时间），下次启动不用再输。</summary>
        public static void Remember(string card, string expireTime)
        {
            try { File.WriteAllText(CardFile(), (card ?? "").Trim() + "\n" + (expireTime ?? "") + "\n", new UTF8Encoding(false)); }
            catch (Exception ex) { ErrLog.Note("NetAuth.Remember", ex); }
        }

        /// <summary>程序自己的服务器地址（CHANALERT_SERVER，去掉末尾的 /）；没设返回 null。</summary>
        public static string Server()
        {
            string s = null;
            try { s = Environment.GetEnvironmentVariable("CHANALERT_SERVER"); } catch { }
            return string.IsNullOrEmpty(s) ? null : s.TrimEnd('/');
        }

        /// <summary>请求自己服务器上的 path：post 为 null 时 GET，否则 POST 表单。没配置服务器或失败时抛异常。</summary>
        internal static string Call(string path, string post, int timeoutMs)
        {
            string b = Server();
            if (b == null) throw new InvalidOperationException("服务器未配置");
            var req = (HttpWebRequest)WebRequest.Create(b + "/" + path);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            if (post != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(post);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = data.Length;
                using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            }
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}
