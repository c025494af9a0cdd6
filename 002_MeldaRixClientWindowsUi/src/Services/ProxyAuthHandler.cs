/*
 * Keeps the API client's proxy configuration in line with the system proxy and drives the proxy
 * sign-in window. CheckAndUpdateCurrentProxy compares the proxy the system chooses for a host with
 * the last one seen, and rebuilds the client configuration only when it changes. StartProxyAuth
 * opens a ProxyAuthWindow through the UI dispatcher, and FinishProxyAuth stores the credentials
 * and rebuilds the configuration. Both the start and the check return early unless a signed-in
 * user is found through the service locator.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.SFHttpClient;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Windows;
using System;
using System.Net;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class ProxyAuthHandler : IProxyAuthHandler
    {
        private static readonly string LogTag = "[PROXYHANDLER]";
        private readonly ILogger logger;
        private readonly IMessenger messenger;
        private readonly IMeldaRixClientConfigurationFactory clientConfigurationFactory;
        private readonly IUIDispatcherService dispatcherService;
        /// <summary>
        /// Resolved lazily the first time IIdentityService is registered, then reused.
        /// </summary>
        private IIdentityService identityService;
        private readonly ISFHttpClientFactory httpClientFactory;
        /// <summary>
        /// Blocks a second window while one is pending; in this class only FinishProxyAuth clears
        /// it.
        /// </summary>
        private bool isAuthenticating;
        /// <summary>
        /// Null means no proxy was in use at the last check.
        /// </summary>
        private Uri currentSystemProxy;

        public ProxyAuthHandler(ILogger logger, IMessenger messenger, 
                                IMeldaRixClientConfigurationFactory clientConfigurationFactory,
                                IUIDispatcherService dispatcherService,
                                ISFHttpClientFactory httpClientFactory)
        {
            this.logger = logger;
            this.messenger = messenger;
            this.clientConfigurationFactory = clientConfigurationFactory;
            this.dispatcherService = dispatcherService;
            this.httpClientFactory = httpClientFactory;
        }

        public void StartProxyAuth(Uri proxyHost)
        {
            if (!IsUserAuthenticated())
            {
                return;
            }

            if (isAuthenticating)
            {
                return;
            }

            isAuthenticating = true;
            // The window is created inside the dispatcher call, so construction and Show happen on
            // the UI thread whichever thread called StartProxyAuth.
            dispatcherService.CheckBeginInvokeOnUI(() => new ProxyAuthWindow(proxyHost).Show());
        }

        public void FinishProxyAuth(IWebProxy proxy, NetworkCredential proxyCredential)
        {
            isAuthenticating = false;
            // The credentials are stored before the refresh, so the rebuilt configuration is
            // created with them already in place.
            ConnectionService.ProxyCredentials = proxyCredential;
            RefreshMeldaRixClientConfiguration(proxy);
        }

        public void CheckAndUpdateCurrentProxy(IWebProxy proxy, Uri host)
        {
            logger.Trace($"{LogTag} Checking if system proxy has changed");

            if (!IsUserAuthenticated())
            {
                logger.Info($"{LogTag} User is not authenticated. Skipping proxy check.");
                return;
            }

            // IWebProxy.GetProxy returns the destination itself when the host bypasses the proxy,
            // so both that and null are treated as no proxy.
            var systemProxy = proxy.GetProxy(host);
            if (systemProxy != null && systemProxy != host)
            {
                logger.Trace($"{LogTag} Current system proxy: {systemProxy}");
                // Uri's == and != compare values, so seeing the same proxy on repeated checks
                // causes no refresh; only a new address rebuilds the client.
                if (currentSystemProxy == null || currentSystemProxy != systemProxy)
                {
                    logger.Info($"{LogTag} System proxy changed from {currentSystemProxy} to {systemProxy}");
                    currentSystemProxy = systemProxy;
                    RefreshMeldaRixClientConfiguration(proxy);
                }
            }
            else
            {
                logger.Info($"{LogTag} No current system proxy");
                // Refreshes once when a proxy disappears; later checks without a proxy only log.
                if (currentSystemProxy != null)
                {
                    currentSystemProxy = null;
                    RefreshMeldaRixClientConfiguration(proxy);
                }
            }
        }

        /// <summary>
        /// Does nothing until an IMeldaRixClient is registered; failures are logged with only
        /// their message.
        /// </summary>
        public void RefreshMeldaRixClientConfiguration(IWebProxy proxy)
        {
            try
            {
                if (!ServiceLocator.Current.IsRegistered<IMeldaRixClient>())
                {
                    return;
                }

                var meldaRixClient = ServiceLocator.Current.GetInstance<IMeldaRixClient>();

                logger.Info($"{LogTag} Re-initializing MeldaRixClient with current system proxy");

                // Order matters: the configuration is built with the new proxy and default
                // credentials applied, then given to the client and the HTTP client factory. The
                // change message is sent last, so listeners see the updated client.
                var configuration = clientConfigurationFactory.GetConfiguration();
                configuration.ProxyConfiguration = proxy;
                ConnectionService.TrySetDefaultCredentials(configuration.ProxyConfiguration);
                meldaRixClient.SetConfiguration(configuration);
                httpClientFactory?.RefreshProxy(configuration.ProxyConfiguration);

                messenger.Send(new MeldaRixClientChangedMessage());
            } catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Returns false while IIdentityService is not registered; otherwise true only when an
        /// AppUser is set.
        /// </summary>
        private bool IsUserAuthenticated()
        {
            if (!ServiceLocator.Current.IsRegistered<IIdentityService>())
            {
                return false;
            }

            if (identityService == null)
            {
                identityService = ServiceLocator.Current.GetInstance<IIdentityService>();
            }

            return identityService.AppUser != null;
        }
    }
}
