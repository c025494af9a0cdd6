// Stand-in for the product's API SDK (MeldaRix.Api.Client.Models), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldaRix.Api.Client.Models
{
    /// <summary>
    /// An enum value as the API sends it: the raw text is kept, and Enum holds the parsed value
    /// when the text names one.
    /// </summary>
    public class SafeEnum<TEnum>
        where TEnum : struct
    {
        public SafeEnum()
        {
        }

        public SafeEnum(TEnum value)
        {
            Value = value.ToString();
        }

        public string Value { get; set; }

        public TEnum? Enum
        {
            get
            {
                if (Value != null && System.Enum.TryParse(Value, true, out TEnum parsed))
                {
                    return parsed;
                }

                return null;
            }
            set
            {
                Value = value?.ToString();
            }
        }

        public static SafeEnum<TEnum> Create(TEnum value) => new SafeEnum<TEnum>(value);

        public static implicit operator SafeEnum<TEnum>(TEnum value) => new SafeEnum<TEnum>(value);

        public static implicit operator TEnum(SafeEnum<TEnum> value) => value?.Enum ?? default(TEnum);

        public static implicit operator TEnum?(SafeEnum<TEnum> value) => value?.Enum;

        public override string ToString() => Value;

        public override bool Equals(object obj)
        {
            if (obj is SafeEnum<TEnum> other)
            {
                return string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
            }

            if (obj is TEnum e)
            {
                return Enum.HasValue && Enum.Value.Equals(e);
            }

            return false;
        }

        public override int GetHashCode() => (Value ?? string.Empty).ToLowerInvariant().GetHashCode();
    }

    public abstract class ODataObject
    {
        public string Id { get; set; }

        public Uri url { get; set; }

        private string type;

        public string __type
        {
            get => type ?? "MeldaRix.Api.Client.Models." + GetType().Name;
            set => type = value;
        }

        public string MetadataUrl { get; set; }

        public IDictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// The address of this object: its url, or one built from its id.
        /// </summary>
        public void AddProperty(string key, object value)
        {
            Properties[key] = value;
        }

        public bool TryGetProperty<T>(string key, out T value)
        {
            if (Properties.TryGetValue(key, out var stored) && stored is T typed)
            {
                value = typed;
                return true;
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// The address of this object. An object read without its url gets one built from its id
        /// when autoGenerateOdataId is set.
        /// </summary>
        public Uri GetObjectUri(bool autoGenerateOdataId = false)
        {
            if (url != null)
            {
                return url;
            }

            return autoGenerateOdataId && Id != null ? new Uri($"https://meldarix.local/sf/v3/{EntityName}({Id})") : null;
        }

        protected virtual string EntityName => "Items";

        public ODataObject ShallowCopy() => (ODataObject)MemberwiseClone();
    }

    /// <summary>
    /// The HTTP side of an API error answer.
    /// </summary>
    public class ODataHttpResponse
    {
        public int HttpStatusCode { get; set; }

        public string ReasonPhrase { get; set; }
    }

    public class ODataFeed<T> : ODataObject
    {
        public ODataFeed()
        {
        }

        public ODataFeed(IEnumerable<T> feed)
        {
            Feed = feed?.ToList() ?? new List<T>();
            count = Feed.Count();
        }

        public IEnumerable<T> Feed { get; set; } = new List<T>();

        public int count { get; set; }

        public string nextLink { get; set; }
    }

    public class ItemInfo : ODataObject
    {
        public bool? HasVroot { get; set; }

        public bool? IsSystemRoot { get; set; }

        public bool? IsAccountRoot { get; set; }

        public bool? IsVRoot { get; set; }

        public bool? IsMyFolders { get; set; }

        public bool? IsAHomeFolder { get; set; }

        public bool? IsMyHomeFolder { get; set; }

        public bool? IsAStartFolder { get; set; }

        public bool? IsSharedFolder { get; set; }

        public bool? IsPassthrough { get; set; }

        public bool? CanAddFolder { get; set; }

        public bool? CanAddNode { get; set; }

        public bool? CanView { get; set; }

        public bool? CanDownload { get; set; }

        public bool? CanUpload { get; set; }

        public bool? CanSend { get; set; }

        public bool? CanDeleteCurrentItem { get; set; }

        public bool? CanDeleteChildItems { get; set; }

        public bool? CanManagePermissions { get; set; }

        public bool? CanEditFolderOpts { get; set; }

        public bool? CanCreateOfficeDocuments { get; set; }

        public bool? CanShare { get; set; }

        public bool? CanEdit { get; set; }
    }

    public enum ZoneType
    {
        ObrotroManaged,
        StorageZone,
        NetworkShare,
        External,
        Private,
        Public
    }

    public class Zone : ODataObject
    {
        public string Name { get; set; }

        public SafeEnum<ZoneType> ZoneType { get; set; }

        protected override string EntityName => "Zones";
    }

    public class Redirection : ODataObject
    {
        public string Root { get; set; }

        public Uri Uri { get; set; }

        public Uri FolderTypeID { get; set; }

        public bool? Available { get; set; }

        public Zone Zone { get; set; }
    }

    public class Item : ODataObject
    {
        public string Name { get; set; }

        public string FileName { get; set; }

        public string Description { get; set; }

        public string Hash { get; set; }

        public string StreamID { get; set; }

        public string Path { get; set; }

        public string SemanticPath { get; set; }

        public int? ExpirationDays { get; set; }

        public string ParentPath { get; set; }

        public DateTime? CreationDate { get; set; }

        public DateTime? ClientCreatedDate { get; set; }

        public DateTime? ClientModifiedDate { get; set; }

        public DateTime? ProgenyEditDate { get; set; }

        public DateTime? LastWriteDate { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public long? FileSizeBytes { get; set; }

        public int? FileSizeInKB { get; set; }

        public string CreatorNameShort { get; set; }

        public string CreatorFirstName { get; set; }

        public string CreatorLastName { get; set; }

        public bool? IsHidden { get; set; }

        public bool? HasPendingDeletion { get; set; }

        /// <summary>The item's entry in the user's favorites; null when it is not a favorite.</summary>
        public Favorite Favorite { get; set; }

        public bool? Virtual { get; set; }

        public User Creator { get; set; }

        public User Owner { get; set; }

        public Item Parent { get; set; }

        public Zone Zone { get; set; }

        public ItemInfo Info { get; set; }

        public IEnumerable<Metadata> Metadata { get; set; }
    }

    public class Folder : Item
    {
        public string id => Id;

        public int? FileCount { get; set; }

        public IEnumerable<Item> Children { get; set; }

        public bool? HasRemoteChildren { get; set; }

        public Redirection Redirection { get; set; }
    }

    public class File : Item
    {
        public bool? HasPreview { get; set; }

        public int? Version { get; set; }

        public User LockedBy { get; set; }

        public FileLock FileLockInfo { get; set; }

        public bool? HasPendingAsyncOp { get; set; }

        public SafeEnum<FileVirusStatus> VirusStatus { get; set; }

        public ESignatureDocument ESignatureDocument { get; set; }
    }

    public enum FileVirusStatus
    {
        None,
        Clean,
        Infected,
        NotScanned,
        Pending,
        VirusWarning
    }

    public class ESignatureDocument : ODataObject
    {
        public string Status { get; set; }
    }

    public class Link : Item
    {
        public Uri Uri { get; set; }
    }

    public class Note : Item
    {
    }

    /// <summary>A folder that stands for another location; Link is the address it points to.</summary>
    public class SymbolicLink : Folder
    {
        public Uri Link { get; set; }
    }

    /// <summary>An entry in the user's favorites.</summary>
    public class Favorite : ODataObject
    {
        public Item Item { get; set; }

        protected override string EntityName => "Favorites";
    }

    public class Metadata : ODataObject
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public bool? IsPublic { get; set; }
    }

    public class FileLock : ODataObject
    {
        public DateTime? LockedAt { get; set; }

        public User LockedBy { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public int? ExpirationTimeInMinutes { get; set; }

        public Principal Owner { get; set; }
    }

    public class Principal : ODataObject
    {
        public string Name { get; set; }

        public string Email { get; set; }

        public string Username { get; set; }

        public string Domain { get; set; }

        protected override string EntityName => "Principals";
    }

    public class User : Principal
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string FullName { get; set; }

        public string Company { get; set; }

        public bool? IsEmployee { get; set; }

        public bool? IsAdministrator { get; set; }

        public bool? IsConfirmed { get; set; }

        public string FullNameShort { get; set; }

        public List<SafeEnum<UserRole>> Roles { get; set; }

        public Account Account { get; set; }

        protected override string EntityName => "Users";

        public override string ToString() => FullName ?? Name ?? Email ?? Id;
    }

    public enum UserRole
    {
        Employee,
        Client,
        Administrator,
        Super,
        CanUseFileBox
    }

    public class AccountUser : User
    {
    }

    public class Group : Principal
    {
        public IEnumerable<Contact> Contacts { get; set; }
    }

    public class Contact : Principal
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Company { get; set; }

        public bool? IsConfirmed { get; set; }

        public int? Count { get; set; }

        /// <summary>The kind of contact: a person, a group or a distribution group.</summary>
        public string Type { get; set; }

        /// <summary>Marks the contact as a distribution group; read it with <see cref="ItemModelExtensions.IsDistributionGroup"/>.</summary>
        internal bool? IsDistributionGroup
        {
            get => ItemModelExtensions.IsDistributionGroup(this);
            set => Type = value == true ? ItemModelExtensions.DistributionGroupType : (ItemModelExtensions.IsDistributionGroup(this) ? null : Type);
        }
    }

    public class AccessControl : ODataObject
    {
        public Item Item { get; set; }

        public Principal Principal { get; set; }

        public bool? CanUpload { get; set; }

        public bool? CanDownload { get; set; }

        public bool? CanView { get; set; }

        public bool? CanDelete { get; set; }

        public bool? CanManagePermissions { get; set; }

        public bool? NotifyOnUpload { get; set; }

        public bool? NotifyOnDownload { get; set; }

        public bool? IsOwner { get; set; }

        protected override string EntityName => "AccessControls";
    }

    public class AccountPreferences : ODataObject
    {
        public bool? EnableFileLocking { get; set; }

        public bool? EnableViewOnly { get; set; }

        public bool? ViewOnlyWatermark { get; set; }

        public bool? EnableDocumentApprovalWorkflow { get; set; }

        public bool? EnableObrotroFilesBetaFeatures { get; set; }

        public int? ExpirationDays { get; set; }

        public bool? IsArchiveAccount { get; set; }

        public bool? IsFINRA { get; set; }

        public int? ShareIDMaxExpirationDays { get; set; }

        public int? RequestIDMaxExpirationDays { get; set; }

        public bool? RequireLoginOnDownload { get; set; }

        public bool? RequireLoginOnUpload { get; set; }

        public bool? EnableDLP { get; set; }

        public bool? EnableEncryptedEmailForOutlookPlugin { get; set; }

        public bool? RequireCompanyNameWithUserInfo { get; set; }

        public SharePreferences SharePreferences { get; set; }
    }

    public class SharePreferences : ODataObject
    {
        public ShareAccessLevel? DefaultRequestLinkAccessLevel { get; set; }

        public ShareAccessLevel? DefaultShareLinkAccessLevel { get; set; }

        /// <summary>The access levels the account allows on links for sent items.</summary>
        public SafeEnum<ShareAccessLevels> SendShareLinkShareAccessLevels { get; set; } = new SafeEnum<ShareAccessLevels>();

        /// <summary>The access levels the account allows on links for requests.</summary>
        public SafeEnum<ShareAccessLevels> RequestShareLinkShareAccessLevels { get; set; } = new SafeEnum<ShareAccessLevels>();
    }

    public class MobileSecuritySettings : ODataObject
    {
        public bool? PinLockEnabled { get; set; }

        public SafeEnum<PinLockType> PinLockType { get; set; }

        public int? PinLockTimeoutMinutes { get; set; }

        public bool? EnableAutoLogin { get; set; }

        public bool? EnableOfflineCache { get; set; }

        public bool? EnableOpenExternal { get; set; }

        public bool? RestrictModifiedDevices { get; set; }

        public int? PoisonPillInterval { get; set; }
    }

    public enum PinLockType
    {
        NoPinLock,
        Simple,
        Complex,
        Windows
    }

    public class DiskSpace : ODataObject
    {
        public long? Max { get; set; }

        public long? Used { get; set; }

        public long? Free { get; set; }

        public bool? EnforceStorageUsage { get; set; }
    }

    public class Account : ODataObject
    {
        public string CompanyName { get; set; }

        public string Subdomain { get; set; }

        public AccountPreferences Preferences { get; set; }

        public MobileSecuritySettings MobileSecuritySettings { get; set; }

        public DiskSpace DiskSpace { get; set; }

        public bool? IsFreeTrial { get; set; }

        public string PlanTrack { get; set; }

        public List<ToolInformation> ToolInformation { get; set; } = new List<ToolInformation>();

        protected override string EntityName => "Accounts";
    }

    public class ToolInformation : ODataObject
    {
        public string ToolName { get; set; }

        public string Version { get; set; }
    }

    public enum ShareSubType
    {
        Link,
        Email
    }

    public class ShareSettings : ODataObject
    {
        public bool? NotifyOnUse { get; set; }

        public bool? NotifyOnUpload { get; set; }

        public bool? NotifyOnDownload { get; set; }

        public bool? NotifyOnComment { get; set; }
    }

    public class ShareAttributes : ODataObject
    {
        public bool? IsPersistentLink { get; set; }
    }

    public enum ShareType
    {
        Send,
        Request
    }

    public class Share : ODataObject
    {
        public string Title { get; set; }

        public SafeEnum<ShareType> ShareType { get; set; }

        public IEnumerable<Item> Items { get; set; }

        public Uri Uri { get; set; }

        public DateTime? CreationDate { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public bool? RequireLogin { get; set; }

        public bool? RequireUserInfo { get; set; }

        public int? MaxDownloads { get; set; }

        public int? TotalDownloads { get; set; }

        public bool? IsViewOnly { get; set; }

        public Folder Parent { get; set; }

        public User Creator { get; set; }

        public SafeEnum<ShareSubType> ShareSubType { get; set; }

        public SafeEnum<ShareAccessLevel> ShareAccessLevel { get; set; }

        public ShareAccessRight ShareAccessRight { get; set; }

        public ShareSettings Settings { get; set; }

        public ShareAttributes Attributes { get; set; }

        public bool? UsesStreamIDs { get; set; }

        public bool? ViewOnly { get; set; }

        public bool? EmailRecipient { get; set; }

        public string PersistentLinkTargetID { get; set; }

        public DateTimeOffset? PersistentLinkTargetCreationDate { get; set; }

        public List<AccessControl> AccessControlList { get; set; }

        protected override string EntityName => "Shares";
    }

    public enum ExceptionReason
    {
        Unknown,
        NotFound,
        NotAllowed,
        NotAuthorized,
        Forbidden,
        BadRequest,
        Conflict,
        InternalServerError,
        UnsupportedVosFileType,
        UnsupportedVosWithImgFileType,
        FileUploadConflict
    }

    public enum UploadMethod
    {
        Standard,
        Streamed,
        Threaded,
        CloudNativeStandard,
        CloudNativeMultiPart
    }

    public class UploadSpecification : ODataObject
    {
        public SafeEnum<UploadMethod> Method { get; set; }

        public Uri PrepareUri { get; set; }

        public Uri ChunkUri { get; set; }

        public Uri FinishUri { get; set; }

        public bool IsResume { get; set; }

        public long ResumeOffset { get; set; }
    }

    public enum ShareActionType
    {
        Email,
        Link
    }

    public enum ShareAccessLevel
    {
        Anonymous,
        RequireUserInfo,
        RequireLoginEmployeesAndClients,
        RequireLoginEmployeesOnly,
        Download,
        Preview
    }

    [Flags]
    public enum ShareAccessLevels
    {
        None = 0,
        Anonymous = 1,
        RequireUserInfo = 2,
        RequireLoginEmployeesAndClients = 4,
        RequireLoginEmployeesOnly = 8
    }

    public enum ShareAccessRightType
    {
        FullControl,
        DownloadWatermarked,
        ViewOnline,
        ViewWatermarked,
        EditOnline
    }

    public class ShareAccessRight : ODataObject
    {
        public SafeEnum<ShareAccessRightType> AccessRightType { get; set; }

        public string DisplayText { get; set; }

        public bool? IsEditable { get; set; }

        public bool? IsViewOnly { get; set; }

        public bool? IsWatermarked { get; set; }

        public bool? RequiresLogin { get; set; }

        public bool? RequiresStreamIds { get; set; }
    }

    public class ShareSendParams
    {
        public IEnumerable<string> Items { get; set; }

        public IEnumerable<string> Emails { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public bool CcSender { get; set; }

        public bool NotifyOnDownload { get; set; }

        public bool RequireLogin { get; set; }

        public int MaxDownloads { get; set; } = -1;

        public int ExpirationDays { get; set; } = -1;

        public bool IsViewOnly { get; set; }

        public bool RequireUserInfo { get; set; }

        public bool SendAnon { get; set; }

        public bool UsesStreamIDs { get; set; }

        public ShareAccessRight ShareAccessRight { get; set; }
    }

    public class ShareRequestParams
    {
        /// <summary>The id of the folder the files are requested into.</summary>
        public string FolderId { get; set; }

        public IEnumerable<string> Emails { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public bool CcSender { get; set; }

        public bool NotifyOnUpload { get; set; }

        public bool RequireLogin { get; set; }

        public int ExpirationDays { get; set; } = -1;
    }

    public class EncryptedEmail : ODataObject
    {
        public string Subject { get; set; }

        public string Message { get; set; }

        public IEnumerable<string> To { get; set; }

        public string Breadcrumb { get; set; }

        public bool IsSent { get; set; }

        protected override string EntityName => "EncryptedEmails";
    }

    public class EncryptedEmailCreateParams
    {
        public string Subject { get; set; }

        public string Message { get; set; }

        public IEnumerable<string> To { get; set; }

        public bool? NotifyOnUse { get; set; }

        public int? ExpirationDays { get; set; }

        public bool SendSeparateActivation { get; set; }

        public bool? RequireLogin { get; set; }

        public bool? RequireUserInfo { get; set; }

        public IEnumerable<Principal> ToRecipients { get; set; }
    }

    public class EncryptedEmailSendParams
    {
        public Item Message { get; set; }

        public IEnumerable<Item> Attachments { get; set; }

        public string Breadcrumb { get; set; }
    }

    /// <summary>Whom to tell that they have access to a folder, and the text to add to the default notice.</summary>
    public class AccessControlsNotificationParams
    {
        public IEnumerable<string> UserIds { get; set; }

        public string CustomMessage { get; set; }
    }

    public enum WorkflowType
    {
        Approval,
        Feedback,
        RequestList
    }

    public class Workflow : ODataObject
    {
        public string Name { get; set; }

        public SafeEnum<WorkflowType> WorkflowType { get; set; }

        public IEnumerable<WorkflowParticipant> Participants { get; set; }

        public WorkflowStatus Status { get; set; }

        public string Link { get; set; }

        public DateTime? DueDate { get; set; }

        public string Message { get; set; }

        public bool? RestartOnNewVersion { get; set; }

        /// <summary>When the workflow's state last changed.</summary>
        public DateTime? LastStatusUpdate { get; set; }

        protected override string EntityName => "Workflows";
    }

    public enum WorkflowStatus
    {
        InProgress,
        RequestedChange,
        Completed,
        Rejected,
        Cancelled
    }

    public enum WorkflowRole
    {
        Active,
        Passive
    }

    /// <summary>A person taking part in a workflow, with the role and the state of their answer.</summary>
    public class WorkflowParticipant : ODataObject
    {
        public Principal Principal { get; set; }

        public WorkflowRole Role { get; set; }

        public WorkflowStatus Status { get; set; }
    }

    public class WorkflowLink : ODataObject
    {
        public string Link { get; set; }
    }
}

namespace MeldaRix.Api.Client.Models
{
    public enum CapabilityName
    {
        SendByStream,
        RequestByStream,
        SharingEnabled
    }

    public class Capability
    {
        public CapabilityName Name { get; set; }
    }
}

namespace MeldaRix.Api.Client.Models
{
    /// <summary>
    /// What an item is, read from its id, address, name and lock: the system folders are known by
    /// their alias ids (top, favorites, box, connectors), connector items by their provider.
    /// </summary>
    public static class ItemModelExtensions
    {
        private static readonly string[] EditOnlineExtensions = { ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".odt", ".ods", ".odp", ".txt", ".rtf", ".csv" };

        private static readonly string[] ViewOnlyExtensions = { ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".odt", ".ods", ".odp", ".pdf", ".txt", ".rtf", ".csv", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };

        private static readonly string[] GoogleNativeExtensions = { ".gdoc", ".gsheet", ".gslides", ".gdraw", ".gform", ".gtable", ".gmap", ".gsite", ".gjam" };

        internal const string DistributionGroupType = "DistributionGroup";

        public static bool IsTop(this Item item) => HasAliasId(item, "top");

        /// <summary>Whether the contact is a mail distribution group rather than a person or a group of the account.</summary>
        public static bool IsDistributionGroup(this Contact contact)
        {
            return contact != null && string.Equals(contact.Type, DistributionGroupType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the user holds the account's super-user role.</summary>
        public static bool IsSuperUser(this User user)
        {
            return user?.Roles != null && user.Roles.Any(r => r != null && r.ToString() == nameof(UserRole.Super));
        }

        public static bool IsFavorites(this Item item) => HasAliasId(item, "favorites");

        public static bool IsFileBox(this Item item) => HasAliasId(item, "box");

        public static bool IsConnectorRoot(this Item item) => HasAliasId(item, "connectors");

        /// <summary>A folder directly under the connectors root: one connector's group of locations.</summary>
        public static bool IsConnectorGroup(this Item item) => item is Folder && item.Parent.IsConnectorRoot();

        public static bool IsPersonalFolder(this Item item)
        {
            return item is Folder && (item.Info?.IsMyFolders == true || item.Info?.IsMyHomeFolder == true || HasAliasId(item, "home"));
        }

        /// <summary>Whether the item lives in a connector rather than the account's own storage.</summary>
        public static bool IsConnectorItem(this Item item)
        {
            return item != null && !item.IsMeldaRixProvider();
        }

        public static bool IsMeldaRixProvider(this Item item)
        {
            return item != null && global::MeldaRix.Api.Client.Extensions.ItemExtensions.GetProvider(item) == "sf";
        }

        public static bool IsGoogleNativeFileToConvertFileName(this Item item)
        {
            return HasExtension(item, GoogleNativeExtensions);
        }

        public static bool IsEditOnlineEnable(this Item item)
        {
            return item is File && HasExtension(item, EditOnlineExtensions);
        }

        public static bool IsViewOnlyEnable(this Item item)
        {
            return item is File && HasExtension(item, ViewOnlyExtensions);
        }

        public static bool IsCheckedOut(this File file)
        {
            return file != null && (file.LockedBy != null || file.FileLockInfo != null);
        }

        /// <summary>The id of the user holding the file's lock; null when it is not locked.</summary>
        public static string GetLockOwnerId(this File file)
        {
            return file?.FileLockInfo?.Owner?.Id ?? file?.FileLockInfo?.LockedBy?.Id ?? file?.LockedBy?.Id;
        }

        /// <summary>When the item was created on the user's machine, or on the server when that is unknown.</summary>
        public static DateTimeOffset LocalCreatedDate(this Item item)
        {
            var created = item?.ClientCreatedDate ?? item?.CreationDate ?? DateTime.MinValue;
            if (created.Kind == DateTimeKind.Unspecified)
            {
                created = DateTime.SpecifyKind(created, DateTimeKind.Utc);
            }

            return created == DateTime.MinValue ? DateTimeOffset.MinValue : new DateTimeOffset(created.ToUniversalTime());
        }

        private static bool HasAliasId(Item item, string alias)
        {
            if (item == null)
            {
                return false;
            }

            var id = item.Id ?? (item.url == null ? null : global::MeldaRix.Api.Client.MeldaRixStore.IdFromUri(item.url));
            return string.Equals(id, alias, StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasExtension(Item item, string[] extensions)
        {
            var name = item?.FileName ?? item?.Name;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            var extension = System.IO.Path.GetExtension(name);
            return extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
        }
    }
}
