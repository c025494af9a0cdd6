/*
 * Holds an OAuthToken: TryGet reports through its bool whether one could be read, and Set replaces
 * it.
 */
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
namespace MeldaRix.Client.Windows.Ui.Auth
{
    public interface ICurrentTokenWrapper
    {
        bool TryGet(out OAuthToken token);

        void Set(OAuthToken newToken);
    }
}
