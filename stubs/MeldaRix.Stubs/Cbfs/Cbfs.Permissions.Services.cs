// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Permissions and .Permissions.HardQuota): permission checks over the API store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Cbfs.Permissions
{
    /// <summary>
    /// Decides from the items' own permissions (<see cref="ItemInfo"/>): a flag the item does not
    /// set is taken from the nearest folder above it that does; with none set it is not allowed.
    /// Locks follow the account's preferences and the file's lock owner.
    /// </summary>
    public class PermissionService : IPermissionService
    {
        private const int OakwoodVirusWarning = -1;
        private readonly IMeldaRixClient client;

        public PermissionService(IMeldaRixClient client)
        {
            this.client = client;
        }

        public bool CanSync(IEnumerable<Item> items, Item? parent)
        {
            var list = items?.ToList() ?? new List<Item>();
            return list.Count > 0 && list.All(i => !IsSystemFolder(i) && Allowed(i, parent, x => x.CanDownload));
        }

        public bool CanDelete(Item item, Folder? parent)
        {
            if (item == null || IsSystemFolder(item) || IsLockedByOther(item))
            {
                return false;
            }

            return item.Info?.CanDeleteCurrentItem ?? Inherited(parent ?? item.Parent, x => x.CanDeleteChildItems);
        }

        public bool CanDelete(FileSystemOakwoodItem item)
        {
            return item != null && item.ExistsInRemote && !(item is FileSystemOakwoodFolder folder && folder.IsTopLevelContainerFolder());
        }

        public bool CanDownload(IEnumerable<Item> items, Folder? parent = null)
        {
            var list = items?.ToList() ?? new List<Item>();
            return list.Count > 0 && list.All(i => !IsInfected(i) && Allowed(i, parent, x => x.CanDownload));
        }

        public bool CanDownload(IEnumerable<FileSystemOakwoodItem> items)
        {
            var list = items?.ToList() ?? new List<FileSystemOakwoodItem>();
            return list.Count > 0 && list.All(i => i.ExistsInRemote && i.VirusStatus != OakwoodVirusWarning);
        }

        public async Task<bool> CanUpload(Folder folder)
        {
            if (folder == null || !Allowed(folder, null, x => x.CanUpload))
            {
                return false;
            }

            DiskSpace space = await client.ExecuteAsync(client.Accounts.GetDiskSpace()).ConfigureAwait(false);
            return space?.EnforceStorageUsage != true || (space.Free ?? 0) > 0;
        }

        public Task<bool> CanUpload(FileSystemOakwoodItem folder)
        {
            return Task.FromResult(folder is FileSystemOakwoodFolder oakwoodFolder && oakwoodFolder.ExistsInRemote && !oakwoodFolder.IsLegacyContainer());
        }

        public bool CanViewDetails(Item item) => item != null && !IsSystemFolder(item) && Allowed(item, null, x => x.CanView);

        public bool CanManageFolderPermissions(Folder folder) => folder != null && !IsSystemFolder(folder) && Allowed(folder, null, x => x.CanManagePermissions);

        public bool CanOpenItemInWeb(Item item) => item?.url != null && !item.IsConnectorRoot() && !item.IsFavorites() && Allowed(item, null, x => x.CanView);

        public bool CanSignInToConnector(Folder folder) => folder != null && folder.Parent.IsConnectorGroup();

        public bool CanRefreshContent(Folder folder) => folder != null && !string.IsNullOrEmpty(folder.Id) && Allowed(folder, null, x => x.CanView);

        public Task<bool> CanToggleFavorites(Item item)
        {
            return Task.FromResult(item != null && !string.IsNullOrEmpty(item.Id) && !IsSystemFolder(item) && Allowed(item, null, x => x.CanView));
        }

        public async Task<bool> CanInitiateWorkflow(File file, Folder? parent)
        {
            AccountPreferences preferences = await Preferences().ConfigureAwait(false);
            return file != null && preferences?.EnableDocumentApprovalWorkflow == true && !IsLockedByOther(file) && Allowed(file, parent, x => x.CanDownload);
        }

        public Task<bool> CanSendForSignatureAsync(Item item, Folder? parent)
        {
            return Task.FromResult((client as InternalMeldaRixClient)?.Store.HasESignature == true && item is File file && file.ESignatureDocument == null && !IsInfected(file) && Allowed(file, parent, x => x.CanDownload));
        }

        public async Task<bool> CanCheckOutAsync(File file, Folder? parent)
        {
            return file != null && !file.IsCheckedOut() && await GetSupportsCheckOut(file).ConfigureAwait(false)
                && (file.Info?.CanEdit ?? Inherited(parent ?? file.Parent, x => x.CanUpload));
        }

        public async Task<bool> CanCheckInAsync(File file, Folder? parent)
        {
            return file != null && file.IsCheckedOut() && await GetSupportsCheckOut(file).ConfigureAwait(false)
                && string.Equals(file.GetLockOwnerId(), await CurrentUserId().ConfigureAwait(false), StringComparison.OrdinalIgnoreCase);
        }

        public async Task<bool> CanDiscardCheckOutAsync(File file)
        {
            if (file == null || !file.IsCheckedOut())
            {
                return false;
            }

            return string.Equals(file.GetLockOwnerId(), await CurrentUserId().ConfigureAwait(false), StringComparison.OrdinalIgnoreCase)
                || Inherited(file.Parent, x => x.CanManagePermissions);
        }

        public Task<bool> CanShareAsync(IEnumerable<Item> items, Folder? parent)
        {
            var list = items?.ToList() ?? new List<Item>();
            return Task.FromResult(list.Count > 0 && list.All(i => !IsSystemFolder(i) && Allowed(i, parent, x => x.CanShare ?? x.CanSend)));
        }

        public async Task<bool> CanShareLinkAsync(IEnumerable<Item> items, Folder? parent)
        {
            var list = items?.ToList() ?? new List<Item>();
            return await CanShareAsync(list, parent).ConfigureAwait(false) && list.All(i => !IsInfected(i) && Allowed(i, parent, x => x.CanDownload));
        }

        public async Task<bool> CanShareEmailAsync(IEnumerable<Item> items, Folder? parent)
        {
            return await CanShareAsync(items, parent).ConfigureAwait(false) && await CurrentUserIsEmployee().ConfigureAwait(false);
        }

        public Task<bool> CanRequestFilesAsync(Folder folder)
        {
            return Task.FromResult(folder != null && !IsSystemFolder(folder) && Allowed(folder, null, x => x.CanUpload) && Allowed(folder, null, x => x.CanShare ?? x.CanSend));
        }

        public Task<bool> CanRequestFilesLinkAsync(Folder folder) => CanRequestFilesAsync(folder);

        public async Task<bool> CanRequestFilesEmailAsync(Folder folder)
        {
            return await CanRequestFilesAsync(folder).ConfigureAwait(false) && await CurrentUserIsEmployee().ConfigureAwait(false);
        }

        public bool CanAddPeopleToFolder(Folder folder) => CanManageFolderPermissions(folder);

        public Task<bool> CanEditNotes(Item item)
        {
            return Task.FromResult(item != null && !IsSystemFolder(item) && !IsLockedByOther(item) && (item.Info?.CanEdit ?? Inherited(item.Parent, x => x.CanUpload)));
        }

        public async Task<bool> GetSupportsFileLock(Item item)
        {
            if (!(item is File))
            {
                return false;
            }

            AccountPreferences preferences = await Preferences().ConfigureAwait(false);
            return preferences?.EnableFileLocking == true;
        }

        public Task<bool> GetSupportsCheckOut(Item item) => GetSupportsFileLock(item);

        public bool CanRead(FileSystemFile file, Folder? parent) => file != null && !IsInfected(file) && Allowed(file, parent, x => x.CanView);

        public bool CanRead(FileSystemOakwoodFile file, FileSystemOakwoodFolder? parent) => file != null && file.VirusStatus != OakwoodVirusWarning;

        private static bool Allowed(Item item, Item? parent, Func<ItemInfo, bool?> flag)
        {
            bool? own = item?.Info == null ? null : flag(item.Info);
            return own ?? Inherited(parent ?? item?.Parent, flag);
        }

        private static bool Inherited(Item? start, Func<ItemInfo, bool?> flag)
        {
            for (Item? current = start; current != null; current = current.Parent)
            {
                bool? value = current.Info == null ? null : flag(current.Info);
                if (value.HasValue)
                {
                    return value.Value;
                }
            }

            return false;
        }

        private static bool IsSystemFolder(Item item) => item.IsTop() || item.Info?.IsAccountRoot == true || item.IsFavorites() || item.IsConnectorRoot();

        private static bool IsInfected(Item item)
        {
            FileVirusStatus? status = (item as File)?.VirusStatus?.Enum;
            return status == FileVirusStatus.Infected || status == FileVirusStatus.VirusWarning;
        }

        private bool IsLockedByOther(Item item)
        {
            if (!(item is File file) || !file.IsCheckedOut())
            {
                return false;
            }

            return !string.Equals(file.GetLockOwnerId(), CurrentUserId().GetAwaiter().GetResult(), StringComparison.OrdinalIgnoreCase);
        }

        private Task<AccountPreferences> Preferences() => client.ExecuteAsync(client.Accounts.GetPreferences());

        private async Task<string> CurrentUserId() => (await client.ExecuteAsync(client.Users.Get()).ConfigureAwait(false))?.Id ?? string.Empty;

        private async Task<bool> CurrentUserIsEmployee() => (await client.ExecuteAsync(client.Users.Get()).ConfigureAwait(false))?.IsEmployee == true;
    }

    /// <summary>The account's features: sync (keeping items offline) follows the account's offline-cache setting.</summary>
    public class FeaturePermissionService : IFeaturePermissionService
    {
        private readonly IMeldaRixClient client;

        public FeaturePermissionService(IMeldaRixClient client)
        {
            this.client = client;
        }

        public bool IsSyncEnabled
        {
            get
            {
                Account account = client.ExecuteAsync(client.Accounts.Get()).GetAwaiter().GetResult();
                return account?.MobileSecuritySettings?.EnableOfflineCache != false;
            }
        }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota
{
    /// <summary>
    /// A server error means the storage is full when the server answers 507 (insufficient storage),
    /// or refuses with a message about the storage quota; a local disk-full error counts too.
    /// </summary>
    public class StorageExceededExceptionDecider : IStorageExceededExceptionDecider
    {
        private const int DiskFullHResult = unchecked((int)0x80070070);

        public bool IsStorageExceeded(Exception exception)
        {
            for (Exception? e = exception; e != null; e = e.InnerException)
            {
                if (e is ODataException odata)
                {
                    if (odata.Code == (HttpStatusCode)507 || odata.HttpResponse?.HttpStatusCode == 507)
                    {
                        return true;
                    }

                    string message = odata.Message ?? string.Empty;
                    if ((odata.Code == HttpStatusCode.Forbidden || odata.Code == HttpStatusCode.Conflict)
                        && (message.IndexOf("quota", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("storage", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return true;
                    }
                }

                if (e is System.IO.IOException && e.HResult == DiskFullHResult)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
