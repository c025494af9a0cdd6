/*
 * Turns messages broadcast on the shared messenger into desktop-side effects: tray notifications,
 * tray icon state, message windows, permission and details windows, browser and mail launches,
 * login windows, and an OAuth or OIDC token refresh after an authentication error. The constructor
 * only stores dependencies and subscribes to the hard-quota event. Message handling starts once
 * RegisterMessageListeners has been called. Most handlers pick a title and text from AppResources,
 * choosing singular or plural wording from a count, and send them back through the same messenger
 * as a ShowSystemTrayMessage. Window work is queued through CheckBeginInvokeOnUI. The AddPeople
 * and folder-permissions handlers share a check that allows one permission-editing window at a
 * time.
 */
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Credentials;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Diagnostics;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Messages;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using MeldaRix.Client.Windows.Cbfs.ENS;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.ConnectorAuth;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Views;
using MeldaRix.Client.Windows.Ui.Windows;
using AggregateMessage = MeldaRix.Client.Windows.Ui.Messages.AggregateMessage;
using ConnectorAuthMessage = MeldaRix.Client.Windows.Cbfs.Messages.ConnectorAuthMessage;
using OpenInWebMessage = MeldaRix.Client.ViewModels.Messages.OpenInWebMessage;
using SpaceFreedNotificationMessage = MeldaRix.Client.Windows.Cbfs.Messages.SpaceFreedNotificationMessage;
using StartWebPopAuthMessage = MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.StartWebPopAuthMessage;

namespace MeldaRix.Client.Windows.Ui.Services
{
    [ExcludeFromCodeCoverage]
    public class GlobalMessageListener
    {
        /// <summary>
        /// The Lazy-wrapped services are resolved only when their matching property below is first
        /// read, so a handler that never runs never builds them.
        /// </summary>
        private readonly Lazy<IConnectorAuthService> connectorAuthServiceLazy;
        private readonly Lazy<IUpdateService> updateServiceLazy;
        private readonly Lazy<ILoginService> loginServiceLazy;
        private readonly Lazy<IOAuthService> oAuthServiceLazy;
        private readonly Lazy<IEnsSubscriber> ensSubscriber;
        /// <summary>
        /// Lazy twin of uiDispatcherService; handlers queue UI work through this one, while the
        /// eager uiDispatcherService is only handed to LoginWindow.
        /// </summary>
        private readonly Lazy<IUIDispatcherService> dispatcherService;
        private readonly Lazy<IDesktopNativeBffClient> bffClientLazy;
        private readonly Lazy<IOIDCAuthClient> oidcClientLazy;
        private readonly Lazy<ICredentialsForSFClients> credentialsForSFClientsLazy;
        private readonly Lazy<ILoginViewFactory> loginViewFactoryLazy;
        private readonly Lazy<IReadOnlyFlagRegistry<string>> flagRegistryLazy;
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService uiDispatcherService;
        private readonly ILogger logger;
        private readonly IEndOfLifeClientService endOfLifeClientService;

        const string LogTag = nameof(GlobalMessageListener);
        private IConnectorAuthService ConnectorAuthService => connectorAuthServiceLazy.Value;
        private IUpdateService UpdateService => updateServiceLazy.Value;
        /// <summary>
        /// Unlike the Lazy-backed properties, these two read appService on every access, so they
        /// follow whatever client and connection service appService holds at that moment.
        /// </summary>
        private IMeldaRixClient MeldaRixClient => appService.MeldaRixClient;
        private IConnectionService ConnectionService => appService.ConnectionService;
        private ILoginService LoginService => loginServiceLazy.Value;
        private IOAuthService OAuthService => oAuthServiceLazy.Value;
        private IEnsSubscriber EnsSubscriber => ensSubscriber.Value;
        private IUIDispatcherService DispatcherService => dispatcherService.Value;
        private IDesktopNativeBffClient BffClient => bffClientLazy.Value;
        private IOIDCAuthClient OidcClient => oidcClientLazy.Value;
        private ICredentialsForSFClients CredentialsForSfClients => credentialsForSFClientsLazy.Value;
        private ILoginViewFactory LoginViewFactory => loginViewFactoryLazy.Value;
        private IReadOnlyFlagRegistry<string> FlagRegistry => flagRegistryLazy.Value;

        /// <summary>
        /// Takes both an eager IUIDispatcherService and a Lazy one. hardQuotaService is used only
        /// here to hook the quota event and is not kept in a field.
        /// </summary>
        public GlobalMessageListener(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService uiDispatcherService,
            ILogger logger,
            IHardQuotaService hardQuotaService,
            IEndOfLifeClientService endOfLifeClientService,
            Lazy<IReadOnlyFlagRegistry<string>> flagRegistryLazy,
            Lazy<IConnectorAuthService> connectorAuthService,
            Lazy<IUpdateService> updateService,
            Lazy<ILoginService> loginService,
            Lazy<IOAuthService> oAuthService,
            Lazy<IEnsSubscriber> ensSubscriber,
            Lazy<IUIDispatcherService> dispatcherService,
            Lazy<IDesktopNativeBffClient> bffClientLazy,
            Lazy<IOIDCAuthClient> oidcClientLazy,
            Lazy<ICredentialsForSFClients> credentialsForSfClientsLazy,
            Lazy<ILoginViewFactory> loginViewFactoryLazy
        )
        {
            this.appService = appService;
            this.messenger = messenger;
            this.uiDispatcherService = uiDispatcherService;
            this.logger = logger;
            this.endOfLifeClientService = endOfLifeClientService;
            connectorAuthServiceLazy = connectorAuthService;
            updateServiceLazy = updateService;
            loginServiceLazy = loginService;
            oAuthServiceLazy = oAuthService;
            this.ensSubscriber = ensSubscriber;
            this.dispatcherService = dispatcherService;
            this.bffClientLazy = bffClientLazy;
            this.oidcClientLazy = oidcClientLazy;
            credentialsForSFClientsLazy = credentialsForSfClientsLazy;
            this.loginViewFactoryLazy = loginViewFactoryLazy;
            this.flagRegistryLazy = flagRegistryLazy;

            // Removing before adding means this constructor leaves this instance's handler
            // attached to the event only once.
            hardQuotaService.QuotaStatusChanged -= HardQuotaStatusChanged;
            hardQuotaService.QuotaStatusChanged += HardQuotaStatusChanged;
        }

