/*
 * Picks and builds the conflict-resolution view model that matches the runtime type of a
 * conflicted remote action. The constructor only stores the services. Each GetViewModel call
 * passes a subset of them to a new view model, along with the action cast to its concrete type.
 * Uploads are the only kind that also get the conflict detection service and the running-files
 * service. Renames and folder creations get just the common services.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using System;
namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;

public class ConflictResolutionViewModelFactory : IConflictResolutionViewModelFactory
{
    private readonly IAppService appService;
    private readonly IMessenger messenger;
    private readonly IUIDispatcherService dispatcherService;
    private readonly IConflictResolutionService conflictResolutionService;
    private readonly IConflictDetectionService conflictDetectionService;
    private readonly MeldaRix.Client.Windows.Cbfs.Services.IRunningFiles runningFiles;
    private readonly ILogger logger;
    private readonly IIdentityService identityService;

    public ConflictResolutionViewModelFactory(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
        IConflictResolutionService conflictResolutionService, IConflictDetectionService conflictDetectionService,
        MeldaRix.Client.Windows.Cbfs.Services.IRunningFiles runningFiles, ILogger logger, IIdentityService identityService)
    {
        this.appService = appService;
        this.messenger = messenger;
        this.dispatcherService = dispatcherService;
        this.conflictResolutionService = conflictResolutionService;
        this.conflictDetectionService = conflictDetectionService;
        this.runningFiles = runningFiles;
        this.logger = logger;
        this.identityService = identityService;
    }

    /// <summary>
    /// Checks are tried in order and the first match wins: UploadFile, then RenameItem, then any
    /// ICreateFolderAction. An action that is both a RenameItem and an ICreateFolderAction is
    /// therefore handled as a rename.
    /// </summary>
    public ConflictResolutionViewModelBase GetViewModel(IRemoteAction conflictedAction)
    {
        if (conflictedAction is UploadFile conflictedUpload)
            return new UploadConflictResolutionViewModel(appService, messenger, dispatcherService,
                conflictResolutionService, conflictDetectionService, conflictedUpload, runningFiles, logger, identityService);

        if (conflictedAction is RenameItem conflictedRename)
            return new RenameConflictResolutionViewModel(appService, messenger, dispatcherService,
                conflictResolutionService, conflictedRename, logger, identityService);

        // Matches on the interface, so any folder-creation action type that implements
        // ICreateFolderAction lands here.
        if (conflictedAction is ICreateFolderAction conflictedFolderCreate)
            return new FolderCreateConflictResolutionViewModel(appService, messenger, dispatcherService,
                conflictResolutionService, conflictedFolderCreate, logger, identityService);

        // Any other action type throws, and the exception message names the type. A null action
        // fails on every pattern check and then throws on the GetType call.
        throw new ArgumentException("Invalid type of remote action passed: " + conflictedAction.GetType().Name);
    }
}
