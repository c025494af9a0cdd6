using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public partial class SFWindowsMeldaRixClient
    {
        /// <summary>
        /// Runs one API call with the client's recovery rules: the token is refreshed early when
        /// it has expired, a sign-in failure against the client's own server refreshes the token
        /// and retries the call once, a call refused for this version of the tool marks the client as
        /// end of life, and a call that fails for lack of storage marks the user as over quota (and,
        /// when the API refused it, the account's storage as enforced). Every failure still reaches
        /// the caller.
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
            catch (Exception ex) when (IsToolVersionBlocked(ex, out string message))
            {
                Configuration.Logger.Warn($"{LogTag} Tool version blocked. Message: {message}");
                if (!endOfLifeClientService.IsClientEndOfLife)
                {
                    endOfLifeClientService.SetClientAsEndOfLife(message);
                }

                throw;
            }
            catch (Exception ex) when (storageExceededExceptionDecider.IsStorageExceeded(ex))
            {
                Configuration.Logger.Warn($"{LogTag} Storage exceeded. Message: {ex.Message}");
                hardQuotaService.UserIsOverQuota = true;
                if (ex.GetExceptionIfOfType<ODataException>() != null)
                {
                    accountStorageEnforcementService.UpdateAccountStorageEnforcementStatus(true);
                }

                throw;
            }
            catch (Exception ex) when (IsOfflineError(ex))
            {
                Configuration.Logger.Info($"{LogTag} Api call failed while offline. Message: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// The API refuses a retired version of the tool with the message that ErrToolVersionBlocked
        /// holds: the tool, its version and the upgrade page.
        /// </summary>
        private static bool IsToolVersionBlocked(Exception ex, out string message)
        {
            message = ex.GetExceptionIfOfType<ODataException>()?.Message;
            var pattern = "^" + string.Join("(.+?)", Regex.Split(AppResources.ErrToolVersionBlocked, @"\{\d+\}").Select(Regex.Escape)) + "$";
            return message != null && Regex.IsMatch(message.Trim(), pattern, RegexOptions.Singleline);
        }
    }
}
