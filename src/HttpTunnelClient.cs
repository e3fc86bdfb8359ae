using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Buffers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Common.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Helpers;
using BelvoVik.Tac.ClientServices.Tunnel.Client.Settings;
using BelvoVik.Tac.ClientServices.Tunnel.Client.WinDivert;

namespace BelvoVik.Tac.ClientServices.Tunnel.Client
{
    public class HttpTunnelClient : IDisposable
    {
        #region Constants

        private const string ExternalDataLocalEndPointKey = "OUT_TUNNEL_LOCAL_EP";
        /// <summary>
        /// Target of the probe connect in Initialize when the settings name none. The route filter
        /// watches for it to learn which interface carries outbound traffic. Nothing needs to
        /// answer at this address.
        /// </summary>
        private const string ExternalInitializeAddress = "8.8.8.8";
        private const string DefaultIpAddressMask = "255.255.255.255";
        /// <summary>
        /// The period of the idle check in milliseconds. BackgroundWorker also uses it to re-arm
        /// the timer.
        /// </summary>
        private const int BackgroundTimerInterval = 5000;
        /// <summary>
        /// How long Initialize waits for the external probe to be seen before it falls back to a
        /// DNS server address as the route gateway.
        /// </summary>
        private const int ExternalInterfaceTimeout = 3000;

        #endregion

        #region Fields

        /// <summary>
        /// Static, so the diagnostics dump runs at most once per process however many clients are
        /// created. It is not guarded by a lock.
        /// </summary>
        private static bool _diagDumpDone;

        private readonly object _dnsFilterSyncRoot = new object();
        private readonly IDictionary<string, string> _dnsIps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly int _initializePort;
        private readonly ManualResetEvent _externalInterfaceEvent = new ManualResetEvent(false);
        /// <summary>
        /// Reference counts of added host routes, keyed by "ip/mask". A route is added on the first
        /// reference and deleted on the last.
        /// </summary>
        private readonly IDictionary<string, int> _gatewayCounters = new Dictionary<string, int>();
        /// <summary>
        /// Tunnel ID to the UTC time it was first seen with no sessions. An entry is dropped when
        /// sessions resume or the tunnel is reused.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _inactiveLocalServers = new Dictionary<Guid, DateTime>();
        private readonly IList<LocalServer> _localServers = new List<LocalServer>();
        private readonly IList<DestinationFilter> _pendingFilters = new List<DestinationFilter>();
        /// <summary>
        /// Range tunnels whose destination filter has not yet produced a local server. They are
        /// removed on first traffic or when the filter closes.
        /// </summary>
        private readonly IList<HttpTunnelRangeSettings> _pendingTunnels = new List<HttpTunnelRangeSettings>();
        protected readonly IHttpTunnelClientSettings HttpTunnelClientSettings;
        protected readonly ITraceHelper TraceHelper;
        private readonly object _syncRoot = new object();

        private Timer _backgroundTimer;
        /// <summary>
        /// Set only when the external probe times out. When it is non-null, tunnels add host routes
        /// through it; see IsCustomDefaultGatewayDefined.
        /// </summary>
        private IPAddress _defaultGatewayIpAddress;
        private bool _disposed;
        private DnsFilter _dnsFilter;
        protected uint ExternalInterfaceIndex;
        protected uint ExternalSubInterfaceIndex;
        protected uint LocalInterfaceIndex;
        protected uint LocalSubInterfaceIndex;
        /// <summary>
        /// 0 = idle, 1 = DisposeInternal running. Changed through Interlocked so concurrent
        /// disposals do not both stop the tunnels.
        /// </summary>
        private int _stoppingLockFlag;

        #endregion

        #region Constructors

