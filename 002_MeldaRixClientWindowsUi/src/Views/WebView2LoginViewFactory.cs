/*
 * Builds the login page for the WebView2 path, choosing between two page classes by a feature flag
 * that is read on every Get call. The factory only stores its injected services and passes them
 * through; the logger is the one dependency fetched from the service locator at call time. With
 * the flag off, LoginViewWebView2 also receives the device id provider. With it on,
 * OIDCLoginViewWebView2 gets the other services without it.
 */
namespace MeldaRix.Client.Windows.Ui.Views
{
    using MeldaRix.Api.Client.Logging;
    using MeldaRix.Api.Client.Security.Authentication.OAuth2;
    using MeldaRix.Client.Core;
    using MeldaRix.Client.Services;
    using MeldaRix.Client.Windows.Cbfs.GPO;
    using MeldaRix.Client.Windows.Cbfs.Helpers;
    using MeldaRix.Client.Windows.Ui.Auth;
    using MeldaRix.Client.Windows.Ui.WebView2;
    using GalaSoft.MvvmLight.Messaging;
    using Obrotro.ContentCollaboration.Libraries.FluentFlags;

    public class WebView2LoginViewFactory : ILoginViewFactory
    {
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IGpoService gpoService;
        private readonly IMessenger messenger;
        private readonly IEnvironmentHelper environmentHelper;
        private readonly IDeviceIdProvider deviceIdProvider;
        private readonly IWebView2Service webView2Service;
        private readonly IMeldaRixClientConfigurationFactory sfClientConfigFactory;
        private readonly IReadOnlyFlagRegistry<string> flagRegistry;

        public WebView2LoginViewFactory(AppConfig config, IOAuthService oAuthService, IGpoService gpoService,
            IMessenger messenger, IEnvironmentHelper environmentHelper, IDeviceIdProvider deviceIdProvider, IWebView2Service webView2Service, IMeldaRixClientConfigurationFactory sfClientConfigFactory, IReadOnlyFlagRegistry<string> flagRegistry)
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.gpoService = gpoService;
            this.messenger = messenger;
            this.environmentHelper = environmentHelper;
            this.deviceIdProvider = deviceIdProvider;
            this.webView2Service = webView2Service;
            this.sfClientConfigFactory = sfClientConfigFactory;
            this.flagRegistry = flagRegistry;
        }

        public BasePage Get()
        {
            // The flag is evaluated per call rather than cached in the factory.
            bool useOIDC = flagRegistry.Get<FeatureFlag<bool>>("sfwin_use_oidc").Execute();
            // The logger is not injected, so ServiceLocator.Current must be set up before Get is
            // called.
            var logger = ServiceLocator.Current.GetInstance<ILogger>();
            logger.Info($"Using LoginView with WebView2, whether use OIDC to get token -- {useOIDC}");
            if (!useOIDC)
            {
                return new LoginViewWebView2(this.config, this.oAuthService, this.messenger, this.gpoService, this.environmentHelper,
                    this.deviceIdProvider, this.webView2Service, logger, this.sfClientConfigFactory, flagRegistry);
            }
            else
            {
                // This constructor takes the messenger before the OAuth service and has no device
                // id provider, so argument order differs from the other branch.
                return new OIDCLoginViewWebView2(this.config, this.messenger, this.oAuthService, this.gpoService,
                    this.environmentHelper, this.webView2Service, logger, this.sfClientConfigFactory, flagRegistry);
            }            
        }
    }
}
