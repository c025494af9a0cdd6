// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.ConnectorAuth), which is not in this repo.
using System;

namespace MeldaRix.Client.Windows.Cbfs.ConnectorAuth
{
    /// <summary>What a connector sign-in needs: the folder and its host.</summary>
    public class ConnectorAuthParams
    {
        public ConnectorAuthParams(string connectorFolderId, Uri hostUri)
        {
            ConnectorFolderId = connectorFolderId;
            HostUri = hostUri;
        }

        public string ConnectorFolderId { get; }

        public Uri HostUri { get; }
    }

    /// <summary>Remembers the connectors the user signed in to.</summary>
    public interface IConnectorAuthCache
    {
        void ClearAll();
    }
}
