/*
 * Shows the share-by-email view, either standalone or as a modal dialog centred on its owner, with
 * a view model built from the service locator. The view model is loaded with the items, send type,
 * parent folder and dialog flag; Load awaits this, while the four-argument constructor and Reload
 * do not. The window closes itself when the view model raises SendEmailWindowClose. On Closing it
 * clears the email control's busy state, unhooks both event handlers and resets the view model and
 * the email control, undoing the wiring done in the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
    /// <summary>
    /// Interaction logic for ShareEmailWindow.xaml
    /// </summary>
    public partial class ShareEmailWindow : ShareWindow
    {
        /// <summary>
        /// Passed to the view model on every load so it can tell whether the window is a dialog.
        /// </summary>
        private bool isDialog;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShareEmailWindow" /> class
        /// </summary>
        public ShareEmailWindow(bool isDialog)
        {
            this.isDialog = isDialog;
            WindowStartupLocation = isDialog
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            // The view model becomes the data context before InitializeComponent and is returned
            // directly, so the close handler can be attached without another cast.
            ShareEmailWindowViewModel viewModel = LoadDataContext();

            InitializeComponent();

            // Lets the view model close this window; UnRegisterEvent removes this handler again.
            viewModel.SendEmailWindowClose += ShareByEmailControlViewModel_SendEmailWindowClose;
            this.Closing += ShareWindow_Closing;

            this.Name = "ShareEmailWindow";
            // The inner format puts the app title into the share-by-email action text, and the
            // outer format puts that action into the connection-unavailable message shown by the
            // overlay.
            this.NetworkUnavailableOverlay.MessageText = string.Format(AppResources.Message_ConnectionUnavailableNoAction,
                string.Format(AppResources.Action_ShareEmail, Globals.AppTitle));
        }

        public ShareEmailWindow(SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
            : this(false)
        {
            // Loading is not awaited, so the constructor returns before the data is in place.
            LoadInit(DataContext as ShareEmailWindowViewModel, sendType, parentFolder, itemsToShare)
                .Forget();
        }

        /// <summary>
        /// Load data from parameters passed.
        /// </summary>
        public async Task Load(SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
        {
            // Awaited by callers that must show the window only once its data is loaded.
            await LoadInit(DataContext as ShareEmailWindowViewModel, sendType, parentFolder, itemsToShare);
        }

        public ShareEmailWindow Reload(SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
        {
            LoadInit(DataContext as ShareEmailWindowViewModel, sendType, parentFolder, itemsToShare)
                .Forget();

            return this;
        }

        private async Task LoadInit(ShareEmailWindowViewModel? viewModel, SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
        {
            // Forwards the window's dialog flag along with the items, send type and parent folder.
            await viewModel?.LoadAsync(itemsToShare, sendType, parentFolder, isDialog);
        }

        private void ShareByEmailControlViewModel_SendEmailWindowClose(object? sender, EventArgs e)
        {
            // The dispatcher service runs Close on the UI thread, which is where a WPF window must
            // be closed.
            DispatcherService.CheckBeginInvokeOnUI(Close);
        }

        private void ShareWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Clears the email control's busy flag so that a window closed in the middle of an
            // operation does not leave it set on the view model.
            if (DataContext is ShareEmailWindowViewModel viewModel && viewModel.ShareByEmailControlViewModel != null)
            {
                viewModel.ShareByEmailControlViewModel.IsBusy = false;
            }
            UnRegisterEvent();
        }

        private void UnRegisterEvent()
        {
            // Unhooking both handlers drops the view model's reference to this window and stops a
            // later Closing from running this cleanup again.
            if (DataContext is ShareEmailWindowViewModel viewModel)
            {
                viewModel.SendEmailWindowClose -= ShareByEmailControlViewModel_SendEmailWindowClose;
                this.Closing -= ShareWindow_Closing;
                viewModel.Reset();
            }
            // The email control is reset even when the data context is not a
            // ShareEmailWindowViewModel.
            this.ShareEmailControl.Reset();
        }

        #region ShareWindow

        protected override AnalyticsPage Page => AnalyticsPage.ShareEmail;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        #endregion

        #region Private methods

        /// <summary>
        /// Load the view's data context.
        /// </summary>
        private ShareEmailWindowViewModel LoadDataContext()
        {
            DataContext = GetViewModel();

            // The cast cannot yield null here, because DataContext was just set to a
            // ShareEmailWindowViewModel.
            return (DataContext as ShareEmailWindowViewModel)!;
        }

        private ShareEmailWindowViewModel GetViewModel()
        {
            SimpleIoc serviceLocator = Ioc.ServiceLocator;
            // Twelve services come from the SimpleIoc container, and each window gets its own new
            // view model.
            return new ShareEmailWindowViewModel(
                serviceLocator.GetInstance<IAppService>(),
                serviceLocator.GetInstance<IMessenger>(),
                serviceLocator.GetInstance<IUIDispatcherService>(),
                serviceLocator.GetInstance<IIdentityService>(),
                serviceLocator.GetInstance<ICapabilityService>(),
                serviceLocator.GetInstance<IItemShareService>(),
                serviceLocator.GetInstance<IContactService>(),
                serviceLocator.GetInstance<ITransferQueue>(),
                serviceLocator.GetInstance<IViewModelService>(),
                serviceLocator.GetInstance<ILocalUserService>(),
                serviceLocator.GetInstance<IInternalActionService>(),
                serviceLocator.GetInstance<ILogger>());
        }

        #endregion
    }
}
