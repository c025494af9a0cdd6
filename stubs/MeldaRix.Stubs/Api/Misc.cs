// Stand-in for the product's API SDK (MeldaRix.Api.Client.Credentials, .Requests.Executors, .Converters), which is not in this repo.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;

namespace MeldaRix.Api.Client.Credentials
{
    public class OAuth2Credential : NetworkCredential
    {
        public OAuth2Credential(OAuthToken oAuthToken)
            : base(string.Empty, oAuthToken?.AccessToken)
        {
            OAuthToken = oAuthToken;
        }

        public OAuthToken OAuthToken { get; set; }
    }

    /// <summary>A credential for one address and authentication type.</summary>
    public class SFNetworkCredential : NetworkCredential
    {
        public SFNetworkCredential(Uri resourceUri, string authenticationType, string userName, string password)
            : base(userName, password)
        {
            ResourceUri = resourceUri;
            AuthenticationType = authenticationType;
        }

        public Uri ResourceUri { get; }

        public string AuthenticationType { get; }
    }

    /// <summary>Tells that a credential was added for an address.</summary>
    public class SFNetworkCredentialsAddedEventArgs : EventArgs
    {
        public SFNetworkCredentialsAddedEventArgs(SFNetworkCredential credential)
        {
            Credential = credential;
        }

        public SFNetworkCredential Credential { get; }
    }
}

namespace MeldaRix.Api.Client.Requests.Executors
{
    public interface IRequestExecutor
    {
        HttpResponseMessage Send(HttpClient httpClient, HttpRequestMessage requestMessage, HttpCompletionOption httpCompletionOption, CancellationToken cancellationToken);

        Task<HttpResponseMessage> SendAsync(HttpClient httpClient, HttpRequestMessage requestMessage, HttpCompletionOption httpCompletionOption, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Sends a request with the given HTTP client.
    /// </summary>
    public class RequestExecutor : IRequestExecutor
    {
        public HttpResponseMessage Send(HttpClient httpClient, HttpRequestMessage requestMessage, HttpCompletionOption httpCompletionOption, CancellationToken cancellationToken)
        {
            return httpClient.SendAsync(requestMessage, httpCompletionOption, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<HttpResponseMessage> SendAsync(HttpClient httpClient, HttpRequestMessage requestMessage, HttpCompletionOption httpCompletionOption, CancellationToken cancellationToken)
        {
            return httpClient.SendAsync(requestMessage, httpCompletionOption, cancellationToken);
        }
    }
}

namespace MeldaRix.Api.Client.Converters
{
    /// <summary>
    /// Creates model objects by their type name.
    /// </summary>
    public class ODataFactory
    {
        private static readonly ODataFactory Instance = new ODataFactory();

        public static ODataFactory GetInstance() => Instance;

        public ODataObject Create(string typeName)
        {
            var type = typeof(ODataObject).Assembly.GetType("MeldaRix.Api.Client.Models." + typeName, false, true);
            if (type == null || !typeof(ODataObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new ArgumentException($"Unknown model type '{typeName}'.", nameof(typeName));
            }

            return (ODataObject)Activator.CreateInstance(type);
        }
    }
}
