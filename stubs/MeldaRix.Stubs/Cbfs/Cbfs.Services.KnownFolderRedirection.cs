// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection), which is not in this repo.
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection
{
    /// <summary>Moves known folders (Documents, Desktop...) into the drive and back.</summary>
    public interface IKnownFolderService
    {
        Task RedirectConfiguredFolders();

        void RestoreConfiguredFoldersToPreviousPaths();

        /// <summary>Raised with true when a restore of the folders starts and false when it ends.</summary>
        event EventHandler<bool> RestoreFoldersStateChange;
    }

    /// <summary>Backs up the known folders and cleans old backups.</summary>
    public interface IFolderBackupService : IDisposable
    {
        void StartBackgroundCleanup();
    }
}
