// 替身程序入口：代替程序要连的所有外部服务（行情网站、推送、AI、自家服务器、通达信行情服务器、通达信目录）。
//   mono StandIn.exe [--http 18080] [--tdx 7709] [--write-tdx DIR]
// 测试引用本项目，在进程内 Host.Start(端口, 端口) 起服务（端口 0 = 自己找空闲端口）。
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIn
{
    public static class Host
    {
        public static int HttpPort, TdxPort;
        public static string HttpBase { get { return "http://127.0.0.1:" + HttpPort; } }

        /// <summary>起 HTTP（httpPort&gt;0 或 0=找空闲端口；&lt;0 不起）和通达信 7709（同样）。</summary>
        public static void Start(int httpPort, int tdxPort)
        {
            AddRoutes();
            if (httpPort >= 0) { HttpPort = httpPort == 0 ? FreePort() : httpPort; Http.Start(HttpPort); }
            if (tdxPort >= 0) { TdxPort = tdxPort == 0 ? FreePort() : tdxPort; StartTdx(TdxPort); }
        }

        static bool _routed;
        /// <summary>各端点文件的 Register()；新的端点文件在这里加一行。</summary>
        static void AddRoutes()
        {
            if (_routed) return;
            _routed = true;
            QqFeeds.Register();
            SinaFeeds.Register();
            EmFeeds.Register();
            ThsFeeds.Register();
            KlineFeeds.Register();
            Pushes.Register();
            AiChat.Register();
            FeedEndpoints.Register();
            OwnServer.Register();
            EmComboEndpoints.Register();
            WsPushEndpoint.Register();
        }

        public static void Stop()
        {
            Http.Stop();
        }

        // 通达信 7709 行情服务器（TdxServer.cs）。
        static void StartTdx(int port) { TdxServer.Start(port); }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        static int Main(string[] args)
        {
            int http = -1, tdx = -1; string dir = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--http") http = int.Parse(args[i + 1]);
                else if (args[i] == "--tdx") tdx = int.Parse(args[i + 1]);
                else if (args[i] == "--write-tdx") dir = args[i + 1];
                else { Console.Error.WriteLine("用法: StandIn.exe [--http 18080] [--tdx 7709] [--write-tdx DIR]"); return 2; }
            }
            if (dir != null)
            {
                Console.WriteLine("通达信目录已写到 " + dir + "（" + TdxFolder.Write(dir) + " 个品种）");
                if (http < 0 && tdx < 0) return 0;
            }
            if (http < 0 && tdx < 0) { http = 18080; tdx = 7709; }
            Start(http, tdx);
            if (http >= 0) Console.WriteLine("StandIn HTTP " + HttpBase + "/  (CHANALERT_HTTP_BASE=" + HttpBase + "  CHANALERT_SERVER=" + HttpBase + "/own)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
