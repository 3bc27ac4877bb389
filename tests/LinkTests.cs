using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalibLightControl.Tests
{
    /// <summary>The transports' rules, and the main window's rule for tearing a link down.</summary>
    public class LinkTests
    {
        /// <summary>
        /// Moves take 800 ms here, so FIL0 with its 200 ms limit times out to null. Its late
        /// :CFIL;0;# must not become the answer to CGMO, but it still reaches LineReceived.
        /// </summary>
        [Fact]
        public void SerialQuery_TakesTheMatchingAnswer_DropsStrayAndLateLines_AcceptsImes_TimesOutToNull()
        {
            using (new StandIn("--move-ms", "800"))
            using (var serial = new CalibLightSerial())
            {
                var received = new List<string>();
                serial.LineReceived += received.Add;
                serial.Connect("/dev/ttyACM0", 115200);
                // Lower-case fil2 is sent framed and upper-cased, and the servos line that arrives
                // first goes to LineReceived instead of being taken as the answer.
                Assert.Equal(":CFIL;2;#", serial.Query("fil2"));
                Assert.StartsWith("servos ", received[0]);
                Assert.StartsWith(":IMES;position 5 non permise", serial.Query("FIL5"));
                Assert.Null(serial.Query("FIL0", 200));
                Assert.Equal(":CRMO;2;#", serial.Query("CGMO"));
                Assert.Contains(":CFIL;0;#", received);
            }
        }

        /// <summary>A TCP peer that answers each connection's frame with the next reply; null closes unanswered.</summary>
        private static int Peer(params string[] replies)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                // Connections are served one after another; after the last reply the listener
                // stops, so any later connect is refused.
                foreach (string reply in replies)
                    using (TcpClient c = listener.AcceptTcpClient())
                    {
                        var reader = new StreamReader(c.GetStream());
                        reader.ReadLine();
                        if (reply == null) continue;
                        byte[] data = Encoding.UTF8.GetBytes(reply + "\r\n");
                        c.GetStream().Write(data, 0, data.Length);
                    }
                listener.Stop();
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void TcpQuery_RetriesOnce_DropsTheLinkOnTheThirdFailedQuery()
        {
            // Connect uses the first connection. The first CGMO meets the unanswered second
            // connection and succeeds on its single retry with the third. After the pause the peer
            // is gone: two failed queries keep the link, the third drops it and raises
            // ConnectionLost once, and a query after that throws.
            var tcp = new CalibLightTcp("127.0.0.1", Peer(":WVE3;1.5.0;3;#", null, ":CRMO;2;#"));
            int lost = 0;
            tcp.ConnectionLost += m => lost++;
            tcp.Connect();
            Assert.Equal(":CRMO;2;#", tcp.Query("CGMO"));
            Thread.Sleep(300);
            Assert.Null(tcp.Query("CGMO", 500));
            Assert.Null(tcp.Query("CGMO", 500));
            Assert.True(tcp.IsConnected);
            Assert.Null(tcp.Query("CGMO", 500));
            Assert.False(tcp.IsConnected);
            Assert.Equal(1, lost);
            Assert.Throws<InvalidOperationException>(() => tcp.Query("CGMO"));
        }

        [Fact]
        public void TcpConnect_RefusesADeviceThatIsNotACalibLight()
        {
            // An HTTP reply in place of a version answer must fail Connect with E_NotCalibLight,
            // quoting only the reply's first line.
            var tcp = new CalibLightTcp("127.0.0.1", Peer("HTTP/1.1 400 Bad Request\r\nServer: x\r\n\r\n#"));
            var e = Assert.Throws<IOException>(() => tcp.Connect());
            Assert.Equal(Lang.T("E_NotCalibLight", "HTTP/1.1 400 Bad Request"), e.Message);
            Assert.False(tcp.IsConnected);
        }

        /// <summary>A link whose Query fails with Error, leaving it connected or not.</summary>
        private sealed class FailingLink : ICalibLink
        {
            public Exception Error;
            public bool ConnectedAfter;
            public bool IsConnected { get; set; }
            public string Name { get { return "fake"; } }
            public bool IsWifi { get { return false; } }
            public event Action<string> LineReceived { add { } remove { } }
            public event Action<string> CommandSent { add { } remove { } }
            public event Action<string> ConnectionLost { add { } remove { } }
            /// <summary>
            /// IsConnected changes before the throw, so the window sees the link's state after the
            /// error; the events drop every handler.
            /// </summary>
            public string Query(string command, int timeoutMs = 0, bool silent = false) { IsConnected = ConnectedAfter; throw Error; }
            public void Disconnect() { IsConnected = false; }
        }

        /// <summary>MainForm.QueryAsync on the link, posted as a click is, since an error box is modal.</summary>
        private static Task<string> Query(MainForm f, FailingLink link)
        {
            // The TaskCompletionSource carries the result out of the posted call; the link is
            // marked connected before Attach.
            var done = new TaskCompletionSource<string>();
            link.IsConnected = true;
            Ui.Call(f, "Attach", link);
            f.BeginInvoke(new Action(async () => done.SetResult(await (Task<string>)Ui.Call(f, "QueryAsync", ":CGMO;#", true))));
            return done.Task;
        }

        [Fact]
        public void QueryAsync_TearsDownOnIoErrorsOrADeadLink_KeepsTheLinkOtherwise()
        {
            Ui.WriteSettings();
            Ui.WithMainForm(async f =>
            {
                // IOException and UnauthorizedAccessException must tear down even a link that is
                // still connected; InvalidOperationException does so here because the link reports
                // itself down. Each gives null, clears the link field and logs SendFailed, and
                // LinkLost is logged three times in all.
                var cases = new[]
                {
                    new FailingLink { Error = new IOException("io"), ConnectedAfter = true },
                    new FailingLink { Error = new UnauthorizedAccessException("gone"), ConnectedAfter = true },
                    new FailingLink { Error = new InvalidOperationException("closed"), ConnectedAfter = false },
                };
                foreach (var link in cases)
                {
                    Assert.Null(await Query(f, link));
                    Assert.Null(Ui.Field<ICalibLink>(f, "link"));
                    Assert.Contains(Lang.T("SendFailed", ":CGMO;#", link.Error.Message), Ui.Console(f));
                }
                Assert.Equal(3, Ui.Count(Ui.Console(f), Lang.T("LinkLost")));

                // A timeout on a live link shows its message in a box, returns null and keeps the
                // very same link attached.
                var kept = new FailingLink { Error = new TimeoutException("slow"), ConnectedAfter = true };
                Task<string> pending = Query(f, kept);
                Assert.Equal("slow", await Ui.Answer());
                Assert.Null(await pending);
                Assert.Same(kept, Ui.Field<ICalibLink>(f, "link"));
            });
        }
    }
}
