using System;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Settings
{
    /// <summary>
    /// The host program's settings and callback, handed to HttpTunnelClient once for all tunnels.
    /// </summary>
    public interface IHttpTunnelClientSettings
    {
        /// <summary>
        /// Milliseconds a tunnel may go without a session, or a lazy tunnel without its first
        /// connection, before the background worker closes it.
        /// </summary>
        int TunnelInactivityInterval { get; }

        /// <summary>
        /// Metric of the host routes added when a custom default gateway is in use.
        /// </summary>
        int DefaultGatewayMetric { get; }

        /// <summary>
        /// Seconds the answers of the DNS filter may be cached.
        /// </summary>
        int DnsTtl { get; }

        /// <summary>
        /// Address Initialize probes to learn the external interface. Nothing needs to answer
        /// there; an empty value leaves HttpTunnelClient's own default in force.
        /// </summary>
        string ExternalProbeAddress { get; }

        /// <summary>
        /// Text of the settings for the trace.
        /// </summary>
        string GetString();

        /// <summary>
        /// Called once a tunnel's LocalServer has stopped, whatever stopped it.
        /// </summary>
        void HandleTunnelClose(Guid tunnelId);
    }
}
