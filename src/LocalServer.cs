/*
 * Runs the local end of one tunnel: a TCP listener on LocalAddressPort accepts redirected
 * connections and wraps each in an HttpClientSession. Run must be called first. It hooks the
 * destination filter, whose Received events make DestinationFilterReceived create one SourceFilter
 * per client source port, then binds the listener and starts a thread-pool accept loop. When a
 * connection arrives, its remote port selects the SourceFilter recorded earlier, which supplies
 * the real destination for the new session. _sessions and _sourceFilters are touched by the accept
 * callback, filter events and session callbacks, so each access locks the dictionary itself; Stop
 * tears everything down and reports the tunnel closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Buffers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;

using System.Net;
using System.Net.Sockets;
using SourceFilter = BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert.SourceFilter;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client {

    /// <summary>
    /// IsStopped turns true once Stop has run, even if a step inside Stop threw part-way.
    /// </summary>
    public class LocalServer : BaseBufferManangerUser {
        private readonly IHttpTunnelClientSettings _httpTunnelClientSettings;

        /// <summary>
        /// Paces the accept loop: StartAccept resets it before each BeginAccept and waits on it,
        /// AcceptCallback sets it once that accept is handled, and Stop sets it to wake the loop so
        /// it can see _isWorking is false.
        /// </summary>
        private readonly ManualResetEvent _acceptCompleteSignal = new ManualResetEvent(false);

        /// <summary>
        /// Live sessions keyed by the Guid made in AddHttpSession; entries leave through
        /// HttpSessionClosed or RemoveSession.
        /// </summary>
        private readonly Dictionary<Guid, HttpClientSession> _sessions;
        /// <summary>
        /// Keyed by the client source port seen in the destination filter's Received event;
        /// AddHttpSession looks them up by the accepted socket's remote port, so a connection gets
        /// a session only when the two ports are equal.
        /// </summary>
        private readonly Dictionary<int, SourceFilter> _sourceFilters;
        /// <summary>
        /// Volatile because Stop writes it while the accept loop and AcceptCallback read it on
        /// thread-pool threads.
        /// </summary>
        private volatile bool _isWorking;
        private Socket _listener;
        private bool _isStopped = false;
        private DestinationFilter _destinationFilter;

        public LocalServer(IHttpTunnelClientSettings httpTunnelClientSettings, BaseTunnelSettings httpTunnelSettings,
            HttpTunnelClient httpTunnelClient, ITraceHelper traceHelper)
            : base(traceHelper) {

            this.HttpTunnelSettings = httpTunnelSettings;
            _httpTunnelClientSettings = httpTunnelClientSettings;
            this.HttpTunnelClient = httpTunnelClient;
            _sessions = new Dictionary<Guid, HttpClientSession>();
            _sourceFilters = new Dictionary<int, SourceFilter>();
        }

        public int SessionsCount {
            get {
                lock (_sessions) {
                    return _sessions.Count;
                }
            }
        }

        public uint LocalInterfaceIndex {
            get;
            set;
        }

        /// <summary>
        /// ExternalInterfaceIndex and ExternalSubInterfaceIndex go into every SourceFilterData
        /// built in DestinationFilterReceived; the Local pair is not read in this class.
        /// </summary>
        public uint ExternalInterfaceIndex {
            get;
            set;
        }

        public uint LocalSubInterfaceIndex {
            get;
            set;
        }

        public uint ExternalSubInterfaceIndex {
            get;
            set;
        }

        /// <summary>
        /// Address must parse as an IPv4 literal for CreateListener; Port is also the port passed
        /// with the close signal, and this value is the only entry in each source filter's
        /// AddressPorts.
        /// </summary>
        public AddressPort LocalAddressPort {
            get;
            set;
        }

        public Guid TunnelId {
            get;
            set;
        }

        public string LocalSourceAddress {
            get;
            set;
        }

        /// <summary>
        /// Passed to each filter's Run and used by SendCloseSignal as the address the close signal
        /// goes to.
        /// </summary>
        public string SignalDestinationAddress {
            get;
            set;
        }

        /// <summary>
        /// Must be set before the first filter event or connection, because FindDnsPort iterates it
        /// without a null check.
        /// </summary>
        public IList<BaseDnsPort> DnsPorts {
            get;
            set;
        }

        public BaseTunnelSettings HttpTunnelSettings {
            get;
            private set;
        }

        public HttpTunnelClient HttpTunnelClient {
            get;
            private set;
        }

        public IHttpTunnelClientSettings HttpTunnelClientSettings { get { return _httpTunnelClientSettings; } }

        /// <summary>
        /// Prefixes each line with "#", a hash of this instance and the TunnelId, which tells apart
        /// lines from different LocalServer instances.
        /// </summary>
        private void WriteTraceMessage(string message, TraceLevel traceLevel) {
            var newMessage = "#" + Utils.HashObject(this) + "; " + this.TunnelId.ToString() + "; " +
                message;
            TraceHelper.WriteLine(newMessage, traceLevel);
        }

        private void WriteTraceMessageVerbose(string message) {
            WriteTraceMessage(message, TraceLevel.Verbose);
        }

        internal void HttpSessionClosed(HttpClientSession session, bool serverConnectError) {
            // Only the LocalServer stops if connection fails because if it fails when HttpTunnelClient, SessionClosed will be raised
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.HttpSessionClosed(). Enter. SessionId: " + session.Id.ToString() +
                   ". serverConnectError: " + serverConnectError.ToString() + ". Local socket reset: " + session.LocalConnectionReset.ToString() + ".");
            }
            // The decision is made under the lock, but Stop runs after the lock is released, so
            // Stop's session teardown does not run inside this lock.
            var stopTunnel = false;
            lock (_sessions) {
                if (_sessions.ContainsKey(session.Id))
                    _sessions.Remove(session.Id);

                if (TraceHelper.IsVerbose) {
                    WriteTraceMessageVerbose("LocalServer.HttpSessionClosed(). _sessions: " + _sessions.Count.ToString() + ".");
                }
                // The tunnel stops only when the last session closes with a server connection
                // error; e.g. two sessions open and one fails: the count is 1, so the tunnel stays
                // up.
                if (_sessions.Count == 0 && serverConnectError) {
                    stopTunnel = true;
                }
            }
            if (stopTunnel)
                Stop(true);
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.HttpSessionClosed(). Exit. SessionId: " + session.Id.ToString() + ".");
            }
        }

        /// <summary>
        /// Returns null for an unknown id; the check and the read share one lock so the entry
        /// cannot vanish between them.
        /// </summary>
        private HttpClientSession FindSession(Guid sessionId) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.FindSession(). Enter. SessionId: " + sessionId.ToString());
            }
            lock (_sessions) {
                if (_sessions.ContainsKey(sessionId)) {
                    if (TraceHelper.IsVerbose) {
                        WriteTraceMessageVerbose("LocalServer.FindSession(). Exit. SessionId: " + sessionId.ToString() + " exists");
                    }
                    return _sessions[sessionId];
                }
                if (TraceHelper.IsVerbose) {
                    WriteTraceMessageVerbose("LocalServer.FindSession(). Exit. SessionId: " + sessionId.ToString() + " not exist");
                }
                return null;
            }
        }

        /// <summary>
        /// InitializeFilter runs first so source filters can be recorded; CreateListener must
        /// precede StartAcceptTask because the loop calls BeginAccept on _listener and exits at
        /// once unless _isWorking is already true.
        /// </summary>
        internal void Run(DestinationFilter destinationFilter, ReceiveEventArgs e) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.Run(). Enter.");
            }
            InitializeFilter(destinationFilter, e);
            CreateListener();
            StartAcceptTask();

            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.Run(). Exit.");
            }
        }

        private void CreateListener() {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.CreateListener(). Enter. LocalAddress: " + this.LocalAddressPort.Address +
                    ". LocalPort: " + this.LocalAddressPort.Port.ToString() + ".");
            }
            // IPAddress.Parse throws for an invalid literal and Bind throws if the port is in use;
            // either exception leaves Run before the accept loop starts.
            var localEndPoint = new IPEndPoint(IPAddress.Parse(this.LocalAddressPort.Address),
                this.LocalAddressPort.Port);
            _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _listener.Bind(localEndPoint);
            // Up to 100 pending connections may queue before being accepted.
            _listener.Listen(100);

            _isWorking = true;
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.CreateListener(). Exit.");
            }
        }

        private void StartAcceptTask() {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.StartAcceptTask(). Enter.");
            }
            // The blocking accept loop runs on a thread-pool thread so Run returns right away.
            ThreadPool.QueueUserWorkItem((object a) => {
                StartAccept();
            });
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.StartAcceptTask(). Exit.");
            }
        }

        protected virtual void StartAccept() {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.StartAccept(). Enter.");
            }
            try {
                // Only one BeginAccept is outstanding at a time: the wait lasts until
                // AcceptCallback has finished with the connection, including creating its session,
                // or until Stop sets the signal.
                while (_isWorking) {
                    _acceptCompleteSignal.Reset();
                    _listener.BeginAccept(new AsyncCallback(AcceptCallback), _listener);
                    if (TraceHelper.IsVerbose) {
                        WriteTraceMessageVerbose("LocalServer.StartAccept(). Signal wait.");
                    }
                    _acceptCompleteSignal.WaitOne();
                    if (TraceHelper.IsVerbose) {
                        WriteTraceMessageVerbose("LocalServer.StartAccept(). Signal wait complete.");
                    }
                }
            } catch (Exception ex) {
                // A failure while issuing an accept stops the whole server.
                TraceHelper.DumpException("LocalServer.StartAccept(). Error.", ex);
                Stop();
            }
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.StartAccept(). Exit.");
            }
        }

        private void AcceptCallback(IAsyncResult ar) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.AcceptCallback(). Enter.");
            }
            try {
                // After Stop the callback only sets the signal in finally.
                if (!_isWorking) {
                    if (TraceHelper.IsVerbose) {
                        WriteTraceMessageVerbose("LocalServer.AcceptCallback(). Exit. Not running.");
                    }
                    return;
                }
                var listener = (Socket)ar.AsyncState;

                Socket acceptedClient = null;
                try {
                    // When Stop has closed the listener, EndAccept throws ObjectDisposedException,
                    // which is ignored silently.
                    acceptedClient = listener.EndAccept(ar);
                    AddHttpSession(acceptedClient);
                } catch (ObjectDisposedException) {
                } catch (Exception ex) {
                    TraceHelper.DumpException("LocalServer.AcceptCallback(). Error.", ex);
                    // A connection that got no session is closed, not left open.
                    if (acceptedClient != null) {
                        acceptedClient.Close();
                    }
                }
            } catch (Exception ex) {
                // Failures outside the per-connection handling stop the server.
                TraceHelper.DumpException("LocalServer.AcceptCallback(). Error.", ex);
                Stop();
            } finally {
                try {
                    // Set in finally so the accept loop moves on even after an error; any
                    // exception here is swallowed so none escapes the thread-pool callback.
                    _acceptCompleteSignal.Set();
                    if (TraceHelper.IsVerbose) {
                        WriteTraceMessageVerbose("LocalServer.AcceptCallback(). signal set.");
                    }
                } catch { }
            }
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.AcceptCallback(). Exit.");
            }
        }

        /// <summary>
        /// Virtual so a subclass can supply its own session; the session receives this LocalServer
        /// as its first argument.
        /// </summary>
        protected virtual HttpClientSession CreateHttpClientSession(Socket clientSocket, Guid id,
            string remoteAddress, ushort remotePort) {

            return new HttpClientSession(this, clientSocket, id,
                remoteAddress, remotePort, _httpTunnelClientSettings, this.HttpTunnelSettings, TraceHelper);

        }

        protected HttpClientSession AddHttpSession(Socket clientSocket) {
            // The remote port is the key into _sourceFilters, matching the e.SourcePort recorded
            // by DestinationFilterReceived.
            var remotePort = ((IPEndPoint)clientSocket.RemoteEndPoint).Port;

            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.AddHttpSession(). Enter. Port: " + remotePort.ToString() + ".");
            }
            var sourceFilter = FindSourceFilter(remotePort);
            // Without a source filter the real destination is unknown, so the connection is
            // closed with a warning and gets no session.
            if (sourceFilter == null) {
                WriteTraceMessage("LocalServer.AddHttpSession(). Exit. Source filter not found.", TraceLevel.Warning);
                clientSocket.Close();
                return null;
            }
            var id = Guid.NewGuid();

            // A matching DnsPorts entry replaces the intercepted address with its configured
            // Address; e.g. a range entry 8000–8010 with the same Ip matches RemotePort 8005, so
            // its Address is used. The port stays RemotePort either way.
            var dnsPort = FindDnsPort(sourceFilter.RemoteAddress, sourceFilter.RemotePort);
            var remoteAddress = dnsPort == null ? sourceFilter.RemoteAddress : dnsPort.Address;

            var session = this.CreateHttpClientSession(clientSocket, id,
                remoteAddress, (ushort)sourceFilter.RemotePort);

            // Registering before Start means a close reported while starting can still remove it
            // from _sessions.
            lock (_sessions) {
                _sessions.Add(id, session);
            }
            session.Start();
            if (TraceHelper.IsVerbose) {
                // Counted under the lock again because other threads may have added or removed
                // sessions since the Add.
                int sessionsCount = 0;
                lock (_sessions) {
                    sessionsCount = _sessions.Count;
                }
                WriteTraceMessageVerbose("LocalServer.AddHttpSession(). Exit. Port: " + remotePort.ToString() +
                    ". sessionsCount: " + sessionsCount.ToString() + ".");
            }
            return session;
        }

        private void StopSession(Guid sessionId) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.StopSession(). Enter. SessionId : " + sessionId.ToString());
            }

            RemoveSession(sessionId);
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.StopSession(). Exit. SessionId : " + sessionId.ToString());
            }
        }

        private void RemoveSession(Guid sessionId) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.RemoveSession(). Enter. SessionId: " + sessionId.ToString() + ".");
            }
            // Returns quietly for an unknown id, so calling it twice for one session does nothing
            // the second time.
            var session = FindSession(sessionId);
            if (session == null) {
                if (TraceHelper.IsVerbose) {
                    WriteTraceMessageVerbose("LocalServer.RemoveSession(). Exit. SessionId: " + sessionId.ToString() + " doesn't exist.");
                }
                return;
            }
            // Disposed outside the lock and only then taken out of _sessions; HttpSessionClosed
            // may already have removed it, which the ContainsKey check allows for.
            session.Dispose();
            lock (_sessions) {
                if (_sessions.ContainsKey(sessionId)) {
                    _sessions.Remove(sessionId);
                }
            }
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.RemoveSession(). Exit. SessionId: " + sessionId.ToString());
            }
        }

        private void InitializeFilter(DestinationFilter destinationFilter, ReceiveEventArgs e) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.InitializeFilter(). Enter.");
            }
            _destinationFilter = destinationFilter;
            // With no event, the handler is subscribed and then the filter is started. With an
            // event, that event is handled directly first so its SourceFilter exists, then the
            // handler is subscribed; Run is not called on the filter in this branch.
            if (e == null) {
                _destinationFilter.Received += DestinationFilterReceived;
                _destinationFilter.Run(SignalDestinationAddress);
            } else {
                DestinationFilterReceived(_destinationFilter, e);
                _destinationFilter.Received += DestinationFilterReceived;
            }
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.InitializeFilter(). Exit.");
            }
        }

        /// <summary>
        /// Returns null when no filter exists for the port.
        /// </summary>
        private SourceFilter FindSourceFilter(int sourcePort) {
            if (this.TraceHelper.DeepDebug) {
                WriteTraceMessageVerbose("LocalServer.FindSourceFilter(). Enter. Port: " + sourcePort.ToString() + ".");
            }
            lock (_sourceFilters) {
                SourceFilter sourceFilter;
                if (_sourceFilters.TryGetValue(sourcePort, out sourceFilter)) {
                    if (this.TraceHelper.DeepDebug) {
                        WriteTraceMessageVerbose("LocalServer.FindSourceFilter(). Exit. Source filter exists.");
                    }
                    return sourceFilter;
                }
                if (this.TraceHelper.DeepDebug) {
                    WriteTraceMessageVerbose("LocalServer.FindSourceFilter(). Exit. Source filter not exists.");
                }
                return null;
            }
        }

        private void DestinationFilterReceived(object sender, ReceiveEventArgs e) {
            if (this.TraceHelper.DeepDebug) {
                WriteTraceMessageVerbose("LocalServer.DestinationFilterReceived(). Enter.");
            }
            // Events for a port that already has a SourceFilter are ignored, so only the first
            // event per source port creates a filter.
            var sourceFilter = FindSourceFilter(e.SourcePort);
            if (sourceFilter != null) {
                if (this.TraceHelper.DeepDebug) {
                    WriteTraceMessageVerbose("LocalServer.DestinationFilterReceived(). Exit. SourceFilter exists with port " + e.SourcePort.ToString() + ".");
                }
                return;
            }

            if (this.TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose(string.Format("{0} - SourceFilter not exists with port {1}.", GetType().Name, e.SourcePort));
            }

            var destinationFilter = (DestinationFilter)sender;
            var dnsPort = FindDnsPort(e.DestinationAddress, e.DestinationPort);

            // Overwritten on each new source port with that event's match or null, so it holds the
            // most recent result.
            destinationFilter.DnsPort = dnsPort;

            // The data swaps the event's endpoints: for an event from client C:50000 to server
            // S:80, SourceAddress is S, Port 80, DestinationAddress C and DestinationPort 50000,
            // bound to the external interface and the listener's AddressPort.
            var addressPorts = new AddressPort[] { this.LocalAddressPort };
            var sourceFilterData = new SourceFilterData() {
                InterfaceIndex = ExternalInterfaceIndex,
                SubInterfaceIndex = ExternalSubInterfaceIndex,
                AddressPorts = addressPorts,

                SourceAddress = e.DestinationAddress,
                DestinationAddress = e.SourceAddress,
                Port = e.DestinationPort,
                DestinationPort = e.SourcePort
            };
            sourceFilter = new SourceFilter(TraceHelper,
                this._httpTunnelClientSettings, this.HttpTunnelClient,
                this.HttpTunnelSettings,
                this.TunnelId, sourceFilterData) {
                    DnsPort = dnsPort
                };
            // Added before Run starts the filter.
            lock (_sourceFilters) {
                _sourceFilters.Add(e.SourcePort, sourceFilter);
            }
            sourceFilter.Run(SignalDestinationAddress);

            if (this.TraceHelper.DeepDebug) {
                WriteTraceMessageVerbose("LocalServer.DestinationFilterReceived(). Exit.");
            }
        }

        /// <summary>
        /// Scans DnsPorts in order and returns the first match: a DnsPort needs the exact Ip and
        /// Port, a DnsPorts range matches inclusively at both ends (8000–8010 matches 8000 and
        /// 8010, not 8011). Ip is compared as a plain string, so different spellings of one address
        /// don't match. Returns null when nothing matches.
        /// </summary>
        public BaseDnsPort FindDnsPort(string ip, int port) {
            foreach (var dnsPort in this.DnsPorts) {
                var singleDnsPort = dnsPort as DnsPort;
                if (singleDnsPort != null) {
                    if (singleDnsPort.Ip == ip && singleDnsPort.Port == port) {
                        return singleDnsPort;
                    }
                }
                var dnsPorts = dnsPort as DnsPorts;
                if (dnsPorts != null) {
                    if (dnsPorts.Ip == ip && port >= dnsPorts.PortStart && port <= dnsPorts.PortEnd) {
                        return dnsPort;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a snapshot list with the destination filter first, then every source filter
        /// copied under the lock, so callers can iterate it without holding _sourceFilters.
        /// </summary>
        private IEnumerable<BaseFilter> GetFilters() {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.GetFilters(). Enter. SignalDestinationAddress: " + SignalDestinationAddress + ".");
            }
            IList<BaseFilter> filters = new List<BaseFilter>();
            filters.Add(_destinationFilter);
            lock (_sourceFilters) {
                foreach (var sf in _sourceFilters.Values) {
                    filters.Add(sf);
                }
            }
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.GetFilters(). Exit. SignalDestinationAddress: " + SignalDestinationAddress + ".");
            }
            return filters;
        }

        private void SendCloseSignal() {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.SendCloseSignal(). Enter. SignalDestinationAddress: " + SignalDestinationAddress + ".");
            }
            // The port sent with the signal is the listener's port.
            SocketHelper.SendCloseSignal(SignalDestinationAddress, this.LocalAddressPort.Port);

            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.SendCloseSignal(). Exit. SignalDestinationAddress: " + SignalDestinationAddress + ".");
            }
        }

        private void WaitFiltersClosed(IEnumerable<BaseFilter> filters) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.WaitFiltersClosed(). Enter. SignalDestinationAddress: " + SignalDestinationAddress + ".");
            }
            foreach (var filter in filters) {
                // Blocks on each filter in turn until it reports closed.
                filter.WaitClosed();
            }
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.WaitFiltersClosed(). Exit. SignalDestinationAddress: " + SignalDestinationAddress + ".");
            }
        }

        private void CloseFilters(bool waitForClose) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.CloseFilters(). Enter. SignalDestinationAddress: " + SignalDestinationAddress + ". waitForClose: " + waitForClose.ToString() + ".");
            }
            // Filters are collected before the signal goes out, so the wait covers the set that
            // existed at that moment.
            var filters = GetFilters();
            SendCloseSignal();
            if (waitForClose) {
                WaitFiltersClosed(filters);
            }
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.CloseFilters(). Exit. SignalDestinationAddress: " + SignalDestinationAddress + ".");
            }
        }

        public void Stop() {
            Stop(waitForClose: true);
        }
        public bool IsStopped { get { return _isStopped; } }

        /// <summary>
        /// Order: _isWorking goes false before the signal is set so the woken loop exits instead of
        /// issuing another accept; sessions stop before filters close; the listener closes last.
        /// The finally marks the server stopped and calls HandleTunnelClose even if a step throws.
        /// </summary>
        public void Stop(bool waitForClose) {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.Stop(). Enter. waitForClose: " + waitForClose.ToString() + ".");
            }
            try {
                _isWorking = false;
                _acceptCompleteSignal.Set();
                if (TraceHelper.IsVerbose) {
                    WriteTraceMessageVerbose("LocalServer.Stop(). signal set.");
                }

                StopSessions();
                CloseFilters(waitForClose);
                if (_destinationFilter != null) {
                    // Unsubscribing first keeps new Received events from recreating source filters
                    // after the clear below.
                    _destinationFilter.Received -= DestinationFilterReceived;
                }
                lock (_sourceFilters) {
                    _sourceFilters.Clear();
                }
                _listener.Close();
            } finally {
                _isStopped = true;

                _httpTunnelClientSettings.HandleTunnelClose(this.TunnelId);

                if (TraceHelper.IsVerbose) {
                    WriteTraceMessageVerbose("LocalServer.Stop(). Exit.");
                }
            }
        }

        private void StopSessions() {
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.StopSessions(). Enter.");
            }
            // Ids are copied under the lock and stopped outside it, because RemoveSession deletes
            // entries, which would break enumeration of Keys, and disposal then runs without the
            // lock held.
            IList<Guid> ids = new List<Guid>();
            lock (_sessions) {
                foreach (Guid id in _sessions.Keys) {
                    ids.Add(id);
                }
            }

            foreach (Guid id in ids) {
                StopSession(id);
            }
            if (TraceHelper.IsVerbose) {
                WriteTraceMessageVerbose("LocalServer.StopSessions(). Exit.");
            }
        }
    }
}
