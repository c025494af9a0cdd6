/*
 * Builds the option set for sharing items or requesting uploads, narrows it to what the chosen
 * container and items allow, saves the user's last choices, and turns the options into share
 * objects sent through the client's Shares API. GetCurrentOptions and GetCurrentOptionsForRequest
 * start from the local user's saved Send_/Request_ values and the account preferences, loading the
 * account on demand. OverrideShareOptionsIfNeeded then adjusts that same ShareOptions instance in
 * place: expiration list, access rights, access level, login flag and link-to-latest. CreateShare,
 * UpdateShare, UpdatePermamentShare, CreateRequest and UpdateRequest all go through GetShareLink
 * or GetRequestLink. Those methods build the share, pick a create or update query, rebase it on
 * the container URI, execute it and retry once on HTTP 409. SaveOptions writes the choices back so
 * the next GetCurrentOptions starts from them.
 */
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Client.ApiWrapper;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using CoreLogger = MeldaRix.Api.Client.Logging.ILogger;
using IUserService = MeldaRix.Client.Services.IIdentityService;

namespace MeldaRix.Client.Windows.Ui.Services.Share
{
    public class ItemShareService : IItemShareService
    {
        /// <summary>
        /// Fallback cap in days for share and request expirations, used when the account
        /// preferences give no ShareIDMaxExpirationDays or RequestIDMaxExpirationDays.
        /// </summary>
        private const int DefaultMaxShareExpirationDays = 183;
        private static readonly string LogTag = "[ItemShareService]";
        private const string EditableShareUnsupportedFileTypeError = "Edit share access right is available only for Microsoft Office files.";
        /// <summary>
        /// Client for every server call made here: creating, updating and deleting shares, fetching
        /// items, zones, redirections, the account, its preferences and the access-right list.
        /// </summary>
        private readonly ISfWindowsMeldaRixClient meldaRixClient;
        /// <summary>
        /// Supplies LocalUser, which holds the saved Send_ and Request_ choices, and AppUser, whose
        /// Account, Preferences and Roles drive the limits applied below.
        /// </summary>
        private readonly IUserService identityService;
        /// <summary>
        /// Used only by SaveOptions to persist the local user after its saved choices are changed.
        /// </summary>
        private readonly ILocalUserService userService;
        /// <summary>
        /// Gives per-item cached capabilities for the SendByStream check and the account
        /// capabilities that gate the search index update after a share is written.
        /// </summary>
        private readonly ICapabilityService capabilityService;
        private readonly CoreLogger logger;
        /// <summary>
        /// Told about the user after LoadUserAsync fetches a missing account.
        /// </summary>
        private readonly IAccountStorageEnforcementService accountStorageEnforcementService;

        public ItemShareService(ISfWindowsMeldaRixClient meldaRixClient, IUserService identityService, ILocalUserService userService, ICapabilityService capabilityService, CoreLogger logger, IAccountStorageEnforcementService accountStorageEnforcementService)
        {
            this.meldaRixClient = meldaRixClient;
            this.identityService = identityService;
            this.userService = userService;
            this.capabilityService = capabilityService;
            this.logger = logger;
            this.accountStorageEnforcementService = accountStorageEnforcementService;
        }

        /// <summary>
        /// When there is no local user, it logs and returns ShareOptions.Default. Otherwise it
        /// makes sure the account and preferences are loaded, fetches the access-right list, then
        /// fills each option from the saved user value, then the default, then a hard fallback.
        /// Expiration is set last, because GetExpiration overwrites ExpirationDays with the policy
        /// default before SetExpirationDaysAsLastSelection applies the saved choice on top of it.
        /// </summary>
        public async Task<ShareOptions> GetCurrentOptions(ShareActionType shareActionType, bool useAccessRightCache = false)
        {
            var defaultOptions = ShareOptions.Default;
            var user = this.identityService.LocalUser;
            if (user == null)
            {
                this.logger.Error(LogTag + " User is null, cannot get current options");
                return defaultOptions;
            }

            // LoadUserAsync logs and swallows its own failures, so a failed load leaves Account or
            // Preferences null and the null-conditional reads below fall back to null or defaults.
            await LoadUserAsync();

            //the account info and apppreferences are load together and we will need to update user if not yet.
            var accessRight = await LoadAccessRightOptionsAsync(shareActionType, useAccessRightCache);
            var options = new ShareOptions();
            options.ShareAccessRights.AddRange(accessRight);
            options.SendMeACopy = user.Send_SendMeACopy ?? defaultOptions.SendMeACopy ?? false;
            options.NotifyMeOnDownload = user.Send_NotifyMeOnDownload ?? defaultOptions.NotifyMeOnDownload ?? false;
            // Email shares require recipient login whatever the saved setting; for links the saved
            // value is used, and a missing value becomes false.
            options.RequireRecipientLogin = shareActionType == ShareActionType.Email ? true : user.Send_RequireRecipientLogin ?? false;

            // -1 is the download count that GetShareLink and GetRequestLink treat as unlimited
            // when deciding whether a share is permanent.
            var maxDownloads = user.Send_MaxDownloads ?? defaultOptions.MaxDownloads ?? -1;
            // The chosen value and the effective value start out equal.
            // OverrideShareOptionsIfNeeded may change only the Effective one, so SaveOptions still
            // stores what the user picked.
            options.MaxDownloads = options.EffectiveMaxDownloads = maxDownloads; 
            var linkToLatest = user.Send_LinkToLatest ?? defaultOptions.LinkToLatest ?? true;
            options.LinkToLatest = options.EffectiveLinkToLatest = linkToLatest;
            // Encryption stays on only when the account shows the option
            // (CheckIfEncryptedEmailVisible) and the user's saved value is true.
            options.EncryptEmail = this.CheckIfEncryptedEmailEnabled(user.Send_EncryptEmail ?? false);
            options.ShareAccessLevel = user.Account?.Preferences?.SharePreferences?.DefaultShareLinkAccessLevel;
            // The saved access right wins. Otherwise FullControl is taken from the fetched list,
            // which gives null when the list has no FullControl entry.
            options.ShareAccessRight = user.Send_ShareAccessRight ?? accessRight.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);
            options.UserAccountPreferences = user.Account?.Preferences;
            // Passing false selects the share limit (ShareIDMaxExpirationDays);
            // GetCurrentOptionsForRequest later repeats this with the request limit.
            GetExpiration(options.UserAccountPreferences, options, false);
            SetExpirationDaysAsLastSelection(options, user.Send_Expiration);
            return options;
        }

        /// <summary>
        /// Replaces ExpirationDays with the user's last selection, clamped to the default that
        /// GetExpiration has just set, when that default is finite. Example: default 30 and last 90
        /// gives 30; last Never gives 30; last 7 stays 7. If the default is Never or null, the last
        /// selection is used as is, and with no last selection the default stays.
        /// </summary>
        private void SetExpirationDaysAsLastSelection(ShareOptions options, int? lastSelection) {
            if (lastSelection.HasValue) {
                int? expiration = options.ExpirationDays;
                if (expiration != ShareExpiration.Never.ExpirationDays && expiration != null) {
                    if (lastSelection > expiration || lastSelection == ShareExpiration.Never.ExpirationDays) {
                        lastSelection = expiration;
                    }
                }
                options.ExpirationDays = lastSelection;
            }
        }

