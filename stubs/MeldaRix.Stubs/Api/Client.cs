// Stand-in for the product's API SDK (MeldaRix.Api.Client), which is not in this repo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Credentials;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Api.Client.Requests.Executors;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Api.Client.Transfers.Uploaders;

namespace MeldaRix.Api.Client
{
    public class ClientCapability
    {
        public ClientCapability(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;

        public override bool Equals(object obj) => obj is ClientCapability other && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => (Name ?? string.Empty).ToLowerInvariant().GetHashCode();
    }

    /// <summary>
    /// Settings of an API client: its logger, headers, capabilities and timeout.
    /// </summary>
    public class Configuration
    {
        public ILogger Logger { get; set; } = new DefaultLoggingProvider();

        public IDictionary<string, IEnumerable<ClientCapability>> ClientCapabilities { get; set; }

        public IDictionary<string, string> DefaultHeaders { get; set; } = new Dictionary<string, string>();

        public IWebProxy ProxyConfiguration { get; set; }

        public int HttpTimeout { get; set; } = 100000;

        public string ToolName { get; set; } = "MeldaRix.Api.Client";

        public string ToolVersion { get; set; } = "1.0";

        public string UserAgent { get; set; } = "MeldaRix.Api.Client/1.0";

        public static Configuration Default() => new Configuration();
    }

    public interface IMeldaRixClient
    {
        Uri BaseUri { get; set; }

        Configuration Configuration { get; set; }

        IItemsEntity Items { get; }

        ISharesEntity Shares { get; }

        IUsersEntity Users { get; }

        IAccessControlsEntity AccessControls { get; }

        IAccountsEntity Accounts { get; }

        IWorkflowsEntity Workflows { get; }

        IEncryptedEmailsEntity EncryptedEmails { get; }

        void SetConfiguration(Configuration configuration);

        Task ExecuteAsync(IQuery query, CancellationToken token = default(CancellationToken));

        Task<T> ExecuteAsync<T>(IQuery<T> query, CancellationToken token = default(CancellationToken))
            where T : class;

        void AddCredentials(Uri uri, string authenticationType, NetworkCredential credential);

        NetworkCredential GetCredential(Uri uri, string authenticationType);

        void ClearCredentialsAndCookies();

        string GetProvider(Uri uri);

        FileUploader GetFileUploader(UploadSpecificationRequest uploadSpecificationRequest, Stream stream, FileUploaderConfig config = null);

        void RegisterRequestExecutor(IRequestExecutor requestExecutor);

        void RegisterType<TNew, TReplace>()
            where TReplace : ODataObject;
    }

    public interface IInternalMeldaRixClient : IMeldaRixClient
    {
        Task<T> ExecuteAsync<T>(Func<T> call, CancellationToken token = default(CancellationToken));
    }

    /// <summary>
    /// The API client. It keeps its items, shares, users, access controls and account in an
    /// in-memory store that its queries read and change; it opens no connection. A query is answered on the
    /// thread pool, off the caller's thread as a network call is; an answer that is already there when the caller
    /// awaits it goes on within the caller's step.
    /// </summary>
    public class InternalMeldaRixClient : IInternalMeldaRixClient
    {
        private readonly Dictionary<string, NetworkCredential> credentials = new Dictionary<string, NetworkCredential>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, Type> registeredTypes = new Dictionary<Type, Type>();
        private IRequestExecutor requestExecutor;

        public InternalMeldaRixClient(string baseUri, Configuration configuration = null)
        {
            BaseUri = new Uri(baseUri.EndsWith("/") ? baseUri : baseUri + "/");
            Configuration = configuration ?? Configuration.Default();
            Store = new MeldaRixStore(this);
            Items = new ItemsEntity(this);
            Shares = new SharesEntity(this);
            Users = new UsersEntity(this);
            AccessControls = new AccessControlsEntity(this);
            Accounts = new AccountsEntity(this);
            Workflows = new WorkflowsEntity(this);
            EncryptedEmails = new EncryptedEmailsEntity(this);
            ShareAccess = new ShareAccessEntity();
            UploadSpecificationFactory = new UploadSpecificationFactory(this);
        }

