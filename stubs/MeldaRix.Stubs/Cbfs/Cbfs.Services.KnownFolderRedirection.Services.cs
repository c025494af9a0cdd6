// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection): moving known folders into the drive and back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Mount;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection
{
    /// <summary>
    /// Points the known folders that policy names (multi-string value "KnownFolderRedirection" of the
    /// app's policy key: Desktop, Documents, Pictures, Music, Videos, Downloads) at folders of the
    /// drive, in the user's shell folder settings. The previous paths are kept in the app's key and
    /// written back on restore.
    /// </summary>
    public class KnownFolderService : IKnownFolderService
    {
        public const string PolicyKeyPath = @"SOFTWARE\Policies\MeldaRix\MeldaRix for Windows";
        public const string PolicyValueName = "KnownFolderRedirection";
        private const string ShellFoldersKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";
        private const string BackupKeyPath = @"Software\MeldaRix\MeldaRix for Windows\KnownFolderBackup";

        private static readonly Dictionary<string, string> ShellValueNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Desktop"] = "Desktop",
            ["Documents"] = "Personal",
            ["Pictures"] = "My Pictures",
            ["Music"] = "My Music",
            ["Videos"] = "My Video",
            ["Downloads"] = "{374DE290-123F-4565-9164-39C4925E467B}",
        };

        private readonly IMountPointService mountPointService;

        public KnownFolderService(IMountPointService mountPointService)
        {
            this.mountPointService = mountPointService;
        }

        public event EventHandler<bool>? RestoreFoldersStateChange;

        public Task RedirectConfiguredFolders()
        {
            return Task.Run(() =>
            {
                MountPoint? mountPoint = mountPointService.GetMountPoints().FirstOrDefault();
                if (mountPoint == null)
                {
                    return;
                }

                using (RegistryKey shellFolders = Registry.CurrentUser.CreateSubKey(ShellFoldersKeyPath))
                using (RegistryKey backup = Registry.CurrentUser.CreateSubKey(BackupKeyPath))
                {
                    foreach (string folder in ConfiguredFolders())
                    {
                        if (!ShellValueNames.TryGetValue(folder, out string valueName))
                        {
                            continue;
                        }

                        string target = Path.Combine(mountPoint.LocalDirectory, folder);
                        string? current = shellFolders.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                        if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        Directory.CreateDirectory(target);
                        if (current != null && backup.GetValue(valueName) == null)
                        {
                            backup.SetValue(valueName, current, RegistryValueKind.ExpandString);
                        }

                        shellFolders.SetValue(valueName, target, RegistryValueKind.ExpandString);
                    }
                }
            });
        }

        public void RestoreConfiguredFoldersToPreviousPaths()
        {
            RestoreFoldersStateChange?.Invoke(this, true);
            try
            {
                using (RegistryKey? backup = Registry.CurrentUser.OpenSubKey(BackupKeyPath, true))
                {
                    if (backup == null)
                    {
                        return;
                    }

                    using (RegistryKey shellFolders = Registry.CurrentUser.CreateSubKey(ShellFoldersKeyPath))
                    {
                        foreach (string valueName in backup.GetValueNames())
                        {
                            if (backup.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string previous)
                            {
                                shellFolders.SetValue(valueName, previous, RegistryValueKind.ExpandString);
                            }

                            backup.DeleteValue(valueName, false);
                        }
                    }
                }
            }
            finally
            {
                RestoreFoldersStateChange?.Invoke(this, false);
            }
        }

        private static IEnumerable<string> ConfiguredFolders()
        {
            using (RegistryKey? policy = Registry.LocalMachine.OpenSubKey(PolicyKeyPath) ?? Registry.CurrentUser.OpenSubKey(PolicyKeyPath))
            {
                return policy?.GetValue(PolicyValueName) as string[] ?? new string[0];
            }
        }
    }
}
