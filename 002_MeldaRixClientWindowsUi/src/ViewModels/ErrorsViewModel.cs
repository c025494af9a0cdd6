/*
 * Keeps two observable lists of error view models for the UI: recoverable errors from the conflict
 * detection service and unrecoverable ones from the failed action service. The constructor
 * subscribes to change events from both services and to the app's logout event. Each handler
 * dispatches onto the UI thread. There it rebuilds the affected list completely from the service's
 * current data and reports the combined count through ErrorCountChanged. Logout clears both lists,
 * and the clear command empties only the failed action service, so the list follows when that
 * service reports the change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ErrorsViewModel : SFViewModelBase
    {

        private readonly IFailedActionService failedActionService;
        private readonly Cbfs.Conflict.IConflictDetectionService conflictDetectionService;
        private readonly IErrorViewModelFactory errorViewModelFactory;
        /// <summary>
        /// This command is created on first access of ClearUnRecoverableErrorsCommand and the same
        /// instance is returned after that.
        /// </summary>
        private RelayCommand clearUnRecoverableErrorsCommand;

        public ObservableCollection<RecoverableErrorViewModel> RecoverableErrors { get; } = new ObservableCollection<RecoverableErrorViewModel>();

        public ObservableCollection<UnrecoverableErrorViewModel> UnrecoverableErrors { get; } = new ObservableCollection<UnrecoverableErrorViewModel>();

        public event EventHandler<int>? ErrorCountChanged;

        public ErrorsViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IFailedActionService failedActionService,
            Cbfs.Conflict.IConflictDetectionService conflictDetectionService,
            IIdentityService identityService,
            IErrorViewModelFactory errorViewModelFactory,
            ISfWindowsApp currentApp)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.failedActionService = failedActionService;
            this.conflictDetectionService = conflictDetectionService;
            this.errorViewModelFactory = errorViewModelFactory;
            // The subscriptions are made once here, and both lists stay empty until the first
            // change event arrives.
            this.failedActionService.FailedActionsChanged += FailedActionsChanged;
            this.conflictDetectionService.ConflictedActionCollectionChanged += ConflictedActionCollectionChanged;
            currentApp.LogoutFinished += CurrentApp_LogoutFinished;
        }

        /// <summary>
        /// For example, 2 conflicts and 3 failed actions give 5; this is the value that
        /// ErrorCountChanged carries.
        /// </summary>
        public int Count => RecoverableErrors.Count + UnrecoverableErrors.Count;

        [AutoCommand]
        public RelayCommand ClearUnRecoverableErrorsCommand
            => clearUnRecoverableErrorsCommand ?? (clearUnRecoverableErrorsCommand = new RelayCommand(ExecuteClearUnRecoverableErrorsCommand));

        public override void Reset()
        {
            // Clearing both lists makes Count 0, which listeners then receive through
            // ErrorCountChanged.
            ClearAll();
            ErrorCountChanged?.Invoke(this, Count);
        }

        private void ClearAll()
        {
            RecoverableErrors.Clear();
            UnrecoverableErrors.Clear();
        }

        private void LoadUnrecoverableActions(List<FailedAction> failedActions)
        {
            // The list is rebuilt from scratch instead of being compared, so each call replaces it
            // with a new view model for every failed action.
            UnrecoverableErrors.Clear();
            foreach(FailedAction action in failedActions)
            {
                UnrecoverableErrors.Add(errorViewModelFactory.GetUnrecoverableErrorViewModel(action));
            }
            ErrorCountChanged?.Invoke(this, Count);
        }

        private void LoadRecoverableActions(ImmutableArray<IRemoteAction> conflictedRemoteActions)
        {
            // The same full rebuild applies here, with one new view model per conflicted remote
            // action in the snapshot.
            RecoverableErrors.Clear();
            foreach (IRemoteAction conflictedRemoteAction in conflictedRemoteActions)
            {
                RecoverableErrors.Add(errorViewModelFactory.GetRecoverableErrorViewModel(conflictedRemoteAction));
            }
            ErrorCountChanged?.Invoke(this, Count);
        }

        private void ExecuteClearUnRecoverableErrorsCommand()
        {
            // Only the service is cleared here; UnrecoverableErrors empties once the service
            // raises FailedActionsChanged and the handler reloads.
            failedActionService.Clear();
        }

        private void FailedActionsChanged(object sender, EventArgs args)
        {
            // Service events may arrive off the UI thread, so the reload is dispatched and the
            // bound collection changes on the UI thread.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                LoadUnrecoverableActions(failedActionService.GetFailedActions());
            });
        }

        private void ConflictedActionCollectionChanged(object sender, Cbfs.Conflict.ConflictedActionCollectionChangedEventArgs args)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // ConflictedActions is read inside the dispatched callback, so the list reflects
                // the conflicts that exist when the callback runs, not when the event fired.
                LoadRecoverableActions(conflictDetectionService.ConflictedActions);
            });
        }

        private void CurrentApp_LogoutFinished(object sender, EventArgs e)
        {
            // Reset is dispatched for the same reason, so the lists clear on the UI thread after
            // logout.
            DispatcherService.CheckBeginInvokeOnUI(Reset);
        }
    }
}
