/*
 * Reinjection filter that matches TCP packets by destination IPv4 address and destination port. It
 * rewrites each reinjected packet so that its source address, destination address and destination
 * port become the values loaded from FilterData, on top of the interface change made by the base
 * class. The source port is left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    internal class DestinationFilter : BaseDestinationFilter
    {
        /// <summary>
        /// Expanded per entry by AppendTunnelCondition, with {0} as the address and {1} as the
        /// port, then OR-joined into a WinDivert filter.
        /// </summary>
        private const string DestinationFilterCondition = "ip.DstAddr == {0} && tcp.DstPort == {1}";

        public DestinationFilter(ITraceHelper traceHelper, IHttpTunnelClientSettings httpTunnelClientSettings,
            HttpTunnelClient httpTunnelClient, BaseTunnelSettings httpTunnelSettings, Guid tunnelId,
            IList<BaseDnsPort> dnsPorts, BaseFilterData filterData)
            : base(traceHelper, httpTunnelClientSettings, httpTunnelClient, httpTunnelSettings, tunnelId,
                dnsPorts, filterData, DestinationFilterCondition)
        {
        }

        protected override unsafe void ReplaceData(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ReplaceData(). Enter.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));

            // The base sets the interface indices first; the edits below only touch the IP and TCP
            // headers.
            base.ReplaceData(filterNetworkPacket);

            var ipHeader = (WinDivertWrapperCommon.WINDIVERT_IPHDR*) filterNetworkPacket.IpPtr;
            var tcpHeader = (WinDivertWrapperCommon.WINDIVERT_TCPHDR*) filterNetworkPacket.TcpPtr;

            // These traces read the old header values, so they must stay before the assignments.
            // BitConverter.GetBytes emits the uint in memory order, which for a network-order
            // address matches the byte order of the dotted form; ntohs turns the ports back to
            // host order for display.
            if (TraceHelper.IsWinDivertVerbose)
            {
                var srcAddrString = new IPAddress(BitConverter.GetBytes(ipHeader->SrcAddr)).ToString();
                var outSourceAddress = new IPAddress(BitConverter.GetBytes(SourceAddress)).ToString();
                WriteTraceMessageVerbose(string.Format("{0}({1}).ReplaceData(). ipHeader->SrcAddr: {2} -> {3}.",
                    GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                    srcAddrString, outSourceAddress));

                var dstAddrString = new IPAddress(BitConverter.GetBytes(ipHeader->DstAddr)).ToString();
                var outDestinationAddress =
                    new IPAddress(BitConverter.GetBytes(DestinationAddress)).ToString();
                WriteTraceMessageVerbose(
                    string.Format("{0}({1}).ReplaceData(). ipHeader->DstAddr: {2} -> {3}.",
                        GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                        dstAddrString, outDestinationAddress));

                var tcpDstPort = WinDivertWrapperCommon.ntohs(tcpHeader->DstPort);
                var outPort = WinDivertWrapperCommon.ntohs(Port);
                WriteTraceMessageVerbose(
                    string.Format("{0}({1}).ReplaceData(). tcpHeader->DstPort: {2} -> {3}.",
                        GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                        tcpDstPort, outPort));

                var srcPort = WinDivertWrapperCommon.ntohs(tcpHeader->SrcPort);
                WriteTraceMessageVerbose(string.Format("{0}({1}).ReplaceData(). tcpHeader->SrcPort: {2}.",
                    GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                    srcPort));
            }

            // SourceAddress, DestinationAddress and Port are already in the form the header
            // stores, so they are written without conversion; the packet's original source port is
            // kept.
            ipHeader->SrcAddr = SourceAddress;
            ipHeader->DstAddr = DestinationAddress;
            tcpHeader->DstPort = Port;

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ReplaceData(). Exit.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));
        }
    }
}