        /// <summary>
        /// The request flag picks RequestIDMaxExpirationDays or ShareIDMaxExpirationDays, with 183
        /// when the value is missing. ShareExpiration turns that cap into the offered list (Item1)
        /// and a default entry (Item2), whose days become ExpirationDays. Clearing the list first
        /// matters because GetCurrentOptionsForRequest calls this a second time on the same
        /// options, and the request choices must replace the share choices.
        /// </summary>
        private static void GetExpiration(AccountPreferences accountPreferences, ShareOptions options, bool request)
        {
            int maxItemExpiration = !request ? accountPreferences?.ShareIDMaxExpirationDays ?? DefaultMaxShareExpirationDays : accountPreferences?.RequestIDMaxExpirationDays ?? DefaultMaxShareExpirationDays;
            var expirationOptions =
                    ShareExpiration.GetExpirationOptions(maxItemExpiration);
            options.ShareExpireOptions.Clear();
            options.ShareExpireOptions.AddRange(expirationOptions.Item1);
            var defaultExpirationDays = expirationOptions.Item2.ExpirationDays;
            options.ExpirationDays = defaultExpirationDays;
        }

        /// <summary>
        /// Reuses the share defaults, then swaps in the request-specific access level, the
        /// expiration limit and the saved Request_Expiration. The second user check is there
        /// because GetCurrentOptions returns ShareOptions.Default when the user is missing, and
        /// that is passed through unchanged.
        /// </summary>
        public async Task<ShareOptions> GetCurrentOptionsForRequest(ShareActionType shareActionType, bool useAccessRightCache = false)
        {
            var options = await GetCurrentOptions(shareActionType, useAccessRightCache);
            var user = this.identityService.LocalUser;
            if (user == null)
            {
                this.logger.Error(LogTag + " User is null, cannot get options from user");
                return options;
            }

            options.UserAccountPreferences = user.Account?.Preferences;
            options.ShareAccessLevel = options.UserAccountPreferences?.SharePreferences?.DefaultRequestLinkAccessLevel;
            // Replaces the share expiration limit with the request limit. The options take the
            // place of the share options added earlier.
            GetExpiration(options.UserAccountPreferences, options, true);
            SetExpirationDaysAsLastSelection(options, user.Request_Expiration);
            return options;
        }

        /// <summary>
        /// Users with the Client role never see the option. For others, the account preference
        /// EnableEncryptedEmailForOutlookPlugin decides, and false is used when either it or the
        /// preferences are missing.
        /// </summary>
        public bool CheckIfEncryptedEmailVisible()
        {
            if (identityService.AppUser.Roles.Contains(UserRole.Client))
            {
                return false;
            }
            var accountPreference = this.identityService.LocalUser.Account.Preferences;
            if (accountPreference == null)
            {
                return false;
            }
            return accountPreference.EnableEncryptedEmailForOutlookPlugin ?? false;
        }

        private bool CheckIfEncryptedEmailEnabled(bool userDefaultValue)
        {
            return this.CheckIfEncryptedEmailVisible() && userDefaultValue;
        }

        /// <summary>
        /// An Email subtype maps to the Email action type; anything else, including a missing
        /// subtype, maps to Link. The access rights come from AccessRightCache when it has an
        /// entry, and the share's own settings are then laid over the user defaults.
        /// </summary>
        public async Task<ShareOptions> GetOptionsFromShare(Api.Client.Models.Share share)
        {
            var shareActionType = share.ShareSubType.Enum.GetValueOrDefault() == ShareSubType.Email ? ShareActionType.Email : ShareActionType.Link;
            var options = await GetCurrentOptions(shareActionType, useAccessRightCache: true);
            UpdateOptionsFromShare(share, options);
            return options;
        }

        /// <summary>
        /// Notify, require-login, max downloads, link-to-latest and access level overwrite the
        /// options only when the share carries them. The access right and expiration are
        /// overwritten unconditionally, so a share without an access right clears the selection.
        /// ExpirationDays becomes the time left between now (UTC) and the share's ExpirationDate,
        /// as ShareExpiration measures it.
        /// </summary>
        public void UpdateOptionsFromShare(Api.Client.Models.Share share, ShareOptions options)
        {
            if (share.Settings?.NotifyOnUse != null)
            {
                options.NotifyMeOnDownload = share.Settings.NotifyOnUse;
            }
            if (share.RequireLogin != null)
            {
                options.RequireRecipientLogin = share.RequireLogin;
            }
            if (share.MaxDownloads.HasValue)
            {
                options.MaxDownloads = options.EffectiveMaxDownloads = share.MaxDownloads.Value;
            }
            if (share.UsesStreamIDs != null)
            {
                options.LinkToLatest = options.EffectiveLinkToLatest = share.UsesStreamIDs.Value;
            }

            if (share.ShareAccessLevel.Enum.HasValue)
            {
                options.ShareAccessLevel = share.ShareAccessLevel.Enum;
            }
            options.ShareAccessRight = share.ShareAccessRight;
            options.ExpirationDays = ShareExpiration.FromExpirationDate(DateTime.UtcNow, share.ExpirationDate).ExpirationDays;
        }

        /// <summary>
        /// Expiration is stored in Request_Expiration for requests, and only when the caller asks
        /// for it. For shares it goes to Send_Expiration when the caller asks or
        /// AppConfig.SaveFileBoxExpirationOptions is set; in both cases a null value is skipped.
        /// All the other fields are Send_ fields, written for requests too. A null option keeps the
        /// previously saved value.
        /// </summary>
        public async Task SaveOptions(ShareOptions shareOptions, bool saveExpirationOptions, bool isRequest)
        {
            var user = this.identityService.LocalUser;
            if (user == null)
            {
                this.logger.Error(LogTag + " User is null, cannot save options");
                return;
            }
            if (isRequest)
            {
                if (saveExpirationOptions && shareOptions.ExpirationDays != null)
                {
                    user.Request_Expiration = shareOptions.ExpirationDays;
                }
            }
            else if (saveExpirationOptions || AppConfig.SaveFileBoxExpirationOptions)
            {
                if (shareOptions.ExpirationDays != null)
                {
                    user.Send_Expiration = shareOptions.ExpirationDays;
                }
            }

            user.Send_NotifyMeOnDownload = shareOptions.NotifyMeOnDownload ?? user.Send_NotifyMeOnDownload;
            user.Send_RequireRecipientLogin = shareOptions.RequireRecipientLogin ?? user.Send_RequireRecipientLogin;
            user.Send_SendMeACopy = shareOptions.SendMeACopy ?? user.Send_SendMeACopy;
            user.Send_MaxDownloads = shareOptions.MaxDownloads ?? user.Send_MaxDownloads;
            user.Send_LinkToLatest = shareOptions.LinkToLatest ?? user.Send_LinkToLatest;
            // Reset to false on each save that reaches this point, whatever the options say.
            user.Send_ViewOnly = false;
            user.Send_EncryptEmail = shareOptions.EncryptEmail ?? user.Send_EncryptEmail;
            user.Send_ShareAccessLevel = shareOptions.ShareAccessLevel ?? user.Send_ShareAccessLevel;
            user.Send_ShareAccessRight = shareOptions.ShareAccessRight ?? user.Send_ShareAccessRight; ;
            await this.userService.UpdateUserAsync(user);
            this.logger.Debug(LogTag + " Updated user object with new options");
        }

