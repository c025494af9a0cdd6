// Stand-in for the product's API SDK (MeldaRix.Api.Client.Entities), which is not in this repo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Api.Client.Enums
{
    /// <summary>The fixed names of the system folders, usable in place of an item id.</summary>
    public enum ItemAlias
    {
        Root,
        Home,
        Favorites,
        AllShared,
        Connectors,
        Box,
        Top
    }
}

namespace MeldaRix.Api.Client.Entities
{
    /// <summary>
    /// The account's index of people a share was given to, used by people search.
    /// </summary>
    public interface IShareAccessEntity
    {
        /// <summary>
        /// Adds the principals of the given access controls to the search index.
        /// </summary>
        Task UpdateSearchUsers(IEnumerable<AccessControl> accessControls);
    }

    /// <summary>
    /// Keeps the share-access search index of one API client in memory, by principal id.
    /// </summary>
    public class ShareAccessEntity : IShareAccessEntity
    {
        private readonly Dictionary<string, Principal> searchUsers =
            new Dictionary<string, Principal>(StringComparer.OrdinalIgnoreCase);

        public Task UpdateSearchUsers(IEnumerable<AccessControl> accessControls)
        {
            var principals = (accessControls ?? Enumerable.Empty<AccessControl>())
                .Select(a => a?.Principal)
                .Where(p => p != null && !string.IsNullOrEmpty(p.Id ?? p.Email));
            lock (searchUsers)
            {
                foreach (var principal in principals)
                {
                    searchUsers[principal.Id ?? principal.Email] = principal;
                }
            }

            return Task.CompletedTask;
        }
    }

    public interface IItemsEntity
    {
        Uri GetAlias(ItemAlias alias);

        Uri GetAlias(string alias);

        Uri GetEntityUriFromId(string id);

        IQuery<Item> Get(Uri url);

        IQuery<ODataFeed<Item>> GetRecents();

        IQuery<ODataFeed<Models.File>> Stream(Uri url, bool includeDeleted = false);

        IQuery<Stream> Download(Uri url, bool redirect = true);
    }

    public interface ISharesEntity
    {
        IQuery<Share> Get(Uri url);

        IQuery<Share> Create(Share share, bool notify = false, bool direct = false, bool notifyOnUpload = false, bool saveShareOptions = true);

        IQuery<Share> Update(Uri url, Share share, bool appendItemsToFeed = false, bool notify = false, bool saveShareOptions = true);

        IQuery Delete(Uri url);

        IQuery<ODataFeed<Share>> GetSharesForItemByStreamId(Uri url, bool includeExpired = false);

        IQuery<ODataFeed<ShareAccessRight>> GetAccessRights(ShareActionType shareActionType);

        IQuery<Share> CreateSend(ShareSendParams parameters);

        IQuery<Share> CreateRequest(ShareRequestParams parameters);
    }

    public interface IUsersEntity
    {
        IQuery<User> Get(string id = null);
    }

    public interface IAccessControlsEntity
    {
        Uri GetEntityUriFromId(string id);

        IQuery<AccessControl> Get(Uri url);

        IQuery<ODataFeed<AccessControl>> GetByItem(Uri url);

        /// <summary>Gives the principal the entry's rights on the folder (and, with recursive, its subfolders); an existing entry of the principal is replaced.</summary>
        IQuery<AccessControl> CreateByItem(Uri parentUrl, AccessControl accessControl, bool recursive = false, bool sendDefaultNotification = false, string message = null);

        IQuery Delete(Uri url);

        /// <summary>Tells the given people (each with an entry on the folder) that they have access to it.</summary>
        IQuery NotifyUsers(Uri url, AccessControlsNotificationParams notificationParams);
    }

    public interface IAccountsEntity
    {
        IQuery<Account> Get();

        IQuery<AccountPreferences> GetPreferences();

        IQuery<DiskSpace> GetDiskSpace();
    }

    public interface IWorkflowsEntity
    {
        IQuery<WorkflowLink> GetLink(Uri url);
    }

