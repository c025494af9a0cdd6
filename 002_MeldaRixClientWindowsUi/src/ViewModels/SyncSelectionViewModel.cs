/*
 * Tracks how much data the chosen sync roots cover, both for the selection now in force and for an
 * edited copy that has not yet been saved. LoadTempStateAsync copies the sync service's current
 * roots into the temporary set, and AddSyncRoot replaces that set with a recalculated one after
 * each change. Save applies the temporary set to the sync service, updates the saved size and
 * raises SyncSelectionSavedEvent. Each size is recomputed by fetching every root's item and
 * summing or subtracting its byte size.
 */
using System;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Services;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using GalaSoft.MvvmLight.Messaging;
using AutoNotifier;
using MeldaRix.Client.Commands;
using System.Collections.Immutable;
using MeldaRix.Client.Windows.Util.Extensions;
using MeldaRix.Client.ViewModels;
using SyncReason = MeldaRix.Client.Windows.Models.Enums.SyncReason;

namespace MeldaRix.Client.Windows.Ui.ViewModels;

public class SyncSelectionViewModel : SFViewModelBase
{
    private readonly IItemService itemService;
    private readonly ISyncService syncService;

    /// <summary>
    /// Holds the edited working copy and is null until LoadTempStateAsync runs or after
    /// ResetTempState; AddSyncRoot and Save require it to be non-null.
    /// </summary>
    private SyncRootSet? _tempSyncRootSet;
    private long _savedSyncSelectionSize;
    private long _tempSyncSelectionSize;
    private AsyncRelayCommand? _saveCommand;

    public SyncSelectionViewModel(IAppService appService,
        IMessenger messenger,
        IUIDispatcherService dispatcherService,
        IItemService itemService,
        ISyncService syncService,
        IIdentityService identityService)
        : base(appService, messenger, dispatcherService, identityService)
    {
        this.itemService = itemService;
        this.syncService = syncService;
    }

    public event EventHandler? SyncSelectionSavedEvent;

    public SyncRootSet? TempSyncRootSet
    {
        get => _tempSyncRootSet;
        set
        {
           if(_tempSyncRootSet != value)
            {
                _tempSyncRootSet = value;
                OnPropertyChanged(nameof(TempSyncRootSet));
            }
        }
    }

    public long SavedSyncSelectionSize
    {
        get => _savedSyncSelectionSize;
        private set
        {
            if (_savedSyncSelectionSize != value)
            {
                _savedSyncSelectionSize = value;
                OnPropertyChanged(nameof(SavedSyncSelectionSize));
            }
        }
    }

    public long TempSyncSelectionSize
    {
        get => _tempSyncSelectionSize;
        private set
        {
            if(_tempSyncSelectionSize != value)
            {
                _tempSyncSelectionSize = value;
                OnPropertyChanged(nameof(TempSyncSelectionSize));
            }
        }

    }

    [AutoCommand]
    public AsyncRelayCommand SaveCommand => _saveCommand ??= new AsyncRelayCommand(ExecuteSaveCommand);

    /// <summary>
    /// Computes the saved size from the roots the sync service holds now, then marks the view model
    /// loaded and visible. Reset clears both flags.
    /// </summary>
    public async Task LoadAsync()
    {
        SavedSyncSelectionSize = await GetSyncSelectionSize(syncService.SyncRoots);
        IsLoaded = true;
        IsVisible = true;
    }

    public override void Reset()
    {
        base.Reset();
        IsLoaded = false;
        IsVisible = false;
    }

    /// <summary>
    /// Loads the saved size first if needed, then copies the service's live roots into a new set so
    /// edits do not touch them until Save.
    /// </summary>
    public async Task LoadTempStateAsync()
    {
        if (!IsLoaded)
        {
            await LoadAsync();
        }

        TempSyncRootSet = new SyncRootSet(syncService.SyncRoots);
        TempSyncSelectionSize = await GetSyncSelectionSize(TempSyncRootSet.Array);
    }

    /// <summary>
    /// Discards the unsaved edits; the saved selection and saved size stay unchanged.
    /// </summary>
    public void ResetTempState()
    {
        TempSyncRootSet = null;
        TempSyncSelectionSize = 0;
    }

    /// <summary>
    /// The current set recalculates itself with the item's local path, local id and reason, and the
    /// result is wrapped in a new set, so the setter sees a different reference and raises a change
    /// notification.
    /// </summary>
    public async Task AddSyncRoot(IFileSystemItem item, SyncReason syncReason)
    {
        TempSyncRootSet = new SyncRootSet(TempSyncRootSet!.Recalculate(item.LocalPath!, item.LocalId, syncReason));
        TempSyncSelectionSize = await GetSyncSelectionSize(TempSyncRootSet.Array);
    }

    /// <summary>
    /// The saved size is recomputed from the temporary set that was just applied, and listeners are
    /// told only after that size is set.
    /// </summary>
    private async Task ExecuteSaveCommand()
    {
        syncService.TryApplySyncRoots(TempSyncRootSet!);
        SavedSyncSelectionSize = await GetSyncSelectionSize(TempSyncRootSet!.Array);
        SyncSelectionSavedEvent?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Roots whose reason is Sync add their item's byte size, and roots with any other reason
    /// subtract it. Roots with a default path, no matching item or no known size add nothing.
    /// </summary>
    private async Task<long> GetSyncSelectionSize(ImmutableArray<SyncRoot> syncRoots)
    {
        long size = 0;
        // The null comparison also matches a default ImmutableArray, whose Length would throw.
        if (syncRoots == null || syncRoots.Length == 0) return size;

        // Only the first root for each Id is counted, so a repeated root does not add or subtract
        // its size twice.
        foreach (var root in syncRoots.DistinctBy(i => i.Id))
        {
            if (root.Path != default)
            {
                if (await itemService.GetAsync(root.Path) is IFileSystemItemBase item)
                {
                    if (item.FileSizeBytes.HasValue)
                    {
                        if (root.SyncReason == SyncReason.Sync)
                        {
                            size += item.FileSizeBytes.Value;
                        }
                        else
                        {
                            size -= item.FileSizeBytes.Value;
                        }
                    }
                }
            }
        }

        // Exclusions can outweigh inclusions, so the total is floored at zero; for example, a
        // 100-byte Sync root and a 300-byte excluded root give -200, reported as 0.
        return size < 0 ? 0 : size;
    }
}
