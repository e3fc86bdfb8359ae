/*
 * Tunnel settings that match traffic by address ranges and port ranges. One constructor takes
 * every value directly. The other copies URL, token, intervals and InternalHash from an existing
 * instance and swaps in new ranges. Both constructors set EnableNetworkFilter to false. Contains
 * scans the ranges in order and returns on the first hit.
 */
using System.Collections.Generic;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Settings
{
    public class HttpTunnelRangeSettings : BaseTunnelSettings
    {
        private string _str;
        public HttpTunnelRangeSettings(HttpTunnelRangeSettings baseSettings, IEnumerable<AddressPortRange> addressPortRanges)
            : base(baseSettings.Url, baseSettings.Token, baseSettings.PingInterval, baseSettings.UploadIdleTimeout, baseSettings.SendContentType, baseSettings.UserAgentString, false)
        {
            AddressPortRanges = addressPortRanges;
            InternalHash = baseSettings.InternalHash;
        }

        public HttpTunnelRangeSettings(string url, string token, int pingInterval, int uploadIdleTimeout, bool sendContentType, string userAgentString, IEnumerable<AddressPortRange> addressPortRanges)
            : base(url, token, pingInterval, uploadIdleTimeout, sendContentType, userAgentString, false)
        {
            AddressPortRanges = addressPortRanges;
        }
        internal IEnumerable<AddressPortRange> OriginalAddressPortRanges { get; set; }

        public IEnumerable<AddressPortRange> AddressPortRanges { get; private set; }

        public override string ToString()
        {
            // Cached separately from the base text, which is itself cached, so both show the state
            // at the first call.
            if (_str == null)
            {
                var adrStr = "HttpTunnelRangeSettings {";
                // A range whose start equals its end, or a single address with an empty end,
                // prints once, otherwise as start-end; the Trim drops the trailing ", ".
                if (AddressPortRanges != null)
                    foreach (var addressPort in AddressPortRanges)
                        adrStr += (!string.IsNullOrEmpty(addressPort.AddressEnd) && addressPort.AddressStart != addressPort.AddressEnd ? 
                            addressPort.AddressStart + "-" + addressPort.AddressEnd : addressPort.AddressStart) + ":" + 
                            (addressPort.PortStart != addressPort.PortEnd ? addressPort.PortStart + "-" + addressPort.PortEnd : addressPort.PortStart.ToString()) + ", ";
                adrStr = adrStr.Trim(',', ' ');
                adrStr += "; " + base.ToString() + "}";
                _str = adrStr;
            }
            return _str;
        }

        public override bool Contains(uint netAddress, ushort netPort)
        {
            // AddressPortRanges must not be null here, unlike in ToString, which checks for it.
            foreach (var addressPort in AddressPortRanges)
            {
                // A range whose NetAddressStart is zero is skipped and never matches.
                if (addressPort.NetAddressStart == 0)
                    continue;

                // Both port bounds are inclusive. The port is compared in host order, since
                // network-order values don't keep the order of the ports (8272 would fall
                // between 8000 and 8100).
                var port = WinDivertWrapperCommon.ntohs(netPort);
                // netAddress goes unchanged to the range's own Contains, so it stays in the
                // caller's form; only the port is converted.
                if(addressPort.Contains(netAddress) && 
                    (port >= addressPort.PortStart && port <= addressPort.PortEnd))
                        return true;
            }
            // Also reached when the list is empty.
            return false;
        }
    }

}
