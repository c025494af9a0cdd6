/*
 * Hosts a connector sign-in control for one host and broadcasts the outcome through the messenger
 * once the user finishes or cancels. The constructor wires the control's completion and cancel
 * events and the window's Closed event. Each auth handler stores a result in the shared field
 * before calling Close, so Window_Closed sends a ConnectorAuthCompleteMessage carrying that
 * result. A successful sign-in also asks the internal action service to load the connector's root
 * folder. A cancel resets the shared user authentication view model.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ConnectorPasswordAuthenticationWindow : BaseWindow
    {
        private readonly string connectorFolderId;
        private readonly IMessenger messenger;
        private readonly IInternalActionService internalActionService;
        public readonly Uri HostUri;
        
        /// <summary>
        /// This stays Skipped if the window closes by any route other than the two auth events, so
        /// the message still reports an outcome.
        /// </summary>
        private ConnectorAuthResult result = ConnectorAuthResult.Skipped;

        /// <summary>
        /// The parameterless constructor leaves every field null and neither calls
        /// InitializeComponent nor wires any handler.
        /// </summary>
        public ConnectorPasswordAuthenticationWindow() { }

        public ConnectorPasswordAuthenticationWindow(
            Uri hostUri,
            string connectorName,
            IEnumerable<AuthenticationHeader> headers,
            string connectorFolderId,
            IInternalActionService internalActionService,
            IMessenger messenger)
        {
            this.InitializeComponent();
            this.Name = "ConnectorAuthWindow";
            this.internalActionService = internalActionService;
            this.messenger = messenger;
            this.connectorFolderId = connectorFolderId;
            this.HostUri = hostUri;
            this.Loaded += this.ConnectorPasswordAuthenticationWindow_Loaded;
            this.AuthControl.Initialize(hostUri, headers);
            this.AuthControl.ConnectorName = connectorName;
            // The data context is the UserAuthentication view model from the view model service,
            // which is the same instance the cancel path resets.
            ViewModel = Ioc.ViewModelService.UserAuthentication;
            this.AuthControl.AuthenticationComplete += OnAuthenticationComplete;
            this.AuthControl.AuthenticationCancelled += OnAuthenticationCancelled;
            this.Closed += this.Window_Closed;
        }

        private void ConnectorPasswordAuthenticationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.Activate();
            // Switching Topmost on and then off brings the window above the others without leaving
            // it pinned on top.
            this.Topmost = true;
            this.Topmost = false;
            this.Focus();
        }

        protected override Grid BaseLayoutRoot 
        {
            get { return LayoutRoot; }  
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }

        public UserAuthenticationViewModel ViewModel
        {
            get { return (UserAuthenticationViewModel) DataContext; }
            set { DataContext = value; }
        }

        protected void OnAuthenticationComplete(object sender, EventArgs args)
        {
            // The result is set before Close because Close raises Closed, and that handler sends
            // whatever result is stored at that moment.
            result = ConnectorAuthResult.Success;
            Close();
            this.AuthControl.AuthenticationComplete -= this.OnAuthenticationComplete;
            internalActionService.LoadConnectorRootFolder(connectorFolderId, HostUri);
        }

        protected void OnAuthenticationCancelled(object sender, EventArgs args)
        {
            Ioc.ViewModelService.UserAuthentication.Reset();
            result = ConnectorAuthResult.Failed;
            Close();
            this.AuthControl.AuthenticationCancelled -= this.OnAuthenticationCancelled;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            messenger.Send(new ConnectorAuthCompleteMessage(result));
        }
    }
}
