// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth): starting the sign-in to a connector folder.
using System;
using System.IO;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth
{
    /// <summary>
    /// Finds the connector folder that holds the drive path (the item itself or the outermost
    /// connector folder above it) in the API store, and asks the UI to sign in to its host with a
    /// <see cref="MeldaRix.Client.Windows.Cbfs.Messages.ConnectorAuthMessage"/>. A path of the
    /// account's own storage needs no connector sign-in, so nothing is sent for it.
    /// </summary>
    public class ConnectorAuthInitiator : IConnectorAuthInitiator
    {
        private readonly IMeldaRixClient client;
        private readonly IMessenger messenger;

        public ConnectorAuthInitiator(IMeldaRixClient client, IMessenger messenger)
        {
            this.client = client;
            this.messenger = messenger;
        }

        public async Task InitiateConnectorAuth(InternalPath folderPath)
        {
            Item? item = await DriveStore.FindByPathAsync(client, folderPath).ConfigureAwait(false);
            if (item == null)
            {
                throw new DirectoryNotFoundException($"{folderPath} is not an item of the drive.");
            }

            Item? connectorFolder = FindConnectorFolder(item);
            if (connectorFolder == null)
            {
                return;
            }

            var parameters = new ConnectorAuthParams(connectorFolder.Id, HostOf(client, connectorFolder));
            messenger.Send(new MeldaRix.Client.Windows.Cbfs.Messages.ConnectorAuthMessage(parameters, true));
        }

        /// <summary>The connector's host: the authority of the folder's address, or the API's when it has none.</summary>
        internal static Uri HostOf(IMeldaRixClient client, Item connectorFolder)
        {
            Uri address = connectorFolder.url ?? client.Items.GetEntityUriFromId(connectorFolder.Id);
            return new Uri(address.GetLeftPart(UriPartial.Authority) + "/");
        }

        /// <summary>The outermost connector item at or above the item; null outside connectors.</summary>
        private static Item? FindConnectorFolder(Item item)
        {
            Item? found = null;
            for (Item? current = item; current != null; current = current.Parent)
            {
                if (current.IsConnectorRoot() || current.IsConnectorGroup() || !current.IsConnectorItem())
                {
                    break;
                }

                found = current;
            }

            return found;
        }
    }
}
