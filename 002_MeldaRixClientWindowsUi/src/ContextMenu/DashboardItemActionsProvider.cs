/*
 * Builds the menu-item view models for dashboard entries. A recoverable error always gets a single
 * Resolve item bound to that error's command. A recent file gets items chosen flag by flag from a
 * ContextMenuAction mask. Most of those items share the file's ActionCommand and are told apart by
 * a string parameter, while Open file location uses the Explorer selection command instead. The
 * four favorite, download and website actions are grouped under one More options parent. Every
 * item comes from one of two CreateActionViewModel overloads: one for a leaf with a command, one
 * for a parent holding sub-actions.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Util.Extensions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public class DashboardItemActionsProvider : IDashboardItemActionsProvider
    {
        private readonly IAppService appService;
        private readonly IUIDispatcherService uiDispatcherService;
        private readonly IMessenger messenger;
        private readonly IIdentityService identityService;

        public DashboardItemActionsProvider(IAppService appService, IMessenger messenger, IUIDispatcherService uiDispatcherService, IIdentityService identityService)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.uiDispatcherService = uiDispatcherService;
            this.identityService = identityService;
        }

        /// <summary>
        /// The item has no command parameter and the same content for every error; only the bound
        /// ResolveErrorCommand differs.
        /// </summary>
        public IEnumerable<MenuItemActionViewModel> GetActionsForRecoverableError(RecoverableErrorViewModel recoverableErrorViewModel)
        {
            // This is currently static but it leaves room for developing context menus for
            // individual errors (which would make its placement in the Provider easier to understand).

            return new List<MenuItemActionViewModel>()
            {
                new MenuItemActionViewModel(appService, messenger, uiDispatcherService, identityService)
                {
                    Label = AppResources.Action_Resolve, Command = recoverableErrorViewModel.ResolveErrorCommand
                }
            };
        }

        public IEnumerable<MenuItemActionViewModel> GetActionsForRecentFile(ContextMenuAction supportedActions, RecentFileViewModel viewModel)
        {
            List<MenuItemActionViewModel> actions = new List<MenuItemActionViewModel>();
            // An Unspecified mask yields an empty list, without even Open file location, which
            // every other mask gets as its last item.
            if (supportedActions == ContextMenuAction.Unspecified)
            {
                return actions;
            }

            // If any of these four flags is present, the More options submenu is offered. Example:
            // Share | Download gives Share, then More options holding only Download, then Open
            // file location.
            const ContextMenuAction favoriteActions = ContextMenuAction.OpenInWebsite | ContextMenuAction.Favorite | ContextMenuAction.RemoveFavorite | ContextMenuAction.Download;

            // Arguments are evaluated before AddIf runs, so every candidate view model is built
            // whatever the flag says. The handler behind ActionCommand must recognise these exact
            // parameter strings.
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.Share), CreateActionViewModel(AppResources.Action_Share, viewModel.ActionCommand, "Share"));
            // The flag is InitiateWorkflow_TopLevel but the parameter sent is "InitiateWorkflow".
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.InitiateWorkflow_TopLevel), CreateActionViewModel(AppResources.Action_InitiateApproval, viewModel.ActionCommand, "InitiateWorkflow"));
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.Sync), GetSyncAction(viewModel));
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.Unsync), GetUnSyncAction(viewModel));
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.SendForSignature), GetRightSigAction(viewModel));
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.CheckOut), GetCheckoutAction(viewModel));
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.CheckIn), GetCheckInAction(viewModel));
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.DiscardCheckOut), GetDiscardCheckoutAction(viewModel));
            actions.AddIf(true == supportedActions.HasFlag(ContextMenuAction.ViewDetails), GetViewDetailsAction(viewModel));
            // GetMoreOptions runs even when no favorite flag is set. It then builds a parent with
            // an empty child collection.
            actions.AddIf((supportedActions & favoriteActions) != 0, GetMoreOptions(supportedActions, viewModel));
            // Added with no flag check, so every non-Unspecified mask ends with this item.
            actions.Add(GetOpenFileLocationAction(viewModel));

            return actions;
        }

        private MenuItemActionViewModel GetViewDetailsAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_ViewDetails, viewModel.ActionCommand, "ViewDetails");
        }

        private MenuItemActionViewModel GetCheckoutAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_CheckOut, viewModel.ActionCommand, "CheckOut");
        }

        private MenuItemActionViewModel GetOpenFileLocationAction(RecentFileViewModel viewModel)
        {
            // No command parameter is set; this item uses SelectFileInExplorerCommand rather than
            // ActionCommand.
            return CreateActionViewModel(AppResources.Action_OpenFileLocation, viewModel.SelectFileInExplorerCommand);
        }

        private MenuItemActionViewModel GetSyncAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_MakeAvailableOffline, viewModel.ActionCommand, "Sync");
        }

        private MenuItemActionViewModel GetRightSigAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_SendForSignature, viewModel.ActionCommand, "SendForSignature");
        }

        private MenuItemActionViewModel GetUnSyncAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_MakeOnlineOnly, viewModel.ActionCommand, "Unsync");
        }

        private MenuItemActionViewModel GetCheckInAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_CheckIn, viewModel.ActionCommand, "CheckIn");
        }

        private MenuItemActionViewModel GetDiscardCheckoutAction(RecentFileViewModel viewModel)
        {
            return CreateActionViewModel(AppResources.Action_DiscardCheckout, viewModel.ActionCommand, "DiscardCheckOut");
        }

        private MenuItemActionViewModel GetMoreOptions(ContextMenuAction supportedActions, RecentFileViewModel viewModel)
        {
            // Children are considered in a fixed order: add favorite, download, remove favorite,
            // open in website. The order does not follow the flag order in favoriteActions.
            ObservableCollection<MenuItemActionViewModel> moreOptionsList = new ObservableCollection<MenuItemActionViewModel>();
            moreOptionsList.AddIf(true == supportedActions.HasFlag(ContextMenuAction.Favorite), CreateActionViewModel(AppResources.Action_AddToFavorites, viewModel.ActionCommand, "AddFavorite"));
            moreOptionsList.AddIf(true == supportedActions.HasFlag(ContextMenuAction.Download), CreateActionViewModel(AppResources.Action_Download, viewModel.ActionCommand, "Download"));
            moreOptionsList.AddIf(true == supportedActions.HasFlag(ContextMenuAction.RemoveFavorite), CreateActionViewModel(AppResources.Action_RemoveFromFavorites, viewModel.ActionCommand, "RemoveFavorite"));
            // The OpenInWebsite flag maps to the parameter "OpenInMeldaRix".
            moreOptionsList.AddIf(true == supportedActions.HasFlag(ContextMenuAction.OpenInWebsite), CreateActionViewModel(AppResources.Action_OpenInWebsite, viewModel.ActionCommand, "OpenInMeldaRix"));

            // The parent has no command of its own; choosing it only exposes the children.
            return CreateActionViewModel(AppResources.Action_MoreOptions, moreOptionsList); // More Options;
        }

        /// <summary>
        /// Leaf form: SubActions is explicitly null, and commandParameter defaults to null when
        /// omitted.
        /// </summary>
        private MenuItemActionViewModel CreateActionViewModel(string label, ICommand command, object commandParameter = null)
        {
            return new MenuItemActionViewModel(appService, messenger, uiDispatcherService, identityService)
            {
                Label = label, Command = command, CommandParameter = commandParameter, SubActions = null
            };
        }

        /// <summary>
        /// Parent form: Command and CommandParameter are null, so only SubActions carries
        /// behaviour.
        /// </summary>
        private MenuItemActionViewModel CreateActionViewModel(string label, ObservableCollection<MenuItemActionViewModel> childActions)
        {
            return new MenuItemActionViewModel(appService, messenger, uiDispatcherService, identityService)
            {
                Label = label, Command = null, CommandParameter = null, SubActions = childActions
            };
        }
    }
}
