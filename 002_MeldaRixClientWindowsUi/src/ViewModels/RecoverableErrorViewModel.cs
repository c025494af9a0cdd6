/*
 * Presents a failed remote action as a dashboard error entry and lets the user open a
 * conflict-resolution window for it. The constructor copies the item type, item name, error
 * message and description from the action, and fills the menu actions immediately instead of
 * waiting for a load step. GetSupportedActions asks the same provider again and wraps the result
 * in a completed task.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Ui.ContextMenu;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Conflicts;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RecoverableErrorViewModel : ErrorViewModel
    {
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IDashboardItemActionsProvider dashboardItemActionsProvider;
        private RelayCommand _resolveErrorCommand;

        /// <summary>
        /// RecoverableAction has to be assigned before GetItemType and GetItemName, which read it.
        /// The action and its Status are dereferenced directly, so both must be non-null.
        /// </summary>
        public RecoverableErrorViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IPathResolver pathResolver,
            ILogger logger,
            IRemoteAction action,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IDashboardItemActionsProvider dashboardItemActionsProvider,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
            RecoverableAction = action;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.dashboardItemActionsProvider = dashboardItemActionsProvider;

            ItemType = RecoverableAction.GetItemType();
            ItemName = RecoverableAction.GetItemName();
            ErrorMessage = action.Status.ErrorMessage;
            ActionDescription = action.ToString();
            // Because the actions are filled here, this entry has its menu as soon as it is
            // constructed.
            Actions.AddRange(dashboardItemActionsProvider.GetActionsForRecoverableError(this));
        }
        public IRemoteAction RecoverableAction { get; }

        [AutoCommand]
        public RelayCommand ResolveErrorCommand => _resolveErrorCommand ??
                                                   (_resolveErrorCommand = new RelayCommand(ExecuteResolveErrorCommand));

        /// <summary>
        /// The whole action is handed over, so the resolution window receives the same object this
        /// entry describes.
        /// </summary>
        private void ExecuteResolveErrorCommand()
        {
            conflictResolutionWindowManager.ShowResolutionWindow(RecoverableAction);
        }

        /// <summary>
        /// No asynchronous work is needed, so the result is wrapped with Task.FromResult. The
        /// provider is asked anew on each call rather than returning the list built in the
        /// constructor.
        /// </summary>
        protected override Task<IEnumerable<MenuItemActionViewModel>> GetSupportedActions()
        {
            return Task.FromResult(dashboardItemActionsProvider.GetActionsForRecoverableError(this));
        }
    }
}
