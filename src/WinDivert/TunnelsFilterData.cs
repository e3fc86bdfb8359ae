using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// Filter data for tunnels defined by range settings.
    /// </summary>
    internal class TunnelsFilterData : BaseFilterData
    {
        public HttpTunnelRangeSettings HttpTunnelRangeSettings;
    }
}