        /// <summary>
        /// The order matters. Expiration is settled first. Access rights are narrowed next and may
        /// replace the selected right, and LimitAccessLevelIfNecessary reads that selection for its
        /// EditOnline adjustment. The login flag comes after. Stream support is computed last,
        /// because it decides EffectiveLinkToLatest, which EditOnline and persistence can then
        /// override.
        /// </summary>
        public void OverrideShareOptionsIfNeeded(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType, ShareActionType shareActionType, bool isPersistent = false)
        {
            this.UpdateExpirationOptions(shareOptions, parent, itemsToShare, sendType);
            this.LimitEditAccessRightsIfNecessary(shareOptions, parent, itemsToShare, sendType, shareActionType);
            this.LimitAccessLevelIfNecessary(shareOptions, parent, itemsToShare, sendType == SendType.RequestItems);
            this.LimitUpdateRequireReceiptLoginNecessary(shareOptions, shareActionType, sendType);
            // A null or empty item list (as from requests or permanent-share updates) counts as
            // supporting stream sending; otherwise the capability and DLP checks in
            // CanSendItemsByStream decide.
            shareOptions.SupportsSendByStream = itemsToShare.IsNullOrEmpty() || this.CanSendItemsByStream(itemsToShare);
            // Only the effective value is limited here; LinkToLatest keeps the user's choice for
            // SaveOptions. Example: LinkToLatest true but no SendByStream capability gives false.
            shareOptions.EffectiveLinkToLatest = shareOptions.SupportsSendByStream && (shareOptions.LinkToLatest ?? ShareOptions.Default.LinkToLatest ?? false);
            // EditOnline shares follow the latest version and drop the download limit, whatever
            // was computed above.
            if(shareOptions?.ShareAccessRight?.AccessRightType == ShareAccessRightType.EditOnline) 
            {
                shareOptions.EffectiveLinkToLatest = true;
                shareOptions.EffectiveMaxDownloads = -1;
            }

            // Persistent links get the -1 download count that the link builders treat as
            // unlimited.
            if(isPersistent)
            {
                shareOptions.EffectiveMaxDownloads = -1;
            }
        }

        /// <summary>
        /// Requests always save. Past that early return, the send type is never RequestItems, so
        /// useContainerExpirationDates is true here. Saving is therefore refused when there are no
        /// items, when the parent is a file box, or when any item sits in a file box.
        /// </summary>
        public bool ShouldSaveExpirationOptions(Folder parent, IList<Item> itemsToShare, SendType sendType)
        {
            // Request URL options should always save.
            if (sendType == SendType.RequestItems)
            {
                return true;
            }

            var useContainerExpirationDates = this.UseParentExpirationInfo(sendType);

            if (
                itemsToShare == null ||
                (
                    (
                        useContainerExpirationDates &&
                        parent.IsFileBox()
                    ) ||
                    itemsToShare.Any(i => i.Parent.IsFileBox())
                )
            )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes no existing URL, so GenerateLinkQuery builds a create query; isPersistentLink
        /// decides whether persistence attributes are sent.
        /// </summary>
        public async Task<(Api.Client.Models.Share, ShareResult)> CreateShare(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType, bool? isPersistentLink = null)
        {
            return await this.GetShareLink(parent, itemsToShare, shareOptions, sendType, isPersistenLink: isPersistentLink);
        }

        /// <summary>
        /// Passes no existing URL, so GetRequestLink creates a new request share.
        /// </summary>
        public async Task<(Api.Client.Models.Share, ShareResult)> CreateRequest(Folder parent, ShareOptions shareOptions, SendType sendType)
        {
            return await this.GetRequestLink(parent, shareOptions, sendType);
        }

        /// <summary>
        /// Passing share.url makes GenerateLinkQuery build an update query; a non-null
        /// appendItemsToFeed selects the update overload that carries that flag.
        /// </summary>
        public async Task<(Api.Client.Models.Share,ShareResult)> UpdateShare(Api.Client.Models.Share share, Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType, bool? appendItemsToFeed = null)
        {
            return await this.GetShareLink(parent, itemsToShare, shareOptions, sendType, share.url, appendItemsToFeed: appendItemsToFeed);
        }

        /// <summary>
        /// Sends no items with RetrieveItems and a persistent flag to the existing share URL.
        /// GetShareLink's exception filter lets TooManyObjectsException escape only in exactly this
        /// case, an existing URL plus a persistent link, so it is caught here and reported as
        /// APermanentShareAlreadyHasTheseItems with the original share. GetShareLink turns most
        /// other failures into results itself. This general handler covers anything still thrown,
        /// returning Cancelled with a null share when isRetry is set.
        /// </summary>
        public async Task<(Api.Client.Models.Share,ShareResult)> UpdatePermamentShare(Api.Client.Models.Share share, Folder parent, ShareOptions shareOptions, bool isRetry = false)
        {
            try
            {
                var result = await this.GetShareLink(parent, null, shareOptions, SendType.RetrieveItems, share.url, isPersistenLink: true);

                return result;
            }
            catch (TooManyObjectsException tmoEx)
            {
                logger.Error(LogTag + " The stream already has a permanent share, but this share's details do not match the ones provided.");
                return (share, new ShareResult(ShareErrorType.APermanentShareAlreadyHasTheseItems, tmoEx));
            }
            catch (Exception ex)
            {
                if (isRetry == true)
                    return (null, ShareResult.Cancelled);

                logger.Error(ex, LogTag + " Failed to update a permanent share");
                return (share, new ShareResult(ShareErrorType.PermanentShareUpdation, ex));
            }
        }

        /// <summary>
        /// Deletes the share at its URL. Any failure is logged with the share id and returned as
        /// DeleteFailed instead of being thrown.
        /// </summary>
        public async Task<ShareResult> ExpireShare(Api.Client.Models.Share share)
        {
            try
            {
                await this.meldaRixClient.Shares.Delete(share.url).ExecuteAsync();
                return ShareResult.Success;
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, LogTag + " Failed to expire share " + share.Id);
                return new ShareResult(ShareErrorType.DeleteFailed, ex);
            }
        }

        public async Task<(Api.Client.Models.Share, ShareResult)> UpdateRequest(Api.Client.Models.Share share, Folder parent, ShareOptions shareOptions, SendType sendType)
        {
            return await this.GetRequestLink(parent, shareOptions, sendType, share.url);
        }

