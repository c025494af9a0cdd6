// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.GPO), which is not in this repo.
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Cbfs.GPO
{
    public enum AutoCheckOutMode
    {
        Disabled,
        Prompt,
        Silent,
    }

    public enum UpdateMode
    {
        Automatic,
        Notify,
        Disabled,
    }

    /// <summary>The account that group policy names.</summary>
    public struct MeldaRixAccount
    {
        public MeldaRixAccount(string subdomain, string appControlPlane)
        {
            Subdomain = subdomain;
            AppControlPlane = appControlPlane;
        }

        public string Subdomain { get; }

        public string AppControlPlane { get; }
    }

    /// <summary>A drive mount point that group policy names.</summary>
    public class GpoMountPoint
    {
        public GpoMountPoint(string mountPointPath)
        {
            MountPointPath = mountPointPath;
        }

        public string MountPointPath { get; }
    }

    /// <summary>A known folder (Desktop, Documents...) that group policy redirects into the drive.</summary>
    public class GpoFolderRedirection
    {
        public GpoFolderRedirection(string folderName, string targetPath)
        {
            FolderName = folderName;
            TargetPath = targetPath;
        }

        public string FolderName { get; }

        public string TargetPath { get; }

        public bool IsDesktopFolder => string.Equals(FolderName, "Desktop", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Settings set by group policy.</summary>
    public interface IGpoService
    {
        bool HasValidGpoConfig { get; }

        bool? EnableApplication { get; }

        MeldaRixAccount? Account { get; }

        bool AlwaysRestartOnLogout { get; }

        bool? ClearCacheOnLogout { get; }

        int? CacheSizeInMB { get; }

        string? CacheLocation { get; }

        bool UseCacheLocationForDatabases { get; }

        long LogsFolderSizeInMB { get; }

        bool DisableTutorial { get; }

        UpdateMode AutoUpdateMode { get; }

        IReadOnlyList<GpoMountPoint> MountPoints { get; }
    }

    /// <summary>Group policy settings held in memory; with none set, every value is the default.</summary>
    public class GpoService : IGpoService
    {
        public bool HasValidGpoConfig { get; set; } = true;

        public bool? EnableApplication { get; set; }

        public MeldaRixAccount? Account { get; set; }

        public bool AlwaysRestartOnLogout { get; set; }

        public bool? ClearCacheOnLogout { get; set; }

        public int? CacheSizeInMB { get; set; }

        public string? CacheLocation { get; set; }

        public bool UseCacheLocationForDatabases { get; set; }

        public long LogsFolderSizeInMB { get; set; } = 100;

        public bool DisableTutorial { get; set; }

        public UpdateMode AutoUpdateMode { get; set; } = UpdateMode.Automatic;

        public List<GpoMountPoint> MountPointList { get; } = new List<GpoMountPoint>();

        public IReadOnlyList<GpoMountPoint> MountPoints => MountPointList;
    }
}
