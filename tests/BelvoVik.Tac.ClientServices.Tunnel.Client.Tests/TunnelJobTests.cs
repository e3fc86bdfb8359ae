using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;
using DNS.Protocol;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Tests
{
    /// <summary>
    /// One test for each job, through HttpTunnelClient as the example joins it, on the stand-ins
    /// in the client namespace.
    /// </summary>
    public class TunnelJobTests
    {
        private const string UserAgent = "TunnelJobTests";
        private readonly TestTraceHelper _traceHelper = new TestTraceHelper();
        private readonly TestSettings _settings = new TestSettings();

        private class ProbedClient : HttpTunnelClient
        {
            public ProbedClient(IHttpTunnelClientSettings settings, ITraceHelper traceHelper)
                : base(settings, traceHelper)
            {
            }

            /// <summary>
            /// The interface indexes are protected, so this subclass exposes them to the test.
            /// </summary>
            public uint Local { get { return LocalInterfaceIndex; } }
            public uint External { get { return ExternalInterfaceIndex; } }
        }

        private static HttpTunnelSettings Tunnel(bool eager, params string[] targets)
        {
            return Tunnel(eager, Net.Token, UserAgent, false, 10000, targets);
        }

        private static HttpTunnelSettings Tunnel(bool eager, string token, string userAgent, bool sendContentType, int pingInterval, params string[] targets)
        {
            var addressPorts = new List<AddressPort>();
            foreach (var target in targets)
                addressPorts.Add(new AddressPort { Address = target.Split(':')[0], Port = int.Parse(target.Split(':')[1]) });
            return new HttpTunnelSettings(Net.Url, token, pingInterval, 10000, sendContentType, userAgent, eager, addressPorts);
        }

        private static Dictionary<string, object> Reuse()
        {
            // This key asks CreateTunnel for an existing tunnel with the same targets instead of a
            // new one.
            return new Dictionary<string, object> { { "ReuseTunnel", true } };
        }

        private HttpTunnelClient Start()
        {
            var client = new HttpTunnelClient(_settings, _traceHelper);
            client.Initialize();
            return client;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // This polls up to 50 times at 100 ms, about 5 s, then checks once more so that a late
            // success still counts.
            for (var i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// True when the connection is closed or reset within its receive timeout.
        /// </summary>
        private static bool Ends(TcpClient connection)
        {
            try
            {
                return connection.GetStream().Read(new byte[16], 0, 16) == 0;
            }
            catch (IOException ex)
            {
                var socketException = ex.InnerException as SocketException;
                // A timeout means the connection is still open; any other socket error, or none,
                // means it ended.
                return socketException == null || socketException.SocketErrorCode != SocketError.TimedOut;
            }
        }

        private static string Route(string address)
        {
            // The Linux ip tool prints nothing when no host route exists for the address.
            var ip = Process.Start(new ProcessStartInfo("ip", "route show " + address + "/32") { RedirectStandardOutput = true });
            var text = ip.StandardOutput.ReadToEnd();
            ip.WaitForExit();
            return text;
        }

        private static Response QueryDns(string name)
        {
            using (var udp = new UdpClient())
            {
                var request = new Request { RecursionDesired = true };
                request.Questions.Add(new Question(Domain.FromString(name), RecordType.A));
                var query = request.ToArray();
                // After 1 s without an answer the query returns null.
                udp.Client.ReceiveTimeout = 1000;
                udp.Send(query, query.Length, "10.9.9.53", 53);
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    return Response.FromArray(udp.Receive(ref remote));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        [Fact]
        public void InitializeLearnsTheLocalAndTheExternalInterfaceFromTheProbes()
        {
            using (var client = new ProbedClient(_settings, _traceHelper))
            {
                var watch = Stopwatch.StartNew();
                client.Initialize();

                // No wait for the probe's timeout, so no custom gateway comes into play.
                Assert.True(watch.ElapsedMilliseconds < 3000);
                // The external index is learned after Initialize returns, so it is polled.
                Assert.True(WaitFor(() => client.External != 0));
                Assert.Equal((uint)FilterLoopTests.NetworkInterfaceIndex("lo"), client.Local);
                Assert.Equal((uint)FilterLoopTests.NetworkInterfaceIndex("wan0"), client.External);
            }
        }

        [Fact]
        public void AnEagerTunnelCarriesAConnectionThroughTheTunnelServer()
        {
            using (var client = Start())
            {
                var tunnelId = client.CreateTunnel(Tunnel(true, "10.1.2.3:80"), new Dictionary<string, object>());
                Assert.Equal(1, client.TunnelsCount);

                using (var connection = Net.Connect("10.1.2.3", 80))
                {
                    Assert.True(WaitFor(() => client.DoesTunnelHasSession(tunnelId)));
                    Assert.Equal("10.1.2.3:80", Net.Ask(connection));
                }
                // An unknown id gives false rather than an exception.
                Assert.False(client.DoesTunnelHasSession(Guid.NewGuid()));
            }
        }

        [Fact]
        public void ALazyTunnelStartsItsLocalServerWithTheFirstConnection()
        {
            using (var client = Start())
            {
                var extraParams = new Dictionary<string, object>();
                var tunnelId = client.CreateTunnel(Tunnel(false, "10.1.2.3:8080"), extraParams);
                // A lazy tunnel is not counted until its first connection starts it.
                Assert.Equal(0, client.TunnelsCount);
                // The local endpoint is reported through extraParams before the local server
                // starts.
                Assert.StartsWith("127.", (string)extraParams["OUT_TUNNEL_LOCAL_EP"]);

                Assert.Equal("10.1.2.3:8080", Net.Fetch("10.1.2.3", 8080));
                Assert.Equal(1, client.TunnelsCount);
                Assert.Equal(new[] { tunnelId }, client.GetActiveTunnels());
            }
        }

        [Fact]
        public void ARangeTunnelCarriesThePortsOfItsRangeOnly()
        {
            using (var client = Start())
            {
                var range = new AddressPortRange("10.1.2.0", "255.255.255.0", 8000, 8100);
                client.CreateTunnel(new HttpTunnelRangeSettings(Net.Url, Net.Token, 10000, 10000, false, UserAgent, new[] { range }), null);

                Assert.Equal("10.1.2.7:8080", Net.Fetch("10.1.2.7", 8080));
                // Not diverted, so it goes out of the wan interface, where nothing answers; a
                // diverted one would connect and then be closed by the tunnel server.
                Assert.ThrowsAny<Exception>(() => Net.Connect("10.1.2.7", 9000, 1500));
            }
        }

        [Fact]
        public void AHostNameTunnelAnswersItsNameAndCarriesTheConnection()
        {
            using (var client = Start())
            {
                var extraParams = new Dictionary<string, object>();
                client.CreateTunnel(Tunnel(true, "app.corp.example:80"), extraParams);

                var addresses = Dns.GetHostAddresses("app.corp.example");
                Assert.Single(addresses);
                var address = addresses[0].ToString();
                Assert.StartsWith("127.", address);
                // The name resolves to a loopback address, and that address with the port is what
                // extraParams reports.
                Assert.Equal(address + ":80", extraParams["OUT_TUNNEL_LOCAL_EP"]);
                Assert.Equal("10.1.2.50:80", Net.Fetch(address, 80));
                // A name no tunnel holds goes on to the real resolver, which isn't there.
                Assert.Null(QueryDns("other.corp.example"));
                // The name is answered regardless of case.
                Assert.NotNull(QueryDns("APP.corp.example"));
            }
        }

        [Fact]
        public void ReuseReturnsTheSameTunnelWhoseNextSessionCarriesTheNewToken()
        {
            using (var client = Start())
            {
                var tunnelId = client.CreateTunnel(Tunnel(false, "stale-token", UserAgent, false, 10000, "10.1.2.3:80", "10.1.2.4:80"), Reuse());

                // Reuse matches the same targets in any order, and this fetch succeeds, although
                // the reused tunnel was created with a stale token.
                Assert.Equal(tunnelId, client.CreateTunnel(Tunnel(false, "10.1.2.4:80", "10.1.2.3:80"), Reuse()));
                Assert.Equal("10.1.2.4:80", Net.Fetch("10.1.2.4", 80));
                // A single differing target is enough to get a new tunnel.
                Assert.NotEqual(tunnelId, client.CreateTunnel(Tunnel(false, "10.1.2.4:80", "10.1.2.3:8080"), Reuse()));
            }
        }

        [Fact]
        public void WithoutAnExternalProbeHostRoutesGoThroughTheDnsServerAndOtherPortsAreReset()
        {
            // No host answers at this probe address.
            _settings.ExternalProbeAddress = "10.9.9.99";
            using (var client = Start())
            using (var raw = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Tcp))
            {
                var first = client.CreateTunnel(Tunnel(true, "10.1.2.3:80"), null);
                // The same target twice gives two holders of one route.
                var second = client.CreateTunnel(Tunnel(true, "10.1.2.3:80"), null);
                Assert.Contains("via 10.9.9.53", Route("10.1.2.3"));

                // A caught TCP header from port 50000 to 81 with SYN, PSH, ACK and URG set comes
                // back as RST|FIN|ACK alone.
                var header = new byte[20];
                // Bytes 0xC3 0x50 are port 50000; 0x50 is a data offset of 5 words, 20 bytes; 0x3A
                // is URG 0x20 | ACK 0x10 | PSH 0x08 | SYN 0x02.
                header[0] = 0xC3; header[1] = 0x50; header[3] = 81; header[12] = 0x50; header[13] = 0x3A;
                raw.SendTo(header, new IPEndPoint(IPAddress.Parse("10.1.2.3"), 0));
                // 0x15 is ACK 0x10 | RST 0x04 | FIN 0x01.
                Assert.True(Net.SeeTcpPacket(raw, "10.1.2.3", 81, 0x15));
                // The reset acknowledges the client's SYN, so a plain connect is refused at once.
                var refused = Assert.Throws<AggregateException>(() => Net.Connect("10.1.2.3", 81));
                // Net.Connect wraps the socket failure in an AggregateException.
                Assert.Equal(SocketError.ConnectionRefused, ((SocketException)refused.InnerException).SocketErrorCode);

                // The route is counted: it stays while a tunnel still holds it.
                client.CloseTunnel(first);
                Assert.Contains("via 10.9.9.53", Route("10.1.2.3"));
                client.CloseTunnel(second);
                // No output means the route was removed with its last holder.
                Assert.Equal(string.Empty, Route("10.1.2.3"));
            }
        }

        [Fact]
        public void CloseTunnelStopTunnelsAndDisposeEndTheTunnelsAndTheirConnections()
        {
            // No using block, since Dispose itself is under test below.
            var client = Start();
            var first = client.CreateTunnel(Tunnel(true, "10.1.2.3:80"), null);
            var second = client.CreateTunnel(Tunnel(true, "10.1.2.4:80"), null);
            var third = client.CreateTunnel(Tunnel(true, "10.1.2.5:80"), null);
            using (var connection = Net.Connect("10.1.2.3", 80))
            {
                Assert.True(WaitFor(() => client.DoesTunnelHasSession(first)));
                client.CloseTunnel(first);
                // Closing an unknown id is ignored.
                client.CloseTunnel(Guid.NewGuid());
                Assert.True(_settings.WaitClosed(first, 5000));
                Assert.True(Ends(connection));
            }
            using (var connection = Net.Connect("10.1.2.4", 80))
            {
                Assert.True(WaitFor(() => client.DoesTunnelHasSession(second)));
                client.StopTunnels();
                Assert.True(_settings.WaitClosed(second, 5000));
                Assert.True(_settings.WaitClosed(third, 5000));
                Assert.True(Ends(connection));
                Assert.Empty(client.GetActiveTunnels());
            }
            // The client still takes new tunnels after StopTunnels.
            var fourth = client.CreateTunnel(Tunnel(true, "10.1.2.6:80"), null);
            client.Dispose();
            Assert.True(_settings.WaitClosed(fourth, 5000));
            Assert.Empty(client.GetActiveTunnels());
        }

        [Fact]
        public void TheNewerOfTwoOverlappingTunnelsTakesTheConnection()
        {
            using (var client = Start())
            {
                // The older one's token is refused, so only the newer one can carry the answer.
                var older = client.CreateTunnel(Tunnel(true, "stale-token", UserAgent, false, 10000, "10.1.2.3:80"), null);
                client.CreateTunnel(Tunnel(true, "10.1.2.3:80"), null);

                Assert.Equal("10.1.2.3:80", Net.Fetch("10.1.2.3", 80));
                // The older tunnel is not closed by the newer one, at least within 500 ms.
                Assert.False(_settings.WaitClosed(older, 500));
            }
        }

        [Fact]
        public void TheBackgroundWorkerClosesTunnelsLeftWithoutASession()
        {
            // With a 1000 ms inactivity interval, the 15 s wait leaves room for several worker
            // passes.
            _settings.TunnelInactivityInterval = 1000;
            using (var client = Start())
            {
                var eager = client.CreateTunnel(Tunnel(true, "10.1.2.3:80"), null);
                var lazy = client.CreateTunnel(Tunnel(false, "10.1.2.4:80"), Reuse());

                Assert.True(_settings.WaitClosed(eager, 15000));
                Assert.True(WaitFor(() => client.GetActiveTunnels().Count == 0));
                // The lazy tunnel's filter was closed too, so nothing is left to reuse.
                Assert.NotEqual(lazy, client.CreateTunnel(Tunnel(false, "10.1.2.4:80"), Reuse()));
            }
        }

        [Fact]
        public void TheSessionSendsItsUserAgentContentTypeAndPingsAndARefusedTokenStopsTheTunnel()
        {
            // Unique user agents let the server's close lines be told apart from those of other
            // tests.
            var typedAgent = "typed-" + Guid.NewGuid().ToString("N");
            var plainAgent = "plain-" + Guid.NewGuid().ToString("N");
            using (var client = Start())
            {
                // A 300 ms ping interval held open for 1500 ms gives about five pings; the pattern
                // below accepts two to nine.
                client.CreateTunnel(Tunnel(true, Net.Token, typedAgent, true, 300, "10.1.2.3:80"), null);
                client.CreateTunnel(Tunnel(true, Net.Token, plainAgent, false, 10000, "10.1.2.4:80"), null);
                var refused = client.CreateTunnel(Tunnel(true, "wrong-token", UserAgent, false, 10000, "10.1.2.5:80"), null);

                using (var connection = Net.Connect("10.1.2.3", 80))
                {
                    Thread.Sleep(1500);
                    Assert.Equal("10.1.2.3:80", Net.Ask(connection));
                }
                Assert.Equal("10.1.2.4:80", Net.Fetch("10.1.2.4", 80));
                var typed = Net.ServerCloseLine(typedAgent);
                Assert.Contains("content-type=application/octet-stream", typed);
                Assert.Matches("pings=[2-9]", typed);
                Assert.Contains("content-type=(none)", Net.ServerCloseLine(plainAgent));

                // A tunnel whose token is refused returns an empty answer and then closes.
                Assert.Equal(string.Empty, Net.Fetch("10.1.2.5", 80));
                Assert.True(_settings.WaitClosed(refused, 5000));
            }
        }
    }
}
