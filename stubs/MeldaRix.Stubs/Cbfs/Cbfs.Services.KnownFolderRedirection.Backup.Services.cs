// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection): cleaning old backups of the known folders.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection
{
    /// <summary>
    /// Backups of known folders are kept as folders under "KnownFolderBackups" in the app's local
    /// storage folder. The background clean-up deletes those not written to for
    /// <see cref="MaxBackupAge"/>; disposing stops a clean-up that is running.
    /// </summary>
    public class FolderBackupService : IFolderBackupService
    {
        public const string BackupFolderName = "KnownFolderBackups";
        public static readonly TimeSpan MaxBackupAge = TimeSpan.FromDays(30);

        private readonly ISettingsProvider settingsProvider;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly object gate = new object();
        private Task? cleanup;
        private bool disposed;

        public FolderBackupService(ISettingsProvider settingsProvider)
        {
            this.settingsProvider = settingsProvider;
        }

        public string BackupRootPath => Path.Combine(settingsProvider.LocalStorageRootDirectoryPath, BackupFolderName);

        public void StartBackgroundCleanup()
        {
            lock (gate)
            {
                if (disposed || (cleanup != null && !cleanup.IsCompleted))
                {
                    return;
                }

                CancellationToken token = cancellation.Token;
                string root = BackupRootPath;
                cleanup = Task.Run(() => DeleteOldBackups(root, token), token);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
            }

            cancellation.Cancel();
            cancellation.Dispose();
        }

        private static void DeleteOldBackups(string root, CancellationToken token)
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            DateTime oldest = DateTime.UtcNow - MaxBackupAge;
            foreach (string backup in Directory.EnumerateDirectories(root))
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    if (Directory.GetLastWriteTimeUtc(backup) < oldest)
                    {
                        Directory.Delete(backup, true);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // In use or protected: left for the next clean-up.
                }
            }
        }
    }
}
