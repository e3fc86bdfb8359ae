/*
 * Builds WinDivert filter expressions that match packets by destination IPv4 address and TCP
 * destination port, and reads the destination address and port back out of captured packets.
 * GetFilter picks the filter source by the runtime type of FilterData. A single tunnel delegates
 * to GetAddressPortsFilter. A tunnel range expands each AddressPortRange into a parenthesised
 * clause, joined with " || ". The header accessors cast the packet's raw IP and TCP pointers, so
 * they rely on those pointers addressing valid headers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    internal abstract class BaseDestinationFilter : BaseReinjectFilter
    {
        protected const string DestinationAddressFilter = "ip.DstAddr";
        protected const string DestinationPortFilter = "tcp.DstPort";
        /// <summary>
        /// Kept as passed in and exposed unchanged through DnsPorts; no null check is made here.
        /// </summary>
        private readonly IList<BaseDnsPort> _dnsPorts;
        private readonly string _localServerAddress;
        private readonly int _localServerPort;

        protected BaseDestinationFilter(ITraceHelper traceHelper, IHttpTunnelClientSettings httpTunnelClientSettings, HttpTunnelClient httpTunnelClient, BaseTunnelSettings httpTunnelSettings, Guid tunnelId, IList<BaseDnsPort> dnsPorts, BaseFilterData filterData, string destinationFilterCondition)
            : base(traceHelper, httpTunnelClientSettings, httpTunnelClient, httpTunnelSettings, tunnelId, filterData, destinationFilterCondition)
        {
            _dnsPorts = dnsPorts;
            // Read from filterData once during construction, so LocalServerAddress and
            // LocalServerPort reflect the values at that moment.
            _localServerAddress = filterData.DestinationAddress;
            _localServerPort = filterData.Port;
        }

        public IList<BaseDnsPort> DnsPorts
        {
            get { return _dnsPorts; }
        }

        public string LocalServerAddress
        {
            get { return _localServerAddress; }
        }

        public int LocalServerPort
        {
            get { return _localServerPort; }
        }

        protected override string GetFilter()
        {
            // Single-tunnel data is tested before range data. If FilterData is neither type, or
            // null, the filter is an empty string.
            var singleTunnelFilterData = FilterData as TunnelFilterData;
            if (singleTunnelFilterData != null)
            {
                return GetAddressPortsFilter(singleTunnelFilterData.HttpTunnelSettings.AddressPorts);
            }

            var multipleTunnelFilterData = FilterData as TunnelsFilterData;
            if (multipleTunnelFilterData != null)
            {
                return GetTunnelsFilter(multipleTunnelFilterData.HttpTunnelRangeSettings);
            }

            return string.Empty;
        }

        protected override int GetAllowedNewPort(FilterNetworkPacket filterNetworkPacket)
        {
            unsafe
            {
                // This reads the TCP source port, while GetNetPort reads the destination port from
                // the same header. TcpPtr must point at a TCP header.
                var hdr = (WinDivertWrapperCommon.WINDIVERT_TCPHDR*)filterNetworkPacket.TcpPtr;
                return hdr->SrcPort;
            }
        }

        protected override uint GetNetAddress(FilterNetworkPacket filterNetworkPacket)
        {
            unsafe
            {
                // IpPtr must point at an IPv4 header for DstAddr to be meaningful.
                var hdr = (WinDivertWrapperCommon.WINDIVERT_IPHDR*) filterNetworkPacket.IpPtr;
                return hdr->DstAddr;
            }
        }

        protected override ushort GetNetPort(FilterNetworkPacket filterNetworkPacket)
        {
            unsafe
            {
                var hdr = (WinDivertWrapperCommon.WINDIVERT_TCPHDR*) filterNetworkPacket.TcpPtr;
                return hdr->DstPort;
            }
        }

        protected virtual string GetTunnelsFilter(HttpTunnelRangeSettings httpTunnelRangeSettings)
        {
            var sb = new StringBuilder();
            // The flag puts " || " only between clauses, never before the first. An empty range
            // list returns an empty string.
            var first = true;

            foreach (var range in httpTunnelRangeSettings.AddressPortRanges)
            {
                if (!first)
                {
                    sb.Append(" || ");
                }

                sb.Append("(");

                AddTunnelsFilter(sb, range);

                sb.Append(")");
                first = false;
            }

            return sb.ToString();
        }

        protected virtual void AddTunnelsFilterAddressRange(StringBuilder sb, AddressPortRange addressPortRange)
        {
            // When both ends are set, the match is an inclusive range. When only one end is set,
            // it becomes an equality on that end. When neither is set, nothing is appended.
            if (!string.IsNullOrEmpty(addressPortRange.AddressStart) && !string.IsNullOrEmpty(addressPortRange.AddressEnd))
            {
                sb.Append(DestinationAddressFilter);
                sb.Append(" >= ");
                sb.Append(addressPortRange.AddressStart);
                sb.Append(" && ");
                sb.Append(DestinationAddressFilter);
                sb.Append(" <= ");
                sb.Append(addressPortRange.AddressEnd);
            }
            else if (!string.IsNullOrEmpty(addressPortRange.AddressStart) || !string.IsNullOrEmpty(addressPortRange.AddressEnd))
            {
                sb.Append(DestinationAddressFilter);
                sb.Append(" == ");
                sb.Append(string.IsNullOrEmpty(addressPortRange.AddressStart) ? addressPortRange.AddressEnd : addressPortRange.AddressStart);
            }
        }

        protected virtual void AddTunnelsFilterPortRange(StringBuilder sb, AddressPortRange addressPortRange)
        {
            // Zero means "unset" here, so the same range, equality or nothing cases as for
            // addresses apply, and port 0 itself can never be matched.
            if ((addressPortRange.PortStart != 0) && (addressPortRange.PortEnd != 0))
            {
                sb.Append(DestinationPortFilter);
                sb.Append(" >= ");
                sb.Append(addressPortRange.PortStart);
                sb.Append(" && ");
                sb.Append(DestinationPortFilter);
                sb.Append(" <= ");
                sb.Append(addressPortRange.PortEnd);
            }
            else if ((addressPortRange.PortStart != 0) || (addressPortRange.PortEnd != 0))
            {
                sb.Append(DestinationPortFilter);
                sb.Append(" == ");
                sb.Append(addressPortRange.PortStart == 0 ? addressPortRange.PortEnd : addressPortRange.PortStart);
            }
        }

        private void AddTunnelsFilter(StringBuilder sb, AddressPortRange addressPortRange)
        {
            // Buffer lengths before and after each part show whether that part appended anything,
            // without inspecting the text.
            var addressStart = sb.Length;
            AddTunnelsFilterAddressRange(sb, addressPortRange);
            var addressEnd = sb.Length;

            if (addressEnd > addressStart)
            {
                // The joiner is added before the port part is known. It is removed below if no
                // port clause follows.
                sb.Append(" && ");
            }

            var portStart = sb.Length;
            AddTunnelsFilterPortRange(sb, addressPortRange);

            // This drops the dangling " && ". For example, with AddressStart A, AddressEnd B and
            // both ports 0, the text "ip.DstAddr >= A && ip.DstAddr <= B && " is cut back to end
            // after B.
            if (sb.Length == portStart && addressEnd > addressStart)
            {
                sb.Length = addressEnd;
            }
        }
    }
}