    public interface IEncryptedEmailsEntity
    {
        IQuery<EncryptedEmail> Create(EncryptedEmailCreateParams parameters);

        IQuery Send(Uri url, EncryptedEmailSendParams parameters);
    }

    public abstract class EntityBase
    {
        protected EntityBase(InternalMeldaRixClient client, string entity)
        {
            Client = client;
            Entity = entity;
        }

        protected InternalMeldaRixClient Client { get; }

        protected MeldaRixStore Store => Client.Store;

        protected string Entity { get; }

        public Uri GetEntityUriFromId(string id) => Store.UriFor(Entity, id);

        protected Query<T> NewQuery<T>(string action, Func<Query<T>, T> resolve, string method = "GET", Uri id = null)
            where T : class
        {
            var query = new Query<T>(Client, resolve) { Entity = Entity, Action = action, HttpMethod = method };
            if (id != null)
            {
                query.Ids.Add(new ODataParameter("id", MeldaRixStore.IdFromUri(id)));
            }

            return query;
        }

        protected static ODataFeed<T> Page<T>(IEnumerable<T> values, QueryBase query)
        {
            var list = values.ToList();
            var count = list.Count;
            IEnumerable<T> page = list;
            if (query.SkipValue.HasValue)
            {
                page = page.Skip(query.SkipValue.Value);
            }

            if (query.TopValue.HasValue)
            {
                page = page.Take(query.TopValue.Value);
            }

            return new ODataFeed<T>(page) { count = count };
        }
    }

    public class ItemsEntity : EntityBase, IItemsEntity
    {
        public ItemsEntity(InternalMeldaRixClient client)
            : base(client, "Items")
        {
        }

        public Uri GetAlias(ItemAlias alias) => alias == ItemAlias.Box ? Store.FileBox().url : GetAlias(alias.ToString().ToLowerInvariant());

        public Uri GetAlias(string alias) => Store.UriFor(Entity, alias);

        public IQuery<Item> Get(Uri url) => NewQuery<Item>(null, q => Store.GetItem(url), id: url);

        public IQuery<ODataFeed<Item>> GetRecents() => NewQuery<ODataFeed<Item>>("Recents", q => Page(Store.Recents(), q));

        public IQuery<ODataFeed<Models.File>> Stream(Uri url, bool includeDeleted = false)
        {
            return NewQuery<ODataFeed<Models.File>>("Stream", q =>
            {
                IEnumerable<Models.File> versions = Store.VersionsOf(url).OfType<Models.File>();
                if (!includeDeleted)
                {
                    versions = versions.Where(v => v.HasPendingDeletion != true);
                }

                if (q.OrderByValue != null && q.OrderByValue.StartsWith("CreationDate", StringComparison.OrdinalIgnoreCase))
                {
                    versions = q.OrderByValue.EndsWith("desc", StringComparison.OrdinalIgnoreCase)
                        ? versions.OrderByDescending(v => v.CreationDate)
                        : versions.OrderBy(v => v.CreationDate);
                }

                return Page(versions, q);
            }, id: url);
        }

        public IQuery<Stream> Download(Uri url, bool redirect = true)
            => NewQuery<Stream>("Download", q => new MemoryStream(Store.GetContent(Store.GetItem(url).Id), false), id: url);
    }

    public class SharesEntity : EntityBase, ISharesEntity
    {
        public SharesEntity(InternalMeldaRixClient client)
            : base(client, "Shares")
        {
        }

        public IQuery<Share> Get(Uri url) => NewQuery<Share>(null, q => Store.GetShare(url), id: url);

