/*
 * Declares the contract the UI uses to read, save and adjust share options and to create, update,
 * list and expire shares built on the API client's Share model. Option lookups take a
 * ShareActionType and an optional flag to use cached access rights. Create and update calls take
 * the parent Folder, the items, the options and a SendType, and return the resulting Share paired
 * with a ShareResult in one tuple.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.Services.Share
{
    public interface IItemShareService
    {
        /// <summary>
        /// useAccessRightCache defaults to false, so callers must opt in to cached access rights.
        /// </summary>
        Task<ShareOptions> GetCurrentOptions(ShareActionType shareActionType, bool useAccessRightCache = false);

        Task<ShareOptions> GetCurrentOptionsForRequest(ShareActionType shareActionType, bool useAccessRightCache = false);

        /// <summary>
        /// The two flags choose whether expiration options are saved and whether these options
        /// belong to a request rather than a share.
        /// </summary>
        Task SaveOptions(ShareOptions shareOptions, bool saveExpirationOptions, bool isRequest);

        /// <summary>
        /// Returns nothing, and isPersistent defaults to false.
        /// </summary>
        void OverrideShareOptionsIfNeeded(
            ShareOptions shareOptions,
            Folder parent,
            IList<Item> itemsToShare,
            SendType sendType,
            ShareActionType shareActionType,
            bool isPersistent = false);
              
        bool ShouldSaveExpirationOptions(Folder parent, IList<Item> itemsToShare, SendType sendType);

        /// <summary>
        /// isPersistentLink is a nullable bool that defaults to null, which gives callers a third
        /// state besides true and false.
        /// </summary>
        Task<(Api.Client.Models.Share Share, ShareResult Result)> CreateShare(
            Folder parent,
            IList<Item> itemsToShare,
            ShareOptions shareOptions,
            SendType sendType,
            bool? isPersistentLink = null);

        /// <summary>
        /// appendItemsToFeed is also a nullable bool that defaults to null.
        /// </summary>
        Task<(Api.Client.Models.Share Share, ShareResult Result)> UpdateShare(
            Api.Client.Models.Share share,
            Folder parent,
            IList<Item> itemsToShare,
            ShareOptions shareOptions,
            SendType sendType,
            bool? appendItemsToFeed = null);

        /// <summary>
        /// Unlike CreateShare and UpdateShare, request calls take no item list.
        /// </summary>
        Task<(Api.Client.Models.Share Share, ShareResult Result)> CreateRequest(
            Folder parent,
            ShareOptions shareOptions,
            SendType sendType);

        Task<(Api.Client.Models.Share Share, ShareResult Result)> UpdateRequest(
            Api.Client.Models.Share share,
            Folder parent,
            ShareOptions shareOptions,
            SendType sendType);

        /// <summary>
        /// Returns the shares as a list together with a single ShareResult, and includeExpired
        /// controls whether expired shares are included.
        /// </summary>
        Task<(IList<Api.Client.Models.Share> Shares, ShareResult Result)> GetSharesForItemByStreamId(Item item, bool includeExpired);

        Task<ShareOptions> GetOptionsFromShare(Api.Client.Models.Share share);

        /// <summary>
        /// isRetry defaults to false.
        /// </summary>
        Task<(Api.Client.Models.Share Share, ShareResult Result)> UpdatePermamentShare(
            Api.Client.Models.Share share,
            Folder parent,
            ShareOptions shareOptions,
            bool isRetry = false);

        /// <summary>
        /// Returns only a ShareResult, with no Share.
        /// </summary>
        Task<ShareResult> ExpireShare(Api.Client.Models.Share share);

        bool CheckIfEncryptedEmailVisible();
        bool IsSupportedForEdit(IList<Item> itemsToShare);

        bool IsSupportedForView(IList<Item> itemsToShare);

        void UpdateOptionsFromShare(Api.Client.Models.Share share, ShareOptions options);

        void UpdateExpirationOptions(ShareOptions shareOptions, Folder parent, IList<Item> itemsToShare, SendType sendType);

        bool ShouldShareAsBundle(IList<Item> itemsToShare);

        /// <summary>
        /// The request flag selects access levels for a request rather than for a share.
        /// </summary>
        List<ShareAccessLevel> GetAccessLevelsByAccount(
            bool requireRecipientLogin,
            IList<Item> itemsToShare,
            Folder parent,
            AccountPreferences accountPreferences,
            bool request);
    }
}
