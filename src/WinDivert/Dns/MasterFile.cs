using System;
using System.Collections.Generic;
using System.Net;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert.Dns
{
    /// <summary>
    /// The DNS package's master file, opened up for DnsFilter: it answers single questions
    /// itself, and the records of a closed tunnel can be taken out again.
    /// </summary>
    internal class MasterFile : DNS.Server.MasterFile
    {
        public MasterFile(TimeSpan ttl)
            : base(ttl)
        {
        }

        public new IList<IResourceRecord> Get(Question question)
        {
            return base.Get(question);
        }

        /// <summary>
        /// Removes the address records that AddIPAddressResourceRecord(domain, ip) added; the
        /// name is compared as DNS compares names, without regard to case.
        /// </summary>
        public void RemoveIPAddressResourceRecord(string domain, string ip)
        {
            var name = new Domain(domain);
            var address = IPAddress.Parse(ip);
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                var record = entries[i] as IPAddressResourceRecord;
                if (record != null && record.Name.Equals(name) && record.IPAddress.Equals(address))
                    entries.RemoveAt(i);
            }
        }
    }
}
