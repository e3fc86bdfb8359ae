namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// What a reinject filter writes into the packets it takes: the interface to send them on, and
    /// the new source, destination and port.
    /// </summary>
    internal abstract class BaseFilterData
    {
        public uint InterfaceIndex;
        public uint SubInterfaceIndex;
        public string SourceAddress;
        public string DestinationAddress;
        public int Port;
    }
}
