/*
 * Asks for proxy credentials for a given host. It raises ProxyAuthCompleted and closes once the
 * embedded control reports completion. The same completion path runs from Show when the control's
 * TryAddProxyCredentials succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ProxyAuthWindow
    {
        public ProxyAuthWindow(Uri hostUri)
        {
            InitializeComponent();

            TitleTextBlock.Text = AppResources.Title_ConnectorAuthentication;
            // The host URI is formatted into the localized prompt text that the control displays.
            ProxyAuthControl.HostName = string.Format(AppResources.ProxyCredentialPrompt, hostUri);
            ProxyAuthControl.ProxyAuthCompleted += ProxyAuthControl_ProxyAuthCompleted;
        }

        /// <summary>
        /// Raises the event before closing. This handler serves both the control's completion event
        /// and the early path in Show.
        /// </summary>
        private void ProxyAuthControl_ProxyAuthCompleted(object sender, EventArgs eventArgs)
        {
            ProxyAuthCompleted?.Invoke(this, EventArgs.Empty);
            Close();
        }

        public event EventHandler ProxyAuthCompleted;

        public override void Show()
        {
            // Credentials are tried before the window is displayed; if that succeeds, the window
            // reports completion and closes without being shown.
            if (ProxyAuthControl.TryAddProxyCredentials())
            {
                ProxyAuthControl_ProxyAuthCompleted(this, EventArgs.Empty);
                return;
            }
            base.Show();
        }

        protected override Grid BaseLayoutRoot => LayoutRoot;
        protected override AnalyticsPage Page => AnalyticsPage.None;
    }
}
