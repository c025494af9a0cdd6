/*
 * Turns a WebException that carries a 401 response into a WebAuthenticationException holding the
 * parsed WWW-Authenticate challenges and the response URI. CanConvertToWebAuthenticationException
 * is the check to run first, because ConvertToWebAuthenticationException reads the response
 * without null checks. Logging goes through a settable logger that falls back to the service
 * locator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public static class WebAuthenticationExceptionHelper
    {
        private static readonly string LogTag = "[WebAuthenticationExceptionHelper]";

        private static ILogger logger;

        public static ILogger Logger
        {
            get
            {
                // Resolved again on each access while no logger has been assigned, since the
                // fallback is not stored.
                return logger ?? ServiceLocator.Current.GetInstance<ILogger>();
            }
            set => logger = value;
        }

        public static WebAuthenticationException ConvertToWebAuthenticationException(this WebException webException)
        {
            var httpWebResponse = webException.Response as HttpWebResponse;
            // The message carries the numeric status, e.g. "Authentication failed with status
            // code: 401".
            return new WebAuthenticationException(
                string.Format("Authentication failed with status code: {0}", (int)httpWebResponse.StatusCode),
                GetWwwAuthenticate(httpWebResponse),
                webException)
            {
                RequestUri = httpWebResponse.ResponseUri
            };
        }

        public static bool CanConvertToWebAuthenticationException(this WebException webException)
        {
            if (webException?.Response == null)
            {
                // The null-conditional also covers a null exception, which takes this path as
                // well.
                Logger.Warn($"{LogTag} WebException.Response is null");
                return false;
            }

            var httpWebResponse = webException.Response as HttpWebResponse;
            Logger.Info($"{LogTag} HttpWebResponse.StatusCode: {httpWebResponse.StatusCode}");
            // Only 401 Unauthorized qualifies; 403 or any other status returns false.
            return httpWebResponse.StatusCode == HttpStatusCode.Unauthorized;
        }

        private static IEnumerable<AuthenticationHeaderValue> GetWwwAuthenticate(HttpWebResponse httpWebResponse)
        {
            var wwwAuthenticate = new List<AuthenticationHeaderValue>();

            var httpWebResponseHeaders = httpWebResponse.Headers;
            if (httpWebResponseHeaders == null)
            {
                Logger.Warn($"{LogTag} HttpWebResponse.Headers is null");
                // An empty list rather than null, so callers can enumerate the result directly.
                return wwwAuthenticate;
            }

            Logger.Trace($"{LogTag} HttpWebResponse.Headers {httpWebResponseHeaders.ToString()}");
            // The key comparison is exact and case-sensitive.
            if (httpWebResponseHeaders == null || httpWebResponseHeaders.AllKeys?.Any(val => val == "WWW-Authenticate" ) != true)
            {
                return wwwAuthenticate;
            }

            // Get returns all values of the header as one comma-separated string, which is passed
            // whole to AuthHeaderParser.
            return AuthHeaderParser.ParseWwwAuthenticate(httpWebResponseHeaders.Get("WWW-Authenticate"));
        }
    }
}
