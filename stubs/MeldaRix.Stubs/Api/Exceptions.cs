// Stand-in for the product's API SDK (MeldaRix.Api.Client.Exceptions), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Api.Client.Exceptions
{
    public class ODataExceptionMessage
    {
        public string Language { get; set; } = "en-US";

        public string Message { get; set; }
    }

    /// <summary>
    /// An error answer of the API: its status code, its reason and its message.
    /// </summary>
    public class ODataException : Exception
    {
        public ODataException()
        {
        }

        public ODataException(HttpStatusCode code, ExceptionReason reason, string message)
            : base(message)
        {
            Code = code;
            ExceptionReason = new SafeEnum<ExceptionReason>(reason);
            ODataExceptionMessage = new ODataExceptionMessage { Message = message };
            HttpResponse = new ODataHttpResponse { HttpStatusCode = (int)code, ReasonPhrase = code.ToString() };
        }

        public ODataHttpResponse HttpResponse { get; set; }

        public HttpStatusCode Code { get; set; }

        public SafeEnum<ExceptionReason> ExceptionReason { get; set; } = new SafeEnum<ExceptionReason>(Models.ExceptionReason.Unknown);

        public ODataExceptionMessage ODataExceptionMessage { get; set; }

        public override string Message => ODataExceptionMessage?.Message ?? base.Message;
    }

    /// <summary>The call would need more objects than the API allows, e.g. a second permanent share for the same items.</summary>
    public class TooManyObjectsException : ODataException
    {
        public TooManyObjectsException(string message)
            : base(HttpStatusCode.Conflict, Models.ExceptionReason.Conflict, message)
        {
        }
    }

    /// <summary>The storage zone holding the item cannot be reached.</summary>
    public class ZoneUnavailableException : ODataException
    {
        public ZoneUnavailableException(string message)
            : base(HttpStatusCode.ServiceUnavailable, Models.ExceptionReason.Unknown, message)
        {
        }
    }

    public class WebAuthenticationException : Exception
    {
        public WebAuthenticationException(string message)
            : base(message)
        {
        }

        public WebAuthenticationException(string message, IEnumerable<AuthenticationHeaderValue> wwwAuthenticate, Exception innerException)
            : base(message, innerException)
        {
            WwwAuthenticate = wwwAuthenticate?.ToList() ?? new List<AuthenticationHeaderValue>();
        }

        public Uri RequestUri { get; set; }

        /// <summary>The challenges of the reply's WWW-Authenticate header.</summary>
        public IEnumerable<AuthenticationHeaderValue> WwwAuthenticate { get; set; } = new List<AuthenticationHeaderValue>();
    }

    /// <summary>Reads authentication headers.</summary>
    public static class AuthHeaderParser
    {
        /// <summary>
        /// Splits a WWW-Authenticate value into its challenges, e.g.
        /// <c>Bearer realm="a", error="invalid_token", Basic realm="b"</c> gives a Bearer and a Basic
        /// challenge, each with its parameters. An empty value gives no challenge.
        /// </summary>
        public static IEnumerable<AuthenticationHeaderValue> ParseWwwAuthenticate(string header)
        {
            var challenges = new List<AuthenticationHeaderValue>();
            string scheme = null;
            var parameters = new List<string>();

            void Flush()
            {
                if (scheme != null)
                {
                    challenges.Add(parameters.Count == 0
                        ? new AuthenticationHeaderValue(scheme)
                        : new AuthenticationHeaderValue(scheme, string.Join(", ", parameters)));
                }

                scheme = null;
                parameters.Clear();
            }

            foreach (var part in SplitOutsideQuotes(header ?? string.Empty))
            {
                var item = part.Trim();
                if (item.Length == 0)
                {
                    continue;
                }

                var equals = item.IndexOf('=');
                var space = item.IndexOf(' ');
                if (space > 0 && (equals < 0 || space < equals))
                {
                    // "Scheme param=value" or "Scheme token68" starts a new challenge.
                    Flush();
                    scheme = item.Substring(0, space);
                    parameters.Add(item.Substring(space + 1).Trim());
                }
                else if (equals < 0)
                {
                    Flush();
                    scheme = item;
                }
                else if (scheme != null)
                {
                    parameters.Add(item);
                }
            }

            Flush();
            return challenges;
        }

        private static IEnumerable<string> SplitOutsideQuotes(string value)
        {
            var start = 0;
            var quoted = false;
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '"' && (i == 0 || value[i - 1] != '\\'))
                {
                    quoted = !quoted;
                }
                else if (value[i] == ',' && !quoted)
                {
                    yield return value.Substring(start, i - start);
                    start = i + 1;
                }
            }

            yield return value.Substring(start);
        }
    }

    public class OAuthErrorException : Exception
    {
        public OAuthErrorException()
        {
        }

        public OAuthErrorException(string message)
            : base(message)
        {
        }

        public OAuthError Error { get; set; }

        public override string Message => Error?.ErrorDescription ?? base.Message;
    }
}
