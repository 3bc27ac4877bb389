/*
 * Tests discovery of modules and of Alpaca servers, and the check that flags a host off the PC's
 * subnets, against StandIn processes and UDP peers on this PC. Each test starts its StandIn
 * processes and peers in nested using blocks, so all of them are listening before the discovery
 * call and all are shut down afterwards, even when an assertion fails.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CalibLightControl.Tests
{
    /// <summary>Discovery and subnet rules, inside the test network of stubs/run.sh.</summary>
    public class NetworkTests
    {
        /// <summary>A UDP peer on this PC that sends each reply (twice) to whatever it hears.</summary>
        private static UdpClient Peer(IPAddress address, int port, params string[] replies)
        {
            // The socket is bound before the thread starts, so it is already listening when Peer
            // returns. Disposing the returned client closes the socket, which makes Receive throw,
            // and the empty catch then ends the thread.
            var u = new UdpClient(new IPEndPoint(address, port));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Receive fills in the sender, so each reply goes back to whoever sent the
                        // datagram. Replies are ASCII, so r.Length equals the byte count.
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        u.Receive(ref from);
                        foreach (string r in replies)
                            for (int i = 0; i < 2; i++) u.Send(Encoding.ASCII.GetBytes(r), r.Length, from);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return u;
        }

        [Fact]
        public void Discover_KeepsOneAnswerPerMac_PrefersTheLocalOne_DropsJunk_AsksTheExtraHosts()
        {
            using (new StandIn("--serial", "none", "--ap", "10.77.0.15"))
            using (new StandIn("--serial", "none", "--ap", "10.77.0.16", "--router", "10.77.1.51", "--networks", "home/secret/-50/6/3", "--saved", "home/secret"))
            using (Peer(IPAddress.Loopback, CalibLightTcp.DiscoveryPort, "HELLO", ":CDIS;127.0.0.1;10.77.0.99;2.0.0;LOOP;lo#"))
            {
                // Three extra hosts are given: a string that is not an address, the IPv6 loopback
                // and a padded IPv4 loopback. Only the padded one leads to the peer's LOOP answer,
                // and the peer's HELLO junk and doubled sends add no entries.
                var found = CalibLightTcp.Discover(1200, "not an address", "::1", " 127.0.0.1 ").OrderBy(m => m.Mac).ToList();
                Assert.Equal(new[] { "A8:61:0A:4C:00:01", "LOOP" }, found.Select(m => m.Mac));
                Assert.Equal("10.77.1.51", found[0].Address);
                Assert.False(found[0].ViaAccessPoint);
                Assert.Equal("127.0.0.1", found[1].Address);
            }
        }

        [Fact]
        public void DiscoverAlpaca_OneEntryPerAddress_FallsBackToPort80_ReadsTheName()
        {
            using (new StandIn("--serial", "none", "--ap", "10.77.0.15", "--router", "10.77.1.50", "--networks", "home/secret/-50/6/3", "--saved", "home/secret", "--alpaca", "11111"))
            using (Peer(IPAddress.Any, 32227, "{\"AlpacaPort\":\"none\"}", "{\"AlpacaPort\":8123}"))
            {
                var found = CalibLightTcp.DiscoverAlpaca(1200).OrderBy(d => d.Address).ToList();
                // One entry per answering address: the peer answers from both PC addresses with a
                // non-numeric AlpacaPort and then 8123, and port 80 is expected for each. The
                // StandIn started with --alpaca 11111 shows that port and its server name.
                Assert.Equal(new[] { "10.77.0.1", "10.77.1.10", "10.77.1.50" }, found.Select(d => d.Address));
                Assert.Equal(new[] { 80, 80, 11111 }, found.Select(d => d.Port));
                Assert.Null(found[0].ServerName);
                Assert.False(found[0].IsCalibLight);
                Assert.Equal("CalibLight Alpaca", found[2].ServerName);
                Assert.True(found[2].IsCalibLight);
            }
        }

        [Fact]
        public void OtherSubnet_ListsThePcAddressesOnlyForAnIpv4HostOffItsSubnets()
        {
            Assert.Null(CalibLightTcp.OtherSubnet("10.77.1.200"));
            Assert.Equal("10.77.0.1, 10.77.1.10", CalibLightTcp.OtherSubnet("192.168.4.15"));
            Assert.Null(CalibLightTcp.OtherSubnet("fe80::1"));
            Assert.Null(CalibLightTcp.OtherSubnet("caliblight.local"));
        }
    }
}
