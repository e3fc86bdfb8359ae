using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Buffers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client
{
    /// <summary>
    /// Carries one accepted connection to its original destination through the HTTP tunnel
    /// server: an open POST, a GET that streams the target's bytes back, one POST for each read
    /// from the local socket, pings while the local side is quiet, and a close POST. The README
    /// describes the protocol.
    /// </summary>
    public class HttpClientSession : BaseBufferManangerUser, IDisposable
    {
        public const string TokenHeader = "X-Tunnel-Token";
        public const string SessionHeader = "X-Tunnel-Session";
        public const string TargetHeader = "X-Tunnel-Target";
        public const string ActionHeader = "X-Tunnel-Action";
        public const string ActionOpen = "open";
        public const string ActionData = "data";
        public const string ActionPing = "ping";
        public const string ActionClose = "close";

        /// <summary>
        /// One client for all sessions, so their connections to the tunnel server are pooled. It
        /// has no overall timeout: the GET lasts as long as the session, and each upload has its
        /// own UploadIdleTimeout.
        /// </summary>
        private static readonly HttpClient SharedHttpClient =
            new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly LocalServer _localServer;
        private readonly Socket _socket;
        private readonly string _remoteAddress;
        private readonly ushort _remotePort;
        private readonly BaseTunnelSettings _tunnelSettings;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private int _closedFlag;

        public HttpClientSession(LocalServer localServer, Socket socket, Guid id, string remoteAddress, ushort remotePort,
            IHttpTunnelClientSettings httpTunnelClientSettings, BaseTunnelSettings tunnelSettings, ITraceHelper traceHelper)
            : base(traceHelper)
        {
            _localServer = localServer;
            _socket = socket;
            Id = id;
            _remoteAddress = remoteAddress;
            _remotePort = remotePort;
            _tunnelSettings = tunnelSettings;
        }

        public Guid Id { get; private set; }

        /// <summary>
        /// True when the session ended because the local connection was reset.
        /// </summary>
        public bool LocalConnectionReset { get; private set; }

        /// <summary>
        /// Returns at once: the session opens and runs on threads of its own.
        /// </summary>
        public void Start()
        {
            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.Start(). Enter. SessionId: " + Id + ". Target: " + _remoteAddress + ":" + _remotePort + ".", TraceLevel.Verbose);

            new Thread(UploadLoop) { IsBackground = true, Name = "HttpClientSession" }.Start();

            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.Start(). Exit. SessionId: " + Id + ".", TraceLevel.Verbose);
        }

        public void Dispose()
        {
            Close(false);
        }

        /// <summary>
        /// Url and Token are read for each request, since a reused tunnel gets new ones.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, string action)
        {
            var request = new HttpRequestMessage(method, _tunnelSettings.Url);
            request.Headers.TryAddWithoutValidation(TokenHeader, _tunnelSettings.Token);
            request.Headers.TryAddWithoutValidation(SessionHeader, Id.ToString());
            request.Headers.TryAddWithoutValidation(ActionHeader, action);
            if (!string.IsNullOrEmpty(_tunnelSettings.UserAgentString))
                request.Headers.TryAddWithoutValidation("User-Agent", _tunnelSettings.UserAgentString);
            return request;
        }

        /// <summary>
        /// False when the server can't be reached, refuses the request, or the upload stalls for
        /// longer than UploadIdleTimeout.
        /// </summary>
        private bool Post(string action, byte[] buffer, int length, CancellationToken cancellationToken)
        {
            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.Post(). Enter. SessionId: " + Id + ". Action: " + action + ". Length: " + length + ".", TraceLevel.Verbose);

            var result = false;
            using (var request = CreateRequest(HttpMethod.Post, action))
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                if (action == ActionOpen)
                    request.Headers.TryAddWithoutValidation(TargetHeader, _remoteAddress + ":" + _remotePort);
                if (length > 0)
                {
                    request.Content = new ByteArrayContent(buffer, 0, length);
                    if (_tunnelSettings.SendContentType)
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                }
                if (_tunnelSettings.UploadIdleTimeout > 0)
                    timeout.CancelAfter(_tunnelSettings.UploadIdleTimeout);
                try
                {
                    using (var response = SharedHttpClient.Send(request, timeout.Token))
                        result = response.IsSuccessStatusCode;
                }
                catch (Exception ex)
                {
                    if (!_cancellation.IsCancellationRequested)
                        TraceHelper.DumpException("HttpClientSession.Post(). Error. SessionId: " + Id + ". Action: " + action + ".", ex);
                }
            }

            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.Post(). Exit. SessionId: " + Id + ". Action: " + action + ". Result: " + result + ".", TraceLevel.Verbose);
            return result;
        }

        /// <summary>
        /// Opens the session, starts the download, then sends each read from the local socket up
        /// in order. A quiet local side sends a ping each PingInterval, so that the server keeps
        /// the session.
        /// </summary>
        private void UploadLoop()
        {
            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.UploadLoop(). Enter. SessionId: " + Id + ".", TraceLevel.Verbose);

            if (!Post(ActionOpen, null, 0, _cancellation.Token))
            {
                Close(true);
                return;
            }
            Task.Run(DownloadLoop);

            var pollMicroseconds = _tunnelSettings.PingInterval > 0 && _tunnelSettings.PingInterval < int.MaxValue / 1000
                ? _tunnelSettings.PingInterval * 1000 : -1;
            var buffer = TakeBuffer();
            var serverConnectError = false;
            try
            {
                while (!serverConnectError)
                {
                    if (!_socket.Poll(pollMicroseconds, SelectMode.SelectRead))
                    {
                        serverConnectError = !Post(ActionPing, null, 0, _cancellation.Token);
                        continue;
                    }
                    var length = _socket.Receive(buffer);
                    if (length == 0)
                        break;
                    serverConnectError = !Post(ActionData, buffer, length, _cancellation.Token);
                }
            }
            catch (SocketException ex)
            {
                LocalConnectionReset = ex.SocketErrorCode == SocketError.ConnectionReset;
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                ReturnBuffer(buffer);
                Close(serverConnectError);
            }

            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.UploadLoop(). Exit. SessionId: " + Id + ". LocalConnectionReset: " + LocalConnectionReset + ".", TraceLevel.Verbose);
        }

        /// <summary>
        /// Writes the target's bytes to the local socket as they come; the end of the GET means
        /// the target closed.
        /// </summary>
        private async Task DownloadLoop()
        {
            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.DownloadLoop(). Enter. SessionId: " + Id + ".", TraceLevel.Verbose);

            var buffer = TakeBuffer();
            var serverConnectError = false;
            try
            {
                using (var request = CreateRequest(HttpMethod.Get, ActionData))
                using (var response = await SharedHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cancellation.Token))
                {
                    serverConnectError = !response.IsSuccessStatusCode;
                    using (var stream = await response.Content.ReadAsStreamAsync(_cancellation.Token))
                    {
                        int length;
                        while (!serverConnectError && (length = await stream.ReadAsync(buffer, 0, buffer.Length, _cancellation.Token)) > 0)
                            _socket.Send(buffer, 0, length, SocketFlags.None);
                    }
                }
            }
            catch (SocketException ex)
            {
                LocalConnectionReset = ex.SocketErrorCode == SocketError.ConnectionReset;
            }
            catch (Exception ex)
            {
                if (!_cancellation.IsCancellationRequested)
                {
                    TraceHelper.DumpException("HttpClientSession.DownloadLoop(). Error. SessionId: " + Id + ".", ex);
                    serverConnectError = true;
                }
            }
            finally
            {
                ReturnBuffer(buffer);
                Close(serverConnectError);
            }

            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.DownloadLoop(). Exit. SessionId: " + Id + ".", TraceLevel.Verbose);
        }

        /// <summary>
        /// Runs once, whichever side ends first. The server is told unless it is the side that
        /// failed; LocalServer is told last.
        /// </summary>
        private void Close(bool serverConnectError)
        {
            if (Interlocked.Exchange(ref _closedFlag, 1) != 0)
                return;

            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.Close(). Enter. SessionId: " + Id + ". serverConnectError: " + serverConnectError + ".", TraceLevel.Verbose);

            _cancellation.Cancel();
            if (!serverConnectError)
                Post(ActionClose, null, 0, CancellationToken.None);
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            _socket.Close();
            _localServer.HttpSessionClosed(this, serverConnectError);

            if (TraceHelper.IsVerbose)
                TraceHelper.WriteLine("HttpClientSession.Close(). Exit. SessionId: " + Id + ".", TraceLevel.Verbose);
        }
    }
}
