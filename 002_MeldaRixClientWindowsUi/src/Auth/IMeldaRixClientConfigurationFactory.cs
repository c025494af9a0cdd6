/*
 * One parameterless method that yields an API client Configuration.
 */
using MeldaRix.Api.Client;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public interface IMeldaRixClientConfigurationFactory
    {
        Configuration GetConfiguration();
    }
}
