using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;

namespace MeldaRix.Client.Windows.Ui.ConnectorAuth
{
    /// <summary>
    /// Signs the user in to a connector's host. One sign-in window is open at a time; a request
    /// that arrives while it is open is turned down. The window's outcome comes back as a
    /// ConnectorAuthCompleteMessage: on success the credentials entered in it are handed to the API
    /// client for the connector's host, before the window loads the connector's root folder.
    /// </summary>
    public class ConnectorAuthService : IConnectorAuthService
    {
        private const string LogTag = "[ConnectorAuthService]";
        private const string BasicScheme = "Basic";
        private const string FormsScheme = "Forms";

        private readonly IMeldaRixClient meldaRixClient;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IInternalActionService internalActionService;
        private readonly ILogger logger;
        private readonly object gate = new object();

        /// <summary>
        /// The sign-in whose window is open; null when none is. Cleared by the window's
        /// ConnectorAuthCompleteMessage, which every close of the window sends.
        /// </summary>
        private ConnectorAuthParams currentAuthParams;

        public ConnectorAuthService(
            IMeldaRixClient meldaRixClient,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IInternalActionService internalActionService,
            ILogger logger)
        {
            this.meldaRixClient = meldaRixClient;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.internalActionService = internalActionService;
            this.logger = logger;
            this.messenger.Register<ConnectorAuthCompleteMessage>(this, HandleConnectorAuthComplete);
        }

        /// <summary>
        /// True when the sign-in went ahead: the window is on its way, or the host needs none (the
        /// account's own host, or, unless forceAuth is set, a host the client already holds a
        /// credential for) and the connector's root folder is being loaded. False when the
        /// parameters name no connector or another sign-in window is open.
        /// </summary>
        public bool StartAuthentication(ConnectorAuthParams connectorAuthParams, bool forceAuth)
        {
            if (connectorAuthParams?.HostUri == null || string.IsNullOrEmpty(connectorAuthParams.ConnectorFolderId))
            {
                logger.Error($"{LogTag} No connector to sign in to.");
                return false;
            }

            if (IsAccountHost(connectorAuthParams.HostUri)
                || (!forceAuth && meldaRixClient.GetCredential(connectorAuthParams.HostUri, string.Empty) != null))
            {
                logger.Info($"{LogTag} {connectorAuthParams.HostUri} holds a credential; loading connector {connectorAuthParams.ConnectorFolderId}.");
                LoadConnectorRootFolder(connectorAuthParams);
                return true;
            }

            lock (gate)
            {
                if (currentAuthParams != null)
                {
                    logger.Info($"{LogTag} A connector sign-in is already open; {connectorAuthParams.HostUri} is not started.");
                    return false;
                }

                currentAuthParams = connectorAuthParams;
            }

            ShowSignInWindowAsync(connectorAuthParams);
            return true;
        }

        private async void ShowSignInWindowAsync(ConnectorAuthParams connectorAuthParams)
        {
            string connectorName;
            try
            {
                connectorName = await GetConnectorNameAsync(connectorAuthParams);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Connector {connectorAuthParams.ConnectorFolderId} could not be read.");
                ClearCurrent(connectorAuthParams);
                ShowErrorWindow(connectorAuthParams);
                return;
            }

            var headers = new List<AuthenticationHeader>
            {
                new AuthenticationHeader(BasicScheme, new Dictionary<string, string> { ["realm"] = connectorAuthParams.HostUri.Authority }),
            };

            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                var window = new ConnectorPasswordAuthenticationWindow(
                    connectorAuthParams.HostUri,
                    connectorName,
                    headers,
                    connectorAuthParams.ConnectorFolderId,
                    internalActionService,
                    messenger);
                window.Show();
            });
        }

        /// <summary>
        /// The window sends this from its Closed handler, before it loads the connector's root
        /// folder, so the credentials are in place for that load.
        /// </summary>
        private void HandleConnectorAuthComplete(ConnectorAuthCompleteMessage message)
        {
            ConnectorAuthParams completed;
            lock (gate)
            {
                completed = currentAuthParams;
                currentAuthParams = null;
            }

            if (completed == null)
            {
                return;
            }

            logger.Info($"{LogTag} Sign-in to {completed.HostUri} ended: {message.Result}.");
            if (message.Result != ConnectorAuthResult.Success)
            {
                return;
            }

            var viewModel = Ioc.ViewModelService.UserAuthentication;
            if (viewModel.Credentials != null)
            {
                string scheme = viewModel.RequireFormsAuth ? FormsScheme : BasicScheme;
                meldaRixClient.AddCredentials(completed.HostUri, scheme, viewModel.Credentials);
            }
        }

        private async Task<string> GetConnectorNameAsync(ConnectorAuthParams connectorAuthParams)
        {
            Item folder = await meldaRixClient.ExecuteAsync(
                meldaRixClient.Items.Get(meldaRixClient.Items.GetEntityUriFromId(connectorAuthParams.ConnectorFolderId)));
            return folder?.Name ?? folder?.FileName ?? connectorAuthParams.HostUri.Host;
        }

        private async void LoadConnectorRootFolder(ConnectorAuthParams connectorAuthParams)
        {
            try
            {
                await internalActionService.LoadConnectorRootFolder(connectorAuthParams.ConnectorFolderId, connectorAuthParams.HostUri);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Connector {connectorAuthParams.ConnectorFolderId} could not be loaded.");
                ShowErrorWindow(connectorAuthParams);
            }
        }

        /// <summary>The error window's Retry forces a new sign-in for the same connector.</summary>
        private void ShowErrorWindow(ConnectorAuthParams connectorAuthParams)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                var window = new ConnectorAuthErrorWindow(connectorAuthParams, AppResources.Message_ConnectorAuthError)
                {
                    RetryCommand = new RelayCommand<ConnectorAuthParams>(retryParams => StartAuthentication(retryParams, true)),
                };
                window.Show();
            });
        }

        private void ClearCurrent(ConnectorAuthParams connectorAuthParams)
        {
            lock (gate)
            {
                if (ReferenceEquals(currentAuthParams, connectorAuthParams))
                {
                    currentAuthParams = null;
                }
            }
        }

        /// <summary>The account's own host signs in with the user's token, not a connector credential.</summary>
        private bool IsAccountHost(Uri hostUri)
        {
            return meldaRixClient.BaseUri != null
                && string.Equals(hostUri.GetLeftPart(UriPartial.Authority), meldaRixClient.BaseUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
        }
    }
}
