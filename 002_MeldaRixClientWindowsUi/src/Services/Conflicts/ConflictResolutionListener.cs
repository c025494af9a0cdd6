/*
 * Reacts to changes in the conflict detection service's set of conflicted actions. For each
 * change, newly added actions first go through configured automatic resolution, then, when the
 * "prevent-upload-self-conflict" flag is on, through self-conflict resolution. Whatever is left
 * opens at most one resolution window and one tray notification, while every removed action has
 * its window closed. Start subscribes to the service event and Stop unsubscribes; nothing happens
 * until Start is called.
 */
namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    using Obrotro.ContentCollaboration.Libraries.FluentFlags;

    using GalaSoft.MvvmLight.Messaging;

    using MeldaRix.Api.Client.Logging;

    using MeldaRix.Client.Windows.Cbfs.Conflict;
    using MeldaRix.Client.Windows.Cbfs.RemoteAction;
    using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
    using MeldaRix.Client.Windows.Ui.Messages;
    using MeldaRix.Client.Windows.Ui.Resources;
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;

    /// <summary>
    /// This is the class which acts as a listener for any new conflicts and starts conflict resolution process.
    /// </summary>
    public class ConflictResolutionListener : IConflictResolutionListener
    {
        private static readonly string LogTag = "[ConflictResolutionListener]";
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IConflictMessageDecider conflictMessageDecider;
        private readonly IAutoConflictResolutionService autoConflictResolutionService;
        private readonly IMessenger messenger;
        private readonly ILogger logger;

        /// <summary>
        /// Looked up once here, but Execute is called on every change, so the flag is asked again
        /// each time.
        /// </summary>
        private readonly FeatureFlag<bool> preventUploadSelfConflictFlag;


        public ConflictResolutionListener(
            IConflictDetectionService conflictDetectionService,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IConflictMessageDecider conflictMessageDecider,
            IAutoConflictResolutionService autoConflictResolutionService,
            IMessenger messenger,
            ILogger logger,
            IReadOnlyFlagRegistry<string> flagRegistry)
        {
            this.conflictDetectionService = conflictDetectionService;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.conflictMessageDecider = conflictMessageDecider;
            this.autoConflictResolutionService = autoConflictResolutionService;
            this.messenger = messenger;
            this.logger = logger;

            this.preventUploadSelfConflictFlag = flagRegistry.Get<FeatureFlag<bool>>("prevent-upload-self-conflict");
        }

        public void Start()
        {
            // Removing before adding means repeated Start calls leave a single subscription, so
            // one change never runs resolution and notifications twice.
            conflictDetectionService.ConflictedActionCollectionChanged -= ConflictedActionCollectionChanged;
            conflictDetectionService.ConflictedActionCollectionChanged += ConflictedActionCollectionChanged;
            logger.Info($"{LogTag} Started listening for conflict resolutions.");
        }

        private void ConflictedActionCollectionChanged(object sender, ConflictedActionCollectionChangedEventArgs args)
        {
            // Resolution runs before the notification so the tray only reports conflicts that were
            // not resolved automatically; removed actions are handled last.
            var newConflicts = StartConflictResolution(args.Added);
            ShowTrayNotification(newConflicts);
            CloseResolutionWindow(args.Removed);
        }

        public void Stop()
        {
            conflictDetectionService.ConflictedActionCollectionChanged -= ConflictedActionCollectionChanged;
            logger.Info($"{LogTag} Stopped listening for conflict resolutions.");
        }

        private ImmutableArray<IRemoteAction> StartConflictResolution(ImmutableArray<IRemoteAction> newConflicts)
        {
            logger.Info($"{LogTag} Conflicted remote actions changed.");
            var resolvedConflicts = new List<IRemoteAction>();
            var defaultConflictResolutionType = this.autoConflictResolutionService.ConfiguredResolutionType;
            logger.Info($"{LogTag} Default conflict resolution type for files is {defaultConflictResolutionType}");
            // Prompt means every new conflict is left for the user; any other configured type lets
            // the service try to resolve each upload.
            if (defaultConflictResolutionType != Models.Enums.FileConflictResolutionType.Prompt)
            {
                AttemptAutoResolveConflict(newConflicts, defaultConflictResolutionType, resolvedConflicts);
            }

            // ImmutableArray.RemoveRange returns a new array, hence the reassignment; clearing the
            // list lets the self-conflict pass collect only its own results.
            newConflicts = newConflicts.RemoveRange(resolvedConflicts);
            resolvedConflicts.Clear();

            // Self-conflict resolution runs only on conflicts the first pass left unresolved.
            if (this.preventUploadSelfConflictFlag.Execute())
            {
                AttemptAutoResolveConflictWithSelf(newConflicts, resolvedConflicts);
                newConflicts = newConflicts.RemoveRange(resolvedConflicts);
                logger.Info($"{LogTag} preventUploadSelfConflictFlag is true");
            }

            if (!newConflicts.Any())
            {
                return newConflicts;
            }

            // FirstOrDefault gives null only if the array holds a null element, since emptiness
            // was checked above.
            var remainingConflict = newConflicts.FirstOrDefault();

            if (remainingConflict == null)
            {
                return newConflicts;
            }

            logger.Info($"{LogTag} Prompting user to resolve conflicts for {remainingConflict}.");

            // Only the first remaining conflict gets a window, and only when no resolution window
            // is open; with three left, one window opens but all three are still counted for the
            // tray.
            conflictResolutionWindowManager.ShowResolutionWindowIfNotPresent(remainingConflict);

            return newConflicts;
        }

        /// <summary>
        /// Only UploadFile actions are candidates, so other kinds always stay in the list; the
        /// resolution type is used here only for logging, as TryResolve takes just the upload.
        /// </summary>
        private void AttemptAutoResolveConflict(ImmutableArray<IRemoteAction> newConflicts, Models.Enums.FileConflictResolutionType defaultConflictResolutionType, List<IRemoteAction> resolvedConflicts)
        {
            foreach (var remoteAction in newConflicts)
            {
                if (remoteAction is UploadFile uploadFile && autoConflictResolutionService.TryResolve(uploadFile))
                {
                    logger.Info($"{LogTag} Applied {defaultConflictResolutionType} for {uploadFile.Id}");
                    resolvedConflicts.Add(remoteAction);
                }
            }
        }

        /// <summary>
        /// Same filtering as the configured pass, but each upload is offered to
        /// TryResolveConflictWithSelf instead.
        /// </summary>
        private void AttemptAutoResolveConflictWithSelf(ImmutableArray<IRemoteAction> newConflicts, List<IRemoteAction> resolvedConflicts)
        {
            foreach (var remoteAction in newConflicts)
            {
                if (remoteAction is UploadFile uploadFile && this.autoConflictResolutionService.TryResolveConflictWithSelf(uploadFile))
                {
                    this.logger.Info($"{LogTag} Applied TryResolveConflictWithSelf for {uploadFile.Id}");
                    resolvedConflicts.Add(remoteAction);
                }
            }
        }


        /// <summary>
        /// With two or more conflicts a generic title and a message naming the app are used; with
        /// exactly one the decider builds both, and an action kind it does not support throws out
        /// of the event handler before removed windows are closed.
        /// </summary>
        private void ShowTrayNotification(ImmutableArray<IRemoteAction> newConflicts)
        {
            var noOfConflicts = newConflicts.Count();
            if (noOfConflicts == 0)
            {
                return;
            }

            string title, message;

            if (noOfConflicts > 1)
            {
                title = AppResources.Notification_MultiRemoteActions_Error_Title;
                message = string.Format(AppResources.Notification_MultiRemoteActions_Error_Message, AppResources.CitrixFilesAppName);
            }
            else
            {
                var oneConflict = newConflicts.First();
                title = conflictMessageDecider.GetTitle(oneConflict);
                message = conflictMessageDecider.GetMessage(oneConflict);
            }

            ShowTrayNotification(title, message);
        }

        private void ShowTrayNotification(string title, string message)
        {
            // The tray message goes through the messenger, so it is shown by whichever recipient
            // is registered for ShowSystemTrayMessage.
            messenger.Send(new ShowSystemTrayMessage(message, title));
        }

        private void CloseResolutionWindow(ImmutableArray<IRemoteAction> removedActions)
        {
            // Every removed action is passed to the window manager, which closes a window only if
            // one was opened for that action's id.
            removedActions.ToList().ForEach(remoteAction =>
            {
                conflictResolutionWindowManager.CloseResolutionWindow(remoteAction);
            });
        }
    }
}
