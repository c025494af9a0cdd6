/*
 * Wraps the API library's request executor and adjusts each outgoing request first. The request
 * URI's host is switched between the V3 and BFF hosts according to the lazily resolved
 * credentials' UseBff flag. Only then is the connection lease timeout set, once per scheme, host
 * and port, so the service point configured belongs to the rewritten host. Send and SendAsync take
 * the same steps in the same order and differ only in how they call the inner executor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Requests.Executors;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Extensions;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    internal class RequestExecutor : IRequestExecutor
    {
        private MeldaRix.Api.Client.Requests.Executors.RequestExecutor innerExecutor;
        private readonly Lazy<ICredentialsForSFClients> credentialsForSfClientsLazy;
        /// <summary>
        /// The lazy credentials are first resolved on the first send, not at construction.
        /// </summary>
        private ICredentialsForSFClients CredentialsForSfClients => credentialsForSfClientsLazy.Value;
        /// <summary>
        /// Records which endpoints already have a configured service point; the custom comparer
        /// makes the URIs with the same scheme, host and port share one entry whatever their path.
        /// </summary>
        private readonly ConcurrentDictionary<Uri, bool> configuredHosts = new ConcurrentDictionary<Uri, bool>(new UriSchemeHostPortComparer());

        public RequestExecutor(Lazy<ICredentialsForSFClients> credentialsForSfClientsLazy)
        {
            this.credentialsForSfClientsLazy = credentialsForSfClientsLazy;
            innerExecutor = new MeldaRix.Api.Client.Requests.Executors.RequestExecutor();
        }

        public HttpResponseMessage Send(HttpClient httpClient, HttpRequestMessage requestMessage, HttpCompletionOption httpCompletionOption, CancellationToken cancellationToken)
        {
            UpdateBaseUriForQuery(requestMessage);
            ConfigureServicePoint(requestMessage.RequestUri);
            return innerExecutor.Send(httpClient, requestMessage, httpCompletionOption, cancellationToken);
        }

        public async Task<HttpResponseMessage> SendAsync(HttpClient httpClient, HttpRequestMessage requestMessage, HttpCompletionOption httpCompletionOption, CancellationToken cancellationToken)
        {
            UpdateBaseUriForQuery(requestMessage);
            ConfigureServicePoint(requestMessage.RequestUri);
            return await innerExecutor.SendAsync(httpClient, requestMessage, httpCompletionOption, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Changes the base uri of the request from V3 to BFF or vice versa based on
        /// app setting.
        /// </summary>
        private void UpdateBaseUriForQuery(HttpRequestMessage request)
        {
            // The host is only matched as a substring, so any host that contains the configured V3
            // or BFF host name is rewritten.
            string hostName = request.RequestUri.Host;
            if (CredentialsForSfClients.UseBff)
            {
                if (!string.IsNullOrEmpty(hostName) && hostName.Contains(SFEnvironment.CurrentEnvironment.V3HostName))
                {
                    request.RequestUri = request.RequestUri.ReplaceV3BaseUriToBFFBaseUri();
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(hostName) && hostName.Contains(SFEnvironment.CurrentEnvironment.BFFHostName))
                {
                    request.RequestUri = request.RequestUri.ReplaceBFFBaseUriToV3BaseUri();
                }
            }
        }

        /// <summary>
        /// Setup service point.
        /// </summary>
        private void ConfigureServicePoint(Uri url)
        {
            // Since this method can be invoked on multiple threads, using a concurrent dictionary.
            if (!configuredHosts.TryAdd(url, true))
            {
                // TryAdd fails when an equal endpoint is already present, so each endpoint's
                // service point is configured once, even under concurrent calls.
                return;
            }

            ServicePoint servicePoint = ServicePointManager.FindServicePoint(url);

            //2 Mins
            servicePoint.ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(2).TotalMilliseconds;
        }

        /// <summary>
        /// StrongPort includes the default port explicitly, so for example an https URI with no
        /// port and the same URI with port 443 count as equal.
        /// </summary>
        private class UriSchemeHostPortComparer : IEqualityComparer<Uri>
        {
            public bool Equals(Uri x, Uri y)
            {
                return Uri.Compare(x, y, UriComponents.Scheme | UriComponents.Host | UriComponents.StrongPort, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
            }

            public int GetHashCode(Uri obj)
            {
                // Hashing only the host, case-insensitively, stays consistent with Equals, because
                // URIs that compare equal always share a host; URIs that differ only by scheme or
                // port just collide.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Host);
            }
        }
    }
}