        public Uri BaseUri { get; set; }

        public Configuration Configuration { get; set; }

        public MeldaRixStore Store { get; }

        public IItemsEntity Items { get; }

        public ISharesEntity Shares { get; }

        public IUsersEntity Users { get; }

        public IAccessControlsEntity AccessControls { get; }

        public IAccountsEntity Accounts { get; }

        public IWorkflowsEntity Workflows { get; }

        public IEncryptedEmailsEntity EncryptedEmails { get; }

        /// <summary>The account's share-access search index (who can be found when sharing).</summary>
        public IShareAccessEntity ShareAccess { get; }

        protected UploadSpecificationFactory UploadSpecificationFactory { get; }

        public IRequestExecutor RequestExecutor => requestExecutor;

        public virtual void SetConfiguration(Configuration configuration)
        {
            Configuration = configuration ?? Configuration.Default();
        }

        public virtual Task ExecuteAsync(IQuery query, CancellationToken token = default(CancellationToken))
        {
            token.ThrowIfCancellationRequested();
            if (query is QueryBase queryBase)
            {
                Configuration.Logger?.Trace($"[MeldaRixClient] {queryBase}");
                return Task.Run(() => queryBase.EvaluateUntyped());
            }

            return Task.CompletedTask;
        }

        public virtual Task<T> ExecuteAsync<T>(IQuery<T> query, CancellationToken token = default(CancellationToken))
            where T : class
        {
            token.ThrowIfCancellationRequested();
            if (query is QueryBase queryBase)
            {
                Configuration.Logger?.Trace($"[MeldaRixClient] {queryBase}");
                return Task.Run(() => (T)queryBase.EvaluateUntyped());
            }

            return Task.FromResult<T>(null);
        }

        public virtual Task<T> ExecuteAsync<T>(Func<T> call, CancellationToken token = default(CancellationToken))
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(call());
        }

        public virtual Task<Stream> ExecuteAsync(IQuery<Stream> query, CancellationToken token = default(CancellationToken))
        {
            return ExecuteAsync<Stream>(query, token);
        }

        public void AddCredentials(Uri uri, string authenticationType, NetworkCredential credential)
        {
            lock (credentials)
            {
                credentials[CredentialKey(uri, authenticationType)] = credential;
                credentials[CredentialKey(uri, string.Empty)] = credential;
            }
        }

        public NetworkCredential GetCredential(Uri uri, string authenticationType)
        {
            lock (credentials)
            {
                return credentials.TryGetValue(CredentialKey(uri, authenticationType), out var credential) ? credential : null;
            }
        }

        public void ClearCredentialsAndCookies()
        {
            lock (credentials)
            {
                credentials.Clear();
            }
        }

        string IMeldaRixClient.GetProvider(Uri uri) => GetProvider(uri);

        /// <summary>The storage provider named by the first segment of an address ("sf" for the account's own storage).</summary>
        public static string GetProvider(Uri uri)
        {
            if (uri == null)
            {
                return "sf";
            }

            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return segments.Length > 0 ? segments[0] : "sf";
        }

        public FileUploader GetFileUploader(UploadSpecificationRequest uploadSpecificationRequest, Stream stream, FileUploaderConfig config = null)
        {
            return new FileUploader(this, uploadSpecificationRequest, stream, config);
        }

        public void RegisterRequestExecutor(IRequestExecutor requestExecutor)
        {
            this.requestExecutor = requestExecutor;
        }

        public void RegisterType<TNew, TReplace>()
            where TReplace : ODataObject
        {
            registeredTypes[typeof(TReplace)] = typeof(TNew);
        }

        public Type GetRegisteredType(Type type) => registeredTypes.TryGetValue(type, out var registered) ? registered : type;

        private static string CredentialKey(Uri uri, string authenticationType)
            => (uri == null ? string.Empty : uri.GetLeftPart(UriPartial.Authority)) + "|" + (authenticationType ?? string.Empty);
    }

