/*
 * Hosts the OIDC sign-in page inside an embedded WebView2 control and takes the authorization code
 * from the navigation to the redirect URI, cancelling that navigation before the redirect target
 * loads. On Loaded, if the auth parameters have a client id, InitializeWebView2 creates the
 * browser environment and attaches the failure and certificate handlers, and then
 * NavigateToLoginPage opens the auth-code URL. Browser_NavigationStarting passes the code to the
 * base class through HandleOAuthResponse. A process failure either reloads the page or swaps in a
 * fresh control and asks the user whether to restart. The optional environment switcher rebuilds
 * the auth parameters and restarts the flow, and Unloaded detaches the handlers and disposes the
 * control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Web.WebView2.Core;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.WebView2;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Views
{
    public partial class OIDCLoginViewWebView2 : OIDCLoginViewBase
    {
        private readonly AppConfig config;
        private readonly IOAuthService oAuthService;
        private readonly IGpoService gpoService;
        private readonly IWebView2Service webView2Service;
        private readonly IMeldaRixClientConfigurationFactory sfClientConfigFactory;
        private readonly FeatureFlag<bool> modifyBrowserUserAgentFlag;

        private static readonly string LogTag = "[OIDCLoginViewWebView2]";

        #region WebView2 Options

        /// <summary>
        /// Shared by every CreateAsync call from this view, including the restart after a failure.
        /// The first argument is extra command-line text for the browser processes, and the true
        /// value allows single sign-on with the operating system's primary account.
        /// </summary>
        private readonly CoreWebView2EnvironmentOptions webView2EnvOptions = new CoreWebView2EnvironmentOptions(
            "--disable-features=msSmartScreenProtection",
            null,
            null,
            true,
            null);
        #endregion WebView2 Options

        #region Constructor

        /// <summary>
        /// Fields are assigned before anything below uses them. The auth parameters are built here
        /// so that LoginView_Loaded can check the client id.
        /// </summary>
        public OIDCLoginViewWebView2(AppConfig config, IMessenger messenger, IOAuthService oAuthService,
        IGpoService gpoService, IEnvironmentHelper environmentHelper, IWebView2Service webView2Service,
        ILogger loggingService, IMeldaRixClientConfigurationFactory sfClientConfigFactory,
        IReadOnlyFlagRegistry<string> flagRegistry) : base(null, environmentHelper, loggingService, messenger) //base (not loggedout) so all validations are done for accounts
        {
            this.config = config;
            this.oAuthService = oAuthService;
            this.gpoService = gpoService;
            this.webView2Service = webView2Service;
            this.sfClientConfigFactory = sfClientConfigFactory;
            InitializeComponent();

            Loaded += LoginView_Loaded;
            Unloaded += LoginView_Unloaded;

            // SelectedIndex is set before SelectionChanged is subscribed, so the initial selection
            // does not run NavigateToLoginPage. That call would fail at this point because the
            // browser has no CoreWebView2 yet.
            if (Globals.ShowEnvironmentSwitcher)
            {
                EnvironmentOptions.ItemsSource = SFEnvironment.Environments;
                EnvironmentOptions.SelectedIndex = GetSelectedIndexForEnvironment(this.environment);
                EnvironmentOptions.SelectionChanged += EnvironmentOptions_SelectionChanged;
                EnvironmentOptions.Visibility = Visibility.Visible;
            }

            // Fills oidcAuthClient.AuthParameters for the current environment; LoginView_Loaded
            // and NavigateToLoginPage both read them.
            GetAuthParameters(this.config, this.oAuthService);

            // Only the flag object is kept here; its value is read through Execute each time
            // InitializeWebView2 runs.
            modifyBrowserUserAgentFlag = flagRegistry.Get<FeatureFlag<bool>>("modify-browser-user-agent");
        }

        #endregion Constructor

        /// <summary>
        /// Without a client id the view returns at once and the browser stays empty. Navigation has
        /// to wait for InitializeWebView2, because Browser.CoreWebView2 is null until
        /// EnsureCoreWebView2Async completes.
        /// </summary>
        private async void LoginView_Loaded(object sender, RoutedEventArgs args)
        {
            if (string.IsNullOrEmpty(oidcAuthClient.AuthParameters?.ClientId))
            {
                return;
            }

            await InitializeWebView2();

            NavigateToLoginPage();
        }

        /// <summary>
        /// Handlers are taken off CoreWebView2 only when it exists, since a control that was never
        /// initialized has none.
        /// </summary>
        private void LoginView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Browser != null)
            {
                if (Browser.CoreWebView2 != null)
                {
                    Browser.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                    Browser.CoreWebView2.ClientCertificateRequested -= CoreWebView2_ClientCertificateRequested;
                }
                Browser.NavigationStarting -= Browser_NavigationStarting;
                Browser.Dispose();
            }

            // The view also drops its own Loaded and Unloaded handlers, so a later Loaded does not
            // try to initialize the disposed control.
            Loaded -= LoginView_Loaded;
            Unloaded -= LoginView_Unloaded;
        }

        /// <summary>
        /// Also runs after a failure on the replacement control. Each call creates a new
        /// environment that uses the same user data folder.
        /// </summary>
        private async Task InitializeWebView2()
        {
            //For non-trusted sites such as the oauth endpoints provided, a UserDataFolder must be specified by the app
            //See: https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/userdatafolder?tabs=dotnetcsharp
            var dataPath = webView2Service.DataPath;

            //Creating a CoreWebView2Environment that will be be used by the WebView2 control that is created.
            var e = await CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: dataPath, options: webView2EnvOptions);
            // Binds the control to the environment; Browser.CoreWebView2 is available only after
            // this await.
            await Browser.EnsureCoreWebView2Async(e);

            // The handler is removed before it is added, so repeated initialization never attaches
            // it twice.
            Browser.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
            Browser.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;

            Browser.DisableUserInput();

            Browser.CoreWebView2.ClientCertificateRequested -= CoreWebView2_ClientCertificateRequested;
            Browser.CoreWebView2.ClientCertificateRequested += CoreWebView2_ClientCertificateRequested;

            // When the flag is on, the default user agent is replaced by the one from the client
            // configuration. When it is off, the WebView2 default stays in place.
            if (modifyBrowserUserAgentFlag.Execute())
            {
                Browser.CoreWebView2.Settings.UserAgent = sfClientConfigFactory.GetConfiguration().UserAgent;
            }
        }

        /// <summary>
        /// Puts a new, uninitialized WebView2 into the grid in place of the current one. It has no
        /// CoreWebView2 until InitializeWebView2 runs again and no NavigationStarting handler until
        /// NavigateToLoginPage runs.
        /// </summary>
        private void RemoveControlFromVisualTree()
        {
            if (ContentGrid.Children.Contains(Browser))
            {
                ContentGrid.Children.Remove(Browser);
            }

            Browser = new Microsoft.Web.WebView2.Wpf.WebView2();
            ContentGrid.Children.Add(Browser);
        }

        /// <summary>
        /// Takes a control that has already been replaced, detaches this view's handlers from it
        /// and disposes it. A null control is ignored.
        /// </summary>
        private void ReleaseOldBrowser(Microsoft.Web.WebView2.Wpf.WebView2 ori)
        {
            if (ori != null)
            {
                ori.NavigationStarting -= Browser_NavigationStarting;
                if (ori.CoreWebView2 != null)
                {
                    ori.CoreWebView2.ClientCertificateRequested -= CoreWebView2_ClientCertificateRequested;
                    ori.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
                }
                ori.Dispose();
            }
        }

        /// <summary>
        /// Maps the failure kind to a message text, and any kind other than the two exit kinds gets
        /// the unresponsive text. Only Ok has a command that restarts the flow. Cancel just closes
        /// the modal dialog and leaves the blank replacement control.
        /// </summary>
        private void QueryUserToRestartLogin(CoreWebView2ProcessFailedKind kind)
        {
            var failedReason =  kind == CoreWebView2ProcessFailedKind.BrowserProcessExited ? AppResources.WebView2BrowserProcessExited :
                kind == CoreWebView2ProcessFailedKind.RenderProcessExited ? AppResources.WebView2RenderProcessExited :
                AppResources.WebView2RenderProcessStoppedResponding;
            var messageText = failedReason;
            var titleText = AppResources.WebView2ErrorTitle;
            var closeWindow = new MessageWindow(messageText)
            {
                TitleText = titleText,
                HasOkButton = true,
                HasCancelButton = true,
                OkCommandText = AppResources.SyncMigration_CancelConfirmation_Yes,
                CancelCommandText = AppResources.SyncMigration_CancelConfirmation_No,
                OkCommand = new RelayCommand(ExcuteOkCommond)
            };
            closeWindow.ShowDialog();
        }

        /// <summary>
        /// Initializes the replacement control from RemoveControlFromVisualTree and then opens the
        /// login page in it again.
        /// </summary>
        private async void ExcuteOkCommond()
        {
            //reset WebView2
            await InitializeWebView2();

            NavigateToLoginPage();
        }

        /// <summary>
        /// The current control is captured before RemoveControlFromVisualTree reassigns Browser.
        /// This lets ReleaseOldBrowser dispose the failed control while the new one is already in
        /// the grid, before the modal query blocks.
        /// </summary>
        private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            LogProcessFailedEventArgs(e);

            var ori = Browser;

            switch (e.ProcessFailedKind)
            {
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                    RemoveControlFromVisualTree();
                    ReleaseOldBrowser(ori);
                    QueryUserToRestartLogin(e.ProcessFailedKind);
                    return;

                // After a renderer exits, the same browser process is still usable, so reloading
                // the existing control is enough.
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.FrameRenderProcessExited:
                    Browser.Reload();
                    return;

                default:
                    // utility process, GPU process or PPAPI process.
                    Browser.Reload();
                    return;
            }
        }

        /// <summary>
        /// A certificate is chosen automatically only when exactly one mutually trusted certificate
        /// exists. With zero or several, Handled stays false and WebView2 applies its default
        /// handling.
        /// </summary>
        private void CoreWebView2_ClientCertificateRequested(object sender, CoreWebView2ClientCertificateRequestedEventArgs e)
        {
            var certificates = e.MutuallyTrustedCertificates;
            if (certificates.Count() == 1)
            {
                e.SelectedCertificate = certificates[0];
                e.Handled = true;
            }
        }

        /// <summary>
        /// A GPO-configured account overrides the subdomain in the auth parameters. The redirect
        /// URI is built on the fixed Globals.AuthenticationPort and stored in completeUrl before
        /// the auth-code URL is derived from it.
        /// </summary>
        private void NavigateToLoginPage()
        {
            var account = gpoService.Account;

            if (account.HasValue)
            {
                oidcAuthClient.AuthParameters.Subdomain = account.Value.Subdomain;
            }

            // The handler is removed before it is added, because this runs again on every
            // environment change and restart.
            Browser.NavigationStarting -= Browser_NavigationStarting;
            Browser.NavigationStarting += Browser_NavigationStarting;
            completeUrl = oidcAuthClient.GetRedirectUri(Globals.AuthenticationPort);

            var url = oidcAuthClient.GetAuthCodeUri(completeUrl);
            // An empty start URL is only logged, and the browser stays on whatever page it had.
            if (string.IsNullOrEmpty(url))
            {
                loggingService.Error(LogTag + " start url is not valid");
                return;
            }

            // Requires an initialized CoreWebView2, which every caller reaches only after
            // InitializeWebView2 has run.
            Browser.CoreWebView2.Navigate(url);
        }

        private void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Runs for every navigation, but only a navigation that
            // IsBrowserNavigatingToRedirectUri accepts is cancelled and handled. Cancelling keeps
            // the redirect target from loading in the control.
            if (IsBrowserNavigatingToRedirectUri(new Uri(e.Uri)))
            {
                e.Cancel = true;
                var responseUrlString = new Uri(e.Uri).AbsoluteUri;
                var code = oidcAuthClient.GetCodeFromResponse(responseUrlString);
                HandleOAuthResponse(code, LogTag);
            }
        }

        private void EnvironmentOptions_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            //Fetch new SF environment from selector
            var environment = EnvironmentOptions.SelectedItem as SFEnvironment ?? SFEnvironment.Environments.First();

            this.environment = environment;
            // Auth parameters are rebuilt for the new environment before navigation, so the
            // auth-code URL uses that environment's settings.
            GetAuthParameters(config, oAuthService);

            //Start from login page
            NavigateToLoginPage();
        }

        /// <summary>
        /// Logs the failure details, then one line per affected frame when frame information is
        /// present.
        /// </summary>
        private void LogProcessFailedEventArgs(CoreWebView2ProcessFailedEventArgs e)
        {
            loggingService.Info($"{LogTag} WebView2 process failed: Reason: {e.Reason} Exit code: {e.ExitCode} ProcessFailedKind: {e.ProcessFailedKind} Process description: {e.ProcessDescription}");
            if (e.FrameInfosForFailedProcess?.Any() == true)
            {
                var detailedFrameInfos = new System.Text.StringBuilder("FrameInfos");
                foreach (var info in e.FrameInfosForFailedProcess)
                {
                    detailedFrameInfos.AppendFormat("\tName: {0}, Source: {1} ({2})", info.Name, info.Source, info.ToString());
                    detailedFrameInfos.AppendLine();
                }

                loggingService.Info($"{LogTag} {detailedFrameInfos}");
            }
        }
    }
}
