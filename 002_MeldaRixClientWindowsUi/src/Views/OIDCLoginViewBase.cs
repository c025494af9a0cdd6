/*
 * Shared base for OIDC login pages: it resolves the environment at construction, fills client ids
 * from the OIDC client, matches navigations against a redirect URL and forwards the resulting code
 * to the login window. A derived page must call GetAuthParameters before it relies on the client
 * id, and must set completeUrl before it checks navigations.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Windows;
using GalaSoft.MvvmLight.Messaging;
using System;

namespace MeldaRix.Client.Windows.Ui.Views
{
	public class OIDCLoginViewBase : BasePage
	{
		protected readonly IOIDCAuthClient oidcAuthClient;
		protected readonly ILogger loggingService;
		protected readonly IMessenger messenger;
		protected SFEnvironment environment;
		/// <summary>
		/// Prefix of the redirect URL. This class never assigns it, and StartsWith throws on null,
		/// so a derived page must set it before IsBrowserNavigatingToRedirectUri runs.
		/// </summary>
		protected string completeUrl;

		public OIDCLoginViewBase(NavigationContext context, IEnvironmentHelper environmentHelper, ILogger loggingService, IMessenger messenger) : base(context)
		{
			oidcAuthClient = ServiceLocator.Current.GetInstance<IOIDCAuthClient>();
			this.loggingService = loggingService;
			this.messenger = messenger;

			#region spec test
			var environment = environmentHelper.GetEnvironment();
			this.environment = SFEnvironment.GetEnvironmentByName(environment);
			SFEnvironment.CurrentEnvironment = this.environment;
			#endregion
		}

		protected override AnalyticsPage Page => AnalyticsPage.Login;

		/// <summary>
		/// If the OIDC client has no AuthParameters after initialization, both targets receive
		/// null.
		/// </summary>
		protected void GetAuthParameters(Core.AppConfig config, IOAuthService oAuthService)
		{
			// sso
			oidcAuthClient.InitAuthParameters(environment);

			// set client id on the client config
			config.OAuthClientId = oidcAuthClient.AuthParameters?.ClientId;

			// set client id on the auth helper
			oAuthService.ClientId = oidcAuthClient.AuthParameters?.ClientId;
		}

		/// <summary>
		/// An empty code is only logged, which leaves the user on the page. Otherwise the code is
		/// wrapped for LoginWindow, or an empty finish message is sent when no window is open.
		/// </summary>
		protected void HandleOAuthResponse(string authCode, string logTag)
		{
			// redirect to files login
			if (string.IsNullOrEmpty(authCode))
			{
				loggingService.Error($"{logTag} auth code is not valid");
				return;
			}

			var loginWindow = WindowManager.GetExisting<LoginWindow>() as LoginWindow;
			var param = new OIDCAuthCodeParameters(authCode);
			if (loginWindow != null)
			{
				loginWindow.Login(param);
			}
			else
			{
				loggingService.Info($"{logTag} login failed, no LoginWindow");
				messenger.Send(new FinishWebPopAuthMessage(null, null));
			}
		}

		protected bool IsBrowserNavigatingToRedirectUri(Uri uri)
		{
			// A culture-sensitive prefix match, so a redirect carrying a query, for example
			// completeUrl followed by "?code=x", still matches.
			return uri.AbsoluteUri.StartsWith(completeUrl);
		}

		/// <summary>
		/// The same lookup as in the WebView2 page: the first index whose Type matches, or 0.
		/// </summary>
		protected int GetSelectedIndexForEnvironment(SFEnvironment environment)
		{
			for (var i = 0; i < SFEnvironment.Environments.Count; i++)
			{
				if (SFEnvironment.Environments[i].Type == environment.Type)
					return i;
			}

			return 0;
		}
	}
}
