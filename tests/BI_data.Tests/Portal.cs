/*
 * Shared fixture for the "portal" collection. The constructor points the browser cookie file at a
 * temp path, then runs start.sh with the client id and secret unless something already listens on
 * localhost:443. Dispose kills only a process this fixture started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using CefSharp.WinForms;
using Xunit;

namespace BI_data.Tests
{
    /// <summary>
    /// The portal stand-in (stubs/portal/start.sh) on https://localhost, started for the tests
    /// unless one is running already; the browser's cookies go to a file of the tests' own.
    /// </summary>
    public sealed class Portal : IDisposable
    {
        public const string ClientId = "local.bi_data";
        public const string Secret = "bi_data_secret";
        readonly Process process;

        public Portal()
        {
            ChromiumWebBrowser.CookiePath = Path.Combine(Path.GetTempPath(), "bi_data_tests", "cookies.bin");
            if (Reachable()) return;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "portal", "start.sh"))) dir = Path.GetDirectoryName(dir);
            process = Process.Start(new ProcessStartInfo("bash", Path.Combine(dir, "stubs", "portal", "start.sh") + " " + ClientId + " " + Secret) { UseShellExecute = false });
            // Polls every 200 ms, up to 600 times (about two minutes); it returns even if the port
            // never opens, and the tests then fail on connecting.
            for (int i = 0; i < 600 && !Reachable(); i++) Thread.Sleep(200);
        }

        static bool Reachable()
        {
            try
            {
                // Reachability is only a TCP connect to port 443, so any listener there counts.
                new TcpClient("localhost", 443).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // process stays null when a portal was already running, so that one is left alone.
            if (process != null && !process.HasExited) process.Kill();
        }
    }

    [CollectionDefinition("portal")]
    public class PortalCollection : ICollectionFixture<Portal> { }
}
