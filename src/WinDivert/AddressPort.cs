/*
 * Pairs a dotted address string and host-order port with network-form values, computed on first
 * read and cached in private fields. Zero marks a value not yet computed, so a result of 0 is
 * recomputed on every read.
 */
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert {

    public struct AddressPort {

        public string Address;
        public int Port;
        private uint _netAddress;
        private ushort _netPort;

        public uint NetAddress {
            get {
                if (_netAddress == 0) {
                    _netAddress = AddressHelper.Convert(this.Address);
                }
                return _netAddress;
            }
        }

        public ushort NetPort {
            get {
                if (_netPort == 0) {
                    // ntohs swaps the two bytes on a little-endian host, e.g. port 80 (0x0050)
                    // becomes 0x5000.
                    _netPort = WinDivertWrapperCommon.ntohs((ushort)this.Port);
                }
                return _netPort;
            }
        }

        public override string ToString() {
            return "AddressPort {Address:\"" + this.Address + "\"; Port:" + this.Port.ToString() + "}";
        }
    }
}