    /// <summary>
    /// The plain client for callers that need no changes to how requests run.
    /// </summary>
    public class MeldaRixClient : InternalMeldaRixClient
    {
        public MeldaRixClient(string baseUri, Configuration configuration = null)
            : base(baseUri, configuration)
        {
        }
    }

    /// <summary>
    /// Gives an upload specification for a request, checked against the client's store.
    /// </summary>
    public class UploadSpecificationFactory
    {
        private readonly InternalMeldaRixClient client;

        public UploadSpecificationFactory(InternalMeldaRixClient client)
        {
            this.client = client;
        }

        public Task<UploadSpecification> Get(UploadSpecificationRequest request, object expirationDays = null, string correlationId = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var parent = client.Store.FindItem(request.Parent) as Folder;
            if (parent == null)
            {
                throw new Exceptions.ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The upload folder does not exist.");
            }

            var spec = new UploadSpecification
            {
                Id = correlationId ?? Guid.NewGuid().ToString("N"),
                Method = new SafeEnum<UploadMethod>(request.Method),
                PrepareUri = parent.GetObjectUri(),
                ChunkUri = parent.GetObjectUri(),
                FinishUri = parent.GetObjectUri()
            };
            return Task.FromResult(spec);
        }
    }

    /// <summary>A notice the server mails to a person: to whom, about which item, with which message (null for the default text).</summary>
    public class Notice
    {
        public Principal Recipient { get; set; }

        public Item Item { get; set; }

        public string Message { get; set; }
    }

    /// <summary>
    /// The data an API client works on: items with their contents, shares, users, access controls,
    /// workflows, encrypted emails, the notices to mail and the account.
    /// </summary>
    public class MeldaRixStore
    {
        private static readonly List<MeldaRixStore> Stores = new List<MeldaRixStore>();

        private readonly InternalMeldaRixClient client;
        private readonly object sync = new object();
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Share> shares = new Dictionary<string, Share>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AccessControl> accessControls = new Dictionary<string, AccessControl>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, EncryptedEmail> encryptedEmails = new Dictionary<string, EncryptedEmail>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Workflow> workflows = new Dictionary<string, Workflow>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> recentFileIds = new List<string>();
        private readonly List<Notice> notices = new List<Notice>();

        public MeldaRixStore(InternalMeldaRixClient client)
        {
            this.client = client;
            Account = new Account
            {
                Id = "account",
                // The account's subdomain: the first label of the address its client was made for.
                Subdomain = client.BaseUri.Host.Split('.')[0],
                // Links may be given every access level; a new one asks for the recipient's name and e-mail unless another is sent.
                Preferences = new AccountPreferences
                {
                    Id = "preferences",
                    SharePreferences = new SharePreferences
                    {
                        Id = "sharepreferences",
                        DefaultShareLinkAccessLevel = ShareAccessLevel.RequireUserInfo,
                        DefaultRequestLinkAccessLevel = ShareAccessLevel.RequireUserInfo,
                        SendShareLinkShareAccessLevels = ShareAccessLevels.Anonymous | ShareAccessLevels.RequireUserInfo | ShareAccessLevels.RequireLoginEmployeesAndClients | ShareAccessLevels.RequireLoginEmployeesOnly,
                        RequestShareLinkShareAccessLevels = ShareAccessLevels.Anonymous | ShareAccessLevels.RequireUserInfo | ShareAccessLevels.RequireLoginEmployeesAndClients | ShareAccessLevels.RequireLoginEmployeesOnly
                    }
                },
                MobileSecuritySettings = new MobileSecuritySettings { Id = "mobilesecurity", PinLockType = new SafeEnum<PinLockType>(PinLockType.NoPinLock) },
                DiskSpace = new DiskSpace { Id = "diskspace", Max = 10L * 1024 * 1024 * 1024, Used = 0, Free = 10L * 1024 * 1024 * 1024 }
            };
            var root = new Folder
            {
                Id = "top",
                Name = "Home",
                FileName = "Home",
                Path = "/",
                StreamID = "top",
                CreationDate = DateTime.UtcNow,
                Children = new List<Item>(),
                Info = new ItemInfo { IsAccountRoot = true, CanView = true, CanDownload = true, CanUpload = true, CanAddFolder = true, CanSend = true, CanManagePermissions = true, CanDeleteChildItems = true }
            };
            Add(root);
            CurrentUser = AddUser(new User
            {
                Id = "me",
                Name = Environment.UserName,
                FullName = Environment.UserName,
                FirstName = Environment.UserName,
                Email = Environment.UserName + "@meldarix.example",
                Username = Environment.UserName,
                IsEmployee = true,
                IsConfirmed = true,
                Roles = new List<SafeEnum<UserRole>> { UserRole.Employee },
                Account = Account
            });
            root.Owner = CurrentUser;
            root.Creator = CurrentUser;
            // The user's personal folders, a folder of the top folder under an id that starts with foh, as the account's server has them.
            Add(new Folder
            {
                Id = "foh" + CurrentUser.Id,
                Name = "Personal Folders",
                FileName = "Personal Folders",
                CreationDate = DateTime.UtcNow,
                Owner = CurrentUser,
                Creator = CurrentUser,
                Children = new List<Item>(),
                Info = new ItemInfo { IsMyFolders = true, CanView = true, CanDownload = true, CanUpload = true, CanAddFolder = true, CanSend = true, CanManagePermissions = true, CanDeleteChildItems = true }
            }, root);
            lock (Stores)
            {
                Stores.Add(this);
            }
        }

