/*
 * Holds the shared state for resolving one conflicted remote action: the constructor keeps the
 * action and the resolution service, and reads the item's new name once. Subclasses do the
 * resolving through the service and then call OnConflictResolved so listeners can close or move
 * on.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;
using System;
using ItemType = MeldaRix.Client.Windows.Cbfs.RemoteAction.ItemType;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;

public abstract class ConflictResolutionViewModelBase : SFViewModelBase
{
    protected readonly ILogger logger;
    protected readonly IConflictResolutionService conflictResolutionService;


    protected ConflictResolutionViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
        IRemoteAction conflictedAction, IConflictResolutionService conflictResolutionService, ILogger logger, IIdentityService identityService)
        : base(appService, messenger, dispatcherService, identityService)
    {
        ConflictedAction = conflictedAction;
        this.conflictResolutionService = conflictResolutionService;
        // ItemName is read once here, while ItemType is asked of the action on every read of the
        // property.
        ItemName = ConflictedAction.GetNewItemName();

        this.logger = logger;
    }

    public event EventHandler ConflictResolved;

    public IRemoteAction ConflictedAction { get; }
    public FileName ItemName { get; }
    public ItemType ItemType => ConflictedAction.GetItemType();

    /// <summary>
    /// Raised with an empty EventArgs; with no subscribers, the null-conditional call does nothing.
    /// </summary>
    protected void OnConflictResolved() => ConflictResolved?.Invoke(this, EventArgs.Empty);
}
