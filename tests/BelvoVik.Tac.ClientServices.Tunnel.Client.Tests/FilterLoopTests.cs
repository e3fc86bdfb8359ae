using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Tests
{
    /// <summary>
    /// The rules of BaseFilter's loop, on the WinDivert stand-in in the client namespace.
    /// </summary>
    public class FilterLoopTests
    {
        private readonly TestTraceHelper _traceHelper = new TestTraceHelper();
        private readonly TestSettings _settings = new TestSettings();

        /// <summary>
        /// Every packet passes without ProcessPacket, so Received never runs.
        /// </summary>
        private class ContinueFilter : RouteFilter
        {
            public ContinueFilter(ITraceHelper traceHelper, IHttpTunnelClientSettings settings, string address, int port)
                : base(traceHelper, settings, address, port)
            {
            }

            protected override bool GetIsContinue(FilterNetworkPacket filterNetworkPacket)
            {
                return true;
            }
        }

        /// <summary>
        /// Only a timeout counts as failure to connect; any other exception fails the test.
        /// </summary>
        private static bool Connects(string address, int port)
        {
            try
            {
                Net.Connect(address, port, 1500).Dispose();
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        [Fact]
        public void ASignalPacketEndsEveryFilterWatchingItsAddress()
        {
            var signal = AddressHelper.GetNextLocalIp();
            var first = new RouteFilter(_traceHelper, _settings, AddressHelper.GetNextLocalIp(), 1000);
            var second = new RouteFilter(_traceHelper, _settings, AddressHelper.GetNextLocalIp(), 1000);
            var other = new RouteFilter(_traceHelper, _settings, AddressHelper.GetNextLocalIp(), 1000);
            var closed = 0;
            first.Closed += (s, e) => Interlocked.Increment(ref closed);
            first.Run(signal);
            second.Run(signal);
            other.Run(AddressHelper.GetNextLocalIp());

            SocketHelper.SendCloseSignal(signal, 4321);

            Assert.True(Task.Run(first.WaitClosed).Wait(5000));
            Assert.True(Task.Run(second.WaitClosed).Wait(5000));
            // False means other is still running after half a second.
            Assert.False(Task.Run(other.WaitClosed).Wait(500));
            // One increment shows Closed was raised once, though the signal packet reached first
            // and was passed on.
            Assert.Equal(1, closed);
            // Ends other too, so its thread does not outlive the test.
            SocketHelper.SendCloseSignal(other.SignalDestinationAddress, 4321);
        }

        [Fact]
        public void ACancelledPacketIsDroppedAndAContinuedOnePassesUnprocessed()
        {
            var address = AddressHelper.GetNextLocalIp();
            var listener = new TcpListener(IPAddress.Parse(address), 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The handler reads cancel at each packet, so switching it lets the next connection
            // through without restarting the filter.
            var cancel = true;
            var received = new List<ReceiveEventArgs>();
            var filter = new RouteFilter(_traceHelper, _settings, address, port);
            filter.Received += (s, e) => { received.Add(e); e.IsCancel = cancel; };
            filter.Run(AddressHelper.GetNextLocalIp());
            try
            {
                // The dropped SYN is never answered, so the connect times out.
                Assert.False(Connects(address, port));
                Assert.Equal(address, received[0].DestinationAddress);
                Assert.Equal(port, received[0].DestinationPort);
                // Assumes the loopback interface is named "lo"; any other name gives -1, which
                // then fails the comparison.
                Assert.Equal((uint)NetworkInterfaceIndex("lo"), received[0].InterfaceIndex);

                cancel = false;
                Assert.True(Connects(address, port));
            }
            finally
            {
                SocketHelper.SendCloseSignal(filter.SignalDestinationAddress, port);
                Assert.True(Task.Run(filter.WaitClosed).Wait(5000));
            }

            // A second filter on the same address and port, run after the first one closed.
            var continueFilter = new ContinueFilter(_traceHelper, _settings, address, port);
            var processed = false;
            continueFilter.Received += (s, e) => { processed = true; e.IsCancel = true; };
            continueFilter.Run(AddressHelper.GetNextLocalIp());
            try
            {
                Assert.True(Connects(address, port));
                // The handler would have cancelled, so a successful connect together with
                // processed still false shows ProcessPacket was skipped.
                Assert.False(processed);
            }
            finally
            {
                SocketHelper.SendCloseSignal(continueFilter.SignalDestinationAddress, port);
                listener.Stop();
            }
        }

        [Fact]
        public void ARewrittenPacketReachesItsNewDestinationWithCorrectChecksums()
        {
            // The listener answers the rewritten SYN only if its IP and TCP checksums are right;
            // a raw socket sees that answer come in.
            var localServer = AddressHelper.GetNextLocalIp();
            var listener = new TcpListener(IPAddress.Parse(localServer), 0);
            listener.Start();
            var localPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            var tunnel = new HttpTunnelSettings(Net.Url, Net.Token, 1000, 1000, false, null, true,
                new[] { new AddressPort { Address = "10.1.2.3", Port = 80 } });
            var data = new TunnelFilterData { InterfaceIndex = 1, HttpTunnelSettings = tunnel, SourceAddress = localServer, DestinationAddress = localServer, Port = localPort };
            using (var client = new HttpTunnelClient(_settings, _traceHelper))
            using (var raw = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Tcp))
            {
                var filter = new DestinationFilter(_traceHelper, _settings, client, tunnel, Guid.NewGuid(), new List<BaseDnsPort>(), data);
                filter.Run(AddressHelper.GetNextLocalIp());
                try
                {
                    // The result is ignored; only the answer that the raw socket sees counts.
                    Connects("10.1.2.3", 80);
                    // SYN and ACK
                    Assert.True(Net.SeeTcpPacket(raw, localServer, localPort, 0x12));
                }
                finally
                {
                    SocketHelper.SendCloseSignal(filter.SignalDestinationAddress, localPort);
                    listener.Stop();
                }
            }
        }

        /// <summary>
        /// Returns -1 when no interface has that name.
        /// </summary>
        internal static int NetworkInterfaceIndex(string name)
        {
            foreach (var networkInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                if (networkInterface.Name == name)
                    return networkInterface.GetIPProperties().GetIPv4Properties().Index;
            return -1;
        }
    }
}
