/*
 * Lets the user edit the share options for an email share in an overlay, and reports the outcome
 * to whoever owns the overlay. The constructor builds one inner ShareEmailOptionsViewModel, which
 * does the actual editing, and sets up the Save and Cancel commands. Load passes the items, send
 * type, folder and options to that inner model, with the action type fixed to Email. Save and
 * Cancel both end by raising EditOptionClosed. Save sends the edited options with OptionsUpdated
 * set to true. Cancel first asks the inner model to revert, then sends null with false.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Enums;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Services;
using System.Collections.Generic;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class ShareEmailOptionsOverlayViewModel : SFViewModelBase
    {
        /// <summary>
        /// Used only to build the inner options view model; this class makes no calls on it itself.
        /// </summary>
        private readonly IItemShareService itemShareService;

        /// <summary>
        /// Assigned once, in LoadViewModel from the constructor, so Load, Reset and both command
        /// handlers always work on the same instance.
        /// </summary>
        private ShareEmailOptionsViewModel shareEmailOptionsViewModel;

        private RelayCommand saveCommand;

        private RelayCommand cancelCommand;

        public ShareEmailOptionsViewModel ShareEmailOptionsViewModel
        {
            get => shareEmailOptionsViewModel;
            private set
            {
                if (shareEmailOptionsViewModel != value)
                {
                    shareEmailOptionsViewModel = value;
                    OnPropertyChanged(nameof(ShareEmailOptionsViewModel));
                }
            }
        }

        public RelayCommand SaveCommand
        {
            get => saveCommand;
            private set
            {
                if (saveCommand != value)
                {
                    saveCommand = value;
                    OnPropertyChanged(nameof(SaveCommand));
                }
            }
        }

        public RelayCommand CancelCommand
        {
            get => cancelCommand;
            private set
            {
                if (cancelCommand != value)
                {
                    cancelCommand = value;
                    OnPropertyChanged(nameof(CancelCommand));
                }
            }
        }

        /// <summary>
        /// The owning window view model toggles this to swap between the overlay and the email
        /// control.
        /// </summary>
        private bool shareOptionsOverlayControlVisibility;

        public bool ShareOptionsOverlayControlVisibility
        {
            get => shareOptionsOverlayControlVisibility;
            set => Set(nameof(ShareOptionsOverlayControlVisibility), ref shareOptionsOverlayControlVisibility, value);
        }

        /// <summary>
        /// Raised by both Save and Cancel, so listeners must check OptionsUpdated before using
        /// UpdatedOptions.
        /// </summary>
        public event EventHandler<ShareOptionsUpdateEventArgs> EditOptionClosed;

        public ShareEmailOptionsOverlayViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;

            // The inner view model is created before the commands so that their handlers never
            // find it null.
            this.LoadViewModel();

            this.SaveCommand = new RelayCommand(this.HandleSaveCommand);
            this.CancelCommand = new RelayCommand(this.HandleCancelCommand);
            // Stays false until Load has passed data to the inner view model.
            this.IsLoaded = false;
        }

        private void LoadViewModel()
        {
            this.ShareEmailOptionsViewModel = new ShareEmailOptionsViewModel(
                AppService,
                this.MessengerInstance,
                DispatcherService,
                IdentityService,
                this.itemShareService);
        }

        private void HandleSaveCommand()
        {
            this.IsBusy = true;

            // The same snapshot goes to analytics and to listeners, so both see identical values.
            var shareOptions = this.ShareEmailOptionsViewModel.GetCurrentShareOptions();
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Share.EditSendEmailOptions(shareOptions));

            // Passing true tells the listener to adopt these options in place of its own.
            this.OnClose(shareOptions, true);
            this.IsBusy = false;
        }

        private void HandleCancelCommand()
        {
            this.IsBusy = true;

            // Reverting happens before the close event, so the inner model is back to its earlier
            // state before listeners hide the overlay.
            this.ShareEmailOptionsViewModel.RevertAfterCancel();

            this.OnClose(null, false);
            this.IsBusy = false;
        }

        private void OnClose(ShareOptions newOptions, bool update = false)
        {
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from causing a null reference.
            var handler = this.EditOptionClosed;

            var args = new ShareOptionsUpdateEventArgs()
            {
                UpdatedOptions = newOptions,
                OptionsUpdated = update
            };

            // With no subscribers, nothing else happens when the overlay closes.
            handler?.Invoke(this, args);
        }

        public override void Reset()
        {
            base.Reset();
            this.ShareEmailOptionsViewModel.Reset();
        }

        /// <summary>
        /// The parameter order differs from the inner Load, which takes parentFolder first and adds
        /// ShareActionType.Email.
        /// </summary>
        public void Load(
            IList<Item> itemsToShare,
            SendType sendType,
            Folder parentFolder,
            ShareOptions shareOptions)
        {
            this.IsBusy = true;

            this.ShareEmailOptionsViewModel.Load(
                parentFolder,
                itemsToShare,
                sendType,
                ShareActionType.Email,
                shareOptions);

            this.IsLoaded = true;
            this.IsBusy = false;
        }
    }
}
