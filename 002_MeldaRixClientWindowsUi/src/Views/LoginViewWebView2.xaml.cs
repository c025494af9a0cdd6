/*
 * Hosts the OAuth2 sign-in page in a WebView2 control and turns the redirect to the completion URL
 * into an authorization code for the login window. The constructor resolves the environment and
 * pushes its client id and secret into both the app config and the OAuth service. On Loaded the
 * browser core is created, and then NavigateToLoginPage builds the completion and authorization
 * URLs and subscribes the navigation handlers. Each navigation is checked through the
 * authentication helper that the latest NavigateToLoginPage call created, so that call must come
 * before any navigation event. When a browser process fails, the control may be swapped out and
 * the user asked whether to restart, which reruns initialization and navigation.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.Windows.Ui.WebView2;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Views
{
	public partial class LoginViewWebView2 : BasePage
	{
		/// <summary>
		/// The {0} slot takes the API control plane for local environments and the app control
		/// plane otherwise, as chosen in NavigateToLoginPage.
		/// </summary>
		private const string CompletionUriFormat = "https://secure.{0}/oauth/oauthcomplete.aspx";
		private const string DeviceId = "device_id";
		/// <summary>
		/// Passed to CoreWebView2Environment.CreateAsync on every InitializeWebView2 call,
		/// including restarts after a process failure.
		/// </summary>
		private readonly CoreWebView2EnvironmentOptions webView2EnvOptions = new CoreWebView2EnvironmentOptions("--disable-features=msSmartScreenProtection");
		/// <summary>
		/// Replaced by EnvironmentOptions_SelectionChanged; NavigateToLoginPage reads its Type and
		/// ApiControlPlane.
		/// </summary>
		private SFEnvironment environment;
		/// <summary>
		/// Starts as the environment's value, but NavigateToLoginPage overwrites it with the GPO
		/// account's control plane when an account exists. The result feeds both the completion URL
		/// and the authorization URL.
		/// </summary>
		private string appControlPlane;
		/// <summary>
		/// Recreated on each NavigateToLoginPage call with the current completion URL.
		/// IsCompletionUri dereferences it, so it must exist before any navigation handler fires.
		/// </summary>
		private OAuth2AuthenticationHelper authenticationHelper;
		private readonly AppConfig config;
		private readonly IOAuthService oAuthService;
		private readonly IMessenger messenger;
		private readonly IGpoService gpoService;
		private readonly IDeviceIdProvider deviceIdProvider;
		private readonly IWebView2Service webView2Service;
		private readonly ILogger loggingService;
		private readonly IMeldaRixClientConfigurationFactory sfClientConfigFactory;
		private static readonly string LogTag = "[LoginViewWebView2]";
		private readonly FeatureFlag<bool> modifyBrowserUserAgentFlag;
		/// <summary>
		/// Id and URI of the latest NavigationStarting event, read by Browser_NavigationCompleted
		/// to ignore completions of superseded navigations.
		/// </summary>
		private ulong lastNavigationId;
		private string lastNavigatingUri;

		public LoginViewWebView2(AppConfig config,
			IOAuthService oAuthService,
			IMessenger messenger,
			IGpoService gpoService,
			IEnvironmentHelper environmentHelper,
			IDeviceIdProvider deviceIdProvider,
			IWebView2Service webView2Service,
			ILogger loggingService,
			IMeldaRixClientConfigurationFactory sfClientConfigFactory,
			IReadOnlyFlagRegistry<string> flagRegistry) : base(null)
		{
			this.config = config;
			this.oAuthService = oAuthService;
			this.messenger = messenger;
			this.gpoService = gpoService;
			this.deviceIdProvider = deviceIdProvider;
			this.webView2Service = webView2Service;
			this.loggingService = loggingService;
			this.sfClientConfigFactory = sfClientConfigFactory;
			InitializeComponent();
			Loaded += LoginView_Loaded;
			Unloaded += LoginView_Unloaded;
			// Also sets the process-wide SFEnvironment.CurrentEnvironment, not only this page's
			// copy.
			var environment = environmentHelper.GetEnvironment();
			this.environment = SFEnvironment.GetEnvironmentByName(environment);
			SFEnvironment.CurrentEnvironment = this.environment;
			// The switcher appears only when the global flag is on; picking an item restarts
			// navigation with that environment's credentials.
			if (Globals.ShowEnvironmentSwitcher)
			{
				EnvironmentOptions.ItemsSource = SFEnvironment.Environments;
				EnvironmentOptions.SelectedIndex = GetSelectedIndexForEnvironment(this.environment);
				EnvironmentOptions.SelectionChanged += EnvironmentOptions_SelectionChanged;
				EnvironmentOptions.Visibility = Visibility.Visible;
			}

			var oAuthClientId = OAuthHelper.GetOAuthClientId(this.environment.Type);
			var oAuthClientSecret = OAuthHelper.GetOAuthClientSecret(this.environment.Type);

			// set client id and client secret on the client config
			this.config.OAuthClientId = oAuthClientId;
			this.config.OAuthClientSecret = oAuthClientSecret;

			// set client id and client secret on the auth helper
			this.oAuthService.ClientId = oAuthClientId;
			this.oAuthService.ClientSecret = oAuthClientSecret;

			appControlPlane = this.environment.AppControlPlane;
			modifyBrowserUserAgentFlag = flagRegistry.Get<FeatureFlag<bool>>("modify-browser-user-agent");
		}

		protected override AnalyticsPage Page => AnalyticsPage.Login;

		/// <summary>
		/// Linear search by Type. An environment missing from the list falls back to index 0, the
		/// first entry.
		/// </summary>
		private int GetSelectedIndexForEnvironment(SFEnvironment environment)
		{
			for (int i = 0; i < SFEnvironment.Environments.Count; i++)
			{
				if (SFEnvironment.Environments[i].Type == environment.Type)
					return i;
			}

			return 0;
		}

		private async void LoginView_Loaded(object sender, RoutedEventArgs args)
		{
			// With either value empty, the browser is never created and no navigation happens.
			if (string.IsNullOrEmpty(config.OAuthClientId) || string.IsNullOrEmpty(config.OAuthClientSecret))
			{
				MessageBox.Show("You must provide oauthClientId and oauthClientSecret");
				return;
			}

			// The core must exist before NavigateToLoginPage sets Source, because
			// InitializeWebView2 hooks failure and certificate handling onto it.
			await InitializeWebView2();

			NavigateToLoginPage();
		}

		/// <summary>
		/// Detaches every handler this class attaches and disposes the control. It then unhooks the
		/// page's own Loaded and Unloaded so that Loaded cannot run initialization again.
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
				Browser.NavigationCompleted -= Browser_NavigationCompleted;
				Browser.Dispose();
			}
			Loaded -= LoginView_Loaded;
			Unloaded -= LoginView_Unloaded;
		}

		private async Task InitializeWebView2()
		{
			string persistentDataPath = webView2Service.DataPath;
			// Browser data goes under the service's DataPath; a null browser folder lets
			// CreateAsync use the installed WebView2 runtime.
			var webView2Env = await CoreWebView2Environment.CreateAsync(null, persistentDataPath, webView2EnvOptions);
			await Browser.EnsureCoreWebView2Async(webView2Env);
			Browser.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
			Browser.DisableUserInput();

			// Use smart card certificates for authentication
			Browser.CoreWebView2.ClientCertificateRequested += CoreWebView2_ClientCertificateRequested;
			// Only while the feature flag is on does the browser send the client configuration's
			// user agent instead of the WebView2 default.
			if (modifyBrowserUserAgentFlag.Execute())
			{
				Browser.CoreWebView2.Settings.UserAgent = sfClientConfigFactory.GetConfiguration().UserAgent;
			}
		}

		/// <summary>
		/// Puts a fresh, uninitialized WebView2 into ContentGrid. It has no core and no handlers
		/// until ExcuteOkCommond reruns InitializeWebView2 and NavigateToLoginPage.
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
		/// Unhooks all four handlers before disposing, so the discarded control can no longer call
		/// into this page.
		/// </summary>
		private void ReleaseOldBrowser(Microsoft.Web.WebView2.Wpf.WebView2 ori)
		{
			if (ori != null)
			{
				ori.NavigationStarting -= Browser_NavigationStarting;
				ori.NavigationCompleted -= Browser_NavigationCompleted;
				if (ori.CoreWebView2 != null)
				{
					ori.CoreWebView2.ClientCertificateRequested -= CoreWebView2_ClientCertificateRequested;
					ori.CoreWebView2.ProcessFailed -= CoreWebView2_ProcessFailed;
				}

				ori.Dispose();
			}
		}

		private void QueryUserToRestartLogin(CoreWebView2ProcessFailedKind kind)
		{
			// Any kind other than the two exit kinds, for example RenderProcessUnresponsive, gets
			// the stopped-responding text.
			var message = kind switch
			{
				CoreWebView2ProcessFailedKind.BrowserProcessExited => AppResources.WebView2BrowserProcessExited,
				CoreWebView2ProcessFailedKind.RenderProcessExited => AppResources.WebView2RenderProcessExited,
				_ => AppResources.WebView2RenderProcessStoppedResponding
			};
			var title = AppResources.WebView2ErrorTitle;
			// Only Ok has a command, and it restarts the flow; Cancel just closes the dialog and
			// leaves the replacement browser empty.
			var messageWindow = new Windows.MessageWindow(message)
			{
				TitleText = title,
				HasOkButton = true,
				HasCancelButton = true,
				OkCommandText = AppResources.SyncMigration_CancelConfirmation_Yes,
				CancelCommandText = AppResources.SyncMigration_CancelConfirmation_No,
				OkCommand = new GalaSoft.MvvmLight.Command.RelayCommand(ExcuteOkCommond)
			};
			messageWindow.ShowDialog();
		}

		/// <summary>
		/// Creates a new core on the current Browser, which is the replacement from
		/// RemoveControlFromVisualTree. It then re-navigates, and that navigation reattaches the
		/// navigation handlers.
		/// </summary>
		private async void ExcuteOkCommond()
		{
			await InitializeWebView2();
			NavigateToLoginPage();
		}

		private void CoreWebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
		{
			LogProcessFailedEventArgs(e);
			// Captured before the switch because RemoveControlFromVisualTree reassigns Browser.
			var oriBrowser = Browser;
			switch (e.ProcessFailedKind)
			{
				// Browser has exited unexpectedly.
				case CoreWebView2ProcessFailedKind.BrowserProcessExited:
					RemoveControlFromVisualTree();
					QueryUserToRestartLogin(e.ProcessFailedKind);
					break;
				// The render process stopped responding;
				// kill the broken process by releasing all the resources.
				case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
					RemoveControlFromVisualTree();
					ReleaseOldBrowser(oriBrowser);
					QueryUserToRestartLogin(e.ProcessFailedKind);
					break;
				// Other kinds, such as a render process exit, keep the same control and reload the
				// current page.
				default:
					Browser.Reload();
					break;
			}
		}

		private void CoreWebView2_ClientCertificateRequested(object sender, CoreWebView2ClientCertificateRequestedEventArgs e)
		{
			// only auto-select if there is exactly 1 matching certificate
			var mutuallyTrustedCertificates = e.MutuallyTrustedCertificates;
			// With zero or several candidates the event stays unhandled, so WebView2 applies its
			// default handling.
			if (mutuallyTrustedCertificates.Count() == 1)
			{
				e.SelectedCertificate = mutuallyTrustedCertificates[0];
				e.Handled = true;
			}
		}

		private void NavigateToLoginPage()
		{
			// Example: with no GPO account the subdomain becomes "secure", which is then left out
			// of the parameters. An account with subdomain "team1" sends subdomain=team1 and also
			// replaces appControlPlane.
			string subdomain = null;
			var account = gpoService.Account;
			if (account != null)
			{
				subdomain = account.Value.Subdomain;
				appControlPlane = account.Value.AppControlPlane;
			}

			if (string.IsNullOrEmpty(subdomain))
			{
				subdomain = "secure";
			}

			// Build redirect uri for oAuth login.
			var completionUrl = new Uri(string.Format(CompletionUriFormat,
				environment.Type == SFEnvironmentType.Local
					? environment.ApiControlPlane
					: appControlPlane));
			// Every later navigation is compared against this exact completion URL, so the helper
			// is rebuilt on each call after the environment or control plane may have changed.
			authenticationHelper = new OAuth2AuthenticationHelper(completionUrl);

			var additionalParameters = new Dictionary<string, string>
			{
				{"theme", "workspace"},
				{"requirev3", "true"},
			};

			// The subdomain is URL-escaped before being added; the default placeholder "secure" is
			// never sent.
			if (!string.IsNullOrEmpty(subdomain) && subdomain != "secure")
				additionalParameters.Add("subdomain", Uri.EscapeDataString(subdomain));
			additionalParameters.Add("autoredirect", "true");
			additionalParameters.Add("device_id_supported", "true");
			// A device id is sent only when one is known; a device id returned with the code is
			// stored in HandleOAuthResponse.
			var deviceId = deviceIdProvider.DeviceId;
			if (!string.IsNullOrWhiteSpace(deviceId))
			{
				additionalParameters.Add(DeviceId, deviceId);
			}

			var authorizationUrl = oAuthService.GetAuthorizationUrl(
				appControlPlane,
				"code",
				oAuthService.ClientId,
				completionUrl.ToString(),
				string.Empty,
				additionalParameters,
				subdomain);

			// Removing before adding keeps exactly one subscription per event, even though this
			// method runs again on environment switches and restarts.
			Browser.NavigationStarting -= Browser_NavigationStarting;
			Browser.NavigationStarting += Browser_NavigationStarting;
			Browser.NavigationCompleted -= Browser_NavigationCompleted;
			Browser.NavigationCompleted += Browser_NavigationCompleted;
			// Open oAuth login page.
			Browser.Source = new Uri(authorizationUrl);
		}

		private void Browser_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			IsCompletionUri(e.Uri);
		}

		private void Browser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
		{
			// Capture the most recent navigation so we can use it in `Browser_NavigationCompleted`
			lastNavigationId = e.NavigationId;
			lastNavigatingUri = e.Uri;

			// Don't proceed with the navigation if we receive the completion uri during NavigationStarting
			if (IsCompletionUri(new Uri(e.Uri)))
			{
				// Cancelling stops the browser from loading the completion page itself once the
				// code has been taken from its URI.
				e.Cancel = true;
			}
		}

		private void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			// This prevents us from inspecting our Uri during interim navigations (typically HTTP redirects to Azure endpoints)
			if (e.NavigationId == lastNavigationId)
			{
				// The completed args carry only an id, so the last URI that started under that id
				// is checked instead.
				IsCompletionUri(new Uri(lastNavigatingUri));
			}
		}

		#region controller
		/// <summary>
		/// Returns true, after handling the response, only when the helper recognizes the URI as
		/// the completion URL.
		/// </summary>
		private bool IsCompletionUri(Uri uri)
		{
			if (authenticationHelper.IsComplete(uri, out var response))
			{
				HandleOAuthResponse(response);
				return true;
			}
			return false;
		}

		private void HandleOAuthResponse(IOAuthResponse response)
		{
			// An OAuthError ends here with a message box; the browser stays where it is and
			// nothing reaches the login window.
			var error = response as OAuthError;
			if (error != null)
			{
				MessageBox.Show(error.ErrorDescription, "Authentication Failed");
				return;
			}
			// Any response that is not an error is treated as an authorization code; a device id
			// that comes with it replaces the stored one.
			var authCode = response as OAuthAuthorizationCode;
			if (!string.IsNullOrEmpty(authCode.DeviceId))
			{
				deviceIdProvider.DeviceId = authCode.DeviceId;
			}


			// The code goes to an open LoginWindow when one exists; otherwise an empty
			// FinishWebPopAuthMessage ends the web-pop flow without a code.
			var loginWindow = WindowManager.GetExisting<Windows.LoginWindow>() as Windows.LoginWindow;
			if (loginWindow != null)
			{
				loginWindow.Login(authCode);
			}
			else
			{
				//Fallback if we can't talk to filesLogin 
				messenger.Send(new FinishWebPopAuthMessage(null, null));
			}
		}
		#endregion
		#region SpecTest
		private void EnvironmentOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Falls back to the first environment when the selection is not an SFEnvironment, for
			// example when it is cleared.
			var env = EnvironmentOptions.SelectedItem as SFEnvironment ?? SFEnvironment.Environments.First();
			environment = env;
			var _oAuthClientId = OAuthHelper.GetOAuthClientId(env.Type);
			var _oAuthClientSecret = OAuthHelper.GetOAuthClientSecret(env.Type);
			oAuthService.ClientId = _oAuthClientId;
			oAuthService.ClientSecret = _oAuthClientSecret;
			appControlPlane = env.AppControlPlane;
			// Re-navigating rebuilds the completion URL and the authentication helper for the
			// newly chosen environment.
			NavigateToLoginPage();
		}
		#endregion

		private void LogProcessFailedEventArgs(CoreWebView2ProcessFailedEventArgs e)
		{
			loggingService.Info($"{LogTag} " +
					$"WebView2 process failed: " +
					$"Reason: {e.Reason} " +
					$"Exit code: {e.ExitCode} " +
					$"ProcessFailedKind: {e.ProcessFailedKind} " +
					$"Process description: {e.ProcessDescription}");
			// Frame details are logged only when the failed process reports at least one frame,
			// with one tab-prefixed line per frame.
			if (e.FrameInfosForFailedProcess?.Any() == true)
			{
				System.Text.StringBuilder builder = new System.Text.StringBuilder("FrameInfos");
				foreach (var frameInfo in e.FrameInfosForFailedProcess)
				{
					builder.AppendFormat("\tName: {0}, Source: {1} ({2})", frameInfo.Name, frameInfo.Source, frameInfo.ToString());
					builder.AppendLine();
				}

				loggingService.Info($"{ LogTag} { builder }");
			}
		}
	}
}
