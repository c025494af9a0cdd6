// Stand-in for the product's API SDK (MeldaRix.Api.Client.Security.Authentication.OAuth2) and for the shared client
// library's environments and sign-in settings (MeldaRix.Client.SFEnvironment, MeldaRix.Client.OAuthHelper), which are not in this repo.
using System;
using MeldaRix.Client;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Exceptions;

namespace MeldaRix.Api.Client.Security.Authentication.OAuth2
{
    public interface IOAuthResponse
    {
        IDictionary<string, string> Properties { get; }

        void Fill(IDictionary<string, string> values);
    }

    public abstract class OAuthResponseBase : IOAuthResponse
    {
        public IDictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        public string ApplicationControlPlane { get; set; }

        public string ApiControlPlane { get; set; }

        public string Subdomain { get; set; }

        public virtual void Fill(IDictionary<string, string> values)
        {
            foreach (var pair in values)
            {
                switch (pair.Key)
                {
                    case "appcp":
                        ApplicationControlPlane = pair.Value;
                        break;
                    case "apicp":
                        ApiControlPlane = pair.Value;
                        break;
                    case "subdomain":
                        Subdomain = pair.Value;
                        break;
                    default:
                        Properties[pair.Key] = pair.Value;
                        break;
                }
            }
        }

        public Uri GetUri()
        {
            if (string.IsNullOrEmpty(Subdomain) || string.IsNullOrEmpty(ApiControlPlane))
            {
                return null;
            }

            return new Uri($"https://{Subdomain}.{ApiControlPlane}/sf/v3/");
        }
    }

    public class OAuthToken : OAuthResponseBase
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public string TokenType { get; set; }

        public long ExpiresIn { get; set; }