        public IQuery<Share> Create(Share share, bool notify = false, bool direct = false, bool notifyOnUpload = false, bool saveShareOptions = true)
        {
            return NewQuery<Share>(null, q =>
            {
                // A permanent link is one per set of items: a second one with other settings is refused.
                if (share.Attributes?.IsPersistentLink == true && share.Items != null)
                {
                    var ids = new HashSet<string>(share.Items.Select(i => i.StreamID ?? i.Id));
                    var existing = Store.PersistentShares().FirstOrDefault(s => s.Items != null && new HashSet<string>(s.Items.Select(i => i.StreamID ?? i.Id)).SetEquals(ids));
                    if (existing != null)
                    {
                        if (existing.ShareAccessLevel?.Value == share.ShareAccessLevel?.Value && existing.ShareAccessRight?.Id == share.ShareAccessRight?.Id)
                        {
                            return existing;
                        }

                        throw new TooManyObjectsException("These items already have a permanent share with other settings.");
                    }
                }

                return Store.AddShare(share);
            }, "POST");
        }

        public IQuery<Share> Update(Uri url, Share share, bool appendItemsToFeed = false, bool notify = false, bool saveShareOptions = true)
        {
            return NewQuery<Share>(null, q =>
            {
                var existing = Store.GetShare(url);
                if (share.Items != null)
                {
                    var items = appendItemsToFeed ? (existing.Items ?? Enumerable.Empty<Item>()).Concat(share.Items) : share.Items;
                    existing.Items = items.GroupBy(i => i.Id).Select(g => g.First()).ToList();
                }

                existing.Title = share.Title ?? existing.Title;
                existing.ExpirationDate = share.ExpirationDate ?? existing.ExpirationDate;
                existing.RequireLogin = share.RequireLogin ?? existing.RequireLogin;
                existing.RequireUserInfo = share.RequireUserInfo ?? existing.RequireUserInfo;
                existing.MaxDownloads = share.MaxDownloads ?? existing.MaxDownloads;
                existing.IsViewOnly = share.IsViewOnly ?? existing.IsViewOnly;
                existing.ShareAccessRight = share.ShareAccessRight ?? existing.ShareAccessRight;
                existing.ShareAccessLevel = share.ShareAccessLevel ?? existing.ShareAccessLevel;
                existing.Settings = share.Settings ?? existing.Settings;
                existing.UsesStreamIDs = share.UsesStreamIDs ?? existing.UsesStreamIDs;
                return existing;
            }, "PATCH", url);
        }

        public IQuery Delete(Uri url)
        {
            return NewQuery<Share>(null, q =>
            {
                var share = Store.GetShare(url);
                Store.RemoveShare(url);
                return share;
            }, "DELETE", url);
        }

        public IQuery<ODataFeed<Share>> GetSharesForItemByStreamId(Uri url, bool includeExpired = false)
            => NewQuery<ODataFeed<Share>>("Shares", q => Page(Store.SharesOf(Store.GetItem(url), includeExpired), q), id: url);

        public IQuery<ODataFeed<ShareAccessRight>> GetAccessRights(ShareActionType shareActionType)
        {
            return NewQuery<ODataFeed<ShareAccessRight>>("AccessRights", q =>
            {
                var rights = new List<ShareAccessRight>
                {
                    new ShareAccessRight { Id = "FullControl", AccessRightType = ShareAccessRightType.FullControl, DisplayText = "Download", IsEditable = false, IsViewOnly = false, IsWatermarked = false, RequiresLogin = false, RequiresStreamIds = false },
                    new ShareAccessRight { Id = "ViewOnline", AccessRightType = ShareAccessRightType.ViewOnline, DisplayText = "View only", IsEditable = false, IsViewOnly = true, IsWatermarked = false, RequiresLogin = false, RequiresStreamIds = true }
                };
                if (Store.Account.Preferences?.ViewOnlyWatermark == true)
                {
                    rights.Add(new ShareAccessRight { Id = "ViewWatermarked", AccessRightType = ShareAccessRightType.ViewWatermarked, DisplayText = "View only with watermark", IsEditable = false, IsViewOnly = true, IsWatermarked = true, RequiresLogin = shareActionType == ShareActionType.Email, RequiresStreamIds = true });
                }

                return Page(rights, q);
            });
        }

        /// <summary>The file types the online viewer shows: only these can be shared view-only.</summary>
        private static readonly HashSet<string> ViewOnlyTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff" };

