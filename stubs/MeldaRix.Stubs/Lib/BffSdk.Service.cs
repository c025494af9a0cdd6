// Stand-in for the desktop BFF service that the BFF SDK and the client's DesktopNativeBffClient reach over
// HTTP, which is not in this repo. It answers the requests it serves from an in-memory store, one per BFF
// host, and hands every other request on to the network.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client;

namespace MeldaRixDesktopBffSDK.Client
{
    /// <summary>
    /// What one BFF holds about tool versions. A version counts as retired only once it is held as
    /// retired; none is at the start.
    /// </summary>
    public sealed class DesktopBffStore
    {
        private static readonly ConcurrentDictionary<string, DesktopBffStore> Stores = new ConcurrentDictionary<string, DesktopBffStore>(StringComparer.OrdinalIgnoreCase);

        private readonly ConcurrentDictionary<string, bool> retiredToolVersions = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The store of the BFF at this address (only its host counts).</summary>
        public static DesktopBffStore For(string baseUrl)
        {
            return Stores.GetOrAdd(new Uri(baseUrl).Host, _ => new DesktopBffStore());
        }

        public void RetireToolVersion(string toolName, string toolVersion)
        {
            retiredToolVersions[Key(toolName, toolVersion)] = true;
        }

        public void ReinstateToolVersion(string toolName, string toolVersion)
        {
            retiredToolVersions.TryRemove(Key(toolName, toolVersion), out _);
        }

        public bool IsToolVersionRetired(string toolName, string toolVersion)
        {
            return retiredToolVersions.ContainsKey(Key(toolName, toolVersion));
        }

        private static string Key(string toolName, string toolVersion) => (toolName ?? "") + "/" + (toolVersion ?? "");
    }

    /// <summary>
    /// The BFF as the client's HTTP requests reach it. Requests to a BFF host (one of the service
    /// environments' BFF host names) for a route it serves are answered here, and need a bearer token;
    /// every other request goes to the network unchanged.
    /// Route served: GET api/v1/eol?toolName=NAME&amp;toolVersion=VERSION, whose answer is the JSON
    /// boolean "is this tool version retired".
    /// </summary>
    public sealed class DesktopBffHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> network;

        public DesktopBffHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> network)
        {
            this.network = network ?? throw new ArgumentNullException(nameof(network));
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri;
            bool isBffHost = uri != null && uri.IsAbsoluteUri
                && SFEnvironment.Environments.Any(e => string.Equals(e.BFFHostName, uri.Host, StringComparison.OrdinalIgnoreCase));
            if (!isBffHost || request.Method != HttpMethod.Get
                || !string.Equals(uri.AbsolutePath.TrimEnd('/'), "/api/v1/eol", StringComparison.OrdinalIgnoreCase))
            {
                return network(request, cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (request.Headers.Authorization == null
                || !string.Equals(request.Headers.Authorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(request.Headers.Authorization.Parameter))
            {
                return Task.FromResult(Answer(request, HttpStatusCode.Unauthorized, null));
            }

            var query = ParseQuery(uri.Query);
            if (!query.TryGetValue("toolName", out var toolName) || string.IsNullOrEmpty(toolName)
                || !query.TryGetValue("toolVersion", out var toolVersion) || string.IsNullOrEmpty(toolVersion))
            {
                return Task.FromResult(Answer(request, HttpStatusCode.BadRequest, null));
            }

            bool retired = DesktopBffStore.For(uri.GetLeftPart(UriPartial.Authority)).IsToolVersionRetired(toolName, toolVersion);
            return Task.FromResult(Answer(request, HttpStatusCode.OK, retired ? "true" : "false"));
        }

        private static HttpResponseMessage Answer(HttpRequestMessage request, HttpStatusCode status, string json)
        {
            return new HttpResponseMessage(status)
            {
                RequestMessage = request,
                Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json"),
            };
        }

        private static Dictionary<string, string> ParseQuery(string query)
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