        /// <summary>
        /// Registers the message listeners.
        /// </summary>
        public void RegisterMessageListeners()
        {
            // Each registration uses this instance as recipient; messages sent before this method
            // runs are not delivered to these handlers.
            this.messenger.Register<ErrorMessage>(this, ErrorMessageHandler);
            this.messenger.Register<MeldaRixClientChangedMessage>(this, MeldaRixClientChangedMessageHandler);
            this.messenger.Register<OpenInWebMessage>(this, HandleOpenInWebMessage);
            this.messenger.Register<OpenLinkMessage>(this, HandleOpenLinkMessage);
            this.messenger.Register<SendItemsCompleteMessage>(this, HandleSendItemsCompleteMessage);
            this.messenger.Register<LinkGenerationCompleteMessage>(this, HandleLinkGenerationCompleteMessage);
            this.messenger.Register<ToggleFavoriteMessage>(this, HandleToggleFavoriteMessage);
            this.messenger.Register<ToggleFavoriteFailedMessage>(this, HandleToggleFavoriteFailedMessage);
            this.messenger.Register<RequestFileCompleteMessage>(this, HandleRequestFileCompleteMessage);
            this.messenger.Register<AddToFolderCompleteMessage>(this, HandleAddToFolderCompleteMessage);
            this.messenger.Register<UpdateAccessControlCompleteMessage>(this, HandleUpdateAccessControlCompleteMessage);
            this.messenger.Register<ShowErrorMessageWindowMessage>(this, HandleShowErrorMessageWindowMessage);
            // Context-menu actions and web-pop login requests go through the TryRegisterOnUIThread
            // extension instead of the plain Register overload.
            this.messenger.TryRegisterOnUIThread<ContextMenuActionStartMessage>(this, HandleContextMenuActionStartMessage);
            this.messenger.Register<DriveMountFailureMessage>(this, HandleDriveMountFailureMessage);
            this.messenger.Register<WorkflowStartedMessage>(this, HandleWorkflowStartedMessage);
            this.messenger.Register<GetShareLinkCompleteMessage>(this, HandleGetShareLinkCompleteMessage);
            this.messenger.Register<SendLogsCompleteMessage>(this, HandleSendLogsCompleteMessage);
            this.messenger.Register<GetRequestLinkCompleteMessage>(this, HandleGetRequestLinkCompleteMessage);
            this.messenger.Register<AggregateMessage>(this, HandleAggregateMessage);
            this.messenger.Register<SpaceFreedNotificationMessage>(this, HandleSpaceFreedNotificationMessage);
            this.messenger.Register<ConnectorAuthMessage>(this, HandleConnectorAuthMessage);
            this.messenger.Register<SendLogsStartMessage>(this, SendLogsStartMessageHandler);
            this.messenger.Register<AddPeopleToFolderStartMessage>(this, HandleAddPeopleToFolderStartMessage);
            this.messenger.Register<ItemsAddedToQueueMessage>(this, HandleItemsAddedToQueueMessage);
            // In MvvmLight the true argument asks for derived message types as well, so any
            // message implementing IOperationMessage reaches HandleOperationMessage.
            this.messenger.Register<IOperationMessage>(this, true, HandleOperationMessage);
            this.messenger.Register<DriveMountedMessage>(this, HandleDriveMountedMessage);
            this.messenger.TryRegisterOnUIThread<StartWebPopAuthMessage>(this, HandleStartWebPopAuthMessage);
            this.messenger.Register<MeldaRixCopyStateMessage>(this, HandleMeldaRixCopyStateMessage);
            this.messenger.Register<VersionEndOfLifeMessage>(this, HandleVersionEndOfLifeMessage);
        }


        /// <summary>
        /// Clears the system tray icon "drive not mounted" state when drive is sucessfully mounted.
        /// </summary>
        /// <param name="msg">Message.</param>
        private void HandleDriveMountedMessage(DriveMountedMessage msg)
        {
            // Paired with HandleDriveMountFailureMessage, which sets the same DriveNotMounted flag
            // that this call clears.
            this.UnsetSystemTrayIconState(SFIconState.DriveNotMounted);
        }

        /// <summary>
        /// Handles ConnectorAuth message.
        /// </summary>
        /// <param name="message">The message.</param>
        private void HandleConnectorAuthMessage(ConnectorAuthMessage message)
        {
            // Forwards the parameters and the force flag unchanged; the handler adds no checks of
            // its own.
            this.ConnectorAuthService.StartAuthentication(message.ConnectorAuthParams, message.ForceAuth);
        }

