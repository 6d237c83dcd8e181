using System;
using System.IO;
using Xunit;

// 环境变量是整个进程共享的：测试一个接一个跑，免得互相改掉对方的设置。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChanAlert.Tests
{
    /// <summary>
    /// 在测试进程里起替身（HTTP + 通达信 7709，空闲端口），写一个通达信目录，
    /// 再用环境变量把程序指到它们；程序自己的文件放进临时 CHANALERT_HOME。
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public readonly string Home, TdxDir;

        public StandInFixture()
        {
            // The first 8 of the Guid's 32 hex digits keep separate runs from sharing a root.
            string root = Path.Combine(Path.GetTempPath(), "chanalert-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Home = Path.Combine(root, "home");
            TdxDir = Path.Combine(root, "tdx");
            Directory.CreateDirectory(Home);
            // Set before the host starts; StartTests later writes notice.txt and version.txt into
            // this root.
            Environment.SetEnvironmentVariable("STANDIN_DIR", root);
            StandIn.TdxFolder.Write(TdxDir);
            StandIn.Host.Start(0, 0);
            // These five variables come after Start because HttpBase and TdxPort are read back
            // from the running host.
            Environment.SetEnvironmentVariable("CHANALERT_HOME", Home);
            Environment.SetEnvironmentVariable("CHANALERT_TDX", TdxDir);
            Environment.SetEnvironmentVariable("CHANALERT_HTTP_BASE", StandIn.Host.HttpBase);
            Environment.SetEnvironmentVariable("CHANALERT_SERVER", StandIn.Host.HttpBase + "/own");
            Environment.SetEnvironmentVariable("CHANALERT_TDX_HOSTS", "127.0.0.1:" + StandIn.Host.TdxPort);
        }

        public void Dispose()
        {
            StandIn.Host.Stop();
        }
    }

    /// <summary>
    /// xUnit builds StandInFixture once for this collection and disposes it after the collection's
    /// last test.
    /// </summary>
    [CollectionDefinition("standin")]
    public class StandInCollection : ICollectionFixture<StandInFixture> { }
}
