using System;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Hands out an OAuth service bound to the app's API client and to the client id and secret
    /// the sign-in page was opened with, falling back to the current environment's own ones.
    /// </summary>
    public class OAuthServiceFactory : IOAuthServiceFactory
    {
        private readonly Lazy<IMeldaRixClient> meldaRixClientLazy;
        private readonly AppConfig config;

        /// <summary>
        /// The API client is taken lazily: it needs the token refresher, which needs this factory.
        /// </summary>
        public OAuthServiceFactory(Lazy<IMeldaRixClient> meldaRixClientLazy, AppConfig config)
        {
            this.meldaRixClientLazy = meldaRixClientLazy;
            this.config = config;
        }

        public IOAuthService GetInstance()
        {
            var environmentType = SFEnvironment.CurrentEnvironment.Type;
            // Read on every call: the sign-in views set the client id when the environment or the
            // sign-in kind changes.
            var clientId = string.IsNullOrEmpty(this.config?.OAuthClientId) ? OAuthHelper.GetOAuthClientId(environmentType) : this.config.OAuthClientId;
            var clientSecret = string.IsNullOrEmpty(this.config?.OAuthClientSecret) ? OAuthHelper.GetOAuthClientSecret(environmentType) : this.config.OAuthClientSecret;
            return new OAuthService(this.meldaRixClientLazy.Value, clientId, clientSecret);
        }
    }
}