        public HttpTunnelClient(IHttpTunnelClientSettings httpTunnelClientSettings, ITraceHelper traceHelper)
        {
            ServicePointManager.DnsRefreshTimeout = 0;
            // Disabling round robin means the same first address is used for a name rather than
            // rotating through the answers.
            ServicePointManager.EnableDnsRoundRobin = false;

            // The buffer host is initialized before any filter or server can run, because those
            // use its shared buffers.
            BufferHost.Initialize(traceHelper);

            HttpTunnelClientSettings = httpTunnelClientSettings;
            TraceHelper = traceHelper;
            // One free loopback port, chosen once. It serves as the port for the interface probes
            // and for close signals sent to the DNS filter.
            _initializePort = GetLocalServerPort();

            if (traceHelper.IsVerbose)
            {
                traceHelper.WriteLine(
                    "HttpTunnelClient.cstor(). settings: " + httpTunnelClientSettings.GetString() + ".", TraceLevel.Verbose);
            }

            // The timer is created disarmed so the callback cannot fire before the field is
            // assigned. The next line starts the periodic schedule.
            _backgroundTimer = new Timer(BackgroundWorker, null, Timeout.Infinite, Timeout.Infinite);
            _backgroundTimer.Change(BackgroundTimerInterval, BackgroundTimerInterval);

            // The event starts unsignalled; Initialize resets it again before its own wait.
            _externalInterfaceEvent.Reset();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Counts registered local servers only. Lazy tunnels still waiting in _pendingFilters are
        /// not counted.
        /// </summary>
        public int TunnelsCount
        {
            get { return _localServers.Count; }
        }

        #endregion

        #region Public Methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns a snapshot copy made under the lock, so callers can enumerate it while tunnels
        /// open and close.
        /// </summary>
        public List<Guid> GetActiveTunnels()
        {
            var activeTunnels = new List<Guid>();

            lock (_localServers)
            {
                foreach (LocalServer localServer in _localServers)
                {
                    activeTunnels.Add(localServer.TunnelId);
                }
            }

            return activeTunnels;
        }

        ~HttpTunnelClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// Chooses which tunnel should accept traffic to the given network address and port.
        /// Pending range tunnels are matched first, then registered local servers. Both are scanned
        /// newest first, so a later tunnel wins when ranges overlap.
        /// </summary>
        public bool TryGetAcceptRemoteAddressPortTunnelId(Guid currentTunnelId, uint netAddress, ushort netPort, out Guid tunnelId)
        {
            lock (_pendingTunnels)
            {
                for (int i = _pendingTunnels.Count - 1; i >= 0; i--)
                {
                    HttpTunnelRangeSettings httpTunnelRangeSettings = _pendingTunnels[i];
                    if (!httpTunnelRangeSettings.Contains(netAddress, netPort))
                    {
                        continue;
                    }

                    tunnelId = httpTunnelRangeSettings.TunnelId;
                    return true;
                }
            }

            tunnelId = Guid.Empty;

            lock (_localServers)
            {
                // With zero or one local server, no choice is needed. The method returns true with
                // Guid.Empty and does not check the address, and callers treat that as acceptance.
                if (_localServers.Count <= 1)
                {
                    return true;
                }

                for (int i = _localServers.Count - 1; i >= 0; i--)
                {
                    LocalServer localServer = _localServers[i];
                    if (!localServer.HttpTunnelSettings.Contains(netAddress, netPort))
                    {
                        continue;
                    }

                    tunnelId = localServer.TunnelId;
                    return true;
                }
            }

            // More than one server exists and none covers the address: the connection belongs to
            // no tunnel.
            return false;
        }

        /// <summary>
        /// Timer callback. It tracks idle local servers, closes those idle past
        /// TunnelInactivityInterval, and signals pending lazy filters older than that interval to
        /// close. The timer is paused for the whole run and re-armed in finally, so runs never
        /// overlap even if one takes longer than the period.
        /// </summary>
        private void BackgroundWorker(object state)
        {
            try
            {
                // A null timer means disposal has started. The check is repeated under _syncRoot
                // because disposal can null the field between the two reads.
                if (_backgroundTimer == null)
                {
                    return;
                }
                lock (_syncRoot)
                {
                    if (_backgroundTimer != null)
                    {
                        // Timeout.Infinite for both values stops further callbacks until
                        // finally re-arms the timer.
                        _backgroundTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    else
                    {
                        return;
                    }
                }

                lock (_localServers)
                {
                    foreach (LocalServer localServer in _localServers)
                    {
                        // The idle clock starts at the first tick with no sessions. It is not
                        // reset on later idle ticks, so idle time adds up from that first moment.
                        if (localServer.SessionsCount < 1)
                        {
                            if (!_inactiveLocalServers.ContainsKey(localServer.TunnelId))
                            {
                                _inactiveLocalServers.Add(localServer.TunnelId, DateTime.UtcNow);
                            }
                        }
                        else
                        {
                            if (_inactiveLocalServers.ContainsKey(localServer.TunnelId))
                            {
                                _inactiveLocalServers.Remove(localServer.TunnelId);
                            }
                        }
                    }
                }

                // IDs are collected and removed after the loop, because removing from a Dictionary
                // while enumerating it throws. GetExistingTunnel changes the map under the
                // _localServers lock, so a copy taken under it is enumerated, and the removal
                // below takes it too.
                var removedLocalServers = new List<Guid>();
                KeyValuePair<Guid, DateTime>[] inactiveLocalServers;
                lock (_localServers)
                {
                    inactiveLocalServers = _inactiveLocalServers.ToArray();
                }
                foreach (
                    KeyValuePair<Guid, DateTime> keyValuePair in inactiveLocalServers)
                {
                    // Example: with TunnelInactivityInterval = 60000, a tunnel first seen idle at
                    // 10:00:00 UTC is closed on the first tick at or after 10:01:00.
                    TimeSpan timeDiff = DateTime.UtcNow.Subtract(keyValuePair.Value);
                    if (timeDiff.TotalMilliseconds < HttpTunnelClientSettings.TunnelInactivityInterval)
                    {
                        continue;
                    }

                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.BackgroundWorker(). Will close inactive HTTP tunnel. ID: " + keyValuePair.Key +
                            ".", TraceLevel.Verbose);
                    }
                    try
                    {
                        // A failed close is logged and the ID is still removed. That prevents
                        // retrying the same broken close on every tick.
                        CloseTunnel(keyValuePair.Key);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.DumpException(
                            "HttpTunnelClient.BackgroundWorker(). Error in CloseTunnel(). ID: " + keyValuePair.Key + ".", ex);
                    }

                    removedLocalServers.Add(keyValuePair.Key);
                }
                lock (_localServers)
                {
                    foreach (Guid removedLocalServer in removedLocalServers)
                    {
                        _inactiveLocalServers.Remove(removedLocalServer);
                    }
                }

                lock (_pendingFilters)
                {
                    for (int i = 0; i < _pendingFilters.Count; i++)
                    {
                        DestinationFilter destinationFilter = _pendingFilters[i];
                        TimeSpan timeDiff = DateTime.UtcNow.Subtract(destinationFilter.CreateTimeUtc);
                        // Pending filters age from their creation time. GetExistingTunnel resets
                        // that time when a pending filter is reused, which gives it a full new
                        // interval.
                        if (timeDiff.TotalMilliseconds < HttpTunnelClientSettings.TunnelInactivityInterval)
                        {
                            continue;
                        }

                        if (TraceHelper.IsVerbose)
                        {
                            TraceHelper.WriteLine(
                                "HttpTunnelClient.BackgroundWorker(). Will close inactive filter tunnel. ID: " +
                                destinationFilter.TunnelId + ".", TraceLevel.Verbose);
                        }

                        // A lazy filter is stopped by sending a signal to its own signal address
                        // and local server port, not by calling the filter directly.
                        SocketHelper.SendCloseSignal(destinationFilter.SignalDestinationAddress, destinationFilter.LocalServerPort);

                        if (TraceHelper.IsVerbose)
                        {
                            TraceHelper.WriteLine(
                                "HttpTunnelClient.BackgroundWorker(). Close signal sent. ID: " + destinationFilter.TunnelId + ".",
                                TraceLevel.Verbose);
                        }
                        _pendingFilters.RemoveAt(i);
                        // Steps back after RemoveAt so the element that moved into slot i is not
                        // skipped.
                        i--;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHelper.DumpException("HttpTunnelClient.BackgroundWorker(). Error.", ex);
            }
            finally
            {
                // The timer is re-armed only while the client is alive. The second null check runs
                // under the lock so it cannot race with DisposeInternal nulling the field.
                if (!_disposed && _backgroundTimer != null)
                {
                    lock (_syncRoot)
                    {
                        if (_backgroundTimer != null)
                        {
                            _backgroundTimer.Change(BackgroundTimerInterval, BackgroundTimerInterval);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Learns the interface indexes that later filters and servers need. It must run before
        /// CreateTunnel, because CreateDestinationFilter and CreateLocalServer copy these indexes
        /// when they build a tunnel.
        /// </summary>
        public void Initialize()
        {
            if (TraceHelper.IsVerbose)
            {
                if (!_diagDumpDone)
                {
                    DiagnosticsHelper.DumpDiagnosticsInformation(TraceHelper);
                    _diagDumpDone = true;
                }
                TraceHelper.WriteLine("HttpTunnelClient.Initialize(). Enter.", TraceLevel.Verbose);
            }

            string localSourceAddress = AddressHelper.GetNextLocalIp();
            string signalDestinationAddress = AddressHelper.GetNextLocalIp();

            var localInterfaceIndexRouteFilter = new RouteFilter(TraceHelper, HttpTunnelClientSettings, localSourceAddress,
                                                                 _initializePort);
            localInterfaceIndexRouteFilter.Received += LocalInterfaceIndexRouteFilterReceived;
            // The filter must already be running before TryConnect, or the probe packet would pass
            // before anything is watching for it.
            localInterfaceIndexRouteFilter.Run(signalDestinationAddress);

            // The connect only needs to put a packet on the wire for the filter to see. Whether it
            // succeeds does not matter.
            TryConnect(localSourceAddress);

            // Reset again just before the external probe, so no earlier signal can satisfy the
            // wait below.
            _externalInterfaceEvent.Reset();

            // The host's setting names the probe address; the constant stands when it is empty.
            string externalProbeAddress = string.IsNullOrEmpty(HttpTunnelClientSettings.ExternalProbeAddress)
                ? ExternalInitializeAddress : HttpTunnelClientSettings.ExternalProbeAddress;
            var externalInterfaceIndexRouteFilter = new RouteFilter(TraceHelper, HttpTunnelClientSettings,
                                                                    externalProbeAddress, _initializePort);

            externalInterfaceIndexRouteFilter.Received += ExternalInterfaceIndexRouteFilterReceived;
            externalInterfaceIndexRouteFilter.Run(signalDestinationAddress);

            TryConnect(externalProbeAddress);

            // If the external probe is seen, the handler sets the event and no custom gateway is
            // used. On timeout, the fallback below sets _defaultGatewayIpAddress, and from then on
            // every tunnel adds host routes.
            if (!_externalInterfaceEvent.WaitOne(TimeSpan.FromMilliseconds(ExternalInterfaceTimeout)))
            {
                ProcessExternalInterfaceTimeout(externalInterfaceIndexRouteFilter, signalDestinationAddress);
            }

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.Initialize(). Exit.", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Timeout fallback for the external probe. The handler is detached first, so a late
        /// capture cannot overwrite the external indexes after the fallback has run.
        /// </summary>
        private void ProcessExternalInterfaceTimeout(RouteFilter externalInterfaceIndexRouteFilter,
                                                     string signalDestinationAddress)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.ProcessExternalInterfaceTimeout(). Enter.", TraceLevel.Verbose);
            }
            externalInterfaceIndexRouteFilter.Received -= ExternalInterfaceIndexRouteFilterReceived;
            InitializeDefaultGatewayIpAddress(signalDestinationAddress);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.ProcessExternalInterfaceTimeout(). Exit.", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Returns the first Wi-Fi or Ethernet-type interface that has at least one IPv4 DNS
        /// server, in the order the system lists interfaces. Throws if none qualifies, and that
        /// exception reaches Initialize.
        /// </summary>
        private NetworkInterface GetInterNetworkInterface()
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.GetInterNetworkInterface(). Enter.", TraceLevel.Verbose);
            }
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet3Megabit &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet)
                {
                    continue;
                }

                IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();
                // Interfaces without IPv4 DNS servers are skipped, because the caller uses a DNS
                // server address as its gateway.
                if (ipInterfaceProperties == null || ipInterfaceProperties.DnsAddresses == null ||
                    ipInterfaceProperties.DnsAddresses.Count == 0)
                {
                    continue;
                }

                foreach (IPAddress dnsAddress in ipInterfaceProperties.DnsAddresses)
                {
                    if (dnsAddress == null || dnsAddress.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.GetInterNetworkInterface(). Exit. DNS: \"" + dnsAddress + "\" on NIC: \"" +
                            networkInterface.Name + "\".", TraceLevel.Verbose);
                    }
                    return networkInterface;
                }
            }
            throw new InvalidOperationException("Valid network interface not found.");
        }

        /// <summary>
        /// Stops the shared probe filter through its signal address and sets the route gateway to
        /// the first IPv4 DNS server of the chosen interface. If the interface has only IPv6 DNS
        /// servers, the field stays null and no routes are added.
        /// </summary>
        private void InitializeDefaultGatewayIpAddress(string signalDestinationAddress)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.InitializeDefaultGatewayIpAddress(). Enter.", TraceLevel.Verbose);
            }
            // The close signal goes out before the interface lookup, so the filter stops even if
            // the lookup below throws.
            SocketHelper.SendCloseSignal(signalDestinationAddress, _initializePort);

            IPAddressCollection dnsAddressCollection = GetInterNetworkInterface().GetIPProperties().DnsAddresses;

            foreach (IPAddress dnsAddress in dnsAddressCollection)
            {
                if (dnsAddress == null || dnsAddress.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                _defaultGatewayIpAddress = dnsAddress;
                break;
            }

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.InitializeDefaultGatewayIpAddress(). Exit. _defaultGatewayIpAddress: " +
                    _defaultGatewayIpAddress + ".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Starts a TCP connect and waits at most 100 ms. That is only enough to emit the SYN the
        /// route filter captures, and the result is never checked. Socket errors are swallowed
        /// because a failed probe is expected.
        /// </summary>
        private void TryConnect(string address)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.TryConnect(). Enter. Address: " + address, TraceLevel.Verbose);
            }
            try
            {
                using var tcpClient = new TcpClient();
                tcpClient.BeginConnect(address, _initializePort, null, null).AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(100));

                if (TraceHelper.IsVerbose)
                {
                    // Only read for tracing. LocalEndPoint is null while the connect is still
                    // pending, which the probe's unanswered connect may well be.
                    int localPort = tcpClient.Client.LocalEndPoint == null ? 0 : ((IPEndPoint)tcpClient.Client.LocalEndPoint).Port;
                    TraceHelper.WriteLine(string.Format("{0} - TryConnect with local port {1}.", GetType().Name, localPort), TraceLevel.Verbose);
                }
            }
            catch (SocketException)
            {
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.TryConnect(). Exit. Address: " + address, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Fires once, on the first captured probe packet. It detaches itself, so only the first
        /// packet sets the local indexes.
        /// </summary>
        private void LocalInterfaceIndexRouteFilterReceived(object sender, ReceiveEventArgs e)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.LocalInterfaceIndexRouteFilterReceived(). Enter.",
                                      TraceLevel.Verbose);
            }
            ((RouteFilter)sender).Received -= LocalInterfaceIndexRouteFilterReceived;
            LocalInterfaceIndex = e.InterfaceIndex;
            LocalSubInterfaceIndex = e.SubInterfaceIndex;
            // Sets the cancel flag on the packet after the indexes are taken from it.
            e.IsCancel = true;
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.LocalInterfaceIndexRouteFilterReceived(). Exit. if: " + e.InterfaceIndex + ". sif: " +
                    e.SubInterfaceIndex + ".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// The external counterpart of the local handler. It signals Initialize's wait and records
        /// the indexes of the outbound interface.
        /// </summary>
        private void ExternalInterfaceIndexRouteFilterReceived(object sender, ReceiveEventArgs e)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.ExternalInterfaceIndexRouteFilterReceived(). Enter.",
                                      TraceLevel.Verbose);
            }
            // The indexes are assigned before the event is set, so a waiter that resumes at once
            // sees them.
            ((RouteFilter)sender).Received -= ExternalInterfaceIndexRouteFilterReceived;
            ExternalInterfaceIndex = e.InterfaceIndex;
            ExternalSubInterfaceIndex = e.SubInterfaceIndex;
            _externalInterfaceEvent.Set();
            e.IsCancel = true;
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.ExternalInterfaceIndexRouteFilterReceived(). Exit. if: " + e.InterfaceIndex + ". sif: " +
                    e.SubInterfaceIndex + ".", TraceLevel.Verbose);
            }
        }

        public Guid CreateTunnel(HttpTunnelSettings httpTunnelSettings, Dictionary<string, object> extraParams)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.CreateTunnel(). Enter. Token: \"" + httpTunnelSettings.Token + "\". URL: \"" +
                    httpTunnelSettings.Url + "\". settings: " + httpTunnelSettings + ".", TraceLevel.Verbose);
            }

            // Stopped servers are closed first so a dead tunnel cannot be picked for reuse below.
            Cleanup();

            httpTunnelSettings.ProcessExtraParams(extraParams);
            // The hash is computed after extra params are applied, so reuse compares the settings
            // as processed, not as passed in.
            httpTunnelSettings.InternalHash = BuildTunnelSettingsHash(httpTunnelSettings);

            string tmpLocalEp = null;

            if (httpTunnelSettings.ReuseTunnel)
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine(
                        "HttpTunnelClient.CreateTunnel(). Will try to re-use tunnel. InternalHash: \"" +
                        httpTunnelSettings.InternalHash + "\".", TraceLevel.Verbose);
                }

                // A match updates the existing tunnel's URL and token in place. The caller gets
                // the old tunnel ID, not a new one.
                Guid existingTunnelId = GetExistingTunnel(
                    httpTunnelSettings.InternalHash, httpTunnelSettings.Url, httpTunnelSettings.Token, out tmpLocalEp);

                if (existingTunnelId != Guid.Empty)
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.CreateTunnel(). Exit. Existing tunnel. ID: \"" + existingTunnelId +
                            "\". tmpLocalEp: \"" + tmpLocalEp + "\".", TraceLevel.Verbose);
                    }

                    if (extraParams != null)
                    {
                        // On reuse of a pending tunnel, tmpLocalEp stays null, because
                        // GetExistingTunnel fills the endpoint only for a registered local server.
                        extraParams[ExternalDataLocalEndPointKey] = tmpLocalEp;
                    }

                    return existingTunnelId;
                }
            }

            if (IsCustomDefaultGatewayDefined())
            {
                AddTunnelGateways(httpTunnelSettings);
            }

            AddOrUpdateDnsFilter(httpTunnelSettings);

            Guid tunnelId = Guid.NewGuid();
            // The ID is stored on the settings before the filter or server is built, so both can
            // read it from the settings.
            httpTunnelSettings.TunnelId = tunnelId;
            if (httpTunnelSettings.EnableNetworkFilter)
            {
                AddLocalServer(httpTunnelSettings, tunnelId);
            }
            else
            {
                AddLazyLocalServer(httpTunnelSettings, tunnelId);
            }
            // For a lazy tunnel, the pending filter registered above holds the endpoint. For an
            // eager one, the lookup falls through to the registered server.
            lock (_pendingFilters)
            {
                foreach (DestinationFilter destinationFilter in _pendingFilters)
                {
                    if (destinationFilter.TunnelId != tunnelId)
                    {
                        continue;
                    }
                    tmpLocalEp = destinationFilter.LocalServerAddress + ":" + destinationFilter.LocalServerPort;
                    break;
                }
            }

            if (string.IsNullOrEmpty(tmpLocalEp))
            {
                lock (_localServers)
                {
                    foreach (LocalServer localServer in _localServers)
                    {
                        if (localServer.TunnelId != tunnelId)
                        {
                            continue;
                        }
                        if (localServer.DnsPorts == null || localServer.DnsPorts.Count <= 0 ||
                            !(localServer.DnsPorts[0] is DnsPort))
                        {
                            break;
                        }

                        tmpLocalEp = localServer.DnsPorts[0].Ip + ":" + ((DnsPort)localServer.DnsPorts[0]).Port;
                        break;
                    }
                }
            }

            if (extraParams != null)
            {
                extraParams[ExternalDataLocalEndPointKey] = tmpLocalEp;
            }

            CacheDnsNames(httpTunnelSettings);

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.CreateTunnel(). Exit. Token: \"" + httpTunnelSettings.Token + "\". TunnelId: " +
                    tunnelId + ".", TraceLevel.Verbose);
            }

            return tunnelId;
        }

        /// <summary>
        /// Calls Dns.GetHostAddresses for each host-name entry and discards the result, apart from
        /// tracing. Literal IP addresses are skipped, and resolution errors are ignored.
        /// </summary>
        private void CacheDnsNames(HttpTunnelSettings httpTunnelSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.CacheDnsNames(). Enter.", TraceLevel.Verbose);
            }

            foreach (var addressPort in httpTunnelSettings.AddressPorts)
            {
                if (GetIsIpAddress(addressPort.Address))
                {
                    continue;
                }

                try
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.CacheDnsNames(). Will try to resolve: \"" + addressPort.Address + "\".",
                            TraceLevel.Verbose);
                    }

                    IPAddress[] ipAddresses = Dns.GetHostAddresses(addressPort.Address);

                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.CacheDnsNames(). DNS result: " + (ipAddresses == null ? "(null)" : ipAddresses.Length.ToString()) +
                            ". IP: \"" + ((ipAddresses != null) && (ipAddresses.Length != 0) ? ipAddresses[0].ToString() : "(N/A)") + "\".",
                            TraceLevel.Verbose);
                    }
                }
                catch
                {
                }
            } 

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.CacheDnsNames(). Exit.", TraceLevel.Verbose);
            }
        }

        private string GetDefaultGatewayKey(IPAddress ipAddress, string mask)
        {
            return ipAddress + "/" + mask;
        }

        private bool GetIsGatewayCounterExist(IPAddress ipAddress, string mask)
        {
            string defaultGatewayKey = GetDefaultGatewayKey(ipAddress, mask);
            return _gatewayCounters.ContainsKey(defaultGatewayKey);
        }

        /// <summary>
        /// Adds one reference to a route key. The caller must hold the _gatewayCounters lock.
        /// </summary>
        private void AddGatewayCounter(IPAddress ipAddress, string mask)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddGatewayCounter(). Enter. IP: " + ipAddress + ". Mask: " + mask + ".",
                    TraceLevel.Verbose);
            }
            string defaultGatewayKey = GetDefaultGatewayKey(ipAddress, mask);
            int count;
            if (_gatewayCounters.TryGetValue(defaultGatewayKey, out count))
            {
                count++;
            }
            else
            {
                count = 1;
            }
            _gatewayCounters[defaultGatewayKey] = count;
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddGatewayCounter(). Enter. IP: " + ipAddress + ". Mask: " + mask + ". Counter: " + count +
                    ".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Adds a host route through _defaultGatewayIpAddress the first time a given ip/mask is
        /// used; later uses only raise its counter. An unparsable mask adds nothing and counts
        /// nothing. If route fails with an exception, no count is added.
        /// </summary>
        private void AddTunnelGateway(IPAddress ipAddress, string mask)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddTunnelGateway(). Enter. IP: " + ipAddress + ". Mask: " + mask + ".",
                    TraceLevel.Verbose);
            }
            lock (_gatewayCounters)
            {
                if (GetIsGatewayCounterExist(ipAddress, mask))
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.AddTunnelGateway(). Exit. IP: " + ipAddress + ". Mask: " + mask +
                            ". Tunnel gateway exists.", TraceLevel.Verbose);
                    }
                    // The route already exists, so only the reference count changes and route is
                    // not run again.
                    AddGatewayCounter(ipAddress, mask);
                    return;
                }
                try
                {
                    IPAddress maskAddress;
                    if (!IPAddress.TryParse(mask, out maskAddress))
                    {
                        if (TraceHelper.IsVerbose)
                        {
                            TraceHelper.WriteLine(
                                "HttpTunnelClient.AddTunnelGateway(). Exit. IP: " + ipAddress + ". Invalid mask: " + mask + ".",
                                TraceLevel.Verbose);
                        }
                        return;
                    }
                    string strParams = "add " + ipAddress + " mask " + maskAddress + " " + _defaultGatewayIpAddress +
                                       " metric " + HttpTunnelClientSettings.DefaultGatewayMetric;
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.AddTunnelGateway(). IP: " + ipAddress + ". Mask: " + mask + ". Route. Arguments: " +
                            strParams + ".", TraceLevel.Verbose);
                    }
                    using var routeProcess = new Process
                                           {
                                               StartInfo =
                                                   {
                                                       UseShellExecute = false,
                                                       FileName = "route",
                                                       Arguments = " " + strParams,
                                                       RedirectStandardOutput = true,
                                                       StandardOutputEncoding = Encoding.ASCII
                                                   }
                                           };
                    routeProcess.Start();
                    // Standard output is read to the end before WaitForExit. Waiting first could
                    // stall if the child fills the pipe buffer.
                    string responseText = routeProcess.StandardOutput.ReadToEnd();
                    routeProcess.WaitForExit();
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.AddTunnelGateway(). IP: " + ipAddress + ". Mask: " + mask + ". Route. Arguments: " +
                            strParams + ". Output: " + responseText + ".", TraceLevel.Verbose);
                    }
                    // The counter goes up even when route reports an error in its output. Only the
                    // exit path through an exception skips it.
                    AddGatewayCounter(ipAddress, mask);
                }
                catch (Exception ex)
                {
                    TraceHelper.DumpException(
                        "HttpTunnelClient.AddTunnelGateway(). Error. IP: " + ipAddress + ". Mask: " + mask + ".", ex);
                }
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddTunnelGateway(). Exit. IP: " + ipAddress + ". Mask: " + mask + ".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// True when this is the last reference, or when no counter exists. In the second case
        /// RemoveTunnelGateway still runs the delete.
        /// </summary>
        private bool GetIsGatewayCounterLast(IPAddress ipAddress, string mask)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetIsGatewayCounterLast(). Enter. IP: " + ipAddress + ". Mask: " + mask + ".",
                    TraceLevel.Verbose);
            }
            string defaultGatewayKey = GetDefaultGatewayKey(ipAddress, mask);
            int count;
            if (_gatewayCounters.TryGetValue(defaultGatewayKey, out count))
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine(
                        "HttpTunnelClient.GetIsGatewayCounterLast(). Exit. IP: " + ipAddress + ". Mask: " + mask + ". Counter: " + count,
                        TraceLevel.Verbose);
                }
                // Example: a count of 2 gives false and the count drops to 1; a count of 1 gives
                // true and the route is deleted.
                return count == 1;
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetIsGatewayCounterLast(). Exit. IP: " + ipAddress + ". Mask: " + mask +
                    ". Tunnel gateway not exist.", TraceLevel.Verbose);
            }
            return true;
        }

        /// <summary>
        /// Removes one reference and drops the key when it reaches zero. A missing key leaves count
        /// at 0 from TryGetValue, so the Remove below does nothing. The caller must hold the
        /// _gatewayCounters lock.
        /// </summary>
        private void RemoveGatewayCounter(IPAddress ipAddress, string mask)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RemoveGatewayCounter(). Enter. IP: " + ipAddress + ". Mask: " + mask + ".",
                    TraceLevel.Verbose);
            }
            int count;
            string defaultGatewayKey = GetDefaultGatewayKey(ipAddress, mask);
            if (_gatewayCounters.TryGetValue(defaultGatewayKey, out count))
            {
                count--;
            }
            if (count > 0)
            {
                _gatewayCounters[defaultGatewayKey] = count;
            }
            else
            {
                count = 0;
                _gatewayCounters.Remove(defaultGatewayKey);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RemoveGatewayCounter(). Exit. IP: " + ipAddress + ". Mask: " + mask + ". Counter: " +
                    count + ".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Deletes the host route only on the last reference; otherwise it only lowers the counter.
        /// The whole check-and-delete runs under the lock so two tunnels closing together cannot
        /// both delete or both skip the route.
        /// </summary>
        private void RemoveTunnelGateway(IPAddress ipAddress, string mask)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RemoveTunnelGateway(). Enter. IP: " + ipAddress + ". Mask: " + mask + ".",
                    TraceLevel.Verbose);
            }
            lock (_gatewayCounters)
            {
                if (!GetIsGatewayCounterLast(ipAddress, mask))
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.RemoveTunnelGateway(). Exit. IP: " + ipAddress + ". Mask: " + mask +
                            ". Tunnel gateway not last.", TraceLevel.Verbose);
                    }
                    RemoveGatewayCounter(ipAddress, mask);
                    return;
                }
                try
                {
                    IPAddress maskAddress;
                    if (!IPAddress.TryParse(mask, out maskAddress))
                    {
                        if (TraceHelper.IsVerbose)
                        {
                            TraceHelper.WriteLine(
                                "HttpTunnelClient.RemoveTunnelGateway(). Exit. IP: " + ipAddress + ". Invalid mask: " + mask + ".",
                                TraceLevel.Verbose);
                        }
                        return;
                    }
                    // Only the destination and mask are given, so the delete does not depend on
                    // the gateway still being the same.
                    string strParams = "delete " + ipAddress + " mask " + maskAddress;
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.RemoveTunnelGateway(). IP:" + ipAddress + ". Mask: " + mask +
                            ". Route. Arguments: " + strParams + ".", TraceLevel.Verbose);
                    }
                    using var routeProcess = new Process
                                           {
                                               StartInfo =
                                                   {
                                                       UseShellExecute = false,
                                                       FileName = "route",
                                                       Arguments = " " + strParams,
                                                       RedirectStandardOutput = true,
                                                       StandardOutputEncoding = Encoding.ASCII
                                                   }
                                           };
                    routeProcess.Start();
                    string responseText = routeProcess.StandardOutput.ReadToEnd();
                    routeProcess.WaitForExit();
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.RemoveTunnelGateway(). IP:" + ipAddress + ". Mask: " + mask +
                            ". Route. Arguments: " + strParams + ". Output: " + responseText + ".", TraceLevel.Verbose);
                    }
                    RemoveGatewayCounter(ipAddress, mask);
                }
                catch (Exception ex)
                {
                    TraceHelper.DumpException(
                        "HttpTunnelClient.RemoveTunnelGateway(). Error. IP: " + ipAddress + ". Mask: " + mask + ".", ex);
                }
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RemoveTunnelGateway(). Exit. IP: " + ipAddress + ". Mask: " + mask + ".", TraceLevel.Verbose);
            }
        }

        private void AddTunnelGateways(HttpTunnelSettings httpTunnelSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddTunnelGateways(). Enter. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            foreach (AddressPort addressPort in httpTunnelSettings.AddressPorts)
            {
                IPAddress ipAddress;
                if (!IPAddress.TryParse(addressPort.Address, out ipAddress))
                {
                    continue;
                }
                AddTunnelGateway(ipAddress, DefaultIpAddressMask);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddTunnelGateways(). Exit.  HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Range entries keep their own mask, so one route here can cover a subnet instead of a
        /// single host.
        /// </summary>
        private void AddTunnelGateways(HttpTunnelRangeSettings httpTunnelRangeSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddTunnelGateways(). Enter.  HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
            foreach (var addressPortRange in httpTunnelRangeSettings.AddressPortRanges)
            {
                IPAddress ipAddress;
                if (!IPAddress.TryParse(addressPortRange.Address, out ipAddress))
                {
                    continue;
                }
                AddTunnelGateway(ipAddress, addressPortRange.Mask);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddTunnelGateways(). Exit.  HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Dispatches by runtime type. A settings object of neither type has no routes to remove.
        /// </summary>
        private void RemoveTunnelGateways(BaseTunnelSettings tunnelSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.RemoveTunnelGateways(). Enter.", TraceLevel.Verbose);
            }
            var httpTunnelSettings = tunnelSettings as HttpTunnelSettings;
            if (httpTunnelSettings != null)
            {
                RemoveTunnelGateways(httpTunnelSettings);
            }
            var httpRangeTunnelSettings = tunnelSettings as HttpTunnelRangeSettings;
            if (httpRangeTunnelSettings != null)
            {
                RemoveTunnelGateways(httpRangeTunnelSettings);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.RemoveTunnelGateways(). Exit.", TraceLevel.Verbose);
            }
        }

        private void RemoveTunnelGateways(HttpTunnelSettings httpTunnelSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RemoveTunnelGateways(). Enter. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            foreach (AddressPort addressPort in httpTunnelSettings.AddressPorts)
            {
                IPAddress ipAddress;
                if (!IPAddress.TryParse(addressPort.Address, out ipAddress))
                {
                    continue;
                }
                RemoveTunnelGateway(ipAddress, DefaultIpAddressMask);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RemoveTunnelGateways(). Exit.  HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
        }

        private void RemoveTunnelGateways(HttpTunnelRangeSettings httpTunnelRangeSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RemoveTunnelGateways(). Enter.  HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
            foreach (var addressPortRange in httpTunnelRangeSettings.AddressPortRanges)
            {
                IPAddress ipAddress;
                if (!IPAddress.TryParse(addressPortRange.Address, out ipAddress))
                {
                    continue;
                }
                RemoveTunnelGateway(ipAddress, addressPortRange.Mask);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RemoveTunnelGateways(). Exit.  HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Linear search under the lock. Returns null for an unknown or already removed tunnel.
        /// </summary>
        private LocalServer FindLocalServer(Guid tunnelId)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.FindLocalServer(). Enter. TunnelId: " + tunnelId + ".", TraceLevel.Verbose);
            }

            lock (_localServers)
            {
                foreach (LocalServer localServer in _localServers)
                {
                    if (localServer.TunnelId != tunnelId)
                    {
                        continue;
                    }
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine("HttpTunnelClient.FindLocalServer(). Exit. Found.", TraceLevel.Verbose);
                    }
                    return localServer;
                }
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.FindLocalServer(). Exit. LocalServer not found.", TraceLevel.Verbose);
            }
            return null;
        }

        public void CloseTunnel(Guid tunnelId)
        {
            CloseTunnel(tunnelId, true, true);
        }

        /// <summary>
        /// waitForClose is handed on to LocalServer.Stop. withRemove is false only from StopTunnels, which is
        /// enumerating _localServers and clears it afterwards.
        /// </summary>
        private void CloseTunnel(Guid tunnelId, bool waitForClose, bool withRemove)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.CloseTunnel(). Enter. TunnelId: " + tunnelId + ". WaitForClose: " + waitForClose +
                    ". WithRemove: " + withRemove + ".", TraceLevel.Verbose);
            }
            LocalServer localServer = FindLocalServer(tunnelId);
            if (localServer == null)
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine(
                        "HttpTunnelClient.CloseTunnel(). Exit. TunnelId: " + tunnelId + " not exist. WaitForClose: " +
                        waitForClose + ". WithRemove: " + withRemove + ".", TraceLevel.Verbose);
                }
                return;
            }
            try
            {
                // A failed Stop is logged, and the routes and DNS entries are still released
                // below, so a broken server does not leak them.
                localServer.Stop(waitForClose);
            }
            catch (Exception ex)
            {
                TraceHelper.DumpException(
                    "HttpTunnelClient.CloseTunnel(). Error. TunnelId: " + tunnelId + ". WaitForClose: " + waitForClose +
                    ". WithRemove: " + withRemove + ".", ex);
            }
            if (IsCustomDefaultGatewayDefined())
            {
                RemoveTunnelGateways(localServer.HttpTunnelSettings);
            }
            if (withRemove)
            {
                lock (_localServers)
                {
                    if (_localServers.Contains(localServer))
                    {
                        _localServers.Remove(localServer);
                    }
                }
            }
            TryRemoveDnsFilter(localServer.HttpTunnelSettings);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.CloseTunnel(). Exit. TunnelId: " + tunnelId + ". WaitForClose: " + waitForClose +
                    ". WithRemove: " + withRemove + ".", TraceLevel.Verbose);
            }
        }

        private bool GetIsIpAddress(string ipString)
        {
            IPAddress ipAddress;
            return IPAddress.TryParse(ipString, out ipAddress);
        }

        private string GetDnsIp(string dnsAddress)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsIp(). Enter. DnsAddress: " + dnsAddress + ".", TraceLevel.Verbose);
            }
            lock (_dnsIps)
            {
                string dnsIp;
                if (!_dnsIps.TryGetValue(dnsAddress, out dnsIp))
                {
                    dnsIp = AddressHelper.GetNextLocalIp();
                    _dnsIps.Add(dnsAddress, dnsIp);
                }
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine(
                        "HttpTunnelClient.GetDnsIp(). Exit. DnsAddress: " + dnsAddress + ". DnsIp: " + dnsIp + ".",
                        TraceLevel.Verbose);
                }
                return dnsIp;
            }
        }

        private IList<DnsPort> GetDnsPorts(HttpTunnelSettings httpTunnelSettings, bool useOriginalAddressList)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsPorts(). Enter. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            var dnsPorts = new List<DnsPort>();
            IEnumerable<AddressPort> addressPorts;
            if (useOriginalAddressList && httpTunnelSettings.OriginalAddressPorts != null)
            {
                addressPorts = httpTunnelSettings.OriginalAddressPorts;
            }
            else
            {
                addressPorts = httpTunnelSettings.AddressPorts;
            }
            foreach (AddressPort addressPort in addressPorts)
            {
                string dnsAddress = addressPort.Address;
                if (GetIsIpAddress(dnsAddress))
                {
                    continue;
                }
                string dnsIp = GetDnsIp(dnsAddress);
                dnsPorts.Add(new DnsPort {Address = dnsAddress, Ip = dnsIp, Port = addressPort.Port});
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsPorts(). Exit. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            return dnsPorts;
        }

        /// <summary>
        /// Range version. Each non-IP AddressStart becomes one DnsPorts carrying the port range. A
        /// null original list falls back to the current ranges.
        /// </summary>
        private IList<DnsPorts> GetDnsPorts(HttpTunnelRangeSettings httpTunnelRangeSettings, bool useOriginalAddressList)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsPorts(). Enter. HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }

            var dnsPortsList = new List<DnsPorts>();
            if (useOriginalAddressList && httpTunnelRangeSettings.OriginalAddressPortRanges != null)
            {
                foreach (var addressPortRange in httpTunnelRangeSettings.OriginalAddressPortRanges)
                {
                    AddDnsPorts(dnsPortsList, addressPortRange);
                }
            }
            else
            {
                foreach (var addressPortRange in httpTunnelRangeSettings.AddressPortRanges)
                {
                    AddDnsPorts(dnsPortsList, addressPortRange);
                }
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsPorts(). Exit. HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
            return dnsPortsList;
        }

        private void AddDnsPorts(IList<DnsPorts> dnsPorts, AddressPortRange addressPortRange)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.AddDnsPorts(). Enter.", TraceLevel.Verbose);
            }

            string dnsAddress = addressPortRange.AddressStart;

            if (GetIsIpAddress(dnsAddress))
            {
                return;
            }

            string dnsIp = GetDnsIp(dnsAddress);
            dnsPorts.Add(new DnsPorts { Address = dnsAddress, Ip = dnsIp, PortStart = addressPortRange.PortStart, PortEnd = addressPortRange.PortEnd });

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.AddDnsPorts(). Exit.", TraceLevel.Verbose);
            }
        }

        private void RegisterLocalServer(LocalServer localServer)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RegisterLocalServer(). Enter. Port: " + localServer.LocalAddressPort + ".",
                    TraceLevel.Verbose);
            }
            lock (_localServers)
            {
                _localServers.Add(localServer);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.RegisterLocalServer(). Exit. Port: " + localServer.LocalAddressPort + ".",
                    TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Lazy tunnel: a destination filter waits for the first packet to the tunnel's addresses
        /// and only then creates a LocalServer (DestinationFilterReceived). The filter is handed to
        /// BackgroundWorker's timeout by adding it to _pendingFilters.
        /// </summary>
        private void AddLazyLocalServer(HttpTunnelSettings httpTunnelSettings, Guid tunnelId)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddLazyLocalServer(). Enter. Token: \"" + httpTunnelSettings.Token + "\".",
                    TraceLevel.Verbose);
            }
            AddressPort localServerAddressPort = GetLocalServerAddressPort();

            string signalDestinationAddress = AddressHelper.GetNextLocalIp();
            DestinationFilter destinationFilter = CreateDestinationFilter(localServerAddressPort, tunnelId,
                                                                          httpTunnelSettings, signalDestinationAddress);

            destinationFilter.Received += DestinationFilterReceived;
            // Both handlers are attached before Run so an early packet or close is not missed.
            destinationFilter.Closed += DestinationFilterClosed;
            destinationFilter.Run(signalDestinationAddress);

            lock (_pendingFilters)
            {
                // Registered after Run, so a very fast first packet could fire Received before the
                // filter is in this list. Removing it there is then a no-op.
                _pendingFilters.Add(destinationFilter);
            }

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddLazyLocalServer(). Exit. Token: \"" + httpTunnelSettings.Token +
                    "\". signalDestinationAddress: " + signalDestinationAddress + ".", TraceLevel.Verbose);
            }
        }

        private IList<BaseDnsPort> GetBaseDnsPort(IEnumerable<DnsPort> dnsPorts)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.GetBaseDnsPort(). Enter.", TraceLevel.Verbose);
            }
            var baseDnsPort = new List<BaseDnsPort>();
            foreach (DnsPort dnsPort in dnsPorts)
            {
                baseDnsPort.Add(dnsPort);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.GetBaseDnsPort(). Exit.", TraceLevel.Verbose);
            }
            return baseDnsPort;
        }

        private IList<DnsTunnelSettings> GetDnsTunnelSettingsList(HttpTunnelSettings httpTunnelSettings,
                                                                  bool useOriginalAddressList)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsTunnelSettingsList(). Enter. useOriginalAddressList: " +
                    useOriginalAddressList + ". HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            IList<DnsPort> dnsPorts = GetDnsPorts(httpTunnelSettings, useOriginalAddressList);
            IList<BaseDnsPort> baseDnsPort = GetBaseDnsPort(dnsPorts);
            IList<DnsTunnelSettings> dnsTunnelSettingsList = GetDnsTunnelSettingsList(baseDnsPort);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsTunnelSettingsList(). Exit. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            return dnsTunnelSettingsList;
        }

        private IList<DnsTunnelSettings> GetDnsTunnelSettingsList(HttpTunnelRangeSettings httpTunnelRangeSettings, bool useOriginalAddressList)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsTunnelSettingsList(). Enter. useOriginalAddressList: " + useOriginalAddressList + ". HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
            IList<DnsPorts> dnsPorts = GetDnsPorts(httpTunnelRangeSettings, useOriginalAddressList);
            IList<BaseDnsPort> baseDnsPort = GetBaseDnsPort(dnsPorts);
            IList<DnsTunnelSettings> dnsTunnelSettingsList = GetDnsTunnelSettingsList(baseDnsPort);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsTunnelSettingsList(). Exit. HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
            return dnsTunnelSettingsList;
        }

        private IList<DnsTunnelSettings> GetDnsTunnelSettingsList(IEnumerable<BaseDnsPort> dnsPorts)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.GetDnsTunnelSettingsList(). Enter.", TraceLevel.Verbose);
            }
            var dnsTunnelSettingsList = new List<DnsTunnelSettings>();
            foreach (BaseDnsPort dnsPort in dnsPorts)
            {
                var dnsTunnelSettings = new DnsTunnelSettings(dnsPort.Address, dnsPort.Ip);
                dnsTunnelSettingsList.Add(dnsTunnelSettings);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetDnsTunnelSettingsList(). Exit. dnsTunnelSettingsList: " +
                    dnsTunnelSettingsList.Count + ".", TraceLevel.Verbose);
            }
            return dnsTunnelSettingsList;
        }

        private void AddOrUpdateDnsFilter(HttpTunnelSettings httpTunnelSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddOrUpdateDnsFilter(). Enter. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            IList<DnsTunnelSettings> dnsTunnelSettingsList = GetDnsTunnelSettingsList(httpTunnelSettings, false);
            AddOrUpdateDnsFilter(httpTunnelSettings, dnsTunnelSettingsList);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddOrUpdateDnsFilter(). Exit. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
        }

        private void AddOrUpdateDnsFilter(HttpTunnelRangeSettings httpTunnelRangeSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddOrUpdateDnsFilter(). Enter. HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
            IList<DnsTunnelSettings> dnsTunnelSettingsList = GetDnsTunnelSettingsList(httpTunnelRangeSettings, false);
            AddOrUpdateDnsFilter(httpTunnelRangeSettings, dnsTunnelSettingsList);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddOrUpdateDnsFilter(). Exit. HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Shared DNS filter. It is created on the first tunnel that has host names and then only
        /// gains entries. An empty list does not create a filter.
        /// </summary>
        private void AddOrUpdateDnsFilter(BaseTunnelSettings tunnelSettings, IList<DnsTunnelSettings> dnsTunnelSettingsList)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.AddOrUpdateDnsFilter(). Enter.", TraceLevel.Verbose);
            }

            if (dnsTunnelSettingsList == null || dnsTunnelSettingsList.Count == 0)
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine("HttpTunnelClient.AddOrUpdateDnsFilter(). Exit. No entries.", TraceLevel.Verbose);
                }
                return;
            }
            lock (_dnsFilterSyncRoot)
            {
                if (_dnsFilter == null)
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine("HttpTunnelClient.AddOrUpdateDnsFilter(). Will create DNS filter.",
                                              TraceLevel.Verbose);
                    }
                    _dnsFilter = new DnsFilter(TraceHelper, HttpTunnelClientSettings);
                    string signalDestinationAddress = AddressHelper.GetNextLocalIp();
                    // The filter is run under the lock so a concurrent StopDnsFilter cannot see a
                    // half-built filter.
                    _dnsFilter.Run(signalDestinationAddress);
                }
                _dnsFilter.AddDnsTunnelSettings(dnsTunnelSettingsList);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.AddOrUpdateDnsFilter(). Exit.", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Stops the filter through its signal address on _initializePort and blocks until it has
        /// closed. The field is nulled only after that, so the next tunnel creates a fresh filter.
        /// </summary>
        private void StopDnsFilter()
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.StopDnsFilter(). Enter.", TraceLevel.Verbose);
            }
            lock (_dnsFilterSyncRoot)
            {
                if (_dnsFilter != null)
                {
                    SocketHelper.SendCloseSignal(_dnsFilter.SignalDestinationAddress, _initializePort);
                    _dnsFilter.WaitClosed();
                    _dnsFilter = null;
                }
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.StopDnsFilter(). Exit.", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Removes a tunnel's entries and stops the filter once no entries remain. StopDnsFilter
        /// takes the same lock again from here; C# lock is re-entrant for the owning thread.
        /// </summary>
        private void TryRemoveDnsFilter(IEnumerable<DnsTunnelSettings> dnsTunnelSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.TryRemoveDnsFilter(). Enter.", TraceLevel.Verbose);
            }
            lock (_dnsFilterSyncRoot)
            {
                if (_dnsFilter != null)
                {
                    _dnsFilter.RemoveDnsTunnelSettings(dnsTunnelSettings);

                    if (_dnsFilter.GetIsEmpty())
                    {
                        StopDnsFilter();
                    }
                }
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.TryRemoveDnsFilter(). Exit.", TraceLevel.Verbose);
            }
        }

        private void TryRemoveDnsFilter(HttpTunnelSettings httpTunnelSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.TryRemoveDnsFilter(). Enter. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            IEnumerable<DnsTunnelSettings> dnsTunnelSettings = GetDnsTunnelSettingsList(httpTunnelSettings, true);
            TryRemoveDnsFilter(dnsTunnelSettings);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.TryRemoveDnsFilter(). Enter. HttpTunnelSettings: " + httpTunnelSettings + ".",
                    TraceLevel.Verbose);
            }
        }

        private void TryRemoveDnsFilter(HttpTunnelRangeSettings httpTunnelRangeSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.TryRemoveDnsFilter(). Enter. HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
            IEnumerable<DnsTunnelSettings> dnsTunnelSettings = GetDnsTunnelSettingsList(httpTunnelRangeSettings, true);
            TryRemoveDnsFilter(dnsTunnelSettings);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.TryRemoveDnsFilter(). Enter. HttpTunnelRangeSettings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }
        }

        private void TryRemoveDnsFilter(BaseTunnelSettings tunnelSettings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.TryRemoveDnsFilter(). Enter. TunnelSettings: " + tunnelSettings + ".",
                    TraceLevel.Verbose);
            }
            var httpTunnelSettings = tunnelSettings as HttpTunnelSettings;
            if (httpTunnelSettings != null)
            {
                TryRemoveDnsFilter(httpTunnelSettings);
            }
            else
            {
                var httpTunnelRangeSettings = tunnelSettings as HttpTunnelRangeSettings;
                if (httpTunnelRangeSettings != null)
                {
                    TryRemoveDnsFilter(httpTunnelRangeSettings);
                }
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.TryRemoveDnsFilter(). Exit. TunnelSettings: " + tunnelSettings + ".",
                    TraceLevel.Verbose);
            }
        }

        private DestinationFilter CreateDestinationFilter(AddressPort localServerAddressPort, Guid tunnelId,
                                                          HttpTunnelSettings httpTunnelSettings, string signalDestinationAddress)
        {
            IList<DnsPort> dnsPorts = GetDnsPorts(httpTunnelSettings, false);
            IList<BaseDnsPort> baseDnsPorts = GetBaseDnsPort(dnsPorts);
            if (dnsPorts.Count > 0)
            {
                httpTunnelSettings = CreateDnsTunnelSettings(httpTunnelSettings, dnsPorts);
            }

            // Source and destination are both the local server address, and the filter redirects
            // matched traffic to that endpoint.
            var tunnelFilterData = new TunnelFilterData
                                       {
                                           InterfaceIndex = LocalInterfaceIndex,
                                           SubInterfaceIndex = LocalSubInterfaceIndex,
                                           HttpTunnelSettings = httpTunnelSettings,
                                           SourceAddress = localServerAddressPort.Address,
                                           DestinationAddress = localServerAddressPort.Address,
                                           Port = localServerAddressPort.Port
                                       };
            // With a custom gateway, an extra reset filter runs on the same signal address. It is
            // not stored, so it is stopped only through that signal address.
            if (IsCustomDefaultGatewayDefined())
            {
                var resetDestinationFilter =
                    new ResetDestinationFilter(
                        TraceHelper, HttpTunnelClientSettings, this, httpTunnelSettings, tunnelId, baseDnsPorts, tunnelFilterData);
                resetDestinationFilter.Run(signalDestinationAddress);
            }
            return new DestinationFilter(
                TraceHelper, HttpTunnelClientSettings, this, httpTunnelSettings, tunnelId, baseDnsPorts, tunnelFilterData);
        }


        private bool IsCustomDefaultGatewayDefined()
        {
            return (_defaultGatewayIpAddress != null);
        }

        /// <summary>
        /// First traffic on a lazy tunnel: promote it to a running LocalServer. The server is
        /// registered before the pending entries are removed, so the tunnel is always findable in
        /// one list or the other.
        /// </summary>
        private void DestinationFilterReceived(object sender, ReceiveEventArgs e)
        {
            var destinationFilter = (DestinationFilter) sender;

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.DestinationFilterReceived(). Enter. ID: " + destinationFilter.TunnelId + ".",
                    TraceLevel.Verbose);
            }

            LocalServer localServer = CreateLocalServer(destinationFilter, destinationFilter.TunnelSettings,
                                                        destinationFilter.SignalDestinationAddress);

            RegisterLocalServer(localServer);

            lock (_pendingTunnels)
            {
                for (int i = 0; i < _pendingTunnels.Count; i++)
                {
                    if (_pendingTunnels[i].Id != destinationFilter.TunnelSettings.Id)
                    {
                        continue;
                    }
                    _pendingTunnels.RemoveAt(i);
                    break;
                }
            }

            lock (_pendingFilters)
            {
                _pendingFilters.Remove(destinationFilter);
            }

            // Both handlers are detached before the server takes over the filter. A later close of
            // the filter then does not run DestinationFilterClosed and release DNS entries the
            // live server still uses.
            destinationFilter.Received -= DestinationFilterReceived;
            destinationFilter.Closed -= DestinationFilterClosed;

            // The triggering packet's event args are passed on, so the server can handle the
            // packet that caused its creation.
            localServer.Run(destinationFilter, e);

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.DestinationFilterReceived(). Exit.", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Eager tunnel: the server is created and started right away. It runs with no first packet
        /// (null args), and the filter is never put in _pendingFilters.
        /// </summary>
        private void AddLocalServer(HttpTunnelSettings httpTunnelSettings, Guid tunnelId)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddLocalServer(). Enter. Token: \"" + httpTunnelSettings.Token + "\". TunnelId: " +
                    tunnelId + ".", TraceLevel.Verbose);
            }
            AddressPort localServerAddressPort = GetLocalServerAddressPort();
            string signalDestinationAddress = AddressHelper.GetNextLocalIp();
            DestinationFilter destinationFilter = CreateDestinationFilter(localServerAddressPort, tunnelId,
                                                                          httpTunnelSettings, signalDestinationAddress);
            LocalServer localServer = CreateLocalServer(destinationFilter, destinationFilter.TunnelSettings,
                                                        signalDestinationAddress);
            RegisterLocalServer(localServer);
            localServer.Run(destinationFilter, null);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddLocalServer(). Exit. Token: \"" + httpTunnelSettings.Token + "\". TunnelId: " +
                    tunnelId + ". signalDestinationAddress: " + signalDestinationAddress + ". localServerAddressPort: \"" +
                    localServerAddressPort + "\".", TraceLevel.Verbose);
            }
        }

        private HttpTunnelSettings CreateDnsTunnelSettings(HttpTunnelSettings httpTunnelSettings, IEnumerable<DnsPort> dnsPorts)
        {
            IList<AddressPort> addressPorts = new List<AddressPort>();

            foreach (DnsPort dnsPort in dnsPorts)
            {
                var newAddressPort = new AddressPort {Address = dnsPort.Ip, Port = dnsPort.Port};
                addressPorts.Add(newAddressPort);
            }
            foreach (AddressPort addressPort in httpTunnelSettings.AddressPorts)
            {
                if (GetIsIpAddress(addressPort.Address))
                {
                    addressPorts.Add(addressPort);
                }
            }

            return new HttpTunnelSettings(
                httpTunnelSettings, addressPorts) {OriginalAddressPorts = httpTunnelSettings.AddressPorts};
        }

        /// <summary>
        /// Closes servers that stopped on their own. IDs are gathered under the lock and closed
        /// outside it, because CloseTunnel takes the same list lock and changes the list.
        /// </summary>
        private void Cleanup()
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.Cleanup(). Enter.", TraceLevel.Verbose);
            }
            var removedTunnelIds = new List<Guid>();

            lock (_localServers)
            {
                foreach (LocalServer localServer in _localServers)
                {
                    if (!localServer.IsStopped)
                    {
                        continue;
                    }
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.Cleanup(). Local server is stopped: " + localServer.TunnelId + ".",
                            TraceLevel.Verbose);
                    }
                    removedTunnelIds.Add(localServer.TunnelId);
                }
            }
            foreach (Guid tunnelId in removedTunnelIds)
            {
                CloseTunnel(tunnelId, true, true);
            }
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.Cleanup(). Exit.", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Range version of CreateTunnel. It is always lazy; the settings are added to
        /// _pendingTunnels so TryGetAcceptRemoteAddressPortTunnelId can match them before the
        /// server exists.
        /// </summary>
        public Guid CreateTunnel(HttpTunnelRangeSettings httpTunnelRangeSettings, Dictionary<string, object> extraParams)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.CreateTunnel(). Enter. Token (range): \"" + httpTunnelRangeSettings.Token + "\". URL: \"" +
                    httpTunnelRangeSettings.Url + "\". settings: " + httpTunnelRangeSettings + ".", TraceLevel.Verbose);
            }

            Cleanup();

            httpTunnelRangeSettings.ProcessExtraParams(extraParams);
            httpTunnelRangeSettings.InternalHash = BuildTunnelSettingsHash(httpTunnelRangeSettings);

            string tmpLocalEp = null;

            if (httpTunnelRangeSettings.ReuseTunnel)
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine(
                        "HttpTunnelClient.CreateTunnel(). Will try to re-use tunnel. InternalHash: \"" +
                        httpTunnelRangeSettings.InternalHash + "\".", TraceLevel.Verbose);
                }

                Guid existingTunnelId = GetExistingTunnel(
                    httpTunnelRangeSettings.InternalHash, httpTunnelRangeSettings.Url, httpTunnelRangeSettings.Token, out tmpLocalEp);

                if (existingTunnelId != Guid.Empty)
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.CreateTunnel(). Exit. Existing tunnel. ID: \"" + existingTunnelId +
                            "\". tmpLocalEp: \"" + tmpLocalEp + "\".", TraceLevel.Verbose);
                    }

                    if (extraParams != null)
                    {
                        extraParams[ExternalDataLocalEndPointKey] = tmpLocalEp;
                    }

                    return existingTunnelId;
                }
            }

            if (IsCustomDefaultGatewayDefined())
            {
                // Each range entry becomes a route with its own mask, rather than one route per
                // address.
                AddTunnelGateways(httpTunnelRangeSettings);
            }

            AddOrUpdateDnsFilter(httpTunnelRangeSettings);

            Guid tunnelId = Guid.NewGuid();
            httpTunnelRangeSettings.TunnelId = tunnelId;
            AddLazyLocalServer(httpTunnelRangeSettings, tunnelId);
            lock (_pendingFilters)
            {
                foreach (DestinationFilter destinationFilter in _pendingFilters)
                {
                    if (destinationFilter.TunnelId != tunnelId)
                    {
                        continue;
                    }
                    tmpLocalEp = destinationFilter.LocalServerAddress + ":" + destinationFilter.LocalServerPort;
                    break;
                }
            }

            if (string.IsNullOrEmpty(tmpLocalEp))
            {
                lock (_localServers)
                {
                    foreach (LocalServer localServer in _localServers)
                    {
                        if (localServer.TunnelId != tunnelId)
                        {
                            continue;
                        }
                        if (localServer.DnsPorts == null || localServer.DnsPorts.Count <= 0 ||
                            !(localServer.DnsPorts[0] is DnsPort))
                        {
                            break;
                        }

                        tmpLocalEp = localServer.DnsPorts[0].Ip + ":" + ((DnsPort)localServer.DnsPorts[0]).Port;
                        break;
                    }
                }
            }

            if (extraParams != null)
            {
                extraParams[ExternalDataLocalEndPointKey] = tmpLocalEp;
            }

            CacheDnsNames(httpTunnelRangeSettings);

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.CreateTunnel(). Exit. Token: \"" + httpTunnelRangeSettings.Token + "\". TunnelId: " +
                    tunnelId + ".", TraceLevel.Verbose);
            }

            return tunnelId;
        }

        private static string BuildTunnelSettingsHash(HttpTunnelSettings tunnelSettings)
        {
            var addressStrings = new List<string>();
            var tunnelSettingsSb = new StringBuilder(128);
            foreach (AddressPort addressPort in tunnelSettings.AddressPorts)
            {
                tunnelSettingsSb.Append(addressPort.Address);
                tunnelSettingsSb.Append(addressPort.Port);
                tunnelSettingsSb.Append(addressPort.NetAddress);
                tunnelSettingsSb.Append(addressPort.NetPort);
                // Fields are joined with no separator, so differently split values can produce the
                // same string, for example address "a1" with port 23 versus address "a" with port
                // 123.
                addressStrings.Add(tunnelSettingsSb.ToString().ToLower());
                tunnelSettingsSb.Length = 0;
            }

            addressStrings.Sort(StringComparer.OrdinalIgnoreCase);

            tunnelSettingsSb.Length = 0;

            foreach (string addressString in addressStrings)
            {
                tunnelSettingsSb.Append(addressString);
                tunnelSettingsSb.AppendLine();
            }
            // Lowercasing again after the sort makes the ignore-case ordering and the lowercased
            // text agree.
            string settingsString = tunnelSettingsSb.ToString().ToLower();
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(settingsString)));
            }
        }

        private static string BuildTunnelSettingsHash(HttpTunnelRangeSettings tunnelSettings)
        {
            var addressStrings = new List<string>();
            var tunnelSettingsSb = new StringBuilder(128);
            foreach (AddressPortRange addressPortRange in tunnelSettings.AddressPortRanges)
            {
                tunnelSettingsSb.Append(addressPortRange.Address);
                tunnelSettingsSb.Append(addressPortRange.AddressStart);
                tunnelSettingsSb.Append(addressPortRange.AddressEnd);
                tunnelSettingsSb.Append(addressPortRange.Mask);
                tunnelSettingsSb.Append(addressPortRange.NetAddressStart);
                tunnelSettingsSb.Append(addressPortRange.NetAddressEnd);
                tunnelSettingsSb.Append(addressPortRange.NetPortStart);
                tunnelSettingsSb.Append(addressPortRange.NetPortEnd);
                tunnelSettingsSb.Append(addressPortRange.PortStart);
                tunnelSettingsSb.Append(addressPortRange.PortEnd);
                addressStrings.Add(tunnelSettingsSb.ToString().ToLower());
                tunnelSettingsSb.Length = 0;
            }

            addressStrings.Sort(StringComparer.OrdinalIgnoreCase);

            tunnelSettingsSb.Length = 0;

            foreach (string addressString in addressStrings)
            {
                tunnelSettingsSb.Append(addressString);
                tunnelSettingsSb.AppendLine();
            }
            string settingsString = tunnelSettingsSb.ToString().ToLower();
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.UTF8.GetBytes(settingsString)));
            }
        }

        /// <summary>
        /// Looks for a live tunnel with the same hash, in creation order: pending range tunnels,
        /// then pending filters, then registered servers. A match takes the new URL and token.
        /// listenEndpoint is filled only for a registered server whose first DNS entry is a
        /// DnsPort.
        /// </summary>
        private Guid GetExistingTunnel(string internalHash, string newUrl, string newToken, out string listenEndpoint)
        {
            listenEndpoint = null;

            lock (_pendingTunnels)
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). _pendingTunnels: " + _pendingTunnels.Count + ".", TraceLevel.Verbose);
                }

                foreach (var httpTunnelRangeSettings in _pendingTunnels)
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). pendingTunnel: " + httpTunnelRangeSettings.InternalHash + ".", TraceLevel.Verbose);
                    }
                    if (StringComparer.OrdinalIgnoreCase.Equals(httpTunnelRangeSettings.InternalHash, internalHash))
                    {
                        if (TraceHelper.IsVerbose)
                        {
                            TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). Found existing tunnel (pending tunnels): " + httpTunnelRangeSettings.TunnelId + ".", TraceLevel.Verbose);
                        }

                        // This match returns before the pending filter is found, so that filter's
                        // creation time is not reset on this path.
                        httpTunnelRangeSettings.UpdateTokenData(newUrl, newToken);

                        return httpTunnelRangeSettings.TunnelId;
                    }
                }
            }

            lock (_pendingFilters)
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). _pendingFilters: " + _pendingFilters.Count + ".", TraceLevel.Verbose);
                }

                foreach (DestinationFilter destinationFilter in _pendingFilters)
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). filter: " + destinationFilter.TunnelSettings + ". Hash: " + (destinationFilter.TunnelSettings == null ? "(null)" : destinationFilter.TunnelSettings.InternalHash) + ".", TraceLevel.Verbose);
                    }

                    if ((destinationFilter.TunnelSettings != null) && StringComparer.OrdinalIgnoreCase.Equals(destinationFilter.TunnelSettings.InternalHash, internalHash))
                    {
                        if (TraceHelper.IsVerbose)
                        {
                            TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). Found existing tunnel (pending filter): " + destinationFilter.TunnelId + ".", TraceLevel.Verbose);
                        }

                        destinationFilter.TunnelSettings.UpdateTokenData(newUrl, newToken);
                        // Reuse restarts the pending filter's inactivity clock, so
                        // BackgroundWorker does not close it right after a caller was told to use
                        // it.
                        destinationFilter.ResetCreateTime();
                        return destinationFilter.TunnelId;
                    }
                }
            }

            lock (_localServers)
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). _localServers: " + _localServers.Count + ".", TraceLevel.Verbose);
                }

                foreach (LocalServer localServer in _localServers)
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). server: " + localServer.HttpTunnelSettings + ". Hash: " + (localServer.HttpTunnelSettings == null ? "(null)" : localServer.HttpTunnelSettings.InternalHash) + ".", TraceLevel.Verbose);
                    }

                    if ((localServer.HttpTunnelSettings != null) && StringComparer.OrdinalIgnoreCase.Equals(localServer.HttpTunnelSettings.InternalHash, internalHash))
                    {
                        if (TraceHelper.IsVerbose)
                        {
                            TraceHelper.WriteLine("HttpTunnelClient.GetExistingTunnel(). Found existing tunnel (server): " + localServer.TunnelId + ".", TraceLevel.Verbose);
                        }

                        if (localServer.DnsPorts != null && localServer.DnsPorts.Count > 0 && (localServer.DnsPorts[0] is DnsPort))
                        {
                            listenEndpoint = localServer.DnsPorts[0].Ip + ":" + ((DnsPort)localServer.DnsPorts[0]).Port;
                        }

                        // A reused server leaves the idle list at once rather than waiting for the
                        // next tick to see its sessions. Removing a missing key is harmless.
                        _inactiveLocalServers.Remove(localServer.TunnelId);

                        localServer.HttpTunnelSettings.UpdateTokenData(newUrl, newToken);

                        return localServer.TunnelId;
                    }
                }
            }

            return Guid.Empty;
        }

        private void CacheDnsNames(HttpTunnelRangeSettings settings)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.CacheDnsNames(). Enter (range).", TraceLevel.Verbose);
            }

            foreach (var addressPortRange in settings.AddressPortRanges)
            {
                if (GetIsIpAddress(addressPortRange.AddressStart))
                {
                    continue;
                }

                string address = addressPortRange.AddressStart;

                try
                {
                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.CacheDnsNames(). Will try to resolve: \"" + address + "\".",
                            TraceLevel.Verbose);
                    }

                    IPAddress[] ipAddresses = Dns.GetHostAddresses(address);

                    if (TraceHelper.IsVerbose)
                    {
                        TraceHelper.WriteLine(
                            "HttpTunnelClient.CacheDnsNames(). DNS result: " + (ipAddresses == null ? "(null)" : ipAddresses.Length.ToString()) +
                            ". IP: \"" + ((ipAddresses != null) && (ipAddresses.Length != 0) ? ipAddresses[0].ToString() : "(N/A)") + "\".",
                            TraceLevel.Verbose);
                    }
                }
                catch
                {
                }
            }

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.CacheDnsNames(). Exit (range).", TraceLevel.Verbose);
            }
        }
                
        /// <summary>
        /// The settings enter _pendingTunnels before the filter starts, so a packet that arrives
        /// meanwhile can already be matched to this tunnel ID.
        /// </summary>
        private void AddLazyLocalServer(HttpTunnelRangeSettings httpTunnelRangeSettings, Guid tunnelId)
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddLazyLocalServer(). Enter. Token: \"" + httpTunnelRangeSettings.Token + "\".", TraceLevel.Verbose);
            }

            lock (_pendingTunnels)
            {
                _pendingTunnels.Add(httpTunnelRangeSettings);
            }

            AddressPort localServerAddressPort = GetLocalServerAddressPort();

            string signalDestinationAddress = AddressHelper.GetNextLocalIp();
            DestinationFilter destinationFilter = CreateDestinationFilter(localServerAddressPort, tunnelId, httpTunnelRangeSettings);

            destinationFilter.Received += DestinationFilterReceived;
            destinationFilter.Closed += DestinationFilterClosed;
            destinationFilter.Run(signalDestinationAddress);

            lock (_pendingFilters)
            {
                _pendingFilters.Add(destinationFilter);
            }

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.AddLazyLocalServer(). Enter. Token: \"" + httpTunnelRangeSettings.Token + "\".", TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// A lazy filter closed without traffic, from a timeout, StopTunnels or reuse ending. It
        /// drops the tunnel from both pending lists and releases its DNS entries. Received is not
        /// detached here, because a filter closes only once.
        /// </summary>
        private void DestinationFilterClosed(object sender, EventArgs e)
        {
            var destinationFilter = (DestinationFilter) sender;

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.DestinationFilterClosed(). Enter. ID: " + destinationFilter.TunnelId + ".",
                    TraceLevel.Verbose);
            }

            destinationFilter.Closed -= DestinationFilterClosed;

            lock (_pendingTunnels)
            {
                for (int i = 0; i < _pendingTunnels.Count; i++)
                {
                    if (_pendingTunnels[i].Id == destinationFilter.TunnelSettings.Id)
                    {
                        _pendingTunnels.RemoveAt(i);
                        break;
                    }
                }
            }

            lock (_pendingFilters)
            {
                _pendingFilters.Remove(destinationFilter);
            }

            TryRemoveDnsFilter(destinationFilter.TunnelSettings);

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.DestinationFilterClosed(). Exit.", TraceLevel.Verbose);
            }
        }

        private IList<BaseDnsPort> GetBaseDnsPort(IEnumerable<DnsPorts> dnsPorts)
        {
            var baseDnsPort = new List<BaseDnsPort>();
            foreach (var dnsPort in dnsPorts)
            {
                baseDnsPort.Add(dnsPort);
            }
            return baseDnsPort;
        }

        /// <summary>
        /// Range version. It builds the range filter data from the rewritten settings.
        /// </summary>
        private DestinationFilter CreateDestinationFilter(AddressPort localServerAddressPort, Guid tunnelId,
                                                          HttpTunnelRangeSettings httpTunnelRangeSettings)
        {
            IList<DnsPorts> dnsPorts = GetDnsPorts(httpTunnelRangeSettings, false);
            IList<BaseDnsPort> baseDnsPorts = GetBaseDnsPort(dnsPorts);
            if (dnsPorts.Count > 0)
            {
                httpTunnelRangeSettings = CreateDnsTunnelsSettings(httpTunnelRangeSettings, dnsPorts);
            }

            var tunnelsFilterData = new TunnelsFilterData
                                        {
                                            InterfaceIndex = LocalInterfaceIndex,
                                            SubInterfaceIndex = LocalSubInterfaceIndex,
                                            HttpTunnelRangeSettings = httpTunnelRangeSettings,
                                            SourceAddress  = localServerAddressPort.Address,
                                            DestinationAddress = localServerAddressPort.Address,
                                            Port = localServerAddressPort.Port
                                        };

            return new DestinationFilter(
                TraceHelper, HttpTunnelClientSettings, this, httpTunnelRangeSettings, tunnelId, baseDnsPorts, tunnelsFilterData);
        }

        /// <summary>
        /// The rewritten copy keeps the untouched ranges, so DNS cleanup on close can still find
        /// the host names.
        /// </summary>
        private HttpTunnelRangeSettings CreateDnsTunnelsSettings(HttpTunnelRangeSettings httpTunnelRangeSettings, IList<DnsPorts> dnsPorts)
        {
            IEnumerable<AddressPortRange> addressPortRanges = GetAddressPortRanges(httpTunnelRangeSettings, dnsPorts);

            return new HttpTunnelRangeSettings(
               httpTunnelRangeSettings, addressPortRanges) { OriginalAddressPortRanges = httpTunnelRangeSettings.AddressPortRanges };
        }

        private IEnumerable<AddressPortRange> GetAddressPortRanges(HttpTunnelRangeSettings httpTunnelRangeSettings, IList<DnsPorts> dnsPorts)
        {
            IList<AddressPortRange> addressPortRanges = new List<AddressPortRange>();

            foreach (AddressPortRange addressPortRange in httpTunnelRangeSettings.AddressPortRanges)
            {
                AddAddressPortRange(addressPortRanges, addressPortRange, dnsPorts);
            }

            return addressPortRanges;
        }

        private void AddAddressPortRange(
            IList<AddressPortRange> addressPortRanges, AddressPortRange addressPortRange, IList<DnsPorts> dnsPorts)
        {
            foreach (var dnsPort in dnsPorts)
            {
                if (dnsPort.Address != addressPortRange.AddressStart)
                {
                    continue;
                }
                AddAddressPortRange(addressPortRanges, dnsPort);
                return;
            }

            addressPortRanges.Add(addressPortRange);
        }

        private void AddAddressPortRange(IList<AddressPortRange> addressPortRanges, DnsPorts dnsPort)
        {
            var addressPortRange = new AddressPortRange(dnsPort.Ip, DefaultIpAddressMask, dnsPort.PortStart, dnsPort.PortEnd);
            addressPortRanges.Add(addressPortRange);
        }

        public void StopTunnels()
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.StopTunnels(). Enter.", TraceLevel.Verbose);
            }

            lock (_localServers)
            {
                foreach (LocalServer localServer in _localServers)
                {
                    try
                    {
                        // withRemove is false because the list is being enumerated. It is cleared
                        // in one step once every server has been closed.
                        CloseTunnel(localServer.TunnelId, false, false);
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.DumpException(
                            "HttpTunnelClient.StopTunnels(). Error during tunnel stop. ID: " + localServer.TunnelId + ".", ex);
                    }
                }
                _localServers.Clear();
            }

            lock (_pendingFilters)
            {
                for (int i = 0; i < _pendingFilters.Count; i++)
                {
                    DestinationFilter destinationFilter = _pendingFilters[i];
                    SocketHelper.SendCloseSignal(destinationFilter.SignalDestinationAddress, destinationFilter.LocalServerPort);
                    // Pending filters are signalled to close and dropped from the list.
                    // DestinationFilterClosed may later try to remove them again, which is a
                    // no-op.
                    _pendingFilters.RemoveAt(i);
                    i--;
                }
            }

            StopDnsFilter();

            lock (_dnsIps)
            {
                _dnsIps.Clear();
            }

            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.StopTunnels(). Exit.", TraceLevel.Verbose);
            }
        }

        private AddressPort GetLocalServerAddressPort()
        {
            var localServerAddressPort = new AddressPort {Address = AddressHelper.GetNextLocalIp(), Port = GetLocalServerPort()};
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.GetLocalServerAddressPort(). Exit. Address: " + localServerAddressPort.Address + ":" +
                    localServerAddressPort + ".", TraceLevel.Verbose);
            }
            return localServerAddressPort;
        }

        /// <summary>
        /// Virtual so a subclass can supply its own LocalServer. The interface indexes copied here
        /// come from Initialize, so building a server before Initialize has run gives zeros.
        /// </summary>
        protected virtual LocalServer CreateLocalServer(
            BaseTunnelSettings httpTunnelSettings, AddressPort localAddressPort, IList<BaseDnsPort> dnsPorts, Guid tunnelId, string signalDestinationAddress)
        {
            return new LocalServer(HttpTunnelClientSettings, httpTunnelSettings, this, TraceHelper)
                       {
                           LocalInterfaceIndex = LocalInterfaceIndex,
                           LocalSubInterfaceIndex = LocalSubInterfaceIndex,
                           ExternalInterfaceIndex = ExternalInterfaceIndex,
                           ExternalSubInterfaceIndex = ExternalSubInterfaceIndex,
                           LocalAddressPort = localAddressPort,
                           LocalSourceAddress = localAddressPort.Address,
                           SignalDestinationAddress = signalDestinationAddress,
                           DnsPorts = dnsPorts,
                           TunnelId = tunnelId
                       };
        }

        private LocalServer CreateLocalServer(
            DestinationFilter destinationFilter, BaseTunnelSettings httpTunnelSettings, string signalDestinationAddress)
        {
            Guid tunnelId = destinationFilter.TunnelId;
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.CreateLocalServer(). Enter. Token: \"" + destinationFilter.TunnelSettings.Token +
                    "\". TunnelId: " + tunnelId + ". LA: \"" + destinationFilter.LocalServerAddress + "\". P: " +
                    destinationFilter.LocalServerPort + ".", TraceLevel.Verbose);
            }
            var localAddressPort = new AddressPort {Address = destinationFilter.LocalServerAddress, Port = destinationFilter.LocalServerPort};
            LocalServer localServer = CreateLocalServer(httpTunnelSettings, localAddressPort, destinationFilter.DnsPorts, tunnelId, signalDestinationAddress);
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine(
                    "HttpTunnelClient.CreateLocalServer(). Exit. Token: \"" + destinationFilter.TunnelSettings.Token +
                    "\". TunnelId: " + tunnelId + ".", TraceLevel.Verbose);
            }
            return localServer;
        }

        private int GetLocalServerPort()
        {
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.GetLocalServerPort(). Enter.", TraceLevel.Verbose);
            }
            // Port 0 makes the OS pick a free port. The listener is stopped at once, so the port
            // is only known to be free at that moment, and another process could take it before it
            // is used.
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            int port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            if (TraceHelper.IsVerbose)
            {
                TraceHelper.WriteLine("HttpTunnelClient.GetLocalServerPort(). Exit. Port: " + port, TraceLevel.Verbose);
            }
            return port;
        }

        /// <summary>
        /// The finalizer also reaches DisposeInternal, and that stops tunnels and routes from the
        /// finalizer thread. The disposing flag is not used.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            DisposeInternal();
            _disposed = true;
        }

        private void DisposeInternal()
        {
            // A second caller returns at once while the first is still stopping. The flag is
            // cleared in finally, so repeated disposal is blocked by _disposed, not by this flag.
            if (Interlocked.CompareExchange(ref _stoppingLockFlag, 1, 0) != 0)
            {
                if (TraceHelper.IsVerbose)
                {
                    TraceHelper.WriteLine("HttpTunnelClient.DisposeInternal(). Already disposing.", TraceLevel.Verbose);
                }
                return;
            }
            try
            {
                // The timer is disposed and nulled under _syncRoot so BackgroundWorker's checks
                // under the same lock see a consistent state.
                lock (_syncRoot)
                {
                    if (_backgroundTimer != null)
                    {
                        _backgroundTimer.Dispose();
                        _backgroundTimer = null;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHelper.DumpException("HttpTunnelClient.DisposeInternal(). Error in _backgroundTimer.Dispose().", ex);
            }
            try
            {
                StopTunnels();
            }
            catch (Exception ex)
            {
                TraceHelper.DumpException("HttpTunnelClient.DisposeInternal(). Error in StopTunnels().", ex);
            }
            finally
            {
                _stoppingLockFlag = 0;
            }
        }

        /// <summary>
        /// True only for a registered server with at least one session. A lazy tunnel still pending
        /// returns false.
        /// </summary>
        public bool DoesTunnelHasSession(Guid tunnelId)
        {
            lock (_localServers)
            {
                foreach (var localServer in _localServers)
                {
                    if (localServer.TunnelId == tunnelId && localServer.SessionsCount > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
