namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// Pointers into one captured WinDivert packet. A header pointer is zero when that header is
    /// absent, and at most one of IpPtr and Ipv6Ptr is expected to be set.
    /// </summary>
    public struct FilterNetworkPacket
    {
        #region AddressPtr

        public nint AddressPtr;

        #endregion

        #region BufferPtr

        public nint BufferPtr;

        #endregion

        #region IcmpPtr

        public nint IcmpPtr;

        #endregion

        #region Icmpv6Ptr

        public nint Icmpv6Ptr;

        #endregion

        #region IpPtr

        public nint IpPtr;

        #endregion

        #region Ipv6Ptr

        public nint Ipv6Ptr;

        #endregion

        #region PacketLength

        public uint PacketLength;

        #endregion

        #region TcpPtr

        public nint TcpPtr;

        #endregion

        #region UdpPtr

        public nint UdpPtr;

        #endregion

        #region PayloadPtr

        public unsafe void* PayloadPtr;

        #endregion

        #region PayloadLength

        public uint PayloadLength;

        #endregion

        #region MutableData

        /// <summary>
        /// This is a class so that copies of the struct share one processed flag. MarkAsProcessed
        /// called on a copy is still seen by the caller.
        /// </summary>
        public FilterNetworkPacketMutableData MutableData;

        #endregion

        #region IsProcessed

        public bool IsProcessed
        {
            get
            {
                // Without mutable data, the packet can never be marked and always reads as
                // unprocessed.
                if (this.MutableData != null &&
                    this.MutableData.IsProcessed)
                {
                    return true;
                }

                return false;
            }
        }

        public void MarkAsProcessed()
        {
            if (this.MutableData != null)
            {
                this.MutableData.MarkAsProcessed();
            }
        }

        #endregion

        #region        Nested Classes

        public class FilterNetworkPacketMutableData
        {
            private bool _isProcessed;

            #region IsProcessed

            public bool IsProcessed
            {
                get { return this._isProcessed; }
            }

            public void MarkAsProcessed()
            {
                this._isProcessed = true;
            }

            /// <summary>
            /// Lets the same instance be reused for the next captured packet.
            /// </summary>
            public void Reset()
            {
                this._isProcessed = false;
            }

            #endregion
        }

        #endregion
    }
}
