/*
 * Hands out loopback addresses from a shared, locked counter and converts IPv4 addresses between
 * dotted text and 32-bit integers. Convert(string) puts the first octet in the lowest byte, which
 * ConvertReverse undoes on a little-endian host. Convert(long) instead reads the most significant
 * byte as the first octet.
 */
using System;
using System.Net;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers
{
    public static class AddressHelper
    {
        private static readonly uint LocalIpStart = BitConverter.ToUInt32(new byte[] { 1, 0, 0, 127 }, 0);
        private static readonly uint LocalIpEnd = BitConverter.ToUInt32(new byte[] { 254, 255, 255, 127 }, 0);
        private static uint _currentLocalIp = LocalIpStart;
        private static readonly object CurrentIpsSyncRoot = new object();

        public static string GetNextLocalIp()
        {
            lock (CurrentIpsSyncRoot)
            {
                _currentLocalIp++;
                if (_currentLocalIp > LocalIpEnd) _currentLocalIp = LocalIpStart + 1;
                return Convert(_currentLocalIp);
            }
        }
        //HOST INDEPENDENT
        public static uint Convert(string address)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip))
                return 0;

            return (uint)GetLongFromIpAddress(ip);
        }
        public static long GetLongFromIpAddress(IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            return (b[3] << 24 | b[2] << 16 | b[1] << 8 | b[0]) & 0xFFFFFFFF;
        }

        //HOST INDEPENDENT
        public static string Convert(long netAddress)
        {
            var a = BitConverter.GetBytes(netAddress);
            return new IPAddress(new[] { a[3], a[2], a[1], a[0] }).ToString();
        }
        public static string ConvertReverse(uint netAddress)
        {
            var a = BitConverter.GetBytes(netAddress);
            return new IPAddress(new[] { a[0], a[1], a[2], a[3] }).ToString();
        }

        public const string SignalSourceAddress = "127.0.0.1";
    }
}
