// Stand-in for the product's sign-in service (MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth): handing the OAuth token to the API clients.
using System;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Credentials;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;

namespace MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth
{
    /// <summary>
    /// Gives a (refreshed) OAuth token to the API client, as its bearer credential for the token's
    /// account address, and to the desktop back-end client. Whether requests go through the desktop
    /// back end is the "sfwin_use_bff" feature flag, read at each call.
    /// </summary>
    public class CredentialsForSFClients : ICredentialsForSFClients
    {
        public const string UseBffFeatureName = "sfwin_use_bff";
        private const string OAuthAuthenticationType = "Bearer";

        private readonly FeatureConfigurationProvider featureConfigurationProvider;

        public CredentialsForSFClients(FeatureConfigurationProvider featureConfigurationProvider)
        {
            this.featureConfigurationProvider = featureConfigurationProvider;
        }

        public bool UseBff => featureConfigurationProvider.IsEnabled(UseBffFeatureName, new UserContext(), false);

        public void AddOAuthCredentials(IMeldaRixClient meldaRixClient, IDesktopNativeBffClient bffClient, OAuthToken token)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            Uri? accountUri = token.GetUri();
            if (meldaRixClient != null)
            {
                if (accountUri != null)
                {
                    meldaRixClient.BaseUri = accountUri;
                }

                meldaRixClient.AddCredentials(meldaRixClient.BaseUri, OAuthAuthenticationType, new OAuth2Credential(token));
            }

            bffClient?.SetToken(token);
        }
    }
}
