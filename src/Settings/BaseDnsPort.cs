/*
 * Plain data holders for a DNS endpoint: a shared address and IP, with DnsPort adding a single
 * port. Each ToString prints every field.
 */
namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Settings
{
    public abstract class BaseDnsPort
    {
        public string Address;
        public string Ip;

        public override string ToString()
        {
            return "BaseDnsPort {Address:\"" + Address + "\"; Ip:\"" + Ip + "\"}";
        }
    }
    public class DnsPort : BaseDnsPort
    {
        public int Port;
        public override string ToString()
        {
            return "DnsPort {Address:\"" + Address + "\"; Ip:\"" + Ip + "\"; Port:" + Port + "}";
        }
    }
}