        public override void Fill(IDictionary<string, string> values)
        {
            var rest = new Dictionary<string, string>();
            foreach (var pair in values)
            {
                switch (pair.Key)
                {
                    case "access_token":
                        AccessToken = pair.Value;
                        break;
                    case "refresh_token":
                        RefreshToken = pair.Value;
                        break;
                    case "token_type":
                        TokenType = pair.Value;
                        break;
                    case "expires_in":
                        long.TryParse(pair.Value, out var seconds);
                        ExpiresIn = seconds;
                        break;
                    default:
                        rest[pair.Key] = pair.Value;
                        break;
                }
            }

            base.Fill(rest);
        }
    }

    public class OAuthAuthorizationCode : OAuthResponseBase
    {
        public string Code { get; set; }

        public string State { get; set; }

        public string DeviceId { get; set; }

        public override void Fill(IDictionary<string, string> values)
        {
            var rest = new Dictionary<string, string>();
            foreach (var pair in values)
            {
                switch (pair.Key)
                {
                    case "code":
                        Code = pair.Value;
                        break;
                    case "state":
                        State = pair.Value;
                        break;
                    case "deviceId":
                    case "device_id":
                        DeviceId = pair.Value;
                        break;
                    default:
                        rest[pair.Key] = pair.Value;
                        break;
                }
            }

            base.Fill(rest);
        }
    }

    public class OAuthError : OAuthResponseBase
    {
        public string Error { get; set; }

        public string ErrorDescription { get; set; }

        public override void Fill(IDictionary<string, string> values)
        {
            var rest = new Dictionary<string, string>();
            foreach (var pair in values)
            {
                if (pair.Key == "error")
                {
                    Error = pair.Value;
                }
                else if (pair.Key == "error_description")
                {
                    ErrorDescription = pair.Value;
                }
                else
                {
                    rest[pair.Key] = pair.Value;
                }
            }

            base.Fill(rest);
        }
    }

    /// <summary>
    /// Reads the OAuth response that the sign-in page passes on the completion URL.
    /// </summary>
    public class OAuth2AuthenticationHelper
    {
        private readonly Uri completionUri;

        public OAuth2AuthenticationHelper(Uri completionUri)
        {
            this.completionUri = completionUri;
        }

        public OAuth2AuthenticationHelper(string completionUrl)
            : this(new Uri(completionUrl))
        {
        }

        public bool IsComplete(Uri navigationUri, out IOAuthResponse response)
        {
            response = null;
            if (navigationUri == null || completionUri == null)
            {
                return false;
            }

            if (!string.Equals(navigationUri.GetLeftPart(UriPartial.Path), completionUri.GetLeftPart(UriPartial.Path), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var values = ParseQuery(navigationUri.Query);
            foreach (var pair in ParseQuery(navigationUri.Fragment))
            {
                values[pair.Key] = pair.Value;
            }

            OAuthResponseBase result;
            if (values.ContainsKey("error"))
            {
                result = new OAuthError();
            }
            else if (values.ContainsKey("code"))
            {
                result = new OAuthAuthorizationCode();
            }
            else if (values.ContainsKey("access_token"))
            {
                result = new OAuthToken();
            }
            else
            {
                return false;
            }

            result.Fill(values);
            response = result;
            return true;
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var values = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(query))
            {
                return values;
            }

            foreach (var part in query.TrimStart('?', '#').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = part.IndexOf('=');
                var key = Uri.UnescapeDataString(index < 0 ? part : part.Substring(0, index));
                var value = index < 0 ? string.Empty : Uri.UnescapeDataString(part.Substring(index + 1).Replace('+', ' '));
                values[key] = value;
            }

            return values;
        }
    }

    public interface IOAuthService
    {
        string ClientId { get; set; }

        string ClientSecret { get; set; }

        string GetAuthorizationUrl(string domain, string responseType, string clientId, string redirectUrl, string state, Dictionary<string, string> additionalQueryStringParams = null, string subdomain = "secure");

        Task<OAuthToken> ExchangeAuthorizationCodeAsync(OAuthAuthorizationCode code, CancellationToken cancellationToken = default(CancellationToken));

        Task<OAuthToken> RefreshOAuthTokenAsync(OAuthToken token, CancellationToken cancellationToken = default(CancellationToken));
    }

    /// <summary>
    /// Builds authorization URLs and hands out tokens. Tokens are issued by the client's own
    /// in-memory store for its signed-in user: a code from the sign-in page or a refresh token is
    /// exchanged for a fresh access token; an empty code or refresh token is refused.
    /// </summary>
    public class OAuthService : IOAuthService
    {
        private readonly IMeldaRixClient client;

        public OAuthService(IMeldaRixClient client, string clientId, string clientSecret)
        {
            this.client = client;
            ClientId = clientId;
            ClientSecret = clientSecret;
        }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string GetAuthorizationUrl(string domain, string responseType, string clientId, string redirectUrl, string state, Dictionary<string, string> additionalQueryStringParams = null, string subdomain = "secure")
        {
            var query = new List<string>
            {
                "response_type=" + Uri.EscapeDataString(responseType ?? string.Empty),
                "client_id=" + Uri.EscapeDataString(clientId ?? string.Empty),
                "redirect_uri=" + Uri.EscapeDataString(redirectUrl ?? string.Empty),
                "state=" + Uri.EscapeDataString(state ?? string.Empty)
            };
            if (additionalQueryStringParams != null)
            {
                query.AddRange(additionalQueryStringParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
            }

            return $"https://{subdomain}.{domain}/oauth/authorize?{string.Join("&", query)}";
        }

        /// <summary>
        /// Both exchange methods ignore the cancellation token and never use ClientSecret. Each
        /// returns a token that IssueToken builds on the spot from two random GUIDs in hex, with a
        /// fixed lifetime of 8 × 60 × 60 = 28800 seconds, and makes no request. Under OAuth 2.0, a
        /// code or refresh-token exchange is instead a request to the authorization server's token
        /// endpoint, which sends back the tokens the server issued.
        /// </summary>
        public Task<OAuthToken> ExchangeAuthorizationCodeAsync(OAuthAuthorizationCode code, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(code?.Code))
            {
                return Task.FromException<OAuthToken>(new OAuthErrorException { Error = new OAuthError { Error = "invalid_grant", ErrorDescription = "The authorization code is missing." } });
            }

            return Task.FromResult(IssueToken(code));
        }

        public Task<OAuthToken> RefreshOAuthTokenAsync(OAuthToken token, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(token?.RefreshToken))
            {
                return Task.FromException<OAuthToken>(new OAuthErrorException { Error = new OAuthError { Error = "invalid_grant", ErrorDescription = "The refresh token is missing." } });
            }

            return Task.FromResult(IssueToken(token));
        }

        private OAuthToken IssueToken(OAuthResponseBase grant)
        {
            var store = (client as InternalMeldaRixClient)?.Store;
            var user = store?.CurrentUser;
            var host = client?.BaseUri?.Host ?? SFEnvironment.CurrentEnvironment.V3HostName;
            var firstDot = host.IndexOf('.');
            var token = new OAuthToken
            {
                AccessToken = NewSecret(),
                RefreshToken = NewSecret(),
                TokenType = "bearer",
                ExpiresIn = 8 * 60 * 60,
                Subdomain = grant.Subdomain ?? store?.Account.Subdomain ?? (firstDot > 0 ? host.Substring(0, firstDot) : host),
                ApiControlPlane = grant.ApiControlPlane ?? (firstDot > 0 ? host.Substring(firstDot + 1) : SFEnvironment.CurrentEnvironment.ApiControlPlane),
                ApplicationControlPlane = grant.ApplicationControlPlane ?? SFEnvironment.CurrentEnvironment.AppControlPlane
            };
            if (user != null)
            {
                token.Properties["user_id"] = user.Id;
            }

            return token;
        }

        private static string NewSecret()
        {
            return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        }
    }
}

