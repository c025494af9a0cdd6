// Stand-in for the product's shared Windows app models (MeldaRix.Client.Windows.Models.App), which are not in this repo.
using System;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Models.App
{
    /// <summary>
    /// What every file or folder shown by the drive has: its name and where it sits.
    /// </summary>
    public interface IFileSystemItemBase
    {
        FileName Name { get; }

        InternalPath ParentPath { get; }

        DateTime? CreationDate { get; }

        DateTime? LastWriteDate { get; }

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

        LocalId? LocalId { get; }

        MountPointPath LocalPath { get; }
    }

    /// <summary>
    /// A resource of the Oakwood storage, known by its resource id.
    /// </summary>
    public interface IFileSystemOakwoodItem : IFileSystemItemBase
    {
        string Rid { get; }
    }

    /// <summary>
    /// Common state of a local file or folder of the file-sharing service.
    /// </summary>
    public abstract class FileSystemItem : IFileSystemItem
    {
        public string Id { get; set; }

        public FileName Name { get; set; }

        public FileName FileName { get; set; }

        public string Description { get; set; }

        public InternalPath ParentPath { get; set; }

        public InternalPath Path => this.ParentPath.GetChildPath(this.Name);

        public LocalId? LocalId { get; set; }

        public MountPointPath LocalPath { get; set; }

        public DateTime? CreationDate { get; set; }

        public DateTime? LastWriteDate { get; set; }

        public long? FileSizeBytes { get; set; }

        public string Hash { get; set; }
    }

    public class FileSystemFile : FileSystemItem, IFileSystemFileBase
    {
        public bool? HasMultipleVersions { get; set; }
    }

    public class FileSystemFolder : FileSystemItem, IFileSystemFolderBase
    {
    }

    /// <summary>
    /// Common state of an Oakwood resource shown by the drive.
    /// </summary>
    public abstract class FileSystemOakwoodItem : IFileSystemOakwoodItem
    {
        public string Rid { get; set; }

        public FileName Name { get; set; }

        public InternalPath ParentPath { get; set; }

        public InternalPath Path => this.ParentPath.GetChildPath(this.Name);

        public DateTime? CreationDate { get; set; }

        public DateTime? LastWriteDate { get; set; }

        public long? FileSizeBytes { get; set; }

        public string Hash { get; set; }
    }

    public class FileSystemOakwoodFile : FileSystemOakwoodItem, IFileSystemFileBase
    {
        public bool IsVersioned { get; set; }
    }

    public class FileSystemOakwoodFolder : FileSystemOakwoodItem, IFileSystemFolderBase
    {
    }

    /// <summary>
    /// One resource (or one version of it) as the Oakwood storage returns it.
    /// </summary>
    public class OakwoodItem
    {
        public string Rid { get; set; }

        public string Name { get; set; }

        public DateTime? CreatedDate { get; set; }

        public DateTime? LastModifiedDate { get; set; }

        public bool IsVersioned { get; set; }

        public long? SizeInBytes { get; set; }

        public string FileHash { get; set; }
    }
}
