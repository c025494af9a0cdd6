/*
 * Backs a version-history view for one file, which is either a V3 item whose versions come from an
 * OData stream or an Oakwood item whose versions come from a paged resource service. LoadAsync
 * caches whether the file may be read, then fills the matching versions collection, newest entry
 * first and marked current. Delete works in two steps: DeleteVersionCommand only announces how
 * many versions are selected, and DeleteVersionConfirmationCommand then deletes them, updates the
 * lists and sends a result message. OpenVersionCommand downloads the single selected version into
 * a per-hash cache folder under local storage and opens it from there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using AutoNotifier;

using GalaSoft.MvvmLight.Messaging;

using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Extensions;

using MeldaRix.Client.Commands;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;

using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class VersionsViewModel : SFViewModelBase
    {
        /// <summary>
        /// Read permission for the viewed file, computed once by
        /// PreFetchCanExecuteOpenVersionCommandAsync during LoadAsync, so
        /// CanExecuteOpenVersionCommand can answer without calling the permission service on every
        /// query.
        /// </summary>
        bool canOpenVersion;

        /// <summary>
        /// Raw Oakwood version records, gathered across every page loaded so far.
        /// DeleteOakwoodItemsAsync uses them to map the selected view models back to records by
        /// Rid.
        /// </summary>
        private List<OakwoodItem> oakwoodFileVersions;

        private readonly ILocalItemService localItemService;

        private readonly IPermissionService permissionService;

        private readonly ICapabilityService capabilityService;

        private readonly ISettingsProvider settingsProvider;

        private readonly IOakwoodResourceService oakwoodResourceService;
 
        #region Properties
        /// <summary>
        /// Identifies the viewed item and is derived from it by SfWindowsItemViewModel.GetItemKey
        /// in the constructor.
        /// </summary>
        public string Key { get; }
        public IFileSystemItemBase Item { get; }
        public ObservableCollection<ItemVersionViewModel> V3ItemVersions { get; }
        public ObservableCollection<ItemVersionViewModel> V3SelectedVersions { get; }
        /// <summary>
        /// Only one of the two version lists is relevant for a given item; these flags pick the
        /// list by the item's runtime type.
        /// </summary>
        public bool ShowV3ItemVersions => Item is FileSystemFile;
        public ObservableCollection<OakwoodItemVersionViewModel> OakwoodItemVersions { get; }
        ObservableCollection<OakwoodItemVersionViewModel> oakwoodSelectedVersions;
        /// <summary>
        /// The setter raises PropertyChanged only when the collection reference itself changes.
        /// Adding or clearing entries in place does not raise it.
        /// </summary>
        public ObservableCollection<OakwoodItemVersionViewModel> OakwoodSelectedVersions
        {
            get => oakwoodSelectedVersions;
            set
            {
                if (oakwoodSelectedVersions != value)
                {
                    oakwoodSelectedVersions = value;
                    OnPropertyChanged();
                }
            }
        }
        public bool ShowOakwoodItemVersions => Item is FileSystemOakwoodItem;
        #endregion

        #region DeleteVersionCommand
        RelayCommand deleteVersionCommand;
        [AutoCommand]
        public RelayCommand DeleteVersionCommand
        {
            get
            {
                return deleteVersionCommand ?? (deleteVersionCommand = new RelayCommand(ExecuteDeleteVersionCommand, CanExecuteDeleteVersionCommand));
            }
        }

        /// <summary>
        /// Deleting needs at least one selected version in either list, no work in progress, and
        /// delete permission on the viewed item. Any other item type returns false.
        /// </summary>
        protected bool CanExecuteDeleteVersionCommand()
        {
            if ((V3SelectedVersions.Count == 0 && OakwoodSelectedVersions.Count == 0) || IsBusy)
            {
                return false;
            }

            if (Item == null)
            {
                return false;
            }

            switch (Item)
            {
                case FileSystemOakwoodItem oakwoodItem:
                    return permissionService.CanDelete(oakwoodItem);
                case FileSystemFile fileSystemFile:
                    // The parent is cast to Folder with "as", so the permission service receives
                    // null when the parent is not a Folder.
                    return permissionService
                        .CanDelete(fileSystemFile, fileSystemFile.Parent as global::MeldaRix.Api.Client.Models.Folder);
                default:
                    return false;
            }
        }

        /// <summary>
        /// This only asks for confirmation by sending the count; the actual deletion happens in
        /// ExecuteDeleteVersionConfirmationCommand. When both lists have selections, the V3 count
        /// is reported.
        /// </summary>
        public void ExecuteDeleteVersionCommand()
        {
            if (V3SelectedVersions.Count > 0)
            {
                MessengerInstance.Send(new Messages.DeleteItemVersionsStartMessage(V3SelectedVersions.Count));
            }
            else
            {
                MessengerInstance.Send(new Messages.DeleteItemVersionsStartMessage(OakwoodSelectedVersions.Count));
            }
        }

        #endregion

        #region DeleteVersionConfirmationCommand

        AsyncRelayCommand deleteVersionConfirmationCommand;
        [AutoCommand]
        public AsyncRelayCommand DeleteVersionConfirmationCommand
        {
            get
            {
                return deleteVersionConfirmationCommand ?? (deleteVersionConfirmationCommand = new AsyncRelayCommand(ExecuteDeleteVersionConfirmationCommand));
            }
        }

        /// <summary>
        /// Runs the deletion for whichever list has selections, checking V3 first. Failures are
        /// reported as handled exceptions rather than rethrown, and the analytics event is sent in
        /// finally, so it fires whether the delete succeeded or not.
        /// </summary>
        protected async Task ExecuteDeleteVersionConfirmationCommand()
        {
            try
            {
                var refreshContext = new RefreshContext(CallerIdentity.User, CallerAction.DeleteVersion);
                var internalActionService = ServiceLocator.Current.GetInstance<IInternalActionService>();

                if (V3SelectedVersions.Count > 0)
                {
                    await DeleteV3VersionsAsync(refreshContext, internalActionService);
                }
                else if (OakwoodSelectedVersions.Count > 0)
                {
                    await DeleteOakwoodVersionsAsync(refreshContext, internalActionService);
                }
            }
            catch (Exception exception)
            {
                AppService.ReportingService.HandledException(exception);
            }
            finally
            {
                AnalyticsService.SendTrackEvent(AnalyticsService.Events.Details.DeleteVersion);
            }
        }

        private async Task DeleteV3VersionsAsync(RefreshContext refreshContext, IInternalActionService internalActionService)
        {
            // A copy of the selection is taken because items are later removed from V3ItemVersions
            // while this list is iterated. Example: with 3 versions loaded and 2 selected,
            // removeAll is false; 1 version remains, so HasMultipleVersions becomes false.
            List<ItemVersionViewModel> versionsToBeDeleted = V3SelectedVersions.ToList();
            // Entry 0 is the current version (see LoadVersionsAsync). Deleting it changes which
            // version the folder listing shows, which is why the parent folder is refreshed after
            // a successful delete.
            bool removeCurrent = versionsToBeDeleted.Any(i => i.IsCurrent);
            bool removeAll = (versionsToBeDeleted.Count == V3ItemVersions.Count);

            // The "as" cast yields a null file for non-file items. This method is reached only
            // when V3 selections exist, and those are loaded only for V3 items.
            var file = Item as FileSystemFile;
            global::MeldaRix.Api.Client.Models.Folder parentFolder = file.Parent as global::MeldaRix.Api.Client.Models.Folder;

            var itemCapabilities = await capabilityService.GetCapabilitiesAsync(file, false);

            var deleteActionResult = await ActionService.FolderActions.DeleteChildItemsAsync(
                parentFolder,
                versionsToBeDeleted.Select(i => i.Item),
                true,
                itemCapabilities);
            // The local list and the file's versioned flag are changed only after the service
            // reports success. On failure the view keeps its current state.
            if (deleteActionResult.Success)
            {
                foreach (ItemVersionViewModel item in versionsToBeDeleted)
                {
                    V3ItemVersions.Remove(item);
                }

                if (removeCurrent)
                {
                    await internalActionService.RefreshFolderById(refreshContext, ((IFileSystemItem)Item).Parent.Id);
                }

                (Item as FileSystemFile).HasMultipleVersions = (V3ItemVersions.Count > 1);
                MessengerInstance.Send(new Messages.ItemVersionsDeletedMessage(versionsToBeDeleted.Count, removeAll));
            }
        }

        private async Task DeleteOakwoodVersionsAsync(RefreshContext refreshContext, IInternalActionService internalActionService)
        {
            // Same flow as the V3 path, but the parent folder is refreshed by path instead of by
            // id, and the file's IsVersioned flag is updated in place of HasMultipleVersions.
            List<OakwoodItemVersionViewModel> versionsToBeDeleted = OakwoodSelectedVersions.ToList();
            bool removeCurrent = versionsToBeDeleted.Any(i => i.IsCurrent);
            bool removeAll = versionsToBeDeleted.Count == OakwoodItemVersions.Count;

            var deleteActionResult = await DeleteOakwoodItemsAsync(versionsToBeDeleted);

            if (deleteActionResult.Success)
            {
                foreach (OakwoodItemVersionViewModel item in versionsToBeDeleted)
                {
                    OakwoodItemVersions.Remove(item);
                }

                if (removeCurrent)
                {
                    await internalActionService.RefreshFolderByPath(refreshContext, Item.ParentPath);
                }

                (Item as FileSystemOakwoodFile).IsVersioned = OakwoodItemVersions.Count > 1;
                MessengerInstance.Send(new Messages.ItemVersionsDeletedMessage(versionsToBeDeleted.Count, removeAll));
            }
        }

        /// <summary>
        /// Runs the service call inside SafeAction and builds the result from the viewed file plus
        /// the exception SafeAction captured, so the caller's Success check reflects that
        /// exception. Only selections whose Rid matches a loaded record are sent; if nothing
        /// matches, the service is not called.
        /// </summary>
        private async Task<Core.Actions.ActionResult> DeleteOakwoodItemsAsync(List<OakwoodItemVersionViewModel> versionsToBeDeleted)
        {
            IList<FileSystemOakwoodFile> itemsDeleted = new List<FileSystemOakwoodFile>();

            var actionResult = await new Core.Actions.SafeAction(async () =>
            {
                var versionsInItem = oakwoodFileVersions.Where(oakwoodItem => versionsToBeDeleted.Any(version => version.Item.Rid == oakwoodItem.Rid)).ToList();
                if (versionsInItem.Any())
                {
                    await oakwoodResourceService.DeleteItemVersions(versionsInItem);
                }
            });

            itemsDeleted.Add(Item as FileSystemOakwoodFile);

            return Core.Actions.ActionResult.Create(itemsDeleted, actionResult.Exception);
        }

        #endregion

        #region OpenVersionCommand

        AsyncRelayCommand openVersionCommand;
        [AutoCommand]
        public AsyncRelayCommand OpenVersionCommand
        {
            get
            {
                return openVersionCommand ?? (openVersionCommand = new AsyncRelayCommand(ExecuteOpenVersionCommand, CanExecuteOpenVersionCommand));
            }
        }

        /// <summary>
        /// Enabled when read permission was granted at load, not busy, and exactly one version is
        /// selected in either list.
        /// </summary>
        protected bool CanExecuteOpenVersionCommand()
        {
            if (canOpenVersion)
            {
                // User can only download one version at a time
                if (V3SelectedVersions.Count == 1 || OakwoodSelectedVersions.Count == 1)
                {
                    return !(IsBusy);
                }
            }

            return false;
        }

        /// <summary>
        /// Despite its name, this method is synchronous. It stores the permission result and then
        /// raises CanExecuteChanged so bound controls pick up the cached value. For Oakwood files,
        /// GetParent resolves the parent folder, and it can throw if the parent is not found
        /// locally.
        /// </summary>
        private void PreFetchCanExecuteOpenVersionCommandAsync()
        {
            switch (Item)
            {
                case FileSystemFile fileSystemFile:
                    canOpenVersion = permissionService
                    .CanRead(fileSystemFile, fileSystemFile.Parent as global::MeldaRix.Api.Client.Models.Folder);
                    break;
                case FileSystemOakwoodFile oakwoodFile:
                    canOpenVersion = permissionService
                        .CanRead(oakwoodFile, GetParent(Item as FileSystemOakwoodItem));
                    break;
                default:
                    canOpenVersion = false;
                    break;
            }

            OpenVersionCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Example of the guard: V3=1 and Oakwood=0 passes. V3=0 and Oakwood=0 returns, and so does
        /// V3=2 with Oakwood=0.
        /// </summary>
        protected async Task ExecuteOpenVersionCommand()
        {
            if ((V3SelectedVersions.Count != 1 && OakwoodSelectedVersions.Count == 0)
                || (OakwoodSelectedVersions.Count != 1 && V3SelectedVersions.Count == 0))
            {
                return;
            }

            try
            {
                IsBusy = true;

                // The cache path depends on the version's hash and name, so a version downloaded
                // earlier is reused when the file already exists at that path.
                var path = V3SelectedVersions.Count == 1
                    ? GetPathForVersion(V3SelectedVersions[0].Item.Name, ((File)(V3SelectedVersions[0].Item)).Hash)
                    : GetPathForVersion(OakwoodSelectedVersions[0].Item.Name.ToString(), OakwoodSelectedVersions[0].Item.Hash);

                if (!System.IO.File.Exists(path))
                {
                    try
                    {
                        // If the download throws, the partly written file is deleted so the
                        // File.Exists check does not later treat it as a complete cached copy. The
                        // exception is then rethrown to the outer handler.
                        await DownloadFile(path);
                    }
                    catch
                    {
                        System.IO.File.Delete(path);
                        throw;
                    }
                }

                OpenFile(path);
                IsBusy = false;
            }
            catch (Exception exception)
            {
                // Errors clear the busy flag, are reported, and are shown to the user as one
                // generic message that the previous version could not be opened.
                IsBusy = false;

                AppService.ReportingService.HandledException(exception);

                MessengerInstance.Send<Core.Messages.ErrorMessage>(
                    new Core.Messages.ErrorMessage(
                        new Core.Exceptions.UserDisplayableException(AppResources.Versions_PreviousVersionDoesntOpen)));
            }
            finally
            {
                AnalyticsService.SendTrackEvent(AnalyticsService.Events.Details.OpenVersion);
            }
        }

        private string GetPathForVersion(string fileName, string fileHash)
        {
            var localStorageRootDirectoryPath = settingsProvider.LocalStorageRootDirectoryPath;
            #region Create Versions Directory
            var versionsRootDirectoryPath = System.IO.Path.Combine(localStorageRootDirectoryPath, "Versions");
            if (!System.IO.Directory.Exists(versionsRootDirectoryPath))
            {
                System.IO.Directory.CreateDirectory(versionsRootDirectoryPath);
            }
            #endregion

            #region Create Directory For Specific FileVersion
            var fileVersionDirectoryPath = System.IO.Path.Combine(versionsRootDirectoryPath, fileHash);
            // allowSame is true here, so a hash that resolves to the Versions folder itself is
            // accepted. The file-name check below passes false, so the name must resolve to a path
            // strictly below the hash folder.
            if (!IsWithinDirectory(fileVersionDirectoryPath, versionsRootDirectoryPath, true))
            {
                throw new InvalidOperationException("The version hash does not resolve to a folder inside the versions directory.");
            }

            if (!System.IO.Directory.Exists(fileVersionDirectoryPath))
            {
                System.IO.Directory.CreateDirectory(fileVersionDirectoryPath);
            }
            #endregion

            var versionFilePath = System.IO.Path.Combine(fileVersionDirectoryPath, fileName);
            if (!IsWithinDirectory(versionFilePath, fileVersionDirectoryPath, false))
            {
                throw new InvalidOperationException("The version file name does not resolve to a file inside its version directory.");
            }

            return versionFilePath;
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath, which resolves ".." segments, and trailing
        /// separators are trimmed. The comparison ignores case. Example: the directory
        /// C:\R\Versions with the path C:\R\Versions\..\x resolves to C:\R\x, which does not start
        /// with "C:\R\Versions\", so the result is false.
        /// </summary>
        private static bool IsWithinDirectory(string path, string directory, bool allowSame)
        {
            var fullDirectory = System.IO.Path.GetFullPath(directory)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
            var fullPath = System.IO.Path.GetFullPath(path)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

            if (allowSame && string.Equals(fullPath, fullDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A separator is appended before the prefix test, so a sibling such as C:\R\VersionsX
            // does not count as inside C:\R\Versions.
            return fullPath.StartsWith(fullDirectory + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private void OpenFile(string filePath)
        {
            // The cached copy is marked read-only before it is started, so edits made in the
            // opening application do not change the copy that later opens reuse.
            System.IO.File.SetAttributes(filePath, System.IO.FileAttributes.ReadOnly);

            System.Diagnostics.Process.Start(filePath);
        }

        private async Task DownloadFile(string filePath)
        {
            // FileShare.Read lets other readers open the file while it is being written.
            // OpenOrCreate writes into any file that already exists at the path.
            using (System.IO.Stream writeStream = System.IO.File.Open(filePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read))
            {
                var downloader = ServiceLocator.Current.GetInstance<IDownloader>();
                if (Item is IFileSystemItem)
                {
                    // V3 versions are first converted into a file-system model without a path,
                    // because the downloader takes a FileSystemFile. Oakwood versions are passed
                    // as they are.
                    var path = new global::MeldaRix.Client.Windows.Models.Converters.ModelConverter(null).ToFileSystemItemWithoutPath(V3SelectedVersions[0].Item);
                    await downloader.Download(path as FileSystemFile, writeStream);
                }
                else if (Item is FileSystemOakwoodFile)
                {
                    await downloader.Download(OakwoodSelectedVersions[0].Item, writeStream);
                }
            }
        }

        /// <summary>
        /// Looks up the parent of the item's local path in the local item service and throws
        /// VirtualFileNotFoundException if none is found. If the entry found is not an Oakwood
        /// folder, the "as" cast returns null.
        /// </summary>
        private FileSystemOakwoodFolder GetParent(FileSystemOakwoodItem fsItem)
        {
            var localPath = fsItem.LocalPath;
            var parentPath = localPath.GetParentPath();
            var virtualFile = localItemService.Get(parentPath)
                ?? throw new Cbfs.Exceptions.VirtualFileNotFoundException("Parent folder not found", parentPath.ToString());

            return virtualFile as FileSystemOakwoodFolder;
        }

        #endregion

        #region OnPropertyChanged
        /// <summary>
        /// Subscribed in the constructor. It re-evaluates command availability whenever the
        /// selection, the busy state or the item changes, so buttons enable and disable without
        /// polling.
        /// </summary>
        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "V3SelectedVersions":
                    deleteVersionCommand?.RaiseCanExecuteChanged();
                    openVersionCommand?.RaiseCanExecuteChanged();
                    break;
                case "OakwoodSelectedVersions":
                    deleteVersionCommand?.RaiseCanExecuteChanged();
                    openVersionCommand?.RaiseCanExecuteChanged();
                    break;
                case "IsBusy":
                    deleteVersionCommand?.RaiseCanExecuteChanged();
                    openVersionCommand?.RaiseCanExecuteChanged();
                    break;
                case "Item":
                    deleteVersionCommand?.RaiseCanExecuteChanged();
                    break;
            }
        }
        #endregion
        public VersionsViewModel(IFileSystemItemBase item,
            IAppService appService,
            IPermissionService permissionService,
            ICapabilityService capabilityService,
            IMessenger messenger,
            Core.Services.IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            ISettingsProvider settingsProvider,
            IOakwoodResourceService oakwoodResourceService,
            ILocalItemService localItemService) : base(appService, messenger, dispatcherService, identityService)
        {
            V3ItemVersions = new ObservableCollection<ItemVersionViewModel>();
            V3SelectedVersions = new ObservableCollection<ItemVersionViewModel>();
            OakwoodItemVersions = new ObservableCollection<OakwoodItemVersionViewModel>();
            // The backing field is assigned directly, so no change notification is raised during
            // construction.
            oakwoodSelectedVersions = new ObservableCollection<OakwoodItemVersionViewModel>();
            PropertyChanged += HandlePropertyChanged;

            Key = SfWindowsItemViewModel.GetItemKey(item);
            this.permissionService = permissionService;
            this.capabilityService = capabilityService;
            this.settingsProvider = settingsProvider;
            Item = item;
            this.oakwoodResourceService = oakwoodResourceService;
            this.localItemService = localItemService;
        }

        /// <summary>
        /// Read permission is cached before the versions are fetched. IsLoaded stays false until
        /// loading finishes.
        /// </summary>
        public async Task LoadAsync()
        {
            IsLoaded = false;
            IsBusy = true;
            PreFetchCanExecuteOpenVersionCommandAsync();
            await LoadVersionsAsync();
            IsBusy = false;
            IsLoaded = true;
        }

        /// <summary>
        /// V3 items replace both lists with the newest numberOfVersionsToLoad versions, ordered by
        /// CreationDate descending. Oakwood items append a page of up to 20 versions starting at
        /// skip, clearing only the selection. In both cases a null response ends the call with the
        /// lists left unchanged.
        /// </summary>
        public async Task LoadVersionsAsync(int numberOfVersionsToLoad = 20, int skip = 0)
        {
            IsBusy = true;

            AppService.ReportingService.LeaveBreadcrumb(Core.ItemBreadcrumb.ViewVersions.Breadcrumb);

            if (Item is Item v3Item)
            {
                var odataFeed = await AppService.MeldaRixClient.Items
                    .Stream(v3Item.GetObjectUri(true), false)
                    .OrderBy("CreationDate desc")
                    .Top(numberOfVersionsToLoad)
                    .ExecuteAsync();

                if (odataFeed == null)
                {
                    IsBusy = false;
                    return;
                }

                V3ItemVersions.Clear();
                V3SelectedVersions.Clear();

                foreach (var version in odataFeed.Feed)
                {
                    // Each V3 version record is given the viewed item's parent, so later delete
                    // and permission calls on a version see the same folder as the file.
                    version.Parent = ((Item)Item).Parent;
                    V3ItemVersions.Add(new ItemVersionViewModel(AppService, MessengerInstance,DispatcherService, capabilityService, IdentityService, version));
                }
            }
            else if (Item is FileSystemOakwoodItem oakwoodItem) 
            {
                var oakwoodPage = await oakwoodResourceService.GetFileVersions(oakwoodItem, skip, 20);

                if (oakwoodPage == null)
                {
                    IsBusy = false;
                    return;
                }

                OakwoodSelectedVersions.Clear();

                // The raw records are kept alongside the view models so deletion can send the
                // service's own records rather than the mapped copies.
                oakwoodFileVersions = oakwoodFileVersions ?? new List<OakwoodItem>();
                oakwoodFileVersions.AddRange(oakwoodPage);

                foreach (var version in oakwoodPage)
                {
                    OakwoodItemVersions.Add(new OakwoodItemVersionViewModel(AppService, MessengerInstance, DispatcherService, MapFromOakwoodItem(version)));
                }
            }

            // The first entry in each list is marked current. For V3 this is the newest version,
            // because of the CreationDate descending order.
            if (V3ItemVersions.Count > 0)
            {
                V3ItemVersions[0].IsCurrent = true;
            }

            if (OakwoodItemVersions.Count > 0)
            {
                OakwoodItemVersions[0].IsCurrent = true;
            }

            IsBusy = false;
        }

        /// <summary>
        /// Converts a raw Oakwood record into a file model used by the view model and the
        /// downloader. Dates are converted to local time, null dates stay null, and ParentPath is
        /// taken from the viewed item because every version belongs to the same location.
        /// </summary>
        private FileSystemOakwoodFile MapFromOakwoodItem(OakwoodItem oakwoodItem)
        {
            if (oakwoodItem == null)
            {
                throw new ArgumentNullException(nameof(oakwoodItem));
            }

            return new FileSystemOakwoodFile
            {
                Rid = oakwoodItem.Rid,
                Name = new MeldaRix.Client.Windows.Models.Types.FileName(oakwoodItem.Name),
                LastWriteDate = oakwoodItem.LastModifiedDate?.ToLocalTime(),
                IsVersioned = oakwoodItem.IsVersioned,
                CreationDate = oakwoodItem.CreatedDate?.ToLocalTime(),
                FileSizeBytes = oakwoodItem.SizeInBytes,
                Hash = oakwoodItem.FileHash,
                ParentPath = Item.ParentPath
            };
        }
    }
}