namespace MeldaRix.Client
{
    public enum SFEnvironmentType
    {
        Production,
        Test,
        Personal,
        Local
    }

    /// <summary>A service environment: its type and the host names its calls go to.</summary>
    public class SFEnvironment
    {
        public static readonly System.Collections.Generic.List<SFEnvironment> Environments = new System.Collections.Generic.List<SFEnvironment>
        {
            new SFEnvironment("Production", SFEnvironmentType.Production, "meldarix.example"),
            new SFEnvironment("Test", SFEnvironmentType.Test, "meldarixtest.example"),
            new SFEnvironment("Local", SFEnvironmentType.Local, "localhost"),
        };

        public SFEnvironment(string name, SFEnvironmentType type, string domain)
        {
            Name = name;
            Type = type;
            V3HostName = domain;
            BFFHostName = "bff." + domain;
            ApiControlPlane = domain;
            AppControlPlane = domain;
        }

        public static SFEnvironment CurrentEnvironment { get; set; } = Environments[0];

        public static string Subdomain { get; set; }

        /// <summary>Whether an application control plane is one of the EU ones.</summary>
        public static bool IsEuAppControlPlane(string appControlPlane)
        {
            return !string.IsNullOrEmpty(appControlPlane) && appControlPlane.EndsWith(".eu", System.StringComparison.OrdinalIgnoreCase);
        }

        public string Name { get; }

        public SFEnvironmentType Type { get; }

        public string V3HostName { get; set; }

        public string BFFHostName { get; set; }

        public string ApiControlPlane { get; set; }

        public string AppControlPlane { get; set; }

        public static SFEnvironment GetEnvironmentByName(string name)
        {
            return Environments.Find(e => string.Equals(e.Name, name, System.StringComparison.OrdinalIgnoreCase)) ?? Environments[0];
        }
    }

    /// <summary>
    /// The sign-in settings of each environment: the client ids the program signs in with, the
    /// identity provider's domain and scopes, and the desktop BFF address. Nothing here is a
    /// secret of a real service.
    /// </summary>
    public static class OAuthHelper
    {
        private const string OAuthClientIdPrefix = "meldarix-windows";

        public static string GetOAuthClientId(SFEnvironmentType environmentType)
        {
            return OAuthClientIdPrefix + "-" + environmentType.ToString().ToLowerInvariant();
        }

        public static string GetOAuthClientSecret(SFEnvironmentType environmentType)
        {
            return Sign(GetOAuthClientId(environmentType));
        }

        public static string GetOIDCOAuthClientId()
        {
            return OAuthClientIdPrefix + "-oidc";
        }

        public static string GetOIDCOAuthServiceClientId()
        {
            return OAuthClientIdPrefix + "-oidc-service";
        }

        public static string GetOIDCOAuthServiceClientSecret(SFEnvironmentType environmentType)
        {
            return Sign(GetOIDCOAuthServiceClientId() + "-" + environmentType.ToString().ToLowerInvariant());
        }

        public static string GetOIDCOAuthScopes()
        {
            return "openid profile email offline_access";
        }

        /// <summary>The second-level domain of the environment's identity provider, e.g. "meldarix" for auth.meldarix.io.</summary>
        public static string GetOIDCOAuthTld(SFEnvironmentType environmentType)
        {
            switch (environmentType)
            {
                case SFEnvironmentType.Production:
                    return "meldarix-example";
                default:
                    return "meldarix-example-" + environmentType.ToString().ToLowerInvariant();
            }
        }

        public static string GetDesktopNativeBffBaseUrl(SFEnvironmentType environmentType)
        {
            var environment = SFEnvironment.Environments.Find(e => e.Type == environmentType) ?? SFEnvironment.CurrentEnvironment;
            return "https://" + environment.BFFHostName + "/";
        }

        private static string Sign(string value)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
                return System.Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
