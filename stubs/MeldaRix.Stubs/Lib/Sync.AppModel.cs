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
        long? PoisonPillInterval { get; set; }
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
