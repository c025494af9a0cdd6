/*
 * Collects proxy credentials, gives them with the system web proxy to IProxyAuthHandler, and then
 * has ConnectionService re-evaluate the connection. If proxy authentication is still required, the
 * credentials are cleared and the form resets with an animation. Otherwise the credentials may be
 * saved encrypted, and ProxyAuthCompleted is raised. TryAddProxyCredentials lets a caller try
 * saved credentials before showing the form.
 */
using System;
using System.Net;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Identity;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for ProxyAuthControl.xaml
    /// </summary>
    public partial class ProxyAuthControl : UserControl
    {
        /// <summary>
        /// Raised only after submitted credentials have cleared the proxy-auth requirement.
        /// </summary>
        public event EventHandler ProxyAuthCompleted;

        public static readonly DependencyProperty HostNameProperty =
            DependencyProperty.Register("HostName", typeof(string), typeof(ProxyAuthControl),
                new UIPropertyMetadata());

        public string HostName
        {
            get { return (string)GetValue(HostNameProperty); }
            set { SetValue(HostNameProperty, value); }
        }
        /// <summary>
        /// Set in the constructor to run ProxyAuthComplete.
        /// </summary>
        public static readonly DependencyProperty SignInCommandProperty = DependencyProperty.Register("SignInCommand", 
            typeof (ICommand), typeof (ProxyAuthControl), new UIPropertyMetadata());
        public ICommand SignInCommand
        {
            get { return (ICommand)GetValue(SignInCommandProperty); }
            set { SetValue(SignInCommandProperty, value); }
        }

        /// <summary>
        /// Setting keys for the encrypted saved username and password.
        /// </summary>
        private const string ProxyUserNameKey = "Proxy-UserName";
        private const string ProxyPasswordKey = "Proxy-Password";

        /// <summary>
        /// Resolved once, when the control is constructed.
        /// </summary>
        private readonly IProxyAuthHandler proxyAuthHandler =
            ServiceLocator.Current.GetInstance<IProxyAuthHandler>();

        public ProxyAuthControl()
        {
            this.InitializeComponent();
            this.SignInCommand = new RelayCommand(this.ProxyAuthComplete);
            // Retargets the first two animations of ReloadAnimation at this control; the resource
            // must have at least two children.
            Storyboard sb = (Storyboard)this.Resources["ReloadAnimation"];
            Storyboard.SetTarget(sb.Children[0], this);
            Storyboard.SetTarget(sb.Children[1], this);
        }

        /// <summary>
        /// Returns true at once when no proxy authentication is needed, and false when saving
        /// credentials is turned off. Otherwise it applies any saved credentials, re-evaluates the
        /// connection and returns whether it is now connected.
        /// </summary>
        public bool TryAddProxyCredentials()
        {

            if (!ConnectionService.RequireProxyAuth)
            {
                return true;
            }

            if (!Globals.SaveProxyCredentials)
            {
                return false;
            }

            IEncryptionProvider currentEncryptionProvider = ServiceLocator.Current.GetInstance<IEncryptionProvider>();
            string username = currentEncryptionProvider.UnprotectSettings<string>(ProxyUserNameKey);
            string password = currentEncryptionProvider.UnprotectSettings<string>(ProxyPasswordKey);

            // Saved credentials are applied only when both parts were found; the connection is
            // re-evaluated either way.
            if (username != null && password != null)
            {
                SetCredentials(username, password);
            }

            // The cast requires the registered IConnectionService to be a ConnectionService, or it
            // throws InvalidCastException.
            ConnectionService connection = (ConnectionService) ServiceLocator.Current.GetInstance<IConnectionService>();
            connection.EvaluateConnectionState();
            return connection.IsConnected();
        }

        private void ProxyAuthComplete()
        {
            // Uses the typed values even if they are empty.
            this.SetCredentials(this.Username.Text, this.PasswordBox.Password);
            IConnectionService connectionService = ServiceLocator.Current.GetInstance<IConnectionService>();
        
            ((ConnectionService)connectionService).EvaluateConnectionState();

			// If proxy authentication is still required after re-evaluation, the entered
			// credentials were not accepted.
			if (ConnectionService.RequireProxyAuth)
			{
                    // Discards the rejected credentials before the form is reset.
                    ConnectionService.ProxyCredentials = null;
                    this.Reload();
			}
			else
			{
                    // Credentials are saved only after they have worked, and only when saving is
                    // turned on.
                    if (Globals.SaveProxyCredentials)
                    {
                        IEncryptionProvider currentEncryptionProvider = ServiceLocator.Current.GetInstance<IEncryptionProvider>();
                        currentEncryptionProvider.ProtectSettings(ProxyUserNameKey, this.Username.Text);
                        currentEncryptionProvider.ProtectSettings(ProxyPasswordKey, this.PasswordBox.Password);
                    }
                    this.ProxyAuthCompleted?.Invoke(this, EventArgs.Empty);
            	}
        }

        /// <summary>
        /// Hands the credentials and the system web proxy to the proxy-auth handler. NotNull is
        /// applied to both arguments before the call.
        /// </summary>
        private void SetCredentials(string username, string password)
        {
            NetworkCredential credentials = new NetworkCredential(username, password);
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            this.proxyAuthHandler.FinishProxyAuth(proxy.NotNull(nameof (proxy)), credentials.NotNull(nameof (credentials)));
           
            
        }

        /// <summary>
        /// Empties both fields and plays ReloadAnimation to show the attempt failed.
        /// </summary>
        private void Reload()
        {
            this.Username.Text = "";
            this.PasswordBox.Password = "";
            ((Storyboard)this.Resources["ReloadAnimation"]).Begin();
        }
    }
}
