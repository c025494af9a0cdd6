/*
 * Resolves a conflicted folder creation by either renaming the folder or discarding the creation,
 * each offered as a lazily created async command. Both commands call the conflict resolution
 * service. Any exception is logged, and ConflictResolved is raised in every case. A rename records
 * the name the service returns in NameAfterResolution, so the view can show it.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;

public class FolderCreateConflictResolutionViewModel : ConflictResolutionViewModelBase
{
    private const string LogTag = "[FolderCreateConflictResolutionViewModel]";
    private FileName nameAfterResolution;
    private AsyncRelayCommand renameCommand;
    private AsyncRelayCommand discardCommand;

    /// <summary>
    /// Safe as a cast because the constructor only accepts an ICreateFolderAction and passes it to
    /// the base as ConflictedAction.
    /// </summary>
    private ICreateFolderAction ConflictedFolderCreate => ConflictedAction as ICreateFolderAction;

    public FolderCreateConflictResolutionViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
        IConflictResolutionService conflictResolutionService, ICreateFolderAction conflictedFolderCreate, ILogger logger,
        IIdentityService identityService)
        : base(appService, messenger, dispatcherService, conflictedFolderCreate, conflictResolutionService, logger, identityService)
    {
    }

    public FileName NameAfterResolution
    {
        get => nameAfterResolution;
        private set
        {
            // Skips the change notification when the service returns the same name that is already
            // set.
            if (nameAfterResolution == value) return;
            nameAfterResolution = value;
            OnPropertyChanged(nameof(NameAfterResolution));
        }
    }

    [AutoCommand]
    public AsyncRelayCommand RenameCommand => renameCommand ?? (renameCommand = new AsyncRelayCommand(ExecuteRenameCommand));

    /// <summary>
    /// On failure, NameAfterResolution keeps its earlier value. ConflictResolved still fires,
    /// because it is raised after the catch rather than inside the try.
    /// </summary>
    private async Task ExecuteRenameCommand()
    {
        try
        {
            NameAfterResolution = await conflictResolutionService.Rename(ConflictedFolderCreate);
        }
        catch (Exception e)
        {
            logger.Error(e, $"{LogTag} Failed to execute rename command.");
        }

        OnConflictResolved();
    }

    [AutoCommand]
    public AsyncRelayCommand DiscardCommand => discardCommand ?? (discardCommand = new AsyncRelayCommand(ExecuteDiscardCommand));

    /// <summary>
    /// Same pattern as rename: a failure is logged, and listeners are told the conflict is resolved
    /// either way.
    /// </summary>
    private async Task ExecuteDiscardCommand()
    {
        try
        {
            await conflictResolutionService.Discard(ConflictedFolderCreate);
        }
        catch (Exception e)
        {
            logger.Error(e, $"{LogTag} Failed to execute discard command.");
        }

        OnConflictResolved();
    }
}
