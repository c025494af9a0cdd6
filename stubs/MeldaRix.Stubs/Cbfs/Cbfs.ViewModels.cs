// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.ViewModels), which is not in this repo.
using System.IO;
using MeldaRix.Client.Windows.Cbfs.Content;

namespace MeldaRix.Client.Windows.Cbfs.ViewModels
{
    /// <summary>The drive's settings shown on the settings page.</summary>
    public interface IFuseSettingsViewModel
    {
        string CurrentMountPoint { get; }

        void Load();

        void UpdateLocalUserProperties();

        void ResetDefaultForUser();

        void DeleteCacheOnExit();

        void Save();

        void RevertDriveSelection();
    }

    /// <summary>Drive settings over a local folder: the mount point is a local directory.</summary>
    public class FuseSettingsViewModel : IFuseSettingsViewModel
    {
        private readonly string defaultMountPoint;
        private readonly IFileContentService fileContentService;

        public FuseSettingsViewModel(string defaultMountPoint, IFileContentService fileContentService)
        {
            this.defaultMountPoint = defaultMountPoint;
            CurrentMountPoint = defaultMountPoint;
            this.fileContentService = fileContentService;
        }

        public string CurrentMountPoint { get; set; }

        /// <summary>The mount point last saved; a revert goes back to it.</summary>
        public string SavedMountPoint { get; private set; } = string.Empty;

        public void Load()
        {
            Directory.CreateDirectory(CurrentMountPoint);
            SavedMountPoint = CurrentMountPoint;
        }

        public void Save()
        {
            Directory.CreateDirectory(CurrentMountPoint);
            SavedMountPoint = CurrentMountPoint;
        }

        public void RevertDriveSelection()
        {
            if (!string.IsNullOrEmpty(SavedMountPoint))
            {
                CurrentMountPoint = SavedMountPoint;
            }
        }

        public void UpdateLocalUserProperties()
        {
            Directory.CreateDirectory(CurrentMountPoint);
        }

        public void ResetDefaultForUser()
        {
            CurrentMountPoint = defaultMountPoint;
        }

        /// <summary>Clears the disposable cache: the content copies that no program holds open.</summary>
        public void DeleteCacheOnExit()
        {
            fileContentService.ClearDisposable().Wait();
        }
    }
}
