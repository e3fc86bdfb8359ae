// The host program's part, and no more: settings and a trace helper of its own, Initialize, one
// tunnel for each target on the command line, then the tunnels run until standard input ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BelvoVik.Tac.ClientServices.Tunnel.Client;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;

namespace TunnelClientExample
{
    /// <summary>
    /// Traces go to standard error, so standard output holds only the tunnel, "closed" and "active"
    /// lines. WinDivert verbose and deep debug are always off here.
    /// </summary>
    internal class ConsoleTraceHelper : ITraceHelper
    {
        public bool IsVerbose { get; set; }
        public bool IsWinDivertVerbose { get { return false; } }
        public bool DeepDebug { get { return false; } }

        public void WriteLine(string message, TraceLevel traceLevel)
        {
            Console.Error.WriteLine(traceLevel + ": " + message);
        }

        public void DumpException(string message, Exception exception)
        {
            Console.Error.WriteLine("Error: " + message + " " + exception);
        }
    }

    internal class ExampleSettings : IHttpTunnelClientSettings
    {
        public int TunnelInactivityInterval { get { return 600000; } }
        public int DefaultGatewayMetric { get { return 1; } }
        public int DnsTtl { get { return 60; } }
        public string ExternalProbeAddress { get; set; }

        public string GetString()
        {
            return "ExampleSettings {ExternalProbeAddress: \"" + ExternalProbeAddress + "\"}";
        }

        /// <summary>
        /// Prints to standard output, so each close shows up among the tunnel lines.
        /// </summary>
        public void HandleTunnelClose(Guid tunnelId)
        {
            Console.WriteLine("closed " + tunnelId);
        }
    }

    internal static class Program
    {
        private const string Usage = "usage: TunnelClientExample --url URL --token TOKEN [--probe ADDRESS] [--eager] [--reuse] [--verbose]\n" +
                                     "       TARGET...  (address:port, hostname:port or address/mask:firstport-lastport)";

        private static int Main(string[] args)
        {
            string url = null, token = null;
            bool eager = false, reuse = false;
            var settings = new ExampleSettings();
            var traceHelper = new ConsoleTraceHelper();
            var targets = new List<string>();
            // Anything that is not one of the options below, an unknown "--" word included, is
            // taken as a target.
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--url": url = args[++i]; break;
                    case "--token": token = args[++i]; break;
                    case "--probe": settings.ExternalProbeAddress = args[++i]; break;
                    case "--eager": eager = true; break;
                    case "--reuse": reuse = true; break;
                    case "--verbose": traceHelper.IsVerbose = true; break;
                    default: targets.Add(args[i]); break;
                }
            }
            // Exit code 2 means usage error; no tunnel has been made by then.
            if (url == null || token == null || targets.Count == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            using (var client = new HttpTunnelClient(settings, traceHelper))
            {
                client.Initialize();
                foreach (var target in targets)
                {
                    var extraParams = new Dictionary<string, object> { { "ReuseTunnel", reuse } };
                    var separator = target.LastIndexOf(':');
                    var address = target.Substring(0, separator);
                    var ports = target.Substring(separator + 1).Split('-');
                    Guid tunnelId;
                    if (address.Contains("/"))
                    {
                        var subnet = address.Split('/');
                        var range = new AddressPortRange(subnet[0], subnet[1], int.Parse(ports[0]), ports.Length > 1 ? int.Parse(ports[1]) : 0);
                        // The range settings take no eager argument, so --eager applies only to
                        // single targets.
                        tunnelId = client.CreateTunnel(new HttpTunnelRangeSettings(url, token, 10000, 30000, true, "TunnelClientExample", new[] { range }), extraParams);
                    }
                    else
                    {
                        var addressPort = new AddressPort { Address = address, Port = int.Parse(ports[0]) };
                        tunnelId = client.CreateTunnel(new HttpTunnelSettings(url, token, 10000, 30000, true, "TunnelClientExample", eager, new[] { addressPort }), extraParams);
                    }
                    // Reads an entry that only CreateTunnel can have put into extraParams; the
                    // dictionary indexer throws KeyNotFoundException if it is not there.
                    Console.WriteLine("tunnel " + tunnelId + " " + target + " OUT_TUNNEL_LOCAL_EP=" + extraParams["OUT_TUNNEL_LOCAL_EP"]);
                }

                // Blocks until standard input ends (end of a redirected file, or end-of-input
                // typed at the console); the tunnels keep running meanwhile, and leaving the using
                // block disposes the client.
                while (Console.In.ReadLine() != null)
                {
                }
                Console.WriteLine("active: " + string.Join(", ", client.GetActiveTunnels()));
            }
            return 0;
        }
    }
}
