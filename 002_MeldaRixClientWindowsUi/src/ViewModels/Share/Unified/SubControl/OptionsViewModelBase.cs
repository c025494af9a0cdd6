/*
 * Holds the share-options state behind a share dialog and keeps dependent properties consistent as
 * the user edits it. LoadOptions copies a ShareOptions object into the properties. Setters then
 * cascade: choosing an access right updates the edit-permission flag, which changes the
 * link-to-latest, watermark and download-limit state. Toggling the watermark rebuilds the list of
 * shown access rights and picks a matching one. GetCurrentShareOptions reads the state back into a
 * new ShareOptions through overridable per-channel steps. Derived classes react through the empty
 * virtual hooks. Reset clears the loaded lists.
 */
using MeldaRix.Client.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public abstract class OptionsViewModelBase : SFViewModelBase
    {
        protected AccountPreferences UserAccountPreferences;
        /// <summary>
        /// Offered as the choices for MaxDownloads. The leading -1 is the same value LoadOptions
        /// falls back to and EffectiveMaxDownloads forces under edit permission.
        /// </summary>
        public static readonly int[] DefaultMaxDownloadOptions = { -1, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        protected IItemShareService ItemShareService;

        protected ShareOptions LoadedShareOptions;

        private ShareActionType shareActionType;
        public ShareActionType ShareActionType
        {
            get { return shareActionType; }
            set
            {
                // Both headers below read ShareActionType, so they are re-raised along with it.
                if (!shareActionType.Equals(value))
                {
                    shareActionType = value;
                    OnPropertyChanged(nameof(ShowRecipientLoginOption));
                    OnPropertyChanged(nameof(RequireRecipientLoginHeader));
                    OnPropertyChanged(nameof(ShareActionType));
                }
            }
        }

        protected SendType sendType;

        public virtual SendType SendType
        {
            get { return sendType; }
            set
            {
                // Set returns true only when the value really changed, so the hook runs once per
                // change and not on a repeated assignment.
                if (Set(ref sendType, value))
                {
                    UpdateParametersBySendType();
                }
            }
        }

        protected virtual void UpdateParametersBySendType()
        {
        }

        private bool notifyMe;
        public bool NotifyMe
        {
            get { return notifyMe; }
            set
            {
                if (notifyMe != value)
                {
                    notifyMe = value;
                    OnPropertyChanged(nameof(NotifyMe));
                }
            }
        }

        public ObservableCollection<ShareExpiration> ExpirationOptions { get; } = new ObservableCollection<ShareExpiration>();

        private ShareExpiration selectedExpirationOption;
        public ShareExpiration SelectedExpirationOption
        {
            get { return selectedExpirationOption; }
            set
            {
                if (Set(ref selectedExpirationOption, value))
                {
                    OnSelectedExpirationOptionChanged();
                    OnShareOptionsChanged();
                }
            }
        }

        public ObservableCollection<ShareAccessRight> AccessRights { get; } = new ObservableCollection<ShareAccessRight>();
        public ObservableCollection<ShareAccessRight> DisplayAccessRights { get; } = new ObservableCollection<ShareAccessRight>();
        /// <summary>
        /// Non-watermarked rights from the last UpdateAccessRights call; GetDisplayAccessRight
        /// copies from here or from SupportedWatermarkAccessRights into DisplayAccessRights.
        /// </summary>
        private List<ShareAccessRight> SupportedAccessRights { get; } = new List<ShareAccessRight>();
        protected List<ShareAccessRight> SupportedWatermarkAccessRights { get; } = new List<ShareAccessRight>();

        public bool ShowRecipientLoginOption =>
            ShareActionType != ShareActionType.Link
            && (SendType != SendType.RequestItems || !(UserAccountPreferences?.RequireLoginOnUpload ?? false));

        public string RequireRecipientLoginHeader
        {
            get
            {
                if (ShareActionType == ShareActionType.Link)
                {
                    if (SendType == SendType.RequestItems)
                    {
                        return AppResources.MessageOptions_RequireRecipientLoginCopyLink_Request;
                    }
                    else if (SendType == SendType.SendFilesAndFolders || SendType == SendType.SendMixed)
                    {
                        return AppResources.MessageOptions_RequireRecipientLoginCopyLink_Send;
                    }
                }
                return AppResources.MessageOptions_RequireRecipientLogin;
            }
        }

        /// <summary>
        /// The user's own choice. RequireRecipientLogin may report a different value, because
        /// account and access-right rules can force login on.
        /// </summary>
        private bool requireRecipientLogin;

        public virtual string NotifyMeHeader
        {
            get
            {
                if (SendType == SendType.RequestItems)
                {
                    return AppResources.MessageOptions_NotifyMeOnUpload;
                }
                else
                {
                    return AppResources.Share_NotifyMeOnAccess;
                }
            }
        }

        public string ExpireOptionsLabel
        {
            get
            {
                if (SendType != SendType.RequestItems)
                {
                    return AppResources.MessageOptions_AccessExpires;
                }
                else
                {
                    return AppResources.MessageOptions_Expires;
                }
            }
        }

        public virtual bool RequireLoginOnUpload => SendType == SendType.RequestItems && (UserAccountPreferences?.RequireLoginOnUpload ?? false);
        /// <summary>
        /// True when the chosen right needs login or is editable, or when the account forces login
        /// on download; a null right or null preferences count as false.
        /// </summary>
        public virtual bool RequireLoginOnDownload => (SelectedAccessRight?.RequiresLogin ?? false) ||
            (SelectedAccessRight?.IsEditable ?? false) || (UserAccountPreferences?.RequireLoginOnDownload ?? false);

        public virtual bool RequireRecipientLogin 
        { 
            // Combines rules by channel. For example, a request sent by email with
            // RequireLoginOnUpload false and the stored flag true gives true. A send by link
            // ignores the stored flag and returns only RequireLoginOnDownload.
            get 
            { 
                if (SendType == SendType.RequestItems && ShareActionType == ShareActionType.Link) 
                { 
                    return RequireLoginOnUpload;
                } 
                if (SendType == SendType.RequestItems && ShareActionType == ShareActionType.Email)
                {
                    return RequireLoginOnUpload || requireRecipientLogin;
                }
                if (ShareActionType == ShareActionType.Email)
                {
                    return RequireLoginOnDownload || requireRecipientLogin;
                }
                else
                {
                    return RequireLoginOnDownload;
                }
            } 
            set 
            { 
                // Only the backing field is written, so reading the property right after setting
                // false can still give true.
                if(Set(ref requireRecipientLogin, value))
                {
                    OnAccessLevelChanged();
                }
            } 
        }

        protected Folder Parent;
        protected IList<Item> ItemsSharing;

        private ShareAccessRight selectedAccessRight;
        public virtual ShareAccessRight SelectedAccessRight
        {
            get
            {
                return selectedAccessRight;
            }
            set
            {
                if (Set(ref selectedAccessRight, value))
                {
                    OnPropertyChanged(nameof(RequireLoginOnDownload));
                    OnPropertyChanged(nameof(RequireRecipientLogin));
                    // Edit permission follows the chosen right; a null right clears it, which in
                    // turn re-enables link-to-latest and the watermark option.
                    IsEditPermissionSelected = SelectedAccessRight?.IsEditable ?? false;
                    OnShareOptionsChanged();
                    OnAccessLevelChanged();
                }
            }
        }

        private bool isEditPermissionSelected;
        public virtual bool IsEditPermissionSelected
        {
            get { return isEditPermissionSelected; }
            set
            {
                // Every property listed here reads IsEditPermissionSelected, so each must be
                // re-raised. The access levels are recomputed for the current level before the
                // derived hooks run.
                if (Set(ref isEditPermissionSelected, value))
                {
                    OnPropertyChanged(nameof(EnableLinkToLatest));
                    OnPropertyChanged(nameof(EffectiveLinkToLatest));
                    OnPropertyChanged(nameof(ShowMaxDownloadsOption));
                    OnPropertyChanged(nameof(EnableAddWatermark));
                    UpdateAccessLevels(SelectedAccessLevel);
                    UpdateRelateParametersForEditPermission(value);
                    OnEffectiveLinkToLatestChanged();
                }
            }
        }

        private bool enableRecipientLogin;
        public virtual bool EnableRecipientLogin
        {
            get { return enableRecipientLogin; }
            set
            {
                if (enableRecipientLogin != value)
                {
                    enableRecipientLogin = value;
                    OnPropertyChanged(nameof(EnableRecipientLogin));
                }
            }
        }

        protected virtual void UpdateRelateParametersForEditPermission(bool value)
        {
        }

        private ShareAccessLevel? selectedAccessLevel;
        public virtual ShareAccessLevel? SelectedAccessLevel
        {
            get { return selectedAccessLevel; }
            set
            {
                // Nullable comparison: null equals null, so clearing an already empty level raises
                // nothing.
                if (selectedAccessLevel == value)
                {
                    return;
                }

                selectedAccessLevel = value;
                OnPropertyChanged(nameof(SelectedAccessLevel));
            }
        }


        private bool linkToLatest;
        public virtual bool LinkToLatest
        {
            get
            {
                return linkToLatest;
            }
            set
            {
                if (Set(ref linkToLatest, value))
                {
                    OnEffectiveLinkToLatestChanged();
                    OnShareOptionsChanged();
                }
            }
        }

        /// <summary>
        /// All five conditions must hold. A FINRA or archive account, an edit right, or stream
        /// sending being unsupported each turns the option off. Requests and other send types never
        /// offer it.
        /// </summary>
        public virtual bool EnableLinkToLatest =>
            SupportsSendByStream
            && (SendType == SendType.SendMixed || SendType == SendType.SendFilesAndFolders)
            && !(UserAccountPreferences?.IsFINRA ?? false)
            && !(UserAccountPreferences?.IsArchiveAccount ?? false)
            && !IsEditPermissionSelected;

        private bool supportsSendByStream = true;
        public virtual bool SupportsSendByStream
        {
            get { return supportsSendByStream; }
            set
            {
                if (Set(ref supportsSendByStream, value))
                {
                    OnPropertyChanged(nameof(EnableLinkToLatest));
                    OnPropertyChanged(nameof(EffectiveLinkToLatest));
                    // Tells derived classes the effective value may have moved without
                    // LinkToLatest itself changing.
                    OnEffectiveLinkToLatestChanged();
                }
            }
        }

        private bool addWatermark;
        public bool AddWatermark
        {
            get { return addWatermark; }
            set
            {
                if (Set(ref addWatermark, value))
                {
                    // Toggling the watermark switches DisplayAccessRights between the two
                    // supported lists and reselects the current right type in its watermark or
                    // plain form.
                    UpdateAccessRightBasedOnWatermark(SelectedAccessRight);
                    UpdateAccessLevels(SelectedAccessLevel);
                    OnPropertyChanged(nameof(EnableRecipientLogin));
                }
            }
        }

        /// <summary>
        /// Sets the field and raises AddWatermark without rebuilding access rights or levels, for
        /// callers that adjust those themselves.
        /// </summary>
        protected void AddWatermarkWithoutUpdateParameters(bool value)
        {
            Set(nameof(AddWatermark), ref addWatermark, value);
        }

        public virtual bool EnableAddWatermark => SupportedWatermarkAccessRights.Any() && !isEditPermissionSelected;
        
        /// <summary>
        /// Reads as (LinkToLatest &amp;&amp; EnableLinkToLatest) || IsEditPermissionSelected. Edit
        /// permission therefore forces true even though it also makes EnableLinkToLatest false.
        /// </summary>
        public virtual bool EffectiveLinkToLatest => LinkToLatest && EnableLinkToLatest || IsEditPermissionSelected;

        private int maxDownloads;
        public virtual int MaxDownloads
        {
            get
            {
                return maxDownloads;
            }
            set
            {
                if (maxDownloads != value)
                {
                    maxDownloads = value;
                    OnPropertyChanged(nameof(EffectiveMaxDownloads));
                    OnPropertyChanged(nameof(MaxDownloads));
                }
            }
        }

        /// <summary>
        /// With edit permission the stored MaxDownloads is kept but reported as -1; e.g.
        /// MaxDownloads 3 with an editable right gives 3 and -1.
        /// </summary>
        public virtual int EffectiveMaxDownloads => IsEditPermissionSelected ? -1 : MaxDownloads;

        private IEnumerable<int> maxDownloadOptions;
        public virtual IEnumerable<int> MaxDownloadOptions
        {
            get { return maxDownloadOptions; }
            set
            {
                // Compared by reference, so assigning a new sequence with the same numbers still
                // notifies.
                if (maxDownloadOptions != value)
                {
                    maxDownloadOptions = value;
                    OnPropertyChanged(nameof(MaxDownloadOptions));
                }
            }
        }

        /// <summary>
        /// Needs at least one shown right; RecipientOptionsEnabled below needs two, since a single
        /// right offers no choice.
        /// </summary>
        public virtual bool ShowRecipientOptions => SendType != SendType.RequestItems && sendType != SendType.EncryptedEmail && !(DisplayAccessRights.Count < 1);
        public virtual bool RecipientOptionsEnabled => DisplayAccessRights.Count > 1;

        public virtual bool ShowMaxDownloadsOption => false;

        protected virtual void LoadOptions(ShareOptions shareOptions)
        {
            // Kept so UpdateOptionsForShareIfNecessary can hand back the loaded download limit and
            // link setting while edit permission hides them.
            LoadedShareOptions = shareOptions;
            NotifyMe = shareOptions?.NotifyMeOnDownload ?? false;
            // Preferences are stored before the properties that read them are raised or set, so
            // those values use the new account settings.
            UserAccountPreferences = shareOptions?.UserAccountPreferences;
            OnPropertyChanged(nameof(RequireLoginOnUpload));
            MaxDownloads = shareOptions?.MaxDownloads ?? -1;
            LinkToLatest = shareOptions?.LinkToLatest ?? true;
            MaxDownloadOptions = DefaultMaxDownloadOptions;
            AccessRights.SyncWith(shareOptions?.ShareAccessRights);
            // Access rights are only built for send types other than requests, so SendType must be
            // set before this method runs.
            if (SendType != SendType.RequestItems)
            {
                UpdateAccessRights(shareOptions?.ShareAccessRights, shareOptions?.ShareAccessRight);
            }

            // Runs after the access rights are set because its setter calls OnAccessLevelChanged,
            // which may read the selected right.
            RequireRecipientLogin = shareOptions?.RequireRecipientLogin ?? false;

            ExpirationOptions.SyncWith(shareOptions?.ShareExpireOptions);
            int? shareExpirationDays = shareOptions?.ExpirationDays;
            // Matches on the day count; if no option has the loaded count (null included), the
            // selection becomes null.
            SelectedExpirationOption = ExpirationOptions.FirstOrDefault(x => x.ExpirationDays == shareExpirationDays);

            // A missing value gives false here, although the field starts as true.
            SupportsSendByStream = shareOptions?.SupportsSendByStream ?? false;
        }

        public virtual ShareOptions GetCurrentShareOptions()
        {
            // Steps run in order link, shared, email, each taking the previous result, so an
            // override sees what the earlier steps wrote.
            var shareOptions = GetCommonOptions();
            shareOptions = UpdateOptionsForShareByLinkIfNecessary(shareOptions);
            shareOptions = UpdateOptionsForShareIfNecessary(shareOptions);
            shareOptions = UpdateOptionsForShareByEmailIfNecessary(shareOptions);
            return shareOptions;
        }

        private ShareOptions GetCommonOptions()
        {
            var shareOptions = new ShareOptions
            {
                NotifyMeOnDownload = NotifyMe,
                ExpirationDays = SelectedExpirationOption?.ExpirationDays,
                RequireRecipientLogin = RequireRecipientLogin,
                ShareAccessRight = SelectedAccessRight,
            };
            // The full lists are copied, not only the selections, so the result carries every
            // choice LoadOptions needs to rebuild this state.
            shareOptions.ShareAccessRights.AddRange(AccessRights);
            shareOptions.ShareExpireOptions.AddRange(ExpirationOptions);
            shareOptions.UserAccountPreferences = UserAccountPreferences;
            shareOptions.SupportsSendByStream = SupportsSendByStream;
            return shareOptions;
        }

        protected virtual ShareOptions UpdateOptionsForShareIfNecessary(ShareOptions shareOptions)
        {
            // Under edit permission the user's download and link values are replaced by the loaded
            // ones. This step then needs LoadOptions to have received non-null options.
            shareOptions.MaxDownloads = IsEditPermissionSelected ? LoadedShareOptions.MaxDownloads : MaxDownloads;
            shareOptions.LinkToLatest = IsEditPermissionSelected ? LoadedShareOptions.LinkToLatest : LinkToLatest;
            shareOptions.EffectiveLinkToLatest = EffectiveLinkToLatest;
            shareOptions.EffectiveMaxDownloads = EffectiveMaxDownloads;
            return shareOptions;
        }

        protected virtual ShareOptions UpdateOptionsForShareByLinkIfNecessary(ShareOptions shareOptions) => shareOptions;

        protected virtual ShareOptions UpdateOptionsForShareByEmailIfNecessary(ShareOptions shareOptions) => shareOptions;

        protected virtual void OnShareOptionsChanged() { }

        protected virtual void OnSelectedExpirationOptionChanged() { }
        protected virtual void UpdateAccessLevels(ShareAccessLevel? currentAccessLevel) { }
        protected virtual void OnAccessLevelChanged() { }
        protected virtual void OnEffectiveLinkToLatestChanged() { }

        protected void UpdateAccessRights(List<ShareAccessRight> accessRights, ShareAccessRight selected)
        {
            // The selection is checked against the new list first, so SelectedAccessRight is never
            // left pointing at a right that was removed.
            AccessRights.SyncWith(accessRights);
            AdjustShareAccessRight();
            SupportedAccessRights.Clear();
            SupportedWatermarkAccessRights.Clear();

            // Each right goes to exactly one list by its watermark flag (null counts as not
            // watermarked), as a copy with refreshed display text.
            accessRights?.ForEach(x =>
            {
                if (x.IsWatermarked.GetValueOrDefault())
                {
                    SupportedWatermarkAccessRights.Add(x.WithUpdatedDisplayText());
                }
                else
                {
                    SupportedAccessRights.Add(x.WithUpdatedDisplayText());
                }
            });

            OnPropertyChanged(nameof(EnableAddWatermark));
            // The field is written directly instead of through AddWatermark, so the display list
            // is rebuilt once, in the next call, using the incoming selection.
            addWatermark = selected?.IsWatermarked ?? false;
            UpdateAccessRightBasedOnWatermark(selected);
        }

        protected void AdjustShareAccessRight()
        {
            if (AccessRights.Any())
            {
                // A selection whose type is still offered is kept. Otherwise the FullControl entry
                // is chosen, and First throws if the list has none.
                if (AccessRights.FindIndex(x => x.AccessRightType == SelectedAccessRight?.AccessRightType) == -1)
                {
                    SelectedAccessRight = AccessRights.Count > 0 ? AccessRights.First(x => x.AccessRightType == ShareAccessRightType.FullControl).WithUpdatedDisplayText() : null;
                }
            }
            else
            {
                SelectedAccessRight = null;
            }
        }

        private void UpdateAccessRightBasedOnWatermark(ShareAccessRight selected)
        {
            // With no selection the shown list is not rebuilt; only the visibility properties are
            // raised.
            if (selected != null)
            {
                // Edit and view-only support depend on the items being shared and decide which
                // rights may be shown.
                bool editOnlineEnable = ItemShareService.IsSupportedForEdit(ItemsSharing);
                bool isViewOnlyEnable = ItemShareService.IsSupportedForView(ItemsSharing);
                GetDisplayAccessRight(AddWatermark, editOnlineEnable, isViewOnlyEnable);
                // The old type is converted to its watermark or plain counterpart. For example, a
                // view right becomes its watermarked form when AddWatermark is true. If it is not
                // shown, FullControl in the same form is tried, and the selection may stay null.
                SelectedAccessRight = DisplayAccessRights.FirstOrDefault(x => x.AccessRightType == selected.AccessRightType.Convert(AddWatermark));
                if (SelectedAccessRight == null && DisplayAccessRights.Count > 0)
                {
                    SafeEnum<ShareAccessRightType> defaultAccessRightType = ShareAccessRightType.FullControl;
                    SelectedAccessRight = DisplayAccessRights.FirstOrDefault(x => x.AccessRightType == defaultAccessRightType.Convert(AddWatermark));
                }
            }

            OnPropertyChanged(nameof(RecipientOptionsEnabled));
            OnPropertyChanged(nameof(ShowRecipientOptions));
        }

        private void GetDisplayAccessRight(bool waterMark, bool editOnlineEnable, bool isViewOnlyEnable)
        {
            if (waterMark)
            {
                // Watermarked rights are not filtered for edit support, but the view-only filter
                // below applies to both lists.
                DisplayAccessRights.SyncWith(SupportedWatermarkAccessRights);
            }
            else
            {
                DisplayAccessRights.SyncWith(SupportedAccessRights);
                if (!editOnlineEnable)
                {
                    // A null IsEditable or IsViewOnly counts as false, so such rights are kept.
                    DisplayAccessRights.RemoveAll(x => x.IsEditable ?? false);
                }
            }
            if (!isViewOnlyEnable)
            {
                DisplayAccessRights.RemoveAll(x => x.IsViewOnly ?? false);
            }
        }

        public override void Reset()
        {
            // Lists are cleared before the base reset runs; scalar settings such as MaxDownloads
            // keep their values until the next LoadOptions.
            UnloadOptions();
            base.Reset();
        }

        protected virtual void UnloadOptions()
        {
            DisplayAccessRights?.Clear();
            AccessRights?.Clear();
            SupportedAccessRights?.Clear();
            SupportedWatermarkAccessRights?.Clear();
            ExpirationOptions?.Clear();
            DisplayAccessRights?.Clear();
            LoadedShareOptions = null;
            UserAccountPreferences = null;
        }

        protected OptionsViewModelBase(MeldaRix.Client.Services.IAppService appService, 
            GalaSoft.MvvmLight.Messaging.IMessenger messenger, 
            MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService,
            MeldaRix.Client.Services.IIdentityService identityService,
            MeldaRix.Client.Windows.Ui.Services.Share.IItemShareService itemShareService) :
            base(appService, messenger, dispatcherService, identityService) => ItemShareService = itemShareService;
    }
}
