/*
 * Works out how the cache disk's space splits between Obrotro files, other used space and free
 * space, as byte counts and as fractions of the total. Load first adds the file content service's
 * bytes to the saved sync selection size, then asks the file system helper about the disk that
 * holds the content cache path. That query writes the free and total counts straight into the two
 * unsigned fields. If the query fails, or the view model is reset, every count goes back to zero
 * and every ratio then reads 0.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Configuration.Cache;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class DiskUsageViewModel : SFViewModelBase
    {
        private readonly IFileContentService fileContentService;
        private readonly IFileSystemHelper fileSystemHelper;
        private readonly IContentCachePathProvider contentCachePathProvider;
        private readonly SyncSelectionViewModel syncSelectionViewModel;

        /// <summary>
        /// Raw byte counts filled through out parameters in Load; TotalSpace and FreeSpace expose
        /// them cast to long.
        /// </summary>
        private ulong totalSpace;
        private ulong freeSpace;

        private long spaceUsedByObrotroFiles;

        public DiskUsageViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IFileContentService fileContentService,
            IFileSystemHelper fileSystemHelper,
            IContentCachePathProvider contentCachePathProvider,
            IIdentityService identityService,
            SyncSelectionViewModel syncSelectionViewModel)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.fileContentService = fileContentService;
            this.fileSystemHelper = fileSystemHelper;
            this.contentCachePathProvider = contentCachePathProvider;
            this.syncSelectionViewModel = syncSelectionViewModel;
        }

        public void Load()
        {
            // This sum is set before the disk query, so the figure is assigned even if the query
            // then fails, and in that case ResetSizes zeroes it again.
            SpaceUsedByObrotroFiles = fileContentService.TotalBytesUsed + syncSelectionViewModel.SavedSyncSelectionSize;
            // A failed query may have written partial values into the out fields, so ResetSizes
            // clears all three counts together.
            if (!fileSystemHelper.TryGetDiskSpace(contentCachePathProvider.CachePath, out freeSpace, out totalSpace))
            {
                ResetSizes();
            }
        }

        public override void Reset()
        {
            base.Reset();
            ResetSizes();
        }

        private void ResetSizes()
        {
            totalSpace = default;
            freeSpace = default;
            SpaceUsedByObrotroFiles = default;
        }

        public long SpaceUsedByObrotroFiles
        {
            get => spaceUsedByObrotroFiles;
            private set
            {
                // Only a real change raises events, and the dependent InUseSpace and both ratios
                // are announced along with the value itself.
                if (spaceUsedByObrotroFiles != value)
                {
                    spaceUsedByObrotroFiles = value;
                    OnPropertyChanged(nameof(InUseSpace));
                    OnPropertyChanged(nameof(InUseSpaceRatio));
                    OnPropertyChanged(nameof(ObrotroFilesSpaceRatio));
                    OnPropertyChanged(nameof(SpaceUsedByObrotroFiles));
                }
            }
        }

        public long TotalSpace => (long)totalSpace;

        public long InUseSpace =>
            TotalSpace - FreeSpace - SpaceUsedByObrotroFiles;

        public long FreeSpace => (long)freeSpace;

        /// <summary>
        /// Each ratio returns 0 while TotalSpace is 0, as after ResetSizes, instead of dividing by
        /// zero. For example, total 500, free 200 and 100 used by Obrotro files give InUseSpace 200
        /// and InUseSpaceRatio 0.4.
        /// </summary>
        public double InUseSpaceRatio =>
            TotalSpace == 0 ? 0 : (double)InUseSpace / TotalSpace;

        public double ObrotroFilesSpaceRatio =>
            TotalSpace == 0 ? 0 : (double)SpaceUsedByObrotroFiles / TotalSpace;

        public double FreeSpaceRatio =>
            TotalSpace == 0 ? 0 : (double)FreeSpace / TotalSpace;
    }
}
