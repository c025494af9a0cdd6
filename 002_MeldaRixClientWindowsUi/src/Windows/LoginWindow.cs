/*
 * Runs the sign-in screen and switches it between three visual states: end-of-life, online (a
 * login view from loginViewFactory shown in LoginFrame) or offline. ShowWebPop picks the state
 * when the window is built, whenever the connection changes, and after a retryable failed session.
 * While a modal dialog covers the window, the online switch is put off and tried again when a
 * dialog is removed. The two Login overloads and the Closing handler all send
 * FinishWebPopAuthMessage, so whoever waits on the login is released whether the user signs in or
 * closes the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Views;
using OIDCWebPopAuth = MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	public partial class LoginWindow : BaseWindow, IPrimaryWindow
    {
		private readonly ILoginService loginService;
		private readonly IConnectionService connectionService;
		private readonly IMessenger messenger;
		private readonly ILogger logger;
		private readonly IUIDispatcherService uiDispatcherService;
		private readonly ILoginViewFactory loginViewFactory;
		private readonly IEndOfLifeClientService endOfLifeClientService;
		/// <summary>
		/// Set when the online state was requested while a dialog was visible; RemoveDialog checks
		/// it to try ShowWebPop again.
		/// </summary>
		private bool showWebPopNext;
		/// <summary>
		/// Number of distinct dialogs added through ShowDialog; GoToOnlineState only navigates when
		/// this is zero.
		/// </summary>
		private int visibleDialogs;
		/// <summary>
		/// True once a Login overload has sent a result, so Closing does not also send an empty
		/// message.
		/// </summary>
		private bool webPopLoginFinished;

		public LoginWindow(AppConfig config, ILoginService loginService, IConnectionService connectionService,
			IMessenger messenger, IUIDispatcherService uiDispatcherService, ILogger logger, ILoginViewFactory loginViewFactory,
			IEndOfLifeClientService endOfLifeClientService)
		{
			Name = "LoginWindow";
			Title = config.AppName;
			Closing += LoginWindow_Closing;
			Loaded += LoginWindow_Loaded;

			InitializeComponent();
			this.loginService = loginService;
			this.connectionService = connectionService;
			this.messenger = messenger;
			this.uiDispatcherService = uiDispatcherService;
			this.logger = logger;
			this.loginViewFactory = loginViewFactory;
			this.endOfLifeClientService = endOfLifeClientService;

			// Picks the first state before the ConnectionChanged handler is attached below.
			ShowWebPop();

			this.connectionService.ConnectionChanged -= ConnectionChanged;
			this.connectionService.ConnectionChanged += ConnectionChanged;
		}

		public void Login(OAuthAuthorizationCode authorizationCode)
		{
			// Leaves the web view state on the UI thread, since Login may be called from another
			// thread.
			uiDispatcherService.CheckBeginInvokeOnUI(() => VisualStateManager.GoToElementState(LayoutRoot, Normal.Name, true));

			webPopLoginFinished = true;

			// Only one payload slot is filled: the OAuth code here, the OIDC parameters in the
			// other overload.
			messenger.Send(new FinishWebPopAuthMessage(authorizationCode, null));
		}

		public void Login(MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth.OIDCAuthCodeParameters authCodeParameters)
		{
			uiDispatcherService.CheckBeginInvokeOnUI(() => VisualStateManager.GoToElementState(LayoutRoot, Normal.Name, true));

			webPopLoginFinished = true;

			messenger.Send(new FinishWebPopAuthMessage(null, authCodeParameters));
		}

		public override void ShowDialog(ModalDialog dialog)
		{
			// A dialog is counted only on its first add, so showing an already visible dialog
			// again leaves visibleDialogs unchanged.
			if (!LayoutRoot.Children.Contains(dialog))
				visibleDialogs++;
			dialog.DialogWidth = 330;
			// Removing and then adding moves a dialog that is already present to the end of
			// Children, so it is drawn on top.
			LayoutRoot.Children.Remove(dialog);
			LayoutRoot.Children.Add(dialog);
			LoginFrame.Visibility = Visibility.Hidden;
		}

		public override void RemoveDialog(ModalDialog dialog)
		{
			LayoutRoot.Children.Remove(dialog);
			LoginFrame.Visibility = Visibility.Visible;
			--visibleDialogs;

			// Tries the deferred online switch again; if other dialogs are still open,
			// GoToOnlineState just sets showWebPopNext again.
			if (showWebPopNext)
			{
                try
                {
                    ShowWebPop();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unhandled login exception");
                }
            }
		}

		protected override Grid BaseLayoutRoot => LayoutRoot;

		protected override AnalyticsPage Page => AnalyticsPage.Login;

		private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Subscribes at load and unsubscribes in Closing; removing first means a second Loaded
			// event cannot subscribe twice.
			loginService.CreateSessionFinished -= CreateSessionFinished;
			loginService.CreateSessionFinished += CreateSessionFinished;

			Activate();
			// Setting Topmost on and then off brings the window to the front without keeping it
			// above other windows.
			Topmost = true;  // important
			Topmost = false; // important
			Focus();
		}

		private void CreateSessionFinished(object sender, CreateSessionFinishedEventArgs eventArgs)
		{
			if (!eventArgs.IsSessionCreated &&
				eventArgs.ShouldRetry)
			{
				// The login page asks again, so closing the window from here on must release the
				// waiting login once more.
				webPopLoginFinished = false;
				ShowWebPop();
			}
			else
			{
				// Success, or a failure that cannot be retried, closes the window; Closing sends
				// the empty message only if no Login call has already set webPopLoginFinished.
				uiDispatcherService.CheckBeginInvokeOnUI(Close);
			}
		}

		private void LoginWindow_Closing(object sender, CancelEventArgs e)
		{
			loginService.CreateSessionFinished -= CreateSessionFinished;

			//This happens after every window close. The window will be closed after the user logs in or if he closes it via the "X".
			//Either way, we need to unblock the end login auth.
			if (!webPopLoginFinished)
				messenger.Send(new FinishWebPopAuthMessage(null, null));

			connectionService.ConnectionChanged -= ConnectionChanged;
		}

		private void ConnectionChanged(object sender, ConnectionChangedEventArgs e)
		{
			ShowWebPop();
		}

        private void ShowWebPop()
        {
            // End-of-life wins over connectivity, so a client that is online but at end of life
            // still shows EndOfLife.
            if (endOfLifeClientService.IsClientEndOfLife)
            {
                GoToEndOfLifeState();
            }
            else if (connectionService.IsConnected())
            {
                GoToOnlineState();
            }
            else
            {
                GoToOfflineState();
            }
        }

		private void GoToOnlineState()
		{
			uiDispatcherService.CheckBeginInvokeOnUI(() =>
			{
				// The check runs inside the UI-thread callback, where ShowDialog and RemoveDialog
				// also change visibleDialogs.
				if (visibleDialogs == 0)
				{
					VisualStateManager.GoToElementState(LayoutRoot, WebPop.Name, true);

					// Each time the online state is entered, a new view from the factory is
					// navigated to.
					LoginFrame.Navigate(loginViewFactory.Get());

					showWebPopNext = false;
				}
				else
				{
					showWebPopNext = true;
				}
            });
		}

		private void GoToOfflineState()
		{
			uiDispatcherService.CheckBeginInvokeOnUI(() => VisualStateManager.GoToElementState(LayoutRoot, NoOffline.Name, true));
		}

		private void GoToEndOfLifeState()
		{
			uiDispatcherService.CheckBeginInvokeOnUI(() => VisualStateManager.GoToElementState(LayoutRoot, EndOfLife.Name, true));
		}
	}
}
