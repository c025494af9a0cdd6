/*
 * Fetches an anonymous OIDC access token through the OAuth2 client-credentials grant, reusing the
 * caller's token while it is not close to expiry. The public overload is the entry point: it
 * returns a still-valid token as is, otherwise delegates to the private overload. It turns any
 * exception, including one raised for a non-success HTTP status, into a logged null result. The
 * token endpoint host and the client secret both depend on the current environment type.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.OIDCAnonymousToken;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.SFHttpClient;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.Auth.OIDCAuth
{
    internal class OIDCAnonymousTokenClient : IOIDCAnonymousTokenClient
    {
        private static readonly string LogTag = "[OIDCAuthClient]";
        private readonly ILogger loggingService;
        private const string GrantType = "client_credentials";
        private const string Resource = "urn:desktopnativebff";
        private const string Scope = "desktopnativebff:api.full";
        public OIDCAnonymousTokenClient(ILogger loggingService)
        {
            this.loggingService = loggingService;
        }
        public async Task<OAuthToken> GetAnonymousToken(OAuthToken oldToken, ISFHttpClientFactory httpClientFactory, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null old token, or one reported as almost expired, falls through to a network
            // request; any other token is handed back unchanged.
            if (oldToken != null && !oldToken.TokenAlmostExpired())
            {
                return oldToken;
            }
            try
            {
                return await GetAnonymousToken(httpClientFactory, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Callers therefore receive null for network errors, cancellation and error
                // statuses alike.
                loggingService.Error(ex, $"{LogTag} get anonymous oidc token failed");
                return null; 
            }
        }

        private async Task<OAuthToken> GetAnonymousToken(ISFHttpClientFactory httpClientFactory, CancellationToken cancellationToken)
        {
            // The host is built as auth.<tld>.io, where the middle part comes from the current
            // environment type.
            var audienceUrl = "https://auth." + OAuthHelper.GetOIDCOAuthTld(SFEnvironment.CurrentEnvironment.Type) + ".io/connect/token";
            using var request = new HttpRequestMessage(HttpMethod.Post, audienceUrl);
            var data = new Dictionary<string, string>
            {
                ["client_id"] = OAuthHelper.GetOIDCOAuthServiceClientId(),
                ["client_secret"] = OAuthHelper.GetOIDCOAuthServiceClientSecret(SFEnvironment.CurrentEnvironment.Type),
                ["grant_type"] = GrantType,
                ["resource"] = Resource,
                ["scope"] = Scope
            };
            // Sent as a form-encoded body, the format the OAuth2 token endpoint uses for this
            // grant.
            request.Content = new FormUrlEncodedContent(data);
            using var tokenResponse = await httpClientFactory.GetHttpClient()
                .SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (tokenResponse.IsSuccessStatusCode)
            {
                // A successful status with no content yields null, and the public overload logs
                // nothing further in that case.
                if (tokenResponse.Content == null)
                {
                    loggingService.Error($"{LogTag} get anonymous OIDC token response content is null");
                    return null;
                }

                var tokenResponseBody = await tokenResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                var tokenResult = JsonConvert.DeserializeObject<TokenResponse>(tokenResponseBody);
                // If the body deserializes to null, the null-conditionals still produce a token,
                // with null access token and type and ExpiresIn 0.
                var authToken = new OAuthToken
                {
                    AccessToken = tokenResult?.AccessToken,
                    TokenType = tokenResult?.TokenType,
                    ExpiresIn = tokenResult?.ExpiresIn ?? 0
                };
                loggingService.Info($"{LogTag} get anonymous OIDC token succeeded.");
                return authToken;
            }

            // For a non-success status this throws, and the public overload catches and logs the
            // exception.
            tokenResponse.EnsureSuccessStatusCode();
            return null;
        }
    }
}
