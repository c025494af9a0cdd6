/*
 * Hosts the dialog for creating another share link or editing an existing link's options, wrapping
 * a ShareLinkOptionsViewModel that holds the actual option fields. Load must run first: it sets
 * the action, remembers the first shared item, lets the share service adjust the options and loads
 * the child. On save, the current options are checked against existing links through a delegate
 * supplied by the creator. A match shows an error and keeps the dialog open. Otherwise the options
 * are saved, analytics are sent and CloseRequestRaised carries the new options; cancel raises the
 * same event with none.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class ShareLinkOptionsOverlayViewModel : SFViewModelBase
    {
        private readonly IItemShareService itemShareService;

        /// <summary>
        /// Starts true but every Load replaces it with the share service's answer; it is passed as
        /// the second argument of SaveOptions.
        /// </summary>
        private bool saveExpirationOptions = true;

        /// <summary>
        /// Supplied by the creator and asked on each save whether a link with the same settings
        /// already exists; a true answer blocks the save.
        /// </summary>
        private readonly LinkAlreadyExistsDelegate linkAlreadyExists;

        private ShareLinkOptionsViewModel shareOptionsViewModel;
        private AsyncRelayCommand saveCommand;
        private RelayCommand cancelCommand;
        private RelayCommand windowCloseCommand;
        private UIAction action;
        /// <summary>
        /// Set in Load to the first shared item, or null for an empty list; its Id becomes the
        /// ItemVersionId compared on save, so Load must come before SaveCommand runs.
        /// </summary>
        private Item itemToShare;

        public ShareLinkOptionsViewModel ShareOptionsViewModel
        {
            get => shareOptionsViewModel;
            private set
            {
                if (shareOptionsViewModel != value)
                {
                    shareOptionsViewModel = value;
                    OnPropertyChanged(nameof(ShareOptionsViewModel));
                }
            }
        }

        public AsyncRelayCommand SaveCommand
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

        public RelayCommand WindowCloseCommand
        {
            get => windowCloseCommand;
            private set
            {
                if (windowCloseCommand != value)
                {
                    windowCloseCommand = value;
                    OnPropertyChanged(nameof(WindowCloseCommand));
                }
            }
        }

        /// <summary>
        /// Raised after a successful save or on cancel; OptionsUpdated is true only when
        /// UpdatedOptions is non-null, which only the save path supplies.
        /// </summary>
        public event EventHandler<ShareOptionsUpdateEventArgs> CloseRequestRaised;

        /// <summary>
        /// Raised only through WindowCloseCommand; unlike CloseRequestRaised it carries no options.
        /// </summary>
        public event EventHandler WindowClosed;

        /// <summary>
        /// Edit and EditNew share one heading; an action outside the three listed gives an empty
        /// title.
        /// </summary>
        public string Title
        {
            get
            {
                switch (Action)
                {
                    case UIAction.Create:
                        return AppResources.Share_CreateAnotherLink;

                    case UIAction.Edit:
                        return AppResources.Share_EditOptions;

                    case UIAction.EditNew:
                        return AppResources.Share_EditOptions;

                    default:
                        return string.Empty;
                }
            }
        }

        public string SaveCommandText
        {
            get
            {
                switch (Action)
                {
                    case UIAction.Create:
                        return AppResources.Share_CreateAndCopy;

                    case UIAction.Edit:
                        return AppResources.Save;

                    case UIAction.EditNew:
                        return AppResources.Save;

                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Kept opposite to the pre-existing-link error by SetErrorState, so the save button is
        /// disabled exactly while that error shows.
        /// </summary>
        private bool isSaveEnabled = true;

        public bool IsSaveEnabled
        {
            get => isSaveEnabled;
            set
            {
                if (isSaveEnabled != value)
                {
                    isSaveEnabled = value;
                    OnPropertyChanged(nameof(IsSaveEnabled));
                }
            }
        }

        /// <summary>
        /// Action to perform e.g. Create, Edit, Delete
        /// </summary>
        public UIAction Action
        {
            get => action;
            // Title and SaveCommandText are both computed from Action, so their change notices are
            // raised here as well; assigning the current value raises nothing.
            private set
            {
                if (!action.Equals(value))
                {
                    action = value;
                    OnPropertyChanged(nameof(Title));
                    OnPropertyChanged(nameof(SaveCommandText));
                    OnPropertyChanged(nameof(Action));
                }
            }
        }

        public ShareLinkOptionsOverlayViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService,
            LinkAlreadyExistsDelegate funcLinkAlreadyExists)
                : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;

            this.linkAlreadyExists = funcLinkAlreadyExists;

            // Created once here; each Load reloads this same child instead of replacing it.
            this.ShareOptionsViewModel = new ShareLinkOptionsViewModel(appService, messenger, dispatcherService, identityService, itemShareService);
            this.SaveCommand = new AsyncRelayCommand(this.HandleSaveCommand);
            this.CancelCommand = new RelayCommand(this.HandleCancelCommand);
            this.WindowCloseCommand = new RelayCommand(this.HandleWindowCloseCommand);
        }

        /// <summary>
        /// The share service works on userShareOptions before the child is loaded with that same
        /// object. The expiration flag is read here so that it is set before any save can use it.
        /// </summary>
        public void Load(
            Folder parent,
            IList<Item> itemsSharing,
            SendType sendType,
            ShareActionType shareActionType,
            UIAction uiAction,
            Services.Share.ShareOptions userShareOptions,
            bool isPersistent,
            Api.Client.Models.Share existingShare = null)
        {
            this.Action = uiAction;
            this.itemToShare = itemsSharing.FirstOrDefault();

            this.itemShareService.OverrideShareOptionsIfNeeded(userShareOptions, parent, itemsSharing, sendType, shareActionType, isPersistent);
            this.saveExpirationOptions = this.itemShareService.ShouldSaveExpirationOptions(parent, itemsSharing, sendType);

            this.ShareOptionsViewModel.Load(parent, itemsSharing, sendType, shareActionType, uiAction, userShareOptions, isPersistent, existingShare);
            // Any edit in the child clears the duplicate-link error and re-enables saving, so the
            // user can change a setting and retry.
            this.ShareOptionsViewModel.ShareOptionsChanged += this.ShareOptionsViewModel_ShareOptionsChanged;
        }

        public delegate bool LinkAlreadyExistsDelegate(LinkComparisonParameters parameters);

        /// <summary>
        /// Shows or hides the child's pre-existing-link message and sets IsSaveEnabled to the
        /// opposite value.
        /// </summary>
        private void SetErrorState(bool isError)
        {
            this.ShareOptionsViewModel.ShowPreExistingLinkError = isError;
            this.IsSaveEnabled = !isError;
        }

        private void ShareOptionsViewModel_ShareOptionsChanged(object sender, EventArgs e)
        {
            this.SetErrorState(false);
        }

        /// <summary>
        /// The options are read once and the same object is used for the duplicate check, the save,
        /// analytics and the close event, so all four agree.
        /// </summary>
        private async Task HandleSaveCommand()
        {
            var currentShareOptions = this.ShareOptionsViewModel.GetCurrentShareOptions();

            // ShareExpiration is the absolute expiry time in UTC. ExpirationDays 7 gives the
            // current time plus 7 days, and 0 gives the current time. Any value of -1 or below
            // gives null.
            var parameters = new LinkComparisonParameters
            {
                AccessRightType = currentShareOptions.ShareAccessRight?.AccessRightType.Enum,
                AccessLevel = currentShareOptions.ShareAccessLevel,
                ShareExpiration = currentShareOptions.ExpirationDays > -1 ? DateTime.UtcNow.AddDays((double)currentShareOptions.ExpirationDays) : (DateTime?)null,
                UseStreamIds = currentShareOptions.EffectiveLinkToLatest,
                ItemVersionId = this.itemToShare.Id
            };

            // On a match nothing is saved and no event is raised; the dialog stays open with the
            // error until the options change.
            if (this.linkAlreadyExists(parameters))
            {
                this.SetErrorState(true);
                return;
            }

            // After the save, the action picks the analytics event: Create records an added link,
            // while Edit and EditNew record edited options.
            await this.itemShareService.SaveOptions(currentShareOptions, this.saveExpirationOptions, false);

            // Analytics
            this.AnalyticsService.SendTrackEvent(this.Action == UIAction.Create
                ? this.AnalyticsService.Events.Share.GetLink(Core.Services.Analytics.LinkAction.AddLink, currentShareOptions)
                : this.AnalyticsService.Events.Share.EditLinkOptions(currentShareOptions));

            // Passing the options, not null, is what marks the close as an update.
            this.Close(currentShareOptions);
        }

        private void HandleCancelCommand()
        {
            // A null argument makes listeners see OptionsUpdated as false.
            this.Close(updateShareOptions: null);
        }

        private void HandleWindowCloseCommand()
        {
            this.WindowClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both the save and the cancel paths end here, so listeners tell them apart only by
        /// OptionsUpdated.
        /// </summary>
        private void Close(Services.Share.ShareOptions updateShareOptions)
        {
            bool optionsUpdated = updateShareOptions != null;
            this.CloseRequestRaised?.Invoke(this, new ShareOptionsUpdateEventArgs { OptionsUpdated = optionsUpdated, UpdatedOptions = updateShareOptions });
        }
    }
}
