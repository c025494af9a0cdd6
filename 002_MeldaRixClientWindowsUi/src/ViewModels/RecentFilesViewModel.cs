/*
 * Fetches the user's recent items from the remote API, filters them down to files the client can
 * show, and exposes one RecentFileViewModel per file in an observable collection for the
 * dashboard. Load requests the recents feed with SemanticPath and Path expanded.
 * GetValidRecentFiles re-fetches connector items and drops entries whose parent id is "box", as
 * well as entries whose semantic path maps to no mount point. The factory then builds the view
 * models, whose LoadAsync calls run concurrently and are awaited together, each resolving its
 * mount-point path and then its allowed context-menu actions. When logout finishes, the list is
 * cleared on the UI thread.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Automation.Peers;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RecentFilesViewModel : SFViewModelBase
    {
        private readonly IRecentFileViewModelFactory recentFileViewModelFactory;
        private readonly IMountPointService mountPointService;
        /// <summary>
        /// Holds the LoadAsync tasks of the current Load pass; it is cleared after they have all
        /// completed, and the IsBusy guard in Load keeps a second pass from adding to it meanwhile.
        /// </summary>
        private readonly List<Task> loadTasks = new List<Task>();

        public RecentFilesViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IRecentFileViewModelFactory recentFileViewModelFactory,
            IMountPointService mountPointService,
            ISfWindowsApp currentApp,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.recentFileViewModelFactory = recentFileViewModelFactory;
            this.mountPointService = mountPointService;
            // Subscribing here lets OnLogOutFinished empty the list after logout, so the next user
            // does not see the previous user's recent files.
            currentApp.LogoutFinished += OnLogOutFinished;
        }
        /// <summary>
        /// Expanding SemanticPath matters because GetValidRecentFiles reads it to decide whether a
        /// file sits under a mount point.
        /// </summary>
        private static readonly string RecentsExpands = "SemanticPath,Path";
    
        public ObservableCollection<RecentFileViewModel> RecentFiles { get; } = new ObservableCollection<RecentFileViewModel>();
       
        /// <summary>
        /// Used for both the recents request and the per-item re-fetch of connector files.
        /// </summary>
        private IInternalMeldaRixClient InternalSfClient => this.MeldaRixClient;

        private RecentFileViewModel selectedItem;
        private RelayCommand _openFileExplorerCommand;
        
        public RecentFileViewModel SelectedItem
        {
            get { return this.selectedItem; }
            set
            {
                // PropertyChanged is raised only on an actual change, so reselecting the same item
                // does not notify the view.
                if (this.selectedItem != value)
                {
                    this.selectedItem = value;
                    this.OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }

        /// <summary>
        /// A call made while a previous Load is still running returns immediately without waiting
        /// for it. If fetching fails, the method logs the error, clears IsBusy and returns with
        /// IsLoaded still false, leaving RecentFiles untouched.
        /// </summary>
        public async Task Load()
        {
            if(IsBusy)
            { return; }

            IsLoaded = false;
            IsBusy = true;

            IEnumerable<File> recentFileItems = null;
            try
            {
                recentFileItems = await GetRecentFiles();
            }
            catch(Exception e)
            {
                AppService.LoggingService.Error(e, "Failed to fetch recent files."); 
                IsBusy = false;
                return; //can't get recent files. no point in proceeding to do other stuffs
            }

            // Clearing happens only after a successful fetch, so a failed refresh keeps the old
            // list on screen instead of showing an empty one.
            RecentFiles.Clear();

            foreach (var file in recentFileItems)
            {
                var viewModel = this.recentFileViewModelFactory.GetViewModel(file);
                RecentFiles.Add(viewModel);

                // The task is stored, not awaited, so path resolution for all files runs
                // concurrently; the view model is already in the collection before its own load
                // finishes.
                loadTasks.Add(viewModel.LoadAsync());
            }

            //Wait for all
            if (loadTasks.Any())
            {
                // RecentFileViewModel.LoadAsync catches errors from path resolution and action
                // lookup itself, so a failing file leaves that view model unloaded instead of
                // failing this await.
                await Task.WhenAll(loadTasks);
            }

            loadTasks.Clear();
            IsBusy = false;
            // IsLoaded becomes true once every view model has finished, even if some of them
            // failed individually.
            IsLoaded = true;
        }
       
        [AutoCommand]
        public RelayCommand OpenFileExplorerCommand => _openFileExplorerCommand ??= new RelayCommand(ExecuteOpenFileExplorerCommand);

        private void ExecuteOpenFileExplorerCommand()
        {
            MessengerInstance.Send(new OpenFileExplorerMessage());
        }

        private async Task<IEnumerable<File>> GetRecentFiles()
        {
            // Any exception from this request propagates to the catch in Load, which is where
            // fetch failures are logged.
            var remoteFeed = await InternalSfClient.Items.GetRecents().Expand(RecentsExpands)
                .ExecuteAsync();
            return await GetValidRecentFiles(remoteFeed.Feed);
        }

        /// <summary>
        /// Called only when SemanticPath is non-null, because the null check in GetValidRecentFiles
        /// short-circuits first.
        /// </summary>
        private InternalPath GetPath(Item item)
            => item.SemanticPath.GetInternalPath();

        /// <summary>
        /// Items that are not File are skipped, and the kept files retain the feed's order.
        /// </summary>
        private async Task<IEnumerable<File>> GetValidRecentFiles(IEnumerable<Item> remoteFeed)
        {
            var validFiles = new List<File>();

            foreach (var item in remoteFeed)
            {
                if (item is File file)
                {
                    // Connector items are fetched again by their url to get the full item. If that
                    // request throws, or its result is not a File and the cast fails, the
                    // exception is caught and the item is skipped.
                    if (item.IsConnectorItem())
                    {
                        try
                        {
                            file = (File)await InternalSfClient.Items
                                .Get(file.url)
                                .ExecuteAsync();
                        }
                        //for the cases in which Items.GET(file.url) throws an exception
                        catch(Exception){ continue; }
                    }

                    // A file whose Parent is null passes this check and is kept.
                    if (file.Parent?.Id == "box") //to exclude Files that are present in shared with me section
                        continue; 

                    // A file with no semantic path is kept as is. A file that has one is kept only
                    // if the mount-point service maps it. For example, a file with a semantic path
                    // for which TryGetMountPointPath returns false is dropped.
                    if (file.SemanticPath == null || mountPointService.TryGetMountPointPath(GetPath(file), out MountPointPath _))
                    {
                        validFiles.Add(file);
                    }
                }
            }

            return validFiles;
        }

        private void OnLogOutFinished(object sender, System.EventArgs e)
        {
            // The clear is handed to the dispatcher service so the ObservableCollection bound to
            // the view is changed on the UI thread.
            DispatcherService.CheckBeginInvokeOnUI(
                () => {
                    RecentFiles.Clear();
                });
        }
        
    }

    /// <summary>
    /// Represents one recent file on the dashboard. The file's mount-point Path and menu Actions
    /// stay empty until LoadAsync fills them.
    /// </summary>
    public class RecentFileViewModel : DashboardItemViewModel
    {
        private readonly IContextMenuPermissionService permissionService;
        private readonly IPathResolver pathResolver;
        private readonly IContextMenuActionHandler contextMenuActionHandler;
        private readonly IInternalActionService internalActionService;
        private readonly IDashboardItemActionsProvider dashboardItemActionsProvider;
        private readonly ILogger logger;
        private readonly IProcessHelper processHelper;
        private RelayCommand _selectFileInExplorerCommand;

        public RecentFileViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IPathResolver pathResolver,
            IContextMenuPermissionService permissionService,
            IContextMenuActionHandler contextMenuActionHandler,
            IInternalActionService internalActionService,
            IDashboardItemActionsProvider dashboardItemActionsProvider,
            ILogger logger,
            IIdentityService identityService,
            Item item,
            IProcessHelper processHelper,
            IModelConverter converter)
            : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
            this.permissionService = permissionService;
            this.pathResolver = pathResolver;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.internalActionService = internalActionService;
            this.dashboardItemActionsProvider = dashboardItemActionsProvider;
            this.processHelper = processHelper;
            // The item is converted without a path; Path is filled in later by LoadAsync through
            // the path resolver.
            Item = converter.ToFileSystemItemWithoutPath(item);
            // The string parameter is the action name, which is forwarded to the context-menu
            // handler together with this file's Path.
            ActionCommand = new AsyncRelayCommand<string>(ExecuteActionCommand);
            _selectFileInExplorerCommand = new RelayCommand(ExecuteSelectFileInExplorerCommand);
            this.logger = logger;
        }

        public AsyncRelayCommand<string> ActionCommand { get; }

        [AutoCommand]
        public RelayCommand SelectFileInExplorerCommand => _selectFileInExplorerCommand ?? (_selectFileInExplorerCommand = new RelayCommand(ExecuteSelectFileInExplorerCommand));

        /// <summary>
        /// ToString is applied because Item.Name is not used directly as a string here.
        /// </summary>
        public string Name => Item.Name.ToString();
        public long? Size => Item.FileSizeBytes;

        /// <summary>
        /// Returns at once if the view model is already loaded or loading. Only when Item is a File
        /// is anything resolved; otherwise IsBusy just toggles back and IsLoaded stays false.
        /// </summary>
        public async Task LoadAsync()
        {
            if (IsLoaded || IsBusy)
            {
                return;
            }

            IsBusy = true;
            var file = (object)Item as File;
            if (file != null)
            {
                try
                {
                    // Path must be assigned before GetSupportedActions runs, because that method
                    // looks the item up by Path.
                    Path = await pathResolver.Resolve(file);
                    var actions = await GetSupportedActions();
                    // GetSupportedActions returns null when the item cannot be found, so this
                    // check leaves Actions empty in that case.
                    if (!actions.IsNullOrEmpty())
                    {
                        Actions.AddRange(actions);
                    }
                    IsLoaded = true;
                }
                catch(Exception e)
                {
                    // IsLoaded stays false after a failure, so a later LoadAsync call will try
                    // again.
                    logger.Error(e,e.Message);
                    IsLoaded = false;
                }
            }
            IsBusy = false;
        }

        /// <summary>
        /// Looks the file up by its mount-point Path, asks the permission service which actions the
        /// user may perform on it, and lets the provider turn those into recent-file menu entries.
        /// It returns null rather than an empty list when the lookup fails.
        /// </summary>
        protected override async Task<IEnumerable<MenuItemActionViewModel>> GetSupportedActions()
        {
            var (valid, fileSystemItem) = await internalActionService.TryGetItem<FileSystemFile>(Path);

            if (!valid)
            {
                return null;
            }

            var actions = await permissionService.GetAllowedActions(fileSystemItem);
            return dashboardItemActionsProvider.GetActionsForRecentFile(actions, this);
        }

        private async Task ExecuteActionCommand(string action)
        {
            // The handler receives a one-element list holding only this file's Path.
            await contextMenuActionHandler.ExecuteCommandFromDashboard(action, new List<MountPointPath> {Path});
        }

        private void ExecuteSelectFileInExplorerCommand()
        {
            try
            {
                // A failure to open Explorer is only logged. The finally block sends the analytics
                // event whether or not opening succeeded.
                processHelper.SelectFileInExplorer(Path.ToString());
            }
            catch (Exception e)
            {
                logger.Error(e, $"Couldn't open location '{this.Path}' in explorer");
            }
            finally
            {
                AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.OpenFileLocation);
            }
        }
    }
}
