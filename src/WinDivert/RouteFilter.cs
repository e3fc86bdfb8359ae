using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// Captures TCP traffic to one address and port. It has no tunnel of its own and uses stub
    /// tunnel settings.
    /// </summary>
    internal class RouteFilter : BaseFilter
    {
        private const string Filter = "ip.DstAddr == {0} && tcp.DstPort == {1}";

        private readonly string _destinationAddress;
        private readonly int _destinationPort;


        public RouteFilter(
            ITraceHelper traceHelper,
            IHttpTunnelClientSettings httpTunnelClientSettings,
            string destinationAddress,
            int destinationPort
            )
            : base(traceHelper, httpTunnelClientSettings, new StubHttpTunnelSettings())
        {
            _destinationAddress = destinationAddress;
            _destinationPort = destinationPort;
        }

        protected override string GetFilter()
        {
            // The address is put into the filter as given, so it must already be in a form the
            // filter syntax accepts.
            return string.Format(Filter, _destinationAddress, _destinationPort);
        }
    }
}