        /// <summary>
        /// The request is built before the try, so only execution failures are caught. On failure
        /// an empty list comes back with the error, so callers can iterate the list in both cases.
        /// </summary>
        public async Task<(IList<Api.Client.Models.Share>, ShareResult)> GetSharesForItemByStreamId(Item item, bool includeExpired)
        {
            var request = this.meldaRixClient.Shares.GetSharesForItemByStreamId(item.GetObjectUri(), includeExpired: includeExpired);
            try
            {
                var sharesResult = await request.ExecuteAsync();
                return (new System.Collections.Generic.List<Api.Client.Models.Share>(sharesResult.Feed), ShareResult.Success);
            }
            catch(Exception ex)
            {
                this.logger.Error(ex, LogTag + " Failed to get shares by stream id for item " + item.Id + " (streamid: " + item.StreamID + ")");
                return (new System.Collections.Generic.List<Api.Client.Models.Share>(), ShareResult.UnknownError(ex));
            }
        }

        /// <summary>
        /// Builds the share from the options, sets persistence, access level, notifications,
        /// view-only and items, then runs a create or update query. After a successful write it
        /// updates the share-access search index when the account supports both capabilities. An
        /// HTTP 409 is retried once with isRetry set. Other failures are logged and returned as
        /// UnknownError with a null share, except the persistent-update TooManyObjectsException
        /// that the catch filter lets through.
        /// </summary>
        private async Task<(Api.Client.Models.Share, ShareResult)> GetShareLink(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, SendType sendType, Uri existingShareUrl = null, bool? isPersistenLink = null, bool? appendItemsToFeed = null, bool isRetry = false)
        {
            try
            {
                var share = this.CreateNewShareInfo(shareOptions);
                // Attributes are sent only when the caller states persistence either way; a null
                // flag leaves them null.
                share.Attributes = isPersistenLink != null
                    ? new ShareAttributes
                    {
                        IsPersistentLink = isPersistenLink
                    }
                    : null;
                this.UpdateShareAccessLevel(parent, shareOptions, share); // needs to be last since it deals with RequireUserInfo, RequireLogin

                // The share counts as permanent when it is marked persistent, or when it has the
                // -1 download count together with no expiration date.
                var isPermanent = share.Attributes?.IsPersistentLink == true || share.MaxDownloads == -1 && share.ExpirationDate == null;

                // Either branch replaces the Settings object built in CreateNewShareInfo.
                // Permanent shares switch off download, comment and upload notifications; other
                // shares keep only the download notification choice.
                share.Settings = isPermanent
                    ? new ShareSettings { NotifyOnDownload = false, NotifyOnComment = false, NotifyOnUpload = false }
                    : (share.Settings = new ShareSettings { NotifyOnDownload = shareOptions.NotifyMeOnDownload ?? false });

                var isViewOnly = this.IsViewOnly(shareOptions, sendType);
                share.ViewOnly = isViewOnly;

                //observe it isn't persistent means it takes Email or expiration share syntax
                if (!isPersistenLink.HasValue || !isPersistenLink.Value)
                {
                    // Email shares switch off all notifications. Link shares notify on download
                    // only when the share is not view-only; the persistent check can't be true in
                    // this branch, since it is entered only without a true persistent flag.
                    if (shareOptions.ShareSubType == ShareSubType.Email)
                    {
#pragma warning disable CS0612 // Type or member is obsolete
                        share.EmailRecipient = true; // indicates shares by email
#pragma warning restore CS0612 // Type or member is obsolete
                        share.Settings.NotifyOnDownload = false;
                        share.Settings.NotifyOnUpload = false;
                        share.Settings.NotifyOnComment = false;
                    }
                    else
                    {
                        share.Settings.NotifyOnDownload = share.Attributes?.IsPersistentLink == true || isViewOnly == true ? false : shareOptions.NotifyMeOnDownload;
                    }
                }

                var canLinkToLatestStreamId = shareOptions.EffectiveLinkToLatest;

                // With link-to-latest, each item's StreamID is sent as its Id so the share follows
                // newer versions; otherwise the concrete Id is sent. Only Id and url are copied,
                // and a null item list leaves Items null.
                var items = itemsToShare?.Select(x => new Item { Id = canLinkToLatestStreamId ? x.StreamID : x.Id, url = x.url }).ToList();
                share.Items = items;
                var query = await this.GenerateLinkQuery(parent, items, shareOptions, share, existingShareUrl, appendItemsToFeed);

                var after = await query.ExecuteAsync();

                logger.Debug($"{LogTag} GetShareLink: Finished sharing for items: {(itemsToShare != null ? Extensions(itemsToShare) : null)}");

                // A failed search index update is only logged. The share was already written, so
                // the call still returns Success.
                try
                {
                    // Update search index if MeldaRix capability
                    var (supportsShareAccess, supportsShareAccessWriter) = await this.ShareAccessCapability();
                    if (supportsShareAccess && supportsShareAccessWriter)
                    {
                        await meldaRixClient.ShareAccess.UpdateSearchUsers(after.AccessControlList);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(LogTag + " Error waiting while attempting to update the account search index on share create / update", this, ex);
                }

                return (after, ShareResult.Success);
            }
            catch (Exception e) when (!(e is TooManyObjectsException) || existingShareUrl == null || isPersistenLink != true)
            {
                // The catch filter lets TooManyObjectsException escape only when updating an
                // existing persistent share; every other failure arrives here. Example: the first
                // attempt gets a 409 and is repeated with isRetry true. If that second attempt
                // also gets a 409, it skips this branch and is logged and returned as
                // UnknownError.
                if ((e as ODataException)?.HttpResponse.HttpStatusCode == 409 && !isRetry) //retry link creation
                {
                    return await this.GetShareLink(parent, itemsToShare, shareOptions, sendType, existingShareUrl, isPersistenLink, appendItemsToFeed, true);
                }

                this.logger.Error(e, LogTag + " Share link error occured for items: " + (itemsToShare != null ? Extensions(itemsToShare) : null) + " shareOptions.ExpirationDays: " + shareOptions.ExpirationDays);
                return (null, ShareResult.UnknownError(e));
            }
        }

        /// <summary>
        /// Uses the effective download count and link-to-latest value, not the user's raw choices.
        /// A null ExpirationDays is passed to GetExpirationDate as -1.
        /// </summary>
        private Api.Client.Models.Share CreateNewShareInfo(ShareOptions shareOptions)
        {
            return new Api.Client.Models.Share
            {
                ExpirationDate = this.GetExpirationDate(shareOptions.ExpirationDays ?? -1),
                MaxDownloads = shareOptions.EffectiveMaxDownloads,
                ShareAccessRight = shareOptions.ShareAccessRight,
                UsesStreamIDs = shareOptions.EffectiveLinkToLatest,
                Settings = new ShareSettings
                {
                    NotifyOnUse = shareOptions.NotifyMeOnDownload
                }
            };
        }

        /// <summary>
        /// With no access level, login is expressed only through RequireUserInfo, taken from
        /// RequireRecipientLogin, and RequireLogin is cleared. For connector parents, both flags
        /// are derived from the level's numeric value: 0 sets neither, 1 sets RequireUserInfo only,
        /// 2 or more sets both. Other parents get only ShareAccessLevel, and their flags keep
        /// whatever the share already had.
        /// </summary>
        private void UpdateShareAccessLevel(Folder parent, ShareOptions shareOptions, Api.Client.Models.Share shareInfo)
        {
            if (!shareOptions.ShareAccessLevel.HasValue)
            {
                shareInfo.RequireUserInfo = shareOptions.RequireRecipientLogin;
                shareInfo.RequireLogin = false;
                return;
            }

            if (parent.IsConnectorItem())
            {
                shareInfo.RequireUserInfo = (int)shareOptions.ShareAccessLevel.Value > 0;
                shareInfo.RequireLogin = (int)shareOptions.ShareAccessLevel.Value > 1;
                shareInfo.ShareAccessLevel = shareOptions.ShareAccessLevel.Value;
            }
            else
            {
                shareInfo.ShareAccessLevel = shareOptions.ShareAccessLevel.Value;
            }
        }

        /// <summary>
        /// Same pattern as GetShareLink, but for a request share: no items, ShareType Request and
        /// the parent attached. Permanence is judged from the options, -1 downloads and no
        /// ExpirationDays, instead of from the built share. The failure is logged before the 409
        /// check, so a retried conflict still appears in the log. There is no exception filter, so
        /// TooManyObjectsException also ends up as UnknownError here.
        /// </summary>
        private async Task<(Api.Client.Models.Share, ShareResult)> GetRequestLink(Folder parent, ShareOptions shareOptions, SendType sendType, Uri existingShareUrl = null, bool isRetry = false)
        {
            try
            {
                var isPermanent = (shareOptions.EffectiveMaxDownloads == -1 && shareOptions.ExpirationDays == null);

                var viewOnly = this.IsViewOnly(shareOptions, sendType);

                var share = new Api.Client.Models.Share()
                {
                    ExpirationDate = this.GetExpirationDate(shareOptions.ExpirationDays ?? -1),
                    Settings = isPermanent
                ? new ShareSettings { NotifyOnDownload = false, NotifyOnComment = false, NotifyOnUpload = false }
                : (new ShareSettings { NotifyOnComment = shareOptions.NotifyMeOnDownload ?? true }),
                    MaxDownloads = shareOptions.EffectiveMaxDownloads,
                    ShareAccessRight = shareOptions.ShareAccessRight,
                    UsesStreamIDs = shareOptions.EffectiveLinkToLatest,
                    ViewOnly = viewOnly,
                    ShareType = ShareType.Request, Parent = parent
                };

                this.UpdateShareAccessLevel(parent, shareOptions, share); // needs to be last since it deals with RequireUserInfo, RequireLogin

                // Passing null items makes GetParentUri use the request's parent folder as the
                // container.
                var query = await this.GenerateLinkQuery(parent, null, shareOptions, share, existingShareUrl);

                var after = await query.ExecuteAsync();

                try
                {
                    // Update search index if MeldaRix capability
                    var (supportsShareAccess, supportsShareAccessWriter) = await this.ShareAccessCapability();
                    if (supportsShareAccess && supportsShareAccessWriter)
                    {
                        await meldaRixClient.ShareAccess.UpdateSearchUsers(after.AccessControlList);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(LogTag + " Error waiting while attempting to update the account search index on Request create / update", this, ex);
                }


                return (after, ShareResult.Success);
            }
            catch (Exception e)
            {
                logger.Error(e, LogTag + $" Request link error occured for parent: {parent.id} shareOptions.ExpirationDays: {shareOptions.ExpirationDays}");

                if ((e as ODataException)?.HttpResponse.HttpStatusCode == 409 && !isRetry)
                {
                    return await this.GetRequestLink(parent, shareOptions, sendType, existingShareUrl, true);
                }

                return (null, ShareResult.UnknownError(e));
            }           
        }

        /// <summary>
        /// View-only is set only when the account enables it, the send type is RetrieveItems or
        /// SendMixed, and the selected right is ViewOnline. UserAccountPreferences is read without
        /// a null check, so it must be set before this is called.
        /// </summary>
        private bool IsViewOnly(ShareOptions shareOptions, SendType sendType)
        {
            if (shareOptions.UserAccountPreferences.EnableViewOnly != true)
            {
                return false;
            }

            if (sendType != SendType.RetrieveItems && sendType != SendType.SendMixed)
            {
                return false;
            }

            var shareAccessRight = shareOptions.ShareAccessRight;

            if (shareAccessRight == null)
            {
                return false;
            }

            return shareAccessRight.AccessRightType.Enum == ShareAccessRightType.ViewOnline;
        }

        /// <summary>
        /// The Never option maps to DateTime.MaxValue; any other count is added to the current
        /// local time. Example: 30 gives a date 30 days from now.
        /// </summary>
        private DateTime GetExpirationDate(int expirationDays)
        {
            if (expirationDays == ShareExpiration.Never.ExpirationDays)
            {
                return DateTime.MaxValue;
            }

            return DateTime.Now.AddDays(expirationDays);
        }

        /// <summary>
        /// With no existing link, a create query is built. With an existing link, an update query
        /// is built, and it carries appendItemsToFeed only when that flag was given.
        /// saveShareOptions: false is passed on every path. The query is then rebased on the
        /// container's URI when one is found.
        /// </summary>
        private async Task<IQuery<Api.Client.Models.Share>> GenerateLinkQuery(Folder parent, IList<Item> itemsToShare, ShareOptions shareOptions, Api.Client.Models.Share share, System.Uri existingShareLink, bool? appendItemsToFeed = null)
        {
            IQuery<Api.Client.Models.Share> query;
            if (existingShareLink == null)
            {
                query = this.meldaRixClient.Shares.Create(share, notifyOnUpload: shareOptions.NotifyMeOnDownload ?? false, saveShareOptions: false);
            }
            else if (appendItemsToFeed.HasValue)
            {
                query = this.meldaRixClient.Shares.Update(existingShareLink, share, appendItemsToFeed.Value, saveShareOptions: false);
            }
            else
            {
                query = this.meldaRixClient.Shares.Update(existingShareLink, share, saveShareOptions: false);
            }

            var parentUri = await this.GetParentUri(parent, itemsToShare);

            if (parentUri != null)
            {
                query.WithBaseUri(parentUri);
            }

            return query;
        }

        /// <summary>
        /// The container is the first item's parent when that parent is a Folder, else the given
        /// parent. For containers with remote children, a missing Redirection is fetched by
        /// reloading the folder with Redirection expanded, and the redirect URI is preferred over
        /// the folder URL. Example: a folder with HasRemoteChildren but no loaded Redirection costs
        /// one extra Items.Get call.
        /// </summary>
        private async Task<System.Uri> GetParentUri(Folder parent, IList<Item> itemsToShare)
        {
            var container = (itemsToShare?.FirstOrDefault()?.Parent as Folder) ?? parent;
            var asFolder = container;
            if (asFolder.HasRemoteChildren.GetValueOrDefault())
            {
                if (asFolder.Redirection == null)
                {
                    container = (Folder)await this.meldaRixClient.Items.Get(asFolder.GetObjectUri()).Expand("Redirection").ExecuteAsync();
                }
                return container.Redirection?.Uri ?? container.url;
            }
            return container.url;
        }

        /// <summary>
        /// Every send type except RequestItems takes its expiration limits from the parent
        /// container.
        /// </summary>
        private bool UseParentExpirationInfo(SendType sendType)
        {
            return sendType != SendType.RequestItems;
        }

        /// <summary>
        /// When AppUser has no account, the account is fetched, storage enforcement is updated, and
        /// the method returns without a separate preferences call. When the account exists but has
        /// no preferences, only the preferences are fetched. Failures are logged and not rethrown,
        /// so GetCurrentOptions continues with whatever is loaded.
        /// </summary>
        private async Task LoadUserAsync()
        {
            var user = this.identityService.AppUser;
            try
            {
                if (user.Account == null)
                {
                    user.Account = await this.meldaRixClient.GetAccount();
                    this.accountStorageEnforcementService.UpdateAccountStorageEnforcementStatus(user);
                    return;
                }

                var account = user.Account;

                if (account.Preferences == null)
                {
                    account.Preferences = await this.meldaRixClient.Accounts.GetPreferences().ExecuteAsync();
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, LogTag + " error in loading User object");
            }
        }

        /// <summary>
        /// The cache is read only when useCache is set, but each server result is stored, so a
        /// later cached call for the same user and action type reuses it. Server failures are not
        /// caught here and reach the caller of GetCurrentOptions.
        /// </summary>
        private async Task<List<ShareAccessRight>> LoadAccessRightOptionsAsync(ShareActionType shareActionType, bool useCache)
        {
            var user = this.identityService.AppUser;
            if (useCache && AccessRightCache.TryGetAccessRights(user, shareActionType, out var accessRights))
            {
                return accessRights;
            }

            var result = await this.meldaRixClient.Shares.GetAccessRights(shareActionType).ExecuteAsync();
            accessRights = result.Feed.ToList();

            AccessRightCache.Add(user, shareActionType, accessRights);
            return accessRights;
        }

        /// <summary>
        /// Applies only to email shares with known preferences. For requests, RequireLoginOnUpload
        /// forces login; otherwise, including requests without that flag, RequireLoginOnDownload
        /// forces it. The method only ever sets the flag to true and never clears it.
        /// </summary>
        private void LimitUpdateRequireReceiptLoginNecessary(ShareOptions shareOptions, ShareActionType shareActionType, SendType sendType)
        {
            if (shareActionType != ShareActionType.Email || shareOptions?.UserAccountPreferences == null)
            {
                return;
            }
            var preferences = shareOptions.UserAccountPreferences;
            if (sendType == SendType.RequestItems)
            {
                if (preferences.RequireLoginOnUpload.GetValueOrDefault(false))
                {
                    shareOptions.RequireRecipientLogin = true;
                    return;
                }
            }
            if (preferences.RequireLoginOnDownload.GetValueOrDefault(false))
            {
                shareOptions.RequireRecipientLogin = true;
            }
        }

        /// <summary>
        /// Keeps the selected level when it is in the allowed list; otherwise it takes the last
        /// entry, which is the most restrictive one GetAccessLevelsByAccount added, or null when
        /// the list is empty. Example: the account allows only Anonymous and RequireUserInfo but
        /// requires login on download, so the list is empty and the level becomes null. For sends,
        /// EditOnline may then raise the level further.
        /// </summary>
        private void LimitAccessLevelIfNecessary(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, bool request)
        {
            var actualParent = (itemsToShare?.FirstOrDefault()?.Parent as Folder) ?? parent;
            var allowedAccessLevels = !request ? shareOptions.UserAccountPreferences?.SharePreferences?.SendShareLinkShareAccessLevels.Enum : shareOptions.UserAccountPreferences?.SharePreferences?.RequestShareLinkShareAccessLevels.Enum;
            var requireRecipientLogin = !request ? shareOptions.UserAccountPreferences?.RequireLoginOnDownload ?? false : shareOptions.UserAccountPreferences?.RequireLoginOnUpload ?? false;
            var accessLevels = this.GetAccessLevelsByAccount(requireRecipientLogin, itemsToShare, actualParent, shareOptions.UserAccountPreferences, request);

            //Only set Share Link access level if the selected value is not in available access level
            if (shareOptions.ShareAccessLevel == null || !accessLevels.Contains((ShareAccessLevel)shareOptions.ShareAccessLevel))
            {
                shareOptions.ShareAccessLevel = accessLevels.Count > 0 ? accessLevels.LastOrDefault() : default(ShareAccessLevel?);
            }

            if (!request)
            {
                this.AdjustForShareAccessRightEditOnline(shareOptions, allowedAccessLevels);
            }
        }

        /// <summary>
        /// Returns an empty list when the account gives no allowed flags. Levels are added in order
        /// Anonymous, RequireUserInfo, RequireLoginEmployeesAndClients, RequireLoginEmployeesOnly,
        /// which LimitAccessLevelIfNecessary relies on when it takes the last one. Example: all
        /// four flags, login required and a MeldaRix-provider container give the two login levels;
        /// the same case outside a provider container gives an empty list.
        /// </summary>
        public List<ShareAccessLevel> GetAccessLevelsByAccount(bool requireRecipientLogin, IList<Item> itemsToShare, Folder parent, AccountPreferences accountPreferences,  bool request)
        {
            var actualParent = (itemsToShare?.FirstOrDefault()?.Parent as Folder) ?? parent;
            var isMeldaRixProvider = CoreUtils.IsMeldaRixProvider(actualParent);
            
            var accessLevels = new List<ShareAccessLevel>();
            var allowedAccessLevels = !request ? accountPreferences?.SharePreferences?.SendShareLinkShareAccessLevels.Enum : accountPreferences?.SharePreferences?.RequestShareLinkShareAccessLevels.Enum;
            if (!allowedAccessLevels.HasValue)
            {
                return accessLevels;
            }

            // Anonymous and user-info levels are dropped when the account requires recipient
            // login. The two login levels are offered only for MeldaRix-provider containers.
            if (allowedAccessLevels.Value.HasFlag(ShareAccessLevels.Anonymous) && !requireRecipientLogin)
            {
                accessLevels.Add(ShareAccessLevel.Anonymous);
            }
            if (allowedAccessLevels.Value.HasFlag(ShareAccessLevels.RequireUserInfo) && !requireRecipientLogin)
            {
                accessLevels.Add(ShareAccessLevel.RequireUserInfo);
            }
            if (allowedAccessLevels.Value.HasFlag(ShareAccessLevels.RequireLoginEmployeesAndClients) && isMeldaRixProvider)
            {
                accessLevels.Add(ShareAccessLevel.RequireLoginEmployeesAndClients);
            }
            if (allowedAccessLevels.Value.HasFlag(ShareAccessLevels.RequireLoginEmployeesOnly) && isMeldaRixProvider)
            {
                accessLevels.Add(ShareAccessLevel.RequireLoginEmployeesOnly);
            }
            return accessLevels;
        }

        /// <summary>
        /// Acts only when the selected right is EditOnline and the chosen level is numerically
        /// below RequireLoginEmployeesAndClients. The level is then raised to
        /// RequireLoginEmployeesAndClients if the account flags allow it, else to
        /// RequireLoginEmployeesOnly, else cleared to null. Missing account flags also clear it.
        /// </summary>
        private void AdjustForShareAccessRightEditOnline(ShareOptions shareOptions, ShareAccessLevels? accessLevelsByAccount)
        {
            if (shareOptions?.ShareAccessRight?.AccessRightType != ShareAccessRightType.EditOnline || shareOptions.ShareAccessLevel == null || (int)shareOptions.ShareAccessLevel >= (int)ShareAccessLevel.RequireLoginEmployeesAndClients)
            {
                return;
            }

            if (accessLevelsByAccount != null)
            {
                if (accessLevelsByAccount.Value.HasFlag(ShareAccessLevels.RequireLoginEmployeesAndClients))
                {
                    shareOptions.ShareAccessLevel = ShareAccessLevel.RequireLoginEmployeesAndClients;
                }
                else if (accessLevelsByAccount.Value.HasFlag(ShareAccessLevels.RequireLoginEmployeesOnly))
                {
                    shareOptions.ShareAccessLevel = ShareAccessLevel.RequireLoginEmployeesOnly;
                }
                else
                {
                    shareOptions.ShareAccessLevel = null;
                }

                return;
            }
            shareOptions.ShareAccessLevel = null;
        }

        /// <summary>
        /// True when the account flags offer at least one of the two login levels.
        /// </summary>
        private bool IncludeOptionsNeedLogIn(ShareAccessLevels? accessLevels)
        {
            return accessLevels != null && (accessLevels.Value.HasFlag(ShareAccessLevels.RequireLoginEmployeesAndClients) || accessLevels.Value.HasFlag(ShareAccessLevels.RequireLoginEmployeesOnly));
        }

        private void LimitEditAccessRightsIfNecessary(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType, ShareActionType actionType)
        {
            // Edit checks only run when the account offers EditOnline at all. They remove it for
            // connector containers, for plain links where no login level is allowed, and for zones
            // that are not ObrotroManaged.
            if (shareOptions.ShareAccessRights.Find(x => x?.AccessRightType == ShareAccessRightType.EditOnline) != null)
            {
                // The first item's parent folder is preferred over the given parent, as in the
                // other container lookups here.
                var actualParent = (itemsToShare?.FirstOrDefault()?.Parent as Folder) ?? parent;
                var accessLevelsByAccount = sendType != SendType.RequestItems ? shareOptions.UserAccountPreferences?.SharePreferences?.SendShareLinkShareAccessLevels.Enum : shareOptions.UserAccountPreferences?.SharePreferences?.RequestShareLinkShareAccessLevels.Enum;
                if (actualParent.IsConnectorGroup() || actualParent.IsConnectorItem())
                {
                    RemoveEditRights(shareOptions);
                }
                //Remove Edit online and watermark if link is selected and no include option needs log in
                if (actionType == ShareActionType.Link && sendType != SendType.RequestItems && !IncludeOptionsNeedLogIn(accessLevelsByAccount))
                {
                    // Watermarked rights are removed from the list first. The selected right is
                    // not changed there, but if no watermarked right is left,
                    // CheckDefaultAccessRightForSupportedFiles later maps a watermarked selection
                    // to ViewOnline or FullControl.
                    RemoveRightsForWaterMarkByAccessLevels(shareOptions);
                    RemoveEditRights(shareOptions);
                }
                // The Zone is fetched with a blocking Execute call and stored on the folder, so
                // later calls for the same folder skip the fetch.
                if (actualParent.Zone == null)
                {
                    var item = this.meldaRixClient.Items.Get(actualParent.url).Expand("Zone").Execute();
                    actualParent.Zone = item.Zone;
                }
                if (actualParent.Zone.ZoneType != ZoneType.ObrotroManaged)
                {
                    this.RemoveEditRights(shareOptions);
                }
            }

            // Without the account's view-only feature, a view-only selection falls back to
            // FullControl. The list of rights itself is left as is.
            var user = this.identityService.AppUser;
            var isViewOnlyEnabled = user?.Account?.Preferences?.EnableViewOnly;
            if (isViewOnlyEnabled != true)
            {
                AdjustAccessRightForViewOnlyRight(shareOptions);
            }

            // Runs in every case, including when the account offers no EditOnline right.
            CheckDefaultAccessRightForSupportedFiles(shareOptions, itemsToShare);
        }

        /// <summary>
        /// Removes EditOnline from the offered list and moves a selected EditOnline to FullControl.
        /// Running it twice, as several checks above may do, changes nothing more.
        /// </summary>
        private void RemoveEditRights(ShareOptions shareOptions)
        {
            shareOptions.ShareAccessRights.RemoveAll(x => x.AccessRightType == ShareAccessRightType.EditOnline);
            AdjustAccessRightForEdit(shareOptions);
        }

        private void RemoveRightsForWaterMarkByAccessLevels(ShareOptions shareOptions)
        {
            // Clears only the offered list; the current selection is handled later by
            // AdjustAccessRightByWatermarkRight.
            shareOptions.ShareAccessRights.RemoveAll(x => x.IsWatermarked.GetValueOrDefault(false));
        }

        private void AdjustAccessRightForEdit(ShareOptions shareOptions)
        {
            // Falls back to FullControl, which gives null when the list has no FullControl entry.
            if (shareOptions.ShareAccessRight?.AccessRightType == ShareAccessRightType.EditOnline)
            {
                shareOptions.ShareAccessRight = shareOptions.ShareAccessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);
            }
        }

        private void AdjustAccessRightForViewOnlyRight(ShareOptions shareOptions)
        {
            var accessRight = shareOptions.ShareAccessRight;
            // Any right flagged IsViewOnly falls back to FullControl, or to null if FullControl is
            // not offered.
            if (accessRight?.IsViewOnly ?? false)
            {
                shareOptions.ShareAccessRight = shareOptions.ShareAccessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);
            }
        }

