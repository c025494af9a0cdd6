/*
 * View model for resolving a conflicted upload, offering save-a-copy, discard and overwrite. The
 * constructor subscribes to the running-files open and close events and starts LoadAsync without
 * awaiting it. LoadAsync waits for the conflicted file's latest item, records the conflict type,
 * marks the model loaded and refreshes the save and discard commands. Those two commands stay
 * disabled until loading finishes and while the file is open locally. Overwrite has no such guard;
 * CanOverwrite only tells the view whether the conflict concerns content. Reset removes the event
 * subscriptions.
 */
using System;
using System.Threading.Tasks;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Util.Extensions; 
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public class UploadConflictResolutionViewModel : ConflictResolutionViewModelBase
    {
        private static readonly string LogTag = "[UploadConflictResolutionViewModel]";
        /// <summary>
        /// Upper bound passed to WaitUntil while LoadAsync waits for the conflicted item.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(1);

        private readonly IRunningFiles runningFiles;
        private readonly IConflictDetectionService conflictDetectionService;

        private UploadFile ConflictedUpload => ConflictedAction as UploadFile;

        public UploadConflictResolutionViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IConflictResolutionService conflictResolutionService, IConflictDetectionService conflictDetectionService, UploadFile conflictedUpload, IRunningFiles runningFiles, ILogger logger, IIdentityService identityService) : base(appService, messenger, dispatcherService, conflictedUpload, conflictResolutionService, logger, identityService)

        {
            this.runningFiles = runningFiles;
            this.conflictDetectionService = conflictDetectionService;

            // Both commands share one predicate, so they enable and disable together.
            SaveACopyCommand = new AsyncRelayCommand(ExecuteSaveACopyCommand, CanExecuteSaveACopyOrDiscardCommand);
            DiscardCommand = new AsyncRelayCommand(ExecuteDiscardCommand, CanExecuteSaveACopyOrDiscardCommand);

            // The open state is read once here; the event handlers subscribed next keep it current
            // afterward.
            IsFileOpen = IsFileOpenLocally();
            this.runningFiles.FileOpen += OnFilesOpenOrClosed;
            this.runningFiles.FileClosed += OnFilesOpenOrClosed;

            // Fire-and-forget: the constructor returns before loading ends, and LoadAsync catches
            // its own exceptions.
            LoadAsync().Forget();
        }

        public AsyncRelayCommand SaveACopyCommand { get; }
        public AsyncRelayCommand DiscardCommand { get; }

        [AutoCommand]
        public AsyncRelayCommand OverwriteCommand => overwriteCommand ?? (overwriteCommand = new AsyncRelayCommand(ExecuteOverwriteCommand));
        private AsyncRelayCommand overwriteCommand;

        /// <summary>
        /// Starts true and stays true until LoadAsync learns the conflict type.
        /// </summary>
        private bool canOverwrite = true;
        public bool CanOverwrite
        {
            get => canOverwrite;
            private set
            {
                if (canOverwrite != value)
                {
                    canOverwrite = value;
                    OnPropertyChanged();
                }
            }
        }

        private bool isFileOpen;
        public bool IsFileOpen
        {
            get => isFileOpen;
            private set
            {
                if (isFileOpen != value)
                {
                    isFileOpen = value;
                    OnPropertyChanged();
                }
            }
        }

        private FileConflictType conflictType;
        public FileConflictType ConflictType
        {
            get => conflictType;
            private set
            {
                if (conflictType != value)
                {
                    conflictType = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Unsubscribes first so this instance stops reacting to file open and close events before
        /// the base reset.
        /// </summary>
        public override void Reset()
        {
            UnsubscribeEvents();
            base.Reset();
        }

        private void UnsubscribeEvents()
        {
            runningFiles.FileOpen -= OnFilesOpenOrClosed;
            runningFiles.FileClosed -= OnFilesOpenOrClosed;
        }

        private async Task LoadAsync()
        {
            // If no current conflicted file is found for this upload's id, this method does
            // nothing, leaving IsLoaded and CanOverwrite as they were.
            if (conflictDetectionService.TryGetCurrentConflictedFile(ConflictedUpload.Id, out ConflictedFile conflictedFile))
            {
                try
                {
                    // WaitUntil yields a task that wraps the item task; the first await unwraps it
                    // and the second awaits the item. Cancellation lands in the warning branch,
                    // and any other failure is logged as an error.
                    await await conflictedFile.ItemTask.WaitUntil(Timeout);
                    ConflictType = conflictedFile.ConflictType;
                    // Overwrite is offered only for content conflicts; any other conflict type
                    // sets it to false.
                    CanOverwrite = ConflictType == FileConflictType.Content;
                    IsLoaded = true;

                    // Command state is refreshed through the dispatcher so that the
                    // CanExecuteChanged events are raised on the UI thread after the awaits.
                    DispatcherService.CheckBeginInvokeOnUI(() =>
                    {
                        SaveACopyCommand.RaiseCanExecuteChanged();
                        DiscardCommand.RaiseCanExecuteChanged();
                    });
                }
                catch (OperationCanceledException ex)
                {
                    logger.Warn(ex, $"{LogTag} The task to get the latest item for {ConflictedUpload.Path} was cancelled");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{LogTag} Failed to get the latest item for {ConflictedUpload.Path}");
                }
            }
        }

        /// <summary>
        /// Runs for any file that opens or closes, but recomputes the open state for this upload's
        /// id only, on the UI thread.
        /// </summary>
        private void OnFilesOpenOrClosed(object sender, MountPointPath __)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                IsFileOpen = IsFileOpenLocally();
                SaveACopyCommand.RaiseCanExecuteChanged();
                DiscardCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// For example, loaded with the file closed gives true; loaded with the file open, or not
        /// yet loaded, gives false.
        /// </summary>
        private bool CanExecuteSaveACopyOrDiscardCommand()
        {
            return IsLoaded && !IsFileOpen;
        }

        /// <summary>
        /// A failure is logged and swallowed, and the conflict is still reported as resolved.
        /// </summary>
        private async Task ExecuteSaveACopyCommand()
        {
            try
            {
                await conflictResolutionService.SaveACopy(ConflictedUpload);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Failed to execute save copy command.");
            }
            OnConflictResolved();
        }

        private async Task ExecuteDiscardCommand()
        {
            try
            {
                await conflictResolutionService.Discard(ConflictedUpload);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Failed to execute discard command.");
            }
            OnConflictResolved();
        }

        /// <summary>
        /// Runs regardless of CanOverwrite or whether the file is open, since this command has no
        /// CanExecute predicate.
        /// </summary>
        private async Task ExecuteOverwriteCommand()
        {
            try
            {
                await conflictResolutionService.Overwrite(ConflictedUpload);
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogTag + " Failed to execute overwrite command.");
            }
            OnConflictResolved();
        }

        /// <summary>
        /// The lookup uses the conflicted upload's item id rather than its path.
        /// </summary>
        private bool IsFileOpenLocally() => runningFiles.IsFileOpenLocally(ConflictedUpload.Id);
    }
}
