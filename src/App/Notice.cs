using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>服务器发布的一条公告。</summary>
    public class NoticeInfo
    {
        public string Id = "";
        public string Title = "";
        public string Body = "";
        public string Updated = "";

        public bool HasText { get { return (Title ?? "").Trim().Length > 0 || (Body ?? "").Trim().Length > 0; } }
    }

    /// <summary>
    /// 服务器公告（CHANALERT_SERVER/notice）：启动时后台取一次；同一条公告（按 Id）
    /// 只自动弹一次，看过的 Id 记在 BaseDir 下的 notice_seen.txt。
    /// </summary>
    public static class Notice
    {
        private static readonly object _lk = new object();
        private static readonly ManualResetEvent _done = new ManualResetEvent(false);
        private static bool _started;
        private static NoticeInfo _info;

        static string SeenFile() { return Path.Combine(AppConfig.BaseDir(), "notice_seen.txt"); }

        /// <summary>后台取公告（只取一次）；取到后调用 onLoaded（可为 null，取不到时参数为 null）。</summary>
        public static void StartBackground(Action<NoticeInfo> onLoaded)
        {
            lock (_lk)
            {
                if (_started) return;
                _started = true;
            }
            var t = new Thread(() =>
            {
                NoticeInfo n = null;
                try
                {
                    Js j = Js.Parse(NetAuth.Call("notice", null, 8000));
                    n = new NoticeInfo
                    {
                        Id = j["id"].AsString(),
                        Title = j["title"].AsString(),
                        Body = j["body"].AsString(),
                        Updated = j["updated"].AsString(),
                    };
                }
                catch (Exception ex) { ErrLog.Note("Notice.StartBackground", ex); }
                _info = n;
                _done.Set();
                try { if (onLoaded != null) onLoaded(n); } catch (Exception ex) { ErrLog.Note("Notice.onLoaded", ex); }
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>等公告取回来（最多 timeoutMs 毫秒）；没取到返回 null。</summary>
        public static NoticeInfo EnsureLoaded(int timeoutMs)
        {
            StartBackground(null);
            _done.WaitOne(timeoutMs);
            return _info;
        }

        /// <summary>记下这条公告已经看过。</summary>
        public static void MarkSeen(string id)
        {
            if (string.IsNullOrEmpty(id) || Seen().Contains(id)) return;
            try { File.AppendAllText(SeenFile(), id + "\n", new UTF8Encoding(false)); }
            catch (Exception ex) { ErrLog.Note("Notice.MarkSeen", ex); }
        }

        static HashSet<string> Seen()
        {
            var set = new HashSet<string>();
            try { if (File.Exists(SeenFile())) foreach (string l in File.ReadAllLines(SeenFile())) set.Add(l.Trim()); }
            catch (Exception ex) { ErrLog.Note("Notice.Seen", ex); }
            return set;
        }

        /// <summary>这条公告该不该弹：有内容，并且 force（菜单里主动看）或者还没看过。</summary>
        public static bool ShouldPop(NoticeInfo n, bool force)
        {
            return n != null && n.HasText && (force || !Seen().Contains(n.Id ?? ""));
        }

        /// <summary>弹公告窗。force=false 时看过的不再弹；force=true（菜单）时没有公告就说一声。</summary>
        public static void Pop(IWin32Window owner, bool force)
        {
            NoticeInfo n = EnsureLoaded(force ? 5000 : 1500);
            if (!ShouldPop(n, force))
            {
                if (force) MessageBox.Show(owner, "暂时没有公告。", "天枢量化", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var f = new NoticeForm(n)) f.ShowDialog(owner);
            MarkSeen(n.Id);
        }
    }
}
