/*
 * Window-level wrapper around one UploadItemsControlViewModel, created in the constructor. The
 * control's close request is raised again as this window's UploadWindowClose, with the window as
 * sender. Load passes the actions object to the control and marks the window loaded. Reset resets
 * the control and stops passing on its close request.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using System;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class UploadItemsWindowViewModel : SFViewModelBase
    {
        private UploadItemsControlViewModel uploadItemsControlViewModel;
        public UploadItemsControlViewModel UploadItemsControlViewModel
        {
            get => uploadItemsControlViewModel;
            private set
            {
                if (uploadItemsControlViewModel != value)
                {
                    uploadItemsControlViewModel = value;
                    OnPropertyChanged(nameof(UploadItemsControlViewModel));
                }
            }
        }

        public event EventHandler UploadWindowClose;

        public UploadItemsWindowViewModel(IAppService appService, IMessenger messenger, Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            LoadViewModel();
        }

        private void LoadViewModel()
        {
            this.UploadItemsControlViewModel = new UploadItemsControlViewModel(this.AppService, this.MessengerInstance, this.DispatcherService, this.IdentityService);
            // The handler is attached only here, when the object is built, so after Reset this
            // window no longer passes on the control's close request.
            this.UploadItemsControlViewModel.UploadWindowClose += this.UploadItemsControlViewModel_UploadWindowClose;
        }

        private void UploadItemsControlViewModel_UploadWindowClose(object sender, EventArgs e)
        {
            // The sender becomes the window while the original event arguments are kept.
            this.UploadWindowClose?.Invoke(this, e);
        }

        /// <summary>
        /// IsLoaded becomes true even when addMoreItemsActions is null, in which case the control
        /// ignores it.
        /// </summary>
        public void Load(IAddMoreItemsActions addMoreItemsActions)
        {
            this.IsBusy = true;
            this.UploadItemsControlViewModel.LoadFileList(addMoreItemsActions);
            this.IsBusy = false;
            this.IsLoaded = true;
        }

        public override void Reset()
        {
            base.Reset();
            this.UploadItemsControlViewModel.Reset();
            // The control is reset while still subscribed, so a close request raised during its
            // Reset still reaches this window.
            this.UploadItemsControlViewModel.UploadWindowClose -= this.UploadItemsControlViewModel_UploadWindowClose;
        }
    }
}
