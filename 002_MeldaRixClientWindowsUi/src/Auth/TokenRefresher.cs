/*
 * Keeps the in-memory access token fresh and lets at most one refresh run at a time.
 * RefreshIfExpired, RefreshAfterAuthFailure and the background loop started by Start all go
 * through GetOrStartRefreshIf. Under a lock, that method either joins the running refresh or
 * starts a new one when its predicate accepts the current token. Refresh picks the OIDC client or
 * the OAuth service by token kind, publishes the new token to the current token wrapper and
 * persists it when a token id can be found. It then clears the in-progress task.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Util.Extensions;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public class TokenRefresher : ITokenRefresher
    {
        private const string LogTag = "[OAUTH]";
        private readonly IOAuthServiceFactory oauthServiceFactory;
        private readonly ICredentialStorageProvider persistedTokenStore;
        private readonly IIdentityService identityService;
        private readonly ILocalUserService localUserService;
        private readonly ICurrentTokenWrapper currentTokenWrapper;
        private readonly ILogger logger;
        private readonly IOIDCAuthClient oidcAuthClient;
        /// <summary>
        /// The running refresh, read and written only under locker; null when no refresh is active.
        /// </summary>
        private Task inProgressRefresh;
        private readonly object locker = new object();
        /// <summary>
        /// How often the background loop checks whether the current token is close to expiry.
        /// </summary>
        private readonly TimeSpan earlyRefreshCheckInterval = TimeSpan.FromMinutes(10);

        public TokenRefresher(IOAuthServiceFactory oauthServiceFactory, ICredentialStorageProvider persistedTokenStore, IIdentityService identityService, ILocalUserService localUserService, ICurrentTokenWrapper currentTokenWrapper, ILogger logger, IOIDCAuthClient oidcAuthClient)
        {
            this.oauthServiceFactory = oauthServiceFactory;
            this.persistedTokenStore = persistedTokenStore;
            this.identityService = identityService;
            this.localUserService = localUserService;
            this.currentTokenWrapper = currentTokenWrapper;
            this.logger = logger;
            this.oidcAuthClient = oidcAuthClient;
        }

        public void Start()
        {
            // The loop never ends and is not awaited, so each call to Start adds another loop; all
            // loops share the same in-progress guard.
            this.EarlyRefreshLoop().Forget();
        }

        public Task RefreshIfExpired()
        {
            return this.GetOrStartRefreshIf(x => x.TokenAlmostExpired());
        }

        public Task RefreshAfterAuthFailure(OAuthToken failedToken)
        {
            // Refreshes only if the current token is still the one that failed; if another caller
            // already replaced it, nothing happens.
            return this.GetOrStartRefreshIf(token => TokenFailedAuthentication(token, failedToken));
        }

        private async Task Refresh(OAuthToken oldToken)
        {
            bool isOidcToken = false;
            try
            {
                logger.Trace($"{LogTag} refresh start");
                isOidcToken = oldToken.IsOidcToken();
                logger.Info($"{LogTag} refresh token, is oidcToken: {isOidcToken}");
                OAuthToken newToken;
                if (isOidcToken)
                {
                    newToken = await oidcAuthClient.RefreshToken(oldToken);

                }
                else
                {
                    var oauthService = this.oauthServiceFactory.GetInstance();
                    newToken = await oauthService.RefreshOAuthTokenAsync(oldToken).ConfigureAwait(false);
                    // Only tokens from the OAuth service get their subdomain adjusted to the
                    // current environment.
                    newToken.ReplaceSubdomainIfNeeded(SFEnvironment.Subdomain);

                }
                // The new token is published before persistence, so it is already in use even if
                // the token id lookup or the storage step fails afterwards.
                this.currentTokenWrapper.Set(newToken);

                string oauthTokenId = await GetOAuthTokenIdAsync().ConfigureAwait(false);
                // Without a token id the new token lives in memory only.
                if (oauthTokenId != null)
                {
                    this.persistedTokenStore.StoreOAuthToken(newToken, oauthTokenId);
                }

                logger.Trace($"{LogTag} refresh end");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} refresh failed access: OidcToken: {isOidcToken}");
                // Rethrown so the task stored in inProgressRefresh faults and the callers awaiting
                // it see the failure.
                throw;
            }
            finally
            {
                // Refresh runs on a pool thread, so this lock waits until GetOrStartRefreshIf has
                // stored the task and released the lock; the field is therefore never cleared
                // before it is set.
                lock (this.locker)
                {
                    this.inProgressRefresh = null;
                }
            }
        }

        private async Task<string> GetOAuthTokenIdAsync()
        {
            try
            {
                // Prefers the signed-in local user and falls back to the last logged-in user.
                var currentUsername = this.identityService.LocalUser ?? await this.localUserService.GetLastLoggedInUserAsync().ConfigureAwait(false);
                return currentUsername?.OAuthTokenPath;
            }
            catch (Exception ex)
            {
                // Errors become null, so a failed lookup only skips persistence and does not fail
                // the refresh.
                logger.Error(ex, "Not able to get oauth token id: " + ex.Message);
                return null;
            }
        }

        private Task GetOrStartRefreshIf(Predicate<OAuthToken> shouldRefresh)
        {
            lock (this.locker)
            {
                if (this.inProgressRefresh != null)
                {
                    // While a refresh is running the predicate is not evaluated; the caller waits
                    // on the running task through ContinueAsync instead.
                    return this.inProgressRefresh.ContinueAsync();
                }

                OAuthToken token;
                // No current token means there is nothing to refresh.
                if (!this.currentTokenWrapper.TryGet(out token))
                {
                    return Task.CompletedTask;
                }

                if (!shouldRefresh(token))
                {
                    return Task.CompletedTask;
                }

                // The token is captured here, so the refresh works on the value that passed the
                // predicate even if the wrapper changes meanwhile.
                this.inProgressRefresh = Task.Run(() => Refresh(token));
                return this.inProgressRefresh;
            }
        }

        private bool TokenFailedAuthentication(OAuthToken token, OAuthToken failedToken)
        {
            // For example, a current token "AbC" and a failed token "abc" count as the same and
            // trigger a refresh; any other string means the token was already replaced.
            return string.Equals(token.AccessToken, failedToken.AccessToken, StringComparison.OrdinalIgnoreCase);
        }

        private async Task EarlyRefreshLoop()
        {
            while (true)
            {
                // The first check happens only after a full interval, ten minutes after Start.
                await Task.Delay(this.earlyRefreshCheckInterval).ConfigureAwait(false);
                    
                try
                {
                    await GetOrStartRefreshIf(x => x.TokenAlmostExpired());
                }
                catch (Exception ex)
                {
                    // Failures are only traced, and the loop goes on to the next interval.
                    logger.Trace(ex, "Failed to refresh token");
                }
            }
        }
    }
}
