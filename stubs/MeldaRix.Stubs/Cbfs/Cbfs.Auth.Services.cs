// Stand-in for the product's sign-in service (MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth), which is not in this repo.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Credentials;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using MeldaRix.Client.Windows.Cbfs.Extensions;

namespace MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth
{
    /// <summary>
    /// Signs the user in and out. A session is first resumed from the token saved on the last
    /// signed-in user's record, refreshed through the OAuth service (or the OIDC client for an
    /// OIDC token). Failing that, and unless the sign-in is silent, the sign-in window is asked for
    /// (<see cref="StartWebPopAuthMessage"/>) and the code it hands back
    /// (<see cref="FinishWebPopAuthMessage"/>) is exchanged for a token; a failed exchange lets
    /// the window show the sign-in page again, and closing the window ends the sign-in. With a
    /// token, the API client gets it as its credential, the user is read from the API, and the
    /// signed-in user's local record (which keeps the token) is saved; the desktop BFF client gets the
    /// token too. Signing out of an OIDC session first revokes its tokens through the BFF.
    /// </summary>
    public class LoginService : ILoginService
    {
        private const string LogTag = "[LoginService]";
        private const string OAuthAuthenticationType = "Bearer";

        private readonly IMeldaRixClient meldaRixClient;
        private readonly MeldaRix.Client.Core.AppConfig appConfig;
        private readonly IOAuthService oauthService;
        private readonly Lazy<IOIDCAuthClient> oidcAuthClientLazy;
        private readonly IMessenger messenger;
        private readonly IIdentityService identityService;
        private readonly ILocalUserService localUserService;
        private readonly ICredentialStorageProvider credentialStorageProvider;
        private readonly IDesktopNativeBffClient bffClient;
        private readonly ILogger logger;

        // One sign-in or sign-out at a time.
        private readonly SemaphoreSlim sessionGate = new SemaphoreSlim(1, 1);

        public LoginService(
            IMeldaRixClient meldaRixClient,
            IOAuthService oauthService,
            Lazy<IOIDCAuthClient> oidcAuthClientLazy,
            IMessenger messenger,
            IIdentityService identityService,
            ILocalUserService localUserService,
            ICredentialStorageProvider credentialStorageProvider,
            IDesktopNativeBffClient bffClient,
            MeldaRix.Client.Core.AppConfig appConfig,
            ILogger logger)
        {
            this.appConfig = appConfig;
            this.meldaRixClient = meldaRixClient ?? throw new ArgumentNullException(nameof(meldaRixClient));
            this.oauthService = oauthService ?? throw new ArgumentNullException(nameof(oauthService));
            this.oidcAuthClientLazy = oidcAuthClientLazy ?? throw new ArgumentNullException(nameof(oidcAuthClientLazy));
            this.messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
            this.identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
            this.localUserService = localUserService ?? throw new ArgumentNullException(nameof(localUserService));
            this.credentialStorageProvider = credentialStorageProvider ?? throw new ArgumentNullException(nameof(credentialStorageProvider));
            this.bffClient = bffClient ?? throw new ArgumentNullException(nameof(bffClient));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public event EventHandler<CreateSessionFinishedEventArgs> CreateSessionFinished;

        public event EventHandler<bool> DeleteSessionFinished;

        public event EventHandler LogInNewUserStarted;

        public async Task<(bool IsSessionCreated, bool IsOidcToken)> CreateSession(bool silent)
        {
            await sessionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var saved = await ResumeSavedSession().ConfigureAwait(false);
                if (saved.Token != null && await TryCompleteSession(saved.Token, saved.Record).ConfigureAwait(false))
                {
                    return (true, saved.Token.IsOidcToken());
                }

                if (silent)
                {
                    logger.Info($"{LogTag} No saved session to resume; silent sign-in ends here.");
                    OnCreateSessionFinished(false, false);
                    return (false, false);
                }

                LogInNewUserStarted?.Invoke(this, EventArgs.Empty);
                return await SignInInteractively().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Sign-in failed.");
                OnCreateSessionFinished(false, false);
                return (false, false);
            }
            finally
            {
                sessionGate.Release();
            }
        }

