/*
 * Backs one share link: it exposes the link's version and expiration details for display and runs
 * the delete and replace commands. Both commands go through ExecuteDeleteInternal, which asks for
 * confirmation, expires the current share through itemShareService, clears Share and then runs a
 * step specific to the command. Replace then builds a new link from currentShareOptions. The owner
 * supplies delegates for duplicate checks, confirmation, deletion and error display, and calls to
 * null delegates made with ?. are skipped. The two Load overloads either fetch the current options
 * and may create the link, or adopt an existing share and read its options.
 */
using System;
using MeldaRix.Client.Services;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Windows.Util.Clock;
using System.Globalization;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.Enums;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class LinkControlViewModel : ShareLinkControlBaseViewModel, IShareWrapper
    {
        /// <summary>
        /// Returns true when the user agrees to go ahead; the title, message and button text come
        /// from the caller.
        /// </summary>
        public delegate bool ConfirmChoiceDelegate(string title, string message, string buttonText);

        public delegate Task DeleteLinkAsyncDelegate(LinkControlViewModel viewModel);

        public delegate void ShowErrorIfNecessaryDelegate(ShareResult result);

        private static readonly string LogTag = "[LinkControlViewModel]";

        private readonly IClock clock;
        /// <summary>
        /// Change notifications for every property derived from Share are raised only when Set
        /// reports an actual change.
        /// </summary>
        public override Api.Client.Models.Share Share
        {
            get
            {
                return share;
            }
            protected set
            {
                if (Set("Share", ref share, value))
                {
                    OnPropertyChanged("ShareLinkUrl");
                    OnPropertyChanged("ShareExpiration");
                    OnPropertyChanged("ShowExpirationIcon");
                    OnPropertyChanged("ShareExpirationToolTip");
                    OnPropertyChanged("IsPointInTimeShare");
                    OnPropertyChanged("ItemVersionCreationDate");
                    OnPropertyChanged("ItemVersionToolTip");
                }
            }
        }

        public string ItemVersionId => Share?.PersistentLinkTargetID;

        public DateTimeOffset? ItemVersionCreationDate => Share?.PersistentLinkTargetCreationDate;

        /// <summary>
        /// True only when UsesStreamIDs is false; a null Share or a null flag gives false.
        /// </summary>
        public bool IsPointInTimeShare => Share?.UsesStreamIDs == false;

        /// <summary>
        /// Empty for links that are not point-in-time; otherwise it shows the version's date and
        /// time in the current culture, or an unknown-version text when there is no creation date.
        /// </summary>
        public string ItemVersionToolTip
        {
            get
            {
                if (!IsPointInTimeShare)
                {
                    return string.Empty;
                }
                if (!ItemVersionCreationDate.HasValue)
                {
                    return AppResources.Share_LinkToUnknownVersion;
                }
                string date = ItemVersionCreationDate.Value.ToString("d", CultureInfo.CurrentCulture);
                string time = ItemVersionCreationDate.Value.ToString("t", CultureInfo.CurrentCulture);
                return string.Format(AppResources.Share_LinkToFileVersion, date, time);
            }
        }

        /// <summary>
        /// Recomputed on each read from the clock's current UTC time and the share's expiration
        /// date, so it reflects the moment of the read.
        /// </summary>
        public ShareExpiration ShareExpiration => ShareExpiration.FromExpirationDate(clock.UtcNow.UtcDateTime, Share?.ExpirationDate);

        public bool ShowExpirationIcon => ShareExpiration != ShareExpiration.Never;

        public string ShareExpirationToolTip
        {
            get
            {
                // -1 gives no text and 0 gives the less-than-a-day text; for example, 5 formats
                // the days text with 5.
                switch (ShareExpiration.ExpirationDays)
                {
                    case -1:
                        return string.Empty;
                    case 0:
                        return AppResources.Share_ExpiresInLessThanOneDay;
                    case 1:
                        return AppResources.Share_ExpiresInOneDay;
                    default:
                        return string.Format(AppResources.Share_ExpiresInXDays, ShareExpiration.ExpirationDays);
                }
            }
        }

        private RelayCommand deleteLinkCommand;

        public RelayCommand DeleteLinkCommand
        {
            get
            {
                return deleteLinkCommand;
            }
            private set
            {
                if (!(deleteLinkCommand == value))
                {
                    deleteLinkCommand = value;
                    OnPropertyChanged("DeleteLinkCommand");
                }
            }
        }

        private RelayCommand replaceLinkCommand;

        public RelayCommand ReplaceLinkCommand
        {
            get
            {
                return replaceLinkCommand;
            }
            private set
            {
                if (!(replaceLinkCommand == value))
                {
                    replaceLinkCommand = value;
                    OnPropertyChanged("ReplaceLinkCommand");
                }
            }
        }

        public event EventHandler<OptionsWindowClosedEventArgs> OptionsWindowClosed;
        private readonly LinkAlreadyExistsDelegate linkAlreadyExists;
        private readonly ConfirmChoiceDelegate confirmChoice;
        private readonly DeleteLinkAsyncDelegate deleteLinkAsync;
        private readonly ShowErrorIfNecessaryDelegate showErrorIfNecessary;


        public LinkControlViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, ILogger logger, IClipboardService clipboardService, IItemShareService itemShareService, IClock clock, IMeldaRixRegistryWrapper registryHelper, LinkAlreadyExistsDelegate linkAlreadyExists, ConfirmChoiceDelegate confirmChoice, DeleteLinkAsyncDelegate deleteLink, ShowErrorIfNecessaryDelegate showErrorIfNecessary)
            : base(appService, messenger, dispatcherService, identityService, itemShareService, clipboardService, registryHelper, logger)
        {
            this.clock = clock;
            DeleteLinkCommand = new RelayCommand(ExecuteDeleteLinkCommand);
            ReplaceLinkCommand = new RelayCommand(ExecuteReplaceLinkCommand);
            this.confirmChoice = confirmChoice;
            this.linkAlreadyExists = linkAlreadyExists;
            deleteLinkAsync = deleteLink;
            this.showErrorIfNecessary = showErrorIfNecessary;
        }

        /// <summary>
        /// With no delegate, no link counts as a duplicate.
        /// </summary>
        public override bool LinkAlreadyExists(LinkComparisonParameters parameters)
        {
            return linkAlreadyExists?.Invoke(this, parameters) ?? false;
        }

        /// <summary>
        /// After the share is expired, the owner's delete delegate runs and analytics are sent;
        /// ExecuteDeleteInternal catches errors from both.
        /// </summary>
        private async void ExecuteDeleteLinkCommand()
        {
            await ExecuteDeleteInternal("delete", ConfirmDelete, async delegate
            {
                await deleteLinkAsync?.Invoke(this);
                AnalyticsService.SendTrackEvent(AnalyticsService.Events.Share.DeleteLink);
            });
        }

        /// <summary>
        /// Runs after the old share has been expired and Share cleared. If creating the new link
        /// fails, a ModifyFailed error is shown and the old link stays expired.
        /// </summary>
        private async void ExecuteReplaceLinkCommand()
        {
            await ExecuteDeleteInternal("replace", ConfirmReplace, async delegate (string oldShareId)
            {
                AnalyticsService.SendTrackEvent(AnalyticsService.Events.Share.ReplaceLink);
                if (await UpdateShareLink())
                {
                    logger.Info($"{LogTag} Replaced share {oldShareId} with new share {Share?.Id}");
                }
                else
                {
                    logger.Error($"{LogTag} Failed to create replacement share for {oldShareId}");
                    showErrorIfNecessary?.Invoke(new ShareResult(ShareErrorType.ModifyFailed, null));
                }
            });
        }

        /// <summary>
        /// A null Share returns early without touching IsBusy. Busy is set before the confirmation
        /// and cleared in finally, so it also resets on cancel. When expiry fails, the error is
        /// shown and Share is kept. Exceptions, including those from postDeleteMethod, are reported
        /// as DeleteFailed.
        /// </summary>
        private async Task ExecuteDeleteInternal(string actionName, Func<bool> confirmationMethod, Func<string, Task> postDeleteMethod)
        {
            if (Share == null)
            {
                logger.Warn(LogTag + " Attempted to " + actionName + " empty share");
                return;
            }
            try
            {
                IsBusy = true;
                if (!confirmationMethod())
                {
                    return;
                }
                // The ID is taken before Share is cleared, so postDeleteMethod can still refer to
                // the old share.
                string oldShareId = Share.Id;
                ShareResult shareResult = await itemShareService.ExpireShare(Share);
                if (shareResult.IsSuccess)
                {
                    logger.Info($"{LogTag} Deleted share {Share.Id} for {actionName} action");
                    Share = null;
                    await postDeleteMethod(oldShareId);
                    return;
                }
                logger.Error($"{LogTag} Failed to delete share {Share.Id} for {actionName} action");
                showErrorIfNecessary?.Invoke(shareResult);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Caught exception completing {actionName} action for share {Share?.Id}");
                showErrorIfNecessary?.Invoke(new ShareResult(ShareErrorType.DeleteFailed, ex));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private bool ConfirmReplace()
        {
            // A missing delegate or any answer other than true counts as declined.
            return confirmChoice?.Invoke(AppResources.Share_ReplaceLink, AppResources.Share_ReplaceConfirmation, AppResources.Share_ReplaceLink) == true;
        }

        private bool ConfirmDelete()
        {
            return confirmChoice?.Invoke(AppResources.Share_DeleteLink, AppResources.Share_DeleteConfirmation, AppResources.Share_DeleteLink) == true;
        }

        protected override void OnShareOptionsViewClose(bool optionsUpdated)
        {
            // Listeners hear about the close before the base class handles it.
            this.OptionsWindowClosed?.Invoke(this, new OptionsWindowClosedEventArgs
            {
                OptionsUpdated = optionsUpdated
            });
            base.OnShareOptionsViewClose(optionsUpdated);
        }

        /// <summary>
        /// Stores the display text for this control and also hands the result to the owner.
        /// </summary>
        protected override void HandleShareResult(ShareResult shareResult)
        {
            ShareLinkError = shareResult.ToDisplayString();
            showErrorIfNecessary?.Invoke(shareResult);
        }

        private async Task<bool> UpdateShareLink()
        {
            return await UpdateShareLinkAndOptions(currentShareOptions);
        }

        /// <summary>
        /// Fetches the current options first. Then it either creates the link, or, when no link is
        /// made and the parent folder is not a connector item, sets both LinkToLatest and
        /// EffectiveLinkToLatest to true.
        /// </summary>
        public async Task Load(IList<Item> itemsToShare, Folder parentFolder, SendType sendType, ShareActionType shareActionType, bool isPersistent, bool updateShareLink = true)
        {
            await InternalLoad(itemsToShare, parentFolder, sendType, shareActionType, isPersistent, async () =>
            {
                await GetCurrentOptions();
                if (updateShareLink)
                {
                    await UpdateShareLink();
                }
                else if (!parentFolder.IsConnectorItem())
                {
                    currentShareOptions.LinkToLatest = (currentShareOptions.EffectiveLinkToLatest = true);
                }
            });
        }
        /// <summary>
        /// Adopts an existing share without creating one: its options are read from the share, the
        /// link is marked available and the access warning is refreshed.
        /// </summary>
        public async Task Load(IList<Item> itemsToShare, Folder parentFolder, SendType sendType, ShareActionType shareActionType, bool isPersistent, Api.Client.Models.Share share)
        {
            await InternalLoad(itemsToShare, parentFolder, sendType, shareActionType, isPersistent, async () =>
            {
                Share = share;
                currentShareOptions = await itemShareService.GetOptionsFromShare(share);
                ShareLinkAvailable = true;
                UpdateAccessLevelWarning();
            });
        }
    }
}
