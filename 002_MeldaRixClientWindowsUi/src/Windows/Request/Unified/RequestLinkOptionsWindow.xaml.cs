/*
 * Code-behind for the request link options window, whose view model is supplied by the caller
 * rather than resolved here. Reload and LoadInit pass the send type, share action, folder and
 * share options to that view model. Closing the window runs the view model's close command when
 * one is set.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Controls.Request.Unified;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;
using System;

using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows.Request.Unified
{
    public partial class RequestLinkOptionsWindow : RequestWindow
    {
        public RequestLinkOptionsWindow(RequestLinkOptionsWindowViewModel dataContext)
        {
            DataContext = dataContext;

            InitializeComponent();
        }

        /// <summary>
        /// Returns this so a caller can reload and show the same window in one expression.
        /// </summary>
        public RequestLinkOptionsWindow Reload(SendType sendType, MeldaRix.Api.Client.Models.ShareActionType shareActionType, 
                                             MeldaRix.Api.Client.Models.Folder folder, 
                                             ShareOptions shareOptions)
        {
            this.LoadInit(DataContext as RequestLinkOptionsWindowViewModel, sendType, shareActionType, folder, shareOptions);
            return this;
        }

        protected override AnalyticsPage Page => AnalyticsPage.RequestOptions;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        public void LoadInit(RequestLinkOptionsWindowViewModel requestLinkOptionsWindowViewModel, SendType sendType, MeldaRix.Api.Client.Models.ShareActionType shareActionType,
                             MeldaRix.Api.Client.Models.Folder folder, ShareOptions shareOptions)
        {
            // The null-conditional call skips loading when DataContext is not the expected view
            // model.
            requestLinkOptionsWindowViewModel?.Load(sendType, shareActionType, folder, shareOptions);
        }

        private void OnClosed(object sender, EventArgs e)
        {
            (DataContext as RequestLinkOptionsWindowViewModel).OnCloseWindowCommand?.Execute();
        }

        private void RequestWindow_ContentRendered(object sender, EventArgs e)
        {
            // Only height is fixed to the first rendered size; the minimum width is left as is.
            MinHeight = ActualHeight;
        }
    }
}
