// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Auth and its sub-namespaces), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Cbfs.Auth
{
    /// <summary>Keeps the device id of this installation.</summary>
    public interface IAuthRegistryWrapper
    {
        string? GetDeviceId();

        void SetDeviceId(string deviceId);
    }

    /// <summary>Keeps the device id in the current user's app key (value "DeviceId"), so the next start reads it back.</summary>
    public class AuthRegistryWrapper : IAuthRegistryWrapper
    {
        public const string DeviceIdValueName = "DeviceId";

        public string? GetDeviceId()
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(Helpers.ExplorerRegistryWrapper.AppKeyPath))
            {
                return key?.GetValue(DeviceIdValueName) as string;
            }
        }

        public void SetDeviceId(string deviceId)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Helpers.ExplorerRegistryWrapper.AppKeyPath))
            {
                key.SetValue(DeviceIdValueName, deviceId);
            }
        }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth
{
    /// <summary>Starts the sign-in to a connector folder.</summary>
    public interface IConnectorAuthInitiator
    {
        Task InitiateConnectorAuth(MeldaRix.Client.Windows.Models.Types.InternalPath folderPath);
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth.SSO
{
    /// <summary>Signs in to connectors through single sign-on.</summary>
    public interface IConnectorSsoAuthService
    {
        Task Load();

        void Unload();

        Task AuthenticateConnectorsForVda();
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.Logout
{
    public enum LogoutReason
    {
        User,
        NoCache,
        TokenRevoke,
        RemoteWipe,
        UserInitiatedWithPreserveCache,
        UserInitiatedWithClearCache,
        UserInitiatedResetApp,
        ConfirmedOption3,
        ConfirmedOption4,
    }

    public static class LogoutReasonExtensions
    {
        /// <summary>Whether the app restarts after a logout for this reason.</summary>
        public static bool RequiresAppRestart(this LogoutReason reason) =>
            reason == LogoutReason.UserInitiatedResetApp || reason == LogoutReason.RemoteWipe;

        /// <summary>Whether the login window follows a logout for this reason.</summary>
        public static bool ShouldBeFollowedByRelogin(this LogoutReason reason) =>
            reason != LogoutReason.RemoteWipe && reason != LogoutReason.UserInitiatedResetApp;

        /// <summary>Whether the local cache is deleted on a logout for this reason.</summary>
        public static bool ClearsCache(this LogoutReason reason) =>
            reason == LogoutReason.NoCache || reason == LogoutReason.UserInitiatedWithClearCache
            || reason == LogoutReason.UserInitiatedResetApp || reason == LogoutReason.RemoteWipe
            || reason == LogoutReason.ConfirmedOption3;
    }

    /// <summary>A step run on logout.</summary>
    public interface ILogoutAction
    {
        Task ExecuteAsync();
    }

    public interface ILogoutActionFactory
    {
        ILogoutAction GetLogoutAction(LogoutReason logoutReason);
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth
{
    using MeldaRix.Client.Windows.Cbfs.Auth.Logout;

    public class CreateSessionFinishedEventArgs : EventArgs
    {
        public CreateSessionFinishedEventArgs(bool isSessionCreated, bool shouldRetry = false)
        {
            IsSessionCreated = isSessionCreated;
            ShouldRetry = shouldRetry;
        }

        public bool IsSessionCreated { get; }

        public bool ShouldRetry { get; }
    }

    /// <summary>Creates and deletes the user's session.</summary>
    public interface ILoginService
    {
        event EventHandler<CreateSessionFinishedEventArgs> CreateSessionFinished;

        event EventHandler<bool> DeleteSessionFinished;

        event EventHandler LogInNewUserStarted;

        Task<(bool IsSessionCreated, bool IsOidcToken)> CreateSession(bool silent);

        Task DeleteSession(LogoutReason logoutReason);
    }

    /// <summary>The product's own client credentials (id, secret and the two hosts).</summary>
    public class MeldaRixCredentials
    {
        public MeldaRixCredentials(string clientId, string clientSecret, string apiHost, string authHost)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            ApiHost = apiHost;
            AuthHost = authHost;
        }

        public string ClientId { get; }

        public string ClientSecret { get; }

        public string ApiHost { get; }

        public string AuthHost { get; }
    }

    public interface IMeldaRixCredentialsProvider
    {
        bool TryGetCredentials(out MeldaRixCredentials meldaRixCredentials);
    }

    /// <summary>Hands the OAuth token to the API clients.</summary>
    public interface ICredentialsForSFClients
    {
        bool UseBff { get; }

        void AddOAuthCredentials(MeldaRix.Api.Client.IMeldaRixClient meldaRixClient, MeldaRix.Client.Windows.Cbfs.DesktopNativeBff.IDesktopNativeBffClient bffClient, MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken token);
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.OIDCAnonymousToken
{
    using MeldaRix.Client.Windows.Cbfs.SFHttpClient;

    /// <summary>Gets an anonymous token for a service token.</summary>
    public interface IOIDCAnonymousTokenClient
    {
        Task<MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken> GetAnonymousToken(MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken oldToken, ISFHttpClientFactory httpClientFactory, CancellationToken cancellationToken = default);
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop
{
    /// <summary>The web sign-in page finished: with a v3 authorization code, OIDC code parameters, or neither (cancelled).</summary>
    public class FinishWebPopAuthMessage
    {
        public FinishWebPopAuthMessage(MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthAuthorizationCode? authorizationCode, MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth.OIDCAuthCodeParameters? authCodeParameters)
        {
            AuthorizationCode = authorizationCode;
            AuthCodeParameters = authCodeParameters;
        }

        public MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthAuthorizationCode? AuthorizationCode { get; }

        public MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth.OIDCAuthCodeParameters? AuthCodeParameters { get; }

        public bool IsCancelled => AuthorizationCode == null && AuthCodeParameters == null;
    }

    /// <summary>Gets the token of a web sign-in (the v3 page or the OIDC page, as the feature flag picks).</summary>
    public interface IWebPopAuthTokenProvider
    {
    }

    /// <summary>Token provider of the v3 sign-in page.</summary>
    public class WebPopAuthTokenProvider : IWebPopAuthTokenProvider
    {
    }

    /// <summary>Asks the UI to show the web sign-in page for the given application settings.</summary>
    public class StartWebPopAuthMessage
    {
        public StartWebPopAuthMessage(MeldaRix.Client.Core.AppConfig config)
        {
            Config = config;
        }

        public MeldaRix.Client.Core.AppConfig Config { get; }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth
{
    /// <summary>Token provider of the OIDC sign-in page.</summary>
    public class OIDCWebPopAuthTokenProvider : MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.IWebPopAuthTokenProvider
    {
    }

    public enum ResultType
    {
        Success,
        UserCancel,
        Timeout,
        AuthParametersError,
        CodeError,
        TokenError,
        HttpError,
        UnknownError,
    }

    /// <summary>The authorization code returned by the sign-in page.</summary>
    public class OIDCAuthCodeParameters
    {
        public OIDCAuthCodeParameters(string authCode)
        {
            AuthCode = authCode;
        }

        public string AuthCode { get; }
    }

    /// <summary>One sign-in's parameters: each instance holds a PKCE code verifier and a state of its own.</summary>
    public class AuthParameters
    {
        public AuthParameters(string tld, string clientId)
        {
            Tld = tld;
            ClientId = clientId;
            CodeVerifier = NewRandomValue();
            ExpectedState = NewRandomValue();
        }

        public string Tld { get; }

        public string ClientId { get; }

        public string GrantType { get; set; } = "authorization_code";

        public string GrantTypeForAuth { get; set; } = "authorization_code";

        public string GrantTypeForRefreshToken { get; set; } = "refresh_token";

        public string? RedirectUri { get; set; }

        public string? Scopes { get; set; }

        public string CodeVerifier { get; }

        public string ExpectedState { get; }

        public string? Subdomain { get; set; }

        /// <summary>32 random bytes, base64url without padding (43 characters, as PKCE asks of a verifier).</summary>
        private static string NewRandomValue()
        {
            var bytes = new byte[32];
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>The identity provider's token response (OpenID Connect's field names).</summary>
    public class TokenResponse
    {
        [Newtonsoft.Json.JsonProperty("access_token")]
        public string? AccessToken { get; set; }

        [Newtonsoft.Json.JsonProperty("refresh_token")]
        public string? RefreshToken { get; set; }

        [Newtonsoft.Json.JsonProperty("token_type")]
        public string? TokenType { get; set; }

        [Newtonsoft.Json.JsonProperty("expires_in")]
        public int? ExpiresIn { get; set; }

        [Newtonsoft.Json.JsonProperty("id_token")]
        public string? IdToken { get; set; }
    }

    /// <summary>The identity provider's user information (OpenID Connect's field names).</summary>
    public class UserInformation
    {
        [Newtonsoft.Json.JsonProperty("sub")]
        public string? Subject { get; set; }

        [Newtonsoft.Json.JsonProperty("email")]
        public string? Email { get; set; }

        [Newtonsoft.Json.JsonProperty("name")]
        public string? Name { get; set; }

        [Newtonsoft.Json.JsonProperty("subdomain")]
        public string? Subdomain { get; set; }
    }

    public class AuthenticationResponse
    {
        public ResultType Result { get; set; }

        public TokenResponse? TokenResponse { get; set; }

        public UserInformation? UserInformation { get; set; }
    }

    /// <summary>The OpenID Connect sign-in client.</summary>
    public interface IOIDCAuthClient
    {
        AuthParameters AuthParameters { get; }

        Task<AuthenticationResponse> Authenticate(string authCode, CancellationToken ct = default);

        string GetAuthCodeUri(string redirectUri);

        string GetRedirectUri(int? port);

        string GetCodeFromResponse(string url);

        void InitAuthParameters(MeldaRix.Client.SFEnvironment environment);

        Task<MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken> RefreshToken(MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken oldAuthToken, CancellationToken ct = default);
    }
}
