using System.Net;
using System.Net.Sockets;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers
{
    public static class SocketHelper
    {
        /// <summary>
        /// Puts one TCP SYN to address:port on the wire, the way HttpTunnelClient.TryConnect
        /// probes. The filters that watch the address end on that packet, so nobody has to answer
        /// it and no answer is waited for: a non-blocking connect sends the SYN before it returns.
        /// </summary>
        public static void SendCloseSignal(string address, int port)
        {
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Blocking = false;
                try
                {
                    socket.Connect(new IPEndPoint(IPAddress.Parse(address), port));
                }
                catch (SocketException)
                {
                    // WouldBlock or InProgress: the SYN is out, which is all the signal needs.
                }
            }
        }
    }
}
