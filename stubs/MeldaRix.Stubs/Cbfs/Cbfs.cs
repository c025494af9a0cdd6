// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs), which is not in this repo.
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Enums;

namespace MeldaRix.Client.Windows.Cbfs
{
    /// <summary>Process-wide values of the sync engine.</summary>
    public static class Globals
    {
        public static string AppName { get; set; } = "MeldaRix";

        public static string AppTitle { get; set; } = "MeldaRix";

        public static string InformationalVersionNumber { get; set; } =
            typeof(Globals).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(Globals).Assembly.GetName().Version.ToString();

        public static string? ToolVersion { get; set; } = typeof(Globals).Assembly.GetName().Version?.ToString();

        public static string OSversion { get; set; } = Environment.OSVersion.VersionString;

        public static string PlatformArchitecture { get; set; } = Environment.Is64BitProcess ? "x64" : "x86";

        public static bool IsWopiCoEditingEnabled { get; set; }

        public static bool ShowEnvironmentSwitcher { get; set; }

        public static bool SaveProxyCredentials { get; set; } = true;

        public static TimeSpan UpdateLoopFrequency { get; set; } = TimeSpan.FromHours(4);

        public static string EnsDeviceId { get; set; } = Guid.NewGuid().ToString("N");
    }

    /// <summary>Writes the content of a file of the drive or of the storage service to a stream.</summary>
    public interface IDownloader
    {
        Task Download(MeldaRix.Client.Windows.Models.App.IFileSystemItemBase item, Stream destination);
    }

    /// <summary>Which file-system driver backs the drive.</summary>
    public interface IDriverSettingsProvider
    {
        DriverType DriverType { get; }
    }

    /// <summary>The drive: mounts a root folder and serves it.</summary>
    public interface IFilesystemProvider
    {
        /// <summary>Raised when the drive is mounted (true) or unmounted (false).</summary>
        event EventHandler<bool> MountChanged;

        Task LoadAsync();

        Task Mount();

        bool IsMounted();

        string GetCurrentMountPoint();

        Task UnloadAsync(FileSystemUnloadMode mode);
    }

    /// <summary>A drive over a local folder: the mount point is a local directory; loading the drive mounts it.</summary>
    public class LocalFolderFilesystemProvider : IFilesystemProvider
    {
        private readonly string mountPoint;
        private bool mounted;

        public LocalFolderFilesystemProvider(string mountPoint)
        {
            this.mountPoint = mountPoint;
        }

        public event EventHandler<bool>? MountChanged;

        public Task LoadAsync()
        {
            Directory.CreateDirectory(mountPoint);
            SetMounted(true);
            return Task.CompletedTask;
        }

        public Task Mount() => LoadAsync();

        public bool IsMounted() => mounted && Directory.Exists(mountPoint);

        public string GetCurrentMountPoint() => mountPoint;

        public Task UnloadAsync(FileSystemUnloadMode mode)
        {
            SetMounted(false);
            if (mode == FileSystemUnloadMode.ClearDiskCache && Directory.Exists(mountPoint))
            {
                Directory.Delete(mountPoint, true);
            }

            return Task.CompletedTask;
        }

        private void SetMounted(bool value)
        {
            if (mounted != value)
            {
                mounted = value;
                MountChanged?.Invoke(this, value);
            }
        }
    }
}
