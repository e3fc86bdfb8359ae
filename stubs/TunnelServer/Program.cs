// Stand-in for the HTTP tunnel server, which can't be had here. It does the server side of the
// protocol the README describes, for real: sessions that carry its token are opened to their
// target, relayed both ways, answered on pings, and closed on request or after --idle-seconds
// without a word. With --targets it is instead the target service of the test hosts: each
// connection is answered with the address and port it reached.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TunnelServer
{
    internal class Session
    {
        public string Id;
        public string Target;
        public string UserAgent;
        public string ContentType = "(none)";
        public int Pings;
        public TcpClient Client;
        public DateTime LastHeardUtc = DateTime.UtcNow;
        public int Closed;
    }

    internal static class Program
    {
        private static readonly ConcurrentDictionary<string, Session> Sessions = new ConcurrentDictionary<string, Session>();
        private static string _token;

        private static int Main(string[] args)
        {
            string port = "8080", targets = null;
            var idleSeconds = 30;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = args[i + 1]; break;
                    case "--token": _token = args[i + 1]; break;
                    case "--idle-seconds": idleSeconds = int.Parse(args[i + 1]); break;
                    case "--targets": targets = args[i + 1]; break;
                    default: Console.Error.WriteLine("usage: TunnelServer --port P --token T [--idle-seconds S] | --targets P1,P2"); return 2;
                }
            }
            if (targets != null)
            {
                foreach (var targetPort in targets.Split(','))
                    ServeTarget(int.Parse(targetPort));
                Thread.Sleep(Timeout.Infinite);
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            Log("listening on port " + port);
            new Timer(_ =>
            {
                foreach (var session in Sessions.Values)
                    if (DateTime.UtcNow - session.LastHeardUtc > TimeSpan.FromSeconds(idleSeconds))
                        CloseSession(session, "idle");
            }, null, 1000, 1000);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
        }

        private static void Log(string line)
        {
            Console.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + line);
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var id = request.Headers["X-Tunnel-Session"] ?? string.Empty;
                var action = request.Headers["X-Tunnel-Action"];
                if (request.Headers["X-Tunnel-Token"] != _token)
                {
                    Log("refused " + id + " action=" + action + ": wrong token");
                    response.StatusCode = 403;
                    return;
                }
                Session session;
                if (request.HttpMethod == "POST" && action == "open")
                {
                    response.StatusCode = Open(id, request) ? 200 : 502;
                    return;
                }
                if (!Sessions.TryGetValue(id, out session))
                {
                    response.StatusCode = 404;
                    return;
                }
                session.LastHeardUtc = DateTime.UtcNow;
                if (request.HttpMethod == "GET")
                {
                    Download(session, response);
                    return;
                }
                switch (action)
                {
                    case "data":
                        session.ContentType = request.ContentType ?? "(none)";
                        try
                        {
                            request.InputStream.CopyTo(session.Client.GetStream());
                        }
                        catch (IOException)
                        {
                            // The target has gone; the end of the GET tells the client so.
                        }
                        break;
                    case "ping":
                        Interlocked.Increment(ref session.Pings);
                        break;
                    case "close":
                        CloseSession(session, "by client");
                        break;
                    default:
                        response.StatusCode = 400;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log("error: " + ex.Message);
                response.StatusCode = 500;
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private static bool Open(string id, HttpListenerRequest request)
        {
            var target = request.Headers["X-Tunnel-Target"] ?? string.Empty;
            var separator = target.LastIndexOf(':');
            var session = new Session { Id = id, Target = target, UserAgent = request.UserAgent ?? "(none)", Client = new TcpClient() };
            try
            {
                if (separator <= 0 || !session.Client.ConnectAsync(target.Substring(0, separator), int.Parse(target.Substring(separator + 1))).Wait(5000))
                    throw new IOException("no connection");
            }
            catch (Exception ex)
            {
                Log("unreachable " + id + " target=" + target + ": " + ex.GetBaseException().Message);
                session.Client.Dispose();
                return false;
            }
            Sessions[id] = session;
            Log("open " + id + " target=" + target + " user-agent=" + session.UserAgent);
            return true;
        }

        private static void Download(Session session, HttpListenerResponse response)
        {
            response.SendChunked = true;
            var buffer = new byte[65536];
            int length;
            var stream = session.Client.GetStream();
            try
            {
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    response.OutputStream.Write(buffer, 0, length);
                    response.OutputStream.Flush();
                }
            }
            catch (Exception)
            {
                // The session was closed under the read.
            }
        }

        private static void CloseSession(Session session, string reason)
        {
            if (Interlocked.Exchange(ref session.Closed, 1) != 0)
                return;
            Sessions.TryRemove(session.Id, out _);
            session.Client.Dispose();
            Log("close " + session.Id + " target=" + session.Target + " user-agent=" + session.UserAgent +
                " content-type=" + session.ContentType + " pings=" + session.Pings + " reason=" + reason);
        }

        private static void ServeTarget(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            await stream.ReadAsync(new byte[65536], 0, 65536);
                            var body = client.Client.LocalEndPoint + "\n";
                            var answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                            await stream.WriteAsync(answer, 0, answer.Length);
                        }
                    });
                }
            });
        }
    }
}