        /// <summary>
        /// Errors the message handler.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        [Interceptor]
        private void ErrorMessageHandler(ErrorMessage errorMessage)
        {
            // Checks run in order. An auth failure against a MeldaRix provider while connected
            // starts a token refresh and ends here, so the later steps, including any error
            // window, are skipped for that message.
            if (errorMessage.Exception.InnerException is WebAuthenticationException webAuthException &&
                webAuthException.RequestUri.IsMeldaRixProvider() &&
                ConnectionService.IsConnected())
            {
                this.HandleMeldaRixAuthError(webAuthException).Forget();
                return;
            }

            // A failed breadcrumb load triggers a connection-state check. It does not return, so a
            // user-displayable exception on the same message still reaches the window step below.
            if (errorMessage.Action == FolderBreadcrumb.Load.Breadcrumb)
            {
                ConnectionService.EvaluateConnectionStateAsync().Forget(this.appService.ReportingService);
            }
            
            if (errorMessage.Exception is UserDisplayableException userDisplayableException)
            {
                this.HandleErrorWithUserDisplayableException(userDisplayableException);
            }
        }

        /// <summary>
        /// Refreshes the credential stored for the failing request URI and registers the new token
        /// with both the MeldaRix client and the BFF client. If no OAuth2Credential is stored for
        /// that URI, nothing happens.
        /// </summary>
        internal async Task HandleMeldaRixAuthError(WebAuthenticationException webAuthException)
        {
            try
            {
                // The pattern match skips every credential that is not an OAuth2Credential,
                // including a null result.
                if (MeldaRixClient.GetCredential(webAuthException.RequestUri, "") is OAuth2Credential credential)
                {
                    if (credential.OAuthToken == null)
                    {
                        // Throwing here sends a missing token to the same catch block as a failed
                        // refresh, so both cases end in one logged error.
                        throw new OAuthErrorException();
                    }
                    
                    var newToken = credential.OAuthToken;
                    var isOidcToken = credential.OAuthToken.IsOidcToken();
                    logger.Info($"{LogTag} handle meldarix auth error with refresh token, is oidc token? {isOidcToken}");
                    // OIDC tokens are renewed through the OIDC client with a default cancellation
                    // token. Other tokens go through the OAuth service, and only that path
                    // rewrites the subdomain to SFEnvironment.Subdomain.
                    if (isOidcToken)
                    {
                        newToken = await OidcClient.RefreshToken(newToken, default);
                    }
                    else
                    {
                        newToken = await OAuthService.RefreshOAuthTokenAsync(newToken);
                        newToken.ReplaceSubdomainIfNeeded(SFEnvironment.Subdomain);
                    }
                    
                    // The refreshed token replaces the credentials on both clients together, so
                    // they keep using the same token.
                    CredentialsForSfClients.AddOAuthCredentials(MeldaRixClient, BffClient, newToken);
                }
            }
            catch (OAuthErrorException ex)
            {
                logger.Error(ex, "Authentication failed.");
            }
        }
        
