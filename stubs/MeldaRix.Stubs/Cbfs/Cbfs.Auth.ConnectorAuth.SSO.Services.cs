// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO): signing in to connectors with the Windows session.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;

namespace MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO
{
    /// <summary>
    /// Knows the account's connector folders (the folders in the connector groups of the API store)
    /// while a user is signed in. On a virtual desktop (a VDA) the user's Windows session signs in to
    /// each connector host that the client holds no credential for: the session's credentials are
    /// handed to the API client and the connector's root folder is loaded with them; a connector
    /// that refuses them gets the sign-in window (a <see cref="MeldaRix.Client.Windows.Cbfs.Messages.ConnectorAuthMessage"/>).
    /// </summary>
    public class ConnectorSsoAuthService : IConnectorSsoAuthService
    {
        private static readonly string[] SsoSchemes = { "Negotiate", "NTLM" };

        private readonly IMeldaRixClient client;
        private readonly IMessenger messenger;
        private readonly IEnvironmentHelper environmentHelper;
        private readonly IInternalActionService internalActionService;
        private readonly object gate = new object();
        private List<ConnectorAuthParams> connectors = new List<ConnectorAuthParams>();

        public ConnectorSsoAuthService(IMeldaRixClient client, IMessenger messenger, IEnvironmentHelper environmentHelper, IInternalActionService internalActionService)
        {
            this.client = client;
            this.messenger = messenger;
            this.environmentHelper = environmentHelper;
            this.internalActionService = internalActionService;
        }

        public async Task Load()
        {
            var found = new List<ConnectorAuthParams>();
            Item? root;
            try
            {
                root = await client.ExecuteAsync(client.Items.Get(client.Items.GetAlias(ItemAlias.Connectors))).ConfigureAwait(false);
            }
            catch (ODataException e) when (e.Code == HttpStatusCode.NotFound)
            {
                root = null;
            }

            if (root != null)
            {
                foreach (Item group in DriveStore.ChildrenOf(root).Where(i => i is Folder))
                {
                    foreach (Item folder in DriveStore.ChildrenOf(group).Where(i => i is Folder && i.IsConnectorItem()))
                    {
                        found.Add(new ConnectorAuthParams(folder.Id, ConnectorAuthInitiator.HostOf(client, folder)));
                    }
                }
            }

            lock (gate)
            {
                connectors = found;
            }
        }

        public void Unload()
        {
            lock (gate)
            {
                connectors = new List<ConnectorAuthParams>();
            }
        }

        public async Task AuthenticateConnectorsForVda()
        {
            if (string.IsNullOrEmpty(environmentHelper.GetVdaVersion()))
            {
                return;
            }

            List<ConnectorAuthParams> pending;
            lock (gate)
            {
                pending = connectors.ToList();
            }

            string apiAuthority = client.BaseUri.GetLeftPart(UriPartial.Authority);
            foreach (ConnectorAuthParams connector in pending)
            {
                // The account's own host signs in with the account's token, and a host that already
                // holds a credential needs no second sign-in.
                if (string.Equals(connector.HostUri.GetLeftPart(UriPartial.Authority), apiAuthority, StringComparison.OrdinalIgnoreCase)
                    || client.GetCredential(connector.HostUri, string.Empty) != null)
                {
                    continue;
                }

                foreach (string scheme in SsoSchemes)
                {
                    client.AddCredentials(connector.HostUri, scheme, CredentialCache.DefaultNetworkCredentials);
                }

                try
                {
                    await internalActionService.LoadConnectorRootFolder(connector.ConnectorFolderId, connector.HostUri).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The session's credentials were refused: they are taken back and the user signs in.
                    foreach (string scheme in SsoSchemes)
                    {
                        client.AddCredentials(connector.HostUri, scheme, null!);
                    }

                    messenger.Send(new MeldaRix.Client.Windows.Cbfs.Messages.ConnectorAuthMessage(connector, false));
                }
            }
        }
    }
}
