/*
 * Client used by the Windows UI for API calls. Each query overload adds the shared headers and
 * then rewrites the query's base URI and any absolute-URI ids so that their host matches whichever
 * API the client's BaseUri points at, BFF or V3. After that the actual call is handed to
 * ExecuteInternal as a delegate that takes a cancellation token. Upload specifications fall back
 * from the cloud native methods to the standard or threaded methods when the server rejects them.
 * Other helpers classify failures as timeouts, authentication failures or offline errors, refresh
 * tokens and broadcast credential failures. The client capabilities in the configuration are
 * merged with the injected defaults at construction and again whenever the configuration is
 * replaced.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Executors;
using MeldaRix.Api.Client.Security.Authentication;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Services;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.ApiWrapper;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public partial class SFWindowsMeldaRixClient : InternalMeldaRixClient, ISfWindowsMeldaRixClient
    {
        private readonly ITokenRefresher tokenRefresher;
        private readonly ICurrentTokenWrapper currentTokenWrapper;
        private readonly IApiCallHeaders headers;
        private readonly IMessenger messenger;
        private readonly IHardQuotaService hardQuotaService;
        private readonly IStorageExceededExceptionDecider storageExceededExceptionDecider;
        /// <summary>
        /// Maps each provider name to its default capabilities; lookups ignore case, so "SF" and
        /// "sf" find the same entry.
        /// </summary>
        private readonly IDictionary<string, IEnumerable<ClientCapability>> defaultClientCapabilities;
        private readonly IConnectionService connectionService;
        private readonly IEndOfLifeClientService endOfLifeClientService;
        private readonly IAccountStorageEnforcementService accountStorageEnforcementService;
        private static readonly string LogTag = "[SFWindowsMeldaRixClient]";

        public IShareAccessEntity ShareAccess { get; } = new ShareAccessEntity();

        public SFWindowsMeldaRixClient(IMeldaRixClientConfigurationFactory configurationFactory, ITokenRefresher tokenRefresher, ICurrentTokenWrapper currentTokenWrapper, IApiCallHeaders headers, IMessenger messenger, DefaultClientCapabilities defaultClientCapabilities, IHardQuotaService hardQuotaService, IStorageExceededExceptionDecider storageExceededExceptionDecider, IConnectionService connectionService, IRequestExecutor requestExecutor, IEndOfLifeClientService endOfLifeClientService, IAccountStorageEnforcementService accountStorageEnforcementService) : base("https://g.sf-api.com/sf/v3", configurationFactory.GetConfiguration())
        {
            // ToDictionary throws if two default entries name the same provider. This field has to
            // be set before AddRequiredClientCapabilities runs, because that method reads it.
            this.defaultClientCapabilities = defaultClientCapabilities.ToDictionary(c => c.Provider, c => c.Capabilities.AsEnumerable(), StringComparer.OrdinalIgnoreCase);
            AddRequiredClientCapabilities();

            this.currentTokenWrapper = currentTokenWrapper;
            this.tokenRefresher = tokenRefresher;
            // The token refresher is started as soon as the client exists, before any query is
            // run.
            this.tokenRefresher.Start();
            this.headers = headers;

            this.messenger = messenger;
            this.hardQuotaService = hardQuotaService;
            this.storageExceededExceptionDecider = storageExceededExceptionDecider;
            this.connectionService = connectionService;
            this.endOfLifeClientService = endOfLifeClientService;
            this.accountStorageEnforcementService = accountStorageEnforcementService;
            this.accountStorageEnforcementService.SetMeldaRixClient(this);
            RegisterRequestExecutor(requestExecutor);
            RegisterType<Client.Core.AppModel.AppFile, MeldaRix.Api.Client.Models.File>();
            RegisterType<Client.SQLite.DatabaseModel.LocalUser, User>();
            RegisterType<Client.SQLite.DatabaseModel.LocalAccountUser, AccountUser>();
        }

        /// <summary>
        /// A replacement configuration lacks the capabilities merged into the old one, so they are
        /// merged into the new one again.
        /// </summary>
        public override void SetConfiguration(Configuration configuration)
        {
            base.SetConfiguration(configuration);
            AddRequiredClientCapabilities();
        }

        public override Task ExecuteAsync(IQuery query, CancellationToken token = default(CancellationToken))
        {
            // Headers are added before the host rewrite, and only QueryBase instances get their
            // hosts rewritten; any other IQuery goes through unchanged.
            query = headers.AddHeaders(query);
            if (query is QueryBase baseQuery)
            {
                UpdateHostForQuery(baseQuery);
            }
            return ExecuteInternal(ct => base.ExecuteAsync(query, ct), token);
        }

        public async Task<Stream> ExecuteAsync(IQuery<Stream> stream, CancellationToken token = default(CancellationToken))
        {
            Stream result = null;

            stream = headers.AddHeaders(stream);
            if (stream is QueryBase streamQuery)
            {
                UpdateHostForQuery(streamQuery);
            }
            // The result is captured from inside the callback, so it stays null unless the
            // callback runs to the point of assigning it.
            await ExecuteInternal(async ct =>
            {
                var resultStream = await base.ExecuteAsync(stream, ct).ConfigureAwait(false);
                result = resultStream;
            }, token).ConfigureAwait(false);

            return result;
        }

        public override async Task<T> ExecuteAsync<T>(IQuery<T> query, CancellationToken token = default(CancellationToken))
        {
            T result = null;
            query = headers.AddHeaders(query);
            if (query is QueryBase baseQuery)
            {
                UpdateHostForQuery(baseQuery);
            }
            await ExecuteInternal(async ct =>
            {
                T apiResult = await base.ExecuteAsync(query, ct).ConfigureAwait(false);
                result = apiResult;
            }, token).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// This function updates the BaseUri and host of the entity and its ids in the API call,
        /// so that they match the client's BFF or V3 base uri.
        /// </summary>
        /// <param name="query"> The Api Call</param>
        private void UpdateHostForQuery(QueryBase query)
        {
            // The mode comes from a substring test on the client's own BaseUri, not from any
            // setting, so the queries follow whatever base URI the client currently has.
            bool isBff = BaseUri.AbsoluteUri.Contains("desktopnativebff");
            // Host Name for BFF or V3 to be replaced with.
            string targetHost = isBff ? SFEnvironment.CurrentEnvironment.BFFHostName : SFEnvironment.CurrentEnvironment.V3HostName;

            // The ids are rewritten before the base URI, and each is tested on its own, so a query
            // whose base URI needs no change can still have ids that do.
            UpdateIdsHost(query, isBff, targetHost);

            Uri url = query.GetBaseUri();
            // A query with no base URI, or one with an empty host, keeps whatever base it has.
            if (!string.IsNullOrEmpty(url?.Host) && NeedHostUpdate(url, isBff))
            {
                ((IQuery)query).WithBaseUri(url.ReplaceHost(targetHost));
            }
        }

        /// <summary>
        /// Replaces the host of the ids in the API call which are absolute uris, if required.
        /// </summary>
        private static void UpdateIdsHost(QueryBase query, bool isBff, string targetHost)
        {
            // A null id collection means there is nothing to rewrite.
            ODataParameterCollection ids = query.GetIds();
            if (ids == null)
            {
                return;
            }

            foreach (ODataParameter odataParam in ids)
            {
                // Only ids that parse as absolute URIs are considered; plain ids, relative ids and
                // null parameters are skipped. A matching id is written back in place as its
                // rewritten string form.
                if (IsUri(odataParam?.Value, out Uri url) && NeedHostUpdate(url, isBff))
                {
                    odataParam.Value = url.ReplaceHost(targetHost).ToString();
                }
            }
        }

        /// <summary>
        /// This function helps to determine if host update is required based on the BFF flag
        /// and control plane.
        /// </summary>
        /// <param name="uri">The URL to verify</param>
        /// <param name="isBff">BFF flag</param>
        /// <returns><c>True</c>/<c>False</c>. <c>True</c>, if the provided ID is a V3 or BFF ID and
        /// needs to be updated based on BFF flag</returns>
        private static bool NeedHostUpdate(Uri uri, bool isBff)
        {
            if (uri == null)
            {
                return false;
            }

            // The logging service host is never rewritten, whatever the mode.
            if (uri.Host.Equals(ReportingService.BaseUriForSfLogs, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            // Substring test: a host that contains the current control plane name counts as the
            // same control plane.
            bool isSameControlPlane = uri.Host.IndexOf(SFEnvironment.CurrentEnvironment.ApiControlPlane, StringComparison.OrdinalIgnoreCase) >= 0;

            if (isBff)
            {
                // In BFF mode, every host in the same control plane is sent to the BFF host.
                return isSameControlPlane;
            }

            var isVHost = uri.Host.Equals(SFEnvironment.CurrentEnvironment.V3HostName, StringComparison.OrdinalIgnoreCase);
            // In V3 mode, the exact BFF host is rewritten, and so is any other host in the control
            // plane except the exact V3 host. For example, with control plane X, the host
            // "tenant.X" gives true and "api.other" gives false.
            return uri.Host.Equals(SFEnvironment.CurrentEnvironment.BFFHostName, StringComparison.OrdinalIgnoreCase) || (!isVHost && isSameControlPlane);
        }

        public async Task<UploadSpecification> GetUploadSpecification(UploadSpecificationRequest uploadSpecificationRequest, FileUploaderConfig config, CancellationToken cancellationToken)
        {
            try
            {
                // The second argument is passed as null, and the correlation id is only sent when
                // a config is given.
                return await UploadSpecificationFactory.Get(uploadSpecificationRequest, null, config?.CorrelationID, cancellationToken);
            }
            catch (ODataException ex) when (IsCloudNativeStandardUpload(uploadSpecificationRequest))
            {
                if (IsForbidden(ex))
                {
                    Configuration.Logger.Warn($"{LogTag} Cloud Native standard uploader disabled for this account, retrying with standard uploader. Message: {ex.Message}");
                }
                else
                {
                    Configuration.Logger.Warn(ex, $"{LogTag} Couldn't get upload spec for cloud native standard uploader, retrying with standard uploader.");
                }
                // The caller's request object is changed in place. The recursion ends after one
                // retry, because the Standard method matches neither filter, so a second failure
                // propagates.
                uploadSpecificationRequest.Method = UploadMethod.Standard;
                return await GetUploadSpecification(uploadSpecificationRequest, config, cancellationToken);
            }
            catch (ODataException ex) when (IsCloudNativeMultiPartUpload(uploadSpecificationRequest))
            {
                if (IsForbidden(ex))
                {
                    Configuration.Logger.Warn($"{LogTag} Cloud Native multipart uploader disabled for this account, retrying with threaded uploader. Message: {ex.Message}");
                }
                else
                {
                    Configuration.Logger.Warn(ex, $"{LogTag} Couldn't get upload spec for cloud native multipart uploader, retrying with threaded uploader.");
                }
                // The multipart fallback is the threaded method, and it ends the recursion the
                // same way the standard fallback does.
                uploadSpecificationRequest.Method = UploadMethod.Threaded;
                return await GetUploadSpecification(uploadSpecificationRequest, config, cancellationToken);
            }
        }

        public async Task<Account> GetAccount()
        {
            // Fetches the account with its mobile security settings, preferences and disk space
            // expanded into the same response.
            return await Accounts.Get().Expand("MobileSecuritySettings,Preferences,DiskSpace").ExecuteAsync();
        }

        private bool IsCloudNativeStandardUpload(UploadSpecificationRequest request) => request.Method == UploadMethod.CloudNativeStandard;

        private bool IsCloudNativeMultiPartUpload(UploadSpecificationRequest request) => request.Method == UploadMethod.CloudNativeMultiPart;

        private bool IsForbidden(ODataException ex)
        {
            // Both conditions must hold: HTTP 403 and an exception reason of Forbidden. A 403 with
            // another reason takes the general warning path, which logs the whole exception.
            if (ex.Code == HttpStatusCode.Forbidden)
            {
                return ex.ExceptionReason.Enum == ExceptionReason.Forbidden;
            }

            return false;
        }

        private async Task ExecuteAndRethrowTimeout(Func<CancellationToken, Task> apiCall, CancellationToken ct)
        {
            var timer = Stopwatch.StartNew();
            try
            {
                await apiCall(ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Api call timed out after {timer.Elapsed}", ex);
            }
            catch (WebAuthenticationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Configuration.Logger.Error($"{LogTag} Exception. Type: {ex.GetType()}, Message: {ex.Message}");
                var webException = ex.GetExceptionIfOfType<WebException>();
                // A WebException that can be converted is rethrown as a
                // WebAuthenticationException; anything else is rethrown with its original stack
                // trace through the bare throw.
                if (webException != null && webException.CanConvertToWebAuthenticationException())
                {
                    throw webException.ConvertToWebAuthenticationException();
                }
                throw;
            }
        }

        private bool IsMeldaRixAuthenticationFailure(Exception ex)
        {
            if (ex is WebAuthenticationException webAuthException)
            {
                // A WebAuthenticationException counts only when its request went to the same
                // scheme, host and port as the client's BaseUri, so authentication failures from
                // other hosts are not treated as this client's.
                return (Uri.Compare(webAuthException.RequestUri, BaseUri, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0);
            }

            if (ex is OAuthErrorException oAuthErrorException)
            {
                // The OAuth error must be exactly "invalid_grant", compared with case; a missing
                // error body gives false.
                return string.Equals(oAuthErrorException.Error?.Error, "invalid_grant");
            }

            return false;
        }

        private bool IsOfflineError(Exception ex)
        {
            // Both must hold: the error is a connection error and the connection service reports
            // no connection. A connection error while the service still reports a connection is
            // not treated as offline.
            return ex.IsConnectionError() && !connectionService.IsConnected();
        }

        /// <summary>
        /// Every exception from the refresh is swallowed, so the caller goes on with whatever token
        /// is current.
        /// </summary>
        private async Task BestEffortEarlyRefresh()
        {
            try
            {
                await tokenRefresher.RefreshIfExpired().ConfigureAwait(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns any refresh failure into false, so callers branch on the result and do not need to
        /// catch.
        /// </summary>
        private async Task<bool> TryRecoverFromAuthFailure(OAuthToken failedToken)
        {
            try
            {
                await tokenRefresher.RefreshAfterAuthFailure(failedToken).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void SendCredentialStatusMessage(Exception ex)
        {
             // The failure message carries a new, empty User and this client's BaseUri.
             CredentialStatusMessage credentialStatusMessage = CoreUtils.CreateCredentialStatusMessage(this, new User(), BaseUri, CredentialStatus.Failed, ex);
             // The message is sent on the thread pool and not awaited, so the caller does not wait
             // for the recipients.
             Task.Run(() => messenger.Send(credentialStatusMessage)).Forget(null);
        }

        private void AddRequiredClientCapabilities()
        {
            if (Configuration == null)
            {
                // Runs from the constructor and from SetConfiguration, and ensures there is a
                // configuration to merge into.
                Configuration = Configuration.Default();
            }

            if (Configuration.ClientCapabilities == null)
            {
                // With no capabilities configured, the defaults dictionary is used as the whole
                // capability set.
                Configuration.ClientCapabilities = defaultClientCapabilities;
                return;
            }

            // The indexer throws KeyNotFoundException if the defaults have no "sf" or
            // "proxyservice" entry.
            IEnumerable<ClientCapability> defaultSfCapabilities = defaultClientCapabilities["sf"];
            IEnumerable<ClientCapability> defaultProxyServiceCapabilities = defaultClientCapabilities["proxyservice"];

            IEnumerable<ClientCapability> configuredSfCapabilities;
            if (Configuration.ClientCapabilities.TryGetValue("sf", out configuredSfCapabilities))
            {
                // The configured capabilities come first and the defaults are appended after them.
                // Concat is lazy and does not remove duplicates.
                configuredSfCapabilities = configuredSfCapabilities.Concat(defaultSfCapabilities);
            }
            else
            {
                configuredSfCapabilities = defaultSfCapabilities;
            }


            IEnumerable<ClientCapability> configuredProxyServiceCapabilities;
            if (Configuration.ClientCapabilities.TryGetValue("proxyservice", out configuredProxyServiceCapabilities))
            {
                configuredProxyServiceCapabilities = configuredProxyServiceCapabilities.Concat(defaultProxyServiceCapabilities);
            }
            else
            {
                configuredProxyServiceCapabilities = defaultProxyServiceCapabilities;
            }

            // Only the "sf" and "proxyservice" keys are written; any other configured provider
            // keeps its own capabilities.
            Configuration.ClientCapabilities["sf"] = configuredSfCapabilities;
            Configuration.ClientCapabilities["proxyservice"] = configuredProxyServiceCapabilities;
        }

        /// <summary>
        /// Returns whether the token refresh after the auth failure succeeded. On failure, it logs
        /// and broadcasts a Failed credential status built from the original exception.
        /// </summary>
        private async Task<bool> HandleTokenExpiry(OAuthToken token, Exception ex)
        {
            var refreshResult = await TryRecoverFromAuthFailure(token).ConfigureAwait(false);
            if (!refreshResult)
            {
                Configuration.Logger?.Info("Failed to recover from auth failure: logging out " + ex.Message);
                SendCredentialStatusMessage(ex);
            }

            Configuration.Logger?.Info("Recovered from auth failure: retrying");
            return refreshResult;
        }

        private static bool IsUri(string id, out Uri uri)
        {
            uri = null;
            // Null, empty or whitespace ids return false without parsing, and only absolute URIs
            // are accepted.
            return !string.IsNullOrWhiteSpace(id) && Uri.TryCreate(id, UriKind.Absolute, out uri);
        }
    }
}
