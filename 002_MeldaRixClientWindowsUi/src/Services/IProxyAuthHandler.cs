/*
 * The proxy authentication steps: start for a proxy host, finish with a proxy and credential,
 * check and update the current proxy, and refresh client configuration.
 */
#region

using System;
using System.Net;

#endregion

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface IProxyAuthHandler
    {
        void StartProxyAuth(Uri proxyHost);

        void FinishProxyAuth(IWebProxy proxy, NetworkCredential proxyCredential);

        void CheckAndUpdateCurrentProxy(IWebProxy proxy, Uri host);

        void RefreshMeldaRixClientConfiguration(IWebProxy proxy);
    }
}
