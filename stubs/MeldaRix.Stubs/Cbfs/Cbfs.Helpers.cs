// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Helpers), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Cbfs.Helpers
{
    /// <summary>The app's settings in the user's registry hive.</summary>
    public interface IMeldaRixRegistryWrapper
    {
        void SetIEBrowserEmulation(string exeName, int version);

        void SetLaunchOnStartup(bool launchOnStartup);

        string? GetDefaultEmailClient();
    }

    /// <summary>
    /// The app's settings in the registry: start with Windows (the current user's Run key), the embedded browser's
    /// emulation (the current user's FEATURE_BROWSER_EMULATION key) and the default mail client (SOFTWARE\Clients\Mail,
    /// the current user's, else the machine's).
    /// </summary>
    public class MeldaRixRegistryWrapper : IMeldaRixRegistryWrapper
    {
        private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string BrowserEmulationKeyPath = @"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        private const string MailClientsKeyPath = @"SOFTWARE\Clients\Mail";

        /// <summary>Whether the app starts with Windows: the current user's Run key names it.</summary>
        public static bool ShouldLaunchOnStartup()
        {
            using (RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                return run?.GetValue(Globals.AppName) != null;
            }
        }

        public void SetIEBrowserEmulation(string exeName, int version)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(BrowserEmulationKeyPath))
            {
                key.SetValue(exeName, version, RegistryValueKind.DWord);
            }
        }

        /// <summary>Adds the program, started with --autostart, to the current user's Run key, or takes it off.</summary>
        public void SetLaunchOnStartup(bool launchOnStartup)
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            using (Process process = Process.GetCurrentProcess())
            {
                if (launchOnStartup)
                {
                    run.SetValue(Globals.AppName, $"\"{process.MainModule.FileName}\" --autostart");
                }
                else
                {
                    run.DeleteValue(Globals.AppName, false);
                }
            }
        }

        public string? GetDefaultEmailClient()
        {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey? mail = root.OpenSubKey(MailClientsKeyPath))
                {
                    if (mail?.GetValue(string.Empty) is string name && name.Length > 0)
                    {
                        return name;
                    }
                }
            }

            return null;
        }
    }

    /// <summary>Facts about the machine and the configured environment.</summary>
    public interface IEnvironmentHelper
    {
        string GetOSName();

        string? GetVdaVersion();

        string GetEnvironment();

        Version GetWindowsVersion();
    }

    public class EnvironmentHelper : IEnvironmentHelper
    {
        private readonly string environmentName;

        /// <summary>The environment the program was started in (the API client's current one).</summary>
        public EnvironmentHelper()
        {
            this.environmentName = MeldaRix.Client.SFEnvironment.CurrentEnvironment.Name;
        }

        public string GetOSName() => Environment.OSVersion.Platform + " " + Environment.OSVersion.VersionString;

        public string? GetVdaVersion() => Environment.GetEnvironmentVariable("VDA_VERSION");

        public string GetEnvironment() => environmentName;

        public Version GetWindowsVersion() => Environment.OSVersion.Version;
    }

    /// <summary>Process and Explorer helpers.</summary>
    public interface IProcessHelper
    {
        void SelectFileInExplorer(string path);

        void RestartExplorer();

        bool IsProcessRunning(string processName, bool currentUserOnly);

        void KillProcess(string processName, bool currentUserOnly);
    }

    public class ProcessHelper : IProcessHelper
    {
        public void SelectFileInExplorer(string path)
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }

        public void RestartExplorer()
        {
            KillProcess("explorer", true);
        }

        public bool IsProcessRunning(string processName, bool currentUserOnly) => Process.GetProcessesByName(processName).Any();

        public void KillProcess(string processName, bool currentUserOnly)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // The process has already exited.
                }
            }
        }
    }

    /// <summary>Paths under the Favorites folder of the drive.</summary>
    public interface IPathHelper
    {
        /// <summary>The path of the item outside the Favorites folder, for an item seen under Favorites.</summary>
        Task<(bool Success, MeldaRix.Client.Windows.Models.Types.InternalPath Path)> TryGetNonFavoritePath(MeldaRix.Client.Windows.Models.Types.LocalId localId);

        Task<bool> IsPathRootedInFavorites(MeldaRix.Client.Windows.Models.Types.InternalPath path);
    }

    /// <summary>Disk helpers.</summary>
    public interface IFileSystemHelper
    {
        bool TryGetDiskSpace(string path, out ulong freeBytesAvailable, out ulong totalBytes);
    }

    public class FileSystemHelper : IFileSystemHelper
    {
        public bool TryGetDiskSpace(string path, out ulong freeBytesAvailable, out ulong totalBytes)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
                freeBytesAvailable = (ulong)drive.AvailableFreeSpace;
                totalBytes = (ulong)drive.TotalSize;
                return true;
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException)
            {
                freeBytesAvailable = 0;
                totalBytes = 0;
                return false;
            }
        }
    }

    /// <summary>Reads registry values.</summary>
    public interface IRegistryHelper
    {
        object? GetValue(string keyPath, string valueName);

        Microsoft.Win32.RegistryKey? OpenSubKey(Microsoft.Win32.RegistryKey root, string subKeyPath);

        bool TryGetValue<T>(Microsoft.Win32.RegistryKey key, string valueName, out T value);
    }

    /// <summary>The folder where files that could not be uploaded are kept.</summary>
    public interface IFileRecoveryHelper
    {
        void DeleteRecoveryFolder();
    }

    /// <summary>Explorer settings in the registry.</summary>
    public interface IExplorerRegistryWrapper
    {
        bool IsExplorerRestartRequired();

        void SetRestartCountForUser();
    }

    /// <summary>Moves the content cache from its former location when needed.</summary>
    public interface IContentCacheMigrationHelper
    {
        Task RunMigrationIfNeeded();
    }

    /// <summary>Moves the old cache folder to the new one when only the old one exists.</summary>
    public class ContentCacheMigrationHelper : IContentCacheMigrationHelper
    {
        private readonly string oldCachePath;
        private readonly string newCachePath;

        public ContentCacheMigrationHelper(string oldCachePath, string newCachePath)
        {
            this.oldCachePath = oldCachePath;
            this.newCachePath = newCachePath;
        }

        public Task RunMigrationIfNeeded()
        {
            return Task.Run(() =>
            {
                if (Directory.Exists(oldCachePath) && !Directory.Exists(newCachePath))
                {
                    string? parent = Path.GetDirectoryName(newCachePath);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    Directory.Move(oldCachePath, newCachePath);
                }
            });
        }
    }

    /// <summary>Reads facts from the resource ids (rids) of the storage service.</summary>
    public static class OakwoodRidHelper
    {
        /// <summary>The container named by the rid's first segment (before ':' or '/'); Client when it names none.</summary>
        public static MeldaRix.Client.Windows.Models.Database.Enums.ContainerType GetContainerType(string rid)
        {
            string first = (rid ?? string.Empty).Split(new[] { ':', '/' }, 2)[0];
            return Enum.TryParse(first, true, out MeldaRix.Client.Windows.Models.Database.Enums.ContainerType type)
                ? type
                : MeldaRix.Client.Windows.Models.Database.Enums.ContainerType.Client;
        }
    }

    /// <summary>Turns the server's semantic paths ("/Folder/Sub/File") into paths of the drive.</summary>
    public static class SemanticPathHelper
    {
        public static MeldaRix.Client.Windows.Models.Types.InternalPath GetInternalPath(string semanticPath)
        {
            return new MeldaRix.Client.Windows.Models.Types.InternalPath(semanticPath ?? string.Empty);
        }
    }

    /// <summary>Byte counts in binary units (1 KB = 1024 bytes).</summary>
    public static class Bytes
    {
        private const long KB = 1024;
        private const long MB = KB * 1024;
        private const long GB = MB * 1024;

        public static long FromKB(long kilobytes) => kilobytes * KB;

        public static long FromMB(long megabytes) => megabytes * MB;

        public static long FromGB(long gigabytes) => gigabytes * GB;

        /// <summary>Whole megabytes in the byte count (rounded down).</summary>
        public static long ToMB(ulong bytes) => (long)(bytes / (ulong)MB);
    }
}
