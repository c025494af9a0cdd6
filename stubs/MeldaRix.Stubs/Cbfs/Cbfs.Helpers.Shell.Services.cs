// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Helpers): the file recovery folder and Explorer's restart record.
using System;
using System.IO;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Cbfs.Helpers
{
    /// <summary>Deletes the folder where files that could not be uploaded were kept (<see cref="FileRecoveryOptions.RecoveryPath"/>).</summary>
    public class FileRecoveryHelper : IFileRecoveryHelper
    {
        private readonly FileRecoveryOptions options;

        public FileRecoveryHelper(FileRecoveryOptions options)
        {
            this.options = options;
        }

        public void DeleteRecoveryFolder()
        {
            string path = options.RecoveryPath;
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }

    /// <summary>
    /// Explorer must restart once after the app's shell extension is (re)installed, so it loads the
    /// badges and the context menu. The installer counts its installs in the machine's app key
    /// ("ExplorerRestartCount"); the count of the last restart made for this user is kept in the
    /// user's app key under the same name. A restart is due while the user's count is behind.
    /// </summary>
    public class ExplorerRegistryWrapper : IExplorerRegistryWrapper
    {
        public const string AppKeyPath = @"SOFTWARE\MeldaRix\MeldaRix for Windows";
        public const string RestartCountValueName = "ExplorerRestartCount";

        public bool IsExplorerRestartRequired() => UserRestartCount() < InstallRestartCount();

        public void SetRestartCountForUser()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppKeyPath))
            {
                key.SetValue(RestartCountValueName, InstallRestartCount(), RegistryValueKind.DWord);
            }
        }

        private static int InstallRestartCount()
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(AppKeyPath))
            {
                return ReadCount(key);
            }
        }

        private static int UserRestartCount()
        {
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(AppKeyPath))
            {
                return ReadCount(key);
            }
        }

        private static int ReadCount(RegistryKey? key)
        {
            object? value = key?.GetValue(RestartCountValueName);
            return value != null && int.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out int count) ? count : 0;
        }
    }
}
