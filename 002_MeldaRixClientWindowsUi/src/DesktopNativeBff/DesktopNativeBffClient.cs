/*
 * Sends authenticated HTTP requests to the desktop native BFF for the current environment and
 * turns JSON replies into typed results. Every request goes through PrepareAndCallRequest. It
 * picks either the user token, after a best-effort refresh, or a cached anonymous token, and it
 * rejects a token that is null or not OIDC before adding it as a Bearer header. ExecuteQuery tries
 * a request up to twice before throwing on the status. LogoutAsync sends a DELETE to the logout
 * endpoint. If that succeeds with an OIDC user token, it then opens the identity provider's
 * end-session page in the browser.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.OIDCAnonymousToken;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.SFHttpClient;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using MeldaRix.Client.Services;
using System.Security.Principal;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Client.Windows.Ui.Auth;

namespace MeldaRix.Client.Windows.Ui.DesktopNativeBff
{
    /// <summary>
    /// Makes requests to Desktop Native BFF APIs
    /// </summary>
    public class DesktopNativeBffClient : IDesktopNativeBffClient
    {
        /// <summary>
        /// Relative path appended to the BFF base URL, so the result depends on that base URL
        /// ending in a slash.
        /// </summary>
        private const string LogoutPath = "api/v1/Logout";

        /// <summary>
        /// User token, replaced only by SetToken and read by GetTokenAsync and GetToken.
        /// </summary>
        private OAuthToken token;
        /// <summary>
        /// Cached anonymous token, passed back to the anonymous-token client on each GetAnonToken
        /// call and overwritten with whatever it returns.
        /// </summary>
        private OAuthToken serviceToken;
        private readonly ISFHttpClientFactory sfHttpClientFactory;
        private readonly ILogger loggingService;
        private readonly IOIDCAnonymousTokenClient oidcAnonymousTokenClient;

        private const string LogTag = "[DesktopNativeBffClient]";

        public DesktopNativeBffClient(
            ILogger logger,
            ISFHttpClientFactory sfHttpClientFactory,
            IOIDCAnonymousTokenClient oidcAnonymousTokenClient)
        {
            this.sfHttpClientFactory = sfHttpClientFactory;
            this.loggingService = logger;
            this.oidcAnonymousTokenClient = oidcAnonymousTokenClient;
        }

        public void SetToken(OAuthToken newToken)
        {
            token = newToken;
        }

        /// <summary>
        /// Get current oauth token from library
        /// </summary>
        /// <returns>OAuthToken.</returns>
        public async Task<OAuthToken> GetTokenAsync()
        {
            // Refresh failures are logged and swallowed inside BestEffortEarlyRefresh, so the
            // current token is returned even when the refresh fails.
            await BestEffortEarlyRefresh()
                .ConfigureAwait(false);

            return token;
        }

        /// <summary>
        /// Execute quantum api query.
        /// </summary>
        /// <param name="url">quantum api url.</param>
        /// <param name="parameters">query parameters.</param>
        /// <typeparam name="TResult">expected return type of the query.</typeparam>
        /// <param name="needAnonToken">Anon OAuth Token is needed or not</param>
        /// <returns>quantum api call result.</returns>
        public async Task<TResult> ExecuteQuery<TResult>(HttpMethod method, string url, bool needAnonToken, Dictionary<string, string> parameters = default, CancellationToken ct = default)
        {
            // The base URL is looked up on every call, so it follows the current environment at
            // the time of the query.
            var environmentTld = OAuthHelper.GetDesktopNativeBffBaseUrl(SFEnvironment.CurrentEnvironment.Type);
            var queryUrl = environmentTld + url;

            if (needAnonToken)
            {
                loggingService.Info($"{LogTag} {url} needs anon token.");
            }

            // Counts failed attempts. The loop exits by returning a result, or by throwing once
            // one retry has also failed, giving at most two requests.
            int retries = 0;
            while (true)
            {
                // The first attempt waits 0 ms and the retry waits 1000 ms. Cancelling ct during
                // the wait throws.
                await Task.Delay(retries * 1000, ct).ConfigureAwait(false);

                // A fresh request message is built on each attempt, because a sent
                // HttpRequestMessage cannot be sent again.
                using (var request = new HttpRequestMessage(method, queryUrl))
                using (var tokenResponse = await PrepareAndCallRequest(needAnonToken, parameters, ct, request).ConfigureAwait(false))
                {
                    if (tokenResponse.IsSuccessStatusCode)
                    {
                        // A success status with null content yields default(TResult), for example
                        // false for the bool end-of-life flag.
                        if(tokenResponse.Content == null)
                        {
                            loggingService.Error(
                                $"{LogTag} response content is null");
                            
                            return default;
                        }

                        var rawResponse = await tokenResponse.Content
                            .ReadAsStringAsync().ConfigureAwait(false);

                        // Invalid or mismatched JSON throws from the deserializer and is not
                        // retried.
                        return JsonConvert.DeserializeObject<TResult>(rawResponse);
                    }

                    // On the first failure retries is 0, so the loop retries. On the second
                    // failure retries is 1, and the status is thrown.
                    if (retries >= 1)
                    {
                        loggingService.Error($"{LogTag} {url}: retry times arrive limitation: {tokenResponse.StatusCode}");

                        // Throws HttpRequestException, since the status here is never a success.
                        tokenResponse.EnsureSuccessStatusCode();
                    }
                }

                // Reached only after a non-success response on the first attempt.
                retries++;
            }
        }

        /// <summary>
        /// Logs out by calling an API to revoke existing anon and oidc oauthtokens for this 
        /// device/user/session/client id.
        /// </summary>
        public async Task LogoutAsync(CancellationToken ct = default)
        {
            // Process 1: Revoke OIDC token
            var environmentTld = OAuthHelper.GetDesktopNativeBffBaseUrl(SFEnvironment.CurrentEnvironment.Type);
            var logoutApi = environmentTld + LogoutPath;

            using var request = new HttpRequestMessage(HttpMethod.Delete, logoutApi);
            // A missing or non-OIDC token throws here, outside the try below, so LogoutAsync fails
            // before any browser step.
            using var response = await PrepareAndCallRequest(false, null, ct, request).ConfigureAwait(false);

            // Process 2: Revoke session token
            try
            {
                var currentToken = GetToken();

                // The browser end-session step is skipped when the DELETE failed, the token is
                // null or the token is not OIDC. All three cases log the same warning.
                if (!response.IsSuccessStatusCode || currentToken is null || !currentToken.IsOidcToken())
                {
                    loggingService.Warn("[DesktopNativeBffClient] OIDC end-session skipped: non-OIDC token.");
                    return;
                }
                
                var oidcClient = ServiceLocator.Current
                  .GetInstance<MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth.IOIDCAuthClient>();
    
                // If this client initated the logout session, then OIDCWebPopAuth should have the value. Otherwise use default.
                // process 2. revoke oidc session token
                string logoutTld = oidcClient.AuthParameters?.Tld ?? OAuthHelper.GetOIDCOAuthTld(SFEnvironment.CurrentEnvironment.Type);
                string logoutPath = "connect/endsession";
                string logoutUrl = $"https://auth.{logoutTld}.io/{logoutPath}";
      
                // The id token is read from the identity service's local user, not from the token
                // field used for the DELETE.
                string? idToken = GetIdTokenOrNull();
                if (!string.IsNullOrEmpty(idToken))
                {
                    // Escaping keeps characters in the token from breaking the query string.
                    string endSessionPath = "id_token_hint="+Uri.EscapeDataString(idToken);
                    string logoutApiParam = logoutUrl + "?" + endSessionPath;
                   
                    loggingService.Info("[DesktopNativeBffClient] Opening browser for OIDC end-session");
                    // UseShellExecute makes the shell open the URL in the default browser instead
                    // of running it as a file.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = logoutApiParam,
                        UseShellExecute = true
                    });
                }
                else
                {
                    loggingService.Warn("[DesktopNativeBffClient] OIDC end-session skipped: no id_token available.");
                }
            }
            catch (Exception e)
            {
                // Failures after the DELETE are logged and not rethrown, so logout still
                // completes.
                loggingService.Error(e, "[DesktopNativeBffClient] OIDC end-session call failed");
            }
        }

        /// <summary>
        /// Returns the "id_token" property of the local user's OAuth token. It returns null when
        /// the identity service, user, token or properties are missing, when the key is absent, or
        /// when resolving them throws.
        /// </summary>
        private static string? GetIdTokenOrNull()
        {
            try
            {
                var identityService = Ioc.ServiceLocator?.GetInstance<IIdentityService>();
    
                if (identityService?.LocalUser?.OAuthToken?.Properties is null)
                    return null;
    
                return identityService.LocalUser.OAuthToken.Properties.TryGetValue("id_token", out var idToken)
                    ? idToken// return token
                    : null;// no token
            }
            catch
            {
                return null;
            }
        }

        private async Task<HttpResponseMessage> PrepareAndCallRequest(
            bool needAnonToken,
            Dictionary<string, string> parameters,
            CancellationToken ct,
            HttpRequestMessage request)
        {
            // Only the user-token path runs BestEffortEarlyRefresh, through GetTokenAsync.
            var tokenToUse = needAnonToken
                ? await GetAnonToken().ConfigureAwait(false)
                : await GetTokenAsync();

            var tokenToUseIsOidc = tokenToUse.IsOidcToken();
            // Throws OIDCTokenNotValidException rather than sending a request without a usable
            // bearer token.
            if (tokenToUse == null || !tokenToUseIsOidc)
            {
                throw new OIDCTokenNotValidException($"token is not valid, token is null? {tokenToUse == null}, oidc token? {tokenToUseIsOidc}");
            }
            
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenToUse.AccessToken);

            if (parameters != null)
            {
                // Parameters are sent as a form-encoded body, not as a query string, whatever the
                // HTTP method.
                request.Content = new FormUrlEncodedContent(parameters);
            }

            // The caller owns the returned response and disposes it.
            var response = await sfHttpClientFactory.GetHttpClient()
                .SendAsync(request, ct).ConfigureAwait(false);
            return response;
        }

        private async Task<OAuthToken> GetAnonToken()
        {
            serviceToken = await oidcAnonymousTokenClient.GetAnonymousToken(serviceToken, sfHttpClientFactory).ConfigureAwait(false);
            return serviceToken;
        }
        
        private async Task BestEffortEarlyRefresh()
        {
            try
            {
                // With no service locator or no registered ITokenRefresher, no refresh is tried.
                var refresher = Ioc.ServiceLocator?.GetInstance<ITokenRefresher>();
                if (refresher == null)
                {
                    return;
                }
                await refresher.RefreshIfExpired().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                loggingService.Error(e, $"{LogTag} refresh failed");
            }
        }

        /// <summary>
        /// Returns the stored token without refreshing, unlike GetTokenAsync.
        /// </summary>
        internal OAuthToken GetToken()
        {
            return token;
        }
    }
}
