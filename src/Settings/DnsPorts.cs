/*
 * Describes a DNS endpoint over a port range from PortStart to PortEnd, on top of the shared
 * address and IP. ToString prints all four fields.
 */
namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Settings
{
    public class DnsPorts : BaseDnsPort
    {
        public int PortEnd;
        public int PortStart;

        public override string ToString()
        {
            return "DnsPorts {Address:\"" + Address + "\"; Ip:\"" + Ip + "\"; PortStart:" + PortStart + "; PortEnd:" +
                   PortEnd + "}";
        }
    }
}
