/*
 * Describes an address, or an address with a mask, plus a port range, and precomputes
 * network-order forms of both. The constructor fills every field once and nothing changes
 * afterwards; Contains tests a numeric address against the stored range.
 */
using System.Net;

using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert {

    public class AddressPortRange {

        private readonly string _addressEnd;
        private readonly IpAddressRange _addressRange;
        private readonly string _addressStart;
        private readonly long _netAddressEnd;
        private readonly long _netAddressStart;
        private readonly ushort _netPortEnd;
        private readonly ushort _netPortStart;

        public string Address { get; private set; }

        public string Mask { get; private set; }

        public int PortEnd { get; private set; }

        public int PortStart { get; private set; }

        public AddressPortRange(string address, string mask, int portStart, int portEnd) {
            this.Address = address;
            this.Mask = mask;
            this.PortStart = portStart;
            this.PortEnd = portEnd;
            // A start with no end becomes a one-port range: (443, 0) gives 443–443, while (0, 0)
            // stays 0–0.
            if (this.PortStart != 0 && portEnd == 0) {
                this.PortEnd = this.PortStart;
            }
            _addressStart = this.Address;
            _addressEnd = string.Empty;

            IPAddress ipAddress;
            // A mask widens the address to its network's minimum and maximum, and IPAddress.Parse
            // throws on an invalid mask. Without a mask the range is the single address and
            // AddressEnd stays empty. An address that fails to parse leaves _addressRange null and
            // AddressStart as the raw string.
            if (!string.IsNullOrEmpty(this.Address) && IPAddress.TryParse(this.Address, out ipAddress)) {
                if (!string.IsNullOrEmpty(this.Mask)) {
                    var addressRecord = new IpNetworkAddress(ipAddress, IPAddress.Parse(this.Mask));
                    _addressStart = addressRecord.MinAddress.ToString();
                    _addressEnd = addressRecord.MaxAddress.ToString();
                    _addressRange = new IpAddressRange(addressRecord.MinAddress, addressRecord.MaxAddress);
                } else {
                    _addressRange = new IpAddressRange(ipAddress, ipAddress);
                }
            }
            _netAddressStart = AddressHelper.Convert(this.AddressStart);
            _netAddressEnd = AddressHelper.Convert(this.AddressEnd);

            _netPortStart = WinDivertWrapperCommon.ntohs((ushort)this.PortStart);
            _netPortEnd = WinDivertWrapperCommon.ntohs((ushort)this.PortEnd);
        }

        public string AddressEnd { get { return _addressEnd; } }

        public string AddressStart { get { return _addressStart; } }

        public long NetAddressStart { get { return _netAddressStart; } }

        public long NetAddressEnd { get { return _netAddressEnd; } }

        public ushort NetPortStart { get { return _netPortStart; } }

        public ushort NetPortEnd { get { return _netPortEnd; } }

        public bool Contains(long ipAddressAsNumber) {
            // Zero on either side means no match. With no AddressEnd (no mask, or an unparseable
            // address) only an exact match against NetAddressStart counts; otherwise the number is
            // turned into an IPAddress and checked against the range.
            if (ipAddressAsNumber == 0 || NetAddressStart == 0) {
                return false;
            }
            if (string.IsNullOrEmpty(this.AddressEnd) && NetAddressStart != 0) {
                return NetAddressStart == ipAddressAsNumber;
            }
            return _addressRange != null && _addressRange.IsIn(new IPAddress(ipAddressAsNumber));
            
        }
    }
}
