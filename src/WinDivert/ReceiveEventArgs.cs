namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    using System;

    /// <summary>
    /// Event data for a captured packet. Handlers set IsCancel to ask that the packet not be passed
    /// on. Ports are host-order integers, addresses are strings.
    /// </summary>
    public class ReceiveEventArgs : EventArgs
    {
        #region Constructor

        public ReceiveEventArgs(
            uint interfaceIndex,
            uint subInterfaceIndex,
            string destinationAddress,
            int destinationPort,
            string sourceAddress,
            int sourcePort)
        {
            this.InterfaceIndex = interfaceIndex;
            this.SubInterfaceIndex = subInterfaceIndex;
            this.DestinationAddress = destinationAddress;
            this.DestinationPort = destinationPort;
            this.SourceAddress = sourceAddress;
            this.SourcePort = sourcePort;
        }

        #endregion

        #region Properties

        public uint InterfaceIndex { get; private set; }
        public uint SubInterfaceIndex { get; private set; }
        public string DestinationAddress { get; private set; }
        public int DestinationPort { get; private set; }
        public string SourceAddress { get; private set; }
        public int SourcePort { get; private set; }

        /// <summary>
        /// The only property that can be set, so that handlers can return a decision to the raiser.
        /// </summary>
        public bool IsCancel { get; set; }

        #endregion
    }
}
