namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    using System;

    /// <summary>
    /// Event data for a matched query: the hostname and the IP it was answered with, held as
    /// strings.
    /// </summary>
    public class DnsMatchedEventArgs : EventArgs
    {
        #region Constructor

        public DnsMatchedEventArgs(
            string address,
            string ip)
        {
            this.Address = address;
            this.Ip = ip;
        }

        #endregion

        #region Properties

        public string Address { get; private set; }
        public string Ip { get; private set; }

        #endregion
    }
}
