using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace SyncXBMC.Tests
{
    // Starts the stand-in player, as the README does, with one source folder.
    public class XbmcPlayer : IDisposable
    {
        private Process m_Process;
        private StringBuilder m_Output = new StringBuilder();

        public XbmcPlayer()
        {
            Source = ProgramTests.NewFolder() + "/Videos";
            ProgramTests.Touch(Source, "TV/Show One/One.mkv", "TV/Other/Two.mkv", "TV Extra/Four.mkv", "Films/Three.mkv");

            // Port 0 lets the system pick a free port, which is released at once so the server can
            // bind it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            URL = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XbmcServer.exe");
            m_Process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + URL + "/ \"" + Source + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Output lines arrive on another thread, so every access to m_Output locks it.
            m_Process.OutputDataReceived += (s, e) => { lock (m_Output) m_Output.AppendLine(e.Data); };
            m_Process.BeginOutputReadLine();
            // Requests sent before the server prints this line would find no listener.
            WaitFor("Listening on");
        }

        public string URL { get; private set; }
        public string Source { get; private set; }

        public void WaitFor(string a_Line)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, and the assert then fails if the
            // line never came.
            for (int i = 0; i < 100 && !Output.Contains(a_Line); i++)
                Thread.Sleep(100);
            Assert.Contains(a_Line, Output);
        }

        public string Output
        {
            get { lock (m_Output) return m_Output.ToString(); }
        }

        public void Dispose()
        {
            // The server loops forever, so it is killed instead of being asked to stop.
            m_Process.Kill();
        }
    }

    public class XbmcTests : IClassFixture<XbmcPlayer>
    {
        private XbmcPlayer m_Player;

        public XbmcTests(XbmcPlayer a_Player)
        {
            m_Player = a_Player;
        }

        [Fact]
        public void RunAsksEachPlayerToScan()
        {
            string dir = ProgramTests.NewFolder();
            Config cfg = ProgramTests.NewConfig(dir);
            cfg.m_XBMCs = new string[] { m_Player.URL };
            ProgramTests.Run(dir, cfg);

            m_Player.WaitFor("VideoLibrary.Scan");
            // The program adds /jsonrpc to the URL given in m_XBMCs.
            Assert.Contains("Updating XBMC: " + m_Player.URL + "/jsonrpc", File.ReadAllText(dir + "/Info.log"));
            Assert.DoesNotContain("ERROR", File.ReadAllText(dir + "/Errors.log"));
        }

        [Fact]
        public void RpcListsSourcesFilesAndCleans()
        {
            XBMCRPC rpc = new XBMCRPC() { BaseURL = m_Player.URL + "/jsonrpc" };

            var sources = rpc.GetSources();
            Assert.Equal("Videos", sources.Single().m_Label);

            // One regex a level: "TV" at the top, "Show" below it, then everything.
            var folder = rpc.GetFiles(sources[0].m_URL, sources[0].m_Label, "TV/Show", true);
            var file = folder.GetFiles(true).Single();
            Assert.Equal("Videos/TV/Show One/One.mkv", file.m_Path);
            // m_Path joins the label with the folder names, while m_URL is the server-side path of
            // the file.
            Assert.Equal(m_Player.Source + "/TV/Show One/One.mkv", file.m_URL);

            // "Videos/TV" is listed before "Videos/TV Extra" and its subfolders were not fetched.
            var top = rpc.GetFiles(sources[0].m_URL, sources[0].m_Label, "");
            Assert.Equal("Videos/TV Extra", top.FindFolder("Videos/TV Extra").m_Path);
            Assert.Null(top.FindFolder("Videos/TV/Other"));

            rpc.CleanLibrary();
            m_Player.WaitFor("VideoLibrary.Clean");

            var e = Assert.Throws<Exception>(() => rpc.GetFiles(m_Player.Source + "/Missing/", "Missing", ""));
            // The server's error for a missing folder reaches the caller as a plain Exception.
            Assert.StartsWith("GetFiles failed: ", e.Message);
        }
    }
}
