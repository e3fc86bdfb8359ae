using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;
using Xunit;

// Only one process in the client namespace can hold NFQUEUE 0, and the filters of one test would
// catch another's packets: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoVik.Tac.ClientServices.Tunnel.Client.Tests
{
    internal class TestTraceHelper : ITraceHelper
    {
        public bool IsVerbose { get { return false; } }
        public bool IsWinDivertVerbose { get { return false; } }
        public bool DeepDebug { get { return false; } }

        public void WriteLine(string message, TraceLevel traceLevel)
        {
            if (traceLevel <= TraceLevel.Warning)
                Console.Error.WriteLine(traceLevel + ": " + message);
        }

        public void DumpException(string message, Exception exception)
        {
            Console.Error.WriteLine(message + " " + exception.Message);
        }
    }

    internal class TestSettings : IHttpTunnelClientSettings
    {
        public readonly BlockingCollection<Guid> ClosedTunnels = new BlockingCollection<Guid>();

        public int TunnelInactivityInterval { get; set; } = 600000;
        public int DefaultGatewayMetric { get { return 5; } }
        public int DnsTtl { get { return 1; } }
        public string ExternalProbeAddress { get; set; } = "10.9.9.1";

        public string GetString()
        {
            return "TestSettings";
        }

        public void HandleTunnelClose(Guid tunnelId)
        {
            ClosedTunnels.Add(tunnelId);
        }

        public bool WaitClosed(Guid tunnelId, int milliseconds)
        {
            Guid closed;
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (ClosedTunnels.TryTake(out closed, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (closed == tunnelId)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// The tunnel server and the target hosts that stubs/netns.sh starts in the server namespace.
    /// </summary>
    internal static class Net
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("TUNNEL_URL");
        public static readonly string Token = Environment.GetEnvironmentVariable("TUNNEL_TOKEN");
        public static readonly string ServerLog = Environment.GetEnvironmentVariable("TUNNEL_SERVER_LOG");

        public static TcpClient Connect(string host, int port, int milliseconds = 3000)
        {
            var client = new TcpClient();
            if (!client.ConnectAsync(host, port).Wait(milliseconds))
            {
                client.Dispose();
                throw new TimeoutException("No connection to " + host + ":" + port + ".");
            }
            client.ReceiveTimeout = 5000;
            return client;
        }

        /// <summary>
        /// The body of the target's answer to a request on a connection of its own.
        /// </summary>
        public static string Fetch(string host, int port)
        {
            using (var client = Connect(host, port))
                return Ask(client);
        }

        public static string Ask(TcpClient client)
        {
            var stream = client.GetStream();
            var request = Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n");
            stream.Write(request, 0, request.Length);
            var answer = new StringBuilder();
            var buffer = new byte[4096];
            int length;
            while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                answer.Append(Encoding.ASCII.GetString(buffer, 0, length));
            var text = answer.ToString();
            var body = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            return body < 0 ? text : text.Substring(body + 4).Trim();
        }

        /// <summary>
        /// True when a TCP packet from address:port with exactly flags set comes in within 3
        /// seconds; raw is a raw TCP socket, which sees a copy of every TCP packet that comes in.
        /// </summary>
        public static bool SeeTcpPacket(Socket raw, string address, int port, int flags)
        {
            var packet = new byte[65536];
            var deadline = DateTime.UtcNow.AddSeconds(3);
            raw.ReceiveTimeout = 3000;
            try
            {
                while (DateTime.UtcNow < deadline)
                {
                    var length = raw.Receive(packet);
                    var tcp = (packet[0] & 0x0f) * 4;
                    if (length > tcp + 13 && new IPAddress(new[] { packet[12], packet[13], packet[14], packet[15] }).ToString() == address &&
                        (packet[tcp] << 8 | packet[tcp + 1]) == port && packet[tcp + 13] == flags)
                        return true;
                }
            }
            catch (SocketException)
            {
            }
            return false;
        }

        /// <summary>
        /// The tunnel server's line about a closed session whose User-Agent was userAgent.
        /// </summary>
        public static string ServerCloseLine(string userAgent)
        {
            for (var i = 0; i < 50; i++)
            {
                foreach (var line in System.IO.File.ReadAllLines(ServerLog))
                    if (line.Contains(" close ") && line.Contains("user-agent=" + userAgent + " "))
                        return line;
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
