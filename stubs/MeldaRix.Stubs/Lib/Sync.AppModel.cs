// Stand-in for the product's sync app model (MeldaRix.Client.Sync.AppModel), which is not in this repo.
using System;

namespace MeldaRix.Client.Sync.AppModel
{
    /// <summary>
    /// The local record of a signed-in user and the choices remembered for that user.
    /// </summary>
    public interface ILocalUser
    {
        string Id { get; set; }
        string Username { get; set; }
        Uri url { get; set; }
        string Alias { get; set; }
        string Subdomain { get; set; }
        string AppControlPlane { get; set; }
        string ApiControlPlane { get; set; }
        string UserDBGuid { get; set; }
        string OAuthTokenPath { get; set; }
        string Pin { get; set; }
        long PoisonPillInterval { get; set; }
        bool AdminCanCacheCredentials { get; set; }
        bool? AdminEnableOffilineCache { get; set; }
        bool? CanCacheCredentials { get; set; }
        bool EnableOpenExternal { get; set; }
        bool? EnableOfflineCache { get; set; }
        bool? RestrictModifiedDevices { get; set; }
        bool DisabledBySystem { get; set; }
        bool DisabledByUser { get; set; }
        bool ExcludeFromSync { get; set; }
        bool IsLocked { get; set; }
        bool IsStandalone { get; set; }
        bool PromptForPasscode { get; set; }
        DateTimeOffset? LastLogin { get; set; }
        DateTimeOffset LastTimestamp { get; set; }
        DateTimeOffset? CellularDataNotice { get; set; }
        bool CelluarDataTransferEnabled { get; set; }
        bool CellularSyncEnabled { get; set; }
        bool? Send_SendMeACopy { get; set; }
        bool? Send_NotifyMeOnDownload { get; set; }
        bool? Send_RequireRecipientLogin { get; set; }
        bool? Send_ViewOnly { get; set; }
        int? Send_Expiration { get; set; }
        int? Request_Expiration { get; set; }
        int? Send_MaxDownloads { get; set; }
        bool? Send_LinkToLatest { get; set; }
        bool? Send_EncryptEmail { get; set; }
        bool? Send_RememberEmailInformation { get; set; }
        string Send_Message { get; set; }
        string Send_Subject { get; set; }
        bool? Request_RememberEmailInformation { get; set; }
        string Request_Message { get; set; }
        string Request_Subject { get; set; }
        MeldaRix.Api.Client.Models.Account Account { get; set; }
        MeldaRix.Api.Client.Models.ShareAccessLevel? Send_ShareAccessLevel { get; set; }
        MeldaRix.Api.Client.Models.ShareAccessRight? Send_ShareAccessRight { get; set; }
        MeldaRix.Api.Client.Models.PinLockType AdminPinLockType { get; set; }
        MeldaRix.Api.Client.Models.PinLockType PinLockType { get; set; }
        MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken OAuthToken { get; set; }
    }

    /// <summary>
    /// A local user record as read from the user store.
    /// </summary>
    public class LocalUser : ILocalUser
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public Uri url { get; set; }
        public string Alias { get; set; }
        public string Subdomain { get; set; }
        public string AppControlPlane { get; set; }
        public string ApiControlPlane { get; set; }
        public string UserDBGuid { get; set; }
        public string OAuthTokenPath { get; set; }
        public string Pin { get; set; }
        public long PoisonPillInterval { get; set; }
        public bool AdminCanCacheCredentials { get; set; }
        public bool? AdminEnableOffilineCache { get; set; }
        public bool? CanCacheCredentials { get; set; }
        public bool EnableOpenExternal { get; set; }
        public bool? EnableOfflineCache { get; set; }
        public bool? RestrictModifiedDevices { get; set; }
        public bool DisabledBySystem { get; set; }
        public bool DisabledByUser { get; set; }
        public bool ExcludeFromSync { get; set; }
        public bool IsLocked { get; set; }
        public bool IsStandalone { get; set; }
        public bool PromptForPasscode { get; set; }
        public DateTimeOffset? LastLogin { get; set; }
        public DateTimeOffset LastTimestamp { get; set; }
        public DateTimeOffset? CellularDataNotice { get; set; }
        public bool CelluarDataTransferEnabled { get; set; }
        public bool CellularSyncEnabled { get; set; }
        public bool? Send_SendMeACopy { get; set; }
        public bool? Send_NotifyMeOnDownload { get; set; }
        public bool? Send_RequireRecipientLogin { get; set; }
        public bool? Send_ViewOnly { get; set; }
        public int? Send_Expiration { get; set; }
        public int? Request_Expiration { get; set; }
        public int? Send_MaxDownloads { get; set; }
        public bool? Send_LinkToLatest { get; set; }
        public bool? Send_EncryptEmail { get; set; }
        public bool? Send_RememberEmailInformation { get; set; }
        public string Send_Message { get; set; }
        public string Send_Subject { get; set; }
        public bool? Request_RememberEmailInformation { get; set; }
        public string Request_Message { get; set; }
        public string Request_Subject { get; set; }
        public MeldaRix.Api.Client.Models.Account Account { get; set; }
        public MeldaRix.Api.Client.Models.ShareAccessLevel? Send_ShareAccessLevel { get; set; }
        public MeldaRix.Api.Client.Models.ShareAccessRight? Send_ShareAccessRight { get; set; }
        public MeldaRix.Api.Client.Models.PinLockType AdminPinLockType { get; set; }
        public MeldaRix.Api.Client.Models.PinLockType PinLockType { get; set; }
        public MeldaRix.Api.Client.Security.Authentication.OAuth2.OAuthToken OAuthToken { get; set; }
        public System.Collections.Generic.List<MeldaRix.Api.Client.Models.SafeEnum<MeldaRix.Api.Client.Models.UserRole>> Roles { get; set; }
    }

    /// <summary>
    /// A local user record of an employee account.
    /// </summary>
    public class LocalAccountUser : LocalUser
    {
        public bool? CanUseFileBox { get; set; }
    }

    /// <summary>
    /// A file of the account that also has a copy on this computer.
    /// </summary>
    public class LocalFile
        : MeldaRix.Api.Client.Models.File
    {
        /// <summary>
        /// The path of the local copy, when there is one.
        /// </summary>
        public string LocalFilePath { get; set; }
    }
}
