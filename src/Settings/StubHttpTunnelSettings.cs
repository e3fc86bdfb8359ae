/*
 * Placeholder tunnel settings that match no traffic, because Contains always returns false. The
 * base gets a localhost URL, an empty token, int.MaxValue for the ping interval and upload idle
 * timeout, no user agent and no network filter.
 */
namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Settings
{
    internal class StubHttpTunnelSettings : BaseTunnelSettings
    {
        private const int DefaultMaxInt = int.MaxValue;
        private string _str;

        public StubHttpTunnelSettings()
            : base("http://localhost/", "", DefaultMaxInt, DefaultMaxInt, false, null, false)
        {
        }

        public override string ToString()
        {
            if (_str == null)
            {
                var adrStr = "StubHttpTunnelSettings {";
                adrStr += base.ToString() + "}";
                _str = adrStr;
            }
            return _str;
        }

        public override bool Contains(uint netAddress, ushort netPort)
        {
            return false;
        }

        
    }

}
