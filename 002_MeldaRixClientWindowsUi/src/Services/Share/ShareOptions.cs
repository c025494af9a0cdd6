/*
 * Mutable set of share settings implementing IShareProperties. Most settings are nullable, so a
 * value can be left unset, while EffectiveLinkToLatest and EffectiveMaxDownloads are plain values.
 * Default builds a fresh instance on every access. It presets the flags, download limit,
 * link-to-latest and access level from the constants. It leaves expiration, access right, subtype,
 * account preferences and stream support at their unset or default values. The two option lists
 * are created empty in the constructor, so they are never null but can be filled by callers.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Services.Share
{
    public class ShareOptions : IShareProperties
    {
        private const bool DefaultSendMeACopy = false;
        private const bool DefaultNotifyMe = false;
        private const bool DefaultRequireRecipientLogin = false;
        /// <summary>
        /// Default assigns this same value to both MaxDownloads and EffectiveMaxDownloads.
        /// </summary>
        private const int DefaultMaxDownloads = -1;
        private const bool DefaultLinkToLatest = true;
        private const bool DefaultEncryptEmail = false;
        /// <summary>
        /// Qualified with its namespace so the name resolves to the enum type rather than the
        /// ShareAccessLevel property declared in this class.
        /// </summary>
        private const ShareAccessLevel DefaultShareAccessLevel = Api.Client.Models.ShareAccessLevel.RequireLoginEmployeesAndClients;

        public bool? RequireRecipientLogin { get; set; }
        public bool? SendMeACopy { get; set; }
        public bool? EncryptEmail { get; set; }
        public bool? NotifyMeOnDownload { get; set; }
        public int? MaxDownloads { get; set; }
        public bool? LinkToLatest { get; set; }
        public int? ExpirationDays { get; set; }
        public bool EffectiveLinkToLatest { get; set; }
        public int EffectiveMaxDownloads { get; set; }
        public ShareAccessRight ShareAccessRight { get; set; }
        public ShareAccessLevel? ShareAccessLevel { get; set; }
        public AccountPreferences UserAccountPreferences { get; set; }
        /// <summary>
        /// Getter-only, so callers fill the list created in the constructor but cannot replace it.
        /// </summary>
        public List<ShareExpiration> ShareExpireOptions { get; }
        public List<ShareAccessRight> ShareAccessRights { get; }
        public bool SupportsSendByStream { get; set; }
        public ShareSubType? ShareSubType { get; set; }


        public ShareOptions()
        {
            ShareExpireOptions = new List<ShareExpiration>();
            ShareAccessRights = new List<ShareAccessRight>();
        }

        /// <summary>
        /// An expression-bodied property, so each read returns a new object, and changing one
        /// instance never affects later Default values.
        /// </summary>
        public static ShareOptions Default => new()
        {
            NotifyMeOnDownload = DefaultNotifyMe,
            RequireRecipientLogin = DefaultRequireRecipientLogin,
            SendMeACopy = DefaultSendMeACopy,
            MaxDownloads = DefaultMaxDownloads,
            EffectiveMaxDownloads = DefaultMaxDownloads,
            LinkToLatest = DefaultLinkToLatest,
            EffectiveLinkToLatest = DefaultLinkToLatest,
            EncryptEmail = DefaultEncryptEmail,
            ShareAccessLevel = DefaultShareAccessLevel,
        };
    }
}
