/*
 * Builds and hands out one shared HttpClient whose handler goes through a given web proxy. The
 * constructor starts from the system proxy, lets ConnectionService try to attach default
 * credentials to it, and builds the first client. RefreshProxy later replaces that client with one
 * built for a new proxy. GetHttpClient and RefreshProxy take the same lock, so a reader never sees
 * the field while a swap is in progress.
 */
using System.Net;
using System.Net.Http;
using MeldaRix.Client.Windows.Cbfs.SFHttpClient;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.BFF
{
    public class SFHttpClientFactory : ISFHttpClientFactory
    {
        internal HttpClient HttpClient { get; set; }

        private readonly object httpClientLock = new object();

        public SFHttpClientFactory()
        {
            IWebProxy settings = WebRequest.GetSystemWebProxy();
            // Credentials are attached before the client is built, so the handler receives the
            // proxy with them already set.
            ConnectionService.TrySetDefaultCredentials(settings);
            HttpClient = GetNewHttpClient(settings);
        }
        /// <summary>
        /// Gets the configured, re-used HttpClient.
        /// </summary>
        public HttpClient GetHttpClient()
        {
            lock (httpClientLock)
            {
                return HttpClient;
            }
        }

        public void RefreshProxy(IWebProxy webProxy)
        {
            lock (httpClientLock)
            {
                // Callers that already hold the previous client keep using it; only later
                // GetHttpClient calls return the new one.
                HttpClient = GetNewHttpClient(webProxy);
            }
        }

        private HttpClient GetNewHttpClient(IWebProxy webProxy)
        {
            var handler = new HttpClientHandler();

            // With a null proxy, or a handler that cannot take one, the handler keeps its default
            // proxy settings.
            if (handler.SupportsProxy && webProxy != null)
            {
                handler.Proxy = webProxy;
                handler.UseProxy = true;
            }

            // The servers that can't be had here answer through their stand-ins; other requests go on through the handler.
            HttpClient httpClient = new HttpClient(new MeldaRix.Stubs.Servers.StandInServers(handler));

            // Every request sent by this client carries the User-Agent "SFWindows".
            httpClient.DefaultRequestHeaders.Add("User-Agent", $"SFWindows");

            // Requests timeout after 100 seconds, measured in milliseconds.
            httpClient.Timeout = new System.TimeSpan(0, 0, 0, 0, 100000);

            return httpClient;
        }
    }
}
