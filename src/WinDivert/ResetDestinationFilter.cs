using System;
using System.Collections.Generic;
using System.Text;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// Answers matched TCP traffic with a connection reset and always drops the original packet, so
    /// it never leaves outside a tunnel.
    /// </summary>
    internal class ResetDestinationFilter : BaseDestinationFilter
    {
        /// <summary>
        /// {0} is the destination address and {1} a port that stays exempt, so traffic to that port
        /// is not reset.
        /// </summary>
        private const string DestinationFilterCondition =
            "ip.DstAddr == {0} && tcp.DstPort != {1}";


        public ResetDestinationFilter(
            ITraceHelper traceHelper,
            IHttpTunnelClientSettings httpTunnelClientSettings,
            HttpTunnelClient httpTunnelClient,
            BaseTunnelSettings httpTunnelSettings,
            Guid tunnelId,
            IList<BaseDnsPort> dnsPorts,
            BaseFilterData filterData
        )
            : base(traceHelper, httpTunnelClientSettings, httpTunnelClient, httpTunnelSettings, tunnelId, dnsPorts,
                filterData, DestinationFilterCondition)
        {
        }

        /// <summary>
        /// Turns the captured packet into a reset aimed back at its sender and reinjects it in the
        /// opposite direction.
        /// </summary>
        unsafe private void ReturnReset(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
            {
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReturnReset(). Enter.",
                    System.Diagnostics.TraceLevel.Verbose);
            }

            WinDivertWrapperCommon.DIVERT_ADDRESS* address = (WinDivertWrapperCommon.DIVERT_ADDRESS*)filterNetworkPacket.AddressPtr;
            WinDivertWrapperCommon.WINDIVERT_IPHDR* ipHeader = (WinDivertWrapperCommon.WINDIVERT_IPHDR*)filterNetworkPacket.IpPtr;
            WinDivertWrapperCommon.WINDIVERT_TCPHDR* tcpHeader = (WinDivertWrapperCommon.WINDIVERT_TCPHDR*) filterNetworkPacket.TcpPtr;

            // UDP matches of the filter carry no TCP header; they get no reset and are only
            // dropped.
            if ((IntPtr) tcpHeader == IntPtr.Zero)
            {
                if (TraceHelper.IsWinDivertVerbose)
                {
                    TraceHelper.WriteLine(
                        GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name + ").ReturnReset(). Exit. TCP header is empty.",
                        System.Diagnostics.TraceLevel.Verbose);
                }
                return;
            }

            // Values are copied before any header field is overwritten, because the swap below
            // reads both ends.
            uint srcAddr = ipHeader->SrcAddr;
            uint dstAddr = ipHeader->DstAddr;
            ushort srcPort = tcpHeader->SrcPort;
            ushort dstPort = tcpHeader->DstPort;
            // As RFC 793 has it, the reset takes its sequence number from the caught packet's
            // acknowledgment (0 without one) and acknowledges all the caught packet holds (its
            // data, SYN and FIN), so the local stack accepts it, also in SYN-SENT.
            uint seqNum = tcpHeader->Ack == 1 ? tcpHeader->AckNum : 0;
            uint ackNum = WinDivertWrapperCommon.ntohl((uint)(WinDivertWrapperCommon.ntohl(tcpHeader->SeqNum) +
                WinDivertWrapperCommon.ntohs(ipHeader->Length) - (ipHeader->HdrLength + tcpHeader->HdrLength) * 4 +
                tcpHeader->Syn + tcpHeader->Fin));
            WinDivertWrapperCommon.WINDIVERT_DIRECTION direction = address->Direction;
            // A reset for an outbound packet has to be injected as inbound so the local stack
            // receives it, and the reverse for inbound.
            WinDivertWrapperCommon.WINDIVERT_DIRECTION newDirection = direction
                == WinDivertWrapperCommon.WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_INBOUND
                ? WinDivertWrapperCommon.WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_OUTBOUND
                : WinDivertWrapperCommon.WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_INBOUND;

            if (TraceHelper.IsWinDivertVerbose)
            {
                // Header fields are in network byte order, so the raw bytes give the dotted
                // address directly.
                string srcAddrStr = new System.Net.IPAddress(BitConverter.GetBytes(srcAddr)).ToString();
                string dstAddrStr = new System.Net.IPAddress(BitConverter.GetBytes(dstAddr)).ToString();
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). ipHeader->SrcAddr: " + srcAddrStr +
                    " -> " + dstAddrStr + ".",
                    System.Diagnostics.TraceLevel.Verbose);
                ushort srcPortTrace = WinDivertWrapperCommon.ntohs(srcPort);
                ushort dstPortTrace = WinDivertWrapperCommon.ntohs(dstPort);
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). tcpHeader->SrcPort: " + srcPortTrace +
                    " -> " + dstPortTrace + ".",
                    System.Diagnostics.TraceLevel.Verbose);
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). ipHeader->DstAddr: " + dstAddrStr +
                    " -> " + srcAddrStr + ".",
                    System.Diagnostics.TraceLevel.Verbose);
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). tcpHeader->DstPort: " + dstPortTrace +
                    " -> " + srcPortTrace + ".",
                    System.Diagnostics.TraceLevel.Verbose);
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name +
                    ").ReplaceData(). address->Direction: " +
                    direction +
                    " -> " + newDirection + ".",
                    System.Diagnostics.TraceLevel.Verbose);
            }

            // Addresses and ports are swapped as raw network-order values, so no byte-order
            // conversion is needed here.
            ipHeader->SrcAddr = dstAddr;
            ipHeader->DstAddr = srcAddr;

            tcpHeader->SrcPort = dstPort;
            tcpHeader->DstPort = srcPort;
            tcpHeader->SeqNum = seqNum;
            tcpHeader->AckNum = ackNum;

            // Rst, Fin and Ack (for the acknowledgment number above) are set; Syn, Psh and Urg are
            // cleared so the packet reads as a plain teardown.
            tcpHeader->Fin = 1;

            tcpHeader->Syn = 0;
            tcpHeader->Rst = 1;
            tcpHeader->Psh = 0;
            tcpHeader->Ack = 1;
            tcpHeader->Urg = 0;
            address->Direction = newDirection;

            // The packet is sent with the headers as edited here.
            SendNetworkPacket(filterNetworkPacket);

            if (TraceHelper.IsWinDivertVerbose)
            {
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name + ").ReturnReset(). Exit.",
                    System.Diagnostics.TraceLevel.Verbose);
            }
        }

        protected override bool ProcessPacket(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
            {
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name + ").ProcessPacket(). Enter.",
                    System.Diagnostics.TraceLevel.Verbose);
            }

            // Every matched packet is handled here; its return value is always true.
            ReturnReset(filterNetworkPacket);

            if (TraceHelper.IsWinDivertVerbose)
            {
                TraceHelper.WriteLine(
                    GetType().Name + "(" + (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name + ").ProcessPacket(). Exit.",
                    System.Diagnostics.TraceLevel.Verbose);
            }

            return true;
        }

        /// <summary>
        /// Returning false means no matched packet is passed on after being handled.
        /// </summary>
        protected override bool GetIsContinue(FilterNetworkPacket filterNetworkPacket)
        {
            return false;
        }

        protected override string GetFilter()
        {
            string filter = base.GetFilter();
            // All UDP except DNS on port 53 in either direction is captured as well, so DNS
            // lookups still work while other UDP is blocked.
            filter = "(udp" +
            " && udp.DstPort != 53" +
            " && udp.SrcPort != 53" +
            ") || " + filter;

            return filter;
        }

        /// <summary>
        /// Builds the port exclusion for a range. With start 8000 and end 8100, only ports below
        /// 8000 or above 8100 match and get a reset.
        /// </summary>
        protected override void AddTunnelsFilterPortRange(StringBuilder sb, AddressPortRange addressPortRange)
        {
            if ((addressPortRange.PortStart != 0) && (addressPortRange.PortEnd != 0))
            {
                sb.Append(DestinationPortFilter);
                sb.Append(" < ");
                sb.Append(addressPortRange.PortStart);
                sb.Append(" || ");
                sb.Append(DestinationPortFilter);
                sb.Append(" > ");
                sb.Append(addressPortRange.PortEnd);
                return;
            }

            // When only one bound is set, that single port is excluded; when both are zero,
            // nothing is appended.
            if ((addressPortRange.PortStart != 0) || (addressPortRange.PortEnd != 0))
            {
                sb.Append(DestinationPortFilter);
                sb.Append(" != ");
                sb.Append(addressPortRange.PortStart == 0 ? addressPortRange.PortEnd : addressPortRange.PortStart);
            }
        }
    }
}
