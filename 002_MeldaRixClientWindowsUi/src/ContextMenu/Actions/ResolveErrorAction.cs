/*
 * Context-menu action that opens the conflict resolution window for an item whose remote action
 * has errored. CanExecute asks the conflict detection service for that action by the item's local
 * id and stores it in a field. Execute then passes the stored action to the window manager, so the
 * check must run before the window is shown, and Execute does both in that order.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    using MeldaRix.Client.Core.Services;

    public class ResolveErrorAction : ContextMenuActionBase
    {
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;

        private readonly IConflictDetectionService conflictDetectionService;

        private readonly IFileSystemItem fileSystemItem;

        private readonly ILogger logger;

        /// <summary>
        /// Set only as a side effect of CanExecute; each call overwrites it, including with the out
        /// parameter's value when no conflicted action is found.
        /// </summary>
        private IRemoteAction erroredRemoteAction;

        public ResolveErrorAction(IFileSystemItem fileSystemItem, 
                                  IConflictResolutionWindowManager conflictResolutionWindowManager, 
                                  IConflictDetectionService conflictDetectionService, 
                                  IPermissionService permissionService, 
                                  IReportingService reportingService,
                                  ILogger logger) 
            : base(permissionService, reportingService)
        {
            this.fileSystemItem = fileSystemItem;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.conflictDetectionService = conflictDetectionService;
            this.logger = logger;
        }

        private static readonly string LogTag = "[ResolveErrorAction]";

        protected override Task<bool> CanExecute()
        {
            return Task.FromResult(conflictDetectionService.TryGetConflictedAction(fileSystemItem.LocalId, out this.erroredRemoteAction));
        }

        public override async Task Execute()
        {
            if (!await CanExecute())
            {
                return;
            }

            // Uses the action captured by the CanExecute call just above.
            this.conflictResolutionWindowManager.ShowResolutionWindow(erroredRemoteAction);
        }
    }
}