        /// <summary>Every store made in this process, the newest last (the servers' stand-ins read them).</summary>
        public static MeldaRixStore[] All
        {
            get
            {
                lock (Stores)
                {
                    return Stores.ToArray();
                }
            }
        }

        /// <summary>The host the account's API is reached at: its client's address.</summary>
        public string ApiHost => client.BaseUri.Host;

        /// <summary>The user the store's tokens are issued to: the one who signs in on the sign-in page.</summary>
        public User CurrentUser { get; set; }

        public Account Account { get; }

        /// <summary>Whether the account has the e-signature add-on: off unless it is given the account.</summary>
        public bool HasESignature { get; set; }

        public Uri UriFor(string entity, string id) => new Uri(client.BaseUri, $"{entity}({id})");

        public static string IdFromUri(Uri uri)
        {
            if (uri == null)
            {
                return null;
            }

            var text = Uri.UnescapeDataString(uri.ToString());
            var open = text.LastIndexOf('(');
            var close = text.IndexOf(')', open + 1);
            if (open >= 0 && close > open)
            {
                var id = text.Substring(open + 1, close - open - 1);
                if (id.StartsWith("id=", StringComparison.OrdinalIgnoreCase))
                {
                    id = id.Substring(3);
                }

                return id.Trim('\'');
            }

            return text.TrimEnd('/').Split('/').Last();
        }

        public Item Add(Item item, Folder parent = null)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(item.Id))
                {
                    item.Id = Guid.NewGuid().ToString("N");
                }

                if (string.IsNullOrEmpty(item.StreamID))
                {
                    item.StreamID = item.Id;
                }

                item.url = UriFor("Items", item.Id);
                items[item.Id] = item;
                if (parent != null)
                {
                    item.Parent = parent;
                    item.Path = (parent.Path ?? "/").TrimEnd('/') + "/" + parent.Id;
                    var children = parent.Children?.ToList() ?? new List<Item>();
                    children.RemoveAll(c => c.Id == item.Id);
                    children.Add(item);
                    parent.Children = children;
                    parent.FileCount = children.Count;
                }

