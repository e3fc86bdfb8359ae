using System;
using System.Text;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// Catches packets coming back from the tunnel endpoint and rewrites them so they seem to come
    /// from the original destination.
    /// </summary>
    internal class SourceFilter : BaseReinjectFilter
    {
        private const string SourceAddressFilter = "ip.SrcAddr";
        private const string SourcePortFilter = "tcp.SrcPort";
        private const string DestinationPortFilter = "tcp.DstPort";

        /// <summary>
        /// {0} is the endpoint address, {1} its port and {2} the local destination port of the
        /// returning traffic.
        /// </summary>
        private const string SourceFilterCondition =
            SourceAddressFilter + " == {0} && " + SourcePortFilter + " == {1} && " + DestinationPortFilter + " == {2}";

        private readonly uint _netAddress;
        private readonly ushort _netPort;

        public SourceFilter(
            ITraceHelper traceHelper,
            IHttpTunnelClientSettings httpTunnelClientSettings,
            HttpTunnelClient httpTunnelClient,
            BaseTunnelSettings httpTunnelSettings,
            Guid tunnelId,
            BaseFilterData filterData)
            : base(traceHelper, httpTunnelClientSettings, httpTunnelClient, httpTunnelSettings, tunnelId, filterData,
                SourceFilterCondition)
        {
            // Both values are computed once here, so later changes to FilterData do not reach this
            // filter.
            _netAddress = AddressHelper.Convert(RemoteAddress);
            // ntohs and htons perform the same byte swap, so this stores the port in network order
            // to compare with raw header fields.
            _netPort = WinDivertWrapperCommon.ntohs((ushort) RemotePort);
        }

        public string RemoteAddress => FilterData.SourceAddress;

        public int RemotePort => FilterData.Port;

        /// <summary>
        /// The raw network-order destination port is returned without conversion.
        /// </summary>
        unsafe protected override int GetAllowedNewPort(FilterNetworkPacket filterNetworkPacket)
        {
            var header = (WinDivertWrapperCommon.WINDIVERT_TCPHDR*)filterNetworkPacket.TcpPtr;
            return header->DstPort;
        }

        protected override uint GetNetAddress(FilterNetworkPacket filterNetworkPacket) => _netAddress;

        protected override ushort GetNetPort(FilterNetworkPacket filterNetworkPacket) => _netPort;

        unsafe protected override void ReplaceData(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
            {
                WriteTraceMessageVerbose(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). Enter.");
            }

            // The base rewrite runs first; the address and source port set below replace whatever
            // it wrote to those fields.
            base.ReplaceData(filterNetworkPacket);

            var ipHeader = (WinDivertWrapperCommon.WINDIVERT_IPHDR*)filterNetworkPacket.IpPtr;
            var tcpHeader = (WinDivertWrapperCommon.WINDIVERT_TCPHDR*)filterNetworkPacket.TcpPtr;
            
            if (TraceHelper.IsWinDivertVerbose)
            {
                string srcAddr = new System.Net.IPAddress(BitConverter.GetBytes(ipHeader->SrcAddr)).ToString();
                string sourceAddress = new System.Net.IPAddress(BitConverter.GetBytes(SourceAddress)).ToString();

                WriteTraceMessageVerbose(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). ipHeader->SrcAddr: " + srcAddr +
                    " -> " + sourceAddress + ".");

                string dstAddr = new System.Net.IPAddress(BitConverter.GetBytes(ipHeader->DstAddr)).ToString();
                string destinationAddress = new System.Net.IPAddress(BitConverter.GetBytes(DestinationAddress))
                    .ToString();
                WriteTraceMessageVerbose(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). ipHeader->DstAddr: " + dstAddr +
                    " -> " + destinationAddress + ".");

                ushort tcphDstPort = WinDivertWrapperCommon.ntohs(tcpHeader->DstPort);
                WriteTraceMessageVerbose(GetType().Name + ".ReplaceData(). tcpHeader->DstPort: " +
                                         tcphDstPort + ".");

                ushort tcphSrcPort = WinDivertWrapperCommon.ntohs(tcpHeader->SrcPort);
                ushort port = WinDivertWrapperCommon.ntohs(Port);
                WriteTraceMessageVerbose(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). tcpHeader->SrcPort: " +
                    tcphSrcPort + " -> " + port + ".");
            }

            // Swaps the tunnel endpoint back for the original addresses so the local connection
            // sees the peer it expects. The destination port stays as it is.
            ipHeader->SrcAddr = SourceAddress;
            ipHeader->DstAddr = DestinationAddress;
            tcpHeader->SrcPort = Port;

            if (TraceHelper.IsWinDivertVerbose)
            {
                WriteTraceMessageVerbose(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). Exit.");
            }
        }

        protected override string GetFilter()
        {
            // FilterData has to be a SourceFilterData here, or the cast throws.
            var source = (SourceFilterData) FilterData;
            return GetAddressPortsFilter(source.AddressPorts);
        }

        protected override void AppendTunnelCondition(System.Text.StringBuilder sb, AddressPort addressPort)
        {
            var source = (SourceFilterData) FilterData;
            // Every address and port pair shares the same destination port from the filter data.
            sb.AppendFormat(ReinjectTunnelCondition, addressPort.Address, addressPort.Port, source.DestinationPort);
        }
    }
}
