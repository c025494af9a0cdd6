/*
 * Runs the OIDC sign-in in the user's default browser and receives the authorization code through
 * a local HttpListener on the redirect URI. The login button loads the auth parameters and calls
 * NavigateToLoginPage. That method starts the listener, opens the auth-code URL through the shell
 * and awaits one request. It then checks the request's state against the expected state, redirects
 * that browser tab to a fixed page and passes the code to the base class. Any failure goes through
 * CleanUpForException, which stops the listener and re-enables the button for another try, and
 * unloading the view also stops the listener.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public partial class OIDCLoginViewWithSystemBrowser : OIDCLoginViewBase
    {
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IGpoService gpoService;
        /// <summary>
        /// The listener and context exist only between a successful start and StopListener, which
        /// sets both back to null.
        /// </summary>
        private HttpListener listener;
        private HttpListenerContext context;

        private static readonly string LogTag = "[OIDCLoginViewWithSystemBrowser]";
        /// <summary>
        /// The page the browser tab is redirected to once the request has been received.
        /// </summary>
        private const string SuccessPageUrl = "https://auth.example/close-tab";

        public OIDCLoginViewWithSystemBrowser(AppConfig config, IOAuthService oAuthService, IMessenger messenger, IGpoService gpoService, IEnvironmentHelper environmentHelper, ILogger loggingService) : base(null, environmentHelper, loggingService, messenger) //base (not loggedout) so all validations are done for accounts
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.gpoService = gpoService;
            InitializeComponent();

            Unloaded += LoginView_Unloaded;
        }

        private void LoginView_Unloaded(object sender, RoutedEventArgs e)
        {
            loggingService.Info(LogTag + " OIDC system browser sign in window is closed");

            Unloaded -= LoginView_Unloaded;

            StopListener();
        }

        private async Task NavigateToLoginPage()
        {
            try
            {
                var account = gpoService.Account;

                if (account.HasValue)
                {
                    oidcAuthClient.AuthParameters.Subdomain = account.Value.Subdomain;
                }

                // Up to 10 attempts. The first uses Globals.AuthenticationPort and later ones pass
                // a null port to GetRedirectUri. A failed attempt closes its listener and sets it
                // to null, so after 10 failures the check below sees null.
                var retryCount = 0;
                while (retryCount < 10)
                {
                    try
                    {
                        listener = new HttpListener();
                        // completeUrl must be the address actually registered with the listener,
                        // because GetAuthCodeUri builds the auth-code URL from it.
                        completeUrl = InitializeHttpListener((retryCount == 0 ? Globals.AuthenticationPort : (int?)null));
                        listener.Start();
                        break;
                    }
                    catch (Exception ex)
                    {
                        loggingService.Error(ex, LogTag + " start listening port with exception, will restart again");
                        listener?.Close();
                        listener = null;
                        retryCount++;
                    }
                }

                if (listener == null || !listener.IsListening)
                {
                    loggingService.Error(LogTag + " can't start listener");
                    CleanUpForException();
                    return;
                }

                var url = oidcAuthClient.GetAuthCodeUri(completeUrl);
                if (String.IsNullOrEmpty(url))
                {
                    loggingService.Error(LogTag + " start url is not valid");
                    CleanUpForException();
                    return;
                }

                // UseShellExecute lets the shell open the URL in the default browser instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

                // Only the first request that arrives under the listener prefix is handled.
                context = await listener.GetContextAsync();

                if (context == null)
                {
                    loggingService.Error(LogTag + " Get context from listener is null, complete url was " + completeUrl);
                    CleanUpForException();
                    return;
                }

                loggingService.Info(LogTag + " Get auth code request, complete url was " + completeUrl);

                var authCode = context.Request?.QueryString?.Get("code");
                var state = context.Request?.QueryString?.Get("state");
                // A missing or mismatched state rejects the request, and the code is never used.
                if (String.IsNullOrEmpty(state) || !oidcAuthClient.AuthParameters.ExpectedState.Equals(state))
                {
                    loggingService.Error(LogTag + " received invalid state during login");
                    CleanUpForException();
                    return;
                }

                // The redirect response is sent before StopListener closes the listener, so the
                // browser tab still gets its answer.
                TxtForWarningUser.Text = AppResources.Login_ProcessingAuthenticationDetails;
                SetRedirectUrl(context);
                StopListener();

                HandleOAuthResponse(authCode, LogTag);
                completeUrl = null;
            }
            catch (Exception ex)
            {
                loggingService.Error(ex, LogTag + " NavigateToLoginPage with exception, complete url was " + completeUrl);
                CleanUpForException();
            }
        }

        private void CleanUpForException()
        {
            StopListener();
            TxtForWarningUser.Text = AppResources.Login_LoginViaSystemBrowserException;
            BtnLogin.IsEnabled = true;
        }

        /// <summary>
        /// HttpListener prefixes must end with a slash. The address is returned without the slash
        /// because it is used as the redirect URI.
        /// </summary>
        private string InitializeHttpListener(int? port)
        {
            var completeAddress = oidcAuthClient.GetRedirectUri(port);
            listener.Prefixes.Add(completeAddress + "/");
            return completeAddress;
        }

        /// <summary>
        /// Safe to call repeatedly because of the null checks. An exception from Close is logged
        /// and not rethrown, so cleanup paths never throw.
        /// </summary>
        private void StopListener()
        {
            try
            {
                context = null;
                listener?.Close();
                listener = null;
            }
            catch (Exception e)
            {
                loggingService.Error(e, LogTag + " Stop Listener with exception");
            }
        }

        private void SetRedirectUrl(HttpListenerContext context)
        {
            // Disposing the response sends the redirect to the browser and closes the output.
            using (HttpListenerResponse response = context.Response)
            {
                response.Redirect(SuccessPageUrl);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the login window only if one is currently open.
            var loginWindow = WindowManager.GetExisting<LoginWindow>() as LoginWindow;
            loginWindow?.Close();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the flow runs. CleanUpForException turns it back on
            // after a failure.
            BtnLogin.IsEnabled = false;

            GetAuthParameters(config, oAuthService);
            if (string.IsNullOrEmpty(oidcAuthClient.AuthParameters?.ClientId))
            {
                return;
            }

            TxtForWarningUser.Text = AppResources.Login_LoginViaSystemBrowserWarning;

            await NavigateToLoginPage();
        }
    }
}
