using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers
{
    public static class DiagnosticsHelper
    {
        /// <summary>
        /// Writes the OS, the runtime and every network interface to the trace, so that a trace
        /// from a user's machine shows what the interface probes of Initialize had to work with.
        /// </summary>
        public static void DumpDiagnosticsInformation(ITraceHelper traceHelper)
        {
            // Written ahead of the try, so the OS line is in the trace even when the interface
            // listing fails.
            traceHelper.WriteLine("DiagnosticsHelper. OS: " + RuntimeInformation.OSDescription + ". Architecture: " +
                RuntimeInformation.ProcessArchitecture + ". Runtime: " + RuntimeInformation.FrameworkDescription + ".", TraceLevel.Info);
            // GetAllNetworkInterfaces and GetIPProperties can throw; a failure cuts the listing
            // short and is traced, but never reaches the caller.
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var addresses = string.Empty;
                    var dnsAddresses = string.Empty;
                    var properties = networkInterface.GetIPProperties();
                    // Addresses are joined with spaces and the last one trimmed; an interface
                    // without any shows an empty field.
                    foreach (var address in properties.UnicastAddresses)
                        addresses += address.Address + " ";
                    foreach (var dnsAddress in properties.DnsAddresses)
                        dnsAddresses += dnsAddress + " ";
                    traceHelper.WriteLine("DiagnosticsHelper. NIC: \"" + networkInterface.Name + "\". Type: " +
                        networkInterface.NetworkInterfaceType + ". Status: " + networkInterface.OperationalStatus +
                        ". Addresses: " + addresses.Trim() + ". DNS: " + dnsAddresses.Trim() + ".", TraceLevel.Info);
                }
            }
            catch (Exception ex)
            {
                traceHelper.DumpException("DiagnosticsHelper.DumpDiagnosticsInformation(). Error.", ex);
            }
        }
    }
}
