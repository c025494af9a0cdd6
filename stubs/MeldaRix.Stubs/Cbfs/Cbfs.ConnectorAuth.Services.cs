// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.ConnectorAuth): the connector sign-ins held by the API client.
using System;
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Cbfs.ConnectorAuth
{
    /// <summary>
    /// The connector sign-ins are the credentials the API client holds for the hosts of the account's
    /// connector folders (the folders in the connector groups of the API store). Clearing takes them
    /// back for every such host except the account's own, whose credential is the user's token.
    /// </summary>
    public class ConnectorAuthCache : IConnectorAuthCache
    {
        private static readonly string[] Schemes = { "Basic", "Negotiate", "NTLM", "Digest", "Forms", string.Empty };

        private readonly IMeldaRixClient client;

        public ConnectorAuthCache(IMeldaRixClient client)
        {
            this.client = client;
        }

        public void ClearAll()
        {
            string apiAuthority = client.BaseUri.GetLeftPart(UriPartial.Authority);
            foreach (Uri host in ConnectorHosts())
            {
                if (string.Equals(host.GetLeftPart(UriPartial.Authority), apiAuthority, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (string scheme in Schemes)
                {
                    if (client.GetCredential(host, scheme) != null)
                    {
                        client.AddCredentials(host, scheme, null!);
                    }
                }
            }
        }

        private IEnumerable<Uri> ConnectorHosts()
        {
            Item? root;
            try
            {
                root = System.Threading.Tasks.Task.Run(() => client.ExecuteAsync(client.Items.Get(client.Items.GetAlias(ItemAlias.Connectors)))).GetAwaiter().GetResult();
            }
            catch (ODataException)
            {
                // No connectors root (or no session to read it with): no connector host holds a sign-in.
                return Enumerable.Empty<Uri>();
            }

            return DriveStore.ChildrenOf(root)
                .SelectMany(DriveStore.ChildrenOf)
                .Where(i => i is Folder && i.IsConnectorItem())
                .Select(i => MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.ConnectorAuthInitiator.HostOf(client, i))
                .Distinct()
                .ToList();
        }
    }
}
