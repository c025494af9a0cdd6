/*
 * Code-behind for the request link window, which can run as a dialog owned by another window or on
 * its own. It builds its view model from the service locator before InitializeComponent, then
 * loads it with a send type and folder. That load is either awaited through Load or started
 * without waiting by the second constructor and Reload. Its minimum size follows what has been
 * rendered, growing with the link info panel.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Controls.Request.Unified;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Request;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;
using System;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Windows.Request.Unified
{
    public partial class RequestLinkWindow : RequestWindow
    {
        /// <summary>
        /// Stays false until first render, so panel size changes during initial layout do not set
        /// MinHeight.
        /// </summary>
        private bool contentRendered;

        public RequestLinkWindow(bool isDialog)
        {
            // Overrides the location RequestWindow chose from Owner, which is still null while the
            // constructor runs.
            WindowStartupLocation = isDialog ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            LoadDataContext();
            InitializeComponent();

            CancelButton.Visibility = isDialog ? Visibility.Visible : Visibility.Collapsed;
        }

        public RequestLinkWindow(SendType sendType, Folder folder) : this(false)
        {
            // Load is started and not awaited, so the window may be shown before the view model
            // has finished loading.
            Load(sendType, folder).Forget();
        }

        public async Task Load(SendType sendType, Folder folder)
        {
            await LoadInit(DataContext as RequestLinkWindowViewModel, sendType, folder);
        }

        public RequestLinkWindow Reload(SendType sendType, Folder folder)
        {
            Load(sendType, folder).Forget();
            return this;
        }

        /// <summary>
        /// Cap the minimum size of the window to the size of what's initially rendered.
        /// </summary>
        private void Window_OnContentRendered(object sender, EventArgs e)
        {
            MinWidth = ActualWidth;
            MinHeight = ActualHeight;

            contentRendered = true;
        }

        /// <summary>
        /// changing the min height when the MultipleLinksInfo panel changes height.
        /// </summary>
        private void ShareBundleLinkControl_LinkInfoPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (contentRendered && e.HeightChanged)
            {
                // After first render the minimum height tracks the current height, so a taller
                // panel also raises the floor.
                MinHeight = ActualHeight;
            }
        }

        protected override AnalyticsPage Page => AnalyticsPage.RequestFilesCopyLink;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        private void LoadDataContext()
        {
            DataContext = GetViewModel();
        }

        private RequestLinkWindowViewModel GetViewModel()
        {
            var ssm = Ioc.ServiceLocator;
            return new RequestLinkWindowViewModel(
                 ssm.GetInstance<IAppService>(),
                 ssm.GetInstance<IMessenger>(),
                 ssm.GetInstance<IUIDispatcherService>(),
                 ssm.GetInstance<IIdentityService>(),
                 ssm.GetInstance<IItemShareService>(),
                 ssm.GetInstance<IClipboardService>(),
                 ssm.GetInstance<ILogger>(),
                 ssm.GetInstance<IMeldaRixRegistryWrapper>()
            );
        }

        private async Task LoadInit(RequestLinkWindowViewModel requestLinkWindowViewModel, SendType sendType, Folder folder)
        {
            await requestLinkWindowViewModel?.Load(sendType, folder);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog but throws when it was
            // shown with Show, so the catch closes it directly instead.
            try { DialogResult = false; } catch { Close(); }
        }
    }
}