        private static List<AccessControl> Recipients(IEnumerable<string> emails) => (emails ?? Enumerable.Empty<string>()).Select(e => new AccessControl { Principal = new Contact { Email = e } }).ToList();

        public IQuery<Share> CreateSend(ShareSendParams parameters)
        {
            return NewQuery<Share>("Send", q => Store.AddShare(new Share
            {
                ShareType = ShareType.Send,
                ShareSubType = ShareSubType.Email,
                Title = parameters.Subject,
                Items = (parameters.Items ?? Enumerable.Empty<string>()).Select(id => Store.FindItem(id)).Where(i => i != null).ToList()
                    .Where(i => !parameters.IsViewOnly || !(i is Models.File) || ViewOnlyTypes.Contains(Path.GetExtension(i.FileName ?? i.Name ?? string.Empty)) ? true
                        : throw new ODataException(HttpStatusCode.BadRequest, ExceptionReason.UnsupportedVosFileType, "This file type cannot be shared view-only.")).ToList(),
                AccessControlList = Recipients(parameters.Emails),
                RequireLogin = parameters.RequireLogin,
                MaxDownloads = parameters.MaxDownloads,
                IsViewOnly = parameters.IsViewOnly,
                ShareAccessRight = parameters.ShareAccessRight,
                Settings = new ShareSettings { NotifyOnDownload = parameters.NotifyOnDownload },
                UsesStreamIDs = parameters.UsesStreamIDs,
                RequireUserInfo = parameters.RequireUserInfo,
                ExpirationDate = parameters.ExpirationDays > 0 ? DateTime.UtcNow.AddDays(parameters.ExpirationDays) : (DateTime?)null
            }), "POST");
        }

