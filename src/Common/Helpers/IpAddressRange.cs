using System.Net;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers
{
    /// <summary>
    /// An inclusive range of addresses of one family, compared byte by byte in network order so
    /// that the range reads as it is written.
    /// </summary>
    public class IpAddressRange
    {
        private readonly byte[] _first;
        private readonly byte[] _last;

        public IpAddressRange(IPAddress first, IPAddress last)
        {
            _first = first.GetAddressBytes();
            _last = last.GetAddressBytes();
        }

        public bool IsIn(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            // An address of the other family is never in the range.
            if (bytes.Length != _first.Length)
                return false;

            return Compare(bytes, _first) >= 0 && Compare(bytes, _last) <= 0;
        }

        private static int Compare(byte[] left, byte[] right)
        {
            for (var i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                    return left[i] < right[i] ? -1 : 1;
            }
            return 0;
        }
    }
}
