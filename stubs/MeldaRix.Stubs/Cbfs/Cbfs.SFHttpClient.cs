// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.SFHttpClient), which is not in this repo.
using System.Net;
using System.Net.Http;

namespace MeldaRix.Client.Windows.Cbfs.SFHttpClient
{
    /// <summary>Hands out the HTTP client that the app's own requests use.</summary>
    public interface ISFHttpClientFactory
    {
        HttpClient GetHttpClient();

        void RefreshProxy(IWebProxy webProxy);
    }
}
