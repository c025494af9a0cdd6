/*
 * Shows a connector authentication error message with Retry and Cancel buttons. Both buttons close
 * the window. Retry also hands the connector parameters given at construction to the command
 * assigned to RetryCommand.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.ConnectorAuth;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ConnectorAuthErrorWindow : BaseWindow
    {
        // Using a DependencyProperty as the backing store for RetryCommand.
        // This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RetryCommandProperty =
            DependencyProperty.Register("RetryCommand", typeof(RelayCommand<ConnectorAuthParams>),
                typeof(ConnectorAuthErrorWindow), new PropertyMetadata(null));
        /// <summary>
        /// Kept only so it can be passed to RetryCommand when the user retries.
        /// </summary>
        private readonly ConnectorAuthParams connectorAuthParams;

        #region FRAMEWORKELEMENT INITIALIZATION

        public ConnectorAuthErrorWindow(ConnectorAuthParams connectorAuthParams, string message)
        {
            this.InitializeComponent();
            this.connectorAuthParams = connectorAuthParams;
            this.MessageTextBlock.Text = message;
        }
        #endregion
        protected override Grid BaseLayoutRoot
        {
            get { return this.LayoutRoot; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }

        /// <summary>
        /// This is null by default. With no command assigned, the Retry button only closes the
        /// window.
        /// </summary>
        public RelayCommand<ConnectorAuthParams> RetryCommand
        {
            get { return (RelayCommand<ConnectorAuthParams>)this.GetValue(RetryCommandProperty); }
            set { this.SetValue(RetryCommandProperty, value); }
        }

        private void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The window closes first and then the command runs. The null-conditional call skips
            // the command when RetryCommand is null.
            this.Close();
            RetryCommand?.Execute(connectorAuthParams);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
