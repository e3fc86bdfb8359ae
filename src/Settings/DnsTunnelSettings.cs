/*
 * Holds a DNS tunnel's address and IP, set once by the constructor and read-only afterwards, with
 * a ToString that prints both.
 */
namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Settings
{
    public class DnsTunnelSettings
    {
        public DnsTunnelSettings(string address, string ip)
        {
            Address = address;
            Ip = ip;
        }

        public string Address { get; private set; }
        public string Ip { get; private set; }

        public override string ToString()
        {
            return "DnsTunnelSettings {Address:\"" + Address + "\"; Ip:\"" + Ip + "\";}";
        }
    }
}
