/*
 * Start takes no arguments, while both refresh methods return a Task for callers to await.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
namespace MeldaRix.Client.Windows.Ui.Auth
{
    public interface ITokenRefresher
    {
        void Start();

        Task RefreshIfExpired();

        /// <summary>
        /// Receives the token that failed instead of reading the current one.
        /// </summary>
        Task RefreshAfterAuthFailure(OAuthToken failedToken);
    }
}
