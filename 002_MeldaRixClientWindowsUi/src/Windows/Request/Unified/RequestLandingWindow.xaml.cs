/*
 * Code-behind for the request landing window. It builds its view model from the service locator,
 * handing it two callbacks that open the link and email request dialogs, and loads it with a send
 * type and folder. The view model is set as DataContext before InitializeComponent so bindings
 * find it from the start, and Reload lets the same window be loaded again with new arguments.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Controls.Request.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Request;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows.Request.Unified
{
    public partial class RequestLandingWindow : RequestWindow
    {
        public RequestLandingWindow(SendType sendType, Folder folder)
        {
            LoadDataContext();
            InitializeComponent();

            LoadInit(DataContext as RequestLandingWindowViewModel, sendType, folder);
        }

        public RequestLandingWindow Reload(SendType sendType, Folder parentFolder)
        {
            LoadInit(DataContext as RequestLandingWindowViewModel, sendType, parentFolder);
            return this;
        }

        private void Window_OnContentRendered(object sender, EventArgs e)
        {
            // Locks the minimum size to the first rendered size so the window cannot shrink below
            // its initial layout.
            MinWidth = ActualWidth;
            MinHeight = ActualHeight;
        }

        protected override AnalyticsPage Page => AnalyticsPage.RequestLanding;

        protected override Grid BaseLayoutRoot => LayoutRoot;
        

        private void LoadDataContext()
        {
            DataContext = GetViewModel();
        }

        private RequestLandingWindowViewModel GetViewModel()
        {
            var ssm = Ioc.ServiceLocator;
            return new RequestLandingWindowViewModel(ssm.GetInstance<IAppService>(),
                                                     ssm.GetInstance<IMessenger>(),
                                                     ssm.GetInstance<IUIDispatcherService>(),
                                                     ssm.GetInstance<IIdentityService>(),
                                                     ShowLinkDialog,
                                                     ShowEmailDialog);
        }

        private void LoadInit(RequestLandingWindowViewModel requestLandingWindowViewModel, SendType sendType, Folder folder)
        {
            // If DataContext is not a RequestLandingWindowViewModel, nothing is loaded.
            requestLandingWindowViewModel?.Load(sendType, folder);
        }

        private async Task ShowLinkDialog(SendType sendType, Folder folder)
        {
            // Passing true makes the link window a dialog: centered on its owner, with its cancel
            // button visible.
            var linkWindow = new RequestLinkWindow(true);

            await linkWindow.Load(sendType, folder);

            // Owner is set before ShowDialog, which blocks until the dialog closes, so the
            // returned task completes only then.
            linkWindow.Owner = this;
            linkWindow.ShowDialog();
        }

        protected async Task ShowEmailDialog(SendType sendType, Folder folder)
        {
            var emailWindow = new RequestEmailWindow();

            await emailWindow.Load(sendType, folder);

            emailWindow.Owner = this;
            emailWindow.ShowDialog();
        }
    }
}
