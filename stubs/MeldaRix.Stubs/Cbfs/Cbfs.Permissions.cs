// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Permissions and .Permissions.HardQuota), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Cbfs.Permissions
{
    /// <summary>What the user may do with items of the drive.</summary>
    public interface IPermissionService
    {
        bool CanSync(IEnumerable<Item> items, Item? parent);

        bool CanDelete(Item item, Folder? parent);

        bool CanDelete(FileSystemOakwoodItem item);

        bool CanDownload(IEnumerable<Item> items, Folder? parent = null);

        bool CanDownload(IEnumerable<FileSystemOakwoodItem> items);

        Task<bool> CanUpload(Folder folder);

        Task<bool> CanUpload(FileSystemOakwoodItem folder);

        bool CanViewDetails(Item item);

        bool CanManageFolderPermissions(Folder folder);

        bool CanOpenItemInWeb(Item item);

        bool CanSignInToConnector(Folder folder);

        bool CanRefreshContent(Folder folder);

        Task<bool> CanToggleFavorites(Item item);

        Task<bool> CanInitiateWorkflow(File file, Folder? parent);

        Task<bool> CanSendForSignatureAsync(Item item, Folder? parent);

        Task<bool> CanCheckOutAsync(File file, Folder? parent);

        Task<bool> CanCheckInAsync(File file, Folder? parent);

        Task<bool> CanDiscardCheckOutAsync(File file);

        Task<bool> CanShareAsync(IEnumerable<Item> items, Folder? parent);

        Task<bool> CanShareLinkAsync(IEnumerable<Item> items, Folder? parent);

        Task<bool> CanShareEmailAsync(IEnumerable<Item> items, Folder? parent);

        Task<bool> CanRequestFilesAsync(Folder folder);

        Task<bool> CanRequestFilesLinkAsync(Folder folder);

        Task<bool> CanRequestFilesEmailAsync(Folder folder);

        bool CanAddPeopleToFolder(Folder folder);

        Task<bool> CanEditNotes(Item item);

        /// <summary>Whether the account's storage zone supports locking the file.</summary>
        Task<bool> GetSupportsFileLock(Item item);

        /// <summary>Whether the account's storage zone supports checking the file out.</summary>
        Task<bool> GetSupportsCheckOut(Item item);

        bool CanRead(FileSystemFile file, Folder? parent);

        bool CanRead(FileSystemOakwoodFile file, FileSystemOakwoodFolder? parent);
    }

    /// <summary>Features the account has turned on.</summary>
    public interface IFeaturePermissionService
    {
        bool IsSyncEnabled { get; }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota
{
    public enum HardQuotaStatus
    {
        UnderQuota,
        OverQuota,
    }

    /// <summary>Whether the account is over its storage quota.</summary>
    public interface IHardQuotaService
    {
        event EventHandler<HardQuotaStatus> QuotaStatusChanged;

        bool UserIsOverQuota { get; set; }
    }

    /// <summary>Keeps the over-quota flag and raises the change.</summary>
    public class HardQuotaService : IHardQuotaService
    {
        private bool userIsOverQuota;

        public event EventHandler<HardQuotaStatus>? QuotaStatusChanged;

        public bool UserIsOverQuota
        {
            get => userIsOverQuota;
            set
            {
                if (userIsOverQuota != value)
                {
                    userIsOverQuota = value;
                    QuotaStatusChanged?.Invoke(this, value ? HardQuotaStatus.OverQuota : HardQuotaStatus.UnderQuota);
                }
            }
        }
    }

    /// <summary>Decides from the user's account whether the hard quota is exceeded.</summary>
    public interface IUserOverQuotaDecider
    {
        bool HardQuotaExceeded(User user);
    }

    /// <summary>Decides whether a server error means the storage is full.</summary>
    public interface IStorageExceededExceptionDecider
    {
        bool IsStorageExceeded(Exception exception);
    }
}