                // As the server gives an item made in a folder: the signed-in user as its creator and the folder's rights.
                item.Creator = item.Creator ?? CurrentUser;
                item.CreatorFirstName = item.CreatorFirstName ?? item.Creator?.FirstName;
                item.CreatorLastName = item.CreatorLastName ?? item.Creator?.LastName;
                item.Info = item.Info ?? RightsOf(parent?.Info);
                UpdateSizes(item as Folder ?? parent);
                return item;
            }
        }

        /// <summary>The rights (the Can flags) of a folder's info, for an item made in the folder.</summary>
        private static ItemInfo RightsOf(ItemInfo info)
        {
            if (info == null)
            {
                return null;
            }

            var rights = new ItemInfo();
            foreach (var property in typeof(ItemInfo).GetProperties().Where(p => p.Name.StartsWith("Can")))
            {
                property.SetValue(rights, property.GetValue(info));
            }

            return rights;
        }

        /// <summary>Gives the folder and each folder above it the total size of the files below it, as the server reports a folder's size.</summary>
        private static void UpdateSizes(Folder folder)
        {
            for (; folder != null; folder = folder.Parent as Folder)
            {
                folder.FileSizeBytes = folder.Children?.Sum(c => c.FileSizeBytes ?? 0) ?? 0;
            }
        }

        /// <summary>
        /// Copies the item (and, for a folder, everything under it) into the destination folder.
        /// An item of the same name there is replaced when overwrite is set; otherwise the copy
        /// gets a numbered name.
        /// </summary>
        public Item Copy(Item source, Folder destination, bool overwrite)
        {
            lock (sync)
            {
                var name = source.FileName ?? source.Name;
                var existing = destination.Children?.FirstOrDefault(c => string.Equals(c.FileName ?? c.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existing != null && !ReferenceEquals(existing, source))
                {
                    if (overwrite)
                    {
                        Remove(existing);
                    }
                    else
                    {
                        name = FreeName(destination, name);
                    }
                }
                else if (existing != null)
                {
                    name = FreeName(destination, name);
                }

                var copy = (Item)Activator.CreateInstance(source.GetType());
                foreach (var property in source.GetType().GetProperties())
                {
                    if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
                        && property.Name != nameof(Item.Id) && property.Name != nameof(Item.url) && property.Name != nameof(Item.Parent)
                        && property.Name != nameof(Item.StreamID) && property.Name != nameof(Folder.Children) && property.Name != nameof(Item.Favorite))
                    {
                        property.SetValue(copy, property.GetValue(source));
                    }
                }

                copy.FileName = name;
                copy.Name = source.Name == (source.FileName ?? source.Name) ? name : source.Name;
                copy.CreationDate = DateTime.UtcNow;
                copy.Creator = CurrentUser;
                copy.Owner = CurrentUser;
                Add(copy, destination);
                if (contents.TryGetValue(source.Id ?? string.Empty, out var data))
                {
                    contents[copy.Id] = data;
                    AddUsedSpace(data.LongLength);
                }

                if (source is Folder sourceFolder && copy is Folder copyFolder)
                {
                    copyFolder.Children = new List<Item>();
                    foreach (var child in sourceFolder.Children?.ToList() ?? new List<Item>())
                    {
                        Copy(child, copyFolder, overwrite);
                    }
                }

                return copy;
            }
        }

        /// <summary>Deletes the item, and everything under it, from the store and from its parent.</summary>
        public bool Remove(Item item)
        {
            lock (sync)
            {
                if (item?.Id == null || !items.Remove(item.Id))
                {
                    return false;
                }

                if (contents.TryGetValue(item.Id, out var data))
                {
                    AddUsedSpace(-data.LongLength);
                }

                contents.Remove(item.Id);
                recentFileIds.Remove(item.Id);
                if (item.Parent is Folder parent && parent.Children != null)
                {
                    var children = parent.Children.Where(c => !string.Equals(c.Id, item.Id, StringComparison.OrdinalIgnoreCase)).ToList();
                    parent.Children = children;
                    parent.FileCount = children.Count;
                    UpdateSizes(parent);
                }

                if (item is Folder folder)
                {
                    foreach (var child in folder.Children?.ToList() ?? new List<Item>())
                    {
                        Remove(child);
                    }
                }

                return true;
            }
        }

        /// <summary>Changes the account's used space by the given bytes; space freed lifts the storage enforcement.</summary>
        private void AddUsedSpace(long bytes)
        {
            var space = Account.DiskSpace;
            space.Used = (space.Used ?? 0) + bytes;
            space.Free = (space.Max ?? 0) - space.Used;
            if (bytes < 0 && space.EnforceStorageUsage == true)
            {
                space.EnforceStorageUsage = false;
            }
        }

        private static string FreeName(Folder folder, string name)
        {
            var stem = System.IO.Path.GetFileNameWithoutExtension(name);
            var extension = System.IO.Path.GetExtension(name);
            for (var n = 1; ; n++)
            {
                var candidate = $"{stem} ({n}){extension}";
                if (folder.Children == null || !folder.Children.Any(c => string.Equals(c.FileName ?? c.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    return candidate;
                }
            }
        }

        public Item FindItem(Uri uri) => FindItem(IdFromUri(uri));

        public Item FindItem(string id)
        {
            lock (sync)
            {
                if (id == null)
                {
                    return null;
                }

                if (items.TryGetValue(id, out var item))
                {
                    return item;
                }

                return items.Values.FirstOrDefault(i => string.Equals(i.StreamID, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        public Item GetItem(Uri uri)
        {
            var item = FindItem(uri);
            if (item == null)
            {
                throw new Exceptions.ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The item does not exist.");
            }

            return item;
        }

        public IEnumerable<Item> VersionsOf(Uri streamUri)
        {
            var id = IdFromUri(streamUri);
            lock (sync)
            {
                var first = FindItem(id);
                var stream = first?.StreamID ?? id;
                return items.Values.Where(i => string.Equals(i.StreamID, stream, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        public Models.File AddUploadedFile(UploadSpecificationRequest request, byte[] data)
        {
            var parent = FindItem(request.Parent) as Folder;
            if (parent == null)
            {
                throw new Exceptions.ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The upload folder does not exist.");
            }

            lock (sync)
            {
                var existing = parent.Children?.OfType<Models.File>().FirstOrDefault(f => string.Equals(f.FileName, request.FileName, StringComparison.OrdinalIgnoreCase));
                // An overwrite frees the replaced file's space; an upload that would pass the limit is refused, and the account then enforces it.
                var space = Account.DiskSpace;
                var freed = existing != null && request.Overwrite ? GetContent(existing.Id).LongLength : 0;
                if (space.Max > 0 && (space.Used ?? 0) - freed + data.LongLength > space.Max)
                {
                    space.EnforceStorageUsage = true;
                    throw new Exceptions.ODataException((HttpStatusCode)507, ExceptionReason.NotAllowed, "Insufficient storage: the upload would pass the account's storage limit.");
                }

                var file = new Models.File
                {
                    Name = request.Title ?? request.FileName,
                    FileName = request.FileName,
                    Description = request.Details,
                    FileSizeBytes = data.LongLength,
                    CreationDate = DateTime.UtcNow,
                    ClientCreatedDate = request.ClientCreatedDate,
                    ClientModifiedDate = request.ClientModifiedDate,
                    StreamID = existing?.StreamID,
                    Version = (existing?.Version ?? 0) + 1,
                    Info = new ItemInfo { CanView = true, CanDownload = true }
                };
                if (existing != null && request.Overwrite)
                {
                    Remove(existing);
                }
                else if (existing != null)
                {
                    // The earlier file stays as an older version of the stream.
                    var children = parent.Children.ToList();
                    children.Remove(existing);
                    parent.Children = children;
                }

                Add(file, parent);
                contents[file.Id] = data;
                recentFileIds.Remove(file.Id);
                recentFileIds.Insert(0, file.Id);
                AddUsedSpace(data.LongLength);
                return file;
            }
        }

        public byte[] GetContent(string id)
        {
            lock (sync)
            {
                return contents.TryGetValue(id, out var data) ? data : new byte[0];
            }
        }

        public IEnumerable<Item> Recents()
        {
            lock (sync)
            {
                return recentFileIds.Select(id => items.TryGetValue(id, out var item) ? item : null).Where(i => i != null).ToList();
            }
        }

        public Share AddShare(Share share)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(share.Id))
                {
                    share.Id = "s" + Guid.NewGuid().ToString("N").Substring(0, 16);
                }

                share.url = UriFor("Shares", share.Id);
                share.Uri = share.Uri ?? new Uri(client.BaseUri, "d-" + share.Id);
                share.CreationDate = share.CreationDate ?? DateTime.UtcNow;
                // As the server keeps a share: a link unless sent by e-mail, with the access level asked for, else the account's default.
                var preferences = Account.Preferences?.SharePreferences;
                var level = share.ShareType?.Enum == ShareType.Request ? preferences?.DefaultRequestLinkAccessLevel : preferences?.DefaultShareLinkAccessLevel;
                share.ShareSubType = share.ShareSubType ?? ShareSubType.Link;
                share.ShareAccessLevel = share.ShareAccessLevel ?? (level.HasValue ? new SafeEnum<ShareAccessLevel>(level.Value) : null);
                shares[share.Id] = share;
                return share;
            }
        }

        public Share GetShare(Uri uri)
        {
            lock (sync)
            {
                var id = IdFromUri(uri);
                if (id != null && shares.TryGetValue(id, out var share))
                {
                    return share;
                }
            }

            throw new Exceptions.ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The share does not exist.");
        }

        public bool RemoveShare(Uri uri)
        {
            lock (sync)
            {
                var id = IdFromUri(uri);
                return id != null && shares.Remove(id);
            }
        }

        public IEnumerable<Share> PersistentShares()
        {
            lock (sync)
            {
                return shares.Values.Where(s => s.Attributes?.IsPersistentLink == true).ToList();
            }
        }

        public IEnumerable<Share> Shares()
        {
            lock (sync)
            {
                return shares.Values.ToList();
            }
        }

        public IEnumerable<Share> SharesOf(Item item, bool includeExpired)
        {
            lock (sync)
            {
                return shares.Values
                    // A share's item, kept by id or by stream id, matches any version of the item's stream.
                    .Where(s => s.Items != null && s.Items.Any(i => new[] { i.Id, i.StreamID }.Any(v => v != null && (v == item.Id || v == item.StreamID))))
                    .Where(s => includeExpired || s.ExpirationDate == null || s.ExpirationDate > DateTime.UtcNow)
                    .ToList();
            }
        }

        public User AddUser(User user)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(user.Id))
                {
                    user.Id = Guid.NewGuid().ToString("N");
                }

                user.url = UriFor("Users", user.Id);
                // The short name a server's user carries: first name and the last name's initial, else the name it has.
                user.FullNameShort = user.FullNameShort ?? (!string.IsNullOrEmpty(user.FirstName) && !string.IsNullOrEmpty(user.LastName) ? user.FirstName + " " + user.LastName[0] + "." : user.FirstName ?? user.FullName ?? user.Name);
                users[user.Id] = user;
                return user;
            }
        }

        public User GetUser(string id)
        {
            lock (sync)
            {
                if (id == null)
                {
                    return CurrentUser;
                }

                if (id != null && users.TryGetValue(id, out var user))
                {
                    return user;
                }

                var byEmail = users.Values.FirstOrDefault(u => string.Equals(u.Email, id, StringComparison.OrdinalIgnoreCase));
                if (byEmail != null)
                {
                    return byEmail;
                }
            }

            throw new Exceptions.ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The user does not exist.");
        }

        public AccessControl AddAccessControl(AccessControl accessControl)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(accessControl.Id))
                {
                    accessControl.Id = (accessControl.Item?.Id ?? string.Empty) + "_" + (accessControl.Principal?.Id ?? accessControl.Principal?.Email ?? Guid.NewGuid().ToString("N"));
                }

                accessControl.url = UriFor("AccessControls", accessControl.Id);
                accessControls[accessControl.Id] = accessControl;
                return accessControl;
            }
        }

        public AccessControl GetAccessControl(Uri uri)
        {
            lock (sync)
            {
                var id = IdFromUri(uri);
                if (id != null && accessControls.TryGetValue(id, out var accessControl))
                {
                    return accessControl;
                }

                // "principalid=P,itemid=I" names the principal's rights on the item: its entry, else the signed-in user's own rights.
                var parts = (id ?? string.Empty).Split(',').Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim('\''));
                if (parts.TryGetValue("principalid", out var principalId) && parts.TryGetValue("itemid", out var itemId) && items.TryGetValue(itemId, out var item))
                {
                    var entry = accessControls.Values.FirstOrDefault(a => a.Item?.Id == itemId && a.Principal?.Id == principalId);
                    if (entry != null || principalId == CurrentUser.Id)
                    {
                        return entry ?? new AccessControl { Id = id, url = uri, Item = item, Principal = CurrentUser, CanView = item.Info?.CanView, CanDownload = item.Info?.CanDownload, CanUpload = item.Info?.CanUpload, CanDelete = item.Info?.CanDeleteChildItems, CanManagePermissions = item.Info?.CanManagePermissions, IsOwner = item.Owner?.Id == principalId };
                    }
                }
            }

            throw new Exceptions.ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The access control does not exist.");
        }

        public AccessControl RemoveAccessControl(Uri uri)
        {
            var accessControl = GetAccessControl(uri);
            lock (sync)
            {
                accessControls.Remove(accessControl.Id);
                return accessControl;
            }
        }

        public IEnumerable<AccessControl> AccessControlsOf(Uri itemUri)
        {
            var id = IdFromUri(itemUri);
            lock (sync)
            {
                return accessControls.Values.Where(a => a.Item != null && (a.Item.Id == id || a.Item.StreamID == id)).ToList();
            }
        }

        /// <summary>Keeps a notice to be mailed to the principal about the item.</summary>
        public Notice AddNotice(Principal recipient, Item item, string message)
        {
            lock (sync)
            {
                var notice = new Notice { Recipient = recipient, Item = item, Message = message };
                notices.Add(notice);
                return notice;
            }
        }

        /// <summary>The notices asked for so far, oldest first.</summary>
        public IEnumerable<Notice> Notices()
        {
            lock (sync)
            {
                return notices.ToList();
            }
        }

        /// <summary>The signed-in user's file box: a folder outside the top folder under the box alias's id, made on first use.</summary>
        public Folder FileBox()
        {
            lock (sync)
            {
                return FindItem("box") as Folder ?? (Folder)Add(new Folder { Id = "box", Name = "File Box", FileName = "File Box", Path = "/box", CreationDate = DateTime.UtcNow, Owner = CurrentUser, Creator = CurrentUser, Children = new List<Item>(), Info = new ItemInfo { CanView = true, CanDownload = true, CanUpload = true, CanSend = true, CanDeleteChildItems = true } });
            }
        }

        /// <summary>Keeps the encrypted email with a folder of the same id that holds its attachments (what is uploaded to its url).</summary>
        public EncryptedEmail AddEncryptedEmail(EncryptedEmail email)
        {
            lock (sync)
            {
                email.Id = email.Id ?? Guid.NewGuid().ToString("N");
                email.url = UriFor("EncryptedEmails", email.Id);
                encryptedEmails[email.Id] = email;
                Add(new Folder { Id = email.Id, Name = email.Subject, FileName = email.Subject, CreationDate = DateTime.UtcNow, Children = new List<Item>() });
                return email;
            }
        }

        public EncryptedEmail GetEncryptedEmail(Uri uri)
        {
            lock (sync)
            {
                var id = IdFromUri(uri);
                if (id != null && encryptedEmails.TryGetValue(id, out var email))
                {
                    return email;
                }
            }

            throw new Exceptions.ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The encrypted email does not exist.");
        }

        public Workflow AddWorkflow(Workflow workflow)
        {
            lock (sync)
            {
                workflow.Id = workflow.Id ?? Guid.NewGuid().ToString("N");
                workflow.url = UriFor("Workflows", workflow.Id);
                workflows[workflow.Id] = workflow;
                return workflow;
            }
        }

        public List<Workflow> GetWorkflows()
        {
            lock (sync)
            {
                return workflows.Values.ToList();
            }
        }

        public Workflow GetWorkflow(Uri uri)
        {
            lock (sync)
            {
                var id = IdFromUri(uri);
                if (id != null && workflows.TryGetValue(id, out var workflow))
                {
                    return workflow;
                }
            }

            throw new Exceptions.ODataException(HttpStatusCode.NotFound, ExceptionReason.NotFound, "The workflow does not exist.");
        }
    }
}
