/*
 * Runs the OAuth2 sign-in for the client inside an embedded browser page. The constructor resolves
 * the current environment and its client credentials, and the Loaded handler then builds an
 * authorization URL and navigates to it. That URL reflects any group-policy account, the stored
 * device id and a completion URI. Each navigation is tested against that completion URI. Once it
 * is reached, an error response is shown in a message box, and an authorization code goes to an
 * open LoginWindow or, if there is none, triggers a finish message. When the environment switcher
 * is shown, picking an environment swaps the credentials and control plane and reloads the login
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Services;
using Microsoft.Web.WebView2.Core;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public partial class LoginViewWebBrowser : BasePage
    {

        private const string CompletionUriFormat = "https://secure.{0}/oauth/oauthcomplete.aspx";
        private const string DeviceId = "device_id";

        /// <summary>
        /// Starts as the environment resolved in the constructor and is replaced whenever the
        /// switcher selection changes.
        /// </summary>
        private SFEnvironment environment;
        /// <summary>
        /// Host used for both authorization and completion URIs; a group-policy account can
        /// overwrite it on each navigation.
        /// </summary>
        private string appControlPlane;

        /// <summary>
        /// Created anew on every call to NavigateToLoginPage, so it is null until the first
        /// navigation and always matches the latest completion URI.
        /// </summary>
        private OAuth2AuthenticationHelper authenticationHelper;

        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IMessenger messenger;
        private readonly IGpoService gpoService;
        private readonly IDeviceIdProvider deviceIdProvider;

        public LoginViewWebBrowser(AppConfig config, IOAuthService oAuthService, IMessenger messenger, IGpoService gpoService, IEnvironmentHelper environmentHelper, IDeviceIdProvider deviceIdProvider)
            : base(null)
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.messenger = messenger;
            this.gpoService = gpoService;
            this.deviceIdProvider = deviceIdProvider;

            InitializeComponent();
            this.Loaded += this.LoginView_Loaded;

            // Also published as the global current environment, so other code sees the same choice
            // as this page.
            var environmentName = environmentHelper.GetEnvironment();
            this.environment = SFEnvironment.GetEnvironmentByName(environmentName);
            SFEnvironment.CurrentEnvironment = this.environment;

            if (Globals.ShowEnvironmentSwitcher)
            {
                this.EnvironmentOptions.ItemsSource = SFEnvironment.Environments;
                this.EnvironmentOptions.SelectedIndex = GetSelectedIndexForEnvironment(this.environment);
                this.EnvironmentOptions.SelectionChanged += this.EnvironmentOptions_SelectionChanged;
                this.EnvironmentOptions.Visibility = Visibility.Visible;
            }

            // Credentials depend only on the environment type; they are copied into config because
            // the Loaded handler checks config before allowing navigation.
            var oauthClientId = OAuthHelper.GetOAuthClientId(this.environment.Type);
            var oauthClientSecret = OAuthHelper.GetOAuthClientSecret(this.environment.Type);
            config.OAuthClientId = oauthClientId;
            config.OAuthClientSecret = oauthClientSecret;
            oAuthService.ClientId = oauthClientId;
            oAuthService.ClientSecret = oauthClientSecret;

            appControlPlane = this.environment.AppControlPlane;
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.Login; }
        }

        private int GetSelectedIndexForEnvironment(SFEnvironment environment)
        {
            for (var i = 0; i < SFEnvironment.Environments.Count; i++)
            {
                if (SFEnvironment.Environments[i].Type == environment.Type) return i;
            }
            // An environment whose type is not in the list leaves the switcher on its first entry.
            return 0; // Default to first environment
        }

        private void LoginView_Loaded(object sender, RoutedEventArgs args)
        {
            // With either credential empty, only the message is shown and no navigation is
            // started.
            if (string.IsNullOrEmpty(this.config.OAuthClientId) || string.IsNullOrEmpty(this.config.OAuthClientSecret))
            {
                MessageBox.Show("You must provide oauthClientId and oauthClientSecret");
            }
            else
            {
                this.NavigateToLoginPage();
            }
        }

        private void NavigateToLoginPage()
        {
            // A group-policy account overrides both the subdomain and the control plane; without
            // one, or with an empty subdomain, the subdomain falls back to "secure".
            string subdomain = null;
            var gpoAccount = this.gpoService.Account;
            if (gpoAccount != null)
            {
                subdomain = gpoAccount.Value.Subdomain;
                this.appControlPlane = gpoAccount.Value.AppControlPlane;
            }
            if (string.IsNullOrEmpty(subdomain))
            {
                subdomain = "secure";
            }

            var completionUri = new Uri(string.Format(CompletionUriFormat, this.environment.Type == SFEnvironmentType.Local ? this.environment.ApiControlPlane : this.appControlPlane));
            this.authenticationHelper = new OAuth2AuthenticationHelper(completionUri);

            var additionalParameters = new Dictionary<string, string>
            {
                {"theme", "workspace"},
                {"requirev3", "true"}
            };

            // The default "secure" subdomain is never sent as a parameter; only a custom one is
            // added, escaped.
            if (!string.IsNullOrEmpty(subdomain) && (subdomain != "secure"))
            {
                additionalParameters.Add("subdomain", Uri.EscapeDataString(subdomain));
            }
            additionalParameters.Add("autoredirect", "true");
            additionalParameters.Add("device_id_supported", "true");

            // The device id is sent only when one is already stored; a new id returned by the
            // server is saved in HandleOAuthResponse.
            var deviceId = this.deviceIdProvider.DeviceId;
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                additionalParameters.Add(DeviceId, deviceId);
            }

            // Requests the authorization-code response type with an empty state value, returning
            // to the completion URI built above.
            var loginFormUrl = this.oAuthService.GetAuthorizationUrl(this.appControlPlane, "code",
                this.oAuthService.ClientId, completionUri.ToString(), string.Empty, additionalParameters, subdomain);

            // Removing before adding keeps one subscription per handler even though environment
            // switches call this method again.
            this.Browser.Navigating -= Browser_Navigating;
            this.Browser.Navigating += Browser_Navigating;

            this.Browser.Navigated -= Browser_Navigated;
            this.Browser.Navigated += Browser_Navigated;

            this.Browser.Navigate(new Uri(loginFormUrl));
        }

        private void Browser_Navigated(object sender, NavigationEventArgs e)
        {
            this.IsCompletionUri(e.Uri);
        }

        private void Browser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (this.IsCompletionUri(e.Uri))
            {
                // Cancelling stops the browser from loading the completion page once its response
                // has been handled.
                e.Cancel = true;
            }
        }

        private bool IsCompletionUri(Uri uri)
        {
            IOAuthResponse response;
            if (this.authenticationHelper.IsComplete(uri, out response))
            {
                HandleOAuthResponse(response);
                return true;
            }
            else
            {
                return false;
            }
        }

        private void HandleOAuthResponse(IOAuthResponse response)
        {
            // An error response ends handling after the message box, so no login or message is
            // sent.
            var error = response as OAuthError;
            if (error != null)
            {
                MessageBox.Show(error.ErrorDescription, "Authentication Failed");
                return;
            }
            var login = response as OAuthAuthorizationCode;
            if (!string.IsNullOrEmpty(login.DeviceId))
            {
                this.deviceIdProvider.DeviceId = login.DeviceId;
            }
            // An open LoginWindow takes the authorization code directly; otherwise a finish
            // message carrying null code and null parameters is sent through the messenger.
            var loginWindow = WindowManager.GetExisting<LoginWindow>() as LoginWindow;
            if (loginWindow != null)
            {
                loginWindow.Login(login);
            }
            else
            {
                this.messenger.Send(new FinishWebPopAuthMessage((OAuthAuthorizationCode)null, (MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth.OIDCAuthCodeParameters)null));
            }
        }

        private void EnvironmentOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Falls back to the first known environment when the selection is not an
            // SFEnvironment, for example when it is cleared.
            var selectedEnv = this.EnvironmentOptions.SelectedItem as SFEnvironment
                              ?? SFEnvironment.Environments.First();

            this.environment = selectedEnv;
            string oauthClientIdSelection = OAuthHelper.GetOAuthClientId(selectedEnv.Type);
            string oauthClientSecretSelection = OAuthHelper.GetOAuthClientSecret(selectedEnv.Type);

            this.oAuthService.ClientId = oauthClientIdSelection;
            this.oAuthService.ClientSecret = oauthClientSecretSelection;
            this.appControlPlane = selectedEnv.AppControlPlane;

            // Rebuilding the login page applies the new environment's credentials and control
            // plane at once.
            this.NavigateToLoginPage();
        }
    }
}
