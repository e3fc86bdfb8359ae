namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using Common.Helpers;
    using Dns;
    using Settings;

    /// <summary>
    /// Intercepts outbound UDP port 53 queries and answers the ones naming a configured tunnel
    /// hostname from a local master file, reinjecting a forged reply toward the querying socket;
    /// every other query is forwarded unchanged.
    /// </summary>
    internal class DnsFilter : BaseFilter
    {
        #region DNS port

        private const int DnsPort = 53;

        #endregion

        #region Settings

        /// <summary>
        /// Maps each configured hostname and IP pair to a reference count, so the same pair added
        /// by several callers stays resolvable until every caller removes it. Guarded by locking
        /// this dictionary itself.
        /// </summary>
        private readonly IDictionary<DnsTunnelSettings, int> _dnsTunnelSettings = new Dictionary<DnsTunnelSettings, int>();

        #endregion

        #region LoopbackIndex

        /// <summary>
        /// Interface index WinDivert reports for loopback traffic; packets on it are let through
        /// without inspection.
        /// </summary>
        private static readonly int LoopbackIndex;

        #endregion

        private readonly MasterFile _masterFile;

        static DnsFilter()
        {
            try
            {
                // This property can throw on some platforms, so the static constructor must not
                // let the exception escape and make the type unusable.
                LoopbackIndex = NetworkInterface.LoopbackInterfaceIndex;
            }
            catch
            {
                // Strictly fallback for Windows XP.
                LoopbackIndex = 1;
            }
        }

        public DnsFilter(
            ITraceHelper traceHelper,
            IHttpTunnelClientSettings httpTunnelClientSettings)
            : base(traceHelper, httpTunnelClientSettings, new StubHttpTunnelSettings())
        {
            // Every record served by this filter gets the same TTL, taken once from settings at
            // construction.
            this._masterFile = new MasterFile(TimeSpan.FromSeconds(httpTunnelClientSettings.DnsTtl));
        }

        /// <summary>
        /// True when no hostname is configured, which lets a caller decide whether the filter needs
        /// to run at all.
        /// </summary>
        public bool GetIsEmpty()
        {
            lock (this._dnsTunnelSettings)
            {
                return this._dnsTunnelSettings.Count == 0;
            }
        }

        /// <summary>
        /// Returns true only the first time a pair is seen, so the caller adds the master file
        /// record exactly once. A repeat only raises the count. Address is compared
        /// case-insensitively, Ip exactly.
        /// </summary>
        private bool TryAddDnsTunnelSettings(
            DnsTunnelSettings dnsTunnelSettings)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".TryAddDnsTunnelSettings(). " +
                    "Enter.");
            }

            bool result;
            lock (this._dnsTunnelSettings)
            {
                bool isFound = false;
                foreach (DnsTunnelSettings configuredDnsTunnelSettings in this._dnsTunnelSettings.Keys)
                {
                    if (StringComparer.OrdinalIgnoreCase.Equals(
                            configuredDnsTunnelSettings.Address,
                            dnsTunnelSettings.Address) &&
                        configuredDnsTunnelSettings.Ip == dnsTunnelSettings.Ip)
                    {
                        // Incrementing the value for an existing key while enumerating Keys is
                        // allowed, since it does not add or remove keys. The loop breaks right
                        // afterwards.
                        this._dnsTunnelSettings[configuredDnsTunnelSettings]++;

                        if (this.TraceHelper.IsVerbose)
                        {
                            int newCount = this._dnsTunnelSettings[configuredDnsTunnelSettings];

                            this.WriteTraceMessageVerbose(
                                typeof(DnsFilter).Name +
                                ".TryAddDnsTunnelSettings(). " +
                                "Exit. " +
                                "Address: " + configuredDnsTunnelSettings.Address + ". " +
                                "Ip: " + configuredDnsTunnelSettings.Ip + ". " +
                                "Count: " + newCount.ToString(CultureInfo.InvariantCulture) + ".");
                        }

                        isFound = true;
                        break;
                    }
                }

                if (!isFound)
                {
                    this._dnsTunnelSettings.Add(dnsTunnelSettings, 1);
                }
                // True means a new entry was created, not that the call succeeded.
                result = !isFound;
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".TryAddDnsTunnelSettings(). " +
                    "Exit. " +
                    "Result: " +
                    result.ToString() + ".");
            }


            return result;
        }

        /// <summary>
        /// Returns true only when the count reaches zero and the entry is dropped, so the master
        /// file record is removed together with the last reference. Removing a pair that was never
        /// added does nothing and returns false.
        /// </summary>
        private bool TryRemoveDnsTunnelSettings(
            DnsTunnelSettings dnsTunnelSettings)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".TryRemoveDnsTunnelSettings(). " +
                    "Enter.");
            }

            bool result = false;
            lock (this._dnsTunnelSettings)
            {
                DnsTunnelSettings dnsTunnelSettingsToRemove = null;

                foreach (DnsTunnelSettings configuredDnsTunnelSettings in this._dnsTunnelSettings.Keys)
                {
                    if (StringComparer.OrdinalIgnoreCase.Equals(
                            configuredDnsTunnelSettings.Address,
                            dnsTunnelSettings.Address) &&
                        configuredDnsTunnelSettings.Ip == dnsTunnelSettings.Ip)
                    {
                        this._dnsTunnelSettings[configuredDnsTunnelSettings]--;

                        if (this.TraceHelper.IsVerbose)
                        {
                            int newCount = this._dnsTunnelSettings[configuredDnsTunnelSettings];

                            this.WriteTraceMessageVerbose(
                                typeof(DnsFilter).Name +
                                ".TryRemoveDnsTunnelSettings(). " +
                                "Exit. " +
                                "Address: " + configuredDnsTunnelSettings.Address + ". " +
                                "Ip: " + configuredDnsTunnelSettings.Ip + ". " +
                                "Count: " + newCount.ToString(CultureInfo.InvariantCulture) + ".");
                        }

                        // Still referenced by another caller, so the entry and its record must
                        // stay.
                        if (this._dnsTunnelSettings[configuredDnsTunnelSettings] > 0)
                        {
                            break;
                        }

                        // The key is removed after the loop, because removing it during
                        // enumeration of Keys would throw.
                        dnsTunnelSettingsToRemove = configuredDnsTunnelSettings;
                        break;
                    }
                }

                if (dnsTunnelSettingsToRemove != null)
                {
                    result = this._dnsTunnelSettings.Remove(dnsTunnelSettingsToRemove);
                }
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".TryRemoveDnsTunnelSettings(). " +
                    "Exit. " +
                    "Result: " +
                    result.ToString() + ".");
            }

            return result;
        }

        /// <summary>
        /// The master file record is added only for a pair's first reference. Adding the same pair
        /// twice needs two removals before it stops being answered.
        /// </summary>
        public void AddDnsTunnelSettings(IEnumerable<DnsTunnelSettings> dnsTunnelSettings)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".AddDnsTunnelSettings(). " +
                    "Enter.");
            }

            foreach (DnsTunnelSettings dnsTunnelSetting in dnsTunnelSettings)
            {
                if (this.TryAddDnsTunnelSettings(dnsTunnelSetting))
                {
                    this._masterFile.AddIPAddressResourceRecord(
                        dnsTunnelSetting.Address,
                        dnsTunnelSetting.Ip);
                }
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".AddDnsTunnelSettings(). " +
                    "Exit.");
            }
        }

        public void RemoveDnsTunnelSettings(IEnumerable<DnsTunnelSettings> dnsTunnelSettings)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".RemoveDnsTunnelSettings(). " +
                    "Enter.");
            }

            foreach (DnsTunnelSettings dnsTunnelSetting in dnsTunnelSettings)
            {
                if (this.TryRemoveDnsTunnelSettings(dnsTunnelSetting))
                {
                    this._masterFile.RemoveIPAddressResourceRecord(
                        dnsTunnelSetting.Address,
                        dnsTunnelSetting.Ip);
                }
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".RemoveDnsTunnelSettings(). " +
                    "Exit.");
            }
        }

        protected override string GetFilter()
        {
            // WinDivert filter expression. Only outgoing queries to port 53 are captured, so the
            // injected replies, sent in the reverse direction, are never captured again.
            return "outbound && udp.DstPort == " + DnsPort.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks the IPv4 or IPv6 builder by which header pointer WinDivert filled in. If neither
        /// is set, nothing is sent and the packet is not marked as processed.
        /// </summary>
        private unsafe void ReturnResponse(
            FilterNetworkPacket filterNetworkPacket,
            IResponse response)
        {
            WinDivertWrapperCommon.WINDIVERT_IPHDR* ipPtr = (WinDivertWrapperCommon.WINDIVERT_IPHDR*)filterNetworkPacket.IpPtr;
            if (ipPtr != null)
            {
                this.ReturnIpResponse(filterNetworkPacket, response);
            }
            else
            {
                WinDivertWrapperCommon.WINDIVERT_IPV6HDR* ipv6Ptr = (WinDivertWrapperCommon.WINDIVERT_IPV6HDR*)filterNetworkPacket.Ipv6Ptr;
                if (ipv6Ptr != null)
                {
                    this.ReturnIpv6Response(filterNetworkPacket, response);
                }
            }
        }

        /// <summary>
        /// Always returns true. Unmatched or failed queries are forwarded with SendNetworkPacket so
        /// that name resolution still works.
        /// </summary>
        protected override unsafe bool ProcessPacket(FilterNetworkPacket filterNetworkPacket)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                     typeof(DnsFilter).Name +
                     ".ProcessPacket(). " +
                     "Enter. " +
                     "LoopbackIndex: " + LoopbackIndex.ToString(CultureInfo.InvariantCulture) + ".");
            }

            WinDivertWrapperCommon.DIVERT_ADDRESS* addressPtr = (WinDivertWrapperCommon.DIVERT_ADDRESS*)filterNetworkPacket.AddressPtr;
            // Loopback queries, for example to a local resolver, are skipped. Returning before
            // SendNetworkPacket leaves their reinjection to the base filter.
            if (addressPtr != null &&
                addressPtr->IfIdx == LoopbackIndex &&
                addressPtr->SubIfIdx == 0)
            {
                if (this.TraceHelper.IsVerbose)
                {
                    this.WriteTraceMessageVerbose(
                        typeof(DnsFilter).Name +
                        ".ProcessPacket(). " +
                        "Exit. " +
                        "Loopback DNS request.");
                }
                return true;
            }

            Request request = this.GetDnsRequest(filterNetworkPacket);
            // A payload that is not valid DNS gives a null request, which never matches and is
            // forwarded as is.
            if (this.GetMatchedDnsTunnelSettings(request) == null)
            {
                this.SendNetworkPacket(filterNetworkPacket);
            }
            else
            {
                IResponse response = this.GetDnsResponse(request);
                if (response != null)
                {
                    try
                    {
                        // If building the reply throws, the original query is sent on, so the
                        // client still gets an answer from its real resolver.
                        this.ReturnResponse(filterNetworkPacket, response);
                    }
                    catch (Exception exception)
                    {
                        this.TraceHelper.DumpException(
                            typeof(DnsFilter).Name +
                            ".ProcessPacket(). " +
                            "Error.",
                            exception);

                        this.WriteTraceMessage(
                            typeof(DnsFilter).Name +
                            ".ProcessPacket(). " +
                            "request: " +
                            request +
                            "; response: " +
                            response,
                            TraceLevel.Warning);

                        this.SendNetworkPacket(filterNetworkPacket);
                    }
                }
                else
                {
                    this.WriteTraceMessage(
                        typeof(DnsFilter).Name +
                        ".ProcessPacket(). " +
                        "request: " +
                        request +
                        "; response: " +
                        "(null)",
                        TraceLevel.Warning);

                    this.SendNetworkPacket(filterNetworkPacket);
                }
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                     typeof(DnsFilter).Name +
                     ".ProcessPacket(). " +
                     "Exit.");
            }

            return true;
        }

        private static void Merge<T>(IList<T> list, IEnumerable<T> values)
        {
            foreach (T currentValue in values)
            {
                list.Add(currentValue);
            }
        }

        /// <summary>
        /// Builds a reply holding the ID and questions of the query. Answers come only from the
        /// master file, so the reply is never marked as recursive.
        /// </summary>
        private IResponse GetDnsResponse(Request request)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                     typeof(DnsFilter).Name +
                     ".GetDnsResponse(). " +
                     "Enter.");
            }

            Response result = Response.FromRequest(request);
            result.RecursionAvailable = false;
            result.AuthorativeServer = false;

            foreach (Question question in request.Questions)
            {
                IList<IResourceRecord> foundRecords = this._masterFile.Get(question);

                if (foundRecords != null && foundRecords.Count > 0)
                {
                    Merge(
                        result.AnswerRecords,
                        foundRecords);
                }
            }

            // Nothing was found for a hostname that is configured (for example a type the master
            // file lacks). The reply then carries an SOA authority record for the parent zone so
            // the resolver gets an authoritative empty answer instead of a timeout.
            if (result.AnswerRecords.Count == 0 &&
                request.Questions != null &&
                request.Questions.Count > 0 &&
                request.Questions[0].Name != null)
            {
                result.AuthorativeServer = true;

                string authorityDomain = request.Questions[0].Name.ToString();
                if (!string.IsNullOrEmpty(authorityDomain))
                {
                    // Strips the first label. For example "app.corp.example" becomes
                    // "corp.example". Names with no dot, or a leading dot, get no SOA.
                    int index = authorityDomain.IndexOf(".", StringComparison.Ordinal);
                    if (index > 0)
                    {
                        authorityDomain = authorityDomain.Substring(index + 1);
                        // A parent of three characters or fewer, such as a bare top-level label,
                        // gets no SOA.
                        if (authorityDomain.Length > 3)
                        {
                            StartOfAuthorityResourceRecord soaRecord = new StartOfAuthorityResourceRecord(
                                new Domain(authorityDomain),
                                new Domain("dc11." + authorityDomain),
                                new Domain("hostmaster." + authorityDomain),
                                11111111,
                                TimeSpan.FromMinutes(1),
                                TimeSpan.FromMinutes(1),
                                TimeSpan.FromMinutes(1),
                                TimeSpan.FromMinutes(1),
                                TimeSpan.FromMinutes(1));
                            result.AuthorityRecords.Add(soaRecord);
                        }
                    }
                }
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                     typeof(DnsFilter).Name +
                     ".GetDnsResponse(). " +
                     "Exit. " +
                     "Response: " + result);
            }

            return result;
        }

        /// <summary>
        /// Copies the UDP payload out of the WinDivert buffer before parsing. Returns null on a
        /// malformed packet, after logging the raw bytes in Base64.
        /// </summary>
        private unsafe Request GetDnsRequest(FilterNetworkPacket filterNetworkPacket)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".GetDnsRequest(). " +
                    "Enter.");
            }

            IntPtr dataPtr = new IntPtr(filterNetworkPacket.PayloadPtr);
            int dataLength = (int)filterNetworkPacket.PayloadLength;
            byte[] dataArr = new byte[dataLength];

            Marshal.Copy(
                dataPtr,
                dataArr,
                0,
                dataLength);

            Request request;
            try
            {
                request = Request.FromArray(dataArr);
            }
            catch
            {
                this.WriteTraceMessage(
                    typeof(DnsFilter).Name +
                    ".GetDnsRequest(). " +
                    "Error in DNS data: " + Convert.ToBase64String(dataArr) + ".",
                    TraceLevel.Warning);

                return null;
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                     typeof(DnsFilter).Name +
                     ".GetDnsRequest(). " +
                     "Exit. " +
                     "Request: " + request);
            }

            return request;
        }

        /// <summary>
        /// Builds an IPv4/UDP reply in unmanaged memory by swapping the addresses and ports of the
        /// query, then injects it in the opposite direction on the same interface. The packet is
        /// marked as processed even if sending throws, so it is not handled twice.
        /// </summary>
        private unsafe void ReturnIpResponse(
            FilterNetworkPacket filterNetworkPacket,
            IResponse response)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".ReturnIpResponse(). " +
                    "Enter.");
            }

            // +1 is for reserve byte.
            byte[] data = response.ToArray();
            int dataLength = data.Length;
            int ipHdrSize = WinDivertWrapperCommon.GetIpHeaderSize();
            int udpHdrSize = WinDivertWrapperCommon.GetUdpHeaderSize();
            // Example: a 20-byte IP header, an 8-byte UDP header and a 100-byte answer give 129
            // bytes in total.
            uint packetDataSize = (uint)(ipHdrSize + udpHdrSize + dataLength + 1);

            nint ipUdpPacketPtr = Marshal.AllocHGlobal((int)packetDataSize);
            try
            {
                // The buffer is zeroed first so unset header fields, including the checksums,
                // start at 0.
                for (int i = 0; i < packetDataSize; i++)
                {
                    Marshal.WriteByte(
                        ipUdpPacketPtr,
                        i,
                        0);
                }

                WinDivertWrapperCommon.IPUDP_PACKET* ipUdpPacketI = (WinDivertWrapperCommon.IPUDP_PACKET*)ipUdpPacketPtr;
                WinDivertWrapperCommon.WINDIVERT_IPHDR* readIpPtr = (WinDivertWrapperCommon.WINDIVERT_IPHDR*)filterNetworkPacket.IpPtr;

                ipUdpPacketI->ip.bitvector1 = readIpPtr->bitvector1;
                ipUdpPacketI->ip.TOS = readIpPtr->TOS;
                // IP and UDP length fields are in network byte order. ntohs and htons do the same
                // 16-bit swap.
                ipUdpPacketI->ip.Length = WinDivertWrapperCommon.ntohs((ushort)packetDataSize);
                ipUdpPacketI->ip.Id = WinDivertWrapperCommon.ntohs(
                    (ushort)new Random().Next());
                // Sets Don't Fragment and marks the packet as unfragmented.
                ipUdpPacketI->ip.DivertIphdrSetDf(1);
                ipUdpPacketI->ip.DivertIphdrSetMf(0);
                ipUdpPacketI->ip.DivertIphdrSetFragOffset(0);
                ipUdpPacketI->ip.TTL = readIpPtr->TTL;
                ipUdpPacketI->ip.Protocol = readIpPtr->Protocol;
                // Swapping source and destination makes the reply appear to come from the DNS
                // server that was queried.
                ipUdpPacketI->ip.SrcAddr = readIpPtr->DstAddr;
                ipUdpPacketI->ip.DstAddr = readIpPtr->SrcAddr;

                WinDivertWrapperCommon.WINDIVERT_UDPHDR* readPortPtr = (WinDivertWrapperCommon.WINDIVERT_UDPHDR*)filterNetworkPacket.UdpPtr;
                if (readPortPtr == null)
                {
                    this.WriteTraceMessage(
                        typeof(DnsFilter).Name +
                        ".ReturnIpResponse(). " +
                        "filterNetworkPacket.UdpPtr is null.",
                        TraceLevel.Warning);
                }
                ipUdpPacketI->udp.SrcPort = readPortPtr->DstPort;
                ipUdpPacketI->udp.DstPort = readPortPtr->SrcPort;
                // UDP length covers the UDP header plus payload, which is the total minus the IP
                // header.
                ipUdpPacketI->udp.Length = WinDivertWrapperCommon.ntohs(
                    (ushort)(packetDataSize - ipHdrSize));

                for (int i = 0; i < data.Length; i++)
                {
                    int currentOffset = (ipHdrSize + udpHdrSize + i) * Marshal.SizeOf(typeof(byte));
                    Marshal.WriteByte(
                        ipUdpPacketPtr,
                        currentOffset,
                        data[i]);
                }

                WinDivertWrapperCommon.DIVERT_ADDRESS* oldAddressPtr = (WinDivertWrapperCommon.DIVERT_ADDRESS*)filterNetworkPacket.AddressPtr;
                WinDivertWrapperCommon.WINDIVERT_DIRECTION oldDirection = WinDivertWrapperCommon.WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_OUTBOUND;
                if (filterNetworkPacket.AddressPtr != IntPtr.Zero &&
                    oldAddressPtr != null)
                {
                    oldDirection = oldAddressPtr->Direction;
                }

                if (this.TraceHelper.IsVerbose)
                {
                    if (filterNetworkPacket.AddressPtr == IntPtr.Zero)
                    {
                        this.WriteTraceMessageVerbose(
                            typeof(DnsFilter).Name +
                            ".ReturnIpResponse(). " +
                            "oldAddress is Zero.");
                    }
                    else if (oldAddressPtr != null)
                    {
                        this.WriteTraceMessageVerbose(
                            typeof(DnsFilter).Name +
                            ".ReturnIpResponse(). " +
                            "oldAddress.Direction: " + oldAddressPtr->Direction.ToString() + ". " +
                            "oldAddress.IfIdx: " + oldAddressPtr->IfIdx.ToString(CultureInfo.InvariantCulture) + ". " +
                            "oldAddress.SubIfIdx: " + oldAddressPtr->SubIfIdx.ToString(CultureInfo.InvariantCulture) + ". " +
                            "Impostor: " + oldAddressPtr->Impostor + ". " +
                            "LB: " + oldAddressPtr->Loopback + ".");
                    }
                }

                int newAddressSize = WinDivertWrapperCommon.GetAddressSize();
                IntPtr newAddressPtr = Marshal.AllocHGlobal(newAddressSize);
                try
                {
                    for (int i = 0; i < newAddressSize; i++)
                    {
                        Marshal.WriteByte(
                            newAddressPtr,
                            i,
                            0);
                    }

                    WinDivertWrapperCommon.DIVERT_ADDRESS* newAddressI = (WinDivertWrapperCommon.DIVERT_ADDRESS*)newAddressPtr;
                    // Interface, sub-interface and timestamp are copied from the captured address
                    // so WinDivert injects the reply on the interface the query left from.
                    newAddressI->IfIdx = oldAddressPtr->IfIdx;
                    newAddressI->SubIfIdx = oldAddressPtr->SubIfIdx;
                    newAddressI->Timestamp = oldAddressPtr->Timestamp;
                    // The query was outbound, so the reply is injected inbound and delivered to
                    // the local socket that is waiting.
                    newAddressI->Direction = RevertDirection(oldDirection);

                    this.SendNetworkPacket(
                        ipUdpPacketPtr,
                        packetDataSize,
                        newAddressPtr);
                }
                finally
                {
                    if (newAddressPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(newAddressPtr);
                    }

                    filterNetworkPacket.MarkAsProcessed();
                }
            }
            finally
            {
                if (ipUdpPacketPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ipUdpPacketPtr);
                }
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".ReturnIpResponse(). " +
                    "Exit.");
            }
        }

        /// <summary>
        /// IPv6 counterpart of ReturnIpResponse. There is no reserve byte here, and the first
        /// header word (version, traffic class, flow label) is copied from the query.
        /// </summary>
        private unsafe void ReturnIpv6Response(
            FilterNetworkPacket filterNetworkPacket,
            IResponse response)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".ReturnIpv6Response(). " +
                    "Enter.");
            }

            byte[] data = response.ToArray();
            int dataLength = data.Length;
            int ipHdrSize = WinDivertWrapperCommon.GetIpv6HeaderSize();
            int udpHdrSize = WinDivertWrapperCommon.GetUdpHeaderSize();
            uint packetDataSize = (uint)(ipHdrSize + udpHdrSize + dataLength);

            nint ipv6UdpPacketPtr = Marshal.AllocHGlobal((int)packetDataSize);
            try
            {
                for (int i = 0; i < packetDataSize; i++)
                {
                    Marshal.WriteByte(ipv6UdpPacketPtr, i, 0);
                }

                WinDivertWrapperCommon.IPV6UDP_PACKET* ipv6UdpPacketI = (WinDivertWrapperCommon.IPV6UDP_PACKET*)ipv6UdpPacketPtr;
                WinDivertWrapperCommon.WINDIVERT_IPV6HDR* readIpPtr = (WinDivertWrapperCommon.WINDIVERT_IPV6HDR*)filterNetworkPacket.Ipv6Ptr;

                ipv6UdpPacketI->ipv6.Header = readIpPtr->Header;
                // IPv6 PayloadLength excludes the fixed 40-byte header, so it is equal to the UDP
                // length.
                ipv6UdpPacketI->ipv6.PayloadLength = WinDivertWrapperCommon.ntohs(
                    (ushort)(packetDataSize - ipHdrSize));
                ipv6UdpPacketI->ipv6.NextHdr = readIpPtr->NextHdr;
                ipv6UdpPacketI->ipv6.HopLimit = readIpPtr->HopLimit;
                // The 128-bit addresses are held as four 32-bit words. Each word is swapped
                // between source and destination.
                ipv6UdpPacketI->ipv6.SrcAddr0 = readIpPtr->DstAddr0;
                ipv6UdpPacketI->ipv6.SrcAddr1 = readIpPtr->DstAddr1;
                ipv6UdpPacketI->ipv6.SrcAddr2 = readIpPtr->DstAddr2;
                ipv6UdpPacketI->ipv6.SrcAddr3 = readIpPtr->DstAddr3;
                ipv6UdpPacketI->ipv6.DstAddr0 = readIpPtr->SrcAddr0;
                ipv6UdpPacketI->ipv6.DstAddr1 = readIpPtr->SrcAddr1;
                ipv6UdpPacketI->ipv6.DstAddr2 = readIpPtr->SrcAddr2;
                ipv6UdpPacketI->ipv6.DstAddr3 = readIpPtr->SrcAddr3;

                WinDivertWrapperCommon.WINDIVERT_UDPHDR* readPortPtr = (WinDivertWrapperCommon.WINDIVERT_UDPHDR*)filterNetworkPacket.UdpPtr;
                if (readPortPtr == null)
                {
                    this.WriteTraceMessage(
                        typeof(DnsFilter).Name +
                        ".ReturnIpv6Response(). " +
                        "filterNetworkPacket.UdpPtr is null.",
                        TraceLevel.Warning);
                }
                ipv6UdpPacketI->udp.SrcPort = readPortPtr->DstPort;
                ipv6UdpPacketI->udp.DstPort = readPortPtr->SrcPort;
                ipv6UdpPacketI->udp.Length = WinDivertWrapperCommon.ntohs(
                    (ushort)(packetDataSize - ipHdrSize));

                for (int i = 0; i < data.Length; i++)
                {
                    int currentOffset = (ipHdrSize + udpHdrSize + i) * Marshal.SizeOf(typeof(byte));
                    Marshal.WriteByte(ipv6UdpPacketPtr, currentOffset, data[i]);
                }

                WinDivertWrapperCommon.DIVERT_ADDRESS* oldAddressPtr = (WinDivertWrapperCommon.DIVERT_ADDRESS*)filterNetworkPacket.AddressPtr;
                WinDivertWrapperCommon.WINDIVERT_DIRECTION oldDirection = WinDivertWrapperCommon.WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_OUTBOUND;
                if (filterNetworkPacket.AddressPtr != IntPtr.Zero &&
                    oldAddressPtr != null)
                {
                    oldDirection = oldAddressPtr->Direction;
                }

                if (this.TraceHelper.IsVerbose)
                {
                    if (filterNetworkPacket.AddressPtr == IntPtr.Zero)
                    {
                        this.WriteTraceMessageVerbose(
                            typeof(DnsFilter).Name +
                            ".ReturnIpv6Response(). " +
                            "oldAddress is Zero.");
                    }
                    else if (oldAddressPtr != null)
                    {
                        this.WriteTraceMessageVerbose(
                            typeof(DnsFilter).Name +
                            ".ReturnIpv6Response(). " +
                            "oldAddress.Direction: " + oldAddressPtr->Direction.ToString() + ". " +
                            "oldAddress.IfIdx: " + oldAddressPtr->IfIdx.ToString(CultureInfo.InvariantCulture) + ". " +
                            "oldAddress.SubIfIdx: " + oldAddressPtr->SubIfIdx.ToString(CultureInfo.InvariantCulture) + ". " +
                            "Impostor: " + oldAddressPtr->Impostor + ". " +
                            "LB: " + oldAddressPtr->Loopback + ".");
                    }
                }

                int newAddressSize = WinDivertWrapperCommon.GetAddressSize();
                IntPtr newAddressPtr = Marshal.AllocHGlobal(newAddressSize);
                try
                {
                    for (int i = 0; i < newAddressSize; i++)
                    {
                        Marshal.WriteByte(newAddressPtr, i, 0);
                    }

                    WinDivertWrapperCommon.DIVERT_ADDRESS* newAddressI = (WinDivertWrapperCommon.DIVERT_ADDRESS*)newAddressPtr;

                    newAddressI->IfIdx = oldAddressPtr->IfIdx;
                    newAddressI->SubIfIdx = oldAddressPtr->SubIfIdx;
                    newAddressI->Timestamp = oldAddressPtr->Timestamp;
                    newAddressI->Direction = RevertDirection(oldDirection);

                    this.SendNetworkPacket(
                        ipv6UdpPacketPtr,
                        packetDataSize,
                        newAddressPtr);
                }
                finally
                {
                    if (newAddressPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(newAddressPtr);
                    }

                    filterNetworkPacket.MarkAsProcessed();
                }
            }
            finally
            {
                if (ipv6UdpPacketPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ipv6UdpPacketPtr);
                }
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".ReturnIpv6Response(). " +
                    "Exit.");
            }
        }

        #region Event

        /// <summary>
        /// Returns a configured entry whose Address equals one of the question names,
        /// case-insensitively. If several match, the last one found in enumeration order wins.
        /// </summary>
        private DnsTunnelSettings GetMatchedDnsTunnelSettings(Request request)
        {
            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".GetMatchedDnsTunnelSettings(). " +
                    "Enter.");
            }

            if (request == null)
            {
                if (this.TraceHelper.IsVerbose)
                {
                    this.WriteTraceMessageVerbose(
                        typeof(DnsFilter).Name +
                        ".GetMatchedDnsTunnelSettings(). " +
                        "Exit. " +
                        "Request is null.");
                }

                return null;
            }

            DnsTunnelSettings result = null;
            lock (this._dnsTunnelSettings)
            {
                foreach (DnsTunnelSettings dnsTunnelSettings in this._dnsTunnelSettings.Keys)
                {
                    foreach (Question question in request.Questions)
                    {
                        if (StringComparer.OrdinalIgnoreCase.Equals(
                            question.Name.ToString(),
                            dnsTunnelSettings.Address))
                        {
                            result = dnsTunnelSettings;
                            // This exits only the inner question loop. The outer loop keeps
                            // scanning the remaining entries.
                            break;
                        }
                    }
                }
            }

            if (this.TraceHelper.IsVerbose)
            {
                this.WriteTraceMessageVerbose(
                    typeof(DnsFilter).Name +
                    ".GetMatchedDnsTunnelSettings(). " +
                    "Exit. " +
                    "Result: " +
                    result + ".");
            }

            return result;
        }

        #endregion
    }
}
