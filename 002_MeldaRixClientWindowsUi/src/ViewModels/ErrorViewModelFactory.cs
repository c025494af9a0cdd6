/*
 * Creates the dashboard's error view models. The services go in once through the constructor, and
 * every call builds a new instance from them. Callers supply only the action: a remote action for
 * a recoverable error or a failed action for an unrecoverable one. The two kinds receive different
 * sets of services.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ErrorViewModelFactory : IErrorViewModelFactory
    {
        /// <summary>
        /// These are shared by every view model the factory creates and are never replaced after
        /// construction.
        /// </summary>
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IPathResolver pathResolver;
        private readonly ILogger logger;
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IDashboardItemActionsProvider dashboardItemActionsProvider;
        private readonly IIdentityService identityService;

        public ErrorViewModelFactory(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IPathResolver pathResolver,
            ILogger logger,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IDashboardItemActionsProvider dashboardItemActionsProvider,
            IIdentityService identityService)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.pathResolver = pathResolver;
            this.logger = logger;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.dashboardItemActionsProvider = dashboardItemActionsProvider;
            this.identityService = identityService;
        }

        public RecoverableErrorViewModel GetRecoverableErrorViewModel(IRemoteAction recoverableAction)
        {
            // Recoverable errors also get the conflict resolution window manager and the dashboard
            // item actions provider; the unrecoverable kind gets neither.
            return new RecoverableErrorViewModel(appService, messenger, dispatcherService, pathResolver, logger, recoverableAction, conflictResolutionWindowManager, dashboardItemActionsProvider, identityService);
        }

        public UnrecoverableErrorViewModel GetUnrecoverableErrorViewModel(FailedAction unrecoverableAction)
        {
            // This call passes only the common services plus the failed action, and it returns a
            // fresh view model each time, even for the same action.
            return new UnrecoverableErrorViewModel(appService, messenger, dispatcherService, pathResolver, logger, unrecoverableAction, identityService);
        }
    }
}
