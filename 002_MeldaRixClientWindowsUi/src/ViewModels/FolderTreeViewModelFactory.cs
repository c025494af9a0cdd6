/*
 * Creates FolderTreeViewModel instances and caches them by the folder's LocalId, so a second
 * request for the same folder returns the instance already built. The factory holds every service
 * a folder view model needs and passes them, together with itself, to each new instance. The cache
 * keeps its entries until ResetViewModelMap empties it, and after that the next request for a
 * folder builds a fresh view model.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class FolderTreeViewModelFactory : IFolderTreeViewModelFactory
    {
        private readonly IAppService _appService;
        private readonly IMessenger _messenger;
        private readonly IUIDispatcherService _dispatcherService;
        private readonly IItemService _itemService;
        private readonly SyncSelectionViewModel _syncSelectionViewModel;
        private readonly IPermissionService _permissionService;
        private readonly IModelConverter _modelConverter;
        private readonly ILogger _logger;
        private readonly IIdentityService _identityService;
        private readonly IForcedOfflineSyncDecider _forcedSyncDecider;
        private readonly IPathHelper _pathHelper;
        /// <summary>
        /// Plain Dictionary with no locking. GetViewModel is the only place entries are added, and
        /// ResetViewModelMap removes all of them at once.
        /// </summary>
        private readonly Dictionary<LocalId, FolderTreeViewModel> vmMap;
        public FolderTreeViewModelFactory(IAppService appService,
                                     IMessenger messenger,
                                     IUIDispatcherService dispatcherService,
                                     IItemService itemService,
                                     SyncSelectionViewModel syncSelectionViewModel,
                                     IPermissionService permissionService,
                                     IModelConverter modelConverter,
                                     ILogger logger,
                                     IIdentityService identityService,
                                     IForcedOfflineSyncDecider forcedSyncDecider,
                                     IPathHelper pathHelper)
        {
            _appService = appService;
            _messenger = messenger;
            _dispatcherService = dispatcherService;
            _itemService = itemService;
            _syncSelectionViewModel = syncSelectionViewModel;
            _permissionService = permissionService;
            _modelConverter = modelConverter;
            _logger = logger;
            _identityService = identityService;
            _forcedSyncDecider = forcedSyncDecider;
            _pathHelper = pathHelper;
            vmMap = new Dictionary<LocalId, FolderTreeViewModel>();
        }

        /// <summary>
        /// The cache key is only LocalId, so initialSelectedState and IsGpoManaged take effect only
        /// on the first call for a folder. For example, a first call with true and a second with
        /// false both return the instance built with true. A null folder throws when LocalId is
        /// read.
        /// </summary>
        public FolderTreeViewModel GetViewModel(FileSystemFolder folder,
            bool? initialSelectedState,
            bool IsGpoManaged = false)
        {
            if (vmMap.ContainsKey(folder.LocalId))
            {
                return vmMap[folder.LocalId];
            }

            var folderTreeViewModel = GetFolderTreeViewModel(folder, initialSelectedState,
              IsGpoManaged);
            vmMap[folder.LocalId] = folderTreeViewModel;
            return folderTreeViewModel;
        }

        /// <summary>
        /// Only drops the cached references. View models already handed out are not changed here;
        /// they are simply no longer returned, and the next request builds a new instance.
        /// </summary>
        public void ResetViewModelMap()
        {
            vmMap.Clear();
        }

        /// <summary>
        /// Builds a new instance on every call and passes this factory as one of its constructor
        /// arguments.
        /// </summary>
        private FolderTreeViewModel GetFolderTreeViewModel(FileSystemFolder folder,
            bool? initialSelectedState,
            bool IsGpoManaged)
        {
          return new FolderTreeViewModel(_appService,
              _messenger,
              _dispatcherService,
              _itemService,
              this,
              _logger,
              _identityService,
              folder,
              _syncSelectionViewModel,
              _permissionService,
              _modelConverter,
              _forcedSyncDecider,
              _pathHelper,
              initialSelectedState,
              IsGpoManaged);
        }
    }
}
