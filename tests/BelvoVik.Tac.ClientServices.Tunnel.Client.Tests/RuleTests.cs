using System;
using System.Collections.Generic;
using System.Reflection;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;
using Xunit;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Tests
{
    /// <summary>
    /// The rules every job rests on that run without packets: which address and port a tunnel
    /// claims, the filter each filter opens, and DnsFilter's counting of host names.
    /// </summary>
    public class RuleTests
    {
        private static uint Address(string address)
        {
            return AddressHelper.Convert(address);
        }

        /// <summary>
        /// Contains compares ports in network byte order, as packet headers carry them, so each
        /// test port is swapped first; 80 (0x0050) becomes 0x5000.
        /// </summary>
        private static ushort Port(int port)
        {
            return WinDivertWrapperCommon.ntohs((ushort)port);
        }

        private static string FilterOf(BaseFilter filter)
        {
            // GetFilter is non-public, so it is read by reflection; renaming it makes GetMethod
            // return null and every filter assertion fail.
            return (string)typeof(BaseFilter).GetMethod("GetFilter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(filter, null);
        }

        [Fact]
        public void HttpTunnelSettingsClaimOnlyTheirAddressAndPortPairs()
        {
            var settings = new HttpTunnelSettings("http://tunnel/", "t", 1000, 1000, false, null, true,
                new[] { new AddressPort { Address = "10.1.2.3", Port = 80 }, new AddressPort { Address = "10.1.2.4", Port = 443 } });

            Assert.True(settings.Contains(Address("10.1.2.3"), Port(80)));
            Assert.True(settings.Contains(Address("10.1.2.4"), Port(443)));
            // Address and port are matched as a pair, so a listed address on another listed pair's
            // port is not claimed.
            Assert.False(settings.Contains(Address("10.1.2.3"), Port(443)));
            Assert.False(settings.Contains(Address("10.1.2.5"), Port(80)));
        }

        [Fact]
        public void RangeSettingsClaimTheirSubnetAndPortRange()
        {
            var subnet = new AddressPortRange("10.1.2.7", "255.255.255.0", 8000, 8100);
            Assert.Equal("10.1.2.0", subnet.AddressStart);
            Assert.Equal("10.1.2.255", subnet.AddressEnd);
            var settings = new HttpTunnelRangeSettings("http://tunnel/", "t", 1000, 1000, false, null,
                new[] { new AddressPortRange("app.corp.example", null, 1, 65535), subnet, new AddressPortRange("10.5.5.5", null, 22, 0) });

            Assert.True(settings.Contains(Address("10.1.2.0"), Port(8000)));
            Assert.True(settings.Contains(Address("10.1.2.255"), Port(8100)));
            // The host name entry spans ports 1 to 65535, yet this address outside the subnet is
            // not claimed.
            Assert.False(settings.Contains(Address("10.1.3.1"), Port(8080)));
            Assert.False(settings.Contains(Address("10.1.2.7"), Port(9000)));
            // 8272 is 0x2050: in network order it would sort between 8000 and 8100.
            Assert.False(settings.Contains(Address("10.1.2.7"), Port(8272)));
            // A single address without a mask, and a port end of 0 meaning the start port alone.
            Assert.True(settings.Contains(Address("10.5.5.5"), Port(22)));
            Assert.False(settings.Contains(Address("10.5.5.6"), Port(22)));
            Assert.False(settings.Contains(Address("10.5.5.5"), Port(23)));
        }

        [Fact]
        public void EachFilterOpensTheFilterOfWhatItCatches()
        {
            var traceHelper = new TestTraceHelper();
            var clientSettings = new TestSettings();
            var noDnsPorts = new List<BaseDnsPort>();
            var tunnel = new HttpTunnelSettings("http://tunnel/", "t", 1000, 1000, false, null, true,
                new[] { new AddressPort { Address = "10.1.2.3", Port = 80 }, new AddressPort { Address = "10.1.2.4", Port = 443 } });
            var tunnelData = new TunnelFilterData { HttpTunnelSettings = tunnel, SourceAddress = "127.0.0.5", DestinationAddress = "127.0.0.5", Port = 4000 };
            var range = new HttpTunnelRangeSettings("http://tunnel/", "t", 1000, 1000, false, null,
                new[] { new AddressPortRange("10.1.2.0", "255.255.255.0", 8000, 8100), new AddressPortRange("10.1.2.9", null, 0, 0) });
            var rangeData = new TunnelsFilterData { HttpTunnelRangeSettings = range, SourceAddress = "127.0.0.5", DestinationAddress = "127.0.0.5", Port = 4000 };
            var sourceData = new SourceFilterData
            {
                AddressPorts = new[] { new AddressPort { Address = "127.0.0.5", Port = 4000 } },
                SourceAddress = "10.1.2.3", DestinationAddress = "10.9.9.2", Port = 80, DestinationPort = 51000
            };

            Assert.Equal("(ip.DstAddr == 10.1.2.3 && tcp.DstPort == 80) || (ip.DstAddr == 10.1.2.4 && tcp.DstPort == 443)",
                FilterOf(new DestinationFilter(traceHelper, clientSettings, null, tunnel, Guid.Empty, noDnsPorts, tunnelData)));
            // A port start and end of 0 on a single address leave only the address test, with no
            // port clause.
            Assert.Equal("(ip.DstAddr >= 10.1.2.0 && ip.DstAddr <= 10.1.2.255 && tcp.DstPort >= 8000 && tcp.DstPort <= 8100) || (ip.DstAddr == 10.1.2.9)",
                FilterOf(new DestinationFilter(traceHelper, clientSettings, null, range, Guid.Empty, noDnsPorts, rangeData)));
            // UDP is reset unless either side is port 53, so DNS passes; each tunnel address is
            // reset on every port but its own.
            Assert.Equal("(udp && udp.DstPort != 53 && udp.SrcPort != 53) || (ip.DstAddr == 10.1.2.3 && tcp.DstPort != 80) || (ip.DstAddr == 10.1.2.4 && tcp.DstPort != 443)",
                FilterOf(new ResetDestinationFilter(traceHelper, clientSettings, null, tunnel, Guid.Empty, noDnsPorts, tunnelData)));
            // Only the local server's replies to the client's port are caught; the packet's own
            // source and destination fields do not appear.
            Assert.Equal("(ip.SrcAddr == 127.0.0.5 && tcp.SrcPort == 4000 && tcp.DstPort == 51000)",
                FilterOf(new SourceFilter(traceHelper, clientSettings, null, tunnel, Guid.Empty, sourceData)));
            Assert.Equal("ip.DstAddr == 10.9.9.1 && tcp.DstPort == 5000", FilterOf(new RouteFilter(traceHelper, clientSettings, "10.9.9.1", 5000)));
            Assert.Equal("outbound && udp.DstPort == 53", FilterOf(new DnsFilter(traceHelper, clientSettings)));
        }

        [Fact]
        public void DnsFilterCountsEachHostNameUntilItsLastRemoval()
        {
            var dnsFilter = new DnsFilter(new TestTraceHelper(), new TestSettings());

            dnsFilter.AddDnsTunnelSettings(new[] { new DnsTunnelSettings("app.corp.example", "127.0.0.9") });
            // Names are counted without regard to case, so this second add raises the count of the
            // same name to two.
            dnsFilter.AddDnsTunnelSettings(new[] { new DnsTunnelSettings("App.Corp.Example", "127.0.0.9") });
            // Never added, so nothing is taken away.
            dnsFilter.RemoveDnsTunnelSettings(new[] { new DnsTunnelSettings("app.corp.example", "127.0.0.10") });
            dnsFilter.RemoveDnsTunnelSettings(new[] { new DnsTunnelSettings("app.corp.example", "127.0.0.9") });
            // Two adds and one matching removal leave a count of one.
            Assert.False(dnsFilter.GetIsEmpty());

            dnsFilter.RemoveDnsTunnelSettings(new[] { new DnsTunnelSettings("APP.corp.example", "127.0.0.9") });
            Assert.True(dnsFilter.GetIsEmpty());
        }
    }
}
