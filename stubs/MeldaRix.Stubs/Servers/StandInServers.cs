// Stand-in for the servers the client reaches over HTTP that can't be had here: the service-status pages,
// the identity provider and the desktop BFF. One handler answers their hosts and hands every other request
// on, unchanged, to the handler it wraps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client;

namespace MeldaRix.Stubs.Servers
{
    /// <summary>
    /// Answers the requests of the servers' stand-ins: GET server/status (body "MeldaRix") on the
    /// service-status hosts and on the API hosts of the accounts that the API stand-in's stores hold,
    /// the identity provider (<see cref="IdentityProvider"/>) and the desktop BFF. Every other
    /// request goes to the wrapped handler.
    /// </summary>
    public sealed class StandInServers : DelegatingHandler
    {
        private static readonly string[] ServiceStatusHosts = { "g.service-status.example", "g.service-status-eu.example" };

        public StandInServers(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var answer = ServiceStatus(request)
                ?? MeldaRixDesktopBffSDK.Client.DesktopBff.Answer(request)
                ?? await IdentityProvider.Answer(request).ConfigureAwait(false);
            if (answer == null)
            {
                return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            answer.RequestMessage = request;
            return answer;
        }

        private static HttpResponseMessage ServiceStatus(HttpRequestMessage request)
        {
            var host = request.RequestUri.Host;
            bool statusHost = ServiceStatusHosts.Contains(host, StringComparer.OrdinalIgnoreCase)
                || MeldaRixStore.All.Any(s => string.Equals(s.ApiHost, host, StringComparison.OrdinalIgnoreCase));
            if (!statusHost || request.Method != HttpMethod.Get || !string.Equals(request.RequestUri.AbsolutePath, "/server/status", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("MeldaRix", Encoding.UTF8, "text/plain") };
        }

        /// <summary>A response with the given status and JSON body (none when null).</summary>
        internal static HttpResponseMessage Answer(HttpStatusCode status, string json)
        {
            return new HttpResponseMessage(status)
            {
                Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"),
            };
        }

        /// <summary>The values of a query string or form body (name=value pairs joined by '&amp;').</summary>
        internal static Dictionary<string, string> ParseQuery(string query)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (query ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var name = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                values[name] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
            }

            return values;
        }
    }
}
