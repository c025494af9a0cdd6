/*
 * Represents one folder node in a tree where the user picks which folders sync. Each node holds a
 * three-state selection: true, false, or null for partly selected. Expanding a node loads its
 * child folders lazily and gives each one a starting state computed from the temporary sync root
 * set. A selection change is pushed down to children that are not policy-managed. When the change
 * comes from a user click, or the node is policy-managed, it also records a sync root with reason
 * Sync or Cloud in the shared SyncSelectionViewModel. Children report IsSelected changes back up,
 * and the parent then recomputes its own partial state.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using AutoNotifier;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Types;
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using SyncReason = MeldaRix.Client.Windows.Models.Enums.SyncReason;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class FolderTreeViewModel : SFViewModelBase
    {
        private static readonly string LogTag = nameof(FolderTreeViewModel);
        /// <summary>
        /// LoadAsync fills these child folder nodes, and each added child gets this node's
        /// PropertyChanged listener through Children_CollectionChanged.
        /// </summary>
        public ObservableCollection<FolderTreeViewModel> Children { get; } = new ObservableCollection<FolderTreeViewModel>();
        
        private readonly IItemService itemService;
        private readonly IFolderTreeViewModelFactory viewModelFactory;
        private readonly ILogger logger;
        private readonly FileSystemFolder rootFolder;
        private readonly SyncSelectionViewModel syncSelectionViewModel;
        private readonly IPermissionService permissionService;
        private readonly IModelConverter modelConverter;
        private readonly IForcedOfflineSyncDecider forcedSyncDecider;
        private readonly IPathHelper pathHelper;
        private bool isExpanded;
        private bool isGpoManaged;
        /// <summary>
        /// true means selected and false means not selected; null means partly selected, because
        /// some sync root lies below this folder.
        /// </summary>
        private bool? isSelected;
        /// <summary>
        /// This holds the last state the parent pushed down; its setter copies it into isSelected
        /// as well.
        /// </summary>
        private bool? isInternallySelected = false;
        private bool showItemSize;

        public FolderTreeViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IItemService itemService,
            IFolderTreeViewModelFactory viewModelFactory,
            ILogger logger,
            IIdentityService identityService,
            FileSystemFolder rootFolder,
            SyncSelectionViewModel syncSelectionViewModel,
            IPermissionService permissionService,
            IModelConverter modelConverter,
            IForcedOfflineSyncDecider forcedSyncDecider,
            IPathHelper pathHelper,
            bool? initialSelectedState,
            bool isGpoManaged) : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemService = itemService;
            this.viewModelFactory = viewModelFactory;
            this.logger = logger;
            this.rootFolder = rootFolder;
            this.syncSelectionViewModel = syncSelectionViewModel;
            this.permissionService = permissionService;
            this.modelConverter = modelConverter;
            this.forcedSyncDecider = forcedSyncDecider;
            this.pathHelper = pathHelper;

            // The field is set directly instead of through the property, so construction neither
            // pushes anything to children nor writes a sync root.
            isSelected = initialSelectedState;

            IsGpoManaged = isGpoManaged;

            // The handler is attached before any child is added, so every child that LoadAsync
            // adds later gets the selection listener.
            Children.CollectionChanged += Children_CollectionChanged;
            // Initial UI Update - What do we sync by default?
            OnPropertyChanged(nameof(IsSelected));

            // The all-shared and favorites folders hide the item size.
            ShowItemSize = !rootFolder.IsAllShared() && !rootFolder.IsFavorites();

            if (IsGpoManaged)
            {
                // The argument says this is no user's click; a policy-managed folder's state is
                // still written to the sync selection because IsGpoManaged is true.
                SetIsSelected(false);
            }
        }

        /// <summary>
        /// Item's name
        /// </summary>
        public string Name
            => rootFolder.Name.ToString();

        /// <summary>
        /// Item's size
        /// </summary>
        public long Size
            => rootFolder.FileSizeBytes ?? 0L;

        /// <summary>
        /// Whether the folder has its children expanded in the UI
        /// </summary>
        [AutoNotifierChanged("Expand")]
        public bool IsExpanded
        {
            get => isExpanded;
            set
            {
                if (isExpanded != value)
                {
                    isExpanded = value;
                    OnPropertyChanged(nameof(IsExpanded));
                    // A collapse also calls Expand, but Expand loads only while IsExpanded is
                    // true, and the children already loaded stay in place.
                    Expand();
                }
            }
        }

        public bool IsGpoManaged
        {
            get => isGpoManaged;
            private set
            {
                if (isGpoManaged != value)
                {
                    isGpoManaged = value;
                    // CanSelect depends on this flag, so a change is reported for CanSelect too.
                    OnPropertyChanged(nameof(CanSelect));
                    OnPropertyChanged(nameof(IsGpoManaged));
                }
            }
        }

        /// <summary>
        /// Whether the folder is selected in the UI
        /// </summary>
        public bool? IsSelected
        {
            get => isSelected;
            set
            {
                // There is no equality check, so any assignment, even of the current value, is
                // pushed to children and records a sync root when the value is non-null.
                isSelected = value;
                SetIsSelected(true);
            }
        }

        /// <summary>
        /// Whether the folder needs to be internally selected (by the parent html)
        /// </summary>
        public bool? IsInternallySelected
        {
            get => isInternallySelected;
            set
            {
                // The visible state is set too. Propagation then runs with userTriggered false, so
                // it reaches grandchildren but records a sync root only for policy-managed
                // folders.
                isInternallySelected = value;
                isSelected = value;
                SetIsSelected(false);
            }
        }

        /// <summary>
        /// Return true if folder can be synced
        /// </summary>
        public bool CanSelect =>
            !IsGpoManaged &&
            permissionService.CanSync(new[] { rootFolder }, rootFolder.Parent);

        /// <summary>
        /// Whether item size should be displayed
        /// </summary>
        public bool ShowItemSize
        {
            get => showItemSize;
            private set
            {
                if (showItemSize != value)
                {
                    showItemSize = value;
                    OnPropertyChanged(nameof(ShowItemSize));
                }
            }
        }

        public async Task LoadAsync()
        {
            // IsBusy stops overlapping loads from repeated expands, and IsLoaded prevents a reload
            // after a successful load. A failed load leaves IsLoaded false, so the next expand
            // tries again.
            if (IsLoaded || IsBusy)
                return;

            IsBusy = true;

            // The list is cleared before the fetch, so a failed load leaves this node with no
            // children.
            Children.Clear();

            try
            {
                var (success, children) = await itemService.TryGetChildren(rootFolder.LocalPath);
                if (success)
                {
                    if (rootFolder.IsFavorites())
                    {
                        // Favorites entries are swapped for the items at their non-favorite paths,
                        // so each child node stands for the real folder.
                        children = await GetActualChildrenItems(children);
                    }
                    // Children are sorted by their name string before their view models are
                    // created, and the nodes appear in that order.
                    await PreloadChildren(children.OrderBy(c => c.Name.ToString()));
                    IsLoaded = true;
                }
                else
                {
                    logger.Error($"{LogTag} Failed to load children of {rootFolder.LocalPath}");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"{LogTag} {e.Message}");
            }

            // This line also runs after a failure, because the catch handles every Exception.
            IsBusy = false;
        }

        private async Task<IEnumerable<IFileSystemItem>> GetActualChildrenItems(IEnumerable<IFileSystemItemBase> favoriteChildren)
        {
            var actualChildren = new List<IFileSystemItem>();
            foreach (var item in favoriteChildren)
            {
                // Each favorite is looked up by LocalId, and a failed lookup is logged and
                // skipped. The result can therefore be shorter than the input, but it keeps the
                // input order.
                var (success, path) = await pathHelper.TryGetNonFavoritePath(item.LocalId);
                if (success)
                {
                    // A result that is not an IFileSystemItem is handled like a missing item: it
                    // is logged and left out.
                    var typedItem = await itemService.GetAsync(path) as IFileSystemItem;
                    if (typedItem is null)
                    {
                        logger.Error($"{LogTag} Couldn't get non-favorite item {item.LocalId} from path {path}");
                        continue;
                    }
                    actualChildren.Add(typedItem);
                }
                else
                {
                    logger.Error($"{LogTag} Couldn't get non favorite path for item {item.LocalId} {item.LocalPath}");
                }
            }
            return actualChildren;
        }

        public override void Reset()
        {
            base.Reset();
            // The whole subtree is reset depth first before the children are dropped.
            foreach (var child in Children)
            {
                child.Reset();
            }
            Children.Clear();
        }

        public void ResetViewModelFactory()
        {
            viewModelFactory.ResetViewModelMap();
        }

        private async Task PreloadChildren(IEnumerable<IFileSystemItemBase> children)
        {
            // Files are ignored and only folders become nodes; connector groups are skipped inside
            // the loop.
            var childFolders = children.Where(i => i is FileSystemFolder);
            foreach (var child in childFolders.Cast<FileSystemFolder>())
            {
                if (!child.IsConnectorGroup())
                {
                    // Prepopulate the parent folder with known values.
                    child.Parent = GetParentForChild(child);

                    // Each child's starting state comes from the temporary sync root set, not from
                    // this node's current isSelected.
                    var (initialChildState, IsGpo) = await GetChildState(syncSelectionViewModel.TempSyncRootSet, child);
                    var childVm = viewModelFactory.GetViewModel(child, initialChildState, IsGpo);
                    Children.Add(childVm);
                }
            }
            // Once all children are added, this node recomputes its own state, so a loaded folder
            // with a sync root below it shows as partly selected.
            OnChildrenSelectionChanged();
        }

        private Folder GetParentForChild(Item child)
        {
            if (rootFolder.IsFavorites())
            {
                // Under favorites, a child whose parent has a url gets a new Folder built from
                // that parent's id, info and url. In every other case this node's folder serves as
                // the parent.
                if (child.Parent?.url is not null)
                {
                    ItemInfo parentInfo;
                    try
                    {
                        parentInfo = itemService
                            .GetLocalFolderWithoutNameOrPath(child.Parent.Id).Info;
                    }
                    catch
                    {
                        // If the local folder lookup throws, the parent's info is built from the
                        // CanDownload action instead.
                        var itemAction = ItemAction.CanDownload;
                        parentInfo = modelConverter.ToItemInfo(itemAction);
                    }

                    return new Folder()
                    {
                        Id = child.Parent.Id,
                        Info = parentInfo,
                        url = child.Parent.url
                    };
                }
            }

            return rootFolder;
        }

        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove change the subscriptions; other kinds of collection change leave
            // them as they are.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var child in e.NewItems.Cast<FolderTreeViewModel>())
                {
                    child.PropertyChanged += ChildVm_PropertyChanged;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var child in e.OldItems.Cast<FolderTreeViewModel>())
                {
                    child.PropertyChanged -= ChildVm_PropertyChanged;
                }
            }
        }

        private void ChildVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes of a child affect this node's own state.
            if (e.PropertyName != nameof(IsSelected))
            {
                return;
            }

            OnChildrenSelectionChanged();
        }

        private void OnChildrenSelectionChanged()
        {
            // A node that is itself selected stays selected, whatever its children report.
            if (isSelected.GetValueOrDefault())
                return;

            // For example, with this folder unchecked and a sync root at a path below it, the
            // state becomes null; with no root below, it becomes false.
            if (IsAnyChildSelectedOrPartial())
            {
                // If children have their own specific selection models,
                // or the children are indeterminate,
                // we should be an indeterminate select unless we ourselves are explicitly selected.
                isSelected = null;
            }
            else
            {
                isSelected = false;
            }

            OnPropertyChanged(nameof(IsSelected));
        }

        /// <summary>
        /// Any sync root strictly below this folder counts, whatever its SyncReason, and the check
        /// reads the temporary set instead of the child view models.
        /// </summary>
        private bool IsAnyChildSelectedOrPartial() =>
            syncSelectionViewModel
                .TempSyncRootSet
                .Array
                .Any(i => i.Path.IsDescendantOfExclusive(rootFolder.LocalPath));

        /// <summary>
        /// Expand the children of this folder
        /// </summary>
        private void Expand()
        {
            if (IsExpanded)
            {
                LoadAsync().Forget();
            }
        }

        /// <summary>
        /// Set the selection state for this folder
        /// </summary>
        public void SetIsSelected(bool userTriggered)
        {
            // Policy-managed children keep their own state. The listener is detached during the
            // push because the child's IsInternallySelected setter raises IsSelected, which would
            // otherwise run OnChildrenSelectionChanged on this node in the middle of propagation.
            foreach (var childItem in Children
                .Where(child => !child.IsGpoManaged))
            {
                // Make sure there is only a single child child listener at a time
                childItem.PropertyChanged -= ChildVm_PropertyChanged;

                // Propagate selection changes down
                childItem.IsInternallySelected = isSelected;

                // Recursively add listener back in
                childItem.PropertyChanged += ChildVm_PropertyChanged;
            }

            // Actually update state
            if (isSelected.HasValue)
            {

                // This control's 'IsChecked' binding from XAML also sets IsSelected, we 
                // only want to handle from explicit clicks
                if (userTriggered || IsGpoManaged)
                {
                    // true maps to SyncReason.Sync and false to SyncReason.Cloud; a null state
                    // records nothing. The write starts without being awaited.
                    SyncReason reason = SyncReason.Cloud;
                    if (isSelected.Value)
                    {
                        reason = SyncReason.Sync;
                    }
                    syncSelectionViewModel.AddSyncRoot(rootFolder, reason).Forget();
                }
            }

            OnPropertyChanged(nameof(IsSelected));
        }

        private async Task<(bool?, bool)> GetChildState(SyncRootSet syncRootSet, FileSystemFolder child)
        {
            bool? shouldSelect = false;

            // A child inherits policy management from this node, and the decider is asked only
            // when this node is not policy-managed.
            var isGpo = IsGpoManaged || await forcedSyncDecider.IsGpoManagedFolderAsync(child.Id);

            // Later entries can overwrite what earlier ones decided, until an exact match ends the
            // loop.
            foreach (var syncRoot in syncRootSet.Array)
            {
                // An entry for the child's own path decides the state: true for Sync, false for
                // any other reason.
                if (syncRoot.Path == child.LocalPath)
                {
                    shouldSelect = syncRoot.SyncReason == SyncReason.Sync;
                    break;
                }

                if (syncRoot.SyncReason == SyncReason.Sync &&
                    syncRoot.Path.IsAncestorOfExclusive(child.LocalPath))
                {
                    // A Sync root above the child means the child starts out selected.
                    shouldSelect = true;
                }

                if (syncRoot.SyncReason == SyncReason.Sync &&
                    syncRoot.Path.IsDescendantOfExclusive(child.LocalPath))
                {
                    // A Sync root below the child makes it partly selected. For example, roots /A
                    // Sync then /A/B/C Sync make child /A/B first true, then null.
                    shouldSelect = null;
                }
            }

            return (shouldSelect, isGpo);
        }
    }
}
