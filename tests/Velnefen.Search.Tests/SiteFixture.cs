using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Velnefen.Search.Tests
{
    /// <summary>
    /// Starts the stand-in site server once on tests/pages and points the proxy at it.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        private readonly Process _server;

        public static string Pages = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../pages"));

        public SiteFixture()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            _server = Process.Start(new ProcessStartInfo("mono",
                string.Format("\"{0}\" \"{1}\" {2}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebStandIn.exe"), Pages, port))
            { UseShellExecute = false, RedirectStandardOutput = true });
            _server.StandardOutput.ReadLine();
            // The requests it logs go to a file, which shows what a failing test asked for.
            new Thread(() => File.WriteAllText(Path.Combine(Path.GetTempPath(), "WebStandIn.log"), _server.StandardOutput.ReadToEnd())) { IsBackground = true }.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port + "/");
            // Through the proxy every site shares one connection pool, which the answers that the
            // library leaves open (those of a type it does not read) would soon use up.
            ServicePointManager.DefaultConnectionLimit = 64;
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
