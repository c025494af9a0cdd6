// Stand-in for the identity provider (the OpenID Connect sign-in service at auth.{tld}.io), which can't be
// had here. It answers behind the servers' stand-in handler, in OpenID Connect's wire format.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client;
using Newtonsoft.Json;

namespace MeldaRix.Stubs.Servers
{
    /// <summary>
    /// The environments' identity providers (auth.{tld}.io, the tld from
    /// <see cref="OAuthHelper.GetOIDCOAuthTld"/>):
    /// GET connect/authorize signs in the user of the newest API store and redirects to redirect_uri
    /// with a new code and the given state;
    /// POST connect/token takes authorization_code (a code it issued, once, for the same client and
    /// redirect_uri, with a code_verifier whose S256 hash is the code_challenge), refresh_token (one it
    /// issued and has not revoked) and client_credentials (the service client id and secret), and
    /// refuses anything else with 400;
    /// GET connect/userinfo answers for a user's bearer token it issued, 401 otherwise.
    /// The tokens of one sign-in share a session; revoking it refuses them all.
    /// </summary>
    public static class IdentityProvider
    {
        private static readonly ConcurrentDictionary<string, Code> Codes = new ConcurrentDictionary<string, Code>();
        private static readonly ConcurrentDictionary<string, Session> AccessTokens = new ConcurrentDictionary<string, Session>();
        private static readonly ConcurrentDictionary<string, Session> RefreshTokens = new ConcurrentDictionary<string, Session>();

        /// <summary>Whether the access token is one it issued and has not revoked.</summary>
        public static bool IsValid(string accessToken)
        {
            return accessToken != null && AccessTokens.TryGetValue(accessToken, out var session) && !session.Revoked;
        }

        /// <summary>Revokes the session of the access token: its access and refresh tokens are refused from now on.</summary>
        public static void Revoke(string accessToken)
        {
            if (AccessTokens.TryGetValue(accessToken, out var session))
            {
                session.Revoked = true;
            }
        }

        /// <summary>The identity provider's answer, or null for a request it does not serve.</summary>
        internal static async Task<HttpResponseMessage> Answer(HttpRequestMessage request)
        {
            var environment = SFEnvironment.Environments.FirstOrDefault(e => string.Equals(request.RequestUri.Host, "auth." + OAuthHelper.GetOIDCOAuthTld(e.Type) + ".io", StringComparison.OrdinalIgnoreCase));
            var path = request.RequestUri.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            if (environment == null)
            {
                return null;
            }

            if (request.Method == HttpMethod.Get && path == "/connect/authorize")
            {
                return Authorize(StandInServers.ParseQuery(request.RequestUri.Query));
            }

            if (request.Method == HttpMethod.Post && path == "/connect/token")
            {
                var form = StandInServers.ParseQuery(request.Content == null ? null : await request.Content.ReadAsStringAsync().ConfigureAwait(false));
                return Token(form, environment.Type);
            }

            if (request.Method == HttpMethod.Get && path == "/connect/userinfo")
            {
                var token = request.Headers.Authorization?.Parameter;
                var user = IsValid(token) ? AccessTokens[token].User : null;
                return user == null
                    ? StandInServers.Answer(HttpStatusCode.Unauthorized, null)
                    : StandInServers.Answer(HttpStatusCode.OK, JsonConvert.SerializeObject(new { sub = user.Id, email = user.Email, name = user.FullName, subdomain = user.Account?.Subdomain }));
            }

            return null;
        }

        private static HttpResponseMessage Authorize(Dictionary<string, string> query)
        {
            query.TryGetValue("redirect_uri", out var redirectUri);
            query.TryGetValue("code_challenge", out var challenge);
            query.TryGetValue("state", out var state);
            var store = MeldaRixStore.All.LastOrDefault();
            if (store == null || string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(challenge)
                || !query.TryGetValue("response_type", out var responseType) || responseType != "code"
                || !query.TryGetValue("code_challenge_method", out var method) || method != "S256"
                || !query.TryGetValue("client_id", out var clientId) || clientId != OAuthHelper.GetOIDCOAuthClientId())
            {
                return Error("invalid_request");
            }

            var code = NewSecret();
            Codes[code] = new Code { Session = new Session { User = store.CurrentUser }, ClientId = clientId, RedirectUri = redirectUri, Challenge = challenge };
            var answer = new HttpResponseMessage(HttpStatusCode.Found);
            answer.Headers.Location = new Uri(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state ?? ""));
            return answer;
        }

        private static HttpResponseMessage Token(Dictionary<string, string> form, SFEnvironmentType environmentType)
        {
            form.TryGetValue("grant_type", out var grantType);
            form.TryGetValue("client_id", out var clientId);
            if (grantType == "authorization_code")
            {
                form.TryGetValue("code", out var codeValue);
                form.TryGetValue("redirect_uri", out var redirectUri);
                form.TryGetValue("code_verifier", out var verifier);
                return codeValue != null && Codes.TryRemove(codeValue, out var code)
                    && code.ClientId == clientId && code.RedirectUri == redirectUri && verifier != null && S256(verifier) == code.Challenge
                    ? Issue(code.Session)
                    : Error("invalid_grant");
            }

            if (grantType == "refresh_token")
            {
                form.TryGetValue("refresh_token", out var refreshToken);
                return refreshToken != null && RefreshTokens.TryGetValue(refreshToken, out var session) && !session.Revoked
                    ? Issue(session)
                    : Error("invalid_grant");
            }

            if (grantType == "client_credentials")
            {
                form.TryGetValue("client_secret", out var secret);
                return clientId == OAuthHelper.GetOIDCOAuthServiceClientId() && secret == OAuthHelper.GetOIDCOAuthServiceClientSecret(environmentType)
                    ? Issue(new Session())
                    : Error("invalid_client");
            }

            return Error("invalid_grant");
        }

        /// <summary>New tokens of the session: a client's token (no user) is an access token alone.</summary>
        private static HttpResponseMessage Issue(Session session)
        {
            var accessToken = NewSecret();
            AccessTokens[accessToken] = session;
            if (session.User == null)
            {
                return StandInServers.Answer(HttpStatusCode.OK, JsonConvert.SerializeObject(new { access_token = accessToken, token_type = "Bearer", expires_in = 3600 }));
            }

            var refreshToken = NewSecret();
            RefreshTokens[refreshToken] = session;
            return StandInServers.Answer(HttpStatusCode.OK, JsonConvert.SerializeObject(new { access_token = accessToken, refresh_token = refreshToken, id_token = NewSecret(), token_type = "Bearer", expires_in = 3600 }));
        }

        private static HttpResponseMessage Error(string error)
        {
            return StandInServers.Answer(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(new { error }));
        }

        private static string S256(string verifier)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        private static string NewSecret()
        {
            return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        }

        private sealed class Session
        {
            public User User;
            public bool Revoked;
        }

        private sealed class Code
        {
            public Session Session;
            public string ClientId;
            public string RedirectUri;
            public string Challenge;
        }
    }
}
