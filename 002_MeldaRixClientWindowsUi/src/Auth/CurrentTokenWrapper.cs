using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// The current OAuth token is the signed-in user's token, kept on the local user record so
    /// the other readers of that record (the BFF client) see the same token. Before a user record
    /// exists, the last token set is kept here. Reads and writes share one lock, so a reader never
    /// sees a token half replaced.
    /// </summary>
    public class CurrentTokenWrapper : ICurrentTokenWrapper
    {
        private readonly IIdentityService identityService;
        private readonly object locker = new object();
        private OAuthToken token;

        public CurrentTokenWrapper(IIdentityService identityService)
        {
            this.identityService = identityService;
        }

        public bool TryGet(out OAuthToken token)
        {
            lock (this.locker)
            {
                var user = this.identityService.LocalUser;
                // A signed-in user's record wins over the token kept here; the record is what a
                // sign-in or a sign-out changes.
                token = user != null ? user.OAuthToken : this.token;
                return token != null;
            }
        }

        public void Set(OAuthToken newToken)
        {
            lock (this.locker)
            {
                this.token = newToken;
                var user = this.identityService.LocalUser;
                if (user != null)
                {
                    user.OAuthToken = newToken;
                }
            }
        }
    }
}