        public async Task DeleteSession(LogoutReason logoutReason)
        {
            await sessionGate.WaitAsync().ConfigureAwait(false);
            try
            {
                logger.Info($"{LogTag} Deleting the session. Reason: {logoutReason}");
                var record = identityService.LocalUser;
                if (record?.OAuthToken.IsOidcToken() == true)
                {
                    try
                    {
                        await bffClient.LogoutAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"{LogTag} Revoking the OIDC session failed; signing out goes on.");
                    }
                }

                meldaRixClient.ClearCredentialsAndCookies();
                bffClient.SetToken(null);

                if (record != null)
                {
                    // The saved token goes with the session, so the next start asks to sign in.
                    record.OAuthToken = null;
                    if (!string.IsNullOrEmpty(record.OAuthTokenPath))
                    {
                        credentialStorageProvider.StoreOAuthToken(null, record.OAuthTokenPath);
                    }

                    await localUserService.UpdateUserAsync(record).ConfigureAwait(false);
                }

                // The signed-out user stays the identity's user, without a token: the next sign-in
                // compares it with its own user to see a switch of user.
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Deleting the session failed.");
            }
            finally
            {
                sessionGate.Release();
            }

            DeleteSessionFinished?.Invoke(this, false);
        }

        /// <summary>
        /// The last signed-in user's record and its saved token, refreshed; no token when there is
        /// none, the user chose not to keep it, or it can no longer be refreshed.
        /// </summary>
        private async Task<(OAuthToken Token, ILocalUser Record)> ResumeSavedSession()
        {
            var last = await localUserService.GetLastLoggedInUserAsync().ConfigureAwait(false);
            if (last?.OAuthToken == null || last.CanCacheCredentials == false)
            {
                return (null, last);
            }

            try
            {
                var saved = last.OAuthToken;
                var token = saved.IsOidcToken()
                    ? await oidcAuthClientLazy.Value.RefreshToken(saved).ConfigureAwait(false)
                    : await oauthService.RefreshOAuthTokenAsync(saved).ConfigureAwait(false);
                if (string.IsNullOrEmpty(token?.AccessToken))
                {
                    return (null, last);
                }

                token.Subdomain = token.Subdomain ?? saved.Subdomain;
                token.ApiControlPlane = token.ApiControlPlane ?? saved.ApiControlPlane;
                token.ApplicationControlPlane = token.ApplicationControlPlane ?? saved.ApplicationControlPlane;
                logger.Info($"{LogTag} Resumed the saved session of user {last.Id}.");
                return (token, last);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"{LogTag} The saved session of user {last.Id} could not be resumed.");
                return (null, last);
            }
        }

        /// <summary>
        /// Opens the sign-in window and waits for the codes it hands back until one gives a
        /// session or the window is closed.
        /// </summary>
        private async Task<(bool IsSessionCreated, bool IsOidcToken)> SignInInteractively()
        {
            var received = new ConcurrentQueue<FinishWebPopAuthMessage>();
            var arrived = new SemaphoreSlim(0);
            // The handler is a closure over this sign-in's queue, so the messenger must keep it alive.
            messenger.Register<FinishWebPopAuthMessage>(
                this,
                message =>
                {
                    received.Enqueue(message);
                    arrived.Release();
                },
                keepTargetAlive: true);

            try
            {
                messenger.Send(new StartWebPopAuthMessage(appConfig));
                while (true)
                {
                    await arrived.WaitAsync().ConfigureAwait(false);
                    received.TryDequeue(out var message);
                    if (message == null || message.IsCancelled)
                    {
                        logger.Info($"{LogTag} The sign-in window was closed without signing in.");
                        OnCreateSessionFinished(false, false);
                        return (false, false);
                    }

                    OAuthToken token;
                    try
                    {
                        token = message.AuthorizationCode != null
                            ? await oauthService.ExchangeAuthorizationCodeAsync(message.AuthorizationCode).ConfigureAwait(false)
                            : await GetOidcToken(message.AuthCodeParameters).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, $"{LogTag} The sign-in code could not be exchanged for a token.");
                        token = null;
                    }

                    if (token != null && await TryCompleteSession(token, await localUserService.GetLastLoggedInUserAsync().ConfigureAwait(false)).ConfigureAwait(false))
                    {
                        return (true, token.IsOidcToken());
                    }

                    // The window shows the sign-in page again and this loop waits for its next code.
                    OnCreateSessionFinished(false, true);
                }
            }
            finally
            {
                messenger.Unregister<FinishWebPopAuthMessage>(this);
            }
        }

        /// <summary>
        /// The token for an OIDC authorization code, or null when the identity provider refused it.
        /// </summary>
        private async Task<OAuthToken> GetOidcToken(OIDCAuthCodeParameters parameters)
        {
            var response = await oidcAuthClientLazy.Value.Authenticate(parameters.AuthCode).ConfigureAwait(false);
            if (response == null || response.Result != ResultType.Success || string.IsNullOrEmpty(response.TokenResponse?.AccessToken))
            {
                logger.Warn($"{LogTag} OIDC sign-in failed: {response?.Result}");
                return null;
            }

            var token = new OAuthToken
            {
                AccessToken = response.TokenResponse.AccessToken,
                RefreshToken = response.TokenResponse.RefreshToken,
                TokenType = response.TokenResponse.TokenType,
                ExpiresIn = response.TokenResponse.ExpiresIn ?? 0,
                Subdomain = response.UserInformation?.Subdomain ?? MeldaRix.Client.SFEnvironment.Subdomain,
                ApiControlPlane = MeldaRix.Client.SFEnvironment.CurrentEnvironment.ApiControlPlane,
                ApplicationControlPlane = MeldaRix.Client.SFEnvironment.CurrentEnvironment.AppControlPlane,
                Properties = new Dictionary<string, string>(),
            };
            if (!string.IsNullOrEmpty(response.TokenResponse.IdToken))
            {
                token.Properties["id_token"] = response.TokenResponse.IdToken;
            }

            return token;
        }

        /// <summary>
        /// Makes the token the API client's credential, reads the user it belongs to and saves the
        /// signed-in user's record. False, with the client's credentials cleared, when the API
        /// does not accept the token.
        /// </summary>
        private async Task<bool> TryCompleteSession(OAuthToken token, ILocalUser knownRecord)
        {
            var previousBaseUri = meldaRixClient.BaseUri;
            try
            {
                var accountUri = token.GetUri();
                if (accountUri != null)
                {
                    meldaRixClient.BaseUri = accountUri;
                }

                meldaRixClient.AddCredentials(meldaRixClient.BaseUri, OAuthAuthenticationType, new OAuth2Credential(token));

                token.Properties.TryGetValue("user_id", out var userId);
                var apiUser = await meldaRixClient.Users.Get(string.IsNullOrEmpty(userId) ? null : userId).ExecuteAsync().ConfigureAwait(false);
                if (apiUser == null)
                {
                    throw new InvalidOperationException("The API returned no user for the token.");
                }

                var record = knownRecord != null && string.Equals(knownRecord.Id, apiUser.Id, StringComparison.OrdinalIgnoreCase)
                    ? knownRecord
                    : NewRecord(apiUser);
                record.Id = apiUser.Id;
                record.Username = apiUser.Username ?? apiUser.Email;
                record.url = apiUser.url ?? record.url;
                record.Account = apiUser.Account ?? record.Account;
                record.Subdomain = token.Subdomain ?? record.Subdomain;
                record.ApiControlPlane = token.ApiControlPlane ?? record.ApiControlPlane;
                record.AppControlPlane = token.ApplicationControlPlane ?? record.AppControlPlane;
                record.UserDBGuid = string.IsNullOrEmpty(record.UserDBGuid) ? Guid.NewGuid().ToString("N") : record.UserDBGuid;
                record.OAuthTokenPath = string.IsNullOrEmpty(record.OAuthTokenPath) ? "oauth-" + apiUser.Id : record.OAuthTokenPath;
                record.OAuthToken = token;
                record.LastLogin = DateTimeOffset.Now;
                record.LastTimestamp = DateTimeOffset.Now;

                credentialStorageProvider.StoreOAuthToken(token, record.OAuthTokenPath);
                bffClient.SetToken(token);
                identityService.LocalUser = record;
                identityService.AppUser = apiUser;

                logger.Info($"{LogTag} Signed in user {apiUser.Id}.");
                OnCreateSessionFinished(true, false);
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"{LogTag} The API did not accept the token.");
                meldaRixClient.ClearCredentialsAndCookies();
                meldaRixClient.BaseUri = previousBaseUri;
                return false;
            }
        }

        /// <summary>
        /// A new local record for the API user: an account user record for an employee.
        /// </summary>
        private static ILocalUser NewRecord(MeldaRix.Api.Client.Models.User apiUser)
        {
            if (apiUser.IsEmployee == true)
            {
                return new MeldaRix.Client.SQLite.DatabaseModel.LocalAccountUser { EnableOfflineCache = true, CanCacheCredentials = true, CelluarDataTransferEnabled = true };
            }

            return new MeldaRix.Client.SQLite.DatabaseModel.LocalUser { EnableOfflineCache = true, CanCacheCredentials = true, CelluarDataTransferEnabled = true };
        }

        private void OnCreateSessionFinished(bool isSessionCreated, bool shouldRetry)
        {
            CreateSessionFinished?.Invoke(this, new CreateSessionFinishedEventArgs(isSessionCreated, shouldRetry));
        }
    }
}
