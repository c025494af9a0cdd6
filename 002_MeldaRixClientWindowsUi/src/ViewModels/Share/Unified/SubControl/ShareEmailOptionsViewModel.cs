using GalaSoft.MvvmLight.Messaging;
using System;
using System.Linq;
using System.Collections.Generic;

using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// Encapsulates the cosmetic logic necessary to manage
    /// the options related to emailing share links
    /// </summary>
    public class ShareEmailOptionsViewModel : OptionsViewModelBase
    {
        /// <summary>
        /// Create a copy when sharing by email
        /// </summary>
        public bool SendMeACopy
        {
            get { return sendMeACopy; }
            set
            {
                if (sendMeACopy == value) return;
                sendMeACopy = value;
                OnPropertyChanged();
            }
        }
        private bool sendMeACopy;


        /// <summary>
        /// Whether the selected expiration option causes the link to expire
        /// sooner than the folder's default
        /// </summary>
        public bool IsFileBoxDestination
        {
            // The warning applies only when at least one shared item sits directly in a file box
            // and an expiration option is chosen; a null item list or no selection gives false.
            get
            {
                //Expiration does not apply to non-file boxes
                if (ItemsSharing == null ||
                    SelectedExpirationOption == null ||
                    !ItemsSharing.Any(i => i.Parent.IsFileBox()))
                {
                    return false;
                }

                //if the user has set a default share expiration value, don't show warning
                var userInfo = IdentityService.LocalUser;
                // With no local user there is no warning. A user default of null or -1 counts as
                // no default; otherwise the warning shows only when the chosen expiry exceeds that
                // default, e.g. default 7 and option 30 gives true, option 7 gives false.
                return userInfo != null
                    && !(userInfo.Send_Expiration != null
                    && userInfo.Send_Expiration != -1
                    && userInfo.Send_Expiration <= SelectedExpirationOption.ExpirationDays);
            }

        }

        /// <summary>
        /// Event raised when the selected share access right changes
        /// </summary>
        public event EventHandler<AccessLevelWarningUpdateEventArgs> ShareAccessRightChanged;

        /// <summary>
        /// An event that is raised when the effective "link to latest" value changes
        /// </summary>
        public event EventHandler<EffectiveLinkToLatestEventArgs> EffectiveLinkToLatestChanged;

        /// <summary>
        /// Event raised when the selected expiration option changes
        /// </summary>
        public event EventHandler<SelectedExpirationOptionEventArgs> SelectedExpirationOptionChanged;

        /// <summary>
        /// Whether we are preparing to send an email encryption
        /// </summary>
        public bool IsEncryptEmail => sendType == SendType.EncryptedEmail;

        /// <summary>
        /// Whether we should show the "send me a copy" option
        /// </summary>
        public bool SendMeACopyVisibility => sendType != SendType.EncryptedEmail;

        /// <summary>
        /// Watermarking needs at least one access right that supports it, and is turned off for
        /// edit permission and for encrypted email.
        /// </summary>
        public override bool EnableAddWatermark => SupportedWatermarkAccessRights.Any()
            && !IsEditPermissionSelected
            && sendType != SendType.EncryptedEmail;

        /// <summary>
        /// Whether the recipient login option can be changed
        /// </summary>
        public override bool EnableRecipientLogin
        {
            get
            {
                // Requests check the upload sign-in preference and other send types check the
                // download one; an account that already forces sign-in, or an active watermark,
                // locks the option.
                if (sendType == SendType.RequestItems)
                {
                    return !(UserAccountPreferences?.RequireLoginOnUpload ?? false) && !AddWatermark;
                }

                return !(UserAccountPreferences?.RequireLoginOnDownload ?? false) && !AddWatermark;
            }
        }

        /// <summary>
        /// Create a new <see cref="ShareEmailOptionsViewModel"/>
        /// </summary>
        public ShareEmailOptionsViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService) : base(appService,
                messenger,
                dispatcherService,
                identityService,
                itemShareService)
        {
        }

        /// <summary>
        /// Set up for a new operation
        /// </summary>
        public void Load(Folder parent, IList<Item> itemsSharing, SendType sendType, ShareActionType shareActionType, ShareOptions shareOptions)
        {
            // Busy stays on while the old options are dropped and the new ones loaded, so bindings
            // do not act on a half-loaded state.
            IsBusy = true;

            //Dump the previous options
            UnloadOptions();

            // These assignments come before LoadOptions, because the option logic reads the
            // parent, the items and the send type.
            Parent = parent;
            ItemsSharing = itemsSharing;
            SendType = sendType;
            ShareActionType = shareActionType;

            //And load the new ones
            LoadOptions(shareOptions);

            IsBusy = false;

            IsLoaded = true;
        }

        /// <summary>
        /// Force load options
        /// </summary>
        /// <param name="shareOptions"></param>
        protected override void LoadOptions(ShareOptions shareOptions)
        {
            base.LoadOptions(shareOptions);

            // A missing value in the stored options means no copy is sent.
            SendMeACopy = shareOptions.SendMeACopy ?? false;
        }

        /// <summary>
        /// Reloads the most recently-loaded list of share options. If nothing has been loaded yet,
        /// then the option set will be reset to default.
        /// </summary>
        public void RevertAfterCancel()
        {
            // Loading the last stored options again undoes any edits made since they were loaded.
            LoadOptions(LoadedShareOptions);
        }

        /// <summary>
        /// Sets the send me a copy option
        /// </summary>
        protected override ShareOptions UpdateOptionsForShareByEmailIfNecessary(ShareOptions shareOptions)
        {
            // The passed object is changed in place and also returned.
            shareOptions.SendMeACopy = SendMeACopy;
            return shareOptions;
        }

        /// <summary>
        /// Notify that the selected share access right changed
        /// </summary>
        protected override void OnAccessLevelChanged()
        {
            ShareAccessRightChanged?.Invoke(this, new AccessLevelWarningUpdateEventArgs {
                    RequireRecipientLogin = this.RequireRecipientLogin,
                    ShareAccessRight = this.SelectedAccessRight
                });
        }

        /// <summary>
        /// Update parameters if edit permission is set or not
        /// </summary>
        /// <param name="value">True if edit permission is set, false otherwise</param>
        protected override void UpdateRelateParametersForEditPermission(bool value)
        {
            //Enforce safe values if edit option is changed
            LinkToLatest = EnableLinkToLatest && LinkToLatest;

            // Granting edit permission forces recipient sign-in on; removing it leaves the current
            // choice as it is.
            RequireRecipientLogin = value || RequireRecipientLogin;

            // -1 clears the download limit while edit permission is set; otherwise the current
            // limit is kept.
            MaxDownloads = value ? -1 : MaxDownloads;
        }

        protected override void OnEffectiveLinkToLatestChanged() 
        {
            EffectiveLinkToLatestChanged?.Invoke(
                this,
                new EffectiveLinkToLatestEventArgs
                {
                    EffectiveLinkToLatest = EffectiveLinkToLatest
                }
            );
        }

        /// <summary>
        /// Updates bindings related to sending an email encryption
        /// </summary>
        protected override void UpdateParametersBySendType()
        {
            // No watermark for encrypted email
            if (SendType == SendType.EncryptedEmail && AccessRights != null)
            {
                // Encrypted email forces the watermark off and selects full control; if no
                // full-control right is listed, the selection becomes null.
                AddWatermark = false;
                SelectedAccessRight = AccessRights.FirstOrDefault(x => x.AccessRightType == ShareAccessRightType.FullControl);
            }

            // Each property that depends on the send type is raised here, since none of them have
            // setters that would notify.
            OnPropertyChanged(nameof(EnableLinkToLatest));

            OnPropertyChanged(nameof(ShowRecipientOptions));

            OnPropertyChanged(nameof(ShowMaxDownloadsOption));

            OnPropertyChanged(nameof(EnableAddWatermark));

            OnPropertyChanged(nameof(SendMeACopyVisibility));

            OnEffectiveLinkToLatestChanged();

            OnPropertyChanged(nameof(IsEncryptEmail));
        }

        /// <summary>
        /// Notify that the selected expiration option changed
        /// </summary>
        protected override void OnSelectedExpirationOptionChanged()
        {
            //Update warning
            OnPropertyChanged(nameof(IsFileBoxDestination));

            // The warning property is raised before the event, so listeners read the updated
            // IsFileBoxDestination.
            SelectedExpirationOptionChanged?.Invoke(
                this,
                new SelectedExpirationOptionEventArgs
                {
                    SelectedExpirationOption = SelectedExpirationOption
                }
            );
        }
    }
}
