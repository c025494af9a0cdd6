/*
 * Shows the bundle share window for a set of items and loads its view model with the send type,
 * parent folder, items and optional add-more-items actions. The view model is built from service
 * locator instances plus two callbacks, ShowLinkDialog and ShowEmailDialog, which it can call to
 * open child dialogs owned by this window. Reload loads new data into the same window and returns
 * it. Loading is started without being awaited, so the window can appear before its data is in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    /// <summary>
    /// Interaction logic for ShareBundleWindow.xaml
    /// </summary>
    public partial class ShareBundleWindow : ShareWindow
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShareBundleWindow" /> class
        /// </summary>
        public ShareBundleWindow(SendType sendType, Folder parentFolder, IList<Item> itemsToShare, IAddMoreItemsActions? addMoreItemsActions = null)
        {
            // The view model must be the data context before InitializeComponent so the XAML
            // bindings see it.
            LoadDataContext();
            // Called with true here and with false in ShareBundleGetLinkWindow.
            BindChangeToSingleShareWindowEvent(true);
            InitializeComponent();
            LoadInit(DataContext as ShareBundleWindowViewModel, sendType, parentFolder, itemsToShare, addMoreItemsActions);
        }

        public ShareBundleWindow Reload(SendType sendType, Folder parentFolder, IList<Item> itemsToShare, IAddMoreItemsActions? addMoreItemsActions = null)
        {
            LoadInit(DataContext as ShareBundleWindowViewModel, sendType, parentFolder, itemsToShare, addMoreItemsActions);

            return this;
        }

        /// <summary>
        /// Occurs when the window content has rendered. Sets the <see cref="ShareWindow.MinWidth" /> and
        /// <see cref="ShareWindow.MinHeight" /> to the current size.
        /// </summary>
        /// <param name="sender"><see langword="Object" /> that raised the event.</param>
        /// <param name="e"><see cref="EventArgs" />.</param>
        private void Window_OnContentRendered(object sender, EventArgs e)
        {
            // Fixes the minimum size at the first rendered size; unlike the get-link window, this
            // one never raises MinHeight later.
            MinWidth = ActualWidth;
            MinHeight = ActualHeight;
        }

        #endregion

        #region ShareWindow

        protected override AnalyticsPage Page => AnalyticsPage.ShareBundle;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        #endregion

        #region Private methods

        /// <summary>
        /// Load the view's data context.
        /// </summary>
        private void LoadDataContext()
        {
            DataContext = GetViewModel();
        }

        private ShareBundleWindowViewModel GetViewModel()
        {
            SimpleIoc serviceLocator = Ioc.ServiceLocator;
                
            // ShowLinkDialog and ShowEmailDialog are passed as delegates, so the view model can
            // open child windows without creating them itself, while this window stays their
            // owner.
            return new ShareBundleWindowViewModel(
                serviceLocator.GetInstance<IAppService>(),
                serviceLocator.GetInstance<IMessenger>(),
                serviceLocator.GetInstance<IUIDispatcherService>(),
                serviceLocator.GetInstance<IIdentityService>(),
                serviceLocator.GetInstance<ITransferQueue>(),
                serviceLocator.GetInstance<IInternalActionService>(),
                serviceLocator.GetInstance<ICapabilityService>(),
                serviceLocator.GetInstance<ILogger>(),
                ShowLinkDialog,
                ShowEmailDialog);
        }

        private void LoadInit(
            ShareBundleWindowViewModel shareBundleWindowViewModel,
            SendType sendType,
            Folder parentFolder,
            IList<Item> itemsToShare,
            IAddMoreItemsActions? addMoreItemsActions
        )
        {
            // If the data context is not a ShareBundleWindowViewModel, the cast yields null and
            // nothing is loaded.
            shareBundleWindowViewModel?
                .Load(sendType, parentFolder, itemsToShare, addMoreItemsActions);
        }

        private async Task ShowLinkDialog(SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
        {
            // Each call creates a new link window in dialog mode, so it is centred on its owner
            // and shows its back button.
            var shareLinkWindow = new ShareBundleGetLinkWindow(isDialog: true);
            // The load is awaited before ShowDialog, so the dialog opens with its data already
            // loaded.
            await shareLinkWindow.Load(sendType, parentFolder, itemsToShare);
            // Owner must be set before ShowDialog so that CenterOwner places the dialog over this
            // window.
            shareLinkWindow.Owner = this;
            // Blocks until the dialog closes, for example through its back button, which sets
            // DialogResult to false.
            shareLinkWindow.ShowDialog();
        }

        #endregion
    }
}
