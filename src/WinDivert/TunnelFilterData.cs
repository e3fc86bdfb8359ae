using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert
{
    /// <summary>
    /// Filter data for a single tunnel and its settings.
    /// </summary>
    internal class TunnelFilterData : BaseFilterData
    {
        public HttpTunnelSettings HttpTunnelSettings;
    }
}
