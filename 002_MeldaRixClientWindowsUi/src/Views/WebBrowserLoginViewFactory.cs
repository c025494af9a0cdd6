/*
 * Chooses which login page to create from the "sfwin_use_oidc" feature flag and passes each page
 * the dependencies this factory received in its constructor.
 */
using MeldaRix.Client.Services;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public class WebBrowserLoginViewFactory: ILoginViewFactory
    {
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IGpoService gpoService;
        private readonly IMessenger messenger;
        private readonly IEnvironmentHelper environmentHelper;
        private readonly IDeviceIdProvider deviceIdProvider;
        private readonly IReadOnlyFlagRegistry<string> flagRegistry;

        public WebBrowserLoginViewFactory(AppConfig config, IOAuthService oAuthService, IGpoService gpoService, IMessenger messenger, IEnvironmentHelper environmentHelper, IDeviceIdProvider deviceIdProvider, IReadOnlyFlagRegistry<string> flagRegistry)
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.gpoService = gpoService;
            this.messenger = messenger;
            this.environmentHelper = environmentHelper;
            this.deviceIdProvider = deviceIdProvider;
            this.flagRegistry = flagRegistry;
        }

        /// <summary>
        /// The flag is evaluated on every call. False creates LoginViewWebBrowser, and true creates
        /// OIDCLoginViewWithSystemBrowser. The logger comes from the service locator, is passed
        /// only to the OIDC view, and the log line records the flag value either way.
        /// </summary>
        public BasePage Get()
        {
            var hasOidcFeatureFlag = flagRegistry.Get<FeatureFlag<bool>>("sfwin_use_oidc").Execute();
            var logger = ServiceLocator.Current.GetInstance<ILogger>();
            logger.Info($"Using LoginView with SystemBrowser -- {hasOidcFeatureFlag}");

            if (!hasOidcFeatureFlag)
            {
                return new LoginViewWebBrowser(config, oAuthService, messenger, gpoService, environmentHelper, deviceIdProvider);
            }

            return new OIDCLoginViewWithSystemBrowser(config, oAuthService, messenger, gpoService, environmentHelper, logger);
        }
    }
}
