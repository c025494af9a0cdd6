/*
 * View model for resolving a conflicted rename action. Its two commands either apply the rename or
 * discard it through the conflict resolution service. Both commands report resolution to the base
 * class whether or not the service call succeeded. The name produced by a successful rename is
 * exposed for binding.
 */
using System;
using System.Threading.Tasks;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Core.Services;
using ItemType = MeldaRix.Client.Windows.Cbfs.RemoteAction.ItemType;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public class RenameConflictResolutionViewModel : ConflictResolutionViewModelBase
    {
        private static readonly string LogTag = "[RenameConflictResolutionViewModel]";

        /// <summary>
        /// The base class stores the action generically; the constructor accepts only a RenameItem,
        /// so this cast recovers it.
        /// </summary>
        private RenameItem ConflictedRename => ConflictedAction as RenameItem;

        public RenameConflictResolutionViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IConflictResolutionService conflictResolutionService, RenameItem conflictedRename, ILogger logger, IIdentityService identityService) : base(appService, messenger, dispatcherService, conflictedRename, conflictResolutionService, logger, identityService)
        {
        }

        private FileName nameAfterResolution;

        /// <summary>
        /// Set only when the rename call returns, and it keeps its previous value if the rename
        /// throws or discard is chosen.
        /// </summary>
        public FileName NameAfterResolution
        {
            get => nameAfterResolution;
            private set
            {
                if (nameAfterResolution != value)
                {
                    nameAfterResolution = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsFolder => ConflictedRename.GetItemType() == ItemType.Folder;

        [AutoCommand]
        public AsyncRelayCommand RenameCommand => renameCommand ?? (renameCommand = new AsyncRelayCommand(ExecuteRenameCommand));
        private AsyncRelayCommand renameCommand;

        [AutoCommand]
        public AsyncRelayCommand DiscardCommand => discardCommand ?? (discardCommand = new AsyncRelayCommand(ExecuteDiscardCommand));
        private AsyncRelayCommand discardCommand;

        /// <summary>
        /// Exceptions are logged and swallowed, and OnConflictResolved still runs, so the conflict
        /// is reported as handled even when the rename failed.
        /// </summary>
        private async Task ExecuteRenameCommand()
        {
            try
            {
                NameAfterResolution = await conflictResolutionService.Rename(ConflictedRename);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Failed to execute rename command.");
            }
            OnConflictResolved();
        }

        /// <summary>
        /// Same pattern as rename: a failed discard is logged, and resolution is still reported.
        /// </summary>
        private async Task ExecuteDiscardCommand()
        {
            try
            {
                await conflictResolutionService.Discard(ConflictedRename);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Failed to execute discard command.");
            }
            OnConflictResolved();
        }
    }
}
