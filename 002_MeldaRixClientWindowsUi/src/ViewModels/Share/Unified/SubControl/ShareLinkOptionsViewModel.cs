/*
 * View model for the link-sharing options panel, built on OptionsViewModelBase. Load resets
 * earlier state, stores the parent folder, items, send type and action, and loads the base
 * options, which also recomputes the allowed access levels. When editing an existing share, it
 * then overlays that share's settings, reselects its access level and caps the expiration. A real
 * change to the selected access level raises ShareOptionsChanged and refreshes the warning for
 * anonymous or info-requiring links. Only when ShareActionType is Link is the selected level
 * written back into outgoing share options.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class ShareLinkOptionsViewModel : OptionsViewModelBase
    {
        public ShareLinkOptionsViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService, itemShareService)
        {
        }

        public ObservableCollection<ShareAccessLevel> AccessLevels { get; } = new ObservableCollection<ShareAccessLevel>();

        /// <summary>
        /// Order matters here: UnloadOptions clears AccessLevels before the new context is stored,
        /// and LoadOptions must run after Parent, ItemsSharing, SendType and ShareActionType are
        /// set, because UpdateAccessLevels reads them to query the allowed levels.
        /// </summary>
        public void Load(Folder parent, IList<Item> itemsSharing, SendType sendType, ShareActionType shareActionType, UIAction uiAction, ShareOptions shareOptions, bool isPersistent, Api.Client.Models.Share existingShare = null)
        {
            IsBusy = true;
            Action = uiAction;
            UnloadOptions();

            Parent = parent;
            ItemsSharing = itemsSharing;
            IsPersistent = isPersistent;
            SendType = sendType;
            ShareActionType = shareActionType;

            LoadOptions(shareOptions);

            // If it is a edit, we need to load the options.
            if (uiAction == UIAction.Edit && existingShare != null)
            {
                LoadOptionsFromShare(existingShare);
                // Runs again after the share's values are loaded, because RequireRecipientLogin
                // may have changed and it feeds the allowed-level query; the share's own level is
                // kept if it is still allowed.
                UpdateAccessLevels(existingShare.ShareAccessLevel);
                AdjustSelectedExpiration(shareOptions);
            }

            // PropertyChanged with an empty name tells bindings that every property may have
            // changed, so the whole view refreshes once loading is done.
            UpdateViewBinding();
            IsBusy = false;
            IsLoaded = true;
        }

        public event EventHandler ShareOptionsChanged;

        protected override void OnShareOptionsChanged()
        {
            OnPropertyChanged("ShowShareAccessLevelWarning");
            // The warning text is recomputed only while the warning is visible, so it can hold an
            // older value while hidden.
            if (ShowShareAccessLevelWarning)
            {
                ShareAccessLevelWarning = AccessLevelWarnings.GetString(SelectedAccessLevel, SelectedAccessRight);
            }

            this.ShareOptionsChanged?.Invoke(this, EventArgs.Empty);
        }

        private UIAction action;

        public UIAction Action
        {
            get => action;
            set
            {
                if (action.Equals(value)) return;
                action = value;
                OnPropertyChanged(nameof(Action));
            }
        }

        private bool showPreExistingLinkError;

        public bool ShowPreExistingLinkError
        {
            get => showPreExistingLinkError;
            set
            {
                if (showPreExistingLinkError == value) return;
                showPreExistingLinkError = value;
                OnPropertyChanged(nameof(ShowPreExistingLinkError));
            }
        }

        private bool isPersistent;

        public bool IsPersistent
        {
            get => isPersistent;

            private set
            {
                if (isPersistent == value) return;
                isPersistent = value;
                // EffectiveMaxDownloads depends on IsPersistent, so it is notified here too.
                OnPropertyChanged(nameof(EffectiveMaxDownloads));
                OnPropertyChanged(nameof(IsPersistent));
            }
        }

        public bool ShowWhoCanAccessLinkOption => ShareActionType == ShareActionType.Link;

        public bool ShowShareAccessLevelWarning => SelectedAccessLevel == ShareAccessLevel.Anonymous || SelectedAccessLevel == ShareAccessLevel.RequireUserInfo;

        public override ShareAccessLevel? SelectedAccessLevel
        {
            get => base.SelectedAccessLevel;
            set
            {
                // The comparison has to happen before the base setter runs, because afterwards the
                // values would always match.
                var shouldUpdate = value != SelectedAccessLevel;
                base.SelectedAccessLevel = value;
                // Need this because AccessLevel and Watermark set in code update parameters, overriding user selection.
                if (shouldUpdate) OnShareOptionsChanged();
            }
        }

        private string shareAccessLevelWarning;
        public string ShareAccessLevelWarning
        {
            get => shareAccessLevelWarning;
            set => Set(ref this.shareAccessLevelWarning, value);
        }

        /// <summary>
        /// Returns -1 when the share is persistent or the edit permission is selected. Otherwise it
        /// returns MaxDownloads, so a non-persistent share without edit permission and MaxDownloads
        /// 5 yields 5.
        /// </summary>
        public override int EffectiveMaxDownloads => !IsPersistent && !IsEditPermissionSelected ? MaxDownloads : -1;
        /// <summary>
        /// A watermark requires at least one supported watermark access right, no edit permission,
        /// and an allowed level that is anonymous or requires user info.
        /// </summary>
        public override bool EnableAddWatermark => SupportedWatermarkAccessRights.Any() && !IsEditPermissionSelected && AccessLevels.Any(x => x == ShareAccessLevel.Anonymous || x == ShareAccessLevel.RequireUserInfo);

        protected override void UpdateAccessLevels(ShareAccessLevel? currentAccessLevel)
        {
            // For shares that are not links, AccessLevels is left as it is (empty after
            // UnloadOptions) and SelectedAccessLevel is not changed here.
            if (ShowWhoCanAccessLinkOption)
            {
                var allowedAccessLevels = ItemShareService
                    .GetAccessLevelsByAccount(RequireRecipientLogin, ItemsSharing, Parent, UserAccountPreferences,
                        SendType == SendType.RequestItems)
                    .ToList();

                AccessLevels.SyncWith(allowedAccessLevels);

                // Keeps the caller's preferred level when the account still allows it.
                if (currentAccessLevel != null && allowedAccessLevels.Contains(currentAccessLevel.Value))
                {
                    SelectedAccessLevel = currentAccessLevel;
                    return;
                }

                // Otherwise the last allowed level is chosen, or null when no level is allowed.
                SelectedAccessLevel = allowedAccessLevels?.Count > 0
                    ? allowedAccessLevels.LastOrDefault()
                    : (ShareAccessLevel?) null;
            }
        }

        /// <summary>
        /// Caps the selected expiration at the longest offered option. The seed is the first
        /// option's days (falling back to the account maximum, then 183), and the loop keeps the
        /// largest value. For example, with options of 7, 30 and 90 days and ExpirationDays of 120,
        /// the selection becomes 90 days.
        /// </summary>
        private void AdjustSelectedExpiration(ShareOptions shareOptions)
        {
            var expirations = shareOptions.ShareExpireOptions;

            if (expirations != null && expirations.Count > 0)
            {
                var defaultExpiration = shareOptions.ShareExpireOptions[0];
                var maxExpirationInDays = defaultExpiration?.ExpirationDays ?? shareOptions.UserAccountPreferences?.ShareIDMaxExpirationDays ?? 183;

                foreach (var expiration in shareOptions.ShareExpireOptions)
                {
                    maxExpirationInDays = maxExpirationInDays > expiration.ExpirationDays ? maxExpirationInDays : expiration.ExpirationDays;
                }

                if (shareOptions.ExpirationDays > maxExpirationInDays)
                {
                    SelectedExpirationOption = new ShareExpiration(maxExpirationInDays);
                }
            }
        }

        protected override ShareOptions UpdateOptionsForShareByLinkIfNecessary(ShareOptions shareOptions)
        {
            // Outgoing options carry the selected access level only for link shares; other options
            // pass through unchanged.
            if (ShowWhoCanAccessLinkOption)
            {
                shareOptions.ShareAccessLevel = SelectedAccessLevel;
            }

            return shareOptions;
        }

        protected override void UnloadOptions()
        {
            base.UnloadOptions();
            // Clears the list after the base unload so that the next Load starts from an empty
            // list of levels.
            AccessLevels.Clear();
        }

        protected override void LoadOptions(ShareOptions shareOptions)
        {
            base.LoadOptions(shareOptions);
            // The options' own access level is offered as the preferred selection.
            UpdateAccessLevels(shareOptions.ShareAccessLevel);
        }

        protected void LoadOptionsFromShare(Api.Client.Models.Share share)
        {
            // The service first updates LoadedShareOptions. Each nullable field of the share then
            // overrides the view model only when present, so any missing field keeps the value
            // LoadOptions set.
            ItemShareService.UpdateOptionsFromShare(share, LoadedShareOptions);

            if (share.Settings?.NotifyOnUse != null)
                NotifyMe = share.Settings?.NotifyOnUse ?? false;
            if (share.RequireLogin != null)
                RequireRecipientLogin = share.RequireLogin.Value;
            if (share.MaxDownloads.HasValue)
                MaxDownloads = share.MaxDownloads.Value;
            if (share.UsesStreamIDs != null)
                LinkToLatest = share.UsesStreamIDs.Value;
            if (share.ShareAccessLevel.Enum != null)
                SelectedAccessLevel = share.ShareAccessLevel.Enum.Value;

            // Takes the share's access right with refreshed display text before adjusting it.
            SelectedAccessRight = share.ShareAccessRight.WithUpdatedDisplayText();
            AdjustShareAccessRight();

            // A null IsWatermarked counts as not watermarked.
            AddWatermarkWithoutUpdateParameters(SelectedAccessRight.IsWatermarked ?? false);

            // The expiration option is derived from the share's expiration date measured from the
            // current UTC time.
            SelectedExpirationOption = ShareExpiration.FromExpirationDate(DateTime.UtcNow, share.ExpirationDate);
        }

        protected void UpdateViewBinding()
        {
            OnPropertyChanged(String.Empty);
        }
        
    }
}
