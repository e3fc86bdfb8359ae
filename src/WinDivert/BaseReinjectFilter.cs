/*
 * Provides the shared behaviour of WinDivert filters that capture packets for one tunnel and send
 * them back out with rewritten data. Initialize loads the source address, the destination address
 * and a network-order port from FilterData. GetIsContinue checks a sorted list of already-accepted
 * ports and asks the tunnel client whether a packet belongs to this tunnel. ProcessPacket then
 * reinjects the packets the base filter accepts, with ReplaceData applying the rewrite before
 * SendNetworkPacket. Subclasses extract the packet fields and may extend ReplaceData and the
 * condition text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    internal abstract class BaseReinjectFilter : BaseFilter
    {
        /// <summary>
        /// Ports already accepted for this tunnel, kept sorted and free of duplicates so
        /// BinarySearch works; every access happens under a lock on the list itself.
        /// </summary>
        private readonly List<int> _allowedPorts = new List<int>();

        private readonly HttpTunnelClient _httpTunnelClient;
        protected readonly BaseFilterData FilterData;
        /// <summary>
        /// Composite format string with {0} for an address and {1} for a port, expanded once per
        /// entry by AppendTunnelCondition.
        /// </summary>
        protected readonly string ReinjectTunnelCondition;

        private BaseDnsPort _dnsPort;
        private readonly Guid _tunnelId;

        protected BaseReinjectFilter(ITraceHelper traceHelper, IHttpTunnelClientSettings httpTunnelClientSettings,
            HttpTunnelClient httpTunnelClient, BaseTunnelSettings httpTunnelSettings, Guid tunnelId,
            BaseFilterData filterData, string reinjectTunnelCondition)
            : base(traceHelper, httpTunnelClientSettings, httpTunnelSettings)
        {
            _tunnelId = tunnelId;
            FilterData = filterData;
            ReinjectTunnelCondition = reinjectTunnelCondition;
            _httpTunnelClient = httpTunnelClient;
        }

        public BaseDnsPort DnsPort
        {
            get { return _dnsPort; }
            set { _dnsPort = value; }
        }

        public Guid TunnelId
        {
            get { return _tunnelId; }
        }

        protected override void Initialize(string signalDestinationAddress)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).Initialize(). Enter.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));

            base.Initialize(signalDestinationAddress);

            SourceAddress = AddressHelper.Convert(FilterData.SourceAddress);
            DestinationAddress = AddressHelper.Convert(FilterData.DestinationAddress);
            // ntohs is a plain byte swap, so it also turns the host-order port into network order:
            // 8080 (0x1F90) becomes 0x901F on a little-endian host, the form DestinationFilter
            // writes straight into the TCP header.
            Port = WinDivertWrapperCommon.ntohs((ushort)FilterData.Port);

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).Initialize(). Exit.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));
        }

        /// <summary>
        /// Returns true if the port is already listed; otherwise it optionally inserts the port and
        /// returns false, so a call that adds the port still reports false for that first sighting.
        /// </summary>
        private bool IsAllowedPort(int port, bool addNonExistingPort)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).IsAllowedPort(). Enter. TunnelId: {2}. Port: {3}. addNonExistingPort: {4}.",
                    GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                    TunnelId.ToString(), port.ToString(), addNonExistingPort.ToString()));

            lock (_allowedPorts)
            {
                // BinarySearch returns the index when the port is found, or the bitwise complement
                // of the insertion point when it is not.
                var index = _allowedPorts.BinarySearch(port);
                if (index >= 0)
                {
                    if (TraceHelper.IsWinDivertVerbose)
                        WriteTraceMessageVerbose(string.Format("{0}({1}).IsAllowedPort(). Exit. TunnelId: {2}. Port: {3} exist.",
                            GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                            TunnelId, port.ToString()));
                    return true;
                }

                // ~index restores the insertion point. For example, with list [80, 443] and port
                // 100 the search gives -2, and ~(-2) = 1, so the list becomes [80, 100, 443].
                if (addNonExistingPort)
                    _allowedPorts.Insert(~index, port);
            }

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).IsAllowedPort(). Exit. TunnelId: {2}. Port {3} doesn't exist.",
                    GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                    TunnelId, port.ToString()));

            return false;
        }

        /// <summary>
        /// There are three outcomes. A port already recorded returns false at once. A remote
        /// address and port that the tunnel client assigns to a different, non-empty tunnel returns
        /// true without recording anything. Anything else records the port and defers to the base
        /// decision.
        /// </summary>
        protected override bool GetIsContinue(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).GetIsContinue(). Enter. TunnelId: {2}.",
                    GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                    TunnelId.ToString()));

            // The port key comes from the subclass. The remote address and port passed to the
            // tunnel client come from separate overrides in network byte order, which is why the
            // traces pass them through ntohl and ntohs.
            var port = GetAllowedNewPort(filterNetworkPacket);
            if (IsAllowedPort(port, false))
            {
                if (TraceHelper.IsWinDivertVerbose)
                    WriteTraceMessageVerbose(string.Format("{0}({1}).GetIsContinue(). Exit. TunnelId: {2}. Port exists.",
                        GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                        TunnelId.ToString()));
                return false;
            }
            
            var remoteAddress = GetNetAddress(filterNetworkPacket);
            var remotePort = GetNetPort(filterNetworkPacket);
            
            Guid targetTunnelId;
            // A failed lookup, an empty Guid or this tunnel's own Id all fall through to
            // acceptance below.
            if (_httpTunnelClient.TryGetAcceptRemoteAddressPortTunnelId(
                    TunnelId,
                    remoteAddress,
                    remotePort, 
                    out targetTunnelId) 
                && !Guid.Empty.Equals(targetTunnelId) && targetTunnelId != TunnelId)
            {
                if (TraceHelper.IsWinDivertVerbose)
                    WriteTraceMessageVerbose(string.Format(
                        "{0}({1}).GetIsContinue(). Exit. Remote Address: {2}. Remote Port: {3}. Not accepted for TunnelId: {4}. " +
                        "Target tunnel: {5}.",
                        GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                        AddressHelper.Convert(WinDivertWrapperCommon.ntohl(remoteAddress)),
                        WinDivertWrapperCommon.ntohs(remotePort),
                        TunnelId.ToString(),
                        targetTunnelId.ToString()));

                return true;
            }            

            // Records the port so that later packets with it take the early false return above
            // without querying the tunnel client again.
            IsAllowedPort(port, true);

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).GetIsContinue(). Remote Address: {2}. Remote Port: {3}. Accepted for TunnelId: {4}. Port: {5}. " +
                    "Target tunnel: {6}.",
                    GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                    AddressHelper.Convert(WinDivertWrapperCommon.ntohl(remoteAddress)), 
                    WinDivertWrapperCommon.ntohs(remotePort),
                    TunnelId.ToString(),
                    port.ToString(),
                    targetTunnelId.ToString()));

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).GetIsContinue(). Exit. TunnelId: {2}.",
                    GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name,
                    TunnelId.ToString()));

            return base.GetIsContinue(filterNetworkPacket);
        }

        /// <summary>
        /// These return the per-packet port key, the remote IPv4 address and the remote port; the
        /// last two are treated as network byte order by the traces in GetIsContinue.
        /// </summary>
        protected abstract int GetAllowedNewPort(FilterNetworkPacket filterNetworkPacket);
        protected abstract uint GetNetAddress(FilterNetworkPacket filterNetworkPacket);
        protected abstract ushort GetNetPort(FilterNetworkPacket filterNetworkPacket);

        /// <summary>
        /// Builds an OR of one parenthesized condition per entry, so two entries give "(c1) ||
        /// (c2)", and an empty sequence gives an empty string. The isFirst flag puts the separator
        /// only between entries.
        /// </summary>
        protected string GetAddressPortsFilter(IEnumerable<AddressPort> addressPorts)
        {
            var filter = new StringBuilder();
            var isFirst = true;
            foreach (var addressPort in addressPorts)
            {
                if (!isFirst)
                    filter.Append(" || ");
                filter.Append("(");
                AppendTunnelCondition(filter, addressPort);
                filter.Append(")");

                isFirst = false;
            }

            return filter.ToString();
        }

        /// <summary>
        /// Virtual so that subclasses can change how a single entry is rendered while
        /// GetAddressPortsFilter keeps the joining.
        /// </summary>
        protected virtual void AppendTunnelCondition(StringBuilder sb, AddressPort addressPort)
        {
            sb.AppendFormat(ReinjectTunnelCondition, addressPort.Address, addressPort.Port);
        }

        /// <summary>
        /// Returns false without reinjecting when the base rejects the packet; otherwise it
        /// rewrites and sends the packet and returns true.
        /// </summary>
        protected override bool ProcessPacket(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ProcessPacket(). Enter.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));

            if (!base.ProcessPacket(filterNetworkPacket))
            {
                if (TraceHelper.IsWinDivertVerbose)
                    WriteTraceMessageVerbose(string.Format("{0}({1}).ProcessPacket(). Exit. False.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));
                return false;
            }
            
            ReInjectNetworkPacket(filterNetworkPacket);

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ProcessPacket(). Exit. Return: true.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));
            return true;
        }

        /// <summary>
        /// Points the packet's WinDivert address block at the interface and sub-interface stored in
        /// FilterData, editing the buffer in place through AddressPtr.
        /// </summary>
        protected virtual unsafe void ReplaceData(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ReplaceData(). Enter.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));

            var addr = (WinDivertWrapperCommon.DIVERT_ADDRESS*) filterNetworkPacket.AddressPtr;
            addr->IfIdx = FilterData.InterfaceIndex;
            addr->SubIfIdx = FilterData.SubInterfaceIndex;

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ReplaceData(). Exit.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));
        }

        protected void ReInjectNetworkPacket(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ReInjectNetworkPacket(). Enter.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));

            // The rewrite must finish before sending. Because ReplaceData is virtual, subclass
            // rewrites such as DestinationFilter's header changes are applied here too.
            ReplaceData(filterNetworkPacket);
            SendNetworkPacket(filterNetworkPacket);

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ReInjectNetworkPacket(). Exit.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));
        }
    }
}
