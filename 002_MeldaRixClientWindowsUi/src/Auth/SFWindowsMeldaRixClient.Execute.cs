using System;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public partial class SFWindowsMeldaRixClient
    {
        /// <summary>
        /// Runs one API call with the client's recovery rules: the token is refreshed early when
        /// it has expired, a sign-in failure against the client's own server refreshes the token
        /// and retries the call once, and a call that fails for lack of storage marks the user as
        /// over quota. Every other failure reaches the caller unchanged.
        /// </summary>
        private async Task ExecuteInternal(Func<CancellationToken, Task> apiCall, CancellationToken token)
        {
            await BestEffortEarlyRefresh().ConfigureAwait(false);

            // The token the call goes out with, so the refresher can tell whether another call
            // has already replaced it.
            currentTokenWrapper.TryGet(out OAuthToken usedToken);

            try
            {
                await ExecuteAndRethrowTimeout(apiCall, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsMeldaRixAuthenticationFailure(ex))
            {
                Configuration.Logger.Warn($"{LogTag} Authentication failed, refreshing the token. Message: {ex.Message}");
                if (!await TryRecoverFromAuthFailure(usedToken).ConfigureAwait(false))
                {
                    SendCredentialStatusMessage(ex);
                    throw;
                }

                await ExecuteAndRethrowTimeout(apiCall, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (storageExceededExceptionDecider.IsStorageExceeded(ex))
            {
                Configuration.Logger.Warn($"{LogTag} Storage exceeded. Message: {ex.Message}");
                hardQuotaService.UserIsOverQuota = true;
                throw;
            }
            catch (Exception ex) when (IsOfflineError(ex))
            {
                Configuration.Logger.Info($"{LogTag} Api call failed while offline. Message: {ex.Message}");
                throw;
            }
        }
    }
}
