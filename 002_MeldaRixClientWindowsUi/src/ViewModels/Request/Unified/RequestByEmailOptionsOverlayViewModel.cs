/*
 * Backs an overlay for editing a file request's email options, delegating the option fields to a
 * `ShareEmailOptionsViewModel` created in the constructor. `Load` forwards the folder, options and
 * send type to it with the email action type. Save reads the inner view model's current options,
 * tracks analytics and raises `EditOptionClosed` with those options marked as updated. Cancel
 * reverts the inner view model and raises the event with null options and `OptionsUpdated` false.
 * The caller learns the outcome only through `EditOptionClosed`.
 */
using System;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Pendo.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified
{
    public class RequestByEmailOptionsOverlayViewModel : RequestViewModelBase
    {
        #region fields

        private readonly IItemShareService itemShareService;
        private ShareEmailOptionsViewModel requestEmailOptionsViewModel;
        private RelayCommand saveCommand;
        private RelayCommand cancelCommand;
        private bool requestOptionsOverlayControlVisibility;

        #endregion

        #region Properties

        public ShareEmailOptionsViewModel RequestEmailOptionsViewModel
        {
            get
            {
                return this.requestEmailOptionsViewModel;
            }

            private set
            {
                if (this.requestEmailOptionsViewModel != value)
                {
                    this.requestEmailOptionsViewModel = value;
                    this.OnPropertyChanged("RequestEmailOptionsViewModel");
                }
            }
        }

        public RelayCommand SaveCommand
        {
            get
            {
                return this.saveCommand;
            }

            private set
            {
                if (this.saveCommand != value)
                {
                    this.saveCommand = value;
                    this.OnPropertyChanged("SaveCommand");
                }
            }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                return this.cancelCommand;
            }

            private set
            {
                if (this.cancelCommand != value)
                {
                    this.cancelCommand = value;
                    this.OnPropertyChanged("CancelCommand");
                }
            }
        }

        public bool RequestOptionsOverlayControlVisibility
        {
            get
            {
                return this.requestOptionsOverlayControlVisibility;
            }
            set
            {
                this.Set("RequestOptionsOverlayControlVisibility", ref this.requestOptionsOverlayControlVisibility, value);
            }
        }
        #endregion

        /// <summary>
        /// `itemShareService` is assigned before `LoadViewModel` because the inner view model
        /// receives it. `IsLoaded` stays false until `Load` runs.
        /// </summary>
        public RequestByEmailOptionsOverlayViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService)
            :base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;
            this.LoadViewModel();

            this.SaveCommand = new RelayCommand(this.HandleSaveCommand);
            this.CancelCommand = new RelayCommand(this.HandleCancelCommand);
            this.IsLoaded = false;
        }

        public event EventHandler<ShareOptionsUpdateEventArgs> EditOptionClosed;

        /// <summary>
        /// The inner options view model is reset along with the base state.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            this.RequestEmailOptionsViewModel.Reset();
        }

        public void Load(Folder parentFolder, ShareOptions shareOptions, SendType sendType)
        {
            this.IsBusy = true;
            this.RequestEmailOptionsViewModel.Load(parentFolder, null, sendType, ShareActionType.Email, shareOptions);

            this.IsLoaded = true;
            this.IsBusy = false;
        }

        private void LoadViewModel()
        {
            this.RequestEmailOptionsViewModel = new ShareEmailOptionsViewModel(this.AppService, this.MessengerInstance, this.DispatcherService, this.IdentityService, this.itemShareService);
        }

        /// <summary>
        /// Analytics are sent before the event is raised, with the same options object the listener
        /// receives.
        /// </summary>
        private void HandleSaveCommand()
        {
            this.IsBusy = true;

            var shareOptions = this.RequestEmailOptionsViewModel.GetCurrentShareOptions();

            this.SendAnalytics(shareOptions);

            this.OnClose(shareOptions, true);

            this.IsBusy = false;
        }

        /// <summary>
        /// The inner view model reverts its edits before the close event. The listener gets null
        /// options and `OptionsUpdated` false, since `update` defaults to false.
        /// </summary>
        private void HandleCancelCommand()
        {
            this.IsBusy = true;

            this.RequestEmailOptionsViewModel.RevertAfterCancel();
            this.OnClose(null);

            this.IsBusy = false;
        }

        /// <summary>
        /// The handler is copied to a local first, so a listener unsubscribing concurrently cannot
        /// make the invoked delegate null between the check and the call.
        /// </summary>
        private void OnClose(ShareOptions newOptions, bool update = false)
        {
            var handler = this.EditOptionClosed;
            var args = new ShareOptionsUpdateEventArgs
            {
                UpdatedOptions = newOptions,
                OptionsUpdated = update
            };

            handler?.Invoke(this, args);
        }

        /// <summary>
        /// Tracks the edited option values as an edit-email-options request event, unset values
        /// included.
        /// </summary>
        private void SendAnalytics(Services.Share.ShareOptions options)
        {
            TrackEvent trackEvent = this.AppService.AnalyticsService.Events.Request.EditEmailOptions(
                 options.SendMeACopy,
                 options.RequireRecipientLogin,
                 options.ExpirationDays,
                 options.NotifyMeOnDownload);

            this.AppService.AnalyticsService.SendTrackEvent(trackEvent);
        }
    }
}
