using System;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class WebView2Extensions
    {
        /// <summary>
        /// Disables right-click context menu, keyboard shortcuts, and DevTools for WebView2 controls.
        /// This is a convenience wrapper around WebView2 settings APIs.
        /// </summary>
        public static void DisableUserInput(this Microsoft.Web.WebView2.Wpf.WebView2 webView2)
        {
            if (webView2 == null)
                throw new ArgumentNullException(nameof(webView2));

            // CoreWebView2 stays null until initialization completes, so calling this earlier
            // throws rather than doing nothing.
            if (webView2.CoreWebView2 == null)
                throw new InvalidOperationException("CoreWebView2 engine not initialized");

            // Only these three settings change; ordinary typing and clicking inside pages still
            // work.
            webView2.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView2.CoreWebView2.Settings.AreDevToolsEnabled = false;
            webView2.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
        }
    }
}