        public IQuery<Share> CreateRequest(ShareRequestParams parameters)
        {
            return NewQuery<Share>("Request", q =>
            {
                var folder = Store.FindItem(parameters.FolderId) as Folder;
                if (folder == null)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, ExceptionReason.BadRequest, "A request needs a folder.");
                }

                return Store.AddShare(new Share
                {
                    ShareType = ShareType.Request,
                    Title = parameters.Subject,
                    Parent = folder,
                    AccessControlList = Recipients(parameters.Emails),
                    RequireLogin = parameters.RequireLogin,
                    ExpirationDate = parameters.ExpirationDays > 0 ? DateTime.UtcNow.AddDays(parameters.ExpirationDays) : (DateTime?)null
                });
            }, "POST");
        }
    }

    public class UsersEntity : EntityBase, IUsersEntity
    {
        public UsersEntity(InternalMeldaRixClient client)
            : base(client, "Users")
        {
        }

        public IQuery<User> Get(string id = null) => NewQuery<User>(null, q => Store.GetUser(id));
    }

    public class AccessControlsEntity : EntityBase, IAccessControlsEntity
    {
        public AccessControlsEntity(InternalMeldaRixClient client)
            : base(client, "AccessControls")
        {
        }

        // As a server's answer, the entries handed out are copies: what the caller changes on them is kept only once sent back.
        public IQuery<AccessControl> Get(Uri url) => NewQuery<AccessControl>(null, q => (AccessControl)Store.GetAccessControl(url).ShallowCopy(), id: url);

        public IQuery<ODataFeed<AccessControl>> GetByItem(Uri url) => NewQuery<ODataFeed<AccessControl>>("AccessControls", q => Page(Store.AccessControlsOf(url).Select(a => (AccessControl)a.ShallowCopy()), q), id: url);

        public IQuery<AccessControl> CreateByItem(Uri parentUrl, AccessControl accessControl, bool recursive = false, bool sendDefaultNotification = false, string message = null)
        {
            return NewQuery<AccessControl>("AccessControls", q =>
            {
                var folder = Store.GetItem(parentUrl) as Folder ?? throw new ODataException(HttpStatusCode.BadRequest, ExceptionReason.BadRequest, "Access is given to folders only.");
                IEnumerable<Folder> Tree(Folder f) => new[] { f }.Concat(recursive ? (f.Children ?? Enumerable.Empty<Item>()).OfType<Folder>().SelectMany(Tree) : Enumerable.Empty<Folder>());
                var created = Tree(folder).Select(f => Store.AddAccessControl(new AccessControl { Item = f, Principal = accessControl.Principal, CanView = accessControl.CanView, CanDownload = accessControl.CanDownload, CanUpload = accessControl.CanUpload, CanDelete = accessControl.CanDelete, CanManagePermissions = accessControl.CanManagePermissions, NotifyOnUpload = accessControl.NotifyOnUpload, NotifyOnDownload = accessControl.NotifyOnDownload, IsOwner = accessControl.IsOwner })).ToList().First();
                if (sendDefaultNotification)
                {
                    Store.AddNotice(accessControl.Principal, folder, message);
                }

                return (AccessControl)created.ShallowCopy();
            }, "POST", parentUrl);
        }

        public IQuery Delete(Uri url) => NewQuery<AccessControl>(null, q => Store.RemoveAccessControl(url), "DELETE", url);

        public IQuery NotifyUsers(Uri url, AccessControlsNotificationParams notificationParams)
        {
            return NewQuery<Item>("NotifyUsers", q =>
            {
                var folder = Store.GetItem(url);
                var entries = Store.AccessControlsOf(url).ToList();
                foreach (var id in notificationParams.UserIds ?? Enumerable.Empty<string>())
                {
                    var entry = entries.FirstOrDefault(a => string.Equals(a.Principal?.Id, id, StringComparison.OrdinalIgnoreCase) || string.Equals(a.Principal?.Email, id, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The user has no access to this folder.");
                    Store.AddNotice(entry.Principal, folder, notificationParams.CustomMessage);
                }

                return folder;
            }, "POST", url);
        }
    }

    public class AccountsEntity : EntityBase, IAccountsEntity
    {
        public AccountsEntity(InternalMeldaRixClient client)
            : base(client, "Accounts")
        {
        }

        public IQuery<Account> Get() => NewQuery<Account>(null, q => Store.Account);

        public IQuery<AccountPreferences> GetPreferences() => NewQuery<AccountPreferences>("Preferences", q => Store.Account.Preferences);

        public IQuery<DiskSpace> GetDiskSpace() => NewQuery<DiskSpace>("DiskSpace", q => Store.Account.DiskSpace);
    }

    public class WorkflowsEntity : EntityBase, IWorkflowsEntity
    {
        public WorkflowsEntity(InternalMeldaRixClient client)
            : base(client, "Workflows")
        {
        }

        public IQuery<WorkflowLink> GetLink(Uri url)
        {
            return NewQuery<WorkflowLink>("Link", q =>
            {
                var workflow = Store.GetWorkflow(url);
                return new WorkflowLink { Id = workflow.Id, Link = workflow.Link ?? workflow.GetObjectUri(true).ToString() };
            }, id: url);
        }
    }

    public class EncryptedEmailsEntity : EntityBase, IEncryptedEmailsEntity
    {
        public EncryptedEmailsEntity(InternalMeldaRixClient client)
            : base(client, "EncryptedEmails")
        {
        }

        public IQuery<EncryptedEmail> Create(EncryptedEmailCreateParams parameters)
        {
            return NewQuery<EncryptedEmail>(null, q => Store.AddEncryptedEmail(new EncryptedEmail
            {
                Subject = parameters.Subject,
                Message = parameters.Message,
                To = (parameters.ToRecipients?.Select(r => r.Email) ?? parameters.To ?? Enumerable.Empty<string>()).ToList()
            }), "POST");
        }

        public IQuery Send(Uri url, EncryptedEmailSendParams parameters)
        {
            return NewQuery<EncryptedEmail>("Send", q =>
            {
                var email = Store.GetEncryptedEmail(url);
                email.Breadcrumb = parameters.Breadcrumb;
                email.IsSent = true;
                return email;
            }, "POST", url);
        }
    }
}
