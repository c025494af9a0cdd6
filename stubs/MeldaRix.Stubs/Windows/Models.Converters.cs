// Stand-in for the product's model converters (MeldaRix.Client.Windows.Models.Converters), which are not in this repo.
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Client.Windows.Models.Converters
{
    /// <summary>
    /// Converts between the file-sharing service's items and the drive's local models.
    /// </summary>
    public interface IModelConverter
    {
        /// <summary>
        /// The service's permission record for the given actions.
        /// </summary>
        ItemInfo ToItemInfo(ItemAction actions);

        /// <summary>
        /// The drive's model of a service item whose place in the drive is not known yet: its
        /// paths stay at the root until a resolver fills them in.
        /// </summary>
        IFileSystemItem ToFileSystemItemWithoutPath(Item item);

        /// <summary>
        /// The drive's model of a service folder that sits under the given path.
        /// </summary>
        FileSystemFolder ToFileSystemFolder(Item item, InternalPath parentPath);

        /// <summary>
        /// The record of a service file as the drive last saw it (name, hash, size, date, lock owner).
        /// </summary>
        MeldaRix.Client.Windows.Cbfs.Diff.LastKnownRemoteFile ToLastKnownRemoteFile(File file);
    }

    public class ModelConverter : IModelConverter
    {
        private readonly ILogger logger;

        public ModelConverter(ILogger logger)
        {
            this.logger = logger;
        }

        public ItemInfo ToItemInfo(ItemAction actions)
        {
            return new ItemInfo
            {
                CanAddFolder = actions.HasFlag(ItemAction.CanAddFolder),
                CanAddNode = actions.HasFlag(ItemAction.CanAddNote),
                CanView = actions.HasFlag(ItemAction.CanView),
                CanDownload = actions.HasFlag(ItemAction.CanDownload),
                CanUpload = actions.HasFlag(ItemAction.CanUpload),
                CanSend = actions.HasFlag(ItemAction.CanSend),
                CanDeleteCurrentItem = actions.HasFlag(ItemAction.CanDeleteCurrentItem),
                CanDeleteChildItems = actions.HasFlag(ItemAction.CanDeleteChildItems),
                CanManagePermissions = actions.HasFlag(ItemAction.CanManagePermissions)
            };
        }

        public IFileSystemItem ToFileSystemItemWithoutPath(Item item)
        {
            if (item == null)
            {
                return null;
            }

            if (item is Folder)
            {
                return this.ToFileSystemFolder(item, InternalPath.Root);
            }

            var file = new FileSystemFile();
            CopyItem(item, file);
            file.ParentPath = InternalPath.Root;
            if (item is File remoteFile)
            {
                file.HasPreview = remoteFile.HasPreview;
                file.Version = remoteFile.Version;
                file.LockedBy = remoteFile.LockedBy;
                file.FileLockInfo = remoteFile.FileLockInfo;
                file.HasPendingAsyncOp = remoteFile.HasPendingAsyncOp;
                file.VirusStatus = remoteFile.VirusStatus;
                file.ESignatureDocument = remoteFile.ESignatureDocument;
            }

            return file;
        }

        public FileSystemFolder ToFileSystemFolder(Item item, InternalPath parentPath)
        {
            if (item == null)
            {
                return null;
            }

            var folder = new FileSystemFolder();
            CopyItem(item, folder);
            folder.ParentPath = parentPath;
            if (item is Folder remoteFolder)
            {
                folder.FileCount = remoteFolder.FileCount;
                folder.Children = remoteFolder.Children;
                folder.HasRemoteChildren = remoteFolder.HasRemoteChildren;
                folder.Redirection = remoteFolder.Redirection;
            }

            this.logger?.Debug($"[ModelConverter] Converted folder {item.Id} under '{parentPath}'");
            return folder;
        }

        public MeldaRix.Client.Windows.Cbfs.Diff.LastKnownRemoteFile ToLastKnownRemoteFile(File file)
        {
            if (file == null)
            {
                return null;
            }

            return new MeldaRix.Client.Windows.Cbfs.Diff.LastKnownRemoteFile
            {
                Id = file.Id ?? string.Empty,
                Name = file.FileName ?? file.Name,
                Hash = file.Hash,
                FileSizeBytes = file.FileSizeBytes,
                LastModified = file.ClientModifiedDate ?? file.LastWriteDate ?? file.CreationDate,
                LockOwnerId = file.GetLockOwnerId(),
            };
        }

        private static void CopyItem(Item source, Item target)
        {
            target.Id = source.Id;
            target.url = source.url;
            target.MetadataUrl = source.MetadataUrl;
            target.Name = source.Name;
            target.FileName = source.FileName ?? source.Name;
            target.Description = source.Description;
            target.Hash = source.Hash;
            target.StreamID = source.StreamID;
            target.Path = source.Path;
            target.SemanticPath = source.SemanticPath;
            target.ExpirationDays = source.ExpirationDays;
            target.CreationDate = source.CreationDate;
            target.ClientCreatedDate = source.ClientCreatedDate;
            target.ClientModifiedDate = source.ClientModifiedDate;
            target.ProgenyEditDate = source.ProgenyEditDate;
            target.LastWriteDate = source.LastWriteDate;
            target.ExpirationDate = source.ExpirationDate;
            target.FileSizeBytes = source.FileSizeBytes;
            target.FileSizeInKB = source.FileSizeInKB;
            target.CreatorNameShort = source.CreatorNameShort;
            target.CreatorFirstName = source.CreatorFirstName;
            target.CreatorLastName = source.CreatorLastName;
            target.IsHidden = source.IsHidden;
            target.HasPendingDeletion = source.HasPendingDeletion;
            target.Favorite = source.Favorite;
            target.Virtual = source.Virtual;
            target.Creator = source.Creator;
            target.Owner = source.Owner;
            target.Parent = source.Parent;
            target.Zone = source.Zone;
            target.Info = source.Info;
            target.Metadata = source.Metadata;
        }
    }
}
