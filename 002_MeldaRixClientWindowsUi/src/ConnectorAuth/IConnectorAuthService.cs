/*
 * One method that starts connector authentication from ConnectorAuthParams with a forceAuth flag,
 * returning a bool.
 */
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;

namespace MeldaRix.Client.Windows.Ui.ConnectorAuth
{
    public interface IConnectorAuthService
    {
        bool StartAuthentication(ConnectorAuthParams connectorAuthParams, bool forceAuth);
    }
}
