/*
 * One parameterless method returning an IOAuthService from the OAuth2 namespace.
 */
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public interface IOAuthServiceFactory
    {
        IOAuthService GetInstance();
    }
}
