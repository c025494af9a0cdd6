/*
 * Tracks whether the service is reachable and exposes that as a connected flag plus capability
 * flags. Unless offline is being simulated, each evaluation checks that a network is up, then
 * sends a GET to a status host and counts the connection as available only if the body reads
 * "MeldaRix". A failed evaluation restarts a one-shot 2-second timer, so polling happens only
 * while offline, and network address changes trigger an immediate re-check. A change of state
 * refreshes the proxy configuration when coming online, updates the capabilities and raises
 * ConnectionChanged on the thread pool. Hosts, the current host and proxy-auth state are static
 * and shared by every instance.
 */
namespace MeldaRix.Client.Windows.Ui.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Timers;
    using MeldaRix.Api.Client.Logging;
    using Core;
    using Core.Extensions;
    using MeldaRix.Client.Windows.Cbfs.GPO;
    using Client;
    using Client.Core.Services;
    using Client.Core.Services.Connection;
    using Client.Services;
    using Client.Sync.AppModel;

    public class ConnectionService : IConnectionService
    {
        private const string LogTag = "[Connection] ";
        private const int EvaluateConnectionIntervalMs = 2 * 1000; // 2 seconds
        /// <summary>
        /// 60,000 / 2,000 = 30, so while offline a failure is logged on every 30th attempt, about
        /// once a minute.
        /// </summary>
        private const int LogFailureOnCount = (60 * 1000) / EvaluateConnectionIntervalMs; // 60 seconds
        /// <summary>
        /// Static, so evaluations from all instances, timer ticks and network events are serialized
        /// together.
        /// </summary>
        private static readonly object ConnectionLock = new object();

        private readonly Timer connectionMonitorTimer = new Timer(EvaluateConnectionIntervalMs);
        private readonly IProxyAuthHandler proxyAuthHandler;
        private readonly ILogger logger;
        private readonly ISettingsProvider settingsProvider;
        private readonly IGpoService gpoService;
        private readonly IDefaultConnectionCapabilities defaultCapabilities;
        private int reconnectTryCount;
        private bool simulateOfflineMode;
        /// <summary>
        /// Null until the first evaluation, so the first result always counts as a change and
        /// raises ConnectionChanged, even when it is offline.
        /// </summary>
        private bool? connectionAvailable;

        private readonly HashSet<NetworkInterfaceType> mobileNetworkTypes = new HashSet<NetworkInterfaceType>
        {
            NetworkInterfaceType.Wman,
            NetworkInterfaceType.Wwanpp,
            NetworkInterfaceType.Wwanpp2,
        };

        private readonly HashSet<NetworkInterfaceType> wirelessNetworkTypes = new HashSet<NetworkInterfaceType>
        {
                NetworkInterfaceType.Wireless80211,
        };

        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        public static bool RequireProxyAuth { get; private set; }

        public static Uri ProxyServerHost { get; private set; }

        public static NetworkCredential ProxyCredentials { get; set; }

        public static Uri CurrentHost { get; set; }

        /// <summary>
        /// Written once by SetHosts; it has to be set before an evaluation enumerates it.
        /// </summary>
        static Uri[] AllHosts = null;

        public ConnectionService(
            IProxyAuthHandler proxyAuthHandler,
            ILogger logger,
            ISettingsProvider settingsProvider,
            IDefaultConnectionCapabilities defaultCapabilities,
            IGpoService gpoService)
        {
            this.proxyAuthHandler = proxyAuthHandler;
            this.logger = logger;
            this.settingsProvider = settingsProvider;
            this.defaultCapabilities = defaultCapabilities;
            this.gpoService = gpoService;
            // AutoReset false makes each Start produce one Elapsed; EvaluateConnectionState starts
            // the timer only after a failed check, so no polling happens while connected.
            this.connectionMonitorTimer.AutoReset = false;
            this.connectionMonitorTimer.Enabled = false;
        }

        /// <summary>
        /// Start the monitoring and evaluation of network connection
        /// </summary>
        public void Start()
        {
            this.connectionMonitorTimer.Elapsed += this.ConnectionMonitorTimerOnElapsed;

            NetworkChange.NetworkAddressChanged += this.NetworkInformation_NetworkAddressChanged;

            // Hosts are chosen before the first evaluation because HostsToTry and the LastHost
            // lookup enumerate AllHosts.
            SetHostsBasedOnAccount(gpoService.Account);

            this.EvaluateConnectionState();
        }

        /// <summary>
        /// Accounts on the EU control plane probe the EU status URL; no account or any other plane
        /// uses the default one.
        /// </summary>
        private void SetHostsBasedOnAccount(MeldaRixAccount? account)
        {
            if (!account.HasValue || !SFEnvironment.IsEuAppControlPlane(account.Value.AppControlPlane))
            {
                SetHosts(new[] { new Uri("https://g.service-status.example/server/status"), });
            }
            else
            {
                SetHosts(new[] { new Uri("https://g.service-status-eu.example/server/status"), });
            }
        }

        private void ConnectionMonitorTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            EvaluateConnectionState();
        }

        private void SetConnectionCapabilities(bool isConnected)
        {
            ConnectionCapabilities = isConnected ? defaultCapabilities.Online : defaultCapabilities.Offline;
        }

        /// <summary>
        /// Raised by the platform on another thread; the lock in EvaluateConnectionState orders it
        /// with timer checks.
        /// </summary>
        private void NetworkInformation_NetworkAddressChanged(object sender, EventArgs e)
        {
            this.logger.Info($"{LogTag}Network Status Changed");
            this.EvaluateConnectionState();
        }

        public bool ConnectionCapabilityAvailable(ConnectionCapability connectionCapability)
        {
            // HasFlag is true only when every bit of the requested value is set, so asking for
            // several capabilities at once requires all of them.
            return ConnectionCapabilities.HasFlag(connectionCapability);
        }

        /// <summary>
        /// Available network connection capabilities based on the last connection state evaluation.
        /// </summary>
        public ConnectionCapability ConnectionCapabilities { get; set; }

        /// <summary>
        /// Re-evaluate the connection state and update the available connection capabilities.
        /// </summary>
        public void EvaluateConnectionState()
        {
            lock (ConnectionLock)
            {
                // Simulated offline skips all probes, and because the result is false the timer
                // keeps re-evaluating every 2 seconds while the simulation lasts.
                if (simulateOfflineMode)
                {
                    ConnectionAvailable = false;
                }
                else
                {
                    // The count is read before it is incremented, so attempts 0, 30, 60 and so on
                    // log their failure; the ConnectionAvailable setter also zeroes it on every
                    // change of state.
                    var logError = this.reconnectTryCount++ % LogFailureOnCount == 0;
                    // && skips the HTTP probe when no network is up. The probe blocks for up to 15
                    // seconds per host while holding the lock, so other callers wait for it.
                    ConnectionAvailable = IsNetworkAvailable() && CanConnectToMeldaRix(logError);
                }

                if (!ConnectionAvailable)
                {
                    // Restarting the one-shot timer schedules exactly one more check 2 seconds
                    // later.
                    connectionMonitorTimer.Start();
                }
                else
                {
                    reconnectTryCount = 0;
                }
            }
        }

        /// <summary>
        /// Returns the cached result of the last evaluation without probing; false before the first
        /// one.
        /// </summary>
        public bool IsConnected()
        {
            return ConnectionAvailable;
        }

        private static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// The first call wins; later calls, including for another account, are ignored.
        /// </summary>
        public static void SetHosts(Uri[] hosts)
        {
            if (AllHosts == null)
            {
                AllHosts = hosts;
            }
        }

        /// <summary>
        /// Once CurrentHost is set only that host is tried; this class never clears it, so other
        /// hosts are not probed again.
        /// </summary>
        private static IEnumerable<Uri> HostsToTry
        {
            get
            {
                if (CurrentHost != null)
                {
                    yield return CurrentHost;
                }
                else
                {
                    foreach (var host in AllHosts) yield return host;
                }
            }
        }

        /// <summary>
        /// Returns true only when a host answers with the expected body. The first host that gives
        /// any response ends the loop even if its body doesn't match; only an exception moves on to
        /// the next host.
        /// </summary>
        private bool CanConnectToMeldaRix(bool logError = true)
        {
            string lastHost;
            // See if we have a valid last URL
            if (CurrentHost == null
                && settingsProvider.TryGetValue("LastHost", out lastHost)
                && AllHosts.Any(h => h.ToString() == lastHost))
            {
                // Reached only when the saved string equals one of the configured hosts in
                // ToString form, so a saved value outside the current host list is ignored.
                CurrentHost = new Uri(lastHost);
            }

            var hostsToTry = HostsToTry;

            foreach (var host in hostsToTry)
            {
                try
                {
                    var httpClientHandler = new HttpClientHandler();
                    // A new handler is built for every attempt, so the system proxy settings are
                    // read afresh on each check.
                    httpClientHandler.Proxy = WebRequest.GetSystemWebProxy();
                    httpClientHandler.UseProxy = true;

                    // Runs before the proxy check and the request so that both use the credentials
                    // set on the proxy.
                    TrySetDefaultCredentials(httpClientHandler.Proxy);

                    this.logger.Trace($"{LogTag} Checking system proxy: {host}");
                    this.proxyAuthHandler.CheckAndUpdateCurrentProxy(httpClientHandler.Proxy, host);
                    this.logger.Trace($"{LogTag} Proxy check finished: {host}");

                    // The servers that can't be had here answer through their stand-ins; other requests go on through the handler.
                    var httpClient = new HttpClient(new MeldaRix.Stubs.Servers.StandInServers(httpClientHandler));
                    httpClient.Timeout = TimeSpan.FromMilliseconds(15000);
                    // The ticks value makes every URL unique so no cache can answer with an old
                    // body; the default host is requested as .../server/status?_cache= followed by
                    // the current UTC ticks.
                    var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, $"{host}?_cache={DateTime.UtcNow.Ticks}");
                    // .Result blocks this thread and wraps failures in AggregateException, which
                    // is why the catch looks two levels down for a WebException. No status code is
                    // checked, so an error page still has its body read.
                    var httpResponseMessage =
                        httpClient.SendAsync(httpRequestMessage)
                                  .Result.Content.ReadAsStringAsync()
                                  .Result;

                    // The host is saved as LastHost whenever it gives any response, before the
                    // body is checked.
                    settingsProvider["LastHost"] = host.ToString();
                    settingsProvider.Save();

                    // Case is ignored, so "meldarix" also counts; anything else, such as an HTML
                    // page, yields false.
                    var isMeldaRixConnectionSuccessful = "MeldaRix".Equals(httpResponseMessage, StringComparison.OrdinalIgnoreCase);
                    if (isMeldaRixConnectionSuccessful)
                    {
                        // RequireProxyAuth is cleared only here, on a successful check.
                        RequireProxyAuth = false;
                        logger.Info($"{LogTag}Connected to MeldaRix");
                    }

                    return isMeldaRixConnectionSuccessful;
                }
                catch (Exception ex)
                {
                    if (logError)
                    {
                        LogConnectionError(ex);
                    }

                    // A Proxy-Authenticate header on the failed response marks proxy auth as
                    // required, records the responding URI and starts the auth flow; the loop then
                    // tries the next host.
                    if (ex.InnerException?.InnerException is WebException webEx)
                    {
                        if (webEx.Response?.ResponseUri != null &&
                            webEx.Response.Headers.AllKeys.Contains("Proxy-Authenticate"))
                        {
                            logger.Info($"{LogTag} Proxy authentication required");

                            ProxyServerHost = webEx.Response.ResponseUri;
                            RequireProxyAuth = true;
                            proxyAuthHandler.StartProxyAuth(ProxyServerHost);
                        }
                    }
                }
            }

            return false;
        }

        private void LogConnectionError(Exception ex)
        {
            // For an AggregateException the first inner exception after flattening is reported,
            // otherwise the exception itself.
            var innerException = (ex as AggregateException)?.Flatten().InnerException ?? ex;
            logger.Error(
                $"{LogTag}Failed to connect to MeldaRix ---> " + innerException.GetType().FullName + ": " + innerException.Message);

        }

        /// <summary>
        /// HACK: Credentials for the proxy are ignored when proxy is pulled from system settings;
        /// set them on the underlying web proxy, which respects the credentials.
        /// </summary>
        public static void TrySetDefaultCredentials(IWebProxy proxy)
        {
            // Being static, this gets its logger from the service locator, which may give null;
            // every log call uses ?. for that.
            ILogger logger = ServiceLocator.Current?.GetInstance<ILogger>();

            try
            {
                // Reads the private webProxy instance field of the proxy's runtime type by
                // reflection; a null proxy or a type without that field ends in the error branch
                // below, and a value that isn't a WebProxy fails at the cast and is logged by the
                // catch.
                var webProxyField = proxy?.GetType().GetField("webProxy", BindingFlags.NonPublic | BindingFlags.Instance);
                if (webProxyField == null)
                {
                    logger?.Error("TrySetDefaultCredentials - Could not find 'webProxy' field");
                    return;
                }

                var webProxy = (WebProxy)webProxyField.GetValue(proxy);
                if (webProxy == null)
                {
                    logger?.Error("TrySetDefaultCredentials - 'webProxy' was null");
                    return;
                }

                // Default credentials are turned on first; explicit ProxyCredentials, when set,
                // are assigned afterwards and replace them.
                webProxy.UseDefaultCredentials = true;
                if (ProxyCredentials != null)
                {
                    webProxy.Credentials = ProxyCredentials;
                }
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "Failed to set proxy credentials");
            }
        }

        /// <summary>
        /// Is the network adapter with a specific type available
        /// </summary>
        public bool IsConnectionTypeAvailable(ConnectionType type)
        {
            // Only interfaces that are up, are not loopback or tunnel types, and whose description
            // neither contains "virtual" nor names the loopback adapter are considered.
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(FilterNetworkInterfaces)
                .Where(x => FilterNetworkInterfaceTypes(x.NetworkInterfaceType))
                .ToList();

            if (networkInterfaces.Count == 0)
            {
                return false;
            }

            // The flags are checked in the order Cellular, Wifi, Lan and the first one present
            // decides; for Cellular | Wifi only cellular interfaces are looked at.
            if (type.HasFlag(ConnectionType.Cellular))
            {
                return networkInterfaces.Any(x => this.mobileNetworkTypes.Contains(x.NetworkInterfaceType));
            }

            if (type.HasFlag(ConnectionType.Wifi))
            {
                return networkInterfaces.Any(x => this.wirelessNetworkTypes.Contains(x.NetworkInterfaceType));
            }

            if (type.HasFlag(ConnectionType.Lan))
            {
                return networkInterfaces.Any(x =>
                    x.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    x.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet);
            }

            return false;
        }

        private static bool FilterNetworkInterfaces(NetworkInterface networkInterface)
        {
            if (networkInterface.OperationalStatus != OperationalStatus.Up)
            {
                return false;
            }

            // Any description containing "virtual", in any case, is excluded whatever the
            // interface type.
            if (networkInterface.Description.IndexOf("virtual", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            if (networkInterface.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        private static bool FilterNetworkInterfaceTypes(NetworkInterfaceType type)
        {
            if ((type == NetworkInterfaceType.Loopback) || (type == NetworkInterfaceType.Tunnel))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For file upload and download requests the capability must be available first. A local
        /// user on cellular without Wi-Fi is then governed by CelluarDataTransferEnabled, which
        /// also holds with Ethernet plus a mobile modem; a local user with Wi-Fi gets
        /// IsConnected(). Non-local users and other capabilities just test the flags.
        /// </summary>
        public bool UserAllowsForConnectionCapability(ConnectionCapability requiredCapability, object user)
        {
            if (requiredCapability == ConnectionCapability.FileUploadRequests || requiredCapability == ConnectionCapability.FileDownloadRequests)
            {
                if (!ConnectionCapabilityAvailable(requiredCapability))
                {
                    return false;
                }

                if (user is ILocalUser localUser)
                {
                    if (IsConnectionTypeAvailable(ConnectionType.Cellular) && !IsConnectionTypeAvailable(ConnectionType.Wifi))
                    {
                        return localUser.CelluarDataTransferEnabled;
                    }

                    return IsConnected();
                }
            }

            return ConnectionCapabilityAvailable(requiredCapability);
        }

        /// <summary>
        /// Drops every ConnectionChanged subscriber and the retry count; the timer and the
        /// network-change subscription stay active.
        /// </summary>
        public void Reset()
        {
            ConnectionChanged = null;
            reconnectTryCount = 0;
        }

        public bool SimulateOfflineMode
        {
            get => simulateOfflineMode;
            // Re-evaluates only on an actual change; turning it on sets the state offline at once,
            // turning it off runs a real probe.
            set
            {
                if (simulateOfflineMode != value)
                {
                    simulateOfflineMode = value;
                    this.EvaluateConnectionState();
                }
            }
        }

        private bool ConnectionAvailable
        {
            // A null state reads as false.
            get => connectionAvailable ?? false;
            set
            {
                if (connectionAvailable == value)
                {
                    return;
                }

                logger.Info($"{LogTag}{connectionAvailable} -> {value}");

                // True after false or null, that is on coming online and on a first online result,
                // refreshes the proxy configuration from the current system proxy before
                // subscribers are told.
                if (value && !connectionAvailable.GetValueOrDefault())
                {
                    // Connection restored to MeldaRix, force a refresh of the proxy client configuration
                    proxyAuthHandler.RefreshMeldaRixClientConfiguration(WebRequest.GetSystemWebProxy());
                }

                connectionAvailable = value;
                this.SetConnectionCapabilities(value);
                reconnectTryCount = 0;

                if (this.ConnectionChanged != null)
                {
                    // Raised on the thread pool so handlers run outside ConnectionLock; value is
                    // captured now, while ConnectionCapabilities is read when the task runs.
                    Task.Run(() => this.ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs {IsConnected = value, ConnectionCapabilities = ConnectionCapabilities})).Forget();
                }
            }
        }
    }
}
