using System;
using System.Net;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers
{
    /// <summary>
    /// An IPv4 subnet given by any address in it and its mask; for example 10.1.2.7 with
    /// 255.255.255.0 spans 10.1.2.0 to 10.1.2.255.
    /// </summary>
    public class IpNetworkAddress
    {
        public IpNetworkAddress(IPAddress address, IPAddress mask)
        {
            var addressBytes = address.GetAddressBytes();
            var maskBytes = mask.GetAddressBytes();
            // Works byte by byte on either family, as long as both have the same length: 4 bytes
            // for IPv4, 16 for IPv6.
            if (addressBytes.Length != maskBytes.Length)
                throw new ArgumentException("Address and mask are of different families.", "mask");

            var minBytes = new byte[addressBytes.Length];
            var maxBytes = new byte[addressBytes.Length];
            for (var i = 0; i < addressBytes.Length; i++)
            {
                minBytes[i] = (byte)(addressBytes[i] & maskBytes[i]);
                maxBytes[i] = (byte)(addressBytes[i] | ~maskBytes[i]);
            }
            MinAddress = new IPAddress(minBytes);
            MaxAddress = new IPAddress(maxBytes);
        }

        public IPAddress MinAddress { get; private set; }

        public IPAddress MaxAddress { get; private set; }
    }
}
