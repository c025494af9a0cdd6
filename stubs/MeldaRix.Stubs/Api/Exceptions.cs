// Stand-in for the product's API SDK (MeldaRix.Api.Client.Exceptions), which is not in this repo.
using System;
using System.Net;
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

        public WebAuthenticationException(string message, string wwwAuthenticate, Exception innerException)
            : base(message, innerException)
        {
            WwwAuthenticate = wwwAuthenticate;
        }

        public Uri RequestUri { get; set; }

        public string WwwAuthenticate { get; set; }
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
