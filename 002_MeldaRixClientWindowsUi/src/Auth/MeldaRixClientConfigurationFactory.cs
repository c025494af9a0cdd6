using System.Net;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Builds the API client configuration of the app: its logger, tool name and version, the
    /// user agent that the sign-in pages and analytics reuse, and the system proxy.
    /// </summary>
    public class MeldaRixClientConfigurationFactory : IMeldaRixClientConfigurationFactory
    {
        // 100 seconds, as HttpClient's own default.
        private const int HttpTimeoutMilliseconds = 100000;

        private readonly ILogger logger;

        public MeldaRixClientConfigurationFactory(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Every call returns a new configuration: callers change theirs (proxy, capabilities)
        /// before handing it to a client, and must not change another client's.
        /// </summary>
        public Configuration GetConfiguration()
        {
            var version = Globals.ToolVersion ?? "0.0.0.0";
            var configuration = Configuration.Default();
            configuration.Logger = this.logger ?? configuration.Logger;
            configuration.ToolName = ApiCallHeaders.ToolName;
            configuration.ToolVersion = version;
            configuration.UserAgent = ApiCallHeaders.ToolName + "/" + version + "  (" + Globals.OSversion + ")  (" + Globals.PlatformArchitecture + ")";
            configuration.HttpTimeout = HttpTimeoutMilliseconds;
            // The proxy the system is set to; the proxy handler replaces it when the user signs in
            // to an authenticating proxy.
            configuration.ProxyConfiguration = WebRequest.DefaultWebProxy;
            // Capabilities are left unset so the API client adds the app's defaults itself.
            configuration.ClientCapabilities = null;
            return configuration;
        }
    }
}
