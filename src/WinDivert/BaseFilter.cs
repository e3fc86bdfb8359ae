using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Buffers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// One WinDivert handle and the loop that receives its packets on a background thread. A
    /// packet to the signal address ends the loop; it is passed on first, so that every other
    /// filter that watches the same address ends on it too.
    /// </summary>
    internal abstract class BaseFilter : BaseBufferManangerUser
    {
        /// <summary>
        /// ORed with each subclass's filter, so the handle also catches the close signal, whatever
        /// its own condition matches.
        /// </summary>
        private const string SignalFilterCondition = "ip.DstAddr == {0}";

        private readonly BaseTunnelSettings _tunnelSettings;
        private readonly ManualResetEvent _closedEvent = new ManualResetEvent(false);
        private IntPtr _handle = IntPtr.Zero;
        private uint _netSignalDestinationAddress;
        /// <summary>
        /// 0 or 1, set by Interlocked in OnClosed, so Closed is raised once whether the open failed
        /// or the loop ended.
        /// </summary>
        private int _closedFlag;
        private DateTime _createTimeUtc;

        protected BaseFilter(ITraceHelper traceHelper, IHttpTunnelClientSettings httpTunnelClientSettings,
            BaseTunnelSettings tunnelSettings)
            : base(traceHelper)
        {
            _tunnelSettings = tunnelSettings;
            _createTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Raised for each packet ProcessPacket takes; a handler that sets IsCancel has the packet
        /// dropped.
        /// </summary>
        public event EventHandler<ReceiveEventArgs> Received;

        /// <summary>
        /// Raised once, when the handle is closed or could not be opened.
        /// </summary>
        public event EventHandler Closed;

        public BaseTunnelSettings TunnelSettings
        {
            get { return _tunnelSettings; }
        }

        /// <summary>
        /// HttpTunnelClient ages pending filters by this time.
        /// </summary>
        public DateTime CreateTimeUtc
        {
            get { return _createTimeUtc; }
        }

        public string SignalDestinationAddress { get; private set; }

        /// <summary>
        /// Network-order values that reinject filters write into packet headers.
        /// </summary>
        protected uint SourceAddress { get; set; }
        protected uint DestinationAddress { get; set; }
        protected ushort Port { get; set; }

        public void ResetCreateTime()
        {
            _createTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Any value other than inbound, outbound included, turns into inbound.
        /// </summary>
        public static WinDivertWrapperCommon.WINDIVERT_DIRECTION RevertDirection(WinDivertWrapperCommon.WINDIVERT_DIRECTION direction)
        {
            return direction == WinDivertWrapperCommon.WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_INBOUND
                ? WinDivertWrapperCommon.WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_OUTBOUND
                : WinDivertWrapperCommon.WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_INBOUND;
        }

        /// <summary>
        /// Returns once the handle is open, so a packet sent after Run is already caught. The loop
        /// runs on a background thread, so a process can end while filters run.
        /// </summary>
        public void Run(string signalDestinationAddress)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).Run(). Enter. Signal: {2}.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name, signalDestinationAddress));

            SignalDestinationAddress = signalDestinationAddress;
            // Must come before the handle is opened and the thread started, since the loop
            // compares every packet with the address Initialize converts.
            Initialize(signalDestinationAddress);

            var filter = "(" + GetFilter() + ") || (" + string.Format(SignalFilterCondition, signalDestinationAddress) + ")";
            _handle = WinDivertWrapperCommon.WinDivertOpen(filter, WinDivertWrapperCommon.WINDIVERT_LAYER.WINDIVERT_LAYER_NETWORK, 0, 0);
            // A failed WinDivertOpen gives -1; zero is checked too. GetLastWin32Error has to be
            // read before any other call can overwrite it.
            if (_handle == IntPtr.Zero || _handle == new IntPtr(-1))
            {
                TraceHelper.DumpException(string.Format("{0}.Run(). Error in WinDivertOpen(). Filter: {1}.", GetType().Name, filter),
                    new Win32Exception(Marshal.GetLastWin32Error()));
                _handle = IntPtr.Zero;
                // Marks the filter closed, so WaitClosed returns and Closed is raised even though
                // no loop runs.
                OnClosed();
                return;
            }

            // A background thread does not keep the process alive; the name tells the filter's
            // type in a debugger.
            new Thread(ReceiveLoop) { IsBackground = true, Name = GetType().Name }.Start();

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).Run(). Exit. Filter: {2}.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name, filter));
        }

        /// <summary>
        /// Waits without a timeout; it returns at once after a failed open.
        /// </summary>
        public void WaitClosed()
        {
            _closedEvent.WaitOne();
        }

        /// <summary>
        /// An override that does not call the base leaves the compared signal value at 0.
        /// </summary>
        protected virtual void Initialize(string signalDestinationAddress)
        {
            _netSignalDestinationAddress = AddressHelper.Convert(signalDestinationAddress);
        }

        protected abstract string GetFilter();

        /// <summary>
        /// True lets the packet pass unchanged without ProcessPacket.
        /// </summary>
        protected virtual bool GetIsContinue(FilterNetworkPacket filterNetworkPacket)
        {
            return false;
        }

        /// <summary>
        /// False drops the packet. True passes it on unchanged, unless it was sent already.
        /// </summary>
        protected virtual unsafe bool ProcessPacket(FilterNetworkPacket filterNetworkPacket)
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ProcessPacket(). Enter.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));

            // Source filters have no handler, and they see every packet of their connection: the
            // event's strings are built only for a handler.
            var received = Received;
            if (received == null)
            {
                if (TraceHelper.IsWinDivertVerbose)
                    WriteTraceMessageVerbose(string.Format("{0}({1}).ProcessPacket(). Exit. No handler.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name));
                return true;
            }

            // IPv6, ICMP and other packets leave the matching header pointers null; the ports then
            // stay 0 and, without an IPv4 header, the addresses are null.
            var address = (WinDivertWrapperCommon.DIVERT_ADDRESS*)filterNetworkPacket.AddressPtr;
            var ipHeader = (WinDivertWrapperCommon.WINDIVERT_IPHDR*)filterNetworkPacket.IpPtr;
            var tcpHeader = (WinDivertWrapperCommon.WINDIVERT_TCPHDR*)filterNetworkPacket.TcpPtr;
            var udpHeader = (WinDivertWrapperCommon.WINDIVERT_UDPHDR*)filterNetworkPacket.UdpPtr;
            int sourcePort = 0, destinationPort = 0;
            if (tcpHeader != null)
            {
                sourcePort = WinDivertWrapperCommon.ntohs(tcpHeader->SrcPort);
                destinationPort = WinDivertWrapperCommon.ntohs(tcpHeader->DstPort);
            }
            else if (udpHeader != null)
            {
                sourcePort = WinDivertWrapperCommon.ntohs(udpHeader->SrcPort);
                destinationPort = WinDivertWrapperCommon.ntohs(udpHeader->DstPort);
            }
            var e = new ReceiveEventArgs(address->IfIdx, address->SubIfIdx,
                ipHeader == null ? null : AddressHelper.ConvertReverse(ipHeader->DstAddr), destinationPort,
                ipHeader == null ? null : AddressHelper.ConvertReverse(ipHeader->SrcAddr), sourcePort);

            received(this, e);

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(string.Format("{0}({1}).ProcessPacket(). Exit. IsCancel: {2}.", GetType().Name, (MethodBase.GetCurrentMethod().DeclaringType ?? GetType()).Name, e.IsCancel));
            return !e.IsCancel;
        }

        /// <summary>
        /// Marking the packet processed keeps the loop from sending it a second time.
        /// </summary>
        protected void SendNetworkPacket(FilterNetworkPacket filterNetworkPacket)
        {
            SendNetworkPacket(filterNetworkPacket.BufferPtr, filterNetworkPacket.PacketLength, filterNetworkPacket.AddressPtr);
            filterNetworkPacket.MarkAsProcessed();
        }

        /// <summary>
        /// Sends a packet a filter built or changed; its checksums are made anew first.
        /// </summary>
        protected void SendNetworkPacket(IntPtr packetPtr, uint packetLength, IntPtr addressPtr)
        {
            uint sendLength;
            // Filters change addresses and ports, so stale checksums would make the receiver drop
            // the packet; flags 0 has WinDivert compute all of them.
            WinDivertWrapperCommon.WinDivertHelperCalcChecksums(packetPtr, packetLength, addressPtr, 0);
            // A failed send is only traced; that packet is lost.
            if (!WinDivertWrapperCommon.WinDivertSend(_handle, packetPtr, packetLength, addressPtr, out sendLength))
                WriteTraceMessage(GetType().Name + ".SendNetworkPacket(). WinDivertSend failed. Error: " + Marshal.GetLastWin32Error() + ".", TraceLevel.Warning);
        }

        protected void WriteTraceMessage(string message, TraceLevel traceLevel)
        {
            // The object hash and the tunnel id tell apart the lines of several filters running at
            // once.
            TraceHelper.WriteLine("#" + Utils.HashObject(this) + "; " + _tunnelSettings.TunnelId + "; " + message, traceLevel);
        }

        protected void WriteTraceMessageVerbose(string message)
        {
            WriteTraceMessage(message, TraceLevel.Verbose);
        }

        private unsafe void ReceiveLoop()
        {
            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(GetType().Name + ".ReceiveLoop(). Enter. Signal: " + SignalDestinationAddress + ".");

            var buffer = TakeBuffer();
            // Sized by the wrapper rather than by a struct declared here.
            var address = new byte[WinDivertWrapperCommon.GetAddressSize()];
            var mutableData = new FilterNetworkPacket.FilterNetworkPacketMutableData();
            try
            {
                // Pins both arrays for the whole loop, so the pointers given to WinDivert and held
                // in each packet stay valid.
                fixed (byte* packetPtr = buffer)
                fixed (byte* addressPtr = address)
                {
                    uint readLength;
                    // The loop ends on a signal packet or on the first failed receive.
                    while (WinDivertWrapperCommon.WinDivertRecv(_handle, (IntPtr)packetPtr, (uint)buffer.Length, (IntPtr)addressPtr, out readLength))
                    {
                        // One mutable-data object serves every packet; Reset clears what the
                        // previous packet left in it.
                        mutableData.Reset();
                        var packet = new FilterNetworkPacket { AddressPtr = (IntPtr)addressPtr, BufferPtr = (IntPtr)packetPtr, PacketLength = readLength, MutableData = mutableData };
                        // The parse result is not checked; headers the packet lacks come back as
                        // zero pointers.
                        WinDivertWrapperCommon.WinDivertHelperParsePacket(packet.BufferPtr, readLength, out packet.IpPtr, out packet.Ipv6Ptr,
                            out packet.IcmpPtr, out packet.Icmpv6Ptr, out packet.TcpPtr, out packet.UdpPtr, &packet.PayloadPtr, &packet.PayloadLength);

                        // DstAddr is in network order, so AddressHelper.Convert must give network
                        // order too. An IPv6 packet never matches.
                        if (packet.IpPtr != IntPtr.Zero && ((WinDivertWrapperCommon.WINDIVERT_IPHDR*)packet.IpPtr)->DstAddr == _netSignalDestinationAddress)
                        {
                            if (TraceHelper.IsWinDivertVerbose)
                                WriteTraceMessageVerbose(GetType().Name + ".ReceiveLoop(). Close signal.");
                            // Sent on before the loop stops, so every other filter watching the
                            // same signal address receives it as well.
                            SendNetworkPacket(packet);
                            break;
                        }

                        try
                        {
                            // GetIsContinue comes first and skips ProcessPacket entirely;
                            // IsProcessed stops a second send of a packet the filter already sent.
                            if (GetIsContinue(packet) || (ProcessPacket(packet) && !packet.IsProcessed))
                                SendNetworkPacket(packet);
                        }
                        catch (Exception ex)
                        {
                            // A packet whose processing throws is traced and not sent, and the
                            // loop goes on with the next one.
                            TraceHelper.DumpException(GetType().Name + ".ReceiveLoop(). Error in packet processing.", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHelper.DumpException(GetType().Name + ".ReceiveLoop(). Error.", ex);
            }
            finally
            {
                ReturnBuffer(buffer);
                // Runs even when the loop throws, so the handle is always closed and Closed always
                // raised once the thread started.
                WinDivertWrapperCommon.WinDivertClose(_handle);
                OnClosed();
            }

            if (TraceHelper.IsWinDivertVerbose)
                WriteTraceMessageVerbose(GetType().Name + ".ReceiveLoop(). Exit. Signal: " + SignalDestinationAddress + ".");
        }

        private void OnClosed()
        {
            // Only the first caller gets past this line.
            if (Interlocked.Exchange(ref _closedFlag, 1) != 0)
                return;

            _closedEvent.Set();
            // Copied to a local so that a handler removed at the same moment cannot leave a null
            // to call.
            var closed = Closed;
            if (closed != null)
                closed(this, EventArgs.Empty);
        }
    }
}
