/*
 * Declares managed mirrors of WinDivert's address record and of the IPv4, IPv6, TCP and UDP
 * headers. Each WinDivert call is routed to the 32-bit or 64-bit import class by checking
 * IntPtr.Size on every call. The static constructor measures the marshalled sizes of the headers
 * and the address record once, and the Get...Size methods return those cached values. The bit
 * positions used below assume the structs overlay packet bytes on a little-endian host, so
 * multi-byte fields hold network byte order, which ntohs and ntohl from Ws2_32 convert.
 */
using System;
using System.Runtime.InteropServices;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    internal static class WinDivertWrapperCommon
    {
        /// <summary>
        /// Filled once by the static constructor and only read afterwards.
        /// </summary>
        private static readonly int Ip4HeaderSize;
        private static readonly int Ip6HeaderSize;
        private static readonly int UdpHeaderSize;
        private static readonly int AddressSize;

        #region WrapperStructures
        public enum WINDIVERT_LAYER
        {
            WINDIVERT_LAYER_NETWORK = 0x0000,
            WINDIVERT_LAYER_NETWORK_FORWARD = 0x0001
        }

        /// <summary>
        /// Powers of two, so they can be ORed into the ulong flags argument of WinDivertOpen.
        /// </summary>
        public enum WINDIVERT_FLAG
        {
            WINDIVERT_FLAG_SNIFF = 1,       /* Packet sniffing mode. */
            WINDIVERT_FLAG_DROP = 2,        /* Packet dropping mode. */
            WINDIVERT_FLAG_NO_CHECKSUM = 1024, /* Don't auto-calc checksums for inbound packets */
        };

        /// <summary>
        /// Selectors for WinDivertSetParam, naming either queue length or queue time; the setting
        /// itself is passed as its ulong value.
        /// </summary>
        public enum WINDIVERT_PARAM
        {
            WINDIVERT_PARAM_QUEUE_LEN = 0,
            WINDIVERT_PARAM_QUEUE_TIME = 1,
        };

        // ReSharper disable once EnumUnderlyingTypeIsInt
        public enum WINDIVERT_DIRECTION : int
        {
            WINDIVERT_DIRECTION_OUTBOUND = 0x00,
            WINDIVERT_DIRECTION_INBOUND = 0x01,

        }

        /// <summary>
        /// Managed image of WinDivert's per-packet address record. Its fields take 8 + 4 + 4 bytes
        /// plus one flag byte, and it marshals to 24 bytes because the struct is padded to the
        /// 8-byte alignment of Timestamp.
        /// </summary>
        public struct DIVERT_ADDRESS
        {
            public Int64 Timestamp;
            public uint IfIdx;
            public uint SubIfIdx;
            private SettingsBitVector bitvector1;
                
            public WINDIVERT_DIRECTION Direction
            {
                get
                {
                    // A set Direction bit means inbound; a clear bit means outbound.
                    return bitvector1.EnumHasFlag(SettingsBitVector.Direction) ? WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_INBOUND : WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_OUTBOUND;
                }
                set
                {
                    // Any value other than the two named ones falls through the switch and leaves
                    // the flags unchanged.
                    switch (value)
                    {
                        case WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_OUTBOUND:
                            // ANDing with every other flag clears only the Direction bit: flags
                            // 0x03 (inbound, loopback) become 0x02, and both reserved bits
                            // survive.
                            bitvector1 &= SettingsBitVector.Loopback | SettingsBitVector.Impostor |
                                          SettingsBitVector.PseudoIPChecksum | SettingsBitVector.PseudoTCPChecksum |
                                          SettingsBitVector.PseudoUDPChecksum |
                                          SettingsBitVector.Reserved1 | SettingsBitVector.Reserved2;
                            break;
                        case WINDIVERT_DIRECTION.WINDIVERT_DIRECTION_INBOUND:
                            bitvector1 |= SettingsBitVector.Direction;
                            break;
                    }
                }
            }

            /// <summary>
            /// Loopback, Impostor and the three pseudo-checksum properties share one pattern: OR to
            /// set the bit, and AND with a mask of every other flag to clear it.
            /// </summary>
            public bool Loopback
            {
                get { return bitvector1.EnumHasFlag(SettingsBitVector.Loopback); }
                set
                {
                    if (value)
                    {
                        bitvector1 |= SettingsBitVector.Loopback;
                    }
                    else
                    {
                        bitvector1 &= SettingsBitVector.Direction | SettingsBitVector.Impostor |
                                      SettingsBitVector.PseudoIPChecksum | SettingsBitVector.PseudoTCPChecksum |
                                      SettingsBitVector.PseudoUDPChecksum |
                                      SettingsBitVector.Reserved1 | SettingsBitVector.Reserved2;
                    }
                }
            }

            public bool Impostor
            {
                get { return bitvector1.EnumHasFlag(SettingsBitVector.Impostor); }
                set
                {
                    if (value)
                    {
                        bitvector1 |= SettingsBitVector.Impostor;
                    }
                    else
                    {
                        bitvector1 &= SettingsBitVector.Direction | SettingsBitVector.Loopback |
                                      SettingsBitVector.PseudoIPChecksum | SettingsBitVector.PseudoTCPChecksum |
                                      SettingsBitVector.PseudoUDPChecksum |
                                      SettingsBitVector.Reserved1 | SettingsBitVector.Reserved2;
                    }
                }
            }

            public bool PseudoIPChecksum
            {
                get { return bitvector1.EnumHasFlag(SettingsBitVector.PseudoIPChecksum); }
                set
                {
                    if (value)
                    {
                        bitvector1 |= SettingsBitVector.PseudoIPChecksum;
                    }
                    else
                    {
                        bitvector1 &= SettingsBitVector.Direction | SettingsBitVector.Loopback |
                                      SettingsBitVector.Impostor | SettingsBitVector.PseudoTCPChecksum |
                                      SettingsBitVector.PseudoUDPChecksum |
                                      SettingsBitVector.Reserved1 | SettingsBitVector.Reserved2;
                    }
                }
            }

            public bool PseudoTCPChecksum
            {
                get { return bitvector1.EnumHasFlag(SettingsBitVector.PseudoTCPChecksum); }
                set
                {
                    if (value)
                    {
                        bitvector1 |= SettingsBitVector.PseudoTCPChecksum;
                    }
                    else
                    {
                        bitvector1 &= SettingsBitVector.Direction | SettingsBitVector.Loopback |
                                      SettingsBitVector.Impostor | SettingsBitVector.PseudoIPChecksum |
                                      SettingsBitVector.PseudoUDPChecksum |
                                      SettingsBitVector.Reserved1 | SettingsBitVector.Reserved2;
                    }
                }
            }

            public bool PseudoUDPChecksum
            {
                get { return bitvector1.EnumHasFlag(SettingsBitVector.PseudoUDPChecksum); }
                set
                {
                    if (value)
                    {
                        bitvector1 |= SettingsBitVector.PseudoUDPChecksum;
                    }
                    else
                    {
                        bitvector1 &= SettingsBitVector.Direction | SettingsBitVector.Loopback |
                                      SettingsBitVector.Impostor | SettingsBitVector.PseudoIPChecksum |
                                      SettingsBitVector.PseudoTCPChecksum |
                                      SettingsBitVector.Reserved1 | SettingsBitVector.Reserved2;
                    }
                }
            }

            /// <summary>
            /// Zeroes the timestamp, both interface indexes and every flag bit, reserved ones
            /// included, so a reused record starts as outbound with no flags.
            /// </summary>
            public void Reset()
            {
                Timestamp = 0;
                IfIdx = SubIfIdx = 0;
                bitvector1 = SettingsBitVector.None;
            }

            /// <summary>
            /// Byte-sized, so all eight flags fit in the single byte that the address record
            /// marshals.
            /// </summary>
            [Flags]
            enum SettingsBitVector : byte
            {
                None = 0x00,
                Direction = 0x01,
                Loopback = 0x02,
                Impostor = 0x04,
                PseudoIPChecksum = 0x08,
                PseudoTCPChecksum = 0x10,
                PseudoUDPChecksum = 0x20,
                Reserved1 = 0x40,
                Reserved2 = 0x80
            }
        }

        /// <summary>
        /// IPv4 header as it lies in the packet: 20 bytes with no padding, with multi-byte fields
        /// still in network byte order.
        /// </summary>
        public struct WINDIVERT_IPHDR
        {
            /// <summary>
            /// The header's first byte: version in the high nibble and header length in 32-bit
            /// words in the low nibble. For example, 0x45 is version 4 with a 20-byte header.
            /// </summary>
            public byte bitvector1;

            public byte TOS;
            public ushort Length;
            public ushort Id;

            /// <summary>
            /// Flags and fragment offset as raw memory. On a little-endian host the first wire byte
            /// is the low byte, so its flag bits sit at 0x80 (reserved), 0x40 (DF) and 0x20 (MF).
            /// </summary>
            public ushort FragOff0;
            

            public byte TTL;
            public byte Protocol;
            public ushort Checksum;
            public uint SrcAddr;
            public uint DstAddr;

            public uint HdrLength
            {
                get { return (uint)bitvector1 & 0x0F; }
                // Both setters only OR bits in, so they give the requested value only when the
                // nibble starts at zero: writing 6 over 5 reads back 7.
                set { bitvector1 |= (byte)(value); }
            }

            public uint Version
            {
                get { return ((uint)bitvector1 & 0xF0) / 16; }
                set { bitvector1 |= (byte)(value * 16); }
            }

            /// <summary>
            /// Only bit 0 of value counts: 1 sets DF, while 0 or 2 clears it.
            /// </summary>
            public void DivertIphdrSetDf(ushort value)
            {
                FragOff0 &= unchecked((ushort)(~(1 << 6)));   // clear the bit
                FragOff0 |= unchecked((ushort)((value & 1) << 6)); // set the bit if needed
            }

            public void DivertIphdrSetMf(ushort value)
            {
                FragOff0 &= unchecked((ushort)(~(1 << 5)));   // clear the bit
                FragOff0 |= unchecked((ushort)((value & 1) << 5)); // set the bit if needed
            }

            /// <summary>
            /// Keeps the three flag bits 0x00E0 and copies every other bit from value, so value
            /// must already be laid out as the raw field, not as a plain host-order offset.
            /// </summary>
            public void DivertIphdrSetFragOffset(ushort value)
            {
                FragOff0 &= 0x00E0;
                FragOff0 |= (ushort)(value & ~0x00E0);
            }
        }

        /// <summary>
        /// UDP header of 8 bytes; ports, length and checksum stay in network byte order as read.
        /// </summary>
        public struct WINDIVERT_UDPHDR
        {
            public ushort SrcPort;
            public ushort DstPort;
            public ushort Length;
            public ushort Checksum;
        }

        /// <summary>
        /// TCP header of 20 bytes without options. bitvector1 holds wire bytes 12 and 13: on a
        /// little-endian host the low byte carries the data offset (high nibble) and reserved bits
        /// (low nibble), and the high byte carries the flags, so FIN is 0x0100 and URG is 0x2000.
        /// </summary>
        public struct WINDIVERT_TCPHDR
        {
            public ushort SrcPort;
            public ushort DstPort;
            public uint SeqNum;
            public uint AckNum;
            public ushort bitvector1;
            public ushort Window;
            public ushort Checksum;
            public ushort UrgPtr;

            public uint Reserved1
            {
                get { return bitvector1 & 0x0Fu; }
                // The Reserved1, HdrLength and Reserved2 setters only OR bits in and expect those
                // bits to start at zero.
                set { bitvector1 |= (ushort)(value); }
            }

            public uint HdrLength
            {
                get { return (uint)(bitvector1 & 0xF0)/16; }
                set { bitvector1 |= (ushort)(value*16); }
            }

            public uint Fin
            {
                get { return (uint)(bitvector1 & 0x0100) / 0x0100; }
                // Each flag setter clears its bit and adds value times the mask, so value must be
                // 0 or 1; Fin = 2 would set the Syn bit instead.
                set { bitvector1 = (ushort)((bitvector1 & ~0x0100u) | (value * 0x0100)); }
            }

            public uint Syn
            {
                get { return (uint)(bitvector1 & 0x0200) / 0x0200; }
                set { bitvector1 = (ushort)((bitvector1 & ~0x0200u) | (value * 0x0200)); }
            }

            public uint Rst
            {
                get { return (uint)(bitvector1 & 0x0400) / 0x0400; }
                set { bitvector1 = (ushort)((bitvector1 & ~0x0400u) | (value * 0x0400)); }
            }

            public uint Psh
            {
                get { return (uint)(bitvector1 & 0x0800) / 0x0800; }
                set { bitvector1 = (ushort)((bitvector1 & ~0x0800u) | (value * 0x0800)); }
            }

            public uint Ack
            {
                get { return (uint)(bitvector1 & 0x1000) / 0x1000; }
                set { bitvector1 = (ushort)((bitvector1 & ~0x1000u) | (value * 0x1000)); }
            }

            public uint Urg
            {
                get { return (uint)(bitvector1 & 0x2000) / 0x2000; }
                set { bitvector1 = (ushort)((bitvector1 & ~0x2000u) | (value * 0x2000)); }
            }

            public uint Reserved2
            {
                // Reads the top two bits, 0xC000, as a number from 0 to 3.
                get { return (uint)(bitvector1 & 0xC000) / 0x4000; }
                set { bitvector1 |= (ushort)(value * 0x4000); }
            }
        }

        /// <summary>
        /// IPv6 fixed header of 40 bytes: one 32-bit word for version, traffic class and flow
        /// label, then payload length, next header and hop limit, then the two 128-bit addresses
        /// split into four words each.
        /// </summary>
        public struct WINDIVERT_IPV6HDR
        {
            public uint Header;
    
            public UInt16 PayloadLength;
            public byte NextHdr;
            public byte HopLimit;

            public UInt32 SrcAddr0;
            public UInt32 SrcAddr1;
            public UInt32 SrcAddr2;
            public UInt32 SrcAddr3;

            public UInt32 DstAddr0;
            public UInt32 DstAddr1;
            public UInt32 DstAddr2;
            public UInt32 DstAddr3;

            public byte Version
            {
                // On a little-endian host the first wire byte is the low byte of Header, and the
                // version is its high nibble, so shifting by 4 and masking yields 6 for an IPv6
                // packet.
                get { return (byte)((Header >> 4) & 0x0F); }
            }
        }

        internal struct IPTCP_PACKET
        {
            public WINDIVERT_IPHDR ip;
            public WINDIVERT_TCPHDR tcp;
        }
        /// <summary>
        /// The static constructor builds these UDP packet structs only to reach their header fields
        /// when measuring sizes.
        /// </summary>
        internal struct IPUDP_PACKET
        {
            public WINDIVERT_IPHDR ip;
            public WINDIVERT_UDPHDR udp;
            public unsafe void* Data;
        }
        internal struct IPV6UDP_PACKET
        {
            public WINDIVERT_IPV6HDR ipv6;
            public WINDIVERT_UDPHDR udp;
            public unsafe void* Data;
        }

        #endregion

        #region Wrappers

        /// <summary>
        /// Ws2_32 byte-order conversions from network to host order for 16-bit and 32-bit values;
        /// HttpTunnelRangeSettings applies ntohs to ports before comparing ranges.
        /// </summary>
        [DllImport("Ws2_32.dll")]
        internal static extern ushort ntohs(ushort netshort);

        [DllImport("Ws2_32.dll")]
        internal static extern uint ntohl(uint netlong);

        /// <summary>
        /// Marshal.SizeOf takes the size from the field layout, so the zero initialisers only
        /// supply instances. The results are 40 for IPv6, 8 for UDP, 20 for IPv4 and 24 for the
        /// address record.
        /// </summary>
        static WinDivertWrapperCommon()
        {
            //get header sizes
            //Marshal.SizeOf returns size in _aligned_ bytes

            //IPv6
            IPV6UDP_PACKET ipv6HeaderSizeHelper = new IPV6UDP_PACKET
            {
                ipv6 =
                {
                    Header = 0,
                    PayloadLength = 0,
                    NextHdr = 0,
                    HopLimit = 0,
                    SrcAddr0 = 0,
                    SrcAddr1 = 0,
                    SrcAddr2 = 0,
                    SrcAddr3 = 0,
                    DstAddr0 = 0,
                    DstAddr1 = 0,
                    DstAddr2 = 0,
                    DstAddr3 = 0
                }
            };
            Ip6HeaderSize = Marshal.SizeOf(ipv6HeaderSizeHelper.ipv6);

            IPUDP_PACKET udpHeaderSizeHelper = new IPUDP_PACKET
            {
                udp =
                {
                    SrcPort = 0,
                    DstPort = 0,
                    Length = 0,
                    Checksum = 0
                }
            };
            UdpHeaderSize = Marshal.SizeOf(udpHeaderSizeHelper.udp);

            //IPv4
            IPUDP_PACKET ipHeaderSizeHelper = new IPUDP_PACKET
            {
                ip =
                {
                    bitvector1 = 0,
                    TOS = 0,
                    Length = 0,
                    Id = 0,
                    FragOff0 = 0,
                    TTL = 0,
                    Protocol = 0,
                    Checksum = 0,
                    SrcAddr = 0,
                    DstAddr = 0
                }
            };
            Ip4HeaderSize = Marshal.SizeOf(ipHeaderSizeHelper.ip);

            // The private flag byte keeps its default of zero and has no bearing on the measured
            // size.
            AddressSize = Marshal.SizeOf(new DIVERT_ADDRESS
            {
                Timestamp = 0,
                IfIdx = 0,
                SubIfIdx = 0,
            });
        }

        /// <summary>
        /// Every wrapper picks the import class per call from IntPtr.Size: 4 in a 32-bit process
        /// routes to WinDivertWrapper32, and any other size routes to WinDivertWrapper64.
        /// </summary>
        internal static IntPtr WinDivertOpen([MarshalAs(UnmanagedType.LPStr)] string filter,
            WINDIVERT_LAYER layer, short priority, ulong flags)
        {
            if (IntPtr.Size == 4)
            {
                return WinDivertWrapper32.WinDivertOpen(filter, layer, priority, flags);
            }
            else
            {
                return WinDivertWrapper64.WinDivertOpen(filter, layer, priority, flags);
            }
        }

        internal static bool WinDivertSetParam(IntPtr handle, WINDIVERT_PARAM param, ulong value)
        {
            if (IntPtr.Size == 4)
            {
                return WinDivertWrapper32.WinDivertSetParam(handle, param, value);
            }
            else
            {
                return WinDivertWrapper64.WinDivertSetParam(handle, param, value);
            }
        }

        internal static bool WinDivertClose(IntPtr handle)
        {
            if (IntPtr.Size == 4)
            {
                return WinDivertWrapper32.WinDivertClose(handle);
            }
            else
            {
                return WinDivertWrapper64.WinDivertClose(handle);
            }
        }

        /// <summary>
        /// Arguments and the recvLen out value pass straight through. pPacket and pAddr are raw
        /// pointers, so the caller owns their buffers and must keep them valid for the call.
        /// </summary>
        internal static bool WinDivertRecv(IntPtr handle, IntPtr pPacket, uint packetLen, IntPtr pAddr,
            out uint recvLen)
        {
            if (IntPtr.Size == 4)
            {
                return WinDivertWrapper32.WinDivertRecv(handle, pPacket, packetLen, pAddr, out recvLen);
            }
            else
            {
                return WinDivertWrapper64.WinDivertRecv(handle, pPacket, packetLen, pAddr, out recvLen);
            }
        }

        internal static bool WinDivertSend(IntPtr handle, IntPtr pPacket, uint packetLen, IntPtr pAddr,
            out uint sendLen)
        {
            if (IntPtr.Size == 4)
            {
                return WinDivertWrapper32.WinDivertSend(handle, pPacket, packetLen, pAddr, out sendLen);
            }
            else
            {
                return WinDivertWrapper64.WinDivertSend(handle, pPacket, packetLen, pAddr, out sendLen);
            }
        }

        /// <summary>
        /// Unsafe because ppData and pDataLen are raw pointers handed straight to the import; the
        /// six header pointers come back as out values.
        /// </summary>
        internal static unsafe bool WinDivertHelperParsePacket(
                                                                    IntPtr pPacket,
                                                                    uint packetLen,
                                                                    out IntPtr ppIpHdr,
                                                                    out IntPtr ppIpv6Hdr,
                                                              
                                                                    out IntPtr ppIcmpHdr,
                                                                    out IntPtr ppIcmpv6Hdr,
                                                                    out IntPtr ppTcpHdr,
                                                                    out IntPtr ppUdpHdr,
                                                                    void* ppData,
                                                                    uint* pDataLen
        )
        {
            if (IntPtr.Size == 4)
            {
                return WinDivertWrapper32.WinDivertHelperParsePacket(pPacket, packetLen, out ppIpHdr,out ppIpv6Hdr, out ppIcmpHdr,out ppIcmpv6Hdr, out ppTcpHdr, out ppUdpHdr, ppData, pDataLen);
            }
            else
            {
                return WinDivertWrapper64.WinDivertHelperParsePacket(pPacket, packetLen, out ppIpHdr, out ppIpv6Hdr, out ppIcmpHdr, out ppIcmpv6Hdr, out ppTcpHdr, out ppUdpHdr, ppData, pDataLen);
            }
        }

        internal static bool WinDivertHelperCalcChecksums(IntPtr pPacket, uint packetLen, IntPtr pAddress,
            uint flags)
        {
            if (IntPtr.Size == 4)
            {
                return WinDivertWrapper32.WinDivertHelperCalcChecksums(pPacket, packetLen, pAddress, flags);
            }
            else
            {
                return WinDivertWrapper64.WinDivertHelperCalcChecksums(pPacket, packetLen, pAddress, flags);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Return the sizes cached by the static constructor, so each call is a plain field read.
        /// </summary>
        public static int GetIpHeaderSize()
        {
            return Ip4HeaderSize;
        }

        public static int GetIpv6HeaderSize()
        {
            return Ip6HeaderSize;
        }

        public static int GetUdpHeaderSize()
        {
            return UdpHeaderSize;
        }

        public static int GetAddressSize()
        {
            return AddressSize;
        }

        #endregion
    }
}
