// Stand-in for the product's shared Windows app models (MeldaRix.Client.Windows.Models.App), which are not in this repo.
using System;
using MeldaRix.Client.Windows.Models.Database.Enums;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using ApiFile = MeldaRix.Api.Client.Models.File;
using ApiFolder = MeldaRix.Api.Client.Models.Folder;
using ApiItem = MeldaRix.Api.Client.Models.Item;

namespace MeldaRix.Client.Windows.Models.App
{
    /// <summary>
    /// What every file or folder shown by the drive has: its name, where it sits in the drive and
    /// its local number.
    /// </summary>
    public interface IFileSystemItemBase
    {
        FileName Name { get; }

        FileName FileName { get; }

        InternalPath ParentPath { get; }

        /// <summary>
        /// The item's own path inside the drive (its parent path and its name).
        /// </summary>
        InternalPath LocalPath { get; }

        LocalId LocalId { get; }

        /// <summary>
        /// False for an item that so far exists only on the local disk.
        /// </summary>
        bool ExistsInRemote { get; }

        DateTime? CreationDate { get; set; }

        DateTime? LastWriteDate { get; set; }

        long? FileSizeBytes { get; }

        string Hash { get; }
    }

    public interface IFileSystemFileBase : IFileSystemItemBase
    {
    }

    public interface IFileSystemFolderBase : IFileSystemItemBase
    {
    }

    /// <summary>
    /// An item of the file-sharing service as the drive holds it locally.
    /// </summary>
    public interface IFileSystemItem : IFileSystemItemBase
    {
        string Id { get; }

        Uri url { get; }

        MeldaRix.Api.Client.Models.Favorite Favorite { get; }

        ApiItem Parent { get; }
    }

    /// <summary>
    /// A resource of the Oakwood storage, known by its resource id.
    /// </summary>
    public interface IFileSystemOakwoodItem : IFileSystemItemBase
    {
        string Rid { get; }

        string Etag { get; }
    }

    /// <summary>
    /// A file of the file-sharing service as the drive holds it: the service's file with the
    /// drive's typed name, paths and local number. The typed names and paths read and write the
    /// service model's own fields.
    /// </summary>
    public class FileSystemFile : ApiFile, IFileSystemItem, IFileSystemFileBase
    {
        public new FileName Name
        {
            get => new FileName(base.Name);
            set => base.Name = value.Value;
        }

        public new FileName FileName
        {
            get => new FileName(base.FileName ?? base.Name);
            set => base.FileName = value.Value;
        }

        public new InternalPath ParentPath
        {
            get => new InternalPath(base.ParentPath);
            set => base.ParentPath = value.Value;
        }

        public InternalPath LocalPath => this.ParentPath.GetChildPath(this.Name);

        public LocalId LocalId { get; set; }

        public bool ExistsInRemote => !string.IsNullOrEmpty(this.Id);

        public bool? HasMultipleVersions { get; set; }

        /// <summary>
        /// Forgets the check-out lock after a check-in or a discarded check-out.
        /// </summary>
        public void ClearCheckOutInfo()
        {
            this.LockedBy = null;
            this.FileLockInfo = null;
        }
    }

    /// <summary>
    /// A folder of the file-sharing service as the drive holds it.
    /// </summary>
    public class FileSystemFolder : ApiFolder, IFileSystemItem, IFileSystemFolderBase
    {
        public new FileName Name
        {
            get => new FileName(base.Name);
            set => base.Name = value.Value;
        }

        public new FileName FileName
        {
            get => new FileName(base.FileName ?? base.Name);
            set => base.FileName = value.Value;
        }

        public new InternalPath ParentPath
        {
            get => new InternalPath(base.ParentPath);
            set => base.ParentPath = value.Value;
        }

        public InternalPath LocalPath => this.ParentPath.GetChildPath(this.Name);

        public LocalId LocalId { get; set; }

        public bool ExistsInRemote => !string.IsNullOrEmpty(this.Id);

        /// <summary>
        /// How much of the folder the last crawl found synced.
        /// </summary>
        public SyncState LastCrawlSyncState { get; set; }

        /// <summary>
        /// The folder's address at the service: its url, or one built from its id.
        /// </summary>
        public Uri GetUrl()
        {
            return this.url ?? this.GetObjectUri();
        }
    }

    /// <summary>
    /// Common state of an Oakwood resource shown by the drive.
    /// </summary>
    public abstract class FileSystemOakwoodItem : IFileSystemOakwoodItem
    {
        public string Rid { get; set; }

        public string Etag { get; set; }

        public FileName Name { get; set; }

        public FileName FileName
        {
            get => this.Name;
            set => this.Name = value;
        }

        public InternalPath ParentPath { get; set; }

        public InternalPath LocalPath => this.ParentPath.GetChildPath(this.Name);

        public LocalId LocalId { get; set; }

        public bool ExistsInRemote => !string.IsNullOrEmpty(this.Rid);

        public DateTime? CreationDate { get; set; }

        public DateTime? LastWriteDate { get; set; }

        public long? FileSizeBytes { get; set; }

        public string Hash { get; set; }

        /// <summary>
        /// The storage's virus scan state; -1 marks a virus warning.
        /// </summary>
        public int VirusStatus { get; set; }
    }

    public class FileSystemOakwoodFile : FileSystemOakwoodItem, IFileSystemFileBase
    {
        public bool IsVersioned { get; set; }
    }

    public class FileSystemOakwoodFolder : FileSystemOakwoodItem, IFileSystemFolderBase
    {
        /// <summary>
        /// Which kind of container the folder belongs to.
        /// </summary>
        public ContainerType ContainerType { get; set; }

        /// <summary>
        /// Set for the root folder of a container.
        /// </summary>
        public bool IsContainerRoot { get; set; }

        /// <summary>
        /// Set for a container made before the current storage layout.
        /// </summary>
        public bool IsLegacy { get; set; }

        public bool IsTopLevelContainerFolder()
        {
            return this.IsContainerRoot;
        }

        public bool IsLegacyContainer()
        {
            return this.IsLegacy;
        }
    }

    /// <summary>
    /// One resource (or one version of it) as the Oakwood storage returns it.
    /// </summary>
    public class OakwoodItem
    {
        public string Rid { get; set; }

        public string Etag { get; set; }

        public string Name { get; set; }

        public DateTime? CreatedDate { get; set; }

        public DateTime? LastModifiedDate { get; set; }

        public bool IsVersioned { get; set; }

        public long? SizeInBytes { get; set; }

        public string FileHash { get; set; }
    }
}
