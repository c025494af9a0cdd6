// Stand-in for the desktop BFF service that the client's DesktopNativeBffClient reaches over HTTP, which
// is not in this repo. It answers, behind the servers' stand-in handler, the requests it serves from an
// in-memory store, one per BFF host.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using MeldaRix.Client;
using MeldaRix.Stubs.Servers;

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
    /// The BFF as the client's HTTP requests reach it, behind the servers' stand-in handler. It
    /// answers requests to a BFF host (one of the service environments' BFF host names) for a route
    /// it serves; these need a bearer token that the identity provider's stand-in issued and has not
    /// revoked (401 otherwise). Routes served: GET api/v1/eol?toolName=NAME&amp;toolVersion=VERSION,
    /// whose answer is the JSON boolean "is this tool version retired"; DELETE api/v1/Logout, which
    /// revokes the caller's tokens.
    /// </summary>
    internal static class DesktopBff
    {
        /// <summary>The BFF's answer, or null for a request it does not serve.</summary>
        public static HttpResponseMessage Answer(HttpRequestMessage request)
        {
            var uri = request.RequestUri;
            var path = uri.AbsolutePath.TrimEnd('/');
            bool eol = request.Method == HttpMethod.Get && string.Equals(path, "/api/v1/eol", StringComparison.OrdinalIgnoreCase);
            bool logout = request.Method == HttpMethod.Delete && string.Equals(path, "/api/v1/Logout", StringComparison.OrdinalIgnoreCase);
            if (!SFEnvironment.Environments.Any(e => string.Equals(e.BFFHostName, uri.Host, StringComparison.OrdinalIgnoreCase)) || !(eol || logout))
            {
                return null;
            }

            var token = request.Headers.Authorization != null && string.Equals(request.Headers.Authorization.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
                ? request.Headers.Authorization.Parameter
                : null;
            if (!IdentityProvider.IsValid(token))
            {
                return StandInServers.Answer(HttpStatusCode.Unauthorized, null);
            }

            if (logout)
            {
                IdentityProvider.Revoke(token);
                return StandInServers.Answer(HttpStatusCode.OK, null);
            }

            var query = StandInServers.ParseQuery(uri.Query);
            if (!query.TryGetValue("toolName", out var toolName) || string.IsNullOrEmpty(toolName)
                || !query.TryGetValue("toolVersion", out var toolVersion) || string.IsNullOrEmpty(toolVersion))
            {
                return StandInServers.Answer(HttpStatusCode.BadRequest, null);
            }

            bool retired = DesktopBffStore.For(uri.GetLeftPart(UriPartial.Authority)).IsToolVersionRetired(toolName, toolVersion);
            return StandInServers.Answer(HttpStatusCode.OK, retired ? "true" : "false");
        }
    }
}
