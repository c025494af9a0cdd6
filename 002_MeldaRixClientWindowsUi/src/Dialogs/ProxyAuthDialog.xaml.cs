/*
 * Asks for proxy credentials for a host, using the embedded ProxyAuthControl. Show first tries to
 * add credentials without any UI; if that succeeds, it closes and returns false. Otherwise the
 * dialog is shown on the current window and closes when the control reports completion.
 */
using System;

using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Dialogs {
    public partial class ProxyAuthDialog {

        public ProxyAuthDialog(Uri hostUri)
            : base(AppResources.Title_ConnectorAuthentication) {
            InitializeComponent();
            ProxyAuthControl.HostName = string.Format(AppResources.ProxyCredentialPrompt, hostUri);
            ProxyAuthControl.ProxyAuthCompleted += ProxyAuthCompleted;
        }

        private void ProxyAuthCompleted(object sender, EventArgs eventArgs) {
            Close();
        }

        /// <summary>
        /// Replaces the base Show, so there is no skip-setting check, and the only fallback parent
        /// is the current window.
        /// </summary>
        public override bool Show() {
            if (ProxyAuthControl.TryAddProxyCredentials()) {
                Close();
                return false;
            }
            if (ParentWindow == null) {
                ParentWindow = WindowManager.CurrentWindow;
            }
            ParentWindow.ShowDialog(this);
            return true;
        }

        protected override AnalyticsPage Page => AnalyticsPage.None;
    }
}