        private void AdjustAccessRightByWatermarkRight(ShareOptions shareOptions)
        {
            // A watermarked view right becomes ViewOnline, and a watermarked download right
            // becomes FullControl; each lookup gives null when its target is not in the list.
            if (shareOptions.ShareAccessRight?.AccessRightType == ShareAccessRightType.ViewWatermarked)
            {
                shareOptions.ShareAccessRight = shareOptions.ShareAccessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.ViewOnline);
                return;
            }

            if (shareOptions.ShareAccessRight?.AccessRightType == ShareAccessRightType.DownloadWatermarked)
            {
                shareOptions.ShareAccessRight = shareOptions.ShareAccessRights.FirstOrDefault(i => i.AccessRightType == ShareAccessRightType.FullControl);
                return;
            }
        }

        /// <summary>
        /// A null or empty item list counts as unsupported, so for requests and permanent updates
        /// any view-only or EditOnline selection is reset. The watermark check looks at the
        /// remaining rights, not at the items.
        /// </summary>
        private void CheckDefaultAccessRightForSupportedFiles(ShareOptions shareOptions, IList<Item> itemsToShare)
        {
            if (!IsSupportedForView(itemsToShare))
            {
                AdjustAccessRightForViewOnlyRight(shareOptions);
            }
            if (!IsSupportedForEdit(itemsToShare))
            {
                AdjustAccessRightForEdit(shareOptions);
            }
            if (!IsSupportedForWatermark(shareOptions.ShareAccessRights))
            {
                AdjustAccessRightByWatermarkRight(shareOptions);
            }
        }

        //Only Microsoft office types are supported for online edit
        public bool IsSupportedForEdit(IList<Item> itemsToShare)
        {
            // Null and empty lists are unsupported; a single item without online-edit support
            // makes the whole set unsupported.
            if (itemsToShare == null)
            {
                return false;
            }
            if (itemsToShare.Any())
            {
                //Make sure it doesn't contain any unsupported files
                return itemsToShare.All(item => item.IsEditOnlineEnable());
            }
            return false;
        }

        public bool IsSupportedForView(IList<Item> itemsToShare)
        {
            // Same rule as IsSupportedForEdit, using each item's view-only support.
            if (itemsToShare == null)
            {
                return false;
            }
            if (itemsToShare.Any())
            {
                //Make sure it doesn't contain any unsupported files
                return itemsToShare.All(item => item.IsViewOnlyEnable());
            }
            return false;
        }

        private bool IsSupportedForWatermark(List<ShareAccessRight> shareAccessRights)
        {
            // Watermarking counts as supported while any watermarked right is still offered.
            return shareAccessRights.Any(x => x.IsWatermarked.GetValueOrDefault());
        }

        public void UpdateExpirationOptions(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType)
        {
            // Starts from the account cap for the send type, with 183 as the fallback, then
            // narrows it by the items and the parent, and rebuilds the offered list. -1 is treated
            // as no limit at each step. Example: a cap of 183 with items expiring in 10.5 and 40
            // days gives 10. A parent allowing 7 then lowers it to 7, and a current selection of
            // 30, no longer offered, is replaced by the default for 7.
            var maxItemExpiration = sendType != SendType.RequestItems ? identityService.AppUser?.Account?.Preferences?.ShareIDMaxExpirationDays ?? DefaultMaxShareExpirationDays
            : identityService.AppUser?.Account?.Preferences?.RequestIDMaxExpirationDays ?? DefaultMaxShareExpirationDays;
            

            // Find the dereferenced expiration days
            List<Item> itemsWithExpirationDays;
            try
            {
                // Items count only when their expiration year is below 9999, so items with no date
                // or a far-future date don't limit the choices. Any exception is logged and
                // treated as no item limits.
                itemsWithExpirationDays = itemsToShare
                    ?.Where(i => i.ExpirationDate.GetValueOrDefault(DateTime.MaxValue).Year < 9999)
                    ?.ToList();
            }
            catch (Exception ex)
            {
                itemsWithExpirationDays = null;
                this.logger.Error(ex, $"{LogTag} UpdateExpirationOptions throw exception ${ex}");
            }

            if (!itemsWithExpirationDays.IsNullOrEmpty())
            {
                // TimeSpan.Days truncates toward zero, so 10 days and 20 hours counts as 10, and
                // an item that has already expired gives zero or a negative count.
                var minExpirationDays = itemsWithExpirationDays
                    .Select(i => (i.ExpirationDate.GetValueOrDefault() - DateTime.UtcNow).Days)
                    .Min();

                if (maxItemExpiration == -1 || maxItemExpiration > minExpirationDays)
                {
                    maxItemExpiration = minExpirationDays;
                }
            }

            // Sends use the parent's ExpirationDays directly; requests derive days from the
            // parent's ExpirationDate. A null parent or value falls back to the current cap, which
            // leaves it unchanged.
            var parentExpirationDays = sendType != SendType.RequestItems ? parent?.ExpirationDays ?? maxItemExpiration
                : ShareExpiration.FromExpirationDate(DateTime.UtcNow, parent?.ExpirationDate)?.ExpirationDays ?? maxItemExpiration;

            if (parentExpirationDays != -1)
            {
                if (maxItemExpiration == -1 || maxItemExpiration > parentExpirationDays)
                {
                    maxItemExpiration = (int)parentExpirationDays;
                }
            }

            var expirationOptions =
                    ShareExpiration.GetExpirationOptions(maxItemExpiration);

            var allowedExpires = expirationOptions.Item1.ToList();

            shareOptions.ShareExpireOptions.Clear();
            shareOptions.ShareExpireOptions.AddRange(allowedExpires);

            // The current choice survives only if it is still offered; otherwise ShareExpiration's
            // default for the new cap is used.
            var defaultExpirationDays = shareOptions.ShareExpireOptions.Any(i => i.ExpirationDays == shareOptions.ExpirationDays)
                ? shareOptions.ExpirationDays
                : expirationOptions.Item2.ExpirationDays;

            shareOptions.ExpirationDays = defaultExpirationDays;
        }

        /// <summary>
        /// Throws for a null or empty list. Several items, a single non-File item or a single
        /// connector item are shared as a bundle; only a single plain File is not.
        /// </summary>
        public bool ShouldShareAsBundle(IList<Item> itemsToShare)
        {
            if (itemsToShare == null || !itemsToShare.Any())
            {
                throw new InvalidOperationException("itemsToShare must contain at least one item");
            }

            if (itemsToShare.Count > 1)
            {
                return true;
            }

            var item = itemsToShare.First();

            if (!(item is File) || item.IsConnectorItem())
            {
                return true;
            }

            return false;
        }

        private bool CanSendItemsByStream(IList<Item> itemsToShare)
        {
            // Only one item's cached capabilities needs SendByStream for this check to pass, not
            // all of them.
            if (!itemsToShare.Select(this.capabilityService.GetCachedCapabilities).Any(i => i.ContainsKey(CapabilityName.SendByStream)))
            {
                return false;
            }

            // Connector items are allowed only when the account's EnableDLP preference is off or
            // missing.
            if (itemsToShare.Any(i => i.IsConnectorItem()))
            {
                // For DLP when sharing DLP'd files by link we don't want to allow them to LinkToLatest as this would enable deletion of files via legacy protocol
                return !this.identityService.AppUser.Account.Preferences.EnableDLP.GetValueOrDefault();
            }

            return true;
        }

        /// <summary>
        /// Joins item names into one string for the GetShareLink log messages, each followed by ",
        /// ". Example: "a.docx, b.pdf, ".
        /// </summary>
        internal static string Extensions(IList<Item> itemsToShare)
        {
            var builder = new StringBuilder();
            foreach (var item in itemsToShare)
            {
                builder.AppendFormat("{0}, ", item.Name);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns the account's SupportsGetSendLink and SupportsSharingSend results. Both must be
        /// true before the link builders update the share-access search index.
        /// </summary>
        private async Task<(bool,bool)> ShareAccessCapability()
        {
            IItemCapabilities capabilities =  await this.capabilityService.GetAccountCapabilities(true);
            return (capabilities.SupportsGetSendLink(), capabilities.SupportsSharingSend());
        }
    }
}
