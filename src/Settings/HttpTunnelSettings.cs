/*
 * Tunnel settings that match traffic against a list of exact address and port pairs. The copy
 * constructor keeps the source's connection values, EnableNetworkFilter and InternalHash, but
 * takes a new pair list. Contains returns true on the first pair whose address and port are both
 * equal.
 */
using System.Collections.Generic;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Settings
{
    public class HttpTunnelSettings : BaseTunnelSettings
    {
        private string _str;
        public HttpTunnelSettings(HttpTunnelSettings baseSettings, IEnumerable<AddressPort> addressPorts)
            : base(baseSettings.Url, baseSettings.Token, baseSettings.PingInterval, baseSettings.UploadIdleTimeout, baseSettings.SendContentType, baseSettings.UserAgentString, baseSettings.EnableNetworkFilter)
        {
            AddressPorts = addressPorts;
            InternalHash = baseSettings.InternalHash;
        }

        public HttpTunnelSettings(string url, string token, int pingInterval, int uploadIdleTimeout, bool sendContentType, string userAgentString, bool enableNetworkFilter, IEnumerable<AddressPort> addressPorts)
            : base(url, token, pingInterval, uploadIdleTimeout, sendContentType, userAgentString, enableNetworkFilter)
        {
            AddressPorts = addressPorts;
        }
        internal IEnumerable<AddressPort> OriginalAddressPorts { get; set; }
        public IEnumerable<AddressPort> AddressPorts { get; private set; }

        public override string ToString()
        {
            if (_str == null)
            {
                // With no pairs, the Trim cuts the trailing space, leaving "{Adr:" directly before
                // "; " and the base text.
                var adrStr = "HttpTunnelSettings {Adr: ";
                if (AddressPorts != null)
                    foreach (var addressPort in AddressPorts)
                        adrStr += addressPort.Address + ":" + addressPort.Port + ", ";
                adrStr = adrStr.Trim(',', ' ');
                adrStr += "; " + base.ToString() + "}";
                _str = adrStr;
            }
            return _str;
        }

        public override bool Contains(uint netAddress, ushort netPort)
        {
            foreach (var addressPort in AddressPorts)
            {
                // Both values are compared as passed, without ntohs, so NetAddress and NetPort
                // must use the same byte order as the caller. A null AddressPorts throws here.
                if (addressPort.NetAddress == netAddress && 
                    addressPort.NetPort == netPort)
                        return true;
            }
            return false;
        }
    }

}
