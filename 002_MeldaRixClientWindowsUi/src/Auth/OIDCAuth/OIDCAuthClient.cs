/*
 * Runs an OAuth2 authorization-code login with PKCE against the auth.{Tld}.io endpoints, and later
 * refreshes the tokens it got. A caller first sets up authParameters through InitAuthParameters
 * and takes a loopback address from GetRedirectUri. It then opens the URL from GetAuthCodeUri,
 * pulls the code out of the redirect with GetCodeFromResponse, and passes it to Authenticate,
 * which trades it for tokens and fetches user information. These steps share the code verifier,
 * expected state and redirect URI held in authParameters, so they must run on the same instance
 * and in that order. RefreshToken replaces authParameters with a fresh instance before it posts a
 * refresh grant.
 */
using Newtonsoft.Json;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;
using MeldaRix.Client.Windows.Cbfs.SFHttpClient;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace MeldaRix.Client.Windows.Ui.Auth.OIDCAuth
{
    public class OIDCAuthClient : IOIDCAuthClient
    {
        private static readonly string LogTag = "[OIDCAuthClient]";
        private readonly ILogger loggingService;
        private readonly ISFHttpClientFactory httpClientFactory;
        /// <summary>
        /// Shared by every request; it is null until an InitAuthParameters overload runs, and each
        /// such call replaces it with a new instance.
        /// </summary>
        private AuthParameters authParameters;
        public AuthParameters AuthParameters => authParameters;

        public OIDCAuthClient(ILogger loggingService, ISFHttpClientFactory httpClientFactory)
        {
            this.loggingService = loggingService;
            this.httpClientFactory = httpClientFactory;
        }

        public void InitAuthParameters(SFEnvironment environment)
        {
            InitAuthParameters(environment.Type);
            // The private overload leaves Scopes unset; only this public path fills them in for
            // the authorize URL.
            authParameters.Scopes = OAuthHelper.GetOIDCOAuthScopes();
        }

        public async Task<AuthenticationResponse> Authenticate(string authCode,CancellationToken ct = default(CancellationToken))
        {
            // Without InitAuthParameters there is no code verifier or endpoint host, so nothing is
            // sent.
            if (authParameters == null)
            {
                return new AuthenticationResponse() { Result = ResultType.AuthParametersError };
            }
            try
            {
                if (string.IsNullOrEmpty(authCode))
                {
                    return new AuthenticationResponse() { Result = ResultType.CodeError };
                }

                TokenResponse token = await GetToken(authCode, ct);
                // GetToken yields null when the verifier or the code is empty, or when a success
                // response has no content.
                if (token == null)
                {
                    return new AuthenticationResponse() { Result = ResultType.TokenError };
                }

                // A null result here still counts as Success and leaves UserInformation null.
                UserInformation userInformation = await GetUserInformation(token.AccessToken, ct);
                return new AuthenticationResponse() { UserInformation = userInformation, TokenResponse = token, Result = ResultType.Success };
            }
            catch (TaskCanceledException ex) when (ex.InnerException is System.TimeoutException)
            {
                // The filtered clause comes first, so a cancellation whose inner exception is a
                // TimeoutException becomes Timeout; every other TaskCanceledException, including
                // one caused by ct, falls through to UserCancel.
                loggingService.Error(ex, LogTag + " authentication has timeout exception");
                return new AuthenticationResponse() { Result = ResultType.Timeout };
            }
            catch (TaskCanceledException ex)
            {
                loggingService.Error(ex, LogTag + " authentication has cancel exception");
                return new AuthenticationResponse() { Result = ResultType.UserCancel };
            }
            catch (HttpRequestException ex)
            {
                // Non-success statuses arrive here through EnsureSuccessStatusCode in GetToken or
                // GetUserInformation.
                loggingService.Error(ex, LogTag + " authentication has httpRequest exception");
                return new AuthenticationResponse() { Result = ResultType.HttpError };

            }
            catch (System.Exception ex)
            {
                loggingService.Error(ex, LogTag + " authentication has exception");
                return new AuthenticationResponse() { Result = ResultType.UnknownError };
            }
        }


        public async Task<OAuthToken> RefreshToken(OAuthToken oldAuthToken, CancellationToken ct = default(CancellationToken))
        {
            // Rebuilt from the current environment on every call, so a refresh does not depend on
            // an earlier login on this instance. It also discards that login's verifier, state and
            // redirect URI.
            InitAuthParameters(SFEnvironment.CurrentEnvironment.Type);
            if (!VerifyRefreshTokenParameters(oldAuthToken))
            {
                // Null for a missing token or an empty refresh token; callers also get null for
                // any failure below, so the two cases look the same.
                return null;
            }
            try
            {
                return await GetTokenByRefresh(oldAuthToken, ct);
            }
            catch (Exception ex)
            {
                loggingService.Error(ex, LogTag + " refresh oidc token failed");
                return null;
            }
        }

        private async Task<OAuthToken> GetTokenByRefresh(OAuthToken oldAuthToken, CancellationToken ct)
        {
            string url = $"https://auth.{authParameters.Tld}.io/connect/token";

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = authParameters.ClientId,
                    ["grant_type"] = authParameters.GrantTypeForRefreshToken,
                    ["refresh_token"] = oldAuthToken.RefreshToken
                });

                using (var tokenResponse = await httpClientFactory.GetHttpClient().SendAsync(request, ct))
                {
                    if (tokenResponse.IsSuccessStatusCode)
                    {
                        if (tokenResponse.Content == null)
                        {
                            loggingService.Error(LogTag + " authentication refresh token response content is null");
                            return null;
                        }

                        // JSON that deserializes to null still yields a token object, with null
                        // strings and an ExpiresIn of 0.
                        var token = JsonConvert.DeserializeObject<TokenResponse>(await tokenResponse.Content.ReadAsStringAsync());

                        // Subdomain and the two control-plane values are carried over from the old
                        // token rather than read from the response.
                        var oauthToken = new OAuthToken()
                        {
                            AccessToken = token?.AccessToken,
                            RefreshToken = token?.RefreshToken,
                            TokenType = token?.TokenType,

                            Subdomain = oldAuthToken.Subdomain,
                            ApiControlPlane = oldAuthToken.ApiControlPlane,
                            ApplicationControlPlane = oldAuthToken.ApplicationControlPlane,

                            ExpiresIn = token?.ExpiresIn ?? 0,
                            Properties = new Dictionary<string, string>()
                        };

                        // The ID token is kept in Properties only when the response holds a
                        // non-empty one.
                        if (!string.IsNullOrEmpty(token?.IdToken))
                        {
                            oauthToken.Properties["id_token"] = token.IdToken;
                        }

                        loggingService.Info(LogTag + " refresh OIDC token succeeded.");
                        return oauthToken;
                    }

                    // The status is not a success here, so this throws HttpRequestException, which
                    // RefreshToken catches and turns into null; the return below is not reached.
                    tokenResponse.EnsureSuccessStatusCode();
                    return null;
                }
            }
        }

        private int GetRandomUnusedPort()
        {
            // Port 0 asks the operating system for any free loopback port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping releases the port, so it is free at this moment but not reserved for
            // whoever binds it next.
            listener.Stop();
            return port;
        }

        private void InitAuthParameters(SFEnvironmentType environmentType)
        {
            // The client id takes no argument; only the top-level domain varies with
            // environmentType.
            var clientId = OAuthHelper.GetOIDCOAuthClientId();
            var tld = OAuthHelper.GetOIDCOAuthTld(environmentType);
            authParameters = new AuthParameters(tld, clientId);
        }

        private async Task<TokenResponse> GetToken(string authCode, CancellationToken ct = default(CancellationToken))
        {
            // Returning null makes Authenticate report TokenError without any network call.
            if (!VerifyAuthTokenParameters(authParameters.CodeVerifier, authCode))
            {
                return null;
            }

            string url = $"https://auth.{authParameters.Tld}.io/connect/token";

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // redirect_uri is the value that GetAuthCodeUri stored, so the exchange repeats
                // the exact redirect used in the authorize request. code_verifier lets the server
                // check it against the S256 challenge sent there.
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = authParameters.ClientId,
                    ["grant_type"] = authParameters.GrantTypeForAuth,
                    ["redirect_uri"] = authParameters.RedirectUri,
                    ["code"] = authCode,
                    ["code_verifier"] = authParameters.CodeVerifier
                });

                using (var tokenResponse = await httpClientFactory.GetHttpClient().SendAsync(request, ct))
                {
                    if (tokenResponse.IsSuccessStatusCode)
                    {
                        if (tokenResponse.Content == null)
                        {
                            loggingService.Error(LogTag + " authentication token response content is null");
                            return null;
                        }
                        return JsonConvert.DeserializeObject<TokenResponse>(await tokenResponse.Content.ReadAsStringAsync());
                    }

                    loggingService.Error(LogTag + " authentication has exception during getting token");
                    // Throws HttpRequestException for the failed status, which Authenticate maps
                    // to HttpError.
                    tokenResponse.EnsureSuccessStatusCode();
                    return null;
                }
            }
        }

        private async Task<UserInformation> GetUserInformation(string accessToken, CancellationToken ct = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                return null;
            }
            string url = $"https://auth.{authParameters.Tld}.io/connect/userinfo";

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The access token from GetToken is sent as a Bearer credential.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                using (var response = await httpClientFactory.GetHttpClient().SendAsync(request, ct))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        if (response.Content == null)
                        {
                            loggingService.Error(LogTag + " authentication user information response content is null");
                            return null;
                        }
                        return JsonConvert.DeserializeObject<UserInformation>(await response.Content.ReadAsStringAsync());
                    }

                    loggingService.Error(LogTag + " authentication has exception during getting user information");
                    response.EnsureSuccessStatusCode();
                    return null;
                }
            }
        }

        public string GetAuthCodeUri(string redirectUri)
        {
            if (authParameters == null)
            {
                return string.Empty;
            }

            // Stored so that GetToken later posts the same redirect URI.
            authParameters.RedirectUri = redirectUri;
            string codeChallenge = string.Empty;
            string state = string.Empty;

            try
            {
                // If either read throws, the values stay empty and the check below rejects them.
                codeChallenge = GetCodeChallenge(authParameters.CodeVerifier);
                state = authParameters.ExpectedState;
            }
            catch (Exception ex)
            {
                loggingService.Error(ex, LogTag + " Get auth code urls has invalid parameters");
            }

            if (!VerifyAuthCodeParameters(authParameters.CodeVerifier, codeChallenge, state))
            {
                loggingService.Error(LogTag + " Get auth code urls has invalid parameters(empty)");
                return string.Empty;
            }

            // code_challenge_method=S256 tells the server that the challenge is the Base64Url
            // SHA-256 of the verifier that GetToken will send later.
            string uri = $"https://auth.{authParameters.Tld}.io/connect/authorize?response_type=code&client_id={authParameters.ClientId}&redirect_uri={authParameters.RedirectUri}&scope={authParameters.Scopes}&code_challenge={codeChallenge}&code_challenge_method=S256&state={state}";

            if (!string.IsNullOrEmpty(authParameters.Subdomain))
            {
                // %20 separates the idp and tenant hints within the single acr_values parameter.
                uri += $"&acr_values=idp:meldarix%20tenant:{authParameters.Subdomain}";
            }

            return uri;
        }

        public string GetRedirectUri(int? port)
        {
            if (port == null)
            {
                port = GetRandomUnusedPort();
            }
            return $"http://127.0.0.1:{port}/meldarixwindowsauth";
        }

        public string GetCodeFromResponse(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                loggingService.Info($"{LogTag} url is not valid for getting code");
                return string.Empty;
            }
            int index = url.IndexOf('?');
            if (index < 0)
            {
                loggingService.Info($"{LogTag} index of question mark is not valid for getting code");
                return string.Empty;
            }
            // The substring keeps the leading '?', which ParseQueryString skips. For example,
            // "...meldarixwindowsauth?code=abc&state=xyz" gives the code "abc" when "xyz" is the
            // expected state.
            var query = url.Substring(index);
            if (string.IsNullOrEmpty(query))
            {
                loggingService.Info($"{LogTag} query is not valid for getting code");
                return string.Empty;
            }

            NameValueCollection queryData = HttpUtility.ParseQueryString(query);
            string state = queryData["state"];

            // Rejecting a missing or different state ties the redirect to the authorize URL this
            // instance built; this step needs authParameters to be set.
            if (string.IsNullOrEmpty(state) || !authParameters.ExpectedState.Equals(state))
            {
                loggingService.Error(LogTag + " received invalid state during login");
                return string.Empty;
            }
            // Null when the query has no code parameter.
            return queryData["code"];
        }

        #region Helpers

        private string GetCodeChallenge(string codeVerifier)
        {
            if (!string.IsNullOrEmpty(codeVerifier))
            {
                using (var sha256 = SHA256.Create())
                {
                    // The verifier's ASCII bytes are hashed with SHA-256 and Base64Url-encoded,
                    // with no padding and '-' and '_' in place of '+' and '/'. This gives the S256
                    // challenge.
                    var challengeBytes = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
                    return Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(challengeBytes);
                }
            }
            // An empty verifier gives an empty challenge, which VerifyAuthCodeParameters then
            // rejects.
            return string.Empty;
        }

        private bool VerifyAuthCodeParameters(string codeVerifier, string codeChallenge, string state)
        {
            return !string.IsNullOrEmpty(codeVerifier) && !string.IsNullOrEmpty(codeChallenge) && !string.IsNullOrEmpty(state);
        }

        private bool VerifyAuthTokenParameters(string codeVerifier, string authCode)
        {
            return !string.IsNullOrEmpty(codeVerifier) && !string.IsNullOrEmpty(authCode);
        }

        private bool VerifyRefreshTokenParameters(OAuthToken oAuthToken)
        {
            // authParameters is checked as well because GetTokenByRefresh reads its Tld and
            // ClientId.
            return oAuthToken != null && !string.IsNullOrEmpty(oAuthToken.RefreshToken) && authParameters != null;
        }
        #endregion
    }
}
