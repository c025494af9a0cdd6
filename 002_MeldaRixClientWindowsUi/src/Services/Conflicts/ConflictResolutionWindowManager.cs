/*
 * Opens and closes conflict resolution windows through the shared window manager, with all window
 * work handed to the dispatcher service. ShowResolutionWindow replaces any open resolution window,
 * while ShowResolutionWindowIfNotPresent leaves an open one in place and does nothing. A map from
 * action id to the window opened for it lets CloseResolutionWindow close the right window; entries
 * are added in ShowNewWindow and removed again by the window's Closed handler.
 */
namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    using System;
    using System.Windows;
    using System.Collections.Concurrent;
    using System.Linq;

    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Windows.Cbfs.RemoteAction;
    using MeldaRix.Client.Windows.Models.Types;
    using MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution;
    using MeldaRix.Client.Windows.Ui.Windows;

    public class ConflictResolutionWindowManager : IConflictResolutionWindowManager
    {
        private readonly IConflictResolutionViewModelFactory conflictResolutionViewModelFactory;
        private readonly IUIDispatcherService dispatcherService;
        /// <summary>
        /// Written only by ShowNewWindow and pruned only by Window_Closed, so it holds just windows
        /// this class opened that are still open.
        /// </summary>
        private readonly ConcurrentDictionary<LocalId, ConflictResolutionWindow> existingWindows = new ConcurrentDictionary<LocalId, ConflictResolutionWindow>();

        public ConflictResolutionWindowManager(IConflictResolutionViewModelFactory conflictResolutionViewModelFactory, IUIDispatcherService dispatcherService)
        {
            this.conflictResolutionViewModelFactory = conflictResolutionViewModelFactory;
            this.dispatcherService = dispatcherService;
        }

        public void ShowResolutionWindow(IRemoteAction remoteAction)
        {
            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                var existingWindow = Windows.WindowManager.GetExisting<ConflictResolutionWindow>();
                // Closing the old window raises its Closed event, whose handler drops that
                // window's map entry before the new one is added.
                existingWindow?.Close();

                this.ShowNewWindow(remoteAction);
            });
        }

        public void ShowResolutionWindowIfNotPresent(IRemoteAction remoteAction)
        {
            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                var existingWindow = Windows.WindowManager.GetExisting<ConflictResolutionWindow>();
                if (existingWindow is not null)
                {
                    return;
                }
                this.ShowNewWindow(remoteAction);
            });
        }

        public void CloseResolutionWindow(IRemoteAction remoteAction)
        {
            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Only the window recorded for this exact action id is closed; a resolution window
                // opened for another action stays open.
                if (existingWindows.TryGetValue(remoteAction.Id, out ConflictResolutionWindow existingWindow))
                {
                    existingWindow.Close();
                }
            });
        }

        private void ShowNewWindow(IRemoteAction conflictedAction)
        {
            var window = Windows.WindowManager.Show<ConflictResolutionWindow>(() => new ConflictResolutionWindow(this.GetConflictResolutionViewModel(conflictedAction)));
            // Indexer assignment replaces any earlier window recorded for the same id.
            existingWindows[conflictedAction.Id] = window;
            window.Closed += this.Window_Closed;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (sender is ConflictResolutionWindow window)
            {
                // The sender gives only the window, so entries are found by value; ToList takes a
                // snapshot so removing entries does not disturb the scan.
                foreach (var kvp in existingWindows.Where(kvp => kvp.Value == window).ToList())
                {
                    if (existingWindows.TryRemove(kvp.Key, out var removedValue))
                    {
                        // Detaching the handler stops a removed window from calling back into this
                        // manager.
                        removedValue.Closed -= this.Window_Closed;
                    }
                }
            }
        }

        private ConflictResolutionViewModelBase GetConflictResolutionViewModel(IRemoteAction conflictedAction)
        {
            return this.conflictResolutionViewModelFactory.GetViewModel(conflictedAction);
        }
    }
}
