/*
 * Shows the get-link view for a bundle of items, either as a standalone window centred on screen
 * or as a modal dialog centred on its owner with a back button. The constructor builds a new view
 * model from services in the service locator and makes it the data context before the XAML is
 * loaded. The send type, parent folder and items are then handed to the view model's Load together
 * with the dialog flag. Load can be awaited, while the four-argument constructor and Reload start
 * loading without waiting. After the first render, the window's minimum size follows its rendered
 * size.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    /// <summary>
    /// Interaction logic for ShareBundleGetLinkWindow.xaml
    /// </summary>
    public partial class ShareBundleGetLinkWindow : ShareWindow
    {
        #region Private fields

        /// <summary>
        /// Set once the window has first rendered; until then, height changes of the link info
        /// panel leave MinHeight alone.
        /// </summary>
        private bool contentRendered;
        private readonly bool isDialog;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShareBundleGetLinkWindow" /> class
        /// </summary>
        public ShareBundleGetLinkWindow(bool isDialog)
        {
            this.isDialog = isDialog;
            // Dialog instances are centred on their owner, which ShareBundleWindow.ShowLinkDialog
            // sets before calling ShowDialog.
            WindowStartupLocation = isDialog
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            // The data context is set before InitializeComponent so the XAML bindings find the
            // view model as soon as the components are created.
            LoadDataContext();
            BindChangeToSingleShareWindowEvent(false);

            InitializeComponent();

            // The back button appears only in dialog mode, where it ends the dialog through
            // BackButton_Click.
            BackButton.Visibility = isDialog ? Visibility.Visible : Visibility.Collapsed;
        }

        public ShareBundleGetLinkWindow(
            SendType sendType,
            Folder parentFolder,
            IList<Item> itemsToShare,
            IAddMoreItemsActions? addMoreItemsActions = null
        ) : this(false)
        {
            // Loading starts here but is not awaited, so the constructor returns before the view
            // model has its data; only this path passes addMoreItemsActions on, since Load and
            // Reload leave it at its default of null.
            LoadInit(DataContext as ShareBundleGetLinkWindowViewModel, sendType, parentFolder, itemsToShare, addMoreItemsActions)
                .Forget();
        }

        /// <summary>
        /// Load data from parameters passed.
        /// </summary>
        public async Task Load(SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
        {
            // Callers that must show the window only after its data is loaded await this, as
            // ShareBundleWindow.ShowLinkDialog does.
            await LoadInit(DataContext as ShareBundleGetLinkWindowViewModel, sendType, parentFolder, itemsToShare);
        }

        public ShareBundleGetLinkWindow Reload(SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
        {
            // Returns this window at once, while the load runs on without being awaited.
            LoadInit(DataContext as ShareBundleGetLinkWindowViewModel, sendType, parentFolder, itemsToShare)
                .Forget();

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
            // Locks the minimum size to the first rendered size, so the window cannot be shrunk
            // below the layout it opened with.
            MinWidth = ActualWidth;
            MinHeight = ActualHeight;
            contentRendered = true;
        }

        private void ShareBundleLinkControl_LinkInfoPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only height changes after the first render count; the window's current height then
            // becomes the new minimum.
            if (contentRendered && e.HeightChanged)
            {
                MinHeight = ActualHeight;
            }
        }
        #endregion

        #region ShareWindow

        protected override AnalyticsPage Page => AnalyticsPage.ShareLink;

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

        private ShareBundleGetLinkWindowViewModel GetViewModel()
        {
            SimpleIoc serviceLocator = Ioc.ServiceLocator;
                
            // Each window gets a new view model, with its eleven dependencies resolved from the
            // MVVM Light SimpleIoc container.
            return new ShareBundleGetLinkWindowViewModel(
                serviceLocator.GetInstance<IAppService>(),
                serviceLocator.GetInstance<IMessenger>(),
                serviceLocator.GetInstance<IUIDispatcherService>(),
                serviceLocator.GetInstance<IIdentityService>(),
                serviceLocator.GetInstance<IItemShareService>(),
                serviceLocator.GetInstance<IClipboardService>(),
                serviceLocator.GetInstance<ILogger>(),
                serviceLocator.GetInstance<ITransferQueue>(),
                serviceLocator.GetInstance<IInternalActionService>(),
                serviceLocator.GetInstance<ICapabilityService>(),
                serviceLocator.GetInstance<IMeldaRixRegistryWrapper>());
        }

        private async Task LoadInit(
            ShareBundleGetLinkWindowViewModel? shareBundleGetLinkWindowViewModel,
            SendType sendType,
            Folder parentFolder,
            IList<Item> itemsToShare,
            IAddMoreItemsActions? addMoreItemsActions = null
        )
        {
            // The window's dialog flag goes to the view model along with the load data, so it can
            // tell which mode it is shown in.
            await shareBundleGetLinkWindowViewModel?.Load(sendType, parentFolder, itemsToShare, isDialog, addMoreItemsActions);
        }

        #endregion

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog; on a window not shown
            // as a dialog, WPF throws InvalidOperationException, so the catch falls back to a
            // plain Close.
            try
            {
                DialogResult = false;
            }
            catch
            {
                Close();
            }
        }
    }
}
