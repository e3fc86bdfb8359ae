using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// Holds the tunnel endpoints to watch and the local port their returning traffic goes to.
    /// </summary>
    internal class SourceFilterData : BaseFilterData
    {
        public IEnumerable<AddressPort> AddressPorts;
        public int DestinationPort;
    }
}
