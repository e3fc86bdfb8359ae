using System;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// The WinDivert calls of the driver's user-mode library. Its 32- and 64-bit builds share the
    /// name WinDivert.dll, and the one of the process's bitness is the one found beside the
    /// program, so WinDivertWrapper32 imports the same calls.
    /// </summary>
    internal abstract class WinDivertWrapper64
    {
        private const string WinDivertLibrary = "WinDivert.dll";

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the cause after Open, Recv or Send
        /// fail. LPStr passes the filter as a one-byte-per-character string.
        /// </summary>
        [DllImport(WinDivertLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern IntPtr WinDivertOpen([MarshalAs(UnmanagedType.LPStr)] string filter,
            WinDivertWrapperCommon.WINDIVERT_LAYER layer, short priority, ulong flags);

        [DllImport(WinDivertLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern bool WinDivertSetParam(IntPtr handle, WinDivertWrapperCommon.WINDIVERT_PARAM param, ulong value);

        /// <summary>
        /// bool is marshalled as a 4-byte Win32 BOOL, which matches these native returns.
        /// </summary>
        [DllImport(WinDivertLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern bool WinDivertClose(IntPtr handle);

        [DllImport(WinDivertLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern bool WinDivertRecv(IntPtr handle, IntPtr pPacket, uint packetLen, IntPtr pAddr, out uint readLen);

        [DllImport(WinDivertLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
        internal static extern bool WinDivertSend(IntPtr handle, IntPtr pPacket, uint packetLen, IntPtr pAddr, out uint writeLen);

        /// <summary>
        /// The helpers do not set the last error. ppData and pDataLen are raw pointers, not out
        /// parameters, so BaseFilter can pass the addresses of the packet's own fields.
        /// </summary>
        [DllImport(WinDivertLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe bool WinDivertHelperParsePacket(IntPtr pPacket, uint packetLen,
            out IntPtr ppIpHdr, out IntPtr ppIpv6Hdr, out IntPtr ppIcmpHdr, out IntPtr ppIcmpv6Hdr,
            out IntPtr ppTcpHdr, out IntPtr ppUdpHdr, void* ppData, uint* pDataLen);

        /// <summary>
        /// flags 0 asks for every checksum to be computed.
        /// </summary>
        [DllImport(WinDivertLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool WinDivertHelperCalcChecksums(IntPtr pPacket, uint packetLen, IntPtr pAddr, uint flags);
    }
}
