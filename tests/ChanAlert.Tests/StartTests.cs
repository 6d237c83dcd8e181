using System;
using System.IO;
using ChanAlert.App;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>启动前的三件事：卡号授权、服务器公告、检查更新（都问替身的 own 服务器）。</summary>
    [Collection("standin")]
    public class StartTests
    {
        [Fact]
        public void NoCardPassesTheLicence()
        {
            NetAuth.Result r = NetAuth.Verify("TSK-0001");
            Assert.False(r.Ok);
            Assert.Contains("TSK-0001", r.Message);   // 服务器的拒绝理由原样带回

            string server = Environment.GetEnvironmentVariable("CHANALERT_SERVER");
            Environment.SetEnvironmentVariable("CHANALERT_SERVER", null);
            try { Assert.Equal("服务器未配置", NetAuth.Verify("TSK-0001").Message); }
            finally { Environment.SetEnvironmentVariable("CHANALERT_SERVER", server); }
            // Neither failed call may leave the static Passed flag set.
            Assert.False(NetAuth.Passed);
        }

        [Fact]
        public void ServerNoticePopsOnceThenNotAfterMarkSeen()
        {
            // The first line of notice.txt becomes the title, and the rest is the body.
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("STANDIN_DIR"), "notice.txt"), "周五休市\n请提前安排持仓。");
            NoticeInfo n = Notice.EnsureLoaded(5000);
            Assert.Equal("周五休市", n.Title);
            // The second argument is false for the automatic pop at start-up. MarkSeen stops only
            // that case.
            Assert.True(Notice.ShouldPop(n, false));
            Notice.MarkSeen(n.Id);
            Assert.False(Notice.ShouldPop(n, false));
            Assert.True(Notice.ShouldPop(n, true));                       // 菜单里主动看照样弹
            Assert.False(Notice.ShouldPop(new NoticeInfo { Id = "空" }, true)); // 没内容不弹
        }

        [Fact]
        public void UpdaterFindsANewerVersionByNumberNotByText()
        {
            // The first line of version.txt is the version string that CheckStartup reports back.
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("STANDIN_DIR"), "version.txt"), "v99.1.0\n修正若干问题");
            Updater.Info up = Updater.CheckStartup(8000);
            Assert.Equal("v99.1.0", up.Version);
            // Parts are compared as numbers: 10 > 9 in the second part makes 1.10.0 newer, though
            // as text "1.10" sorts before "1.9".
            Assert.True(Updater.IsNewer("1.10.0", new Version(1, 9, 9)));
            Assert.False(Updater.IsNewer("1.9.9", new Version(1, 10, 0)));
            Assert.False(Updater.IsNewer("1.9.9", new Version(1, 9, 9)));
            // Text that does not parse as a version never counts as newer, even against 0.0.
            Assert.False(Updater.IsNewer("最新版", new Version(0, 0)));
        }
    }
}