        /// <summary>
        /// Shows at most one non-modal message window per exception. Null or empty text from
        /// GetDisplayableExceptionMessage means nothing is shown.
        /// </summary>
        private void HandleErrorWithUserDisplayableException(UserDisplayableException userDisplayableException)
        {
            var exceptionMessage = GetDisplayableExceptionMessage(userDisplayableException);

            if (string.IsNullOrEmpty(exceptionMessage))
            {
                return;
            }

            // The invalid-token comparison runs inside the UI callback, so that text is queued and
            // then dropped without opening a window.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                //We don't want to show invalid token error in the new Connections modal.
                if (!exceptionMessage.Equals(ViewModelResources.Current.InvalidAuthenticationToken))
                {
                    new MessageWindow(exceptionMessage)
                    {
                        HasCancelButton = false,
                    }.Show();
                }                    
            });
        }

        /// <summary>
        /// Reacts only to OverQuota; every other status change is ignored. The tray notification is
        /// sent with an empty title.
        /// </summary>
        private void HardQuotaStatusChanged(object sender, HardQuotaStatus e)
        {
            if (e == HardQuotaStatus.OverQuota)
            {
                this.SendSystemTrayMessage(
                    string.Empty, 
                    AppResources.Message_UserOverQuota
                );
            }
        }

        /// <summary>
        /// Event-handler-shaped forwarder that copies the resource URI, authentication type and
        /// credential from the event args into the MeldaRix client. It is not subscribed to any
        /// event in this class.
        /// </summary>
        internal void CredentialsAdded(object sender, SFNetworkCredentialsAddedEventArgs args)
        {
            this.MeldaRixClient.AddCredentials(args.Credential.ResourceUri, args.Credential.AuthenticationType, args.Credential);
        }

        /// <summary>
        /// Gets the error message text from the exception
        /// </summary>
        /// <param name="exception">Exception</param>
        /// <returns>Exception Message</returns>
        private string GetDisplayableExceptionMessage(UserDisplayableException exception)
        {
            // An ActionExecuteException shows text only when its inner exception is an
            // ODataException that has a server message and is not a view-only sharing error. Every
            // other ActionExecuteException returns null, which suppresses the window.
            if (exception is ActionExecuteException aeException)
            {
                if (aeException.InnerException is ODataException oex)
                {
                    if (oex.ODataExceptionMessage?.Message != null && !oex.IsViewOnlySharingException())
                    {
                        return oex.ODataExceptionMessage.Message;
                    }
                }

                return null;
            }

            // Any other UserDisplayableException shows its own Message unchanged.
            return exception.Message;
        }

        private void HandleOpenLinkMessage(OpenLinkMessage msg)
        {
            // Launches the link through the shell with no try/catch, unlike
            // HandleOpenInWebMessage, so a launch failure propagates to the messenger's Send
            // caller.
            System.Diagnostics.Process.Start(msg.Link.Link);
        }

        private void HandleOpenInWebMessage(OpenInWebMessage message)
        {
            if (message != null)
            {
                // A failed browser launch is logged and reported in a message window. The window
                // text is built from resource strings, not from the exception.
                try
                {
                    System.Diagnostics.Process.Start(message.Uri.ToString());
                }
                catch (Exception ex)
                {
                    {
                        var msg = AppResources.FailedToExecuteAction + ":  " + AppResources.Action_OpenInWebsite;
                        this.appService.LoggingService.Error(ex, msg);
                        this.DispatcherService.CheckBeginInvokeOnUI(() =>
                        {
                            new MessageWindow(msg).Show();
                        });
                    }
                }
            }
        }

        private void HandleSendItemsCompleteMessage(SendItemsCompleteMessage msg)
        {
            // An empty item list sends nothing. Exactly one item gets the single-item text, and
            // two or more get the plural text, under the same title formatted with the app title.
            if (msg != null && msg.Items.Count > 0)
            {
                if (msg.Items.Count == 1)
                {
                    this.SendSystemTrayMessage(
                        string.Format(AppResources.Notification_ShareEmail_Title, Globals.AppTitle),
                        AppResources.Notification_ShareItem_Message
                    );
                }
                else
                {
                    this.SendSystemTrayMessage(
                        string.Format(AppResources.Notification_ShareEmail_Title, Globals.AppTitle),
                        AppResources.Notification_ShareItems_Message
                    );
                }
            }
        }

        private void HandleLinkGenerationCompleteMessage(LinkGenerationCompleteMessage msg)
        {
            // Ignores every field of the message; any non-null message produces the same fixed
            // notification.
            if (msg != null)
            {
                this.SendSystemTrayMessage(
                    AppResources.Notification_GetShareLink_Title,
                    AppResources.Notification_GetShareLink_Message
                );
            }
        }

        private void HandleGetShareLinkCompleteMessage(GetShareLinkCompleteMessage msg)
        {
            // Opens the default mail client with a mailto URI. %0A is an encoded line feed, so the
            // body, the link and the signature become separate paragraphs. This runs on the
            // calling thread, whereas HandleGetRequestLinkCompleteMessage queues the same step on
            // the UI thread.
            if (msg?.Uri != null)
            {
                var body = AppResources.Message_ShareWithOutlook;
                var signature = String.Format(AppResources.AppSignature_ShareWithOutlook, Globals.AppName);
                System.Diagnostics.Process.Start($"mailto:?body={body}%0A%0A{msg.Uri}%0A%0A{signature}");
            }
        }

        private void HandleToggleFavoriteMessage(ToggleFavoriteMessage msg)
        {
            if (msg?.Item == null)
            {
                return;
            }

            // Reads Favorite as the state after the toggle: non-null gives the favorited
            // notification and null gives the unfavorited one.
            if (msg.Item.Favorite != null)
            {
                this.SendSystemTrayMessage(
                    AppResources.Notification_Favorite_Title,
                    string.Format(AppResources.Notification_Favorite_Message, msg.Item.Name)
                );
            }
            else
            {
                this.SendSystemTrayMessage(
                    AppResources.Notification_Unfavorite_Title,
                    string.Format(AppResources.Notification_Unfavorite_Message, msg.Item.Name)
                );
            }
        }

        private void HandleToggleFavoriteFailedMessage(ToggleFavoriteFailedMessage msg)
        {
            if (msg?.Item == null)
            {
                return;
            }

            // The mapping is the reverse of HandleToggleFavoriteMessage: a non-null Favorite
            // produces the unfavorite-error text, and null produces the favorite-error text.
            if (msg.Item.Favorite != null)
            {
                this.SendSystemTrayMessage(
                    AppResources.Notification_Unfavorite_Error_Title,
                    string.Format(AppResources.Notification_Unfavorite_Error_Message, msg.Item.Name)
                );
            }
            else
            {
                this.SendSystemTrayMessage(
                    AppResources.Notification_Favorite_Error_Title,
                    string.Format(AppResources.Notification_Favorite_Error_Message, msg.Item.Name)
                );
            }
        }

        private void HandleRequestFileCompleteMessage(RequestFileCompleteMessage msg)
        {
            if (msg != null)
            {
                this.SendSystemTrayMessage(
                    string.Format(AppResources.Notification_ShareEmail_Title, Globals.AppTitle),
                    AppResources.Notification_RequestItems_Message
                );
            }
        }

        private void HandleAddToFolderCompleteMessage(AddToFolderCompleteMessage msg)
        {
            // No notification is sent when Folders is empty. The plural text needs more than one
            // access control, so zero or one entry both use the singular wording.
            if (msg != null && msg.Folders.Count > 0)
            {
                if (msg.AccessControls.Count > 1)
                {
                    this.SendSystemTrayMessage(
                        AppResources.Notification_UsersAddedToFolder_Title,
                        AppResources.Notification_UsersAddedToFolder_Message
                    );
                }
                else
                {
                    this.SendSystemTrayMessage(
                        AppResources.Notification_UsersAddedToFolder_Title,
                        AppResources.Notification_UserAddedToFolder_Message
                    );
                }
            }
        }

        private void HandleUpdateAccessControlCompleteMessage(UpdateAccessControlCompleteMessage msg)
        {
            // Sent for every message, including null, because the message is never read.
            this.SendSystemTrayMessage(
                AppResources.Notification_PermissionsUpdated_Title,
                AppResources.Notification_PermissionsUpdated_Message
            );
        }

        private void HandleDriveMountFailureMessage(DriveMountFailureMessage msg)
        {
            // The icon state is set before the reason is checked, so every failure marks the tray
            // icon. Only the notification text depends on the reason.
            this.SetSystemTrayIconState(SFIconState.DriveNotMounted);
            // AccessDenied gets the running-as-admin text formatted with Globals.AppName. Every
            // other reason gets the default text formatted with Globals.AppTitle.
            if (msg.FailureReason == DriveMountFailureReason.AccessDenied)
            {
                this.SendSystemTrayMessage(
                    AppResources.Notification_DriveMountFailureTitle,
                    string.Format(AppResources.Notification_RunningAsAdminDriveMountFailureMessage, Globals.AppName)
                );
                return;
            }

            this.SendSystemTrayMessage(
                AppResources.Notification_DriveMountFailureTitle,
                string.Format(AppResources.Notification_DefaultDriveMountFailureMessage, Globals.AppTitle)
            );
        }

        private void HandleShowErrorMessageWindowMessage(ShowErrorMessageWindowMessage message)
        {
            if (message == null)
            {
                return;
            }

            // Also serves as a shared helper: the permission handlers call it directly with a
            // prebuilt message to report conflicting windows.
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                new MessageWindow(message.Message).Show();
            });
        }

        /// <summary>
        /// Decision trace. An AddPeople window for the same item URL is focused. An AddPeople
        /// window for another item, or a FolderPermissions window for another item, leads to an
        /// error window. Otherwise a new AddPeople window is opened, even when a FolderPermissions
        /// window for the same item is already open.
        /// </summary>
        private void HandleAddPeopleToFolderStartMessage(AddPeopleToFolderStartMessage message)
        {
            if (message?.ViewModel == null)
            {
                return;
            }

            var addPeopleWindow = GetExistingAddPeopleWindow(message.ViewModel, out var existingWindowForAddPeopleVM);
            var folderPermissionsWindow = GetExistingFolderPermissionsWindow(message.ViewModel, out var existingWindowForFolderPermsVM);

            if (addPeopleWindow != null && existingWindowForAddPeopleVM)
            {
                // We need to activate the AddPeople window here in order to bring to the front if it's behind any other windows
                addPeopleWindow.Focus();
                return;
            }

            // When this check is reached, any open addPeopleWindow belongs to a different item,
            // because the same-item case has already returned.
            if (addPeopleWindow != null || (folderPermissionsWindow != null && !existingWindowForFolderPermsVM))
            {
                // We can't update or create AddPeople so we need to bring up an error message
                HandleShowErrorMessageWindowMessage(new ShowErrorMessageWindowMessage(AppResources.FolderPermissions_EditingForAnotherFolder));
                return;
            }

            // Window creation and LoadAsync are queued on the UI thread. A failure while loading
            // goes to the reporting service instead of back to this handler.
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                WindowManager.Show(
                        () => new AddPeopleToFolderWindow(),
                        false
                    )
                    .LoadAsync(message.ViewModel)
                    .Forget(this.appService.ReportingService);
            });
        }

        /// <summary>
        /// Mirror of HandleAddPeopleToFolderStartMessage with the roles swapped: a
        /// FolderPermissions window for the same item is focused; a FolderPermissions window for
        /// another item, or an AddPeople window for another item, gives the error; an AddPeople
        /// window for the same item does not block opening.
        /// </summary>
        private void HandleManageFolderPermissions(SfWindowsItemViewModel viewModel)
        {
            if (viewModel == null)
            {
                return;
            }

            var addPeopleWindow = GetExistingAddPeopleWindow(viewModel, out var existingWindowForAddPeopleVM);
            var folderPermissionsWindow = GetExistingFolderPermissionsWindow(viewModel, out var existingWindowForFolderPermsVM);

            if (folderPermissionsWindow != null && existingWindowForFolderPermsVM)
            {
                // We need to activate the subfolder permissions window here in order to bring to the front if it's behind any other windows
                folderPermissionsWindow.Focus();
                return;
            }

            if (folderPermissionsWindow != null || (addPeopleWindow != null && !existingWindowForAddPeopleVM))
            {
                // We can't update or create folder permissions so we need to bring up an error message
                HandleShowErrorMessageWindowMessage(new ShowErrorMessageWindowMessage(AppResources.FolderPermissions_EditingForAnotherFolder));
                return;
            }

            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // The view model goes into the window constructor here, whereas
                // AddPeopleToFolderWindow receives it through LoadAsync.
                WindowManager.Show(
                        () => new FolderPermissionsWindow(viewModel),
                        false
                    )
                    .LoadAsync()
                    .Forget(this.appService.ReportingService);
            });
        }

        /// <summary>
        /// Returns whichever FolderPermissions window WindowManager reports, or null. The out flag
        /// is true only when that window's DataContext is an SfWindowsItemViewModel whose non-null
        /// ItemUrl equals vm.ItemUrl. vm is dereferenced, so callers must not pass null.
        /// </summary>
        private BaseWindow GetExistingFolderPermissionsWindow(SfWindowsItemViewModel vm, out bool existingWindowForVm)
        {
            var existingFolderPermsWindow = WindowManager.GetExisting<FolderPermissionsWindow>();
            var viewModel = (existingFolderPermsWindow as FrameworkElement)?.DataContext as SfWindowsItemViewModel;
            var existingWindowVMUri = viewModel?.ItemUrl;
            existingWindowForVm = existingWindowVMUri != null && existingWindowVMUri == vm.ItemUrl;

            return existingFolderPermsWindow;
        }

        /// <summary>
        /// Same contract as GetExistingFolderPermissionsWindow. Here the open window's DataContext
        /// must be an AddToFolderViewModel, and its Parent's object URI is compared with
        /// vm.ItemUrl. A missing Parent or URI gives false.
        /// </summary>
        private BaseWindow GetExistingAddPeopleWindow(SfWindowsItemViewModel vm, out bool existingWindowForVm)
        {
            var existingAddTypePermissionsWindow = WindowManager.GetExisting<AddPeopleToFolderWindow>();
            var viewModel = (existingAddTypePermissionsWindow as FrameworkElement)?.DataContext as AddToFolderViewModel;
            var existingWindowVMUri = viewModel?.Parent?.GetObjectUri();
            existingWindowForVm = existingWindowVMUri != null && existingWindowVMUri == vm.ItemUrl;

            return existingAddTypePermissionsWindow;
        }

        /// <summary>
        /// Unlike the permission handlers, this does not check for an open details window; each
        /// call asks WindowManager.Show to create one and then loads it with the view model.
        /// </summary>
        private void HandleViewDetails(SfWindowsItemViewModel viewModel)
        {
            Constraint.NotNull(viewModel, nameof(viewModel));
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                WindowManager.Show(
                    () => new ViewDetailsWindow(),
                    false
                )
                .Load(viewModel)
                .Forget(this.appService.ReportingService);
            });
        }

        private void HandleContextMenuActionStartMessage(ContextMenuActionStartMessage message)
        {
            if (message == null)
            {
                return;
            }

            // Only ManageFolderPermissions and ViewDetails are handled; every other action is
            // ignored.
            switch (message.Action)
            {
                case ContextMenuAction.ManageFolderPermissions:
                    HandleManageFolderPermissions(message.ViewModel);
                    break;

                case ContextMenuAction.ViewDetails:
                    HandleViewDetails(message.ViewModel);
                    break;
            }
        }

        private void HandleWorkflowStartedMessage(WorkflowStartedMessage message)
        {
            this.SendSystemTrayMessage(
                AppResources.Notification_WorkflowStarted_Title,
                AppResources.Notification_WorkflowStarted_Message
            );
        }

        private void HandleGetRequestLinkCompleteMessage(GetRequestLinkCompleteMessage message)
        {
            // The mail launch is queued on the UI thread. The body and signature come from
            // resource strings; only the request URI comes from the message.
            if (message?.Uri == null)
            {
                return;
            }

            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                var body = AppResources.Message_RequestWithOutlook;
                var signature = String.Format(AppResources.AppSignature_ShareWithOutlook, Globals.AppName);
                System.Diagnostics.Process.Start($"mailto:?body={body}%0A%0A{message.Uri}%0A%0A{signature}");
            });
        }

        private void HandleSpaceFreedNotificationMessage(SpaceFreedNotificationMessage message)
        {
            // The freed byte count is converted to a rounded size string before being inserted
            // into the notification text.
            var bytesFreedReadable = FileSizeHelper.GetFileSizeStringFromBytesRounded(message.BytesFreed);
            var messageText = string.Format(AppResources.Notification_SpaceFreedSuccessMessage, bytesFreedReadable);
            this.SendSystemTrayMessage(AppResources.Notification_SpaceFreedTitle, messageText);
        }


        private void HandleSendLogsCompleteMessage(SendLogsCompleteMessage message)
        {
            if (message != null)
            {
                this.DispatcherService.CheckBeginInvokeOnUI(() =>
                {
                    // The window shows the receipt ID from the message alongside the app title,
                    // with an OK button and no Cancel button.
                    new MessageWindow(string.Format(AppResources.SendLogs_SuccessMessage, Globals.AppTitle, message.ReceiptId))
                    {
                        HasOkButton = true,
                        OkCommandText = AppResources.Ok,
                        HasCancelButton = false
                    }
                    .Show();
                });
            }
        }

        private void HandleAggregateMessage(AggregateMessage message)
        {
            // UploadComplete and ExternalUploadComplete share a branch. RenameFailed reuses the
            // move-failure body. Any type not listed produces no notification.
            switch (message.Type)
            {
                case AggregateMessageType.UploadComplete:
                case AggregateMessageType.ExternalUploadComplete:
                    {
                        this.SendSystemTrayMessage(AppResources.Notification_UploadComplete_Title, this.GetUploadCompleteMessageBody(message));
                        break;
                    }
                case AggregateMessageType.DownloadComplete:
                    {
                        this.SendSystemTrayMessage(AppResources.Notification_DownloadComplete_Title, this.GetDownloadCompleteMessageBody(message));
                        break;
                    }
                case AggregateMessageType.UploadFailed:
                    {
                        this.SendSystemTrayMessage(this.GetUploadFailedMessageTitle(message), AppResources.Notification_UploadFailedMessage);
                        break;
                    }
                case AggregateMessageType.ExternalUploadFailed:
                    {
                        this.SendSystemTrayMessage(this.GetUploadFailedMessageTitle(message), AppResources.Notification_ExternalUploadFailedMessage);
                        break;
                    }
                case AggregateMessageType.DownloadFailed:
                    {
                        this.SendSystemTrayMessage(this.GetDownloadFailedMessageTitle(message), AppResources.Notification_DownloadFailedMessage);
                        break;
                    }
                case AggregateMessageType.MoveFailed:
                    {
                        this.SendSystemTrayMessage(this.GetMoveFailureMessageTitle(message), GetMoveFailureMessageBody(message));
                        break;
                    }
                case AggregateMessageType.RenameFailed:
                    {
                        this.SendSystemTrayMessage(GetRenameFailureMessageTitle(message), GetMoveFailureMessageBody(message));
                        break;
                    }
                case AggregateMessageType.DeleteFailed:
                    {
                        this.SendSystemTrayMessage(this.GetDeleteFailureMessageTitle(message), AppResources.Notification_DeleteFailedMessage);
                        break;
                    }
            }
        }

        private string GetUploadFailedMessageTitle(AggregateMessage message)
        {
            // A count above one formats the count into the title; for example, Count 3 gives the
            // multiple-uploads-failed text with 3 inserted. A count of one or less uses the fixed
            // single-failure title. The other Get…Title helpers below follow the same rule.
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleUploadsFailed, message.Count);
            }

            return AppResources.Notification_UploadFailedTitle;
        }

        private string GetDownloadFailedMessageTitle(AggregateMessage message)
        {
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleDownloadsFailed, message.Count);
            }

            return AppResources.Notification_DownloadFailedTitle;
        }

        private string GetUploadCompleteMessageBody(AggregateMessage message)
        {
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleUploadsComplete, message.Count);
            }

            // The single-item branch reads the FileName entry from MessageArgs, so a message with
            // Count of one or less must carry that entry.
            var fileName = message.MessageArgs["FileName"];
            return string.Format(AppResources.Notification_UploadComplete_Message, fileName);
        }

        private string GetDownloadCompleteMessageBody(AggregateMessage message)
        {
            if (message.Count > 1)
            {
                // Same rule as GetUploadCompleteMessageBody: more than one item formats the count,
                // and a single item reads the FileName argument.
                return string.Format(AppResources.Notification_DownloadUploadsComplete, message.Count);
            }

            var fileName = message.MessageArgs["FileName"];
            return string.Format(AppResources.Notification_DownloadComplete_Message, fileName);
        }

        private string GetRenameFailureMessageTitle(AggregateMessage message)
        {
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleRenamesFailed, message.Count);
            }

            return AppResources.Notification_RenameFailedTitle;
        }

        private string GetMoveFailureMessageTitle(AggregateMessage message)
        {
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleMovesFailed, message.Count);
            }

            return AppResources.Notification_MoveFailedTitle;
        }

        private string GetMoveFailureMessageBody(AggregateMessage message)
        {
            // The MovedToRecovery argument must be present and hold a boxed bool; unboxing a null
            // or a value of another type throws. True selects the recovery wording, false the
            // default wording.
            return (bool) message.MessageArgs["MovedToRecovery"]
                ? AppResources.Notification_MoveFailedRecoveryMessage
                    : AppResources.Notification_MoveFailedDefaultMessage;
        }

        private string GetDeleteFailureMessageTitle(AggregateMessage message)
        {
            if (message.Count > 1)
            {
                return string.Format(AppResources.Notification_MultipleDeletesFailed, message.Count);
            }

            return AppResources.Notification_DeleteFailedTitle;
        }

        private void MeldaRixClientChangedMessageHandler(MeldaRixClientChangedMessage message)
        {
            // The update service is reinitialised on the UI thread, while the ENS subscriber reset
            // starts immediately on the calling thread and is not awaited.
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.UpdateService.ReInit();
            });
            this.EnsSubscriber.Reset().Forget();
        }

        private void SendLogsStartMessageHandler(SendLogsStartMessage message)
        {
            this.SendSystemTrayMessage(
                AppResources.Notification_UploadingLogs_Title,
                AppResources.Notification_UploadingLogs_Message
            );
        }

        private void HandleItemsAddedToQueueMessage(ItemsAddedToQueueMessage msg)
        {
            // Only ExternalDownload and ExternalUpload queue entries produce a notification. An
            // ItemCount above one formats the count; a count of one or zero uses the single-item
            // text.
            if (msg.Type == TransferType.ExternalDownload)
            {
                var title = AppResources.Notification_Download_Title;
                var message = (msg.ItemCount > 1) 
                    ? string.Format(AppResources.Notification_DownloadMultiple_Message, msg.ItemCount)
                        : AppResources.Notification_DownloadSingle_Message;

                this.SendSystemTrayMessage(title, message);
            }
            else if (msg.Type == TransferType.ExternalUpload)
            {
                var title = AppResources.Notification_Upload_Title;
                var message = (msg.ItemCount > 1)
                    ? string.Format(AppResources.Notification_UploadMultiple_Message, msg.ItemCount)
                        : AppResources.Notification_UploadSingle_Message;

                this.SendSystemTrayMessage(title, message);
            }
        }

        private void HandleOperationMessage(IOperationMessage msg)
        {
            // Each cast assumes that the concrete message class matches its Operation value; a
            // mismatch throws InvalidCastException. Other operations are ignored.
            switch (msg.Operation)
            {
                case MeldaRixOperation.CheckOut:
                    this.HandleCheckOutCompleteMessage((CheckOutCompleteMessage) msg);
                    break;

                case MeldaRixOperation.CheckIn:
                    this.HandleCheckInCompleteMessage((CheckInCompleteMessage) msg);
                    break;

                case MeldaRixOperation.DiscardCheckOut:
                    this.HandleDiscardCheckOutCompleteMessage((DiscardCheckOutCompleteMessage) msg);
                    break;
            }
        }

        private void HandleCheckOutCompleteMessage(CheckOutCompleteMessage msg)
        {
            if (msg?.File != null)
            {
                this.SendSystemTrayMessage(
                    AppResources.Notification_CheckOut_Title,
                    string.Format(AppResources.Notification_CheckOut_Message, msg.File.Name)
                );
            }
        }

        private void HandleCheckInCompleteMessage(CheckInCompleteMessage msg)
        {
            if (msg?.File != null)
            {
                this.SendSystemTrayMessage(
                    AppResources.Notification_CheckIn_Title,
                    string.Format(AppResources.Notification_CheckIn_Message, msg.File.Name)
                );
            }
        }

        private void HandleDiscardCheckOutCompleteMessage(DiscardCheckOutCompleteMessage msg)
        {
            if (msg?.File != null)
            {
                // Unlike check-in and check-out, the discard notification does not include the
                // file name; the File check only decides whether anything is sent.
                this.SendSystemTrayMessage(
                    AppResources.Notification_DiscardCheckOut_Title,
                    AppResources.Notification_DiscardCheckOut_Message
                );
            }
        }
        
         void HandleStartWebPopAuthMessage(StartWebPopAuthMessage msg)
        {
            // Evaluates the feature flag registered under this name before any window is created;
            // this is the first read of the Lazy flag registry in this handler.
            FlagRegistry.Get<FeatureFlag>("sfwin_use_webview2").Execute();
             // The login window receives both Lazy-resolved and eager services. LoginService and
             // LoginViewFactory are resolved here on first use.
             WindowManager.Show(
                 () => new LoginWindow(msg.Config, this.LoginService,
                     this.ConnectionService,
                     this.messenger,
                     this.uiDispatcherService,
                     this.logger,
                     this.LoginViewFactory,
                     this.endOfLifeClientService)
             );
        }
         
         private void HandleVersionEndOfLifeMessage(VersionEndOfLifeMessage message)
         {
             // The upgrade button runs OpenUpgradePage on the end-of-life service, and a Cancel
             // button lets the user close the window without upgrading.
             this.DispatcherService.CheckBeginInvokeOnUI(() =>
             {
                 new MessageWindow(AppResources.EndOfLife_NoLongerSupported, message.MessageText)
                 {
                     TitleText = AppResources.EndOfLife_Title_UnsupportedVersion,
                     OkCommandText = AppResources.EndOfLife_Upgrade,
                     OkCommand = new GalaSoft.MvvmLight.Command.RelayCommand(this.endOfLifeClientService.OpenUpgradePage),
                     HasCancelButton = true
                 }
                 .Show();
             });
         }

         private void HandleMeldaRixCopyStateMessage(MeldaRixCopyStateMessage message)
         {
             // Both locals start empty, so an unknown state logs a warning and returns before
             // anything is sent.
             var body = string.Empty;
             var title = string.Empty;

             switch (message.State)
             {
                 case MeldaRixCopyState.Started:
                     // Out arguments bind by position, and the helpers declare title first. So the
                     // local named body receives the title and the local named title receives the
                     // text. The Send call below passes them in that order, so the tray title is
                     // the helper's title.
                     this.GetCopyOnMeldaRixStartMessageBody(message, out body, out title);
                     break;
                 case MeldaRixCopyState.Completed:
                     this.GetCopyOnMeldaRixCompleteMessage(message, out body, out title);
                     break;
                 case MeldaRixCopyState.Failed:
                     this.GetCopyOnMeldaRixFailedMessageBody(message, out body, out title);
                     break;
                 default:
                     this.logger.Warn($"Invalid state passed for MeldaRixCopyStateMessage: {message.State}");
                     return;
             }

             // A notification is sent only when both strings are non-empty.
             if (!string.IsNullOrEmpty(body) && !string.IsNullOrEmpty(title))
             {
                 this.SendSystemTrayMessage(body, title);
             }
         }

        /// <summary>
        /// Does not display anything itself. It sends a ShowSystemTrayMessage through the same
        /// messenger for whichever recipient draws the tray balloon.
        /// </summary>
        private void SendSystemTrayMessage(string title, string message)
        {
            this.messenger.Send(new ShowSystemTrayMessage(message, title));
        }

        /// <summary>
        /// Set and Unset are separate messages naming one flag each, so the tray owner can track
        /// several icon states independently.
        /// </summary>
        private void SetSystemTrayIconState(SFIconState iconState)
        {
            this.messenger.Send(new SetSystemTrayIconStateMessage(iconState));
        }

        private void UnsetSystemTrayIconState(SFIconState iconState)
        {
            this.messenger.Send(new UnsetSystemTrayIconStateMessage(iconState));
        }

        /// <summary>
        /// Count() enumerates ItemsToCopy. With more than one item, the count and the destination
        /// folder name go into the text. Otherwise First() supplies the single item's name, and it
        /// throws when the sequence is empty. The two helpers below use the same shape.
        /// </summary>
        private void GetCopyOnMeldaRixCompleteMessage(MeldaRixCopyStateMessage stateMessage, out string title,
            out string body)
        {
            title = AppResources.Notification_CopyOnSFComplete_Title;

            if (stateMessage.ItemsToCopy.Count() > 1)
            {
                body = string.Format(AppResources.Notification_CopyOnSFMultipleComplete_Message,
                    stateMessage.ItemsToCopy.Count(), stateMessage.DestinationFolder.Name);
            }
            else
            {
                body = string.Format(AppResources.Notification_CopyOnSFComplete_Message,
                    stateMessage.ItemsToCopy.First().Name, stateMessage.DestinationFolder.Name);
            }
        }

        private void GetCopyOnMeldaRixFailedMessageBody(MeldaRixCopyStateMessage stateMessage, out string title,
            out string body)
        {
            // Fixed failure title; the text follows the same single-versus-multiple rule as the
            // completion helper.
            title = AppResources.Notification_CopyOnSFFailed_Title;

            if (stateMessage.ItemsToCopy.Count() > 1)
            {
                body = string.Format(AppResources.Notification_CopyOnSFMultipleFailed_Message,
                    stateMessage.ItemsToCopy.Count(), stateMessage.DestinationFolder.Name);
            }
            else
            {
                body = string.Format(AppResources.Notification_CopyOnSFFailed_Message,
                    stateMessage.ItemsToCopy.First().Name, stateMessage.DestinationFolder.Name);
            }
        }

        private void GetCopyOnMeldaRixStartMessageBody(MeldaRixCopyStateMessage stateMessage, out string title,
            out string body)
        {
            // Title for a copy that has just started; the text uses the started-state resource
            // strings with the same count and destination-folder arguments.
            title = AppResources.Notification_CopyOnSF_Title;

            if (stateMessage.ItemsToCopy.Count() > 1)
            {
                body = string.Format(AppResources.Notification_CopyOnSFMultiple_Message,
                    stateMessage.ItemsToCopy.Count(), stateMessage.DestinationFolder.Name);
            }
            else
            {
                body = string.Format(AppResources.Notification_CopyOnSFSingle_Message,
                    stateMessage.ItemsToCopy.First().Name, stateMessage.DestinationFolder.Name);
            }
        }
    }
}
